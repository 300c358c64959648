/*
 * Holds a format list, a type and a value for one JSON object.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.PaymentSensePlugin {
    public class CUSTOMER {
        public List<object> format { get; set; }
        public string type { get; set; }
        public string value { get; set; }
    }

}
