// Stand-in for the card client SDK (the host that loads the gateway): its data types, reasons and the
// raw card access contract, with only the members that the gateway, the example and the tests use.
using System;
using System.Collections.Generic;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public enum ExecutionMode
    {
        MultiProcessSupportingMultiSession,
    }
}

namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    public enum SessionClosedReason
    {
        LostCard,
        UserLoggedOut,
    }

    public enum SessionOpenCancelledReason
    {
        NoCard,
        InvalidSession,
        ProcessInterrupted,
        PinTerminalIncorrect,
        PinLast,
        PinBlocked,
    }

    public enum SecureElementRetrieveCancelledReason
    {
        InvalidSession,
        NoCard,
    }

    public enum SessionRetrieveCancelledReason
    {
        NotFound,
    }

    public enum TransactionCancelledReason
    {
        NoSession,
        NoSuitableCertificate,
        UnknownSigningException,
    }

    /// <summary>
    /// Raw access to the card in the reader.
    /// </summary>
    public interface IWinscardProxy
    {
        byte[] ResetIccWarm();
        byte[] ResetIccCold();
        void BeginTransaction();
        void EndTransaction();
        byte[] Transmit(byte[] rawApdu);
    }
}

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    public sealed class TransmitException : Exception
    {
    }

    public enum KeyUsage
    {
        Authenticate,
        Sign,
    }

    /// <summary>
    /// A card certificate; RawValue is its DER encoding in base64.
    /// </summary>
    public sealed class Certificate
    {
        public Certificate(string rawValue, KeyUsage keyUsage)
        {
            RawValue = rawValue;
            KeyUsage = keyUsage;
        }

        public string RawValue { get; }

        public KeyUsage KeyUsage { get; }
    }

    public sealed class SecureElement
    {
        public SecureElement(Dictionary<string, string> metaData, List<Certificate> certificates)
        {
            MetaData = metaData;
            Certificates = certificates;
        }

        public Dictionary<string, string> MetaData { get; }

        public List<Certificate> Certificates { get; }

        public Certificate AuthenticationCertificate => Certificates.Find(c => c.KeyUsage == KeyUsage.Authenticate);
    }

    /// <summary>
    /// Data is the base64 digest to sign; HashAlgorithm of the bag names its algorithm.
    /// </summary>
    public sealed class SignDataRequest
    {
        public string Id { get; set; }

        public string Data { get; set; }

        public string ReferenceId { get; set; }
    }

    public sealed class SignDataRequestBag
    {
        public RequestOptions RequestOptions { get; set; } = new RequestOptions();

        public Dictionary<string, SignDataRequest> Content { get; set; } = new Dictionary<string, SignDataRequest>();

        public string HashAlgorithm { get; set; }
    }

    /// <summary>
    /// Signature is the card's signature in base64.
    /// </summary>
    public sealed class SignedData
    {
        public SignedData(string id, string requestId, string signature, string referenceId)
        {
            Id = id;
            RequestId = requestId;
            Signature = signature;
            ReferenceId = referenceId;
        }

        public string Id { get; }

        public string RequestId { get; }

        public string Signature { get; }

        public string ReferenceId { get; }
    }

    public sealed class SignedDataBag
    {
        public SignedDataBag(Guid transactionId)
        {
            TransactionId = transactionId;
        }

        public Guid TransactionId { get; }

        public List<SignedData> Items { get; } = new List<SignedData>();

        public void Add(SignedData signedData)
        {
            Items.Add(signedData);
        }
    }
}

namespace Nl.Lanmero.Cid.Client.Sdk.Options
{
    public sealed class RequestOptions
    {
        public SignatureOptions SignatureOptions { get; set; } = new SignatureOptions();
    }

    public sealed class SignatureOptions
    {
        public CertificateFilter CertificateFilter { get; set; } = new CertificateFilter();
    }

    public sealed class CertificateFilter
    {
        public CertificateKeyUsageFilter CertificateKeyUsageFilter { get; set; }
    }

    [Flags]
    public enum CertificateKeyUsageFilter
    {
        Authenticatie = 1,
    }
}
