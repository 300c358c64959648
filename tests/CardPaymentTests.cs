using System;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.PaymentSensePlugin;
using Brarovo.Front.Api.StandIn;
using PaymentSenseStandIn;
using Xunit;
using Settings = Brarovo.Front.Api.PaymentSensePlugin.Properties.Settings;

namespace Tests
{
    /// <summary>
    /// The card-payment plug-in. The in-memory POS holds no licence, so its start ends in a
    /// shutdown; the rest is called directly, behind the licence.
    /// </summary>
    public class CardPaymentTests
    {
        /// <summary>
        /// xUnit builds a new instance of this class for every test, so each test starts with an
        /// empty Pos, no messages and no buttons.
        /// </summary>
        private readonly Pos pos = new Pos();
        /// <summary>
        /// ResultSum is 3 × 1 = 3, the same amount the Pay calls below ask for.
        /// </summary>
        private readonly Order order = new Order { Number = 1, Table = 2, Items = { new OrderItem { Name = "Tea", Price = 3m } } };

        public CardPaymentTests()
        {
            pos.Orders.Add(order);
            PluginContext.Initialize(pos, pos, new ConsoleLog());
            Settings.Default["token"] = "t";
            Settings.Default["api_version"] = "v1";
            // terminal_id is left empty. Once a server is reachable, the tests below expect the
            // "PDQ ID is not specified" error.
            Settings.Default["terminal_id"] = "";
        }

        /// <summary>
        /// Matches the kind and the whole text exactly, so a changed wording fails the tests.
        /// </summary>
        private bool HasMessage(string kind, string text) => pos.Messages.Any(m => m.Kind == kind && m.Text == text);

        [Fact]
        public void StartIsRefusedWithoutALicenceAndShutsDown()
        {
            var plugin = new PaymentSensePlugin();
            // The reason is read right after the constructor returns, so the refusal and shutdown
            // happen inside construction.
            Assert.Equal("PaymentSense: Unable to initialize plugin", PluginContext.ShutdownReason);
            Assert.Empty(pos.Buttons);
            Assert.Empty(pos.Messages);
            // It started no UI thread, so disposing it shuts none down.
            plugin.Dispose();
        }

        [Fact]
        public void TestConnectionNotifiesAndReportsAMissingPdqIdOrAnUnreachableServer()
        {
            var plugin = new PaymentSensePlugin();
            // FreePort returns a port that was free a moment ago, so nothing listens at this
            // address yet.
            string url = "ws://127.0.0.1:" + Helpers.FreePort() + "/ps";
            Settings.Default["server"] = url;
            plugin.TestConnection();
            Assert.True(HasMessage("error", "Unable to contact PaymentSense Server: Check URL."));
            Assert.False(HasMessage("notification", "PaymentSense: Connected to server"));

            using (var server = new PaymentSenseServer(url))
            {
                server.Start();
                plugin.TestConnection();
                Assert.Equal("t", server.Token);
            }
            // Both messages were queued during the call inside the using block. A reachable server
            // gives the connected notification first and then the PDQ ID error.
            Assert.True(HasMessage("notification", "PaymentSense: Connected to server"));
            Assert.True(HasMessage("error", "PaymentSense: PDQ ID is not specified"));
        }

        [Fact]
        public void PayFailsWhenTheServerIsEmptyOrUnreachableOrThePdqIdIsEmpty()
        {
            var processor = new PaymentSensePaymentProcessor();
            Settings.Default["server"] = "";
            // An empty server address fails with the same message as an unreachable one.
            var empty = Assert.Throws<PaymentActionFailedException>(() => processor.Pay(3m, order, null, Guid.NewGuid(), null, null, pos, pos, null, null));
            Assert.Equal("Unable to contact PaymentSense Server: Check URL.", empty.Message);

            string url = "ws://127.0.0.1:" + Helpers.FreePort() + "/ps";
            Settings.Default["server"] = url;
            var unreachable = Assert.Throws<PaymentActionFailedException>(() => processor.Pay(3m, order, null, Guid.NewGuid(), null, null, pos, pos, null, null));
            Assert.Equal("Unable to contact PaymentSense Server: Check URL.", unreachable.Message);

            using (var server = new PaymentSenseServer(url))
            {
                server.Start();
                // Only once the server answers does the empty terminal ID show up. The address is
                // therefore checked before the PDQ ID.
                var noPdq = Assert.Throws<PaymentActionFailedException>(() => processor.Pay(3m, order, null, Guid.NewGuid(), null, null, pos, pos, null, null));
                Assert.Equal("PaymentSense: PDQ ID is not specified", noPdq.Message);
            }
        }
    }
}
