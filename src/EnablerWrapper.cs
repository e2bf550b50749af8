/*
 * Adapts a NUZI instance to the IEnabler interface, so callers depend on the interface rather than
 * on the concrete type. The constructor creates the NUZI object and subscribes to its three
 * events. Each handler re-raises the matching event with this wrapper as sender, so subscribers
 * never receive the inner object. Most methods pass straight through. PerformCryptoOperation first
 * wraps the data with the hash algorithm's digest info, and Transmit turns a NUZIException into a
 * TransmitException.
 */
using System.Collections.Generic;
using System.Security;
using com.lanmero.safesign;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using static com.lanmero.safesign.NUZI;

namespace Nl.Lanmero.Cid.Sdk.Desktop.Gateway
{
    internal sealed class EnablerWrapper : IEnabler
    {
        public event EventLogHandler OnEventLog;

        public event CardRemovedHandler OnCardRemove;

        public event CardInsertedHandler OnCardInsert;

        /// <summary>
        /// Created once in the constructor and used by every member; the wrapper keeps no other
        /// state of its own.
        /// </summary>
        private NUZI _enabler;

        /// <summary>
        /// The debugMode flag is passed unchanged to the NUZI constructor; this class does nothing
        /// else with it.
        /// </summary>
        public EnablerWrapper(bool debugMode)
        {
            _enabler = new NUZI(debugMode);
            // These subscriptions let card events from the inner object reach this wrapper's
            // subscribers. The null-conditional invokes in the handlers drop an event when nobody
            // is listening.
            _enabler.OnEventLog += _enabler_OnEventLog;
            _enabler.OnCardInsert += _enabler_OnCardInsert;
            _enabler.OnCardRemove += _enabler_OnCardRemove;
        }

        private void _enabler_OnCardInsert(object sender, CardInsertedArgs args)
        {
            OnCardInsert?.Invoke(this, args);
        }

        private void _enabler_OnCardRemove(object sender)
        {
            OnCardRemove?.Invoke(this);
        }

        private void _enabler_OnEventLog(object sender, string message)
        {
            OnEventLog?.Invoke(this, message);
        }
   
        public List<ReaderDiagnostic> DiagnosticInfo()
        {
            return _enabler.DiagnosticInfo();
        }

        public byte[] GetCertificate(KeyCertType cert)
        {
            return _enabler.GetCertificate(cert);
        }

        public List<byte[]> GetCertificateChain(KeyCertType cert)
        {
            return _enabler.GetCertificateChain(cert);
        }

        public string GetTokenLabel()
        {
            return _enabler.GetTokenLabel();
        }

        public void Login(SecureString pin)
        {
            _enabler.Login(pin);
        }

        public void Logout()
        {
            _enabler.Logout();
        }

        public byte[] PerformCryptoOperation(KeyCertType key, byte[] data, ITokenHashAlgorithm hashAlgorithm)
        {
            // The inner call takes no algorithm argument, so the digest info for the caller's
            // algorithm has to be added here, before the bytes are handed on. Different algorithms
            // therefore send different bytes for the same input.
            data = hashAlgorithm.AddDigestInfo(data);
            return _enabler.PerformCryptoOperation(key, data);
        }
 
        public bool StartCardEvents()
        {
            return _enabler.StartCardEvents();
        }

        public void StopCardEvents()
        {
            _enabler.StopCardEvents();
        }

        public byte[] ResetIcc(ResetType resetType)
        {
            return _enabler.ResetIcc(resetType);
        }
        public void BeginTransaction()
        {
            _enabler.BeginTransaction();
        }

        public void EndTransaction()
        {
            _enabler.EndTransaction();
        }

        public byte[] Transmit(byte[] rawApdu)
        {
            try
            {
                // Only NUZIException is translated, and its message is not carried into the new
                // exception. Other exception types pass through unchanged.
                return _enabler.Transmit(rawApdu);
            }
            catch (NUZIException)
            {
                throw new TransmitException();
            }
        }

        public bool IsPersonalized()
        {
            return _enabler.IsPersonalized();
        }
    }
}
