/*
 * Holds the name and id of the card call in progress, together with a stopwatch that times it.
 * Initialize replaces the stopwatch on each call, so calling it again restarts timing from zero.
 * Clear sets the name and id back to their empty values and resets the elapsed time.
 */
using System;
using System.Diagnostics;

namespace Nl.Lanmero.Cid.Sdk.Desktop.Gateway.Logging
{
    internal class InvocationInformation
    {
        Stopwatch _stopWatch = new Stopwatch();

        internal InvocationInformation()
        {
            MethodName = string.Empty;
            InvocationId = Guid.Empty;
        }

        public void Initialize(string methodName, Guid invocationId, bool startTiming = true)
        {
            _stopWatch = new Stopwatch();
            if (startTiming)
            {
                _stopWatch.Start();
            }
            MethodName = methodName;
            InvocationId = invocationId;
        }

        public void Clear()
        {
            MethodName = string.Empty;
            InvocationId = Guid.Empty;
            if (_stopWatch.IsRunning)
            {
                _stopWatch.Stop();
            }
            _stopWatch.Reset();
        }

        public String MethodName { get; private set; }

        public Guid InvocationId { get; private set; }

        /// <summary>
        /// Milliseconds since the last Initialize that started timing; 0 after Clear or when
        /// startTiming was false.
        /// </summary>
        public long Elapsed
        {
            get
            {
                return _stopWatch.ElapsedMilliseconds;
            }
        }
    }
}
