/*
 * Keeps a snapshot of one finished monitor block's transfer time, total time and byte count, which
 * NetworkMonitor sums into its per-byte averages.
 */
using System;

namespace WebSocketSharp.Bandwidth
{
    internal class NetworkTrafic
    {
        internal long NetworkSpeedElapsedMilliseconds { get; private set; }
        internal long ElapsedMilliseconds { get; private set; }
        internal long BytesSend { get; private set; }
        /// <summary>
        /// Set when the record is made, so records older than TrafficTurnoverInMinutes are dropped.
        /// </summary>
        internal DateTime CreationTime { get; private set; } = DateTime.Now;

        internal NetworkTrafic(MonitorBlock block, long pBytesSend)
        {
            NetworkSpeedElapsedMilliseconds = block.NetworkSpeedElapsedMiliSeconds;
            ElapsedMilliseconds = block.ElapsedMiliSeconds;
            BytesSend = pBytesSend;
        }
    }
}
