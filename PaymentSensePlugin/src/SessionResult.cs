/*
 * End-of-day report body: its lines and an overall result string.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.PaymentSensePlugin {
    public class SessionResult {
        public List<MERCHANT> reportLines { get; set; }
        public string reportResult { get; set; }
    }
}
