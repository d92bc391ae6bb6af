/*
 * Drives the quotation, order and arrival operations end to end through the service, checking what
 * each save, update, authorization and deletion does to the reports that read them back. Doc
 * builds the JSON a document form sends, with totals derived from its lines, and Sale reuses it to
 * post a sales invoice against a quotation. Report fills every report filter with defaults and
 * lets each call override a few. Saving returns an invoice number, while updates, authorizations
 * and deletions need the key_pk that QuotationKey or a report row supplies, so each test saves,
 * reads the key, and only then changes or deletes. Calls with an unknown key return "0", and
 * inserts, updates and authorizations sent without the token are refused.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static WorkShop_Services.Tests.Client;

namespace WorkShop_Services.Tests
{
    // Jobs 16-18: quotations, sales orders and re-orders, arrivals.
    public class QuotationsTests
    {
        /// <summary>
        /// Every document is dated on this day, which falls inside the 2026-03-01 to 2026-03-31
        /// range that Report filters on, so saved documents appear in the reports.
        /// </summary>
        const string Day = "2026-03-05";

        // A quotation or order as its form sends it (Quotation_Insert / Order_Insert and their updates): lines (item, qty, rate).
        static JObject Doc(string master, string detail, string acode, params (int item, decimal qty, decimal rate)[] lines)
        {
            // Each line's amount is qty × rate: lines (2, 50) and (3, 40) give 100 + 120 = 220.
            // That total fills gross, net_amt, gstnet, itnet and total, because all discounts,
            // freight and taxes are sent as zero.
            decimal total = lines.Sum(l => l.qty * l.rate);
            // Lines are numbered from 1 in the order given, and net_amt equals amount because no
            // discount is set.
            var child = lines.Select((l, i) => new { sno = i + 1, item = l.item, partno = "", brand = "", maker = "", model = "", desc = "line " + (i + 1), sub = "",
                qty = l.qty, rate = l.rate, amount = l.qty * l.rate, disc_rate = 0, disc_per = 0, disc_amt = 0, net_amt = l.qty * l.rate });
            // Type repeats the master table name, and both debit and acode carry the party;
            // callers then change token, UserId, key, inv, closed, Master or Detail on the
            // returned object.
            return JObject.FromObject(new { token = Token, Master = master, Detail = detail, Child = child, User = "test", System = "test", Type = master, edate = Day,
                warehouse = "", invtype = "Credit", vno = "B1", debit = acode, credit = "", days = "", duedate = "", remarks = "", gross = total.ToString(),
                disc_amt = "0", disc_per = "0", freight = "0", courier = "0", net_amt = total.ToString(), gst_per = "0", gst_val = "0", gstnet = total.ToString(),
                it_per = "0", it_val = "0", itnet = total.ToString(), total = total.ToString(), qty = lines.Sum(l => l.qty).ToString(), closed = "0", UserId = "1",
                vn_number = "VN1", reg_number = "REG1", name = "Walk-in", contact_no = "0300", email = "", acode });
        }

        // The filters of the report operations, all empty ("" or -1), with extra's values on top.
        static JArray Report(string op, string master, string child, object extra)
        {
            // Empty strings and closed "-1" are the defaults, and the date range covers the month
            // of Day.
            var f = JObject.FromObject(new { from = "2026-03-01", to = "2026-03-31", group = "0", Master = master, Child = child, token = Token, acode = "",
                city = "", item = "", origin = "", brand = "", model = "", maker = "", reference = "", partno = "", vn_number = "", reg_number = "",
                contact_number = "", quot_no = "", invoice_no = "", closed = "-1" });
            // Properties of extra replace defaults of the same name, such as acode or city, and
            // add new ones such as type, index, entry_no or invoice_no.
            f.Merge(JObject.FromObject(extra));
            return Table(op, ("json", f.ToString()));
        }

        /// <summary>
        /// The service answers with the invoice number on success and "0" when no document has that
        /// key and invoice; Master and Detail choose the pair of tables to delete from.
        /// </summary>
        static string Delete(string master, string detail, int key, int inv) => Get("Arrival_Orders_Quotation_Delete", ("jsondata", Json(new { token = Token,
            inv, User = "test", System = "test", key, Type = master, Master = master, Detail = detail })));

        /// <summary>
        /// The key is read from the first row of Table2 of the printout, which is looked up by
        /// invoice number alone.
        /// </summary>
        internal static int QuotationKey(int inv) => (int)DataSet("Quotation_Print1", ("json", Json(new { type = "Quotation_Master", invno = inv,
            master = "Quotation_Master", child = "Quotation_Detail" })))["Table2"][0]["key_pk"];

        /// <summary>
        /// Returns null once the quotation is no longer pending for that customer, which the tests
        /// use to detect full invoicing, closing or deletion.
        /// </summary>
        static JToken PendingQuotations(string acode, int key) => DataSet("PendingQuotation", ("acode", acode))["Table1"].SingleOrDefault(r => (int)r["key_pk"] == key);

        // A sales invoice made from a quotation (Purchase_Invoice_Insert on Sales_Master with quotation_no); returns its invoice_no.
        internal static int Sale(string cust, int quotation, params (int item, decimal qty, decimal rate)[] lines)
        {
            var doc = Doc("Sales_Master", "Sales_Detail", cust, lines);
            decimal total = lines.Sum(l => l.qty * l.rate);
            // Every sales line issues its full quantity (iss equals qty) and receives nothing.
            foreach (JObject l in doc["Child"]) { l["rec"] = 0; l["loose_rec"] = 0; l["iss"] = l["qty"]; l["loose_iss"] = 0; l["acode"] = cust; l["warehouse"] = ""; l["arrival_no"] = ""; l["arrival_key"] = ""; }
            // The single ledger row debits and credits the customer with the same total, for
            // example 2 × 50 + 1 × 40 = 140.
            doc["Ledger"] = JArray.FromObject(new[] { new { edate = Day, description = "SI", details = "", type = "SI", mrd = "", d_acode = cust, d_amt = total,
                c_acode = cust, c_amt = total, per = "", posted = 1 } });
            // quotation_no links the invoice to the quotation, and that link is what raises
            // Sales_Qty in the pending quotation reports.
            doc["token"] = Token; doc["Type"] = "SI"; doc["quotation_no"] = quotation.ToString(); doc["auth_by"] = "-1"; doc["collection"] = "0"; doc["balance"] = "0";
            return int.Parse(Get("Purchase_Invoice_Insert", ("json", doc.ToString())));
        }

        [Fact]
        public void A_quotation_prints_the_name_of_the_user_who_saved_it()
        {
            string name = Unique("user");
            // The id returned for the new user is sent as UserId, so the print can show that
            // user's name.
            int user = int.Parse(Get("IList_Json_Insert", ("json", Json(new { token = Token, name, pass = "p", role = 0, desig = "", depart = "", active = 1, access = 1 })), ("table", "UserReg")));
            var doc = Doc("Quotation_Master", "Quotation_Detail", Fixtures.Account(), (Fixtures.Item(), 1, 5));
            doc["UserId"] = user.ToString();
            int inv = int.Parse(Get("Quotation_Insert", ("json", doc.ToString())));
            // The print is requested twice, once with idno and once by invoice number only, and
            // both must show the same user name.
            foreach (var by in new object[] { new { type = "Quotation_Master", invno = inv, idno = QuotationKey(inv), master = "Quotation_Master", child = "Quotation_Detail" },
                new { type = "Quotation_Master", invno = inv, master = "Quotation_Master", child = "Quotation_Detail" } })
                Assert.Equal(name, (string)DataSet("Quotation_Print1", ("json", Json(by)))["Table2"].Single()["users"]);
        }

        [Fact]
        public void Job16_quotation_is_saved_printed_updated_authorized_listed_and_deleted()
        {
            string cust = Fixtures.Account(), brand = Fixtures.Brand();
            int i1 = Fixtures.Item(brand: brand), i2 = Fixtures.Item(brand: brand);
            // Two lines, 2 × 50 and 3 × 40, on items that share one brand.
            int inv = int.Parse(Get("Quotation_Insert", ("json", Doc("Quotation_Master", "Quotation_Detail", cust, (i1, 2, 50), (i2, 3, 40)).ToString())));
            int key = QuotationKey(inv);
            // Table4 holds exactly one row, the last quotation saved, which must be the one just
            // inserted.
            var last = Assert.Single(DataSet("LoadQuotation", ("json", Json(new { Master = "Quotation_Master" })))["Table4"]);
            Assert.Equal((key, inv), ((int)last["key_pk"], (int)last["invoice_no"]));
            var print = DataSet("Quotation_Print1", ("json", Json(new { type = "Quotation_Master", invno = inv, idno = key, master = "Quotation_Master", child = "Quotation_Detail" })));
            // l_user comes from the User field "test" that Doc sends, not from UserId.
            Assert.Equal("test", (string)print["Table1"][0]["l_user"]);
            Assert.Equal(new[] { (i1, 2m), (i2, 3m) }, print["Table2"].Select(r => ((int)r["acitno"], (decimal)r["qty"])));

            var upd = Doc("Quotation_Master", "Quotation_Detail", cust, (i1, 5, 50));
            upd["key"] = key; upd["inv"] = inv; upd["remarks"] = "revised";
            // An update answers with the key rather than the invoice number, and it replaces all
            // lines, so only i1 with 5 units remains.
            Assert.Equal(key.ToString(), Get("Quotation_Update", ("json", upd.ToString())));
            // Nothing has been invoiced yet, so Sales_Qty is 0 against a quoted 5.
            var line = Assert.Single(DataSet("PendingQuotationByKey", ("json", Json(new { idno = key })))["Table"]);
            Assert.Equal((i1, 5m, 0m), ((int)line["acitno"], (decimal)line["Quotation_Qty"], (decimal)line["Sales_Qty"]));
            var ledger = DataSet("GetQuotationLedger", ("json", Json(new { idno = i1 })));
            Assert.Equal(5m, (decimal)ledger["Table"].Single(r => (int)r["key_pk"] == key)["Quotation_Qty"]);
            Assert.Equal(i1, (int)ledger["Table1"][0]["idno"]);
            Assert.Equal(5m, (decimal)PendingQuotations(cust, key)["Quotation_Qty"]);

            JArray Auth(int index) => Report("Pending_Authorization", "Quotation_Master", "Quotation_Detail", new { index, entry_no = key.ToString() });
            // Before authorization the quotation appears under index 1 and not under 0, with Items
            // 1 for the single line left by the update; after authorization the two indexes swap.
            Assert.Empty(Auth(0));
            Assert.Equal(1, (int)Assert.Single(Auth(1))["Items"]);
            Assert.Equal("1", Get("AuthorizedQuotation", ("json", Json(new { token = Token, type = "auth", users = "1", Child = new[] { new { key_pk = key } },
                Table_Master = "Quotation_Master", Table_Child = "Quotation_Detail" }))));
            Assert.Single(Auth(0));
            Assert.Empty(Auth(1));

            // After deletion the quotation is gone from index 2 and from the pending list.
            Assert.Equal(inv.ToString(), Delete("Quotation_Master", "Quotation_Detail", key, inv));
            Assert.Empty(Auth(2));
            Assert.Null(PendingQuotations(cust, key));
        }

        [Fact]
        public void Job17_reorder_and_sales_order_are_saved_reported_updated_authorized_and_deleted()
        {
            string party = Fixtures.Account();
            int i1 = Fixtures.Item(), i2 = Fixtures.Item();
            // A Purchase_Order with two lines of 2 and 3 units at 10, giving amounts 20 and 30.
            int inv = int.Parse(Get("Order_Insert", ("json", Doc("Purchase_Order", "Purchase_Order_Detail", party, (i1, 2, 10), (i2, 3, 10)).ToString())));
            var load = DataSet("ReOrder_Load", ("json", Json(new { token = Token, Master = "Purchase_Order" })));
            // The first row of ReOrder_Load is the newest order, whose invoice_no must match the
            // one just returned.
            Assert.Equal(inv, (int)load["Table"][0]["invoice_no"]);
            int key = (int)load["Table"][0]["key_pk"];

            JArray ReOrder(string type) => Report("Report_ReOrder", "Purchase_Order", "Purchase_Order_Detail", new { type, acode = party });
            JArray Lines(string type) => Report("Report_ReOrder2", "Purchase_Order", "Purchase_Order_Detail", new { index = "0", type, acode = party });
            var row = Assert.Single(ReOrder("Pending"));
            // Qty is 2, the number of lines rather than the 5 units, and the unclosed order
            // reports as Pending.
            Assert.Equal((key, 2, "Pending"), ((int)row["Computrized No"], (int)row["Qty"], (string)row["Status"]));
            Assert.Equal(new[] { 20m, 30m }, Lines("").Select(r => (decimal)r["NetAmount"]).OrderBy(x => x));   // ordered by invoice only: its lines in no set order

            var upd = Doc("Purchase_Order", "Purchase_Order_Detail", party, (i2, 4, 10));
            // Sending closed "1" with the update moves the order from Pending to Closed, and its
            // single remaining line is 4 × 10 = 40.
            upd["key"] = key; upd["inv"] = inv; upd["closed"] = "1";
            Assert.Equal(key.ToString(), Get("Order_Update", ("json", upd.ToString())));
            Assert.Empty(ReOrder("Pending"));
            Assert.Equal("Closed", (string)Assert.Single(ReOrder("Closed"))["Status"]);
            var closed = Assert.Single(Lines("Closed"));
            Assert.Equal((4m, 40m), ((decimal)closed["Qty"], (decimal)closed["Amount"]));

            JArray Auth(int index) => Report("Pending_ReOrder_Authorization", "Purchase_Order", "Purchase_Order_Detail", new { index, entry_no = key.ToString() });
            // The closed order is listed under index 1 before authorization and under index 0
            // after it.
            Assert.Equal("Closed", (string)Assert.Single(Auth(1))["Status"]);
            Assert.Equal("1", Get("AuthorizedQuotation", ("json", Json(new { token = Token, type = "auth", users = "1", Child = new[] { new { key_pk = key } },
                Table_Master = "Purchase_Order", Table_Child = "Purchase_Order_Detail" }))));
            Assert.Single(Auth(0));
            Assert.Equal(inv.ToString(), Delete("Purchase_Order", "Purchase_Order_Detail", key, inv));
            // The deleted order leaves no rows even with the status filter empty.
            Assert.Empty(ReOrder(""));

            // A sales order on Order_Master is found the same way through ReOrder_Load and removed
            // with Order_Delete, which is sent no token here.
            int so = int.Parse(Get("Order_Insert", ("json", Doc("Order_Master", "Order_Detail", party, (i1, 1, 10)).ToString())));
            var last = DataSet("ReOrder_Load", ("json", Json(new { token = Token, Master = "Order_Master" })))["Table"][0];
            Assert.Equal(so, (int)last["invoice_no"]);
            Assert.Equal(so.ToString(), Get("Order_Delete", ("jsondata", Json(new { inv = so, User = "test", System = "test", key = (int)last["key_pk"],
                Type = "Order", Master = "Order_Master", Detail = "Order_Detail" }))));
            Assert.Empty(Report("Report_ReOrder2", "Order_Master", "Order_Detail", new { index = "0", type = "", acode = party }));
        }

        [Fact]
        public void Job18_arrival_is_saved_reported_updated_and_deleted()
        {
            string city = Unique("C");
            // A new city is registered so that the supplier created in it can be found by a city
            // filter.
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, id = "", code = city, name = city, head = "" })), ("table", "city")));
            string supplier = Fixtures.Account(city: city);
            int i1 = Fixtures.Item(), i2 = Fixtures.Item();
            var doc = Doc("Arrivals_Master", "Arrival_Detail", supplier, (i1, 2, 50), (i2, 3, 40));
            int inv = int.Parse(Get("Arrivals_Insert", ("json", doc.ToString())));

            JArray Arrivals(string type, string c = "") => Report("Report_Arrival", "Arrivals_Master", "Arrival_Detail", new { type, acode = supplier, city = c });
            var row = Assert.Single(Arrivals("Pending", city));
            // With two lines, Qty is 2 and Net_Amount is 2 × 50 + 3 × 40 = 220; the key comes back
            // under Computrized No and the invoice number under Invoice.no.
            Assert.Equal((inv, 2, 220m, "Pending"), ((int)row["Invoice.no"], (int)row["Qty"], (decimal)row["Net_Amount"], (string)row["Status"]));
            // Filtering by a city the supplier is not in returns nothing.
            Assert.Empty(Arrivals("", Unique("C")));
            int key = (int)row["Computrized No"];

            var upd = Doc("Arrivals_Master", "Arrival_Detail", supplier, (i2, 1, 40));
            upd["key"] = key; upd["inv"] = inv; upd["closed"] = "1";
            // The update replaces both lines with a single line of 1 × 40 and closes the arrival.
            Assert.Equal(key.ToString(), Get("Arrivals_Update", ("json", upd.ToString())));
            Assert.Empty(Arrivals("Pending"));
            row = Assert.Single(Arrivals("Closed"));
            Assert.Equal((1, 40m), ((int)row["Qty"], (decimal)row["Net_Amount"]));

            Assert.Equal(inv.ToString(), Delete("Arrivals_Master", "Arrival_Detail", key, inv));
            Assert.Empty(Arrivals(""));
        }

        [Fact]
        public void A_quotation_stays_pending_until_its_quantities_are_invoiced_or_it_is_closed()
        {
            string cust = Fixtures.Account(), brand = Fixtures.Brand();
            int i1 = Fixtures.Item(10, 5, brand), i2 = Fixtures.Item(10, 5, brand);
            int key = QuotationKey(int.Parse(Get("Quotation_Insert", ("json", Doc("Quotation_Master", "Quotation_Detail", cust, (i1, 2, 50), (i2, 3, 40)).ToString()))));
            int other = QuotationKey(int.Parse(Get("Quotation_Insert", ("json", Doc("Quotation_Master", "Quotation_Detail", cust, (i1, 1, 50)).ToString()))));

            // The sale invoices 2 of i1 and 1 of i2 against a quotation for 2 and 3, so the totals
            // become 5 quoted and 3 sold.
            int sale = Sale(cust, key, (i1, 2, 50), (i2, 1, 40));
            var pending = PendingQuotations(cust, key);
            Assert.Equal((5m, 3m), ((decimal)pending["Quotation_Qty"], (decimal)pending["Sales_Qty"]));
            var lines = DataSet("PendingQuotationByKey", ("json", Json(new { idno = key })))["Table"];
            // Per line, i1 is fully sold at 2 of 2 and i2 has 1 of 3; rows are sorted by item
            // before comparing.
            Assert.Equal(new[] { (i1, 2m, 2m), (i2, 3m, 1m) }, lines.Select(r => ((int)r["acitno"], (decimal)r["Quotation_Qty"], (decimal)r["Sales_Qty"])).OrderBy(r => r.Item1));
            var ledger = DataSet("GetQuotationLedger", ("json", Json(new { idno = i2 })))["Table"].Single(r => (int)r["key_pk"] == key);
            Assert.Equal((3m, 1m), ((decimal)ledger["Quotation_Qty"], (decimal)ledger["Sales_Qty"]));
            // Index 2 with invoice_no finds the quotation that the sale was made from.
            var bySale = Report("Pending_Authorization", "Quotation_Master", "Quotation_Detail", new { index = 2, invoice_no = sale.ToString() });
            Assert.Equal(key, (int)Assert.Single(bySale)["Computrized.no"]);

            Assert.NotNull(PendingQuotations(cust, other));
            // Invoicing the whole of the other quotation, 1 of 1, removes it from the pending
            // list.
            Sale(cust, other, (i1, 1, 50));
            Assert.Null(PendingQuotations(cust, other));

            // type "closed" closes the partly invoiced quotation, which drops it from the pending
            // list even though 2 units of i2 remain unsold.
            Assert.Equal("1", Get("AuthorizedQuotation", ("json", Json(new { token = Token, type = "closed", users = "1", Child = new[] { new { key_pk = key } },
                Table_Master = "Quotation_Master", Table_Child = "Quotation_Detail" }))));
            Assert.Null(PendingQuotations(cust, key));
            // The closed value on the item ledger chooses between open quotations (0) and closed
            // ones (1).
            bool Listed(int closed) => DataSet("GetQuotationLedger", ("json", Json(new { idno = i1, closed })))["Table"].Any(r => (int)r["key_pk"] == key);
            Assert.False(Listed(0));
            Assert.True(Listed(1));
        }

        [Fact]
        public void Unknown_documents_are_neither_updated_nor_deleted()
        {
            string party = Fixtures.Account();
            int item = Fixtures.Item();
            var upd = Doc("Quotation_Master", "Quotation_Detail", party, (item, 1, 1));
            // Key and invoice -1 match no document, so each update and delete below returns "0";
            // the same body is resent with only Master and Detail swapped.
            upd["key"] = -1; upd["inv"] = -1;
            Assert.Equal("0", Get("Quotation_Update", ("json", upd.ToString())));
            upd["Master"] = "Purchase_Order"; upd["Detail"] = "Purchase_Order_Detail";
            Assert.Equal("0", Get("Order_Update", ("json", upd.ToString())));
            upd["Master"] = "Arrivals_Master"; upd["Detail"] = "Arrival_Detail";
            Assert.Equal("0", Get("Arrivals_Update", ("json", upd.ToString())));
            Assert.Equal("0", Delete("Quotation_Master", "Quotation_Detail", -1, -1));
            Assert.Equal("0", Get("Order_Delete", ("jsondata", Json(new { inv = -1, User = "test", System = "test", key = -1, Type = "Order",
                Master = "Order_Master", Detail = "Order_Detail" }))));
        }

        [Fact]
        public void Arrivals_and_authorizations_are_refused_without_the_token()
        {
            string party = Fixtures.Account();
            int item = Fixtures.Item();
            JArray Arrivals() => Report("Report_Arrival", "Arrivals_Master", "Arrival_Detail", new { type = "", acode = party, city = "" });
            var doc = Doc("Arrivals_Master", "Arrival_Detail", party, (item, 2, 50));
            // Without the token the insert is refused with "In-Valid", and the report shows
            // nothing saved.
            doc.Remove("token");
            Assert.Equal("In-Valid", Get("Arrivals_Insert", ("json", doc.ToString())));
            Assert.Empty(Arrivals());

            doc["token"] = Token;
            int inv = int.Parse(Get("Arrivals_Insert", ("json", doc.ToString())));
            var upd = Doc("Arrivals_Master", "Arrival_Detail", party, (item, 5, 50));
            // The update carries the right key and invoice but no token, so it is refused and the
            // amount stays at 2 × 50 = 100.
            upd["key"] = (int)Assert.Single(Arrivals())["Computrized No"]; upd["inv"] = inv; upd.Remove("token");
            Assert.Equal("In-Valid", Get("Arrivals_Update", ("json", upd.ToString())));
            Assert.Equal(100m, (decimal)Assert.Single(Arrivals())["Net_Amount"]);

            int key = QuotationKey(int.Parse(Get("Quotation_Insert", ("json", Doc("Quotation_Master", "Quotation_Detail", party, (item, 1, 5)).ToString()))));
            // AuthorizedQuotation sent without the token answers "404", and the quotation stays
            // pending.
            Assert.Equal("404", Get("AuthorizedQuotation", ("json", Json(new { type = "closed", users = "1", Child = new[] { new { key_pk = key } },
                Table_Master = "Quotation_Master", Table_Child = "Quotation_Detail" }))));
            Assert.NotNull(PendingQuotations(party, key));
        }
    }
}
