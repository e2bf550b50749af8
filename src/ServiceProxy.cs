/*
 * Implements the service proxy for a smart card reached through IEnabler. It tracks card
 * insertion, builds a SecureElement from the card's certificates, opens and closes one PIN session
 * at a time, and signs request data. Start subscribes to the enabler events; insert and remove
 * events then reset the cached element and session, and InitializeCaches builds the SecureElement
 * on demand. Writes to the session state go through _lock. Outcomes are reported through the base
 * class Handle* callbacks rather than through return values, and enabler calls are labelled in
 * _invocationInformation while they run.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using com.lanmero.safesign;
using Nl.Lanmero.Cid.Client.Sdk;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Parsers;
using Nl.Lanmero.Cid.Client.Sdk.Core.Provider;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using Nl.Lanmero.Cid.Sdk.Desktop.Gateway.Logging;
using static com.lanmero.safesign.NUZI;

namespace Nl.Lanmero.Cid.Sdk.Desktop.Gateway
{
    internal sealed class ServiceProxy : ServiceProxyBase, IDisposable
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Guards writes to _isInSession and _sessionId. It also serializes InitializeCaches, so
        /// only one thread builds the SecureElement.
        /// </summary>
        private readonly object _lock;
        private IEnabler _enabler;

        /// <summary>
        /// Set by StartCardEvents and by the insert and remove events. Most operations check it
        /// first.
        /// </summary>
        private bool _isCardInserted;
        private bool _isInSession;
        /// <summary>
        /// Holds Guid.Empty whenever no session is open; it is the value compared against caller
        /// session ids.
        /// </summary>
        private Guid _sessionId;

        private string _readerName;
        private byte[] _atr;
        /// <summary>
        /// -1 means no card. It is set from the insert event and passed to CspBinding.Acquire
        /// together with _readerName.
        /// </summary>
        private int _channel = -1;

        private InvocationInformation _invocationInformation;

        /// <summary>
        /// Stays null until InitializeCaches builds it. It is reset to null on every insert and
        /// removal, so the next card is read again.
        /// </summary>
        private SecureElement _secureElement;
        private readonly IChainCache _chainCache;

        private readonly bool _enableCsp;
        private ICertificateParser _certificateParser;
        private ICertificateValidator _certificateValidator;

        /// <summary>
        /// Keyed by the request bag's HashAlgorithm string. A missing key throws inside the signing
        /// loop and cancels the transaction.
        /// </summary>
        private Dictionary<string, ITokenHashAlgorithm> _hashAlgorithms;

        public ServiceProxy(ILogger logger, IChainCache chainCache, bool enableCsp, ICertificateParser certificateParser,
                            ICertificateValidator certificateValidator,
                            IEnabler enabler,
                            Dictionary<string, ITokenHashAlgorithm> hashAlgorithms)
        {
            _lock = new object();

            _logger = logger;
            _chainCache = chainCache;

            _enableCsp = enableCsp;
            _certificateParser = certificateParser;
            _certificateValidator = certificateValidator;

            _enabler = enabler;
            _hashAlgorithms = hashAlgorithms;
        }

        public override bool IsSecureElementInserted => _isCardInserted;

        public override bool IsSecureElementReady => _secureElement != null;

        /// <summary>
        /// Must run before the session and signing methods: it creates _invocationInformation,
        /// which those methods use, and it attaches the event handlers.
        /// </summary>
        public override void Start(Guid invocationId)
        {
            _invocationInformation = new InvocationInformation();
            _invocationInformation.Initialize("Enabler.StartCardEvents", invocationId);
            _enabler.OnEventLog += _enabler_OnEventLog;
            _enabler.OnCardInsert += _enabler_OnCardInsert;
            _enabler.OnCardRemove += _enabler_OnCardRemove;
            // The return value sets the inserted flag before any insert event arrives. The session
            // always starts closed.
            _isCardInserted = _enabler.StartCardEvents();
            _isInSession = false;
        }

        /// <summary>
        /// Adds a "CardReaders" list with one dictionary per reader. A reader without a selected
        /// card gets only its name and two flags. A selected card also gets its label, its latency,
        /// fields parsed from the authentication certificate, and validation warnings.
        /// </summary>
        public override void ProvideDiagnose(Dictionary<string, object> dictionary)
        {
            var readers = _enabler.DiagnosticInfo();
            var result = new List<Dictionary<string, object>>();
            foreach (var reader in readers)
            {
                var values = new Dictionary<string, object>()
                {
                    {"ReaderName", reader.readerName},
                    {"UziInserted", reader.uziInserted},
                    {"UziSelected", reader.uziSelected },
                };
                if (reader.uziSelected)
                {
                    values.Add("UziLabel", reader.uziLabel);
                    values.Add("Latency", reader.selectedLatency);
                    // The certificate bytes are parsed as Base64 and also validated as raw bytes.
                    // _secureElement is passed to the parser as it stands, and it may still be
                    // null.
                    byte[] certificateAsBytes = _enabler.GetCertificate(KeyCertType.CertKeyAuth);
                    var parsedCertificate = _certificateParser.Parse(System.Convert.ToBase64String(certificateAsBytes), _secureElement);
                    values.Add("CommonName", parsedCertificate["CommonName"]);
                    values.Add("ZorgIdId", parsedCertificate["UziNumber"]);
                    var warnings = _certificateValidator.Validate(certificateAsBytes);
                    values.Add("CertificateWarnings", warnings);

                }
                result.Add(values);
            }
            // Dictionary.Add throws if "CardReaders" is already present, so each dictionary can be
            // filled only once.
            dictionary.Add("CardReaders", result);
        }

        /// <summary>
        /// A new card makes any cached SecureElement invalid. The reader, channel and ATR are
        /// captured for InitializeCaches and CspBinding before the base class is told, under a
        /// fresh invocation id.
        /// </summary>
        private void _enabler_OnCardInsert(object sender, CardInsertedArgs args)
        {
            var invocationId = Guid.NewGuid();

            _secureElement = null;
            _isCardInserted = true;
            _readerName = args.Reader;
            _channel = args.Channel;
            _atr = args.Atr;

            HandleSecureElementInserted(invocationId);
        }

        private void _enabler_OnEventLog(object sender, string message)
        {
        }

        private void _enabler_OnCardRemove(object sender)
        {
            // The session-closed notice carries an empty invocation id, while removal below gets a
            // fresh one.
            var invocationId = Guid.Empty;

            // Card state is cleared first, so from here on later calls fail their card checks.
            _secureElement = null;
            _isCardInserted = false;
            _readerName = string.Empty;
            _channel = -1;
            _atr = null;

            // Checked once outside the lock so that no lock is taken when there is no session. It
            // is checked again inside, so only one caller raises HandleSessionClosed for a given
            // session.
            if (_isInSession)
            {
                lock (_lock)
                {
                    if (_isInSession)
                    {
                        _isInSession = false;
                        HandleSessionClosed(_sessionId, invocationId, SessionClosedReason.LostCard);
                        _sessionId = Guid.Empty;
                    }
                }
            }

            HandleSecureElementRemoved(Guid.NewGuid());
        }

        /// <summary>
        /// This only stops card events. The handlers stay attached and any open session is left as
        /// it is.
        /// </summary>
        public override void Stop()
        {
            _enabler.StopCardEvents();
        }

        /// <summary>
        /// An empty sessionId skips the session match, so a caller without a session can still
        /// retrieve the element while a card is present. The element reported is null if
        /// InitializeCaches has not run yet.
        /// </summary>
        public override void RetrieveSecureElement(Guid sessionId, Guid invocationId)
        {
            if (sessionId != Guid.Empty)
            {
                if (!sessionId.Equals(_sessionId))
                {
                    HandleSecureElementRetrieveCancelled(sessionId, invocationId, SecureElementRetrieveCancelledReason.InvalidSession);
                    return;
                }
            }

            if (!_isCardInserted)
            {
                HandleSecureElementRetrieveCancelled(sessionId, invocationId, SecureElementRetrieveCancelledReason.NoCard);
                return;
            }

            HandleSecureElementRetrieved(sessionId, invocationId, _secureElement);
        }

        public override void OpenAttachedSession(Guid sessionId, Guid invocationId, SecureString pin)
        {
            if (!_isCardInserted || _secureElement == null)
            {
                HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.NoCard);
                return;
            }

            // Only one session can exist at a time. An empty id is refused because Guid.Empty is
            // the "no session" marker in _sessionId.
            if (_isInSession || sessionId.Equals(Guid.Empty))
            {
                HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.InvalidSession);
                return;
            }

            // An empty PIN is rejected here, before Login is called.
            if (pin.Length == 0)
            {
                _logger.LogError("Enabler.Login : pin empty.");
                HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.ProcessInterrupted);
                return;
            }

            try
            {
                _invocationInformation.Initialize("Enabler.Login", invocationId);
                _enabler.Login(pin);

                try
                {
                    // With CSP enabled, the reader, channel, PIN and decoded authentication
                    // certificate bytes go to CspBinding. A failure there cancels the open even
                    // though Login has already succeeded.
                    if (_enableCsp)
                    {
                        CspBinding.Acquire(_readerName, _channel, pin, Convert.FromBase64String(_secureElement.AuthenticationCertificate.RawValue));
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("CSP: Acquire: " + ex);
                    HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.ProcessInterrupted);
                    return;
                }

                // The session fields are set only after both Login and the CSP step have
                // succeeded.
                lock (_lock)
                {
                    _sessionId = sessionId;
                    _isInSession = true;
                }

                HandleSessionOpened(_sessionId, invocationId, _secureElement, null, new Dictionary<string, string>());
            }
            catch (NUZIPINException ex)
            {
                // Maps the remaining PIN attempts: 2 or any other count gives
                // PinTerminalIncorrect, 1 gives PinLast and 0 gives PinBlocked. For example, a
                // wrong PIN that leaves 1 attempt reports PinLast.
                switch (ex.AttemptsLeft)
                {
                    case 2:
                        HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.PinTerminalIncorrect);
                        break;
                    case 1:
                        HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.PinLast);
                        break;
                    case 0:
                        HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.PinBlocked);
                        break;
                    default:
                        HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.PinTerminalIncorrect);
                        break;

                }

            }
            catch (Exception ex)
            {
                _logger.LogError("Enabler.Login : " + ex);
                HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.ProcessInterrupted);
            }
            finally
            {
                // Runs on every exit path, including the early return after a CSP failure.
                _invocationInformation.Clear();
            }
        }

        /// <summary>
        /// Checks the PIN by calling Login. Any exception, not only a wrong PIN, is reported as
        /// false.
        /// </summary>
        public override void CheckPin(Guid sessionId, Guid invocationId, SecureString pin)
        {
            try
            {
                _invocationInformation.Initialize("Enabler.Login", invocationId);
                _enabler.Login(pin);
                HandlePinCheckVerified(_sessionId, invocationId, true);
            }
            catch (Exception ex)
            {
                _logger.LogError("Enabler.Login : " + ex);
                HandlePinCheckVerified(_sessionId, invocationId, false);
            }
            finally
            {
                _invocationInformation.Clear();
            }
        }

        /// <summary>
        /// Detached sessions are not offered; each request is cancelled as InvalidSession.
        /// </summary>
        public override void OpenDetachedSession(Guid sessionId, Guid invocationId, string ura)
        {
            HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.InvalidSession);
        }

        /// <summary>
        /// No sessions are stored for retrieval, so every lookup reports NotFound.
        /// </summary>
        public override void RetrieveSession(Guid sessionId, Guid invocationId)
        {
            HandleRetrieveSessionCancelled(sessionId, invocationId, SessionRetrieveCancelledReason.NotFound);
        }

        /// <summary>
        /// When there is no card, no open session or a different session id, the request is ignored
        /// and no callback is raised.
        /// </summary>
        public override void CloseSession(Guid sessionId, Guid invocationId, SessionClosedReason reason)
        {
            if (!_isCardInserted)
            {
                return;
            }

            if (!_isInSession)
            {
                return;
            }

            if (_sessionId != sessionId)
            {
                return;
            }

            try
            {
                _invocationInformation.Initialize("Enabler.Logout", invocationId);
                _enabler.Logout();

                lock (_lock)
                {
                    _sessionId = Guid.Empty;
                    _isInSession = false;
                }

                // HandleSessionClosed is raised only after Logout succeeds. If Logout throws, the
                // session fields stay set and only a log entry is written.
                HandleSessionClosed(sessionId, invocationId, reason);
            }
            catch (Exception ex)
            {
                _logger.LogError("Enabler.Logout : " + ex);
            }
            finally
            {
                _invocationInformation.Clear();
            }
        }

        /// <summary>
        /// The user-name overload always cancels with NoSuitableCertificate and an empty session
        /// id.
        /// </summary>
        [Obsolete]
        public override void SubmitBag(string userName, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag)
        {
            HandleTransactionCancelled(Guid.Empty, invocationId, transactionId, TransactionCancelledReason.NoSuitableCertificate);
        }

        public override bool CanExecute => true;

        public override ExecutionMode ExecutionMode => ExecutionMode.MultiProcessSupportingMultiSession;

        public override void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag)
        {
            // The Authenticatie filter flag selects the authentication key below; without it the QES
            // key signs, which requires a certificate marked for signing.
            var doUseAuthOnlyCertificate = signDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter.HasFlag(CertificateKeyUsageFilter.Authenticatie);

            // All three checks report NoSession, whether the card, the session or the matching id
            // is missing.
            if (!_isCardInserted)
            {
                HandleTransactionCancelled(sessionId, invocationId, transactionId, TransactionCancelledReason.NoSession);
                return;
            }

            if (!_isInSession)
            {
                HandleTransactionCancelled(sessionId, invocationId, transactionId, TransactionCancelledReason.NoSession);
                return;
            }

            if (!sessionId.Equals(_sessionId))
            {
                HandleTransactionCancelled(sessionId, invocationId, transactionId, TransactionCancelledReason.NoSession);
                return;
            }

            // Without the authentication flag, the card must hold a Sign-usage certificate.
            // InitializeSecureElement adds one only when the QES certificate was read.
            if (!doUseAuthOnlyCertificate)
            {
                if (!_secureElement.Certificates.Exists(p => p.KeyUsage == KeyUsage.Sign))
                {
                    HandleTransactionCancelled(sessionId, invocationId, transactionId, TransactionCancelledReason.NoSuitableCertificate);
                    return;
                }
            }

            // Throws ArgumentException for an empty bag before any signing starts; that exception
            // is not caught in this method.
            var signedDataBag = ConstructSignedDataBag(signDataRequestBag, transactionId);

            // Requests are signed one after another. The first failure cancels the whole
            // transaction, and signatures already made are not reported.
            foreach (var signDataRequest in signDataRequestBag.Content.Values)
            {
                try
                {
                    var dataBase64 = ReadData(signDataRequest);

                    _invocationInformation.Initialize("Enabler.PerformCryptoOperation", invocationId);

                    var keyCertType = doUseAuthOnlyCertificate ? KeyCertType.CertKeyAuth : KeyCertType.CertKeyQes;
                    var tokenHashAlgorithm = _hashAlgorithms[signDataRequestBag.HashAlgorithm];

                    // Base64 text is decoded, signed with the chosen key after the digest info is
                    // wrapped around it, and then encoded back to Base64.
                    var dataAsBase64Signed = Convert.ToBase64String(_enabler.PerformCryptoOperation(keyCertType, Convert.FromBase64String(dataBase64), tokenHashAlgorithm));

                    var signedData = new SignedData(signDataRequest.Id, signDataRequest.Id, dataAsBase64Signed, signDataRequest.ReferenceId);
                    signedDataBag.Add(signedData);
                }
                catch (Exception ex)
                {
                    _logger.LogError("Enabler.PerformCryptoOperation : " + ex);
                    HandleTransactionCancelled(sessionId, invocationId, transactionId, TransactionCancelledReason.UnknownSigningException);
                    // An exception whose message contains this text is treated like a card
                    // removal. That clears the card state and, since a session is open, also
                    // closes it with LostCard.
                    if (ex.Message.Contains("wrong PIN code"))
                    {
                        _enabler_OnCardRemove(this);
                    }
                    return;
                }
                finally
                {
                    _invocationInformation.Clear();
                }
            }

            // Reached only when every request in the bag was signed.
            HandleTransactionFinished(sessionId, invocationId, transactionId, signedDataBag);
        }

        /// <summary>
        /// Returns the request's Base64 data. A null request or empty data throws, and the signing
        /// loop turns that into UnknownSigningException.
        /// </summary>
        private string ReadData(SignDataRequest signDataRequest)
        {
            if (signDataRequest == null)
            {
                throw new ArgumentException(nameof(signDataRequest));
            }

            if (string.IsNullOrEmpty(signDataRequest.Data))
            {
                throw new ArgumentException(nameof(signDataRequest));
            }

            return signDataRequest.Data;
        }

        private SignedDataBag ConstructSignedDataBag(SignDataRequestBag signDataRequestBag, Guid transactionId)
        {
            if (signDataRequestBag == null)
            {
                throw new ArgumentException(nameof(signDataRequestBag));
            }

            if (signDataRequestBag.Content.Count < 1)
            {
                throw new ArgumentException(nameof(signDataRequestBag));
            }

            return new SignedDataBag(transactionId);

        }

        /// <summary>
        /// Builds the SecureElement once per inserted card using double-checked locking. The
        /// unlocked test avoids taking the lock when nothing is needed; the test inside stops a
        /// second thread from repeating the card reads.
        /// </summary>
        public override void InitializeCaches(Guid invocationId)
        {
            if (_isCardInserted && _secureElement == null)
            {
                lock (_lock)
                {
                    try
                    {
                        if (_isCardInserted && _secureElement == null)
                        {
                            _invocationInformation.Initialize("Enabler.GetSerialNumber", invocationId);
                            string label = null;
                            // If reading the label fails, the label is left null instead of
                            // stopping initialization.
                            try
                            {
                                label = _enabler.GetTokenLabel().Trim();
                            }
                            catch (NUZIException) { }

                            bool isPersonalized = _enabler.IsPersonalized();
                            var metaData = new Dictionary<string, string>
                            {
                                { "Label", label },
                                { "ATR", _atr == null ? null : System.Convert.ToBase64String(_atr) },
                                { "IsPersonalized", isPersonalized.ToString() },
                            };

                            InitializeSecureElement(invocationId, metaData);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The same wrong-PIN handling as in SubmitBag. The card state is reset,
                        // then the exception is rethrown to the caller.
                        if (ex.Message.Contains("wrong PIN code"))
                        {
                            _enabler_OnCardRemove(this);
                        }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the authentication certificate, then the QES certificate. Each chain is registered
        /// in the cache only when the cache does not already hold it. A NUZIException stops further
        /// reads but still creates the SecureElement from the certificates collected so far, for
        /// example only the authentication one. Other exceptions propagate and leave _secureElement
        /// null.
        /// </summary>
        public void InitializeSecureElement(Guid invocationId, Dictionary<string, string> metaData)
        {
            var certificates = new List<Certificate>();

            try
            {
                _invocationInformation.Initialize("Enabler.GetCertificate", invocationId);
                var certificateAuth = _enabler.GetCertificate(KeyCertType.CertKeyAuth);

                if (!_chainCache.ContainsChainFor(certificateAuth))
                {
                    _invocationInformation.Initialize("Enabler.GetCertificateChain", invocationId);
                    var chain = _enabler.GetCertificateChain(KeyCertType.CertKeyAuth);
                    _chainCache.RegisterChainFor(certificateAuth, chain);
                }

                certificates.Add(new Nl.Lanmero.Cid.Client.Sdk.Core.Types.Certificate(Convert.ToBase64String(certificateAuth), KeyUsage.Authenticate));


                _invocationInformation.Initialize("Enabler.GetCertificate", invocationId);
                var certificateSign = _enabler.GetCertificate(KeyCertType.CertKeyQes);

                // A null QES certificate leaves the element with only the authentication
                // certificate, so signing without the authentication flag is later refused.
                if (certificateSign != null)
                {
                    if (!_chainCache.ContainsChainFor(certificateSign))
                    {
                        _invocationInformation.Initialize("Enabler.GetCertificateChain", invocationId);
                        var chain = _enabler.GetCertificateChain(KeyCertType.CertKeyQes);
                        _chainCache.RegisterChainFor(certificateSign, chain);
                    }

                    certificates.Add(new Nl.Lanmero.Cid.Client.Sdk.Core.Types.Certificate(Convert.ToBase64String(certificateSign), KeyUsage.Sign));
                }
            }
            catch (NUZIException)
            {
            }

            _secureElement = new SecureElement(metaData, certificates);
        }

        public void Dispose()
        {
            Dispose(true);
        }
        public void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Attached sessions based on a certificate are not offered; each request is cancelled as
        /// InvalidSession.
        /// </summary>
        public override void OpenAttachedSession(Guid sessionId, Guid invocationId, X509Certificate2 certificate)
        {
            HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.InvalidSession);
        }
    }
}
