/*
 * Declares the card events and card operations that ServiceProxy and WinscardProxy call, and that
 * EnablerWrapper implements over a NUZI instance. Those classes receive an implementation through
 * their constructors.
 */
using com.lanmero.safesign;
using Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms;
using System.Collections.Generic;
using System.Security;
using static com.lanmero.safesign.NUZI;

namespace Nl.Lanmero.Cid.Sdk.Desktop.Gateway
{
    internal interface IEnabler
    {
        event EventLogHandler OnEventLog;

        event CardRemovedHandler OnCardRemove;

        event CardInsertedHandler OnCardInsert;

        /// <summary>
        /// ServiceProxy stores the returned value as its card-inserted flag.
        /// </summary>
        bool StartCardEvents();
        void StopCardEvents();

        List<ReaderDiagnostic> DiagnosticInfo();

        byte[] GetCertificate(KeyCertType cert);
        List<byte[]> GetCertificateChain(KeyCertType cert);
        string GetTokenLabel();

        void Login(SecureString pin);
        void Logout();

        byte[] PerformCryptoOperation(KeyCertType key, byte[] data, ITokenHashAlgorithm hashAlgorithm);
        byte[] ResetIcc(ResetType resetType);

        /// <summary>
        /// These calls bracket a series of Transmit calls; WinscardProxy exposes them directly.
        /// </summary>
        void BeginTransaction();
        void EndTransaction();

        byte[] Transmit(byte[] rawApdu);

        bool IsPersonalized();
    }
}
