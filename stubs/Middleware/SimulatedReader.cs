// Device stand-in for the card reader and the UZI card that the middleware stand-in (NUZI) talks to:
// one static reader with insert and remove, and a card with a test CA, RSA keys and certificates.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace com.lanmero.safesign
{
    public static class SimulatedReader
    {
        public const string Name = "Simulated Reader 0";

        /// <summary>
        /// The enablers whose card events are started.
        /// </summary>
        internal static readonly List<NUZI> Monitors = new List<NUZI>();

        public static SimulatedCard Card { get; private set; }

        /// <summary>
        /// Each insertion gets a new channel.
        /// </summary>
        public static int Channel { get; private set; }

        public static void Insert(SimulatedCard card)
        {
            Card = card;
            Channel++;
            foreach (var enabler in Monitors.ToArray())
            {
                enabler.CardInserted();
            }
        }

        public static void Remove()
        {
            Card = null;
            foreach (var enabler in Monitors.ToArray())
            {
                enabler.CardRemoved();
            }
        }
    }

    public sealed class SimulatedCard
    {
        private readonly RSA _authenticationKey;
        private readonly RSA _qesKey;
        private readonly byte[] _authenticationCertificate;
        private readonly byte[] _qesCertificate;

        /// <summary>
        /// Issues the card's certificates (subject CN=holder, SERIALNUMBER=uziNumber) from a new test CA.
        /// </summary>
        public SimulatedCard(string holder, string uziNumber, string pin, bool hasQesKey)
        {
            Pin = pin;
            Label = "UZI-pas " + uziNumber;
            var subject = $"CN={holder}, SERIALNUMBER={uziNumber}";
            using (var caKey = RSA.Create(2048))
            {
                var caRequest = new CertificateRequest("CN=Simulated UZI Test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                using (var ca = caRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5)))
                {
                    CaCertificate = ca.RawData;
                    _authenticationKey = RSA.Create(2048);
                    _authenticationCertificate = Issue(ca, subject, _authenticationKey, 1);
                    if (hasQesKey)
                    {
                        _qesKey = RSA.Create(2048);
                        _qesCertificate = Issue(ca, subject, _qesKey, 2);
                    }
                }
            }
        }

        private static byte[] Issue(X509Certificate2 ca, string subject, RSA key, byte serialNumber)
        {
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using (var certificate = request.Create(ca, ca.NotBefore, ca.NotAfter, new[] { serialNumber }))
            {
                return certificate.RawData;
            }
        }

        internal string Pin { get; }

        public string Label { get; }

        public byte[] Atr { get; } = { 0x3B, 0xD5, 0x18, 0xFF, 0x81, 0x91, 0xFE, 0x1F, 0xC3, 0x80, 0x73, 0xC8, 0x21, 0x10, 0x0A };

        internal bool IsPersonalized => true;

        internal byte[] CaCertificate { get; }

        internal int AttemptsLeft { get; set; } = 3;

        internal bool LoggedIn { get; set; }

        /// <summary>
        /// Null where the card has no QES key.
        /// </summary>
        internal byte[] GetCertificate(NUZI.KeyCertType type)
        {
            return type == NUZI.KeyCertType.CertKeyAuth ? _authenticationCertificate : _qesCertificate;
        }

        internal RSA GetKey(NUZI.KeyCertType type)
        {
            return type == NUZI.KeyCertType.CertKeyAuth ? _authenticationKey : _qesKey;
        }
    }
}
