/*
 * Reply to an end-of-day report request, carrying the report in result.
 */
namespace Brarovo.Front.Api.PaymentSensePlugin {
    public class CloseSessionResult : MessageBase {
        public SessionResult result { get; set; }
    }
}
