using System;
using System.Diagnostics;

namespace WebSocketSharp.Bandwidth
{
    /// <summary>
    /// Represents a network usage montoring snippet. Usually on a send or receive.
    /// Implements IDisposable: Call Dispose once the event finishes for it to be taken into consideration.
    /// Usage:
    /// using(var monitorBlock = new DownloadMonitorBlock(ReceivedMessage.RawBytes.Length))
    /// {
    ///  Foo();
    /// }
    /// </summary>
    public abstract class MonitorBlock : IMonitorBlock
    {
        /// <summary>
        /// Measures the transfer after the throttling delay: NetworkMonitor sleeps for what this
        /// time falls short of the limit. _stopWatch measures the whole block.
        /// </summary>
        private Stopwatch _networkSpeedStopWatch = new Stopwatch();
        private Stopwatch _stopWatch = new Stopwatch();
        private bool _started = false;
        private bool _canEnd = false;
        /// <summary>
        /// Set by subclasses when their direction has no rate limit. Then Begin and End do nothing.
        /// </summary>
        protected bool _ignoreMonitoring = false;
        protected long _bytes = 0;
        /// <summary>
        /// Gets the elapsed milliseconds during bandwidth optimization.
        /// </summary>
        public long NetworkSpeedElapsedMiliSeconds
        {
            get { return _networkSpeedStopWatch.ElapsedMilliseconds; }
        }
        /// <summary>
        /// Gets the elapsed ticks during bandwidth optimization.
        /// </summary>
        public long NetworkSpeedElapsedTicks
        {
            get { return _networkSpeedStopWatch.ElapsedTicks; }
        }
        /// <summary>
        /// Gets the elapsed time span during bandwidth optimization.
        /// </summary>
        public TimeSpan NetworkSpeedElapsedTime
        {
            get { return _networkSpeedStopWatch.Elapsed; }
        }
        /// <summary>
        /// Gets the total elapsed milliseconds for this snippet
        /// </summary>
        public long ElapsedMiliSeconds
        {
            get { return _stopWatch.ElapsedMilliseconds; }
        }
        /// <summary>
        /// Gets the total elapsed ticks for this snippet
        /// </summary>
        public long ElapsedTicks
        {
            get { return _stopWatch.ElapsedTicks; }
        }
        /// <summary>
        /// Gets the total elapsed time span for this snippet
        /// </summary>
        public TimeSpan ElapsedTime
        {
            get { return _stopWatch.Elapsed; }
        }
        public MonitorBlock(long bytes)
        {
            _bytes = bytes;
        }
        public virtual void Begin()
        {
            _started = true;
            _canEnd = true;
            _stopWatch = Stopwatch.StartNew();
        }
        /// <summary>
        /// Dispose calls End, so ending a block explicitly and then disposing it reaches this
        /// method twice. _canEnd makes sure only the first call records traffic.
        /// </summary>
        public virtual void End()
        {
            _stopWatch.Stop();
        }
        /// <summary>
        /// Call just before the bandwidth optimization code that creates a useful delay
        /// for us to measure.
        /// </summary>
        protected virtual void StartMonitoringTrafic()
        {
            _networkSpeedStopWatch = Stopwatch.StartNew();
        }
        /// <summary>
        /// Call just after the bandwidth optimization code that creates a useful delay
        /// for us to measure.
        /// </summary>
        protected virtual void EndMonitoringTrafic()
        {
            _networkSpeedStopWatch.Stop();
        }

        protected bool CheckIfWeCanBegin()
        {
            if (_ignoreMonitoring)
                return false;
            return true;
        }

        protected bool CheckIfWeCanEnd()
        {
            // Ending a block that never began throws. That only happens when monitoring is on,
            // because ignored blocks never call base.Begin.
            if (!_started && !_ignoreMonitoring)
                throw new ArgumentException("The ended a monitor bock before beginning one");
            try
            {
                if (!_canEnd || _ignoreMonitoring)
                    return false;
                return true;
            }
            finally
            {
                // Cleared in finally, so a second End always returns false, whatever the first
                // call returned.
                _canEnd = false;
            }
        }
        /// <summary>
        /// Call End() if you didn't do that earlier
        /// </summary>
        public void Dispose()
        {
            End();
        }
    }

    /// <summary>
    /// Represents a monitoring scope of download traffic
    /// </summary>
    public class DownloadMonitorBlock : MonitorBlock
    {
        public DownloadMonitorBlock(long bytes) : base(bytes)
        {
            // The limit is read once, when the block is made. Changing the configuration later
            // does not affect blocks that already exist.
            _ignoreMonitoring = BandwidthConfig.Instance.DownloadBytesPerSecond == BandwidthConfig.INFINITE_BANDWIDTH;
            // Beginning in the constructor means the throttling delay happens as soon as the block
            // is created, before the guarded transfer runs.
            Start();
        }

        private void Start()
        {
            Begin();
        }
        /// <summary>
        /// Call just before the event begins that we want to measure
        /// </summary>
        public override void Begin()
        {
            if (!CheckIfWeCanBegin())
                return;

            base.Begin();
            // ReceiveStart may sleep to hold the download rate. That sleep happens before the
            // network-speed stopwatch starts, so that stopwatch times the transfer alone.
            NetworkMonitor.Instance.ReceiveStart(_bytes);
            StartMonitoringTrafic();
        }
        /// <summary>
        /// Call just after the event ends that we want to measure
        /// </summary>
        public override void End()
        {
            if (!CheckIfWeCanEnd())
                return;

            EndMonitoringTrafic();
            base.End();
            // Stopping the stopwatches before reporting makes the recorded times final when
            // NetworkMonitor reads them.
            NetworkMonitor.Instance.ReceiveComplete(this, _bytes);
        }
    }

    /// <summary>
    /// Represents a monitoring scope of upload traffic
    /// </summary>
    public class UploadMonitorBlock : MonitorBlock
    {
        public UploadMonitorBlock(long bytes) : base(bytes)
        {
            _ignoreMonitoring = BandwidthConfig.Instance.UploadBytesPerSecond == BandwidthConfig.INFINITE_BANDWIDTH;
            Start();
        }

        private void Start() 
        {
            Begin();
        }
        /// <summary>
        /// Call just before the event begins that we want to measure
        /// </summary>
        public override void Begin()
        {
            if (!CheckIfWeCanBegin())
                return;

            base.Begin();
            // SendStart may sleep to hold the upload rate, like the download path.
            NetworkMonitor.Instance.SendStart(_bytes);
            StartMonitoringTrafic();
        }
        /// <summary>
        /// Call just after the event ends that we want to measure
        /// </summary>
        public override void End()
        {
            if (!CheckIfWeCanEnd())
                return;

            EndMonitoringTrafic();
            base.End();
            NetworkMonitor.Instance.SendComplete(this, _bytes);
        }
    }
}
