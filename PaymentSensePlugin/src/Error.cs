/*
 * Error object of a JSON-RPC reply; Send only checks whether it is present.
 */
namespace Brarovo.Front.Api.PaymentSensePlugin {
    public class Error {
        public string message { get; set; }
    }
}
