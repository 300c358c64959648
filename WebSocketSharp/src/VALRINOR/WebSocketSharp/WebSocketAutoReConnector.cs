/*
 * Keeps a WebSocket connected by running a BackgroundWorker retry loop whenever the socket closes.
 * The loop calls Connect every reTrySpan until ReadyState is Open, cancellation is requested, or
 * the try counter passes maxReTryTime. It then reports progress 1, which raises OnConnected
 * through ProgressChanged. The socket's OnOpen requests cancellation and its OnClose restarts the
 * worker if it is idle; Start begins the first run, and Dispose detaches the handlers and stops
 * the worker.
 */
using System;
using System.ComponentModel;
using System.Threading;
using WebSocketSharp;

namespace VALRINOR.WebSocketSharp
{
    /// <summary>
    /// websocket 自动重连器
    /// </summary>
    public class WebSocketAutoReConnector
    {
        /// <summary>
        /// 最大重试间隔
        /// </summary>
        private int maxReTryTime = int.MaxValue;
        /// <summary>
        /// 尝试连接的间隔,默认:333ms
        /// </summary>
        private TimeSpan reTrySpan = new TimeSpan(0, 0, 0, 0, 333);
        /// <summary>
        /// With a null socket only the limits are stored and DoWork is never wired, so a later
        /// Start runs a worker that does nothing.
        /// </summary>
        public WebSocketAutoReConnector(ref WebSocket socket, int maxReTryTime, TimeSpan reTrySpan)
        {
            this.maxReTryTime = maxReTryTime;
            this.reTrySpan = reTrySpan;
            if (socket == null)
            {
                return;
            }
            this.socket = socket;
            this.socket.OnClose += socket_OnClose;
            this.socket.OnOpen += socket_OnOpen;
            // Cancellation support lets socket_OnOpen and Dispose stop the loop, and progress
            // reporting carries the end-of-loop signal back.
            serverSocketAutoConnectBW.WorkerSupportsCancellation = true;
            serverSocketAutoConnectBW.WorkerReportsProgress = true;
            serverSocketAutoConnectBW.DoWork += serverSocketAutoConnectBW_DoWork;
            serverSocketAutoConnectBW.ProgressChanged += serverSocketAutoConnectBW_ProgressChanged;
        }

        public void Start(bool syncConnectOnStart = false)
        {
            // With syncConnectOnStart one Connect attempt is made first. The worker still starts,
            // and if that attempt opened the socket its loop exits at once and still reports
            // OnConnected.
            if (syncConnectOnStart == true && socket != null)
            {
                if (socket.ReadyState != WebSocketState.Open)
                {
                    socket.Connect(true);
                }
            }
            if (serverSocketAutoConnectBW != null)
            {
                // The IsBusy check prevents RunWorkerAsync from throwing while a run is in
                // progress.
                if (serverSocketAutoConnectBW.IsBusy == false)
                {
                    serverSocketAutoConnectBW.RunWorkerAsync();
                }
            }
         }

        public void Dispose()
        {
            if (socket != null)
            {
                socket.OnOpen -= socket_OnOpen;
                socket.OnClose -= socket_OnClose;
                // A retry loop still running stops at its next check.
                serverSocketAutoConnectBW.CancelAsync();
            }
            if (serverSocketAutoConnectBW != null)
            {
                serverSocketAutoConnectBW.Dispose();
            }
        }

        private void socket_OnOpen(object sender, EventArgs e)
        {
            Console.ForegroundColor = ConsoleColor.DarkGreen;
            Console.WriteLine(string.Format("Websocket自动重连组件:\r\n已经连接,暂时退出重连组件"));
            Console.ResetColor();
            // The loop also stops on ReadyState Open, so cancelling here only ends it at its next
            // check; a cancelled run still reports progress 1.
            serverSocketAutoConnectBW.CancelAsync();
        }

        private void socket_OnClose(object sender, CloseEventArgs e)
        {
            // If a run is already busy, this close is left to that run's loop.
            if (serverSocketAutoConnectBW.IsBusy == false)
            {
                Console.ForegroundColor = ConsoleColor.DarkRed;
                Console.WriteLine(string.Format("Websocket自动重连组件:\r\n客户端关闭,开启总动重连组件"));
                Console.ResetColor();
                serverSocketAutoConnectBW.RunWorkerAsync();
            }
        }

        void serverSocketAutoConnectBW_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Progress 1 is the only value reported. It is sent once at the end of each DoWork
            // run, whatever ended the loop.
            if (e.ProgressPercentage == 1)
            {
                if (OnConnected != null)
                {
                    OnConnected(socket);
                }
            }
        }

        void serverSocketAutoConnectBW_DoWork(object sender, DoWorkEventArgs e)
        {
            int currentTryTime = 0;
            // Rounded to whole milliseconds for Thread.Sleep, so a 321 ms span gives 321.
            int spanTime = (int)Math.Round(reTrySpan.TotalMilliseconds);
            //断开状态,并且不是要求关闭
            while (socket.ReadyState != WebSocketState.Open && serverSocketAutoConnectBW.CancellationPending == false)
            {
                Console.ForegroundColor = ConsoleColor.DarkYellow;
                // The check comes before the increment. With maxReTryTime 10, attempts 1 to 11
                // call Connect, and the next pass logs 12 and stops.
                if (currentTryTime > maxReTryTime)
                {
                    Console.WriteLine(string.Format("Websocket自动重连组件:\r\n超过最大连接次数限制.不再尝试(第{0}次)...{1}", ++currentTryTime, socket.Url));
                    break;
                }
                Console.WriteLine(string.Format("Websocket自动重连组件:\r\n正在连接服务器(第{0}次)...{1}", ++currentTryTime, socket.Url));
                Console.ResetColor();
                try
                {
                    socket.Connect(true);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                Thread.Sleep(spanTime);
            }
            serverSocketAutoConnectBW.ReportProgress(1);
        }
        /// <summary>
        /// Websocket 客户端
        /// </summary>
        private WebSocket socket = null;
        /// <summary>
        /// 服务端连接进程
        /// </summary>
        private BackgroundWorker serverSocketAutoConnectBW = new BackgroundWorker();
        /// <summary>
        /// Socket连接到服务端事件
        /// </summary>
        public event OnConnectedEventHandler OnConnected;

        public delegate void OnConnectedEventHandler(WebSocket socket);
    }
}
