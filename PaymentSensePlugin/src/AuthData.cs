/*
 * Holds card details taken from a successful payment result, stored as both rollback and custom
 * data.
 */
namespace Brarovo.Front.Api.PaymentSensePlugin
{
    public class AuthData
    {
        public string authCode { get; set; }
        public string bin { get; set; }
        public string lastFour { get; set; }
        public string scheme { get; set; }
        public string method { get; set; }
    }
}
