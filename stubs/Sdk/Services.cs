// Stand-in for the card client SDK's services that the host hands to the gateway: the contracts and a
// small working implementation of each.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Logging
{
    public interface ILogger
    {
        void LogError(string message);
    }

    public sealed class StandardErrorLogger : ILogger
    {
        public void LogError(string message)
        {
            Console.Error.WriteLine("ERROR " + message);
        }
    }
}

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Caching
{
    public interface IChainCache
    {
        bool ContainsChainFor(byte[] certificate);
        void RegisterChainFor(byte[] certificate, List<byte[]> chain);
    }

    /// <summary>
    /// Keeps each certificate's chain in memory, keyed by the certificate's bytes.
    /// </summary>
    public sealed class MemoryChainCache : IChainCache
    {
        private readonly Dictionary<string, List<byte[]>> _chains = new Dictionary<string, List<byte[]>>();

        public bool ContainsChainFor(byte[] certificate)
        {
            return _chains.ContainsKey(Convert.ToBase64String(certificate));
        }

        public void RegisterChainFor(byte[] certificate, List<byte[]> chain)
        {
            _chains[Convert.ToBase64String(certificate)] = chain;
        }
    }
}

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Parsers
{
    public interface ICertificateParser
    {
        Dictionary<string, string> Parse(string certificateBase64, SecureElement secureElement);
    }

    /// <summary>
    /// Reads CommonName (the subject's CN) and UziNumber (the subject's SERIALNUMBER).
    /// </summary>
    public sealed class CertificateParser : ICertificateParser
    {
        private static readonly Dictionary<string, string> FieldsByOid = new Dictionary<string, string>
        {
            { "2.5.4.3", "CommonName" },
            { "2.5.4.5", "UziNumber" },
        };

        public Dictionary<string, string> Parse(string certificateBase64, SecureElement secureElement)
        {
            var fields = new Dictionary<string, string>();
            using (var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificateBase64)))
            {
                foreach (var name in certificate.SubjectName.EnumerateRelativeDistinguishedNames())
                {
                    if (FieldsByOid.TryGetValue(name.GetSingleElementType().Value, out var field))
                    {
                        fields[field] = name.GetSingleElementValue();
                    }
                }
            }
            return fields;
        }
    }
}

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Validators
{
    public interface ICertificateValidator
    {
        List<string> Validate(byte[] certificate);
    }

    /// <summary>
    /// Warns of a certificate outside its validity period.
    /// </summary>
    public sealed class CertificateValidator : ICertificateValidator
    {
        public List<string> Validate(byte[] certificate)
        {
            var warnings = new List<string>();
            using (var parsed = X509CertificateLoader.LoadCertificate(certificate))
            {
                if (DateTime.Now < parsed.NotBefore || DateTime.Now > parsed.NotAfter)
                {
                    warnings.Add($"Certificate valid from {parsed.NotBefore} to {parsed.NotAfter} only");
                }
            }
            return warnings;
        }
    }
}

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms
{
    public interface ITokenHashAlgorithm
    {
        byte[] AddDigestInfo(byte[] digest);
    }

    /// <summary>
    /// Puts a digest behind the DER DigestInfo prefix of its algorithm, as PKCS#1 v1.5 signing needs.
    /// </summary>
    public sealed class TokenHashAlgorithm : ITokenHashAlgorithm
    {
        public static readonly TokenHashAlgorithm Sha256 = new TokenHashAlgorithm("3031300d060960864801650304020105000420");
        public static readonly TokenHashAlgorithm Sha384 = new TokenHashAlgorithm("3041300d060960864801650304020205000430");
        public static readonly TokenHashAlgorithm Sha512 = new TokenHashAlgorithm("3051300d060960864801650304020305000440");

        private readonly byte[] _prefix;

        private TokenHashAlgorithm(string prefixHex)
        {
            _prefix = Convert.FromHexString(prefixHex);
        }

        public byte[] AddDigestInfo(byte[] digest)
        {
            // The prefix ends with the length of the digest's OCTET STRING.
            var length = _prefix[_prefix.Length - 1];
            if (digest.Length != length)
            {
                throw new ArgumentException($"The digest must be {length} bytes.", nameof(digest));
            }
            return _prefix.Concat(digest).ToArray();
        }
    }
}
