/*
 * A websocket client that performs the HTTP upgrade itself, then hands the stream to a Connection.
 * A reader thread parses frames and answers pings and close frames. Every event goes into one
 * queue, which a second thread drains in order. Connect, Send, Ping and Close run on the caller's
 * thread; they share the current connection and ReadyState under stateLock. Finished is always the
 * last step of a connection: it closes the TCP client, queues OnClose and ends the events thread.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp.Bandwidth;

namespace WebSocketSharp
{
    /// <summary>
    /// Closed is also the state before the first Connect and after a failed one; Connecting lasts
    /// only while Connect runs the handshake.
    /// </summary>
    public enum WebSocketState
    {
        Connecting,
        Open,
        Closing,
        Closed
    }

    public class MessageEventArgs : EventArgs
    {
        internal MessageEventArgs(string data, bool isText, bool isPing)
        {
            Data = data;
            IsText = isText;
            IsPing = isPing;
        }

        /// <summary>
        /// The message as text: the text itself, or a binary or ping payload read as UTF-8.
        /// </summary>
        public string Data { get; }
        public bool IsText { get; }
        public bool IsPing { get; }
    }

    public class ErrorEventArgs : EventArgs
    {
        internal ErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class CloseEventArgs : EventArgs
    {
        internal CloseEventArgs(string reason)
        {
            Reason = reason;
        }

        /// <summary>
        /// The reason the peer sent in its close frame (empty when none), or, for a connection that
        /// failed or was lost, what went wrong.
        /// </summary>
        public string Reason { get; }
    }

    /// <summary>
    /// An RFC 6455 websocket client over ws:// and wss://. Connecting never throws: a failure is
    /// raised as OnError and OnClose. Events of an open connection are raised in order on a thread
    /// of that connection, and an exception thrown by a handler is raised as OnError.
    /// </summary>
    public class WebSocket
    {
        /// <summary>
        /// The fixed GUID from RFC 6455. Handshake appends it to the key before hashing, to check
        /// Sec-WebSocket-Accept.
        /// </summary>
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        /// <summary>
        /// Applies to the handshake only; Handshake sets the receive timeout back to 0 before the
        /// reader, which blocks between frames, takes over.
        /// </summary>
        private const int HandshakeTimeoutMilliseconds = 10000;
        /// <summary>
        /// How long Ping waits for a pong, and how long Close waits for the reader to end after
        /// sending its close frame.
        /// </summary>
        private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// connectLock lets one Connect run at a time; stateLock keeps current and ReadyState
        /// consistent with Close and Finished, which run on other threads.
        /// </summary>
        private readonly object connectLock = new object();
        private readonly object stateLock = new object();
        /// <summary>
        /// The open connection, or null. Methods copy it into a local first, so a concurrent
        /// Finished clearing it can't swap the connection out mid-call.
        /// </summary>
        private Connection current;

        public WebSocket(string url)
        {
            // Only absolute ws or wss URLs pass, so in Handshake the scheme alone decides TLS and
            // the default port.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "ws" && uri.Scheme != "wss"))
            {
                throw new ArgumentException("The URL must be an absolute ws or wss URL: " + url, nameof(url));
            }
            Url = uri;
        }

        public Uri Url { get; }

        public WebSocketState ReadyState { get; private set; } = WebSocketState.Closed;

        /// <summary>
        /// When set, a ping from the peer is also raised as OnMessage with IsPing.
        /// </summary>
        public bool EmitOnPing { get; set; }

        /// <summary>
        /// When set, the TCP connection is opened through this proxy (see ProxyCreator).
        /// </summary>
        public ProxySettings ProxySettings { get; set; }

        public event EventHandler OnOpen;
        public event EventHandler<MessageEventArgs> OnMessage;
        public event EventHandler<ErrorEventArgs> OnError;
        public event EventHandler<CloseEventArgs> OnClose;

        /// <summary>
        /// One connection attempt; with sync false it runs on the thread pool.
        /// </summary>
        public void Connect(bool sync)
        {
            if (sync)
            {
                Connect();
            }
            else
            {
                // Nothing observes the task; Connect reports its own failures through OnError and
                // OnClose.
                Task.Run(() => Connect());
            }
        }

        /// <summary>
        /// One blocking connection attempt, one at a time; nothing is done when already open.
        /// </summary>
        public void Connect()
        {
            lock (connectLock)
            {
                // Connecting can't be seen here, since connectLock keeps other Connect calls out.
                // Only Open and Closing stop an attempt; Closed, including after a lost
                // connection, starts a new one.
                if (ReadyState == WebSocketState.Open || ReadyState == WebSocketState.Closing)
                {
                    return;
                }
                ReadyState = WebSocketState.Connecting;
                Connection connection = null;
                try
                {
                    connection = Handshake();
                }
                catch (Exception ex)
                {
                    // With no connection there is no events thread, so both events are raised on
                    // the calling thread. The state is set to Closed before they run.
                    ReadyState = WebSocketState.Closed;
                    RaiseError(ex);
                    Raise(() => OnClose?.Invoke(this, new CloseEventArgs(ex.Message)));
                    return;
                }
                // Connection and state change together, so Close never sees Open without a
                // connection. Start comes after, so the state is already Open when OnOpen runs.
                lock (stateLock)
                {
                    current = connection;
                    ReadyState = WebSocketState.Open;
                }
                connection.Start();
            }
        }

        public void Send(string data)
        {
            Connection connection = current;
            if (ReadyState != WebSocketState.Open || connection == null)
            {
                throw new InvalidOperationException("The connection is not open.");
            }
            // Each string goes as one unfragmented text frame; a failed write throws to the
            // caller.
            connection.SendFrame(Opcode.Text, Encoding.UTF8.GetBytes(data));
        }

        /// <summary>
        /// Sends on the thread pool; completed gets whether the message was written.
        /// </summary>
        public void SendAsync(string data, Action<bool> completed)
        {
            Task.Run(() =>
            {
                bool sent = false;
                try
                {
                    Send(data);
                    sent = true;
                }
                catch (Exception ex)
                {
                    // Any failure, including a connection that is not open, is raised as OnError
                    // and passed to completed as false. completed runs on the pool thread.
                    RaiseError(ex);
                }
                completed?.Invoke(sent);
            });
        }

        /// <summary>
        /// Sends a ping and returns whether the pong came back; false when not open.
        /// </summary>
        public bool Ping()
        {
            Connection connection = current;
            if (ReadyState != WebSocketState.Open || connection == null)
            {
                return false;
            }
            try
            {
                // Resetting before the ping means an earlier pong doesn't count. Any pong that
                // arrives within PingTimeout sets the event, whatever its payload.
                connection.Pong.Reset();
                connection.SendFrame(Opcode.Ping, new byte[0]);
                return connection.Pong.WaitOne(PingTimeout);
            }
            catch (Exception)
            {
                // A timeout gives false through WaitOne; a failed send gives false here.
                return false;
            }
        }

        /// <summary>
        /// Sends a close frame and waits for the peer's; OnClose follows with the peer's reason.
        /// </summary>
        public void Close()
        {
            Connection connection;
            lock (stateLock)
            {
                connection = current;
                // Only an Open connection is closed; a second Close while Closing returns at once.
                if (ReadyState != WebSocketState.Open || connection == null)
                {
                    return;
                }
                ReadyState = WebSocketState.Closing;
                // While Closing is set, ReadFrames doesn't echo the peer's close frame, and a read
                // failure reports an empty reason.
                connection.Closing = true;
            }
            try
            {
                // The two bytes are the close frame's status code, which the peer echoes back. A
                // failed send is ignored, since the wait below still ends the connection.
                connection.SendFrame(Opcode.Close, new byte[] { 0x03, 0xE8 });
            }
            catch (Exception)
            {
            }
            // The reader ends once the peer's close frame arrives. If that takes longer than
            // CloseTimeout, closing the TCP client makes its read fail, and with Closing set the
            // reason is empty. Either way, Finished raises OnClose later on the events thread.
            if (!connection.Reader.Join(CloseTimeout))
            {
                connection.Tcp.Close();
            }
        }

        private Connection Handshake()
        {
            bool secure = Url.Scheme == "wss";
            string host = Url.DnsSafeHost;
            // A port of 0 or less falls back to 443 for wss and 80 for ws.
            int port = Url.Port > 0 ? Url.Port : (secure ? 443 : 80);
            // With ProxySettings, ProxyCreator supplies the TcpClient, and a null result is taken
            // as a refusal.
            TcpClient tcp = ProxySettings == null ? new TcpClient(host, port) : ProxyCreator.Get(host, port, ProxySettings);
            if (tcp == null)
            {
                throw new IOException(string.Format("The proxy refused a tunnel to {0}:{1}.", host, port));
            }
            try
            {
                tcp.ReceiveTimeout = HandshakeTimeoutMilliseconds;
                Stream stream = tcp.GetStream();
                if (secure)
                {
                    var ssl = new SslStream(stream);
                    // The server is authenticated against the URL's host name; a failed
                    // authentication throws and ends the attempt.
                    ssl.AuthenticateAsClient(host);
                    stream = ssl;
                }

                // The key is 16 random bytes in Base64; the server must return its hash.
                byte[] nonce = new byte[16];
                using (var random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(nonce);
                }
                string key = Convert.ToBase64String(nonce);
                // Host carries Authority, so a non-default port is included. The empty line ends
                // the request.
                string request = "GET " + Url.PathAndQuery + " HTTP/1.1\r\n"
                    + "Host: " + Url.Authority + "\r\n"
                    + "Upgrade: websocket\r\n"
                    + "Connection: Upgrade\r\n"
                    + "Sec-WebSocket-Key: " + key + "\r\n"
                    + "Sec-WebSocket-Version: 13\r\n\r\n";
                byte[] requestBytes = Encoding.ASCII.GetBytes(request);
                stream.Write(requestBytes, 0, requestBytes.Length);

                // The status line must start with HTTP/1.1 101; any other status, redirects
                // included, fails the attempt.
                string[] lines = ReadHeaders(stream).Split(new[] { "\r\n" }, StringSplitOptions.None);
                if (!lines[0].StartsWith("HTTP/1.1 101"))
                {
                    throw new ProtocolViolationException("The server refused the websocket upgrade: " + lines[0]);
                }
                string expected;
                using (var sha1 = SHA1.Create())
                {
                    // The expected value is the Base64 of the SHA-1 of key + AcceptGuid.
                    expected = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + AcceptGuid)));
                }
                bool accepted = false;
                // Header names match without regard to case. With several Sec-WebSocket-Accept
                // lines the last one decides, and with none accepted stays false.
                foreach (string line in lines)
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0 && line.Substring(0, colon).Trim().Equals("Sec-WebSocket-Accept", StringComparison.OrdinalIgnoreCase))
                    {
                        accepted = line.Substring(colon + 1).Trim() == expected;
                    }
                }
                if (!accepted)
                {
                    throw new ProtocolViolationException("The server's Sec-WebSocket-Accept does not match the key.");
                }
                // 0 removes the timeout, so the reader can wait for frames indefinitely.
                tcp.ReceiveTimeout = 0;
                return new Connection(this, tcp, stream);
            }
            catch
            {
                // Any failure closes the TCP client before rethrowing to Connect, which raises
                // OnError and OnClose.
                tcp.Close();
                throw;
            }
        }

        /// <summary>
        /// Reads one byte at a time, so no byte after the empty line, which may already belong to
        /// the first frame, is taken from the stream. Each byte becomes one char. End of stream, or
        /// more than 8192 chars, throws.
        /// </summary>
        private static string ReadHeaders(Stream stream)
        {
            var headers = new StringBuilder();
            while (!headers.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0 || headers.Length > 8192)
                {
                    throw new ProtocolViolationException("The server closed the connection during the handshake.");
                }
                headers.Append((char)b);
            }
            return headers.ToString();
        }

        /// <summary>
        /// Runs one handler call; an exception from it goes to OnError, so the thread that raised
        /// the event carries on.
        /// </summary>
        private void Raise(Action raise)
        {
            try
            {
                raise();
            }
            catch (Exception ex)
            {
                RaiseError(ex);
            }
        }

        /// <summary>
        /// Exceptions from OnError handlers are swallowed, so an error raised here never comes back
        /// into RaiseError.
        /// </summary>
        private void RaiseError(Exception exception)
        {
            try
            {
                OnError?.Invoke(this, new ErrorEventArgs(exception));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The client's end ends the connection: the state is Closed before OnClose is raised.
        /// </summary>
        private void Finished(Connection connection, string reason)
        {
            lock (stateLock)
            {
                // When an old connection ends after a newer one has become current, the newer
                // one's state is left alone.
                if (current == connection)
                {
                    current = null;
                    ReadyState = WebSocketState.Closed;
                }
            }
            // This also closes the TCP client on the normal path, where the peer's close frame
            // ended the reading.
            connection.Tcp.Close();
            // OnClose is queued after every event the reader queued; CompleteAdding then lets the
            // events thread finish once it has run them all.
            connection.Events.Add(() => Raise(() => OnClose?.Invoke(this, new CloseEventArgs(reason))));
            connection.Events.CompleteAdding();
        }

        /// <summary>
        /// RFC 6455 opcodes, held in the low four bits of a frame's first byte.
        /// </summary>
        private enum Opcode : byte
        {
            Continuation = 0x0,
            Text = 0x1,
            Binary = 0x2,
            Close = 0x8,
            Ping = 0x9,
            Pong = 0xA
        }

        /// <summary>
        /// One open connection: its stream, the thread that reads its frames and the thread that
        /// raises its events.
        /// </summary>
        private sealed class Connection
        {
            private readonly WebSocket socket;
            private readonly Stream stream;
            /// <summary>
            /// Keeps whole frames from Send, Ping, Close and the reader's replies from
            /// interleaving; maskRandom is used only while it is held.
            /// </summary>
            private readonly object writeLock = new object();
            private readonly Random maskRandom = new Random();
            internal readonly TcpClient Tcp;
            internal readonly Thread Reader;
            /// <summary>
            /// Event calls in queue order; the events thread runs them one at a time, so handlers
            /// never overlap.
            /// </summary>
            internal readonly BlockingCollection<Action> Events = new BlockingCollection<Action>();
            /// <summary>
            /// The reader sets it on any pong; Ping resets it and waits on it.
            /// </summary>
            internal readonly ManualResetEvent Pong = new ManualResetEvent(false);
            /// <summary>
            /// Set by Close, or by the reader when the peer's close frame arrives; volatile because
            /// both threads read it.
            /// </summary>
            internal volatile bool Closing;

            internal Connection(WebSocket socket, TcpClient tcp, Stream stream)
            {
                this.socket = socket;
                this.stream = stream;
                Tcp = tcp;
                Reader = new Thread(Read) { IsBackground = true, Name = "WebSocket reader" };
            }

            internal void Start()
            {
                // OnOpen is queued before the reader starts, so it always runs before any message
                // event.
                Events.Add(() => socket.Raise(() => socket.OnOpen?.Invoke(socket, EventArgs.Empty)));
                new Thread(() =>
                {
                    foreach (Action raise in Events.GetConsumingEnumerable())
                    {
                        raise();
                    }
                }) { IsBackground = true, Name = "WebSocket events" }.Start();
                Reader.Start();
            }

            internal void SendFrame(Opcode opcode, byte[] payload)
            {
                // Lengths under 126 go in the second byte itself, up to 65535 as 126 plus 2 bytes,
                // and beyond that as 127 plus 8 bytes. For example, 300 bytes give second byte
                // 0xFE, then 0x01 0x2C, in a 308-byte frame.
                int lengthBytes = payload.Length < 126 ? 0 : payload.Length <= ushort.MaxValue ? 2 : 8;
                byte[] frame = new byte[2 + lengthBytes + 4 + payload.Length];
                // 0x80 is FIN: every message goes as a single frame.
                frame[0] = (byte)(0x80 | (byte)opcode);
                if (lengthBytes == 0)
                {
                    // 0x80 here is the mask bit, which every frame this client sends carries.
                    frame[1] = (byte)(0x80 | payload.Length);
                }
                else
                {
                    frame[1] = (byte)(0x80 | (lengthBytes == 2 ? 126 : 127));
                    for (int i = 0; i < lengthBytes; i++)
                    {
                        // Length bytes are big-endian, highest first.
                        frame[2 + i] = (byte)((long)payload.Length >> (8 * (lengthBytes - 1 - i)));
                    }
                }
                int maskAt = 2 + lengthBytes;
                lock (writeLock)
                {
                    // Each frame gets a fresh four-byte mask; payload byte i is XORed with mask[i
                    // % 4].
                    byte[] mask = new byte[4];
                    maskRandom.NextBytes(mask);
                    mask.CopyTo(frame, maskAt);
                    for (int i = 0; i < payload.Length; i++)
                    {
                        frame[maskAt + 4 + i] = (byte)(payload[i] ^ mask[i % 4]);
                    }
                    using (new UploadMonitorBlock(frame.Length))
                    {
                        stream.Write(frame, 0, frame.Length);
                    }
                }
            }

            private void Read()
            {
                string reason;
                try
                {
                    reason = ReadFrames();
                }
                catch (Exception ex)
                {
                    // A read that fails after closing began reports an empty reason, like a peer's
                    // close frame without one. Otherwise the reason says the connection was lost.
                    reason = Closing ? "" : "The connection was lost: " + ex.Message;
                }
                // Called exactly once per connection, from this thread, whatever ended the
                // reading.
                socket.Finished(this, reason);
            }

            /// <summary>
            /// Reads frames until the peer's close frame and returns its reason.
            /// </summary>
            private string ReadFrames()
            {
                // message collects the payloads of a fragmented message; messageOpcode keeps the
                // opcode of its first frame.
                var message = new MemoryStream();
                Opcode messageOpcode = Opcode.Text;
                while (true)
                {
                    byte[] header = ReadExactly(2);
                    bool fin = (header[0] & 0x80) != 0;
                    var opcode = (Opcode)(header[0] & 0x0F);
                    bool masked = (header[1] & 0x80) != 0;
                    long length = header[1] & 0x7F;
                    // A 126 means a 2-byte length follows, and 127 an 8-byte one; for example, 126
                    // followed by 0x01 0x00 gives 256.
                    int lengthBytes = length == 126 ? 2 : length == 127 ? 8 : 0;
                    // extended holds the length bytes, then the 4-byte mask key when the frame is
                    // masked.
                    byte[] extended = ReadExactly(lengthBytes + (masked ? 4 : 0));
                    if (lengthBytes > 0)
                    {
                        length = 0;
                        for (int i = 0; i < lengthBytes; i++)
                        {
                            length = (length << 8) | extended[i];
                        }
                    }
                    byte[] payload;
                    using (new DownloadMonitorBlock(2 + extended.Length + length))
                    {
                        // A length above int.MaxValue throws OverflowException, which Read reports
                        // as a lost connection.
                        payload = ReadExactly(checked((int)length));
                    }
                    // A masked frame is unmasked with the key that follows the length bytes.
                    if (masked)
                    {
                        for (int i = 0; i < payload.Length; i++)
                        {
                            payload[i] ^= extended[lengthBytes + i % 4];
                        }
                    }

                    switch (opcode)
                    {
                        case Opcode.Ping:
                            // Every ping is answered at once with a pong carrying the same
                            // payload.
                            SendFrame(Opcode.Pong, payload);
                            if (socket.EmitOnPing)
                            {
                                string ping = Encoding.UTF8.GetString(payload);
                                Events.Add(() => socket.Raise(() => socket.OnMessage?.Invoke(socket, new MessageEventArgs(ping, false, true))));
                            }
                            break;
                        case Opcode.Pong:
                            Pong.Set();
                            break;
                        case Opcode.Close:
                            // Only a close started by the peer is answered, echoing its status
                            // code or sending an empty body. A send failure other than IOException
                            // ends reading as a lost connection.
                            if (!Closing)
                            {
                                Closing = true;
                                try
                                {
                                    SendFrame(Opcode.Close, payload.Length >= 2 ? new[] { payload[0], payload[1] } : new byte[0]);
                                }
                                catch (IOException)
                                {
                                }
                            }
                            // The bytes after the two-byte status code are the UTF-8 reason;
                            // returning ends ReadFrames and with it the reader.
                            return payload.Length > 2 ? Encoding.UTF8.GetString(payload, 2, payload.Length - 2) : "";
                        default:
                            // A frame that is not a continuation starts a new message and drops
                            // any unfinished one; continuation frames append to the current
                            // message.
                            if (opcode != Opcode.Continuation)
                            {
                                messageOpcode = opcode;
                                message.SetLength(0);
                            }
                            message.Write(payload, 0, payload.Length);
                            if (fin)
                            {
                                bool isText = messageOpcode == Opcode.Text;
                                // Text and binary messages are both decoded as UTF-8; only IsText
                                // tells them apart.
                                string data = Encoding.UTF8.GetString(message.ToArray());
                                message.SetLength(0);
                                Events.Add(() => socket.Raise(() => socket.OnMessage?.Invoke(socket, new MessageEventArgs(data, isText, false))));
                            }
                            break;
                    }
                }
            }

            /// <summary>
            /// Blocks until count bytes have arrived; a count of 0 returns an empty array at once.
            /// A read that returns 0 means the peer closed the connection, and it throws.
            /// </summary>
            private byte[] ReadExactly(int count)
            {
                byte[] buffer = new byte[count];
                int read = 0;
                while (read < count)
                {
                    int n = stream.Read(buffer, read, count - read);
                    if (n == 0)
                    {
                        throw new EndOfStreamException("The peer closed the connection without a close frame.");
                    }
                    read += n;
                }
                return buffer;
            }
        }
    }
}
