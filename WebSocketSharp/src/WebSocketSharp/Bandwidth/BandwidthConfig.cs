using System;
using System.Linq;
using System.Net.Sockets;
using System.Timers;

namespace WebSocketSharp.Bandwidth
{
    /// <summary>
    /// Represents the configuration of the bandwidth
    /// </summary>
    public class BandwidthConfig
    {
        /// <summary>
        /// The volatile field with a check, a lock and a second check creates exactly one instance
        /// even when first use happens on several threads at once.
        /// </summary>
        private volatile static BandwidthConfig _instance = null;
        private readonly static object _syncRoot = new Object();

        /// <summary>
        /// Gets the instance of the bandwidth view
        /// </summary>
        public static BandwidthConfig Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new BandwidthConfig();
                        }
                    }
                }

                return _instance;
            }
        }
        /// <summary>
        /// Gets or sets the amount of minutes the throughput is calculated for.
        /// By default this is 5 minutes. Setting this to a lower value will calculate
        /// the throughput for a smaller portion of time (it won't take into account
        /// the traffic older than X minutes), which is useful in cases where the
        /// connectiong has changed. Setting this to a higher value will calculate the
        /// average of more traffic and over a larger period of time.
        /// </summary>
        public int TrafficTurnoverInMinutes { get; set; }

        /// <summary>
        /// This value is exactly INFINITE_BANDWIDTH
        /// </summary>
        public static readonly long INFINITE_BANDWIDTH = -1;

        /// <summary>
        /// Gets or sets the upload throughput we want to limit to. Setting this property to
        /// INFINITEBANDWIDTH prevent NetworkSpeed from optimizing the bandwidth.
        /// </summary>
        public long UploadBytesPerSecond { get; set; } = INFINITE_BANDWIDTH;
        /// <summary>
        /// Gets or sets the download throughput we want to limit to. Setting this property to
        /// INFINITEBANDWIDTH prevent NetworkSpeed from optimizing the bandwidth.
        /// </summary>
        public long DownloadBytesPerSecond { get; set; } = INFINITE_BANDWIDTH;

        /// <summary>
        /// Private, so Instance is the only way to get the configuration.
        /// </summary>
        private BandwidthConfig()
        {
            TrafficTurnoverInMinutes = 5;
        }
    }

    /// <summary>
    /// Represents the bandwidth optimization view.
    /// Call Instance.Init to start using this class.
    /// </summary>
    public class BandwidthView
    {
        private volatile static BandwidthView _instance = null;
        private readonly static object _syncRoot = new Object();

        /// <summary>
        /// Gets the instance of the bandwidth view
        /// </summary>
        public static BandwidthView Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new BandwidthView();
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Gets the actual upload throughput resulting from the optimization and measured
        /// in bytes per second.
        /// </summary>
        public long ActualUploadBytesPerSecond { get; internal set; } = 0;
        /// <summary>
        /// Gets the actual download throughput resulting from the optimization and measured
        /// in bytes per second.
        /// </summary>
        public long ActualDownloadBytesPerSecond { get; internal set; } = 0;

        /// <summary>
        /// Every 10 seconds the last computed rates are written to the console. The timer starts
        /// with the singleton and is never stopped.
        /// </summary>
        System.Timers.Timer _timer = new System.Timers.Timer(10000);

        private BandwidthView()
        {
            _timer.Elapsed += (o, e) => Console.WriteLine(String.Format("The average is download = [{0}/s] asn upload [{1}/s]", ActualDownloadBytesPerSecond, ActualUploadBytesPerSecond));
            _timer.Start();
        }

        /// <summary>
        /// Initializes the BandwidthView.
        /// </summary>
        public void Init()
        {
        }
    }
}
