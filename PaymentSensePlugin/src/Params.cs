/*
 * Request and notification parameters; amount is in minor units, because Payment and Refund
 * multiply by 100.
 */
namespace Brarovo.Front.Api.PaymentSensePlugin {
    public class Params {
        public string notificationValue { get; set; }
        public string tpi { get; set; }
        public string currency { get; set; }
        public int amount { get; set; }
    }
}
