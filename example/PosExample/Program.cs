using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.StandIn;
using Newtonsoft.Json.Linq;
using PaymentSenseStandIn;

namespace PosExample
{
    /// <summary>
    /// Does the POS host's part and no more: loads the POS data file given on the command line,
    /// starts the PaymentSense stand-in and both plug-ins, then reads the terminal's actions from
    /// standard input and prints what comes back. The POS log goes to standard error.
    /// </summary>
    internal static class Program
    {
        private static readonly Pos pos = new Pos();
        /// <summary>
        /// Maps a short table name, the first word of a listed table, to the full name the terminal
        /// listed.
        /// </summary>
        private static readonly Dictionary<string, string> listedTables = new Dictionary<string, string>();
        private static PaymentSenseServer terminal;
        /// <summary>
        /// How many entries of pos.Messages and pos.Printed have already been printed.
        /// </summary>
        private static int messagesShown, slipsShown;

        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: PosExample.exe <pos data file>");
                // Exit code 2 means a wrong argument count; 0 follows quit or end of input.
                return 2;
            }
            Load(JObject.Parse(File.ReadAllText(args[0])));
            // This must run before the plug-ins are constructed below, since they get the POS
            // services through PluginContext.
            PluginContext.Initialize(pos, pos, new ConsoleLog());

            var settings = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/Brarovo.Front.Api.PaymentSenseHospitalityPlugin.Properties.Settings");
            string url = settings.Settings.Get("server").Value.ValueXml.InnerText;
            terminal = new PaymentSenseServer(url);
            terminal.Start();
            Console.WriteLine("PaymentSense stand-in listening at " + url);

            var payAtTable = new Brarovo.Front.Api.PaymentSenseHospitalityPlugin.PaymentSenseHospitalityPlugin();
            Console.WriteLine("Pay-at-the-table plug-in started; PaymentSense " + (terminal.IsConnected ? "connected with token " + terminal.Token : "not connected"));
            // The card-payment plug-in isn't kept; whether it started shows only through
            // PluginContext.ShutdownReason.
            new Brarovo.Front.Api.PaymentSensePlugin.PaymentSensePlugin();
            Console.WriteLine("Card-payment plug-in: " + (PluginContext.ShutdownReason != null ? "shut down: " + PluginContext.ShutdownReason : "started"));
            ShowNews();

            string line;
            // The loop ends at end of input, or on a line that reads quit once trimmed.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                Console.WriteLine("> " + line.Trim());
                try
                {
                    // A failing command prints its exception message and the loop goes on;
                    // ShowNews then prints what the POS gained meanwhile.
                    Run(words);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("  " + ex.Message);
                }
                ShowNews();
            }
            payAtTable.Dispose();
            terminal.Stop();
            return 0;
        }

        private static void Run(string[] words)
        {
            // The key is the verb and the word count. For example, "pay 5 1234 2500 300" gives
            // "pay/5", while "lock 5" gives "lock/2", which falls through to the help text.
            switch (words[0] + "/" + words.Length)
            {
                case "tables/2":
                    var tables = Answer(terminal.TableList(words[1]))["result"]["tables"].ToObject<string[]>();
                    foreach (string table in tables)
                    {
                        // Each table is keyed by its first word, so "5 (101)" is stored under "5".
                        // A later list overwrites equal keys and keeps the rest.
                        listedTables[table.Split(' ')[0]] = table;
                    }
                    Console.WriteLine("  tables: " + (tables.Length == 0 ? "none" : string.Join(", ", tables)));
                    break;
                case "lock/3":
                    var locked = Answer(terminal.TableLock(Table(words[1]), words[2]))["result"];
                    Console.WriteLine((bool)locked["confirmed"] ? "  locked, due " + Pence((int)locked["amount"]) : "  not locked");
                    break;
                case "pay/4":
                case "pay/5":
                    // Sums are in pence; without a fifth word the tip is 0.
                    terminal.Transaction(Table(words[1]), words[2], int.Parse(words[3]), words.Length == 5 ? int.Parse(words[4]) : 0);
                    Console.WriteLine("  transaction sent");
                    // Transaction returns no answer; the pause comes before ShowNews looks at the
                    // POS.
                    Thread.Sleep(1500);
                    break;
                case "receipt/2":
                    // Only each receipt line's value is printed; its type is ignored.
                    foreach (var receiptLine in Answer(terminal.Receipt(Table(words[1]), null))["result"]["receiptLines"])
                    {
                        Console.WriteLine("  | " + receiptLine["value"]);
                    }
                    break;
                case "unlock/2":
                    terminal.Unlock(Table(words[1]), null);
                    Console.WriteLine("  unlocked");
                    Thread.Sleep(1500);
                    break;
                case "orders/1":
                    foreach (Order order in pos.Orders)
                    {
                        // Sums print with two decimals; each donation follows the status as its
                        // type and sum.
                        Console.WriteLine(string.Format("  order {0}, table {1}, {2}: sum {3:0.00}, paid {4:0.00}, {5}{6}", order.Number, order.Table, order.Waiter.Name, order.ResultSum, order.ProcessedPaymentsSum, order.Status,
                            string.Concat(order.Donations.Select(d => string.Format(", {0} {1:0.00}", d.DonationType, d.Sum)))));
                    }
                    break;
                default:
                    Console.WriteLine("  commands: tables <pin> | lock <table> <pin> | pay <table> <pin> <pence> [<tip pence>] | receipt <table> | unlock <table> | orders | quit");
                    break;
            }
        }

        /// <summary>The table as the last table list named it ("5 (101)"), as the terminal sends it back.</summary>
        private static string Table(string table) => listedTables.TryGetValue(table, out string listed) ? listed : table;

        /// <summary>The terminal's answer; a request that got none ends the command with "no answer".</summary>
        private static JObject Answer(JObject answer) => answer ?? throw new TimeoutException("no answer");

        /// <summary>
        /// Converts pence to a sum with two decimals; 1250 gives 12.50.
        /// </summary>
        private static string Pence(int pence) => (pence / 100m).ToString("0.00");

        /// <summary>Prints the POS messages and printed slips that came since the last time.</summary>
        private static void ShowNews()
        {
            // Skipping by the stored counts prints only the entries added since the last call.
            foreach (Message message in pos.Messages.Skip(messagesShown))
            {
                Console.WriteLine("  POS " + message);
                messagesShown++;
            }
            foreach (string slip in pos.Printed.Skip(slipsShown))
            {
                // Every line of a slip after the first is indented under the printed mark.
                Console.WriteLine("  printed: " + slip.Replace("\n", "\n  | "));
                slipsShown++;
            }
        }

        private static void Load(JObject data)
        {
            // Load reads the keys shown. A missing required key or a value of the wrong type
            // throws out of Main before anything starts.
            pos.ShiftOpen = (bool)data["shiftOpen"];
            foreach (var user in data["users"])
            {
                pos.Users.Add(new User { Name = (string)user["name"], Pin = (string)user["pin"] });
            }
            foreach (var type in data["paymentTypes"])
            {
                pos.PaymentTypes.Add(new PaymentType { Name = (string)type["name"], Kind = type["kind"].ToObject<PaymentTypeKind>(), PaymentSystem = (string)type["paymentSystem"] });
            }
            foreach (var type in data["donationTypes"])
            {
                var donationType = new DonationType { Name = (string)type["name"] };
                // Donation types name their payment types, which must be loaded above; Single
                // throws when a name matches none or several.
                donationType.PaymentTypes.AddRange(type["paymentTypes"].Select(name => pos.PaymentTypes.Single(p => p.Name == (string)name)));
                pos.DonationTypes.Add(donationType);
            }
            foreach (var order in data["orders"])
            {
                // banquet is optional and defaults to false. The waiter must match exactly one
                // user by name.
                var loaded = new Order { Number = (int)order["number"], Table = (int)order["table"], IsBanquetOrder = (bool?)order["banquet"] ?? false, Waiter = pos.Users.Single(u => u.Name == (string)order["waiter"]) };
                foreach (var item in order["items"])
                {
                    // Items marked cooking become CookingItem; the rest become plain OrderItem.
                    OrderItem orderItem = (bool)item["cooking"] ? new CookingItem() : new OrderItem();
                    orderItem.Name = (string)item["name"];
                    orderItem.Price = (decimal)item["price"];
                    orderItem.Amount = (decimal)item["amount"];
                    loaded.Items.Add(orderItem);
                }
                pos.Orders.Add(loaded);
            }
        }
    }
}
