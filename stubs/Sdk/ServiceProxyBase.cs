// Stand-in for the card client SDK's service proxy base: the members that a gateway overrides, and the
// Handle... methods through which it reports outcomes, each raised to the host as the Handled event.
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Provider
{
    public abstract class ServiceProxyBase
    {
        /// <summary>
        /// Raised by every Handle... method with the method's name and its arguments.
        /// </summary>
        public event Action<string, object[]> Handled;

        public abstract bool IsSecureElementInserted { get; }
        public abstract bool IsSecureElementReady { get; }
        public abstract bool CanExecute { get; }
        public abstract ExecutionMode ExecutionMode { get; }

        public abstract void Start(Guid invocationId);
        public abstract void Stop();
        public abstract void InitializeCaches(Guid invocationId);
        public abstract void ProvideDiagnose(Dictionary<string, object> dictionary);
        public abstract void RetrieveSecureElement(Guid sessionId, Guid invocationId);
        public abstract void OpenAttachedSession(Guid sessionId, Guid invocationId, SecureString pin);
        public abstract void OpenAttachedSession(Guid sessionId, Guid invocationId, X509Certificate2 certificate);
        public abstract void OpenDetachedSession(Guid sessionId, Guid invocationId, string ura);
        public abstract void RetrieveSession(Guid sessionId, Guid invocationId);
        public abstract void CheckPin(Guid sessionId, Guid invocationId, SecureString pin);
        public abstract void CloseSession(Guid sessionId, Guid invocationId, SessionClosedReason reason);
        public abstract void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag);
        [Obsolete]
        public abstract void SubmitBag(string userName, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag);

        private void Raise(string name, params object[] arguments)
        {
            Handled?.Invoke(name, arguments);
        }

        protected void HandleSecureElementInserted(Guid invocationId) =>
            Raise(nameof(HandleSecureElementInserted), invocationId);

        protected void HandleSecureElementRemoved(Guid invocationId) =>
            Raise(nameof(HandleSecureElementRemoved), invocationId);

        protected void HandleSecureElementRetrieved(Guid sessionId, Guid invocationId, SecureElement secureElement) =>
            Raise(nameof(HandleSecureElementRetrieved), sessionId, invocationId, secureElement);

        protected void HandleSecureElementRetrieveCancelled(Guid sessionId, Guid invocationId, SecureElementRetrieveCancelledReason reason) =>
            Raise(nameof(HandleSecureElementRetrieveCancelled), sessionId, invocationId, reason);

        protected void HandleSessionOpened(Guid sessionId, Guid invocationId, SecureElement secureElement, string userName, Dictionary<string, string> properties) =>
            Raise(nameof(HandleSessionOpened), sessionId, invocationId, secureElement, userName, properties);

        protected void HandleSessionOpenCancelled(Guid sessionId, Guid invocationId, SessionOpenCancelledReason reason) =>
            Raise(nameof(HandleSessionOpenCancelled), sessionId, invocationId, reason);

        protected void HandleRetrieveSessionCancelled(Guid sessionId, Guid invocationId, SessionRetrieveCancelledReason reason) =>
            Raise(nameof(HandleRetrieveSessionCancelled), sessionId, invocationId, reason);

        protected void HandleSessionClosed(Guid sessionId, Guid invocationId, SessionClosedReason reason) =>
            Raise(nameof(HandleSessionClosed), sessionId, invocationId, reason);

        protected void HandlePinCheckVerified(Guid sessionId, Guid invocationId, bool verified) =>
            Raise(nameof(HandlePinCheckVerified), sessionId, invocationId, verified);

        protected void HandleTransactionFinished(Guid sessionId, Guid invocationId, Guid transactionId, SignedDataBag signedDataBag) =>
            Raise(nameof(HandleTransactionFinished), sessionId, invocationId, transactionId, signedDataBag);

        protected void HandleTransactionCancelled(Guid sessionId, Guid invocationId, Guid transactionId, TransactionCancelledReason reason) =>
            Raise(nameof(HandleTransactionCancelled), sessionId, invocationId, transactionId, reason);
    }
}
