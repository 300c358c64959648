using System.Linq;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.PaymentSenseHospitalityPlugin.Properties;

namespace Brarovo.Front.Api.PaymentSenseHospitalityPlugin
{
    /// <summary>
    /// The plug-in the POS constructs: it connects to the PaymentSense server, which then sends its
    /// pay-at-the-table requests, and closes the connection when the POS disposes it.
    /// </summary>
    public sealed class PaymentSenseHospitalityPlugin : IFrontPlugin
    {
        private const string PaymentSystemName = "PaymentSense";
        private readonly PaymentSense paymentSense;

        /// <summary>
        /// The payment type for PaymentSense payments: the first active one of the PaymentSense
        /// payment system, or null when none is active.
        /// </summary>
        public static IPaymentType PaymentType => PluginContext.Operations.GetActivePaymentTypes(PaymentSystemName).FirstOrDefault();

        public PaymentSenseHospitalityPlugin()
        {
            paymentSense = new PaymentSense(Settings.Default.server, Settings.Default.token, Settings.Default.api_version);
            paymentSense.Connect();
        }

        public void Dispose()
        {
            paymentSense.Close();
        }
    }
}
