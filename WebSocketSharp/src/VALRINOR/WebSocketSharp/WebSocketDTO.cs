/*
 * Defines the data exchanged with the server. WebsocketRequestPackage is what the client sends,
 * WebsocketResponsePackage is what it parses from each reply, and WebSocketResponse is the base
 * class for typed reply bodies. BaseWSRequest<T> ties a request to its reply type through
 * IWebSocketRequest<T>, which DefaultWSClient reads by reflection.
 */
namespace VALRINOR.WebSocketSharp
{
    /// <summary>
    /// 向WebSocket服务器发送请求所需要的工具包
    /// </summary>
    public class WebsocketRequestPackage
    {
        /// <summary>
        /// 服务器端的接口名称
        /// </summary>
        private string apiName;

        public string ApiName
        {
            get { return apiName; }
            set { apiName = value; }
        }

        /// <summary>
        /// 请求这次请求的唯一标示
        /// </summary>
        public string RequestId { get; set; }

        /// <summary>
        /// Session ID
        /// </summary>
        public string Session { get; set; }

        /// <summary>
        /// 请求体携带的实际参数
        /// </summary>
        public object Body { get; set; }
    }

    /// <summary>
    /// The type argument is what DefaultWSClient reads back to choose the reply type, and
    /// GetApiName fills the ApiName field of the sent package.
    /// </summary>
    public abstract class BaseWSRequest<T> : IWebSocketRequest<T> where T : WebSocketResponse
    {
        public abstract string GetApiName();
    }
    /// <summary>
    /// 服务器返回值基类
    /// </summary>
    public abstract class WebSocketResponse
    {
        /// <summary>
        /// 当请求错误的时候返回的错误信息
        /// </summary>
        private string errMsg;
        public string ErrMsg
        {
            get { return errMsg; }
            set { errMsg = value; }
        }
        /// <summary>
        /// 当请求错误的时候返回的错误代码
        /// </summary>
        private string errCode;
        public string ErrCode
        {
            get { return errCode; }
            set { errCode = value; }
        }

        /// <summary>
        /// 标示当前返回值是否是错误的返回值.
        /// </summary>
        public bool IsError
        {
            get
            {
                // A reply counts as an error if either ErrMsg or ErrCode is non-empty; ErrCode ""
                // with ErrMsg "timeout" gives true.
                if (!string.IsNullOrEmpty(ErrMsg) || !string.IsNullOrEmpty(ErrCode))
                {
                    return true;
                }
                return false;
            }
            set
            { }
        }

    }
    /// <summary>
    /// 向WebSocket服务器发送后的返回值
    /// </summary>
    public class WebsocketResponsePackage
    {
        /// <summary>
        /// 发送这个包的请求ID
        /// </summary>
        public string RequestId { get; set; }
        /// <summary>
        /// 服务端返回的实际内容
        /// </summary>
        public object Body { get; set; }
    }
}
