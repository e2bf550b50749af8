/*
 * Exposes low-level card access through IWinscardProxy: ICC reset, transaction bracketing and raw
 * APDU transmission. Each call is forwarded to the IEnabler given to the constructor. Transmit
 * turns a NUZIException into a TransmitException, as EnablerWrapper does.
 */
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using System;

namespace Nl.Lanmero.Cid.Sdk.Desktop.Gateway
{
    internal sealed class WinscardProxy : IWinscardProxy, IDisposable
    {
        private IEnabler _enabler;
        public WinscardProxy(IEnabler enabler)
        {
            _enabler = enabler;
        }

        /// <summary>
        /// Warm and cold resets differ only in the ResetType passed. Both return the bytes the
        /// enabler returns.
        /// </summary>
        public byte[] ResetIccWarm()
        {
            return _enabler.ResetIcc(com.lanmero.safesign.NUZI.ResetType.Warm);
        }

        public byte[] ResetIccCold()
        {
            return _enabler.ResetIcc(com.lanmero.safesign.NUZI.ResetType.Cold);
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
                return _enabler.Transmit(rawApdu);
            }
            catch (com.lanmero.safesign.NUZIException)
            {
                throw new TransmitException();
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public void Dispose(bool disposing)
        {
        }
    }
}
