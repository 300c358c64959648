using System.Collections.Generic;

namespace Brarovo.Front.Api.PaymentSenseHospitalityPlugin.PaymentSenseTypes
{
    /// <summary>
    /// One JSON-RPC 2.0 message either way; lower-case members match the JSON field names.
    /// </summary>
    public class MessageBase
    {
        public string jsonrpc { get; set; }
        public int id { get; set; }
        public string method { get; set; }
        public Params @params { get; set; }
        public Error error { get; set; }
    }

    /// <summary>
    /// The params of a terminal request: waiterId is the waiter's PIN, tableId is
    /// "table (order number)", amounts are in pence.
    /// </summary>
    public class Params
    {
        public string waiterId { get; set; }
        public string tableId { get; set; }
        public int? amountBase { get; set; }
        public int amountGratuity { get; set; }
        public List<Payment> payments { get; set; }
    }

    public class Payment
    {
        public int amountPaid { get; set; }
        public string paymentMethod { get; set; }
    }

    public class Error
    {
        public string message { get; set; }
    }
}
