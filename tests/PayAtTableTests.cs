using System;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.PaymentSenseHospitalityPlugin;
using Brarovo.Front.Api.StandIn;
using Newtonsoft.Json.Linq;
using PaymentSenseStandIn;
using Xunit;
using Settings = Brarovo.Front.Api.PaymentSenseHospitalityPlugin.Properties.Settings;

namespace Tests
{
    /// <summary>
    /// The pay-at-the-table plug-in constructed as the POS does, on the in-memory POS, with the
    /// PaymentSense stand-in sending the terminal's requests.
    /// </summary>
    public class PayAtTableTests : IDisposable
    {
        private readonly Pos pos = new Pos();
        private readonly PaymentSenseServer server;
        private readonly string url = "ws://127.0.0.1:" + Helpers.FreePort() + "/pat";
        private readonly Order soupOrder, fishOrder, banquet;
        private PaymentSenseHospitalityPlugin plugin;

        public PayAtTableTests()
        {
            var anna = new User { Name = "Anna", Pin = "1111" };
            var ben = new User { Name = "Ben", Pin = "2222" };
            pos.Users.AddRange(new[] { anna, ben, new User { Name = "Internal", Pin = "<INTERNAL_PIN>" } });
            var card = new PaymentType { Name = "PaymentSense", Kind = PaymentTypeKind.ExternalCard, PaymentSystem = "PaymentSense" };
            pos.PaymentTypes.Add(card);
            var tips = new DonationType { Name = "Tips" };
            tips.PaymentTypes.Add(card);
            pos.DonationTypes.Add(tips);
            soupOrder = new Order { Number = 101, Table = 5, Waiter = anna, Items = { new CookingItem { Name = "Soup", Price = 4.5m, Amount = 2 }, new OrderItem { Name = "Water", Price = 1.5m } } };
            fishOrder = new Order { Number = 102, Table = 7, Waiter = ben, Items = { new CookingItem { Name = "Fish", Price = 12m } } };
            banquet = new Order { Number = 103, Table = 9, Waiter = ben, IsBanquetOrder = true, Items = { new OrderItem { Name = "Menu", Price = 30m, Amount = 4 } } };
            pos.Orders.AddRange(new[] { soupOrder, fishOrder, banquet });
            PluginContext.Initialize(pos, pos, new ConsoleLog());

            Settings.Default["server"] = url;
            Settings.Default["token"] = "secret-token";
            Settings.Default["api_version"] = "v1";
            Settings.Default["ping_interval"] = TimeSpan.FromMilliseconds(300);
            Settings.Default["reconnect_interval"] = TimeSpan.FromMilliseconds(300);
            Settings.Default["lock_timeout"] = TimeSpan.FromSeconds(20);
            Settings.Default["filter_tables_by_waiter"] = false;
            Settings.Default["show_reserve_orders"] = false;
            server = new PaymentSenseServer(url);
            server.Start();
        }

        public void Dispose()
        {
            plugin?.Dispose();
            server.Stop();
        }

        private void StartPlugin()
        {
            plugin = new PaymentSenseHospitalityPlugin();
            Assert.True(server.IsConnected);
        }

        private bool HasMessage(string kind, string text) => pos.Messages.Any(m => m.Kind == kind && m.Text.StartsWith(text));

        [Fact]
        public void ConnectsWithTokenAndVersionAndReconnectsWhenTheServerReturns()
        {
            StartPlugin();
            Assert.Equal("secret-token", server.Token);
            Assert.Equal("v1", server.ApiVersion);

            server.Stop();
            System.Threading.Thread.Sleep(1000);
            server.Start();
            Assert.True(Helpers.Until(() => server.IsConnected, 20000));
            Assert.True(Helpers.Until(() => HasMessage("notification", "PaymentSense: Successfully connected to " + url)));
        }

        [Fact]
        public void TableListShowsOpenOrdersAndBanquetsOnlyWhenAsked()
        {
            StartPlugin();
            Assert.Equal(new[] { "5 (101)", "7 (102)" }, server.TableList("1111")["result"]["tables"].ToObject<string[]>());
            Settings.Default["show_reserve_orders"] = true;
            Assert.Equal(new[] { "5 (101)", "7 (102)", "9 (103)" }, server.TableList("1111")["result"]["tables"].ToObject<string[]>());

            Assert.Empty(server.TableList("0000")["result"]["tables"]);
            pos.ShiftOpen = false;
            Assert.Empty(server.TableList("1111")["result"]["tables"]);
        }

        [Fact]
        public void TableListKeepsToTheWaitersOwnOrdersWhenFiltered()
        {
            Settings.Default["filter_tables_by_waiter"] = true;
            StartPlugin();
            Assert.Equal(new[] { "5 (101)" }, server.TableList("1111")["result"]["tables"].ToObject<string[]>());
            Assert.Equal(new[] { "7 (102)" }, server.TableList("2222")["result"]["tables"].ToObject<string[]>());
        }

        [Fact]
        public void LockedTableIsPaidWithTipThenUnlocked()
        {
            StartPlugin();
            JObject locked = server.TableLock("5 (101)", "1111");
            Assert.True((bool)locked["result"]["confirmed"]);
            Assert.Equal(1050, (int)locked["result"]["amount"]);

            server.Transaction("5 (101)", "1111", 1050, 200);
            Assert.True(Helpers.Until(() => soupOrder.Donations.Any()));
            Assert.Equal(10.5m, soupOrder.ProcessedPaymentsSum);
            Assert.Equal(2m, soupOrder.Donations.Single().Sum);
            Assert.Equal("Tips", soupOrder.Donations.Single().DonationType);
            Assert.NotNull(soupOrder.Items[0].PrintTime);
            Assert.Null(soupOrder.Items[1].PrintTime);
            Assert.Contains(pos.Printed, slip => slip.Contains("Soup"));
            Assert.NotEqual(OrderStatus.Closed, soupOrder.Status);

            server.Unlock("5 (101)", "1111");
            Assert.True(Helpers.Until(() => soupOrder.Status == OrderStatus.Closed));
            Assert.Equal(new[] { "7 (102)" }, server.TableList("1111")["result"]["tables"].ToObject<string[]>());

            // A payment that cannot be added while locked is shown to staff.
            Assert.True((bool)server.TableLock("7 (102)", "2222")["result"]["confirmed"]);
            server.Transaction("7 (102)", "0000", 1200, 0);
            Assert.True(Helpers.Until(() => HasMessage("error", "Unknown PIN.")));
            Assert.Empty(fishOrder.PaymentItems);
        }

        [Fact]
        public void LockIsRefusedWithoutAnOpenOrderOrForAnUnknownPin()
        {
            StartPlugin();
            Assert.False((bool)server.TableLock("4 (99)", "1111")["result"]["confirmed"]);
            Assert.True(HasMessage("warning", "Cannot find order 99"));
            Assert.False((bool)server.TableLock("5 (101)", "0000")["result"]["confirmed"]);
            Assert.Empty(soupOrder.ExternalData);
        }

        [Fact]
        public void ReceiptHoldsTheBillsLinesAsText()
        {
            Settings.Default["line_length"] = 32;
            StartPlugin();
            JArray lines = (JArray)server.Receipt("7 (102)", "2222")["result"]["receiptLines"];
            Assert.All(lines, line => Assert.Equal("TEXT", (string)line["type"]));
            Assert.Contains(lines, line => (string)line["value"] == "Total".PadRight(26) + " 12.00");
            Assert.NotNull(fishOrder.Items[0].PrintTime);
            Assert.Equal(OrderStatus.BILL_PRINTED, fishOrder.Status);
        }

        [Fact]
        public void TransactionWithoutLockWarnsOfMissingTipsAndFailsWithoutPaymentType()
        {
            pos.DonationTypes.Clear();
            StartPlugin();
            server.Transaction("7 (102)", "2222", 1200, 100, new[] { (1200, "CARD"), (500, "UNKNOWN") });
            Assert.True(Helpers.Until(() => fishOrder.Status == OrderStatus.Closed));
            Assert.Equal(12m, fishOrder.ProcessedPaymentsSum);
            Assert.True(Helpers.Until(() => HasMessage("warning", "Tips are not configured")));
            Assert.Empty(fishOrder.Donations);

            pos.PaymentTypes.Clear();
            server.Transaction("5 (101)", "1111", 1050, 0);
            Assert.True(Helpers.Until(() => HasMessage("error", "Payment type not found")));
            Assert.Empty(soupOrder.PaymentItems);
        }
    }
}
