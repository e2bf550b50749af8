/*
 * Builds, from the services the host passes in, the two proxies the host uses, and exposes each as
 * a read-only property that is set once in the constructor.
 */
using System.Collections.Generic;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Parsers;
using Nl.Lanmero.Cid.Client.Sdk.Core.Provider;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;

namespace Nl.Lanmero.Cid.Sdk.Desktop.Gateway
{
    /// <summary>
    /// The gateway's entry point for the host: one enabler, shared by the service proxy and the raw
    /// card access proxy.
    /// </summary>
    public sealed class DesktopGateway
    {
        public DesktopGateway(ILogger logger, IChainCache chainCache, bool enableCsp, ICertificateParser certificateParser,
                              ICertificateValidator certificateValidator,
                              Dictionary<string, ITokenHashAlgorithm> hashAlgorithms,
                              bool debugMode)
        {
            // debugMode reaches only the enabler, while enableCsp, the services and the hash table
            // reach only the service proxy.
            var enabler = new EnablerWrapper(debugMode);
            ServiceProxy = new ServiceProxy(logger, chainCache, enableCsp, certificateParser, certificateValidator, enabler, hashAlgorithms);
            // Because the raw proxy is given the same enabler instance, its resets and APDUs go to
            // the card the service proxy is working with.
            WinscardProxy = new WinscardProxy(enabler);
        }

        public ServiceProxyBase ServiceProxy { get; }

        public IWinscardProxy WinscardProxy { get; }
    }
}
