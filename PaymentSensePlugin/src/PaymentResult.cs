/*
 * Reply to a sale or refund request, deserialized by Send.
 */
namespace Brarovo.Front.Api.PaymentSensePlugin {
    public class PaymentResult : MessageBase {
        public Result result { get; set; }
    }
}
