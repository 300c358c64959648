/*
 * Wraps a WebSocket in a blocking request/reply call. Execute stores a fresh request id and the
 * request in the shared requestTask slot, sends that slot as JSON, then polls it for up to 3000
 * ms. socket_OnMessage runs on the socket's thread and parses each text frame into a
 * WebsocketResponsePackage. It matches the frame's RequestId against requestTask, converts the
 * body to the request's generic reply type, and stores it in the slot under a lock on the task.
 * Connection state comes from the reconnector's OnConnected, which drives OnReady, and from the
 * socket's OnClose, which raises OnLostConnect and resets the slot.
 */
using System;
using Zenbetor.FastJSON;
using VALRINOR.WebSocketSharp;
using System.Threading;
using WebSocketSharp;

namespace VALRINOR.WebSocketSharp.Client
{
    public class DefaultWSClient
    {
        /// <summary>
        /// websocket重连器
        /// </summary>
        private WebSocketAutoReConnector reConnector;
        /// <summary>
        /// 当前连接时候的最大重试次数
        /// </summary>
        int connectorMaxReTryTime = 10;
        /// <summary>
        /// 当前连接的时候的重试间隔
        /// </summary>
        TimeSpan connectorMaxReTryTimeSpan = new TimeSpan(0, 0, 0, 0, 321);

        /// <summary>
        /// 当前连接是否已经准备完毕,如果准备完毕,则执行下面的代码可以访问服务
        /// </summary>
        public Action<DefaultWSClient> OnReady;

        public delegate void OnReadyEventHandler(DefaultWSClient sender);

        /// <summary>
        /// 是否已经准备成功可以连接服务器,当初始化的时候选择异步加载.可以监听OnReady事件
        /// </summary>
        private bool initSuccess = false;

        /// <summary>
        /// 连接断开事件
        /// </summary>
        public event OnLostConnectEvnetHandler OnLostConnect;

        public delegate void OnLostConnectEvnetHandler(DefaultWSClient sender);

        /// <summary>
        /// Each constructor sets this and attaches socket_OnMessage and socket_OnClose to it;
        /// Execute, waitConnect and Dispose all read it.
        /// </summary>
        protected WebSocket socket;

        /// <summary>
        /// 构造函数,client需要自己创建好websocket等待发送
        /// </summary>
        /// <param name="url"></param>
        /// <param name="path"></param>
        /// <param name="syncInit">如果syncInit=true, 则调用init的时候会同步检查是否连接成功,连接成功会调用onReady事件,如果失败则会抛出异常.如果=false,则有链接重试器负责操作.init之后的代码执行与onready回调是异步的.</param>
        /// <param name="onClose">连接断开时执行的动作</param>
        /// <param name="onOpen">当组件准备好之后执行的动作</param>
        public DefaultWSClient(string url, string path, bool syncInit, OnLostConnectEvnetHandler onClose, Action<DefaultWSClient> onOpen)
        {
            if (url != null)
            {
                url = url.TrimEnd('/');
                if (path != null)
                {
                    path = path.TrimStart('/');
                }
            }
            else
            {
                throw new NotImplementedException("输入的url参数不正确");
            }
            //建立socket
            socket = new WebSocket(string.Format("{0}/{1}", url, path));
            socket.OnOpen += socket_OnOpen;
            socket.OnClose += socket_OnClose;
            // onClose is added to the event, while onOpen replaces OnReady outright because
            // OnReady is a plain delegate field.
            OnLostConnect += onClose;
            OnReady = onOpen;
            //建立链接重试器
            reConnector = new WebSocketAutoReConnector(ref socket, connectorMaxReTryTime, connectorMaxReTryTimeSpan);
            reConnector.OnConnected += reConnector_OnConnected;
            socket.OnMessage += socket_OnMessage;
            socket.Connect(true);
            // In sync mode the constructor blocks in waitConnect for up to 5 s. initSuccess and
            // OnReady are set only if the socket is Open by then; otherwise construction returns
            // with initSuccess still false. In async mode the reconnector's worker connects and
            // raises OnConnected.
            if (syncInit == true)
            {
                //等待连接
                waitConnect();
                if (socket.ReadyState == WebSocketState.Open)
                {
                    initSuccess = true;
                    if (OnReady != null)
                    {
                        OnReady(this);
                    }
                }
            }
            else
            {
                reConnector.Start();
            }
        }

        /// <summary>
        /// The reconnector raises this at the end of each retry run, so OnReady runs after every
        /// reconnect as well as after the first async connect.
        /// </summary>
        void reConnector_OnConnected(WebSocket socket)
        {
            //键入了onReady,那么数据准备完毕的时候调用onReady
            if (OnReady != null)
            {
                OnReady(this);
            }
        }

        /// <summary>
        /// Replacing the slot with an empty WaittingInfo, whose RequestId is null, stops any reply
        /// to an in-flight request from matching. The waiting Execute then runs to its 3000 ms
        /// timeout.
        /// </summary>
        void socket_OnClose(object sender, CloseEventArgs e)
        {
            //键入了onReady,那么数据尚未准备完毕
            if (OnLostConnect != null)
            {
                OnLostConnect(this);
            }
            initSuccess = false;
            requestTask = new WaittingInfo();
        }

        void socket_OnOpen(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// 构造函数,传入一个socket,自动进行关闭重连等工作
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="onReady">当组件准备好之后执行的动作</param>
        /// <param name="syncInit">如果syncInit=true, 则调用init的时候会同步检查是否连接成功,连接成功会调用onReady事件,如果失败则会抛出异常.如果=false,则有链接重试器负责操作.init之后的代码执行与onready回调是异步的.</param>
        public DefaultWSClient(ref WebSocket socket, Action<DefaultWSClient> onReady, bool syncInit = false)
        {
            Console.WriteLine("DefaultWSClient初始化");
            // Like the url constructor, a lost connection raises OnLostConnect and resets the
            // pending request.
            reConnector = new WebSocketAutoReConnector(ref socket, connectorMaxReTryTime, connectorMaxReTryTimeSpan);
            reConnector.OnConnected += reConnector_OnConnected;
            socket.OnMessage += socket_OnMessage;
            socket.OnClose += socket_OnClose;
            this.socket = socket;
            OnReady = onReady;
            // Unlike the url constructor, Connect is called here only in sync mode; in async mode
            // connecting is left to reConnector.Start.
            if (syncInit == true)
            {
                this.socket.Connect(true);
                //等待连接
                waitConnect();
                if (this.socket.ReadyState == WebSocketState.Open)
                {
                    initSuccess = true;
                    if (OnReady != null)
                    {
                        OnReady(this);
                    }
                }
            }
            else
            {
                reConnector.Start();
            }
        }

        /// <summary>
        /// 构造函数,传入一个socket
        /// </summary>
        /// <param name="serviceSocket"></param>
        public DefaultWSClient(ref WebSocket serviceSocket)
        {
            // This constructor creates no reconnector, so Dispose has none to dispose.
            this.socket = serviceSocket;
            // OnReady stays null here and OnLostConnect has no subscriber until the caller adds
            // one.
            socket.OnMessage += socket_OnMessage;
            socket.OnClose += socket_OnClose;
        }
        /// <summary>
        /// 最长等待连接时间
        /// </summary>
        private void waitConnect()
        {
            // Checks ReadyState every millisecond for at most 5000 ms and returns either way, so
            // callers must test ReadyState themselves afterwards.
            DateTime now = DateTime.Now;
            while ((DateTime.Now - now).TotalMilliseconds < 5000)
            {
                System.Threading.Thread.Sleep(1);
                if (socket.ReadyState == WebSocketState.Open)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// 负责接受请求
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void socket_OnMessage(object sender, MessageEventArgs e)
        {
            string str = e.Data;
            // Null or empty frame data is dropped without parsing.
            if (str != null && str.Length > 0)
            {
                WebsocketResponsePackage responsePackage = null;
                try
                {
                    // A parse failure is logged and leaves responsePackage null, so the frame is
                    // dropped below.
                    responsePackage = JSON.ToObject<WebsocketResponsePackage>(str);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
                if (responsePackage != null)
                {
                    // Packages without a RequestId are ignored; only replies to requests are
                    // handled.
                    if (string.IsNullOrEmpty(responsePackage.RequestId))
                    {
                    }
                    else
                    {
                        //说明是请求的返回
                        string requestId = responsePackage.RequestId;
                        // The field is read once into a local, so the id check and the later write
                        // use the same slot even if Execute or socket_OnClose replaces requestTask
                        // in the meantime.
                        WaittingInfo task = requestTask;
                        // Only the reply to the request being executed is taken; a late reply to
                        // an earlier request is dropped.
                        if (task == null || task.RequestId != requestId)
                        {
                            return;
                        }
                        // Body holds the BaseWSRequest<T> that DoExecute stored, and its type is
                        // how the expected reply type is found.
                        object body = task.Body;

                        if (body == null)
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine("在DefaultWsClient发现RequestTask的Body是空的,请求队列中有这个请求,但是在请求被加入到队列中的时候可能请求载体就是空的");
                            Console.ResetColor();
                            return;
                        }
                        Type bodyType = body.GetType();
                        Type[] interfaces = bodyType.GetInterfaces();
                        Type returnType = null;

                        // The reply type is taken only when GetInterfaces returns exactly one
                        // interface, that interface is generic and it has one argument. For a
                        // request deriving from BaseWSRequest<FooResponse> this gives FooResponse;
                        // in any other case returnType stays null and the reply is discarded.
                        if (interfaces != null && interfaces.Length == 1)
                        {
                            if (interfaces[0].IsGenericType == true)
                            {
                                var g = interfaces[0].GetGenericArguments();
                                if (g != null && g.Length == 1)
                                {
                                    returnType = g[0];
                                }
                            }
                        }
                        if (returnType != null)
                        {
                            //修正responsePackage的类型
                            string json = JSON.ToJSON(responsePackage.Body, jpr);

                            object fixedType = JSON.ToObject(json, returnType, jpr);

                            //返回给前段的类型就是他了
                            responsePackage.Body = fixedType;
                            // The write happens under a lock on the same WaittingInfo that
                            // DoExecute locks before reading it.
                            lock (task)
                            {
                                task.ResponsePackage = responsePackage;
                            }
                        }
                        else
                        {
                            // 从型号怎么都无法确定要返回的类型,则直接丢弃这个包
                        }
                    }
                }
                else
                {
                    //包格式错误直接丢弃
                }
            }
            else
            {
                //数据长度为零直接丢弃
            }

        }

        #region 用户需要调用的接口
        /// <summary>
        /// 执行一个请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="request"></param>
        /// <returns></returns>
        public virtual T Execute<T>(BaseWSRequest<T> request) where T : WebSocketResponse
        {
            // Session is null here, and jpr has SerializeNullValues false, so no Session value is
            // sent.
            return DoExecute(request, null, DateTime.Now);
        }

        public virtual T Execute<T>(BaseWSRequest<T> request, string session) where T : WebSocketResponse
        {
            return DoExecute(request, session, DateTime.Now);
        }
        /// <summary>
        /// 执行一个请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="request"></param>
        /// <returns></returns>
        private T DoExecute<T>(BaseWSRequest<T> request, string session, DateTime timestamp) where T : WebSocketResponse
        {
            // Fails fast when the socket is not Open; this check is made before executeLock is
            // taken.
            if (socket.ReadyState != WebSocketState.Open)
            {
                string msg = "DefaultWSClient中 websocket未连接到服务器无法执行服务...";
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(msg);
                Console.ResetColor();
                throw new NotImplementedException(msg);
            }

            // Created up front so a timeout can still return an object carrying ErrMsg. T
            // therefore needs a public parameterless constructor, or Activator throws.
            T returnValue = Activator.CreateInstance<T>();

            // One request is executed at a time: the reply slot is shared, so a concurrent
            // call waits here for the one before it.
            lock (executeLock)
            {
                // The "N" format gives 32 hex digits without hyphens.
                string requestId = Guid.NewGuid().ToString("N");

                // A fresh slot, so a late reply to an earlier request is not taken for this one.
                requestTask = new WaittingInfo();
                requestTask.ApiName = request.GetApiName();
                requestTask.RequestId = requestId;
                requestTask.Body = request;
                requestTask.Session = session;

                // The whole WaittingInfo is sent, so the message carries ApiName, RequestId,
                // Session and Body. ResponsePackage is still null here, so it is left out.
                string requestJson = JSON.ToJSON(requestTask, jpr);
                // SendAsync returns at once; the reply reaches requestTask through
                // socket_OnMessage on another thread.
                socket.SendAsync(requestJson, null);
                DateTime now = DateTime.Now;
                bool success = false;
                // Polls without sleeping for up to 3000 ms. A reply counts only once both
                // ResponsePackage and its Body are non-null.
                while ((DateTime.Now - now).TotalMilliseconds < 3000)
                {
                    if (requestTask.ResponsePackage != null && requestTask.ResponsePackage.Body != null)
                    {
                        // The check is repeated inside the lock because socket_OnClose may swap
                        // the slot between the outer check and taking the lock.
                        lock (requestTask)
                        {
                            //如果请求的返回包不为空，说明返回值被插入
                            if (requestTask.ResponsePackage != null && requestTask.ResponsePackage.Body != null)
                            {
                                // The body is deep-copied before the slot is emptied, so the
                                // caller gets an object separate from the one socket_OnMessage
                                // built.
                                object deepRet = JSON.DeepCopy(requestTask.ResponsePackage.Body);
                                //清空队列
                                requestTask = new WaittingInfo();
                                // The as cast yields null, rather than throwing, when the copy is
                                // not a T.
                                returnValue = deepRet as T;
                                success = true;
                                break;
                            }
                        }
                    }
                }
                //--- 如果3秒内没有获得返回值怎么办?
                if (!success)
                {
                    //加上错误信息
                    returnValue.ErrMsg = "请求超时,发送请求后未接收到返回值";

                }
                // On timeout this is the fresh Activator instance with only ErrMsg set, so its
                // IsError is true.
                return returnValue;
            }
        }

        /// <summary>
        /// 关闭客户端.并自动取消关闭重连接机制
        /// </summary>
        public void Dispose()
        {
            // Only message handling is detached here: socket_OnClose stays attached and the socket
            // itself is not closed.
            socket.OnMessage -= socket_OnMessage;
            // Once this is null, incoming replies are dropped by the null check in
            // socket_OnMessage.
            requestTask = null;
            reConnector?.Dispose();
        }
        /// <summary>
        /// Extends the request package with a reply slot. The same object is serialized to the
        /// server and then filled by socket_OnMessage.
        /// </summary>
        public class WaittingInfo : WebsocketRequestPackage
        {
            public WebsocketResponsePackage ResponsePackage;
        }
        /// <summary>
        /// Starts as an empty slot with a null RequestId, so replies received before the first
        /// Execute never match.
        /// </summary>
        protected WaittingInfo requestTask = new WaittingInfo();
        /// <summary>
        /// Serializes DoExecute calls across threads.
        /// </summary>
        private readonly object executeLock = new object();

        /// <summary>
        /// One parameter set is used both for sending requests and for re-typing reply bodies.
        /// UseExtensions false keeps type metadata out of the JSON, so reply types come from the
        /// request's generic argument.
        /// </summary>
        protected Zenbetor.FastJSON.JSONParameters jpr = new Zenbetor.FastJSON.JSONParameters()
           {
               UseExtensions = false,
               //序列化空值
               SerializeNullValues = false,
               EnableAnonymousTypes = false,
               UsingGlobalTypes = false,
               UseUTCDateTime = false,
           };
        #endregion
    }
}
