/*
 * One line of an end-of-day report: its format list, type and value.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.PaymentSensePlugin {
    public class MERCHANT {
        public List<string> format { get; set; }
        public string type { get; set; }
        public string value { get; set; }
    }
}
