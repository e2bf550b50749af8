/*
 * xUnit tests drive DesktopGateway's service proxy against a simulated card reader and check its
 * behaviour through the callbacks it raises. Every Handled callback is recorded in `_events` as a
 * name plus its arguments, and tests assert on the order of names or on the last argument, which
 * holds the reason or result. The constructor builds a fresh gateway for each test, and Dispose
 * stops monitoring and empties the shared reader. The usual order is: start monitoring, insert a
 * card, initialize caches, open an attached session, then retrieve the element or submit sign
 * bags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using com.lanmero.safesign;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Parsers;
using Nl.Lanmero.Cid.Client.Sdk.Core.Provider;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using Nl.Lanmero.Cid.Sdk.Desktop.Gateway;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The jobs through DesktopGateway, joined as the host joins them; the simulated reader is shared,
    /// so these run in one class, one at a time.
    /// </summary>
    public sealed class GatewayTests : IDisposable
    {
        /// <summary>
        /// Every simulated card from NewCard gets this PIN, so "0000" always counts as a wrong PIN.
        /// </summary>
        private const string Pin = "1234";
        /// <summary>
        /// The gateway is given this cache so a test can later check that InitializeCaches stored a
        /// chain for each certificate.
        /// </summary>
        private readonly MemoryChainCache _chainCache = new MemoryChainCache();
        private readonly DesktopGateway _gateway;
        /// <summary>
        /// Holds callbacks in arrival order; helpers search it by name, and Clear lets a test
        /// assert only on what follows.
        /// </summary>
        private readonly List<(string Name, object[] Arguments)> _events = new List<(string, object[])>();
        /// <summary>
        /// Open, Sign and CheckPin reuse this id; passing any other Guid exercises the
        /// foreign-session cancel paths.
        /// </summary>
        private readonly Guid _sessionId = Guid.NewGuid();

        public GatewayTests()
        {
            // The reader is static and shared, so any card left in it is removed before the new
            // gateway starts.
            SimulatedReader.Remove();
            // Only SHA256 is in the hash algorithm table, so a bag naming MD5 is cancelled in the
            // SubmitBag cancel test.
            _gateway = new DesktopGateway(new StandardErrorLogger(), _chainCache, true, new CertificateParser(), new CertificateValidator(),
                new Dictionary<string, ITokenHashAlgorithm> { { "SHA256", TokenHashAlgorithm.Sha256 } }, false);
            // Appends every callback raised through the proxy, so even unexpected events show up
            // in the sequence assertions.
            Proxy.Handled += (name, arguments) => _events.Add((name, arguments));
        }

        public void Dispose()
        {
            // Stopping first means the following removal raises no callbacks, as the monitoring
            // test shows after Stop.
            Proxy.Stop();
            SimulatedReader.Remove();
        }

        private ServiceProxyBase Proxy => _gateway.ServiceProxy;

        /// <summary>
        /// With hasQesKey false the card carries only the authentication certificate.
        /// </summary>
        private static SimulatedCard NewCard(bool hasQesKey = true) => new SimulatedCard("A. Jansen", "123456789", Pin, hasQesKey);

        /// <summary>
        /// An empty string gives an empty SecureString, which the open-session test expects to be
        /// cancelled with ProcessInterrupted.
        /// </summary>
        private static SecureString Secure(string pin) => new NetworkCredential(string.Empty, pin).SecurePassword;

        /// <summary>
        /// Monitoring must start before insertion so the insert is seen as an event; start is false
        /// when a test has already started the monitor or wants the card to go unseen.
        /// </summary>
        private SimulatedCard InsertCard(bool hasQesKey = true, bool start = true)
        {
            var card = NewCard(hasQesKey);
            if (start)
            {
                Proxy.Start(Guid.NewGuid());
            }
            SimulatedReader.Insert(card);
            Proxy.InitializeCaches(Guid.NewGuid());
            return card;
        }

        private void Open(string pin = Pin) => Proxy.OpenAttachedSession(_sessionId, Guid.NewGuid(), Secure(pin));

        /// <summary>
        /// Enumerable.Last throws when no event of that name was recorded, so a missing callback
        /// fails the test here.
        /// </summary>
        private object[] Last(string name) => _events.Last(e => e.Name == name).Arguments;

        private object LastReason(string name) => Last(name).Last();

        /// <summary>
        /// Example: after cancels for NoCard and then InvalidSession, this yields exactly those two
        /// values, oldest first.
        /// </summary>
        private IEnumerable<object> Reasons(string name) => _events.Where(e => e.Name == name).Select(e => e.Arguments.Last());

        private SecureElement RetrieveElement()
        {
            // Guid.Empty is accepted as the session id for retrieval, while a random non-empty id
            // is cancelled with InvalidSession; argument 2 of the retrieved callback is the
            // element.
            Proxy.RetrieveSecureElement(Guid.Empty, Guid.NewGuid());
            return (SecureElement)Last("HandleSecureElementRetrieved")[2];
        }

        private void Sign(SignDataRequestBag bag, Guid? sessionId = null) => Proxy.SubmitBag(sessionId ?? _sessionId, Guid.NewGuid(), Guid.NewGuid(), bag);

        /// <summary>
        /// Each digest is keyed by its index as a string, so two digests get ids "0" and "1", and a
        /// result item's Id maps back through int.Parse.
        /// </summary>
        private static SignDataRequestBag Bag(string hashAlgorithm, CertificateKeyUsageFilter filter, params byte[][] digests)
        {
            var bag = new SignDataRequestBag { HashAlgorithm = hashAlgorithm };
            bag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter = filter;
            foreach (var digest in digests)
            {
                var id = bag.Content.Count.ToString();
                bag.Content.Add(id, new SignDataRequest { Id = id, Data = Convert.ToBase64String(digest) });
            }
            return bag;
        }

        /// <summary>
        /// Loads the certificate from its base64 RawValue and checks a PKCS#1 v1.5 signature over
        /// the already computed SHA-256 digest; a signature from another key gives false.
        /// </summary>
        private static bool Verifies(Certificate certificate, byte[] digest, string signature)
        {
            using (var parsed = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate.RawValue)))
            {
                return parsed.GetRSAPublicKey().VerifyHash(digest, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        [Fact]
        public void Monitoring_CardInAtStartCountsAsInserted_AndStopEndsTheEvents()
        {
            // The card is inserted before Start, so Start itself reports it with exactly one
            // inserted event.
            var card = NewCard();
            SimulatedReader.Insert(card);
            Proxy.Start(Guid.NewGuid());
            Assert.True(Proxy.IsSecureElementInserted);
            Assert.Equal("HandleSecureElementInserted", Assert.Single(_events).Name);

            Proxy.Stop();
            // After Stop, removing and reinserting raise nothing, so the single event from Start
            // is still the only one.
            SimulatedReader.Remove();
            SimulatedReader.Insert(card);
            Assert.Single(_events);
        }

        [Fact]
        public void Removal_WithASessionOpen_ClosesItWithLostCardFirst()
        {
            InsertCard();
            Open();
            _events.Clear();

            SimulatedReader.Remove();

            // With a session open, the close with LostCard comes before the removal event.
            Assert.Equal(new[] { "HandleSessionClosed", "HandleSecureElementRemoved" }, _events.Select(e => e.Name));
            Assert.Equal(SessionClosedReason.LostCard, LastReason("HandleSessionClosed"));
            Assert.False(Proxy.IsSecureElementInserted);
        }

        [Fact]
        public void InitializeCaches_LoadsMetadataCertificatesAndChains()
        {
            var card = InsertCard();
            var element = RetrieveElement();

            Assert.Equal(card.Label, element.MetaData["Label"]);
            Assert.Equal(Convert.ToBase64String(card.Atr), element.MetaData["ATR"]);
            Assert.Equal("True", element.MetaData["IsPersonalized"]);
            // The order is authentication first, then signing; the SubmitBag test relies on
            // indexes 0 and 1.
            Assert.Equal(new[] { KeyUsage.Authenticate, KeyUsage.Sign }, element.Certificates.Select(c => c.KeyUsage));
            Assert.All(element.Certificates, c => Assert.True(_chainCache.ContainsChainFor(Convert.FromBase64String(c.RawValue))));

            SimulatedReader.Remove();
            SimulatedReader.Insert(NewCard(hasQesKey: false));
            // Swapping the card requires a new InitializeCaches before the element reflects the
            // card without a QES key.
            Proxy.InitializeCaches(Guid.NewGuid());
            Assert.Equal(KeyUsage.Authenticate, Assert.Single(RetrieveElement().Certificates).KeyUsage);
        }

        [Fact]
        public void RetrieveSecureElement_IsCancelledForAForeignSessionOrWithoutACard()
        {
            Proxy.Start(Guid.NewGuid());
            // No card yet, so this is cancelled with NoCard; after insertion the random session id
            // gives InvalidSession.
            Proxy.RetrieveSecureElement(Guid.Empty, Guid.NewGuid());
            InsertCard(start: false);
            Proxy.RetrieveSecureElement(Guid.NewGuid(), Guid.NewGuid());

            Assert.Equal(new object[] { SecureElementRetrieveCancelledReason.NoCard, SecureElementRetrieveCancelledReason.InvalidSession },
                Reasons("HandleSecureElementRetrieveCancelled"));
        }

        [Fact]
        public void ProvideDiagnose_ReportsTheSelectedCardsHolder()
        {
            InsertCard();
            var diagnose = new Dictionary<string, object>();
            Proxy.ProvideDiagnose(diagnose);

            var reader = Assert.Single((List<Dictionary<string, object>>)diagnose["CardReaders"]);
            Assert.Equal("A. Jansen", reader["CommonName"]);
            Assert.Equal("123456789", reader["ZorgIdId"]);
            Assert.Empty((List<string>)reader["CertificateWarnings"]);
        }

        [Fact]
        public void OpenAttachedSession_WithTheRightPin_OpensOnce()
        {
            InsertCard();
            Open();
            // A second open for the same session id is cancelled with InvalidSession, while the
            // first opened event carries the id at argument 0.
            Open();

            Assert.Equal(_sessionId, Last("HandleSessionOpened")[0]);
            Assert.Equal(SessionOpenCancelledReason.InvalidSession, LastReason("HandleSessionOpenCancelled"));
        }

        [Fact]
        public void OpenAttachedSession_CancelReasons()
        {
            Proxy.Start(Guid.NewGuid());
            // The cancel reasons in order: no card, empty PIN, Guid.Empty as session id, then the
            // card the monitor never saw.
            Open();
            InsertCard(start: false);
            Open(string.Empty);
            Proxy.OpenAttachedSession(Guid.Empty, Guid.NewGuid(), Secure(Pin));
            // Another card, unseen by the stopped monitor: the login works, the CSP binding does not.
            Proxy.Stop();
            SimulatedReader.Insert(NewCard());
            Open();
            // Three wrong PINs report PinTerminalIncorrect, PinLast and PinBlocked; the right PIN
            // afterwards still gets PinBlocked.
            Open("0000");
            Open("0000");
            Open("0000");
            Open();

            Assert.Equal(new object[]
            {
                SessionOpenCancelledReason.NoCard, SessionOpenCancelledReason.ProcessInterrupted, SessionOpenCancelledReason.InvalidSession,
                SessionOpenCancelledReason.ProcessInterrupted, SessionOpenCancelledReason.PinTerminalIncorrect, SessionOpenCancelledReason.PinLast,
                SessionOpenCancelledReason.PinBlocked, SessionOpenCancelledReason.PinBlocked,
            }, Reasons("HandleSessionOpenCancelled"));
            Assert.DoesNotContain(_events, e => e.Name == "HandleSessionOpened");
        }

        [Fact]
        public void CheckPin_VerifiesThePin()
        {
            InsertCard();
            // No session is opened first, and each call reports the check result as true or false
            // in its last argument.
            Proxy.CheckPin(_sessionId, Guid.NewGuid(), Secure(Pin));
            Proxy.CheckPin(_sessionId, Guid.NewGuid(), Secure("0000"));

            Assert.Equal(new object[] { true, false }, Reasons("HandlePinCheckVerified"));
        }

        [Fact]
        public void SubmitBag_SignsEachDigestWithTheQesOrAuthenticationKey()
        {
            InsertCard();
            Open();
            var element = RetrieveElement();
            var digests = new[] { SHA256.HashData(new byte[] { 1 }), SHA256.HashData(new byte[] { 2 }) };

            // Filter 0 selects the signing certificate at index 1, and every item is checked
            // against the digest its Id points to.
            Sign(Bag("SHA256", 0, digests));
            var signatures = ((SignedDataBag)LastReason("HandleTransactionFinished")).Items;
            Assert.Equal(2, signatures.Count);
            Assert.All(signatures, s => Assert.True(Verifies(element.Certificates[1], digests[int.Parse(s.Id)], s.Signature)));

            Sign(Bag("SHA256", CertificateKeyUsageFilter.Authenticatie, digests[0]));
            var authenticationSignature = Assert.Single(((SignedDataBag)LastReason("HandleTransactionFinished")).Items).Signature;
            Assert.True(Verifies(element.Certificates[0], digests[0], authenticationSignature));
            // The authentication signature fails against the signing certificate, proving a
            // different key was used.
            Assert.False(Verifies(element.Certificates[1], digests[0], authenticationSignature));
        }

        [Fact]
        public void SubmitBag_CancelReasons_AndAWrongPinCodeFailureEndsTheSession()
        {
            var digest = SHA256.HashData(new byte[] { 1 });
            var authentication = CertificateKeyUsageFilter.Authenticatie;
            InsertCard(hasQesKey: false);
            // Cancelled with NoSession before any open, then with NoSession for a foreign id, and
            // then with NoSuitableCertificate because filter 0 needs the missing QES key.
            Sign(Bag("SHA256", authentication, digest));
            Open();
            Sign(Bag("SHA256", authentication, digest), Guid.NewGuid());
            Sign(Bag("SHA256", 0, digest));
            // An empty digest, the unlisted MD5 algorithm and signing after a warm reset each end
            // in UnknownSigningException.
            Sign(Bag("SHA256", authentication, digest, new byte[0]));
            Sign(Bag("MD5", authentication, digest));
            // After the card is reset under an open session, the next signing fails and the
            // session is closed with LostCard.
            _gateway.WinscardProxy.ResetIccWarm();
            Sign(Bag("SHA256", authentication, digest));

            Assert.Equal(new object[]
            {
                TransactionCancelledReason.NoSession, TransactionCancelledReason.NoSession, TransactionCancelledReason.NoSuitableCertificate,
                TransactionCancelledReason.UnknownSigningException, TransactionCancelledReason.UnknownSigningException,
                TransactionCancelledReason.UnknownSigningException,
            }, Reasons("HandleTransactionCancelled"));
            Assert.DoesNotContain(_events, e => e.Name == "HandleTransactionFinished");
            Assert.Equal(SessionClosedReason.LostCard, LastReason("HandleSessionClosed"));
        }

        [Fact]
        public void CloseSession_ClosesWithTheGivenReason()
        {
            InsertCard();
            Open();
            Proxy.CloseSession(_sessionId, Guid.NewGuid(), SessionClosedReason.UserLoggedOut);
            // Once the session is closed, signing is cancelled with NoSession.
            Sign(Bag("SHA256", 0, SHA256.HashData(new byte[] { 1 })));

            Assert.Equal(SessionClosedReason.UserLoggedOut, LastReason("HandleSessionClosed"));
            Assert.Equal(TransactionCancelledReason.NoSession, LastReason("HandleTransactionCancelled"));
        }

        [Fact]
        public void SessionKindsNotOffered_AreCancelled()
        {
            InsertCard();
            // Detached sessions and certificate-based attached sessions are both cancelled with
            // InvalidSession, and retrieval reports NotFound.
            Proxy.OpenDetachedSession(_sessionId, Guid.NewGuid(), "ura");
            Proxy.OpenAttachedSession(_sessionId, Guid.NewGuid(), (X509Certificate2)null);
            Proxy.RetrieveSession(_sessionId, Guid.NewGuid());
#pragma warning disable CS0612
            // The user-name overload is marked obsolete (warning CS0612, suppressed here) and is
            // cancelled with NoSuitableCertificate.
            Proxy.SubmitBag("user", Guid.NewGuid(), Guid.NewGuid(), Bag("SHA256", 0, SHA256.HashData(new byte[] { 1 })));
#pragma warning restore CS0612

            Assert.Equal(new object[] { SessionOpenCancelledReason.InvalidSession, SessionOpenCancelledReason.InvalidSession },
                Reasons("HandleSessionOpenCancelled"));
            Assert.Equal(SessionRetrieveCancelledReason.NotFound, LastReason("HandleRetrieveSessionCancelled"));
            Assert.Equal(TransactionCancelledReason.NoSuitableCertificate, LastReason("HandleTransactionCancelled"));
        }

        [Fact]
        public void WinscardProxy_ResetsTransmitsAndReportsFailures()
        {
            var card = InsertCard();
            var winscard = _gateway.WinscardProxy;

            Assert.Equal(card.Atr, winscard.ResetIccWarm());
            Assert.Equal(card.Atr, winscard.ResetIccCold());
            winscard.BeginTransaction();
            // The ISO 7816 GET CHALLENGE command asks for 8 bytes, so the answer holds 8 random
            // bytes plus the 90 00 status word, 10 in all.
            var answer = winscard.Transmit(new byte[] { 0x00, 0x84, 0x00, 0x00, 0x08 });
            winscard.EndTransaction();
            Assert.Equal(10, answer.Length);
            Assert.Equal(new byte[] { 0x90, 0x00 }, answer.Skip(8));

            SimulatedReader.Remove();
            // Once the card is gone, Transmit throws instead of returning a status word.
            Assert.Throws<TransmitException>(() => winscard.Transmit(new byte[] { 0x00, 0x84, 0x00, 0x00, 0x08 }));
        }
    }
}
