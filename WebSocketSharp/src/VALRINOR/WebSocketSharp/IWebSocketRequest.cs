namespace VALRINOR.WebSocketSharp
{
    /// <summary>
    /// Marks a request whose reply is a T; DefaultWSClient reads T from this interface to convert
    /// the reply's body.
    /// </summary>
    public interface IWebSocketRequest<T> where T : WebSocketResponse
    {
    }
}
