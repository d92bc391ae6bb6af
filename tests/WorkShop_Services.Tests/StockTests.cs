/*
 * Exercises the order, transfer, verification, rectification and report calls of the service,
 * building each request as an anonymous object serialised by Json. Small builders fill in the
 * fixed fields: Line, Sale and Quotation make sales documents, Order and OrderLine make customer
 * orders, Transfer and Move make stock transfers, and Warehouse adds a warehouse and reads its id
 * back. Balance and Rect read back the effect of a call, per warehouse from getVerifyStock and per
 * item from Rectification_Stocks_Get, so a test writes first and then checks through these
 * readers. Items and accounts come from Fixtures, and sales against a quotation come from
 * QuotationsTests.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static WorkShop_Services.Tests.Client;

namespace WorkShop_Services.Tests
{
    // Customer orders, stock transfer, stock verification and rectification, sales and quotation reports.
    public class StockTests
    {
        /// <summary>
        /// The master table name is sent with every transfer and also tells Loads which listings to
        /// answer.
        /// </summary>
        const string TransferM = "Stock_Transfer_Master", TransferD = "Stock_Transfer_Detail";

        static int Warehouse(string name)
        {
            // The insert's answer is ignored. The new id is read from Table2 of Loads by name, and
            // Single fails if the name is missing or appears more than once.
            Get("IList_Json_Insert", ("table", "warehouse"), ("json", Json(new { token = Token, data = name })));
            return (int)Loads()["Table2"].Single(r => (string)r["name"] == name)["id"];
        }

        /// <summary>
        /// Given the transfer master, LoadStockInvoices answers warehouses in Table2 and transfers
        /// in Table4.
        /// </summary>
        static JObject Loads() => DataSet("LoadStockInvoices", ("json", Json(new { Master = TransferM })));

        /// <summary>
        /// Builds one detail line, with sno always 1. amount is qty * rate and net_amt subtracts
        /// the discount, so Line(b, 1, 20, 1) gives amount 20 and net 19. iss repeats qty.
        /// </summary>
        static object Line(int item, decimal qty, decimal rate, decimal disc) => new
        {
            sno = 1, item, partno = "p" + item, brand = "", maker = "", model = "", desc = "d" + item, sub = "", qty, rate, amount = qty * rate,
            disc_rate = rate, disc_per = 0, disc_amt = disc, net_amt = qty * rate - disc, rec = 0, loose_rec = 0, iss = qty, loose_iss = 0, acode = ""
        };

        // A sales invoice (Invoice_Insert); returns its key_pk.
        static string Sale(string acode, string edate, decimal gst, params object[] lines)
        {
            // Header money fields are zero except gst_val, which takes the gst argument, and
            // total, which sums the lines' net_amt. qty is the number of lines, not of units.
            string key = Get("Invoice_Insert", ("json", Json(new
            {
                token = Token, Master = "Sales_Master", Detail = "Sales_Detail", Child = lines, Ledger = new object[0], User = "t", System = "t",
                Type = "SI", edate, UserId = "1", remarks = "", invtype = "Cash", vno = "", debit = acode, credit = "", days = "", duedate = "",
                gross = 0, disc_amt = 0, disc_per = 0, freight = 0, courier = 0, net_amt = 0, gst_per = 0, gst_val = gst, gstnet = 0, it_per = 0,
                it_val = 0, itnet = 0, total = lines.Sum(l => (decimal)JObject.FromObject(l)["net_amt"]), qty = lines.Length
            })));
            // The answer is the key. The assert's message shows it whenever it is not a positive
            // number.
            Assert.True(int.Parse(key) > 0, key);
            return key;
        }

        // A quotation (Quotation_Insert); returns its invoice_no.
        static string Quotation(string acode, string edate, params object[] lines)
        {
            // No token is sent. gst_val is fixed at 5 for every quotation, and the quotation
            // report counts it once per line.
            string no = Get("Quotation_Insert", ("json", Json(new
            {
                Master = "Quotation_Master", Detail = "Quotation_Detail", Child = lines, User = "t", System = "t", Type = "QT", edate, warehouse = "",
                invtype = "Cash", vno = "", debit = acode, credit = "", days = "", duedate = "", remarks = "", gross = 0, disc_amt = 0, freight = 0,
                courier = 0, net_amt = 0, gst_per = 0, gst_val = 5, gstnet = 0, it_per = 0, it_val = 0, itnet = 0, total = 0, qty = lines.Length,
                closed = 0, UserId = "1", vn_number = "VN", reg_number = "RG", name = "n", contact_no = "c", email = ""
            })));
            Assert.True(int.Parse(no) > 0, no);
            return no;
        }

        /// <summary>
        /// Estatus and estatus both carry the status. The tests send "CO" for a normal order and
        /// "DC" to see a mismatched update refused.
        /// </summary>
        static object Order(int entry, string estatus, decimal amount, params object[] child) => new
        {
            Entry = entry, Customer = 5, Zone = 1, Supervisor = 2, Saleman = 3, Town = 4, Transport = -1, Warehouse = 1, com = 2.5, Com_Amount = 10,
            freight = 50, extfreight = 5, Bilty = "B1", NetAmount = amount, Remarks = "r", Estatus = estatus, estatus, Edate = "2026-12-01",
            Posted = 0, ChallanNo = -1, s_user = "t", l_user = "t", Child = child
        };

        /// <summary>
        /// pbox, to_pcs and qty give the line's trade value: pbox 12, to_pcs 1 and qty 2 give 24.
        /// </summary>
        static object OrderLine(int pcode, int qty, decimal pbox, decimal to_pcs) => new
        {
            pcode, bag = 1, ucode = 1, qty, dozen = 0, prate = 10.5, pbox, unit = "PCS", scheme = 0, targ = 0, to_pcs, disc = 0, URate = 10.5,
            sch_pcs = 0, total_pcs = 24, com = 1, to_target = 0
        };

        /// <summary>
        /// key and inv are 0 for an insert. For an update they name the transfer, whose lines are
        /// replaced by child.
        /// </summary>
        static object Transfer(int key, int inv, string vno, params object[] child) => new
        {
            Master = TransferM, Detail = TransferD, User = "t", System = "t", Type = "ST", key, inv, edate = "2026-12-05", vno, qty = 1,
            remarks = "move", Child = child
        };

        /// <summary>
        /// Moves qty of one item from warehouse id from to warehouse id to.
        /// </summary>
        static object Move(int item, decimal qty, int from, int to) =>
            new { sno = 1, item, partno = "p", brand = "", desc = "d", sub = "", qty, from_id = from, to_id = to, remarks = "m" };

        /// <summary>
        /// A warehouse with no row for the item counts as 0, and more than one row makes
        /// SingleOrDefault fail.
        /// </summary>
        static decimal Balance(int item, int warehouse) => (decimal)(DataSet("getVerifyStock", ("product", item), ("token", Token))["Table2"]
            .SingleOrDefault(r => (int)r["warehouse"] == warehouse)?["Balance"] ?? 0m);

        /// <summary>
        /// The where text selects the one item by idno, and Single requires exactly one row.
        /// </summary>
        static JToken Rect(int item) => Table("Rectification_Stocks_Get", ("where", "p.idno in (" + item + ")"), ("token", Token), ("partno", "")).Single();

        [Fact]
        public void Job19_customer_order_insert_read_update_delete()
        {
            // Order_Load for CO must answer 10 tables.
            Assert.Equal(10, DataSet("Order_Load", ("type", "CO")).Count);
            // Only that the call answers is checked, not its rows.
            Table("IList_Supervisor", ("zone", 1), ("supervisor", 0), ("saleman", 0), ("town", 0), ("customer", 0), ("transport", 0));

            // The insert answers text starting with "[", and the new entry is taken to be the
            // highest entry in Table8.
            Assert.StartsWith("[", Get("IInventory_Order_Insert", ("type", "CO"), ("json", Json(Order(0, "CO", 1000, OrderLine(11, 2, 12, 1), OrderLine(12, 3, 6, 2))))));
            int entry = DataSet("Order_Load", ("type", "CO"))["Table8"].Max(r => (int)r["entry"]);
            var lines = new JArray(Table("Order_Entry", ("entry", entry), ("type", "CO")).OrderBy(l => (int)l["pcode"]));   // (the query leaves the lines unordered)
            Assert.Equal(new[] { 11, 12 }, lines.Select(l => (int)l["pcode"]));
            Assert.Equal(new[] { 24m, 36m }, lines.Select(l => (decimal)l["trade"]));   // pcs_box * to_pcs * qty
            // bilty comes from the header's Bilty "B1" and shows on each line.
            Assert.Equal("B1", (string)lines[0]["bilty"]);
            // IInventory_GetEntry must answer for the entry; its rows are not checked.
            Table("IInventory_GetEntry", ("type", "CO"), ("json", Json(new { type = "CO Entry", Entry = entry })));

            // The update answers the entry number and replaces both lines with one line: pcode 13,
            // trade 2 * 1 * 5 = 10.
            Assert.Equal(entry.ToString(), Get("IInventory_Order_Update", ("type", "CO"), ("json", Json(Order(entry, "CO", 900, OrderLine(13, 5, 2, 1))))));
            lines = Table("Order_Entry", ("entry", entry), ("type", "CO"));
            Assert.Equal(13, (int)lines.Single()["pcode"]);
            Assert.Equal(10m, (decimal)lines.Single()["trade"]);

            // The delete answers the entry number and leaves no lines behind.
            Assert.Equal(entry.ToString(), Get("IInventory_Delete", ("type", "CO"), ("json", Json(new { entry, type = "CO", user = "t", system = "t" }))));
            Assert.Empty(Table("Order_Entry", ("entry", entry), ("type", "CO")));
        }

        [Fact]
        public void Customer_order_update_and_delete_of_a_wrong_status_or_unknown_entry_change_nothing()
        {
            Get("IInventory_Order_Insert", ("type", "CO"), ("json", Json(Order(0, "CO", 1000, OrderLine(21, 1, 1, 1)))));
            int entry = DataSet("Order_Load", ("type", "CO"))["Table8"].Max(r => (int)r["entry"]);

            // Sending status "DC" for a CO entry answers "0" and keeps the original pcode 21 line.
            // A delete of an entry 100000 past the newest also answers "0".
            Assert.Equal("0", Get("IInventory_Order_Update", ("type", "CO"), ("json", Json(Order(entry, "DC", 5, OrderLine(22, 1, 1, 1))))));
            Assert.Equal(21, (int)Table("Order_Entry", ("entry", entry), ("type", "CO")).Single()["pcode"]);
            Assert.Equal("0", Get("IInventory_Delete", ("type", "CO"), ("json", Json(new { entry = entry + 100000, type = "CO", user = "t", system = "t" }))));
            Assert.Single(Table("Order_Entry", ("entry", entry), ("type", "CO")));
        }

        [Fact]
        public void Job20_stock_transfer_between_warehouses()
        {
            // a opens with 10 at 5 and b with 4 at 7. Each new warehouse starts empty.
            int a = Fixtures.Item(10, 5), b = Fixtures.Item(4, 7);
            int w1 = Warehouse(Unique("W")), w2 = Warehouse(Unique("W"));

            // The insert answers the new invoice number, which is then used to find key_pk in
            // Table4.
            int inv = int.Parse(Get("Stock_Transfer_Insert", ("json", Json(Transfer(0, 0, "V1", Move(a, 3, w1, w2), Move(b, 2, w1, w2))))));
            Assert.True(inv > 0);
            int key = (int)Loads()["Table4"].Single(r => (int)r["invoice_no"] == inv)["key_pk"];
            // 3 of a and 2 of b leave w1 and enter w2, so w1 goes negative: -3 and -2.
            Assert.Equal((-3m, 3m, -2m, 2m), (Balance(a, w1), Balance(a, w2), Balance(b, w1), Balance(b, w2)));

            // The update replaces the lines with a single move of 6 of a from w2 to w1. b returns
            // to 0, and a reads 6 in w1 and -6 in w2, not the old 3 plus 6.
            Assert.Equal(key.ToString(), Get("Stock_Transfer_Update", ("json", Json(Transfer(key, inv, "V2", Move(a, 6, w2, w1))))));
            Assert.Equal((6m, -6m, 0m, 0m), (Balance(a, w1), Balance(a, w2), Balance(b, w1), Balance(b, w2)));
            // the update recomputes the item's stock: in hand and cost price of its receipts
            Assert.Equal(10m, (decimal)Rect(a)["InHand"]);
            // InHand 10 and Cost Price 5 are a's opening stock, because moving stock between
            // warehouses changes neither.
            Assert.Equal(5m, (decimal)Rect(a)["Cost Price"]);

            // An unknown key answers "0", and w1 keeps 6.
            Assert.Equal("0", Get("Stock_Transfer_Update", ("json", Json(Transfer(key + 100000, inv, "V3", Move(a, 1, w1, w2))))));
            Assert.Equal(6m, Balance(a, w1));
        }

        [Fact]
        public void Job21_stock_verification_insert_reverify_and_reset()
        {
            // The item opens with 4 in hand.
            int item = Fixtures.Item(4, 7);
            int w1 = Warehouse(Unique("W")), w2 = Warehouse(Unique("W"));
            // Verify builds a VS request. An empty key inserts a new count, and an existing key
            // counts again under that key.
            object Verify(string key, params object[] child) => Json(new { User = "t", System = "t", Type = "VS", edate = "2026-12-08", product = item, key, Child = child });
            object Row(int id, int adjust_qty, int op_qty, decimal rate) => new { id, stock_qty = 3, adjust_qty, op_qty, remarks = "v", rate, amount = op_qty * rate };

            // Two rows are sent: w1 adjusted by -1, and w2 with op_qty 5 at rate 7.
            string key = Get("VerifyStock_Insert", ("json", Verify("", Row(w1, -1, 0, 0), Row(w2, 0, 5, 7))));
            Assert.True(int.Parse(key) > 0);
            var v = DataSet("getVerifyStock", ("product", item), ("token", Token));
            Assert.Equal(2, v["Table"].Count());
            // The balances follow the rows: adjust_qty -1 gives -1 in w1, and op_qty 5 gives 5 in
            // w2.
            Assert.Equal((-1m, 5m), (Balance(item, w1), Balance(item, w2)));
            // Stock in hand is 4 + (-1) + 5 = 8.
            Assert.Equal(8m, (decimal)DataSet("Stock_In_Hand", ("json", Json(new { token = Token, action = "", product = item, invoice = key, idno = key, type = "VS" })))["Table"].Single()["Balance"]);
            // Rectification then shows the item as verified 1.
            Assert.Equal(1, (int)Rect(item)["verified"]);

            Assert.Equal(key, Get("VerifyStock_Insert", ("json", Verify(key, Row(w1, 2, 0, 0)))));   // a new count replaces the old one
            // Only the w1 row with 2 remains: w2's 5 is gone, and getVerifyStock lists one row.
            Assert.Equal((2m, 0m), (Balance(item, w1), Balance(item, w2)));
            Assert.Single(DataSet("getVerifyStock", ("product", item), ("token", Token))["Table"]);
            // VerifyStock_Update with no rows answers "1"; its effect is not checked.
            Assert.Equal("1", Get("VerifyStock_Update", ("json", Verify(key))));

            // Reset answers "1", removes every count row, sets both balances to 0 and clears
            // verified.
            Assert.Equal("1", Get("VerifyStock_Reset", ("json", Json(new { token = Token, product = item, User = "t", System = "t" }))));
            Assert.Empty(DataSet("getVerifyStock", ("product", item), ("token", Token))["Table"]);
            Assert.Equal((0m, 0m), (Balance(item, w1), Balance(item, w2)));
            Assert.Equal(0, (int)Rect(item)["verified"]);
        }

        [Fact]
        public void Stock_in_hand_and_reset_refuse_a_wrong_or_empty_token_and_reset_of_an_unknown_item_does_nothing()
        {
            // Wrong and empty tokens both answer "In-Valid". The reset refuses the empty token
            // before it looks at product -5, which with a valid token answers "0".
            Assert.Equal("In-Valid", Get("Stock_In_Hand", ("json", Json(new { token = "wrong", action = "", product = 1, invoice = "", idno = "", type = "VS" }))));
            Assert.Equal("In-Valid", Get("Stock_In_Hand", ("json", Json(new { token = "", action = "", product = 1, invoice = "", idno = "", type = "VS" }))));
            Assert.Equal("In-Valid", Get("VerifyStock_Reset", ("json", Json(new { token = "", product = -5, User = "t", System = "t" }))));
            Assert.Equal("In-Valid", Get("getVerifyStock", ("product", 1), ("token", "")));
            Assert.Equal("0", Get("VerifyStock_Reset", ("json", Json(new { token = Token, product = -5, User = "t", System = "t" }))));
        }

        [Fact]
        public void Job22_rectification_shows_cost_last_rates_and_pending_quotations()
        {
            // Rectification_Stocks_Load must answer 5 tables.
            Assert.Equal(5, DataSet("Rectification_Stocks_Load").Count);
            int item = Fixtures.Item(10, 5);
            // The PartNumber read here is used for the lookup below.
            string partno = (string)Rect(item)["PartNumber"];
            string ac = Fixtures.Account();
            // The same item gets a quotation of 2 at 9 and a sale of 3 at 12.
            Quotation(ac, "2026-03-05", Line(item, 2, 9, 0));
            Sale(ac, "2026-03-06", 0, Line(item, 3, 12, 0));

            var r = Table("Rectification_Stocks_Get", ("where", "1<0"), ("token", Token), ("partno", partno)).Single();   // found by its link number (Mono's WCF cuts a query value at a decoded "=")
            Assert.Equal(item, (int)r["Itemno"]);
            // InHand is 10 - 3 = 7: the sale reduces stock and the quotation does not. Last Sa
            // Rate is the sale's 12, and the open quotation counts as 1.
            Assert.Equal(7m, (decimal)r["InHand"]);
            Assert.Equal(12m, (decimal)r["Last Sa Rate"]);
            Assert.Equal(1, (int)r["total_quotation"]);
        }

        [Fact]
        public void Job23_sales_and_quotation_reports()
        {
            // The account's name is the report title searched for below, and its city is blank.
            string name = Unique("Rep "), ac = Fixtures.Account(name, city: "");   // iden CUST
            int a = Fixtures.Item(10, 5), b = Fixtures.Item(10, 5);
            // The first sale has a at 2 * 10 and b at 1 * 20 less 1, with gst 2. The second has a
            // at 3 * 10, with gst 2.
            Sale(ac, "2025-03-06", 2, Line(a, 2, 10, 0), Line(b, 1, 20, 1));
            Sale(ac, "2025-04-06", 2, Line(a, 3, 10, 0));
            // The first quotation repeats the first sale's lines. The second has item 0 at 5 * 3.
            Quotation(ac, "2025-03-05", Line(a, 2, 10, 0), Line(b, 1, 20, 1));
            Quotation(ac, "2025-04-05", Line(0, 5, 3, 0));

            Assert.Contains(DataSet("Report_Load", ("json", Json(new { iden = "CUST" })))["Table"], r => (string)r["title"] == name);
            // Report_Load_Quotation must answer 11 tables.
            Assert.Equal(11, DataSet("Report_Load_Quotation", ("json", Json(new { iden = "CUST" }))).Count);

            // f is one reused filter object. Sales and Quot set index before each call, so later
            // calls see every earlier change to its fields.
            var f = new JObject { ["from"] = "2025-01-01", ["to"] = "2025-12-31", ["acode"] = ac, ["city"] = "", ["item"] = "", ["partno"] = "", ["origin"] = "",
                ["brand"] = "", ["model"] = "", ["maker"] = "", ["reference"] = "", ["Master"] = "Sales_Master", ["Child"] = "Sales_Detail" };
            JArray Sales(int index) { f["index"] = index; return Table("Report_Sales", ("json", f.ToString())); }
            var inv = Sales(0);   // per invoice: lines, amount, discount, gst (header gst per line), net
            // Invoice 1 has amount 20 + 20 = 40, discount 1, gst 2 on each of its 2 lines = 4, and
            // net 40 - 1 + 4 = 43. Invoice 2 has 30, 0 and 2, so net 32.
            Assert.Equal(new[] { (2, 40m, 1m, 4m, 43m), (1, 30m, 0m, 2m, 32m) },
                inv.Select(r => ((int)r["Qty"], (decimal)r["Amount"], (decimal)r["DiscAmount"], (decimal)r["GstAmount"], (decimal)r["NetAmount"])));
            // Index 6 gives one row per item: a has 2 + 3 = 5 units for 20 + 30 = 50, and b has 1
            // unit for its net of 19 after discount.
            Assert.Equal(new[] { (a, 5m, 50m), (b, 1m, 19m) }, Sales(6).OrderBy(r => (int)r["idno"]).Select(r => ((int)r["idno"], (decimal)r["Qty"], (decimal)r["NetAmount"])));
            var month = Sales(2).Single(r => (int)r["idno"] == a);   // the invoices' net per month
            // Mar 39 is the first invoice's 40 less its discount of 1, and Apr 30 is the second
            // invoice's amount, so Total is 39 + 30 = 69.
            Assert.Equal((39m, 30m, 69m), ((decimal)month["Mar"], (decimal)month["Apr"], (decimal)month["Total"]));
            Assert.Equal(2m, (decimal)Sales(8).Single(r => (int)r["idno"] == b)["Mar"]);
            Assert.Equal(108m, (decimal)Sales(4).Single()["Total"]);

            // days reaches back past both sales, so a's selling quantity is 2 + 3 = 5. With index
            // 2, Hot_Stock 5 is a's opening 10 less the 5 sold.
            var hot = JObject.FromObject(new { index = 0, token = Token, idno = a.ToString(), item = "", origin = "", brand = "", model = "", maker = "",
                reference = "", days = (DateTime.Today - new DateTime(2025, 3, 1)).Days });
            Assert.Equal(5m, (decimal)Table("Report_HotSellingProducts", ("json", hot.ToString())).Single()["Selling_Qty"]);
            hot["index"] = 2;
            Assert.Equal(5m, (decimal)Table("Report_HotSellingProducts", ("json", hot.ToString())).Single(r => (int)r["Item_Id"] == a)["Hot_Stock"]);

            // The same filter switches to the quotation tables and adds the token and the
            // quotation-only filter fields as blanks.
            f["Master"] = "Quotation_Master"; f["Child"] = "Quotation_Detail"; f["token"] = Token;
            foreach (var k in new[] { "vn_number", "reg_number", "contact_number", "quot_no", "invoice_no" }) f[k] = "";
            JArray Quot(int index) { f["index"] = index; return Table("Report_Quotation", ("json", f.ToString())); }
            Assert.Equal(3, Quot(0).Count);
            // Quotation 1 has amount 40, gst 5 on each of 2 lines = 10, and net 40 - 1 + 10 = 49.
            // Quotation 2 has 5 * 3 = 15, gst 5 and net 20. Both are still Pending.
            Assert.Equal(new[] { (2, 40m, 10m, 49m, "Pending"), (1, 15m, 5m, 20m, "Pending") },
                Quot(1).Select(r => ((int)r["Qty"], (decimal)r["Amount"], (decimal)r["GstAmount"], (decimal)r["NetAmount"], (string)r["Status"])));
            Assert.Equal(3, Quot(2).Count);
            Assert.Equal(2m, (decimal)Quot(3).Single(r => (int?)r["idno"] == a)["Mar"]);
            Assert.Equal(15m, (decimal)Quot(4).Single()["Amount"]);
        }

        [Fact]
        public void Rectification_sets_a_quotations_sales_only_against_the_item_sold()
        {
            string ac = Fixtures.Account();
            int x = Fixtures.Item(10, 5), y = Fixtures.Item(10, 5);
            // The quotation's number goes through QuotationsTests.QuotationKey, and the result is
            // passed to QuotationsTests.Sale with y's line alone.
            int key = QuotationsTests.QuotationKey(int.Parse(Quotation(ac, "2026-03-05", Line(x, 2, 9, 0), Line(y, 3, 9, 0))));
            QuotationsTests.Sale(ac, key, (y, 3, 9));
            // x is still counted as one pending quotation, while y, sold against it, shows null.
            Assert.Equal(1, (int)Rect(x)["total_quotation"]);
            Assert.Equal(JTokenType.Null, Rect(y)["total_quotation"].Type);
        }

        [Fact]
        public void Dead_stock_report_lists_only_the_items_its_filters_name()
        {
            int a = Fixtures.Item(10, 5), b = Fixtures.Item(10, 5);
            QuotationsTests.Sale(Fixtures.Account(), 0, (a, 1, 9), (b, 1, 9));   // dated 2026-03-05; sets the items' in-hand quantity
            // index 1 with a 30-day window and idno a limits the report to a, although b was sold
            // too.
            var dead = JObject.FromObject(new { index = 1, token = Token, idno = a.ToString(), item = "", origin = "", brand = "", model = "", maker = "", reference = "", days = 30 });
            var row = Table("Report_HotSellingProducts", ("json", dead.ToString())).Single();
            // InHand 9 is a's opening 10 less the one sold.
            Assert.Equal((a, 9m), ((int)row["Item_Id"], (decimal)row["InHand_Qty"]));
        }

        [Fact]
        public void Quotation_report_filters_on_an_invoice_number_in_every_index()
        {
            // Besides the dates, tables and token, invoice_no is the only filter that is not
            // blank. Every index from 0 through 4 must answer no rows.
            var f = new JObject { ["from"] = "2025-01-01", ["to"] = "2025-12-31", ["acode"] = "", ["city"] = "", ["item"] = "", ["origin"] = "", ["brand"] = "",
                ["model"] = "", ["maker"] = "", ["reference"] = "", ["Master"] = "Quotation_Master", ["Child"] = "Quotation_Detail", ["token"] = Token,
                ["vn_number"] = "", ["reg_number"] = "", ["contact_number"] = "", ["quot_no"] = "", ["invoice_no"] = "999999" };
            for (int index = 0; index <= 4; index++)
            {
                f["index"] = index;
                Assert.Empty(Table("Report_Quotation", ("json", f.ToString())));
            }
        }
    }
}
