/*
 * Integration tests for the invoice service endpoints. They build invoice, arrival and receipt
 * bodies as JSON, send them through the shared Client helpers, then read listings, prints, account
 * balances and stock to check every side effect. Doc builds the body for insert and update.
 * Invoices, Balance, Stock and Delete wrap the reads and the delete call. Each test makes fresh
 * accounts and items through Fixtures, so every balance it asserts starts at zero and every stock
 * figure starts at the item's opening quantity.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static WorkShop_Services.Tests.Client;

namespace WorkShop_Services.Tests
{
    // Jobs 13-15: sales and purchase invoices of each kind, purchase invoices from arrivals, invoice receipts.
    public class InvoicesTests
    {
        // A document as the invoice forms send it: its lines (item, qty, rate) and one ledger row debit -> credit for the total.
        // Sales returns and purchases receive the quantities into stock, sales and purchase returns issue them.
        static JObject Doc(string master, string detail, string type, string debit, string credit, params (int item, decimal qty, decimal rate)[] lines)
        {
            // The document total is the sum of qty times rate, so lines (2, 5) and (4, 5) give 10
            // + 20 = 30.
            decimal total = lines.Sum(l => l.qty * l.rate);
            // Only SR and PI documents receive stock; SI, PR and any other type issue it.
            bool receive = type == "SR" || type == "PI";
            // Lines are numbered from 1. With discounts at zero, net_amt equals amount. Each
            // line's quantity goes into rec when receiving and into iss otherwise, leaving the
            // other column at zero. Every line carries the debit account as its acode.
            var child = lines.Select((l, i) => new { sno = i + 1, item = l.item, partno = "", brand = "", desc = "line " + (i + 1), sub = "", qty = l.qty, rate = l.rate,
                amount = l.qty * l.rate, disc_rate = 0, disc_per = 0, disc_amt = 0, net_amt = l.qty * l.rate, rec = receive ? l.qty : 0, loose_rec = 0,
                iss = receive ? 0 : l.qty, loose_iss = 0, acode = debit, warehouse = "", arrival_no = "", arrival_key = "" });
            // One ledger row posts the whole total from the debit account to the credit account.
            // That keeps the debit side's balance equal to the document total.
            var ledger = new[] { new { edate = "2026-01-05", description = type + " test", details = "", type, mrd = "", d_acode = debit, d_amt = total,
                c_acode = credit, c_amt = total, per = "", posted = 1 } };
            // Gross, net, GST, IT and balance all repeat the same total as text, so the header
            // agrees with the ledger row. There is no key or inv here, so callers that update must
            // add both before sending.
            return JObject.FromObject(new { token = Token, Child = child, Ledger = ledger, User = "test", System = "test", Type = type, edate = "2026-01-05",
                UserId = "1", Master = master, Detail = detail, remarks = "", debit, credit, total = total.ToString(), invtype = "Credit", vno = "B1", days = "",
                duedate = "", gross = total.ToString(), disc_amt = "0", disc_per = "0", freight = "0", courier = "0", net_amt = total.ToString(), gst_per = "0",
                gst_val = "0", gstnet = total.ToString(), it_per = "0", it_val = "0", itnet = total.ToString(), qty = lines.Sum(l => l.qty).ToString(),
                closed = "0", collection = "0", balance = total.ToString(), warehouse = "", quotation_no = "", auth_by = "-1" });
        }

        /// <summary>
        /// Lists invoices of one kind for a single account, leaving every other filter blank.
        /// </summary>
        static JArray Invoices(string kind, string account) => Table("GetInvoice", ("type", kind), ("json", Json(new { token = Token, type = "", from = "", to = "",
            invoice = "", bookno = "", netamount = "", warehouse = "", city = "", account, mode = "", record = "" })));

        /// <summary>
        /// The balance is read from the first row. In these tests the debit side comes out positive
        /// and the credit side negative.
        /// </summary>
        static decimal Balance(string code) => (decimal)Table("GetBalance", ("token", Token), ("code", code))[0]["balance"];

        /// <summary>
        /// Stock in hand for one item, read from the Balance column of the first row of the Table
        /// result.
        /// </summary>
        static decimal Stock(int item) => (decimal)DataSet("Stock_In_Hand", ("json", Json(new { token = Token, action = "", product = item, invoice = "", idno = "", type = "" })))["Table"][0]["Balance"];

        /// <summary>
        /// On success the tests expect the invoice number back as text. An unknown key gives "0"
        /// and a wrong token gives "404".
        /// </summary>
        static string Delete(string kind, string master, string detail, int key, int inv) => Get("Invoice_Delete", ("jsondata", Json(new { token = Token, inv,
            User = "test", System = "test", UserId = "1", key, Type = kind, Master = master, Detail = detail })));

        [Fact]
        public void Job13_sales_invoice_is_saved_listed_printed_updated_and_deleted_with_its_stock_and_ledger()
        {
            // Fresh accounts, so the balances asserted below come only from this test's documents.
            string cust = Fixtures.Account(), sales = Fixtures.Account();
            int i1 = Fixtures.Item(10, 4), i2 = Fixtures.Item(10, 4);
            // Invoice_Insert returns the new key_pk as text. The two lines total 30 over 6 units.
            int key = int.Parse(Get("Invoice_Insert", ("json", Doc("Sales_Master", "Sales_Detail", "SI", cust, sales, (i1, 2, 5), (i2, 4, 5)).ToString())));
            var row = Assert.Single(Invoices("Sales", cust));
            Assert.Equal(key, (int)row["key_pk"]);
            Assert.Equal(30m, (decimal)row["Total-Amt-Net"]);
            Assert.Equal(6m, (decimal)row["TotalItem"]);
            // The invoice number is separate from key_pk. Update, print and delete below need
            // both.
            int inv = (int)row["Cmp-InvNo"];
            // LoadInvoices lists the new key in its Table4, and InvoiceReload pairs that key with
            // the same invoice number.
            Assert.Contains(DataSet("LoadInvoices", ("json", Json(new { Master = "Sales_Master" })))["Table4"], r => (int)r["key_pk"] == key);
            Assert.Contains(DataSet("InvoiceReload", ("type", "SI"))["Table"], r => (int)r["key_pk"] == key && (int)r["invoice_no"] == inv);
            // The customer is debited 30 and the sales account credited, so the sales balance
            // reads -30.
            Assert.Equal(30m, Balance(cust));
            Assert.Equal(-30m, Balance(sales));
            // Both items start at 10 units: 10 - 2 = 8 and 10 - 4 = 6.
            Assert.Equal(8m, Stock(i1));
            Assert.Equal(6m, Stock(i2));
            // Single print uses both the invoice number and the key. Table2 holds the lines in
            // their entry order.
            var print = DataSet("Invoice_Print1", ("json", Json(new { type = "SI", invno = inv, idno = key, master = "Sales_Master", child = "Sales_Detail" })));
            Assert.Equal(new[] { 2m, 4m }, print["Table2"].Select(r => (decimal)r["qty"]));

            // The update replaces every line rather than adding to them. Only i1 with 5 units
            // remains, so the new total is 25.
            var upd = Doc("Sales_Master", "Sales_Detail", "SI", cust, sales, (i1, 5, 5));
            // key and inv pick out the invoice that the update replaces.
            upd["key"] = key; upd["inv"] = inv;
            // A successful update returns the key.
            Assert.Equal(key.ToString(), Get("Invoice_Update", ("json", upd.ToString())));
            Assert.Equal(25m, Balance(cust));
            // Stock is recomputed from the new lines. i1 goes to 10 - 5 = 5, not 8 - 3, and the 4
            // units of the dropped i2 line return, giving 10.
            Assert.Equal(5m, Stock(i1));
            Assert.Equal(10m, Stock(i2));
            // Batch print takes a list of invoice numbers under table_key, not keys.
            var batch = DataSet("Invoice_Print_Batch", ("json", Json(new { type = "SI", table_key = new[] { new { key = inv } }, master = "Sales_Master", child = "Sales_Detail" })));
            var line = Assert.Single(batch["Table2"]);
            Assert.Equal(5m, (decimal)line["qty"]);
            // acitno in the printed line is the item id.
            Assert.Equal(i1, (int)line["acitno"]);

            // Deleting reverses both the ledger and the stock. The customer goes back to 0 and i1
            // to its opening 10.
            Assert.Equal(inv.ToString(), Delete("SI", "Sales_Master", "Sales_Detail", key, inv));
            Assert.Empty(Invoices("Sales", cust));
            Assert.Equal(0m, Balance(cust));
            Assert.Equal(10m, Stock(i1));
        }

        [Fact]
        public void Each_document_kind_moves_stock_its_way_and_is_listed_under_its_kind()
        {
            // sign is +1 for kinds that receive stock and -1 for the one that issues it, matching
            // the receive flag in Doc.
            foreach (var (kind, master, detail, type, sign) in new[] {
                ("SalesReturn", "Sales_Return_Master", "Sales_Return_Detail", "SR", 1),
                ("Purchase", "Purchase_Master", "Purchase_Detail", "PI", 1),
                ("PurchaseReturn", "Purchase_Return_Master", "Purchase_Return_Detail", "PR", -1) })
            {
                // The party is always the debit side, whichever way the stock moves.
                string party = Fixtures.Account(), other = Fixtures.Account();
                int item = Fixtures.Item(10, 4);
                // One line of 3 units at 7 gives a total of 21.
                int key = int.Parse(Get("Invoice_Insert", ("json", Doc(master, detail, type, party, other, (item, 3, 7)).ToString())));
                var row = Assert.Single(Invoices(kind, party));
                Assert.Equal(key, (int)row["key_pk"]);
                Assert.Equal(21m, (decimal)row["Total-Amt-Net"]);
                // Sales returns and purchases end at 13 units; purchase returns end at 7.
                Assert.Equal(10m + sign * 3, Stock(item));
                // The party balance is +21 for all three kinds, because Doc always debits it.
                Assert.Equal(21m, Balance(party));
                // Delete is called with the invoice number taken from the listing, and returns
                // that same number.
                Assert.Equal(row["Cmp-InvNo"].ToString(), Delete(type, master, detail, key, (int)row["Cmp-InvNo"]));
                Assert.Equal(10m, Stock(item));
                Assert.Equal(0m, Balance(party));
            }
        }

        [Fact]
        public void Sales_invoice_above_the_credit_limit_is_refused_with_402()
        {
            // The customer's credit limit is 100.
            string cust = Fixtures.Account(limit: 100), sales = Fixtures.Account();
            int item = Fixtures.Item(50, 1);
            // The first sale of 10 at 5 brings the customer to 50.
            Assert.True(int.Parse(Get("Invoice_Insert", ("json", Doc("Sales_Master", "Sales_Detail", "SI", cust, sales, (item, 10, 5)).ToString()))) > 0);
            // A receipt of 10 credits the customer, leaving 40.
            Assert.True(int.Parse(Receipt(sales, cust, 10)) > 0);
            Assert.Equal(40m, Balance(cust));
            // 40 + 7 × 10 = 110 is over the limit, so the insert returns "402" and saves nothing.
            Assert.Equal("402", Get("Invoice_Insert", ("json", Doc("Sales_Master", "Sales_Detail", "SI", cust, sales, (item, 7, 10)).ToString())));
            // 40 + 60 = 100 is accepted, so a balance exactly at the limit is allowed.
            int key = int.Parse(Get("Invoice_Insert", ("json", Doc("Sales_Master", "Sales_Detail", "SI", cust, sales, (item, 6, 10)).ToString())));
            Assert.Equal(100m, Balance(cust));
            // Raising this invoice to 200 would bring the balance to 40 + 200 = 240.
            var upd = Doc("Sales_Master", "Sales_Detail", "SI", cust, sales, (item, 20, 10));
            upd["key"] = key; upd["inv"] = (int)Invoices("Sales", cust).Single(r => (int)r["key_pk"] == key)["Cmp-InvNo"];
            // The refusal leaves the stored invoice as it was, which the unchanged balance of 100
            // shows.
            Assert.Equal("402", Get("Invoice_Update", ("json", upd.ToString())));
            Assert.Equal(100m, Balance(cust));
        }

        [Fact]
        public void A_new_customers_first_invoice_is_held_to_the_credit_limit()
        {
            string cust = Fixtures.Account(limit: 100), sales = Fixtures.Account();
            int item = Fixtures.Item(50, 1);
            // 500 against a limit of 100 on an account with no history is refused. No invoice and
            // no ledger posting remain.
            Assert.Equal("402", Get("Invoice_Insert", ("json", Doc("Sales_Master", "Sales_Detail", "SI", cust, sales, (item, 50, 10)).ToString())));
            Assert.Empty(Invoices("Sales", cust));
            Assert.Equal(0m, Balance(cust));
        }

        [Fact]
        public void An_invoice_within_the_limit_can_be_saved_again_or_lowered()
        {
            string cust = Fixtures.Account(limit: 100), sales = Fixtures.Account();
            int item = Fixtures.Item(50, 1);
            // A receipt of 10 first leaves the customer at -10.
            Assert.True(int.Parse(Receipt(sales, cust, 10)) > 0);
            var doc = Doc("Sales_Master", "Sales_Detail", "SI", cust, sales, (item, 6, 10));
            // Saving 60 brings the balance to 50.
            int key = int.Parse(Get("Invoice_Insert", ("json", doc.ToString())));
            doc["key"] = key; doc["inv"] = (int)Invoices("Sales", cust).Single()["Cmp-InvNo"];
            // Saving the same 60 again succeeds. If the old amount were counted on top, the check
            // would see -10 + 60 + 60 = 110 and refuse it.
            Assert.Equal(key.ToString(), Get("Invoice_Update", ("json", doc.ToString())));
            var lower = Doc("Sales_Master", "Sales_Detail", "SI", cust, sales, (item, 5, 10));
            lower["key"] = doc["key"]; lower["inv"] = doc["inv"];
            // Lowering to 50 leaves -10 + 50 = 40.
            Assert.Equal(key.ToString(), Get("Invoice_Update", ("json", lower.ToString())));
            Assert.Equal(40m, Balance(cust));
        }

        [Fact]
        public void Find_Invoice_lists_a_customers_invoices_narrowed_by_its_filters()
        {
            string cust = Fixtures.Account(), sales = Fixtures.Account();
            int item = Fixtures.Item(10, 1);
            // The same item appears on two lines, (2, 5) and (1, 5), so TotalItem is 3 and the net
            // is 15.
            int key = int.Parse(Get("Invoice_Insert", ("json", Doc("Sales_Master", "Sales_Detail", "SI", cust, sales, (item, 2, 5), (item, 1, 5)).ToString())));
            // Find runs the Find Invoice list through IList_Data_Json for this customer, with only
            // the net amount filter varying.
            JArray Find(string netamount) => Table("IList_Data_Json", ("table", "Find Invoice"), ("json", Json(new { token = Token, type = "Sales_Master", record = "top 10", account = cust,
                from = "", to = "", invoice = "", bookno = "", netamount, warehouse = "", city = "", mode = "" })));
            var row = Assert.Single(Find(""));
            Assert.Equal(key, (int)row["key_pk"]);
            Assert.Equal(3m, (decimal)row["TotalItem"]);
            Assert.Equal(15m, (decimal)row["Total-Amt-Net"]);
            // A net amount filter of 16 leaves out the invoice whose net is 15.
            Assert.Empty(Find("16"));
        }

        [Fact]
        public void The_invoice_list_finds_a_book_number_with_an_apostrophe_and_needs_the_token()
        {
            string cust = Fixtures.Account(), sales = Fixtures.Account();
            int item = Fixtures.Item(10, 1);
            var doc = Doc("Sales_Master", "Sales_Detail", "SI", cust, sales, (item, 1, 5));
            // vno is the book number. An apostrophe in it must still match when used as a filter.
            doc["vno"] = "O'Brien-1";
            int key = int.Parse(Get("Invoice_Insert", ("json", doc.ToString())));
            int inv = (int)Assert.Single(Invoices("Sales", cust))["Cmp-InvNo"];
            // Every filter is set at once. The from date falls before the document date, mode
            // matches Doc's invtype of Credit, and record limits the rows to the top 5.
            var filter = new JObject { ["token"] = Token, ["type"] = "", ["from"] = "2026-01-01", ["to"] = "", ["invoice"] = inv.ToString(), ["bookno"] = "O'Brien-1",
                ["netamount"] = "", ["warehouse"] = "", ["city"] = "", ["account"] = cust, ["mode"] = "Credit", ["record"] = "top 5" };
            Assert.Equal(key, (int)Assert.Single(Table("GetInvoice", ("type", "Sales"), ("json", filter.ToString())))["key_pk"]);
            filter.Remove("token");
            // Without a token the call returns the text "In-Valid" instead of a table, so Get is
            // used in place of Table.
            Assert.Equal("In-Valid", Get("GetInvoice", ("type", "Sales"), ("json", filter.ToString())));
        }

        [Fact]
        public void Wrong_token_and_unknown_documents_change_nothing()
        {
            string cust = Fixtures.Account(), sales = Fixtures.Account();
            int item = Fixtures.Item(10, 1);
            var doc = Doc("Sales_Master", "Sales_Detail", "SI", cust, sales, (item, 1, 5));
            // A wrong token on insert and update returns "In-Valid".
            doc["token"] = "wrong";
            Assert.Equal("In-Valid", Get("Invoice_Insert", ("json", doc.ToString())));
            // Key and invoice number are added so that the update has a target.
            doc["key"] = 1; doc["inv"] = 1;
            Assert.Equal("In-Valid", Get("Invoice_Update", ("json", doc.ToString())));
            // Delete reports a wrong token as "404", not "In-Valid".
            Assert.Equal("404", Get("Invoice_Delete", ("jsondata", Json(new { token = "wrong", inv = 1, User = "t", System = "t", UserId = "1", key = 1, Type = "SI", Master = "Sales_Master", Detail = "Sales_Detail" }))));
            // An empty token is refused by the purchase invoice lookup too.
            Assert.Equal("In-Valid", Get("Get_Purchase_Invoice", ("json", Json(new { token = "", invoice_no = "1", id = "1", Master = "Purchase_Master", Child = "Purchase_Detail", action = "Get Purchase Invoice" }))));
            // With a valid token, a key that does not exist makes update and delete return "0".
            doc["token"] = Token; doc["key"] = -5; doc["inv"] = -5;
            Assert.Equal("0", Get("Invoice_Update", ("json", doc.ToString())));
            Assert.Equal("0", Delete("SI", "Sales_Master", "Sales_Detail", -5, -5));
            // With the token removed, purchase insert and update are refused.
            doc.Remove("token");
            Assert.Equal("In-Valid", Get("Purchase_Invoice_Insert", ("json", doc.ToString())));
            Assert.Equal("In-Valid", Get("Purchase_Invoice_Update", ("json", doc.ToString())));
            Assert.Equal("In-Valid", Get("IList_Data_Json", ("table", "Find Invoice"), ("json", Json(new { type = "Sales_Master", record = "top 10", account = cust,
                from = "", to = "", invoice = "", bookno = "", netamount = "", warehouse = "", city = "", mode = "" }))));
            // Receipt update and delete of an unknown entry -5 return "0". These bodies carry no
            // token field at all.
            Assert.Equal("0", Get("Invoice_OnSales_Update", ("json", Json(new { Ledger = ReceiptLedger(sales, cust, 5), User = "t", System = "t", UserId = "1",
                edate = "2026-01-07", entryno = -5, voucherno = -5, debit = sales, description = "x", amount = "5" }))));
            Assert.Equal("0", Get("Invoice_OnSales_Delete", ("jsondata", Json(new { User = "t", System = "t", key_pk = -5, voucherno = -5, Type = "IOS" }))));
            // None of the refused or unmatched calls moved a balance or any stock.
            Assert.Equal(0m, Balance(cust));
            Assert.Equal(10m, Stock(item));
        }

        // ---------- job 14: purchase invoices from arrivals ----------

        static JArray Pending(string supplier) => new JArray(Table("PendingArrival").Where(r => ((string)r["acode"]).Trim() == supplier));

        /// <summary>
        /// The action text selects the lookup. id and invoice_no are sent as text, with 0 meaning
        /// not given.
        /// </summary>
        static JArray Purchase(string action, int id, int invoiceNo = 0) => Table("Get_Purchase_Invoice", ("json", Json(new { token = Token,
            invoice_no = invoiceNo.ToString(), id = id.ToString(), Master = "Purchase_Master", Child = "Purchase_Detail", action })));

        /// <summary>
        /// A purchase invoice with the purchases account debited and the supplier credited, each
        /// line tagged with the arrival it comes from.
        /// </summary>
        static JObject FromArrival(string supplier, string purchases, int arrival, params (int item, decimal qty, decimal rate)[] lines)
        {
            var doc = Doc("Purchase_Master", "Purchase_Detail", "PI", purchases, supplier, lines);
            // arrival_no and arrival_key both get the same arrival key.
            foreach (var l in doc["Child"]) { l["arrival_no"] = arrival; l["arrival_key"] = arrival; }
            return doc;
        }

        [Fact]
        public void Job14_purchase_invoice_from_an_arrival_clears_the_pending_quantities()
        {
            string supplier = Fixtures.Account(), purchases = Fixtures.Account();
            int i1 = Fixtures.Item(), i2 = Fixtures.Item();
            // The arrival is for 6 units of i1 and 3 of i2 from the supplier.
            var arrival = new { token = Token, Child = new[] { new { sno = 1, item = i1, partno = "", brand = "", maker = "", model = "", desc = "a1", qty = 6, rate = 5, amount = 30 },
                new { sno = 2, item = i2, partno = "", brand = "", maker = "", model = "", desc = "a2", qty = 3, rate = 5, amount = 15 } },
                User = "test", System = "test", Type = "AR", edate = "2026-01-06", Master = "Arrivals_Master", Detail = "Arrival_Detail", acode = supplier,
                remarks = "", qty = "9", closed = "0", UserId = "1", gross = "45", disc_amt = "0", disc_per = "0", freight = "0", courier = "0", net_amt = "45",
                gst_per = "0", gst_val = "0", gstnet = "45", it_per = "0", it_val = "0", itnet = "45", total = "45" };
            Assert.True(int.Parse(Get("Arrivals_Insert", ("json", Json(arrival)))) > 0);
            var pending = Pending(supplier);
            // Rows are sorted by acitno so the check does not depend on the order the service
            // returns them in.
            Assert.Equal(new[] { 6m, 3m }, pending.OrderBy(r => (int)r["acitno"]).Select(r => (decimal)r["Arrival_Qty"]));
            // Both pending rows belong to the one arrival, so the first row's key_pk is the
            // arrival key.
            int arrivalKey = (int)pending[0]["key_pk"];

            // Purchase_Invoice_Insert returns the invoice number, not the key, which is why it is
            // passed as invoice_no.
            int invNo = int.Parse(Get("Purchase_Invoice_Insert", ("json", FromArrival(supplier, purchases, arrivalKey, (i1, 6, 5), (i2, 1, 5)).ToString())));
            var lines = Purchase("Get Purchase Invoice", 0, invNo);
            Assert.Equal(new[] { 6m, 1m }, lines.Select(r => (decimal)r["qty"]));
            var byNumber = new { token = Token, invoice_no = invNo.ToString(), id = "", Master = "Purchase_Master", Child = "Purchase_Detail", action = "Get Purchase Invoice" };
            // Looking up by number with an empty id gives the same lines.
            Assert.Equal(new[] { 6m, 1m }, Table("Get_Purchase_Invoice", ("json", Json(byNumber))).Select(r => (decimal)r["qty"]));
            Assert.All(lines, r => Assert.Equal(arrivalKey, (int)r["arrival_no"]));
            // The key comes from the stored lines, because insert gave back only the number.
            int key = (int)lines[0]["key_pk"];
            // i1 is fully invoiced, 6 of 6, and drops off the pending list. i2 has 1 of 3 invoiced
            // and stays, showing a Purchase_Qty of 1.
            var left = Assert.Single(Pending(supplier));
            Assert.Equal(i2, (int)left["acitno"]);
            Assert.Equal(1m, (decimal)left["Purchase_Qty"]);
            // Items made with Fixtures.Item() start with no stock here, so receiving 6 gives 6.
            Assert.Equal(6m, Stock(i1));
            // The supplier is credited 30 + 5 = 35.
            Assert.Equal(-35m, Balance(supplier));

            // Raising i2 to 3 units makes the total 45 and covers the whole arrival.
            var upd = FromArrival(supplier, purchases, arrivalKey, (i1, 6, 5), (i2, 3, 5));
            upd["key"] = key; upd["inv"] = invNo;
            Assert.Equal(key.ToString(), Get("Purchase_Invoice_Update", ("json", upd.ToString())));
            Assert.Empty(Pending(supplier));
            Assert.Equal(3m, Stock(i2));
            Assert.Equal(-45m, Balance(supplier));
            // Lookup by key, with invoice_no left at 0, returns the updated lines.
            Assert.Equal(new[] { 6m, 3m }, Purchase("Get Purchase Invoice", key).Select(r => (decimal)r["qty"]));
        }

        [Fact]
        public void Purchase_invoices_navigate_first_previous_next_last()
        {
            string supplier = Fixtures.Account(), purchases = Fixtures.Account();
            int item = Fixtures.Item();
            // Finds an invoice's key from its number.
            int KeyOf(int no) => (int)Purchase("Get Purchase Invoice", 0, no)[0]["key_pk"];
            int a = KeyOf(int.Parse(Get("Purchase_Invoice_Insert", ("json", Doc("Purchase_Master", "Purchase_Detail", "PI", purchases, supplier, (item, 1, 2)).ToString()))));
            int b = KeyOf(int.Parse(Get("Purchase_Invoice_Insert", ("json", Doc("Purchase_Master", "Purchase_Detail", "PI", purchases, supplier, (item, 2, 2), (item, 3, 2)).ToString()))));
            // The invoice inserted later has the larger key.
            Assert.True(b > a);
            // Navigation returns one row per invoice line, so Next from a gives both of b's lines.
            var next = Purchase("Purchase Invoice Next", a);
            Assert.Equal(2, next.Count);
            Assert.All(next, r => Assert.Equal(b, (int)r["key_pk"]));
            Assert.Equal(a, (int)Assert.Single(Purchase("Purchase Invoice Previous", b))["key_pk"]);
            Assert.Equal(b, (int)Purchase("Purchase Invoice Last", 0)[0]["key_pk"]);
            // First may be an invoice from an earlier test, so it is only checked to be at or
            // before a.
            int first = (int)Purchase("Purchase Invoice First", 0)[0]["key_pk"];
            Assert.True(first <= a);
            // Navigation past either end returns no rows.
            Assert.Empty(Purchase("Purchase Invoice Previous", first));
            Assert.Empty(Purchase("Purchase Invoice Next", b));
        }

        // ---------- job 15: receipts against invoices ----------

        static object[] ReceiptLedger(string cash, string party, decimal amount) => new object[] { new { edate = "2026-01-07", description = "receipt",
            details = "", type = "IOS", mrd = "", d_acode = cash, d_amt = amount, c_acode = party, c_amt = amount, per = "", posted = 1 } };

        /// <summary>
        /// The cash account is debited and the party credited. The call returns the new voucher
        /// number as text.
        /// </summary>
        static string Receipt(string cash, string party, decimal amount) => Get("Invoice_OnSales_Insert", ("json", Json(new { Ledger = ReceiptLedger(cash, party, amount),
            User = "test", System = "test", UserId = "1", edate = "2026-01-07", inv_no = "1", debit = cash, credit = party, description = "receipt",
            amount = amount.ToString(), inv_type = "SI" })));

        [Fact]
        public void Job15_invoice_receipt_is_posted_updated_and_deleted()
        {
            string cust = Fixtures.Account(), cash = Fixtures.Account();
            int voucher = int.Parse(Receipt(cash, cust, 20));
            Assert.True(voucher > 0);
            // A receipt puts the customer in credit: -20.
            Assert.Equal(-20m, Balance(cust));
            Assert.Equal(20m, Balance(cash));
            // voucher_cash numbers key_pk and voucher_no alike (each max+1), so the voucher number is also its key
            Assert.Equal("1", Get("Invoice_OnSales_Update", ("json", Json(new { Ledger = ReceiptLedger(cash, cust, 35), User = "test", System = "test",
                UserId = "1", edate = "2026-01-08", entryno = voucher, voucherno = voucher, debit = cash, description = "receipt 2", amount = "35" }))));
            // The update replaces the amount rather than adding to it, giving -35, not -55.
            Assert.Equal(-35m, Balance(cust));
            Assert.Equal(35m, Balance(cash));
            // Delete returns the voucher number and removes the posting, so both balances return
            // to 0.
            Assert.Equal(voucher.ToString(), Get("Invoice_OnSales_Delete", ("jsondata", Json(new { User = "test", System = "test", key_pk = voucher, voucherno = voucher, Type = "IOS" }))));
            Assert.Equal(0m, Balance(cust));
            Assert.Equal(0m, Balance(cash));
        }
    }
}
