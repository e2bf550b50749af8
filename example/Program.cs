/*
 * Runs the gateway once from the command line, with the PIN as the first argument and each further
 * argument as a text to sign. It builds the gateway with a hash algorithm table keyed by name and
 * subscribes to the service proxy's Handled event, so every reported outcome is printed through
 * Describe. It then calls the proxy in a fixed order: start, insert the card, initialize caches,
 * retrieve the secure element, open a session, submit a bag under that session id, use the raw
 * card proxy, close the session, remove the card and stop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using com.lanmero.safesign;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Parsers;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;

namespace Nl.Lanmero.Cid.Sdk.Desktop.Gateway.Example
{
    /// <summary>
    /// Does the host's part once: loads the gateway with the stand-in services, puts a simulated card in
    /// the reader and runs every job, printing each event the service proxy raises.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // At least a PIN and one text are needed; otherwise the usage is printed and the exit
            // code is 2.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <pin> <text>...");
                return 2;
            }

            // The keys are the names a bag's HashAlgorithm can hold; the bag built below names
            // "SHA256", so that entry has to be present.
            var hashAlgorithms = new Dictionary<string, ITokenHashAlgorithm>
            {
                { "SHA256", TokenHashAlgorithm.Sha256 },
                { "SHA384", TokenHashAlgorithm.Sha384 },
                { "SHA512", TokenHashAlgorithm.Sha512 },
            };
            // The final false is debugMode, which DesktopGateway hands only to the enabler.
            var gateway = new DesktopGateway(new StandardErrorLogger(), new MemoryChainCache(), true, new CertificateParser(),
                                             new CertificateValidator(), hashAlgorithms, false);
            var proxy = gateway.ServiceProxy;
            // Each event prints as its name with its arguments in parentheses, each argument
            // passed through Describe; for example, HandleSessionClosed prints two Guids and then
            // UserLoggedOut.
            proxy.Handled += (name, arguments) => Console.WriteLine($"{name}({string.Join(", ", arguments.Select(Describe))})");

            proxy.Start(Guid.NewGuid());
            Console.WriteLine("Inserting the card of J. de Vries, UZI number 900012345, PIN 1234");
            // Insert raises the card-inserted event on every enabler whose card events have been
            // started.
            SimulatedReader.Insert(new SimulatedCard("J. de Vries", "900012345", "1234", true));
            proxy.InitializeCaches(Guid.NewGuid());
            // No session has been opened yet, so Guid.Empty is passed as the session id.
            proxy.RetrieveSecureElement(Guid.Empty, Guid.NewGuid());
            var diagnose = new Dictionary<string, object>();
            // ProvideDiagnose fills the caller's dictionary in place, and the dictionary is
            // printed afterwards.
            proxy.ProvideDiagnose(diagnose);
            Console.WriteLine("Diagnose: " + Describe(diagnose));

            var sessionId = Guid.NewGuid();
            // NetworkCredential turns the plain PIN from args[0] into the SecureString the proxy
            // takes.
            proxy.OpenAttachedSession(sessionId, Guid.NewGuid(), new NetworkCredential(string.Empty, args[0]).SecurePassword);
            var bag = new SignDataRequestBag { HashAlgorithm = "SHA256" };
            foreach (var text in args.Skip(1))
            {
                // Ids follow the bag's count, so the arguments "1234 a b" give the ids "1" and
                // "2".
                var id = (bag.Content.Count + 1).ToString();
                // The data is the base64 of the 32-byte SHA-256 digest of the text's UTF-8 bytes,
                // which matches the "SHA256" named by the bag.
                bag.Content.Add(id, new SignDataRequest { Id = id, Data = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text))) });
            }
            // The same session id that was opened above has to be used here, and the signatures
            // come back as an event, not as a return value.
            proxy.SubmitBag(sessionId, Guid.NewGuid(), Guid.NewGuid(), bag);

            var winscard = gateway.WinscardProxy;
            Console.WriteLine("Warm reset, ATR: " + Convert.ToHexString(winscard.ResetIccWarm()));
            // The APDU exchange is bracketed by BeginTransaction and EndTransaction.
            winscard.BeginTransaction();
            // In ISO 7816 terms, the APDU is CLA 00, INS 84 (GET CHALLENGE), P1 and P2 00, and Le
            // 08, which asks for 8 random bytes; the reply is those bytes followed by a two-byte
            // status word.
            Console.WriteLine("GET CHALLENGE: " + Convert.ToHexString(winscard.Transmit(new byte[] { 0x00, 0x84, 0x00, 0x00, 0x08 })));
            winscard.EndTransaction();

            // The session is closed while the card is still in the reader; the card is removed
            // afterwards and Stop comes last.
            proxy.CloseSession(sessionId, Guid.NewGuid(), SessionClosedReason.UserLoggedOut);
            Console.WriteLine("Removing the card");
            SimulatedReader.Remove();
            proxy.Stop();
            return 0;
        }

        /// <summary>
        /// Describe renders a value as text recursively, so nested dictionaries and lists print in
        /// full.
        /// </summary>
        private static string Describe(object value)
        {
            switch (value)
            {
                case null:
                    return "null";
                // The string case must come before IEnumerable, because a string would otherwise
                // print as a list of its characters.
                case string text:
                    return text;
                case SecureElement element:
                    // Each certificate prints as its key usage and the subject of the certificate
                    // loaded from its base64 DER value.
                    return $"SecureElement {Describe(element.MetaData)} certificates {Describe(element.Certificates.Select(c => c.KeyUsage + ": " + X509CertificateLoader.LoadCertificate(Convert.FromBase64String(c.RawValue)).Subject))}";
                case SignedDataBag signedDataBag:
                    // Each signature prints as its id and the base64 signature.
                    return "signatures " + Describe(signedDataBag.Items.Select(s => s.Id + ": " + s.Signature));
                // IDictionary must come before IEnumerable, so that a dictionary prints as
                // key-value pairs rather than as entry objects.
                case IDictionary dictionary:
                    return "{ " + string.Join(", ", dictionary.Keys.Cast<object>().Select(key => key + ": " + Describe(dictionary[key]))) + " }";
                case IEnumerable items:
                    return "[ " + string.Join(", ", items.Cast<object>().Select(Describe)) + " ]";
                default:
                    return value.ToString();
            }
        }
    }
}
