using System;
namespace WebSocketSharp.Bandwidth
{
    /// <summary>
    /// Represents network monitoring block. Implement Dispose by calling End to measure
    /// the elapsed time and store the results of the monitoring.
    /// </summary>
    public interface IMonitorBlock : IDisposable
    {
        /// <summary>
        /// Return the amount of milliseconds that the optimizer delayed the packet
        /// to reach the required bandwidth. i.e if the optimizer delayed the packet by 3000 ms
        /// this property will return 3000;
        /// </summary>
        long NetworkSpeedElapsedMiliSeconds { get; }
        /// <summary>
        ///  Return the amount of ticks that the optimizer delayed the packet
        /// to reach the required bandwidth.
        /// </summary>
        long NetworkSpeedElapsedTicks { get; }
        /// <summary>
        /// Return the amount time that the optimizer delayed the packet
        /// to reach the required bandwidth.
        /// </summary>
        TimeSpan NetworkSpeedElapsedTime { get; }

        /// <summary>
        /// Call Begin just where you want the process to start
        /// This method is calling Start StopWatch
        /// </summary>
        void Begin();
        /// <summary>
        /// Call End just where you want to process to finished
        /// This method is calling Stop StopWatch
        /// </summary>
        void End();
    }
}
