// Stand-in for the card middleware's NUZI enabler, a device stand-in: it talks to the SimulatedReader
// and its SimulatedCard instead of a real reader and UZI card.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Numerics;
using System.Security;
using System.Security.Cryptography;

namespace com.lanmero.safesign
{
    public delegate void EventLogHandler(object sender, string message);

    public delegate void CardInsertedHandler(object sender, CardInsertedArgs args);

    public delegate void CardRemovedHandler(object sender);

    public sealed class CardInsertedArgs : EventArgs
    {
        public CardInsertedArgs(string reader, int channel, byte[] atr)
        {
            Reader = reader;
            Channel = channel;
            Atr = atr;
        }

        public string Reader { get; }

        public int Channel { get; }

        public byte[] Atr { get; }
    }

    public sealed class ReaderDiagnostic
    {
        public string readerName;
        public bool uziInserted;
        public bool uziSelected;
        public string uziLabel;
        public long selectedLatency;
    }

    public class NUZIException : Exception
    {
        public NUZIException(string message) : base(message)
        {
        }
    }

    public sealed class NUZIPINException : NUZIException
    {
        public NUZIPINException(int attemptsLeft) : base($"PIN incorrect, {attemptsLeft} attempts left")
        {
            AttemptsLeft = attemptsLeft;
        }

        public int AttemptsLeft { get; }
    }

    /// <summary>
    /// The middleware's CSP binding of a PIN to the card in a reader and channel.
    /// </summary>
    public static class CspBinding
    {
        public static void Acquire(string reader, int channel, SecureString pin, byte[] certificate)
        {
            var card = SimulatedReader.Card;
            if (card == null || reader != SimulatedReader.Name || channel != SimulatedReader.Channel
                || !card.GetCertificate(NUZI.KeyCertType.CertKeyAuth).AsSpan().SequenceEqual(certificate)
                || NUZI.Plain(pin) != card.Pin)
            {
                throw new NUZIException("CSP: no key container for this card, certificate and PIN");
            }
        }
    }

    public sealed class NUZI
    {
        public enum KeyCertType
        {
            CertKeyAuth,
            CertKeyQes,
        }

        public enum ResetType
        {
            Warm,
            Cold,
        }

        public event EventLogHandler OnEventLog;

        public event CardInsertedHandler OnCardInsert;

        public event CardRemovedHandler OnCardRemove;

        private readonly bool _debugMode;

        public NUZI(bool debugMode)
        {
            _debugMode = debugMode;
        }

        internal static string Plain(SecureString pin)
        {
            return new NetworkCredential(string.Empty, pin).Password;
        }

        /// <summary>
        /// Reports a card already in the reader as inserted, as a reader monitor reports its state.
        /// </summary>
        public bool StartCardEvents()
        {
            Log(nameof(StartCardEvents));
            SimulatedReader.Monitors.Add(this);
            if (SimulatedReader.Card == null)
            {
                return false;
            }
            CardInserted();
            return true;
        }

        public void StopCardEvents()
        {
            Log(nameof(StopCardEvents));
            SimulatedReader.Monitors.Remove(this);
        }

        internal void CardInserted()
        {
            Log("card inserted");
            OnCardInsert?.Invoke(this, new CardInsertedArgs(SimulatedReader.Name, SimulatedReader.Channel, SimulatedReader.Card.Atr));
        }

        internal void CardRemoved()
        {
            Log("card removed");
            OnCardRemove?.Invoke(this);
        }

        public List<ReaderDiagnostic> DiagnosticInfo()
        {
            var watch = Stopwatch.StartNew();
            var label = SimulatedReader.Card?.Label;
            return new List<ReaderDiagnostic>
            {
                new ReaderDiagnostic
                {
                    readerName = SimulatedReader.Name,
                    uziInserted = label != null,
                    uziSelected = label != null,
                    uziLabel = label,
                    selectedLatency = watch.ElapsedMilliseconds,
                },
            };
        }

        public byte[] GetCertificate(KeyCertType cert)
        {
            return Card(nameof(GetCertificate)).GetCertificate(cert);
        }

        public List<byte[]> GetCertificateChain(KeyCertType cert)
        {
            return new List<byte[]> { Card(nameof(GetCertificateChain)).CaCertificate };
        }

        public string GetTokenLabel()
        {
            return Card(nameof(GetTokenLabel)).Label.PadRight(32);
        }

        public bool IsPersonalized()
        {
            return Card(nameof(IsPersonalized)).IsPersonalized;
        }

        public void Login(SecureString pin)
        {
            var card = Card(nameof(Login));
            if (card.AttemptsLeft == 0)
            {
                throw new NUZIPINException(0);
            }
            if (Plain(pin) != card.Pin)
            {
                throw new NUZIPINException(--card.AttemptsLeft);
            }
            card.AttemptsLeft = 3;
            card.LoggedIn = true;
        }

        public void Logout()
        {
            Card(nameof(Logout)).LoggedIn = false;
        }

        /// <summary>
        /// Signs data (a DigestInfo) raw with the key's private exponent after PKCS#1 v1.5 type 1
        /// padding, as the card does.
        /// </summary>
        public byte[] PerformCryptoOperation(KeyCertType key, byte[] data)
        {
            var card = Card(nameof(PerformCryptoOperation));
            if (!card.LoggedIn)
            {
                throw new NUZIException("Not logged in: wrong PIN code or none given");
            }
            var parameters = (card.GetKey(key) ?? throw new NUZIException("The card has no such key")).ExportParameters(true);
            var length = parameters.Modulus.Length;
            if (data.Length > length - 11)
            {
                throw new NUZIException("Data too long for the key");
            }
            var block = new byte[length];
            block[1] = 1;
            Array.Fill(block, (byte)0xFF, 2, length - data.Length - 3);
            data.CopyTo(block, length - data.Length);
            var signature = BigInteger.ModPow(new BigInteger(block, true, true), new BigInteger(parameters.D, true, true),
                new BigInteger(parameters.Modulus, true, true)).ToByteArray(true, true);
            var result = new byte[length];
            signature.CopyTo(result, length - signature.Length);
            return result;
        }

        /// <summary>
        /// A reset returns the ATR and ends the login.
        /// </summary>
        public byte[] ResetIcc(ResetType resetType)
        {
            var card = Card(nameof(ResetIcc) + " " + resetType);
            card.LoggedIn = false;
            return card.Atr;
        }

        public void BeginTransaction()
        {
            Card(nameof(BeginTransaction));
        }

        public void EndTransaction()
        {
            Card(nameof(EndTransaction));
        }

        /// <summary>
        /// Answers GET CHALLENGE (INS 0x84) with Le random bytes and 90 00, any other instruction
        /// with 6D 00 (instruction not supported).
        /// </summary>
        public byte[] Transmit(byte[] rawApdu)
        {
            Card(nameof(Transmit));
            if (rawApdu[1] != 0x84)
            {
                return new byte[] { 0x6D, 0x00 };
            }
            var answer = RandomNumberGenerator.GetBytes((rawApdu[4] == 0 ? 256 : rawApdu[4]) + 2);
            answer[answer.Length - 2] = 0x90;
            answer[answer.Length - 1] = 0x00;
            return answer;
        }

        private SimulatedCard Card(string call)
        {
            Log(call);
            return SimulatedReader.Card ?? throw new NUZIException(call + ": no card in the reader");
        }

        private void Log(string message)
        {
            if (_debugMode)
            {
                OnEventLog?.Invoke(this, "NUZI: " + message);
            }
        }
    }
}
