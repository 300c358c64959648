/*
 * Typed forms of three PaymentSense answers: a table list, a lock confirmation with the sum due,
 * and receipt lines. Each answer wraps its result in a lowercase result property next to what
 * MessageBase carries.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.PaymentSenseHospitalityPlugin.PaymentSenseTypes
{
    public class TableListAnswer : MessageBase
    {
        public TableListResult result { get; set; }
    }

    public class TableListResult
    {
        public List<string> tables { get; set; }
    }

    public class TableLockResponse : MessageBase
    {
        public TableLockResult result { get; set; }
    }

    /// <summary>amount is the sum due in pence.</summary>
    public class TableLockResult
    {
        public bool confirmed { get; set; }
        public int amount { get; set; }
    }

    public class PosRecieptResponse : MessageBase
    {
        public PosRecieptResult result { get; set; }
    }

    public class PosRecieptResult
    {
        public List<Line> receiptLines { get; set; }
    }

    public class Line
    {
        /// <summary>
        /// The POS example prints only value and ignores type.
        /// </summary>
        public string type { get; set; }
        public string value { get; set; }
    }
}
