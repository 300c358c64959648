using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace WebSocketSharp.Bandwidth
{
    internal class NetworkMonitor
    {
        internal static NetworkMonitor Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new NetworkMonitor();
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Static lists, used as their own locks. Each holds the completed transfers of one
        /// direction inside the turnover window.
        /// </summary>
        private static List<NetworkTrafic> _downloadTraffic = new List<NetworkTrafic>();
        private static List<NetworkTrafic> _uploadTraffic = new List<NetworkTrafic>();

        /// <summary>
        /// Average milliseconds per byte spent in the transfer part of a block, after its delay. It
        /// stays 0 until a transfer completes, so nothing is throttled at first.
        /// </summary>
        internal double AvgNetworkSpeedUploadTimePerByte { get; private set; } = 0;
        internal double AvgNetworkSpeedDownloadTimePerByte { get; private set; } = 0;

        private NetworkMonitor()
        {
        }

        internal void SendStart(long bytesSend)
        {
            if (AvgNetworkSpeedUploadTimePerByte > 0 && BandwidthConfig.Instance.UploadBytesPerSecond != BandwidthConfig.INFINITE_BANDWIDTH)
            {
                // Example: at an upload limit of 1000 B/s and an average of 0.2 ms per byte, 500
                // bytes should take 500 ms, but 100 ms is expected anyway, so the sleep is 400 ms.
                var expectedNetworkSpeedElapsedMilliseconds = bytesSend * AvgNetworkSpeedUploadTimePerByte;
                var expectedProcessingTimeInConstantSpeed = bytesSend * (((double)1000 / BandwidthConfig.Instance.UploadBytesPerSecond));
                var diff = expectedProcessingTimeInConstantSpeed - expectedNetworkSpeedElapsedMilliseconds;
                // The cast truncates, so a shortfall under 1 ms causes no sleep.
                if (diff > 0)
                    Thread.Sleep((int)diff);

            }
        }

        internal void ReceiveStart(long bytesSend)
        {
            if (AvgNetworkSpeedDownloadTimePerByte > 0 && BandwidthConfig.Instance.DownloadBytesPerSecond != BandwidthConfig.INFINITE_BANDWIDTH)
            {
                // This is the same calculation as for upload, using the download limit and
                // average.
                var expectedNetworkSpeedElapsedMilliseconds = bytesSend * AvgNetworkSpeedDownloadTimePerByte;
                var expectedProcessingTimeInConstantSpeed = bytesSend * (((double)1000 / BandwidthConfig.Instance.DownloadBytesPerSecond));
                var diff = expectedProcessingTimeInConstantSpeed - expectedNetworkSpeedElapsedMilliseconds;
                if (diff > 0)
                    Thread.Sleep((int)diff);
            }
        }

        internal void ReceiveComplete(MonitorBlock monitor, long bytesSend)
        {
            lock (_downloadTraffic)
            {
                _downloadTraffic.Add(new NetworkTrafic(monitor, bytesSend));
            }
            // Old entries are removed before the average is computed, so the average only covers
            // the window.
            UpdateDownloadTrackedTrafic();
            CalculateDownloadAvg();
        }

        internal void SendComplete(MonitorBlock monitor, long bytesSend)
        {
            lock (_uploadTraffic)
            {
                _uploadTraffic.Add(new NetworkTrafic(monitor, bytesSend));
            }
            UpdateUploadTrackedTrafic();
            CalculateUploadAvg();
        }

        private void UpdateDownloadTrackedTrafic()
        {
            // DateTime.Now is local time, so clock or daylight-saving changes can drop entries
            // early or keep them late.
            var dt = DateTime.Now;
            lock (_downloadTraffic)
            {
                _downloadTraffic.RemoveAll((trafic) => trafic.CreationTime < dt.AddMinutes(-BandwidthConfig.Instance.TrafficTurnoverInMinutes));
            }
        }

        private void UpdateUploadTrackedTrafic()
        {
            var dt = DateTime.Now;
            lock (_uploadTraffic)
            {
                _uploadTraffic.RemoveAll((trafic) => trafic.CreationTime < dt.AddMinutes(-BandwidthConfig.Instance.TrafficTurnoverInMinutes));
            }
        }

        private void CalculateDownloadAvg()
        {
            long totalNetworkSpeedMilliseconds, totalMilliseconds, totalBytes;
            lock (_downloadTraffic)
            {
                totalNetworkSpeedMilliseconds = _downloadTraffic.Sum((traffic) => traffic.NetworkSpeedElapsedMilliseconds);
                totalMilliseconds = _downloadTraffic.Sum((traffic) => traffic.ElapsedMilliseconds);
                totalBytes = _downloadTraffic.Sum((traffic) => traffic.BytesSend);
            }

            // Usefull when the user has changed the server setting without
            // having enough data to calculate the real optimization settings
            AvgNetworkSpeedDownloadTimePerByte = totalNetworkSpeedMilliseconds;

            // We have enough data to work with
            if (totalBytes > 0)
                AvgNetworkSpeedDownloadTimePerByte = (double)totalNetworkSpeedMilliseconds / totalBytes;

            // Usefull when the user has changed the server setting without
            // having enough data to calculate the real throughput
            double actualMillisecondsPerByte = totalMilliseconds;

            // We have data to work with
            if (totalBytes > 0)
                actualMillisecondsPerByte = (double)totalMilliseconds / totalBytes;

            // Example: 2000 ms for 4000 bytes is 0.5 ms per byte, which gives 2000 B/s. A total
            // time of 0 gives no rate, so the last one stays.
            if (actualMillisecondsPerByte > 0)
                BandwidthView.Instance.ActualDownloadBytesPerSecond = (long)(1000 / actualMillisecondsPerByte);
        }

        private void CalculateUploadAvg()
        {
            long totalNetworkSpeedMilliseconds, totalMilliseconds, totalBytes;
            lock (_uploadTraffic)
            {
                totalNetworkSpeedMilliseconds = _uploadTraffic.Sum((traffic) => traffic.NetworkSpeedElapsedMilliseconds);
                totalMilliseconds = _uploadTraffic.Sum((traffic) => traffic.ElapsedMilliseconds);
                totalBytes = _uploadTraffic.Sum((traffic) => traffic.BytesSend);
            }

            // Usefull when the user has changed the server setting without
            // having enough data to calculate the real optimization settings
            AvgNetworkSpeedUploadTimePerByte = totalNetworkSpeedMilliseconds;

            // We have enough data to work with
            if (totalBytes > 0)
                AvgNetworkSpeedUploadTimePerByte = (double)totalNetworkSpeedMilliseconds / totalBytes;

            // Usefull when the user has changed the server setting without
            // having enough data to calculate the real throughput
            double actualMillisecondsPerByte = totalMilliseconds;

            // We have data to work with
            if (totalBytes > 0)
                actualMillisecondsPerByte = (double)totalMilliseconds / totalBytes;

            // The upload rate is derived the same way as the download rate, and is not changed
            // when the total time is 0.
            if (actualMillisecondsPerByte > 0)
                BandwidthView.Instance.ActualUploadBytesPerSecond = (long)(1000 / actualMillisecondsPerByte);
        }

        /// <summary>
        /// Declared last but used by Instance above. Static field order does not matter here
        /// because these have no dependent initialisers.
        /// </summary>
        private volatile static NetworkMonitor _instance = null;
        private readonly static object _syncRoot = new Object();
    }
}
