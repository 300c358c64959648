/*
 * JSON-RPC envelope shared by requests and replies; raw keeps the received text so Send can
 * deserialize it again into a reply-specific subclass.
 */
namespace Brarovo.Front.Api.PaymentSensePlugin {
    public class MessageBase {
        public string jsonrpc { get; set; }
        public int id { get; set; }
        public string method { get; set; }
        public Params @params { get; set; }
        public string raw { get; set; }
        public Error error { get; set; }
    }
}
