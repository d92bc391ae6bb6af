/*
 * Tests the tools module through service calls. Helpers create categories, employees and tools,
 * then build purchase invoices and issue vouchers as JObjects that the tests insert, reopen,
 * change, print and delete. Inserting a voucher returns its invoice number. Opening the voucher by
 * that number gives line rows, and the first row's key_pk is the key used for update, delete,
 * print and navigation. Change and Remove write key and inv into the same document they send, so
 * one JObject serves a voucher from insert to delete. The tests check stock balances, reports and
 * the supplier ledger after each step, and that a wrong token or an unknown number gets "404" or
 * "0" and leaves stock as it was.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static WorkShop_Services.Tests.Client;

namespace WorkShop_Services.Tests
{
    // Issue 11: tools master, tools purchase invoices, tools issued to employees, tools reports.
    public class ToolsTests
    {
        /// <summary>
        /// Master and detail table names sent with each voucher: M and D for purchase invoices, IM
        /// and ID for issue vouchers.
        /// </summary>
        const string M = "Inventory_Master", D = "Inventory_Detail", IM = "Inventory_Issued", ID = "Inventory_Issued_Detail";

        /// <summary>
        /// Inserts a category, then looks up its id by name in the third table of
        /// Report_Tools_Load. Last picks the newest row if the name occurs more than once.
        /// </summary>
        static int Category(string name)
        {
            Get("IList_Json_Insert", ("json", Json(new { token = Token, name, active = 1 })), ("table", "tool_category"));
            return (int)DataSet("Report_Tools_Load", ("json", Json(new { token = Token })))["Table2"].Last(r => (string)r["name"] == name)["id"];
        }

        /// <summary>
        /// Inserts an active employee, then reads its id back by name from the first table of
        /// Report_Inventory_Load.
        /// </summary>
        static int Employee(string name)
        {
            Get("IList_Json_Insert", ("json", Json(new { token = Token, name, active = 1, cat = 1, edate = "2026-01-05" })), ("table", "employees"));
            return (int)DataSet("Report_Inventory_Load", ("json", Json(new { token = Token })))["Table"].Last(r => (string)r["name"] == name)["id"];
        }

        /// <summary>
        /// The reply to Insert_Tools is parsed as the new tool's id, so a reply that isn't a number
        /// throws here. qty is the opening stock (Job24 reads it back as op_qty), and amount is qty
        /// times rate, for example 5 × 100 = 500.
        /// </summary>
        static int Tool(string partno, int cat, int qty, int rate) =>
            int.Parse(Get("Insert_Tools", ("json", Json(new { token = Token, User = "t", UserId = "1", System = "x", name = partno + " tool", partno, qty, rate, amount = qty * rate, edate = "2026-01-05", active = 1, cat }))));

        /// <summary>
        /// The partno filter carries the tool id, not its part number. Empty cat and desc filters
        /// leave only that tool, and its first row's Balance is returned.
        /// </summary>
        static decimal Balance(int tool) =>
            (decimal)Table("Tools_Stock", ("json", Json(new { token = Token, partno = tool.ToString(), cat = "", desc = "" })))[0]["Balance"];

        // A purchase invoice: each line (tool, qty, rate, line discount); one ledger line credits the supplier with the total.
        static JObject Purchase(string acode, int freight, int invDisc, params (int tool, int qty, int rate, int disc)[] lines)
        {
            // Example from the stock test, one line (4 at 60, disc 8) with no freight or invoice
            // discount: gross 240, total 240 − 8 − 0 + 0 = 232.
            int gross = lines.Sum(l => l.qty * l.rate), total = gross - lines.Sum(l => l.disc) - invDisc + freight;
            // The document is returned as a JObject so tests can edit single fields, such as
            // Child[0].qty or Ledger[0].c_amt, and send the same object again. disc_rate uses
            // integer division, so each line's qty must be non-zero: 60 − 8 / 4 = 58, which is the
            // Last_Pu_Rate the stock test expects. rec is set to qty, and the stock test shows
            // that stock follows rec.
            return JObject.FromObject(new
            {
                token = Token, User = "t", UserId = "1", System = "x", Type = "TPI", edate = "2026-02-03", Master = M, Detail = D,
                invtype = "Credit", acode, debit = "", credit = acode, remarks = "r", gross, disc_amt = invDisc, disc_per = 0, freight, courier = 0,
                net_amt = total, gst_per = 0, gst_val = 0, gstnet = total, it_per = 0, it_val = 0, itnet = total, total, qty = lines.Sum(l => l.qty),
                Child = lines.Select((l, i) => new { sno = i + 1, item = l.tool, partno = "", desc = "line" + i, l.qty, l.rate, amount = l.qty * l.rate, disc_rate = l.rate - l.disc / l.qty, disc_per = 0, disc_amt = l.disc, net_amt = l.qty * l.rate - l.disc, rec = l.qty, iss = 0, acode }),
                Ledger = new[] { new { edate = "2026-02-03", description = "Tools purchase", details = "", type = "TPI", d_acode = "", d_amt = 0, c_acode = acode, c_amt = total, per = "", posted = 0 } }
            });
        }

        // An issue voucher to an employee: each line (tool, issued, returned, lost).
        static JObject Issue(int employee, params (int tool, int issued, int returned, int lost)[] lines) => JObject.FromObject(new
        {
            token = Token, User = "t", UserId = "1", System = "x", Type = "TIS", edate = "2026-02-10", Master = IM, Detail = ID, invtype = "Issue", remarks = "", employee,
            Child = lines.Select((l, i) => new { sno = i + 1, item = l.tool, partno = "", desc = "", issued_qty = l.issued, return_qty = l.returned, loss_qty = l.lost, balance_qty = l.issued - l.returned - l.lost })
        });

        /// <summary>
        /// The insert reply is the new invoice number as text.
        /// </summary>
        static string Insert(string op, JObject doc) => Get(op, ("json", doc.ToString()));
        /// <summary>
        /// Mutates the caller's document, so its key and inv stay set after the call.
        /// </summary>
        static string Change(string op, JObject doc, int key, int inv) { doc["key"] = key; doc["inv"] = inv; return Get(op, ("json", doc.ToString())); }
        /// <summary>
        /// Deletes send the document under the parameter name jsondata, where inserts and updates
        /// use json.
        /// </summary>
        static string Remove(string op, JObject doc, int key, int inv) { doc["key"] = key; doc["inv"] = inv; return Get(op, ("jsondata", doc.ToString())); }
        /// <summary>
        /// table selects the action, such as "Get Invoice", "Invoice Next" or "Invoice Last". Tests
        /// open a new voucher with id 0 and its invoice number, and later vouchers by key_pk with
        /// invoiceNo left at 0.
        /// </summary>
        static JArray Open(string op, string master, string child, string table, int id, int invoiceNo = 0) =>
            Table(op, ("table", table), ("json", Json(new { token = Token, id, invoice_no = invoiceNo, Master = master, Child = child })));

        /// <summary>
        /// Opening stock follows the tool's quantity: it is 5 after insert and 8 after
        /// Update_Tools, with no vouchers involved.
        /// </summary>
        [Fact]
        public void Job24_tools_master_insert_find_update_and_stock()
        {
            // Unique names keep this test's rows apart from rows left by earlier runs.
            int cat = Category(Unique("Cat"));
            string partno = Unique("TL-");
            int id = Tool(partno, cat, 5, 100);
            var found = Table("Inventory_Item_Get", ("where", ""), ("token", Token), ("partno", partno));
            // Single fails if the part-number lookup matches more than one tool.
            Assert.Equal(id, (int)found.Single()["id"]);
            Assert.Equal(5m, (decimal)found[0]["op_qty"]);

            // A successful tool update answers "1". The part number changes here, so later lookups
            // must use partno + "B".
            Assert.Equal("1", Get("Update_Tools", ("json", Json(new { token = Token, User = "t", UserId = "1", System = "x", id, name = "Renamed", partno = partno + "B", qty = 8, rate = 10, amount = 80, edate = "2026-01-06", active = 1, cat }))));
            var row = Table("Inventory_Item_Get", ("where", ""), ("token", Token), ("partno", partno + "B")).Single();
            Assert.Equal("Renamed", (string)row["name"]);
            // Filtering by id and category returns one stock row, and that row already shows the
            // renamed part number.
            var stock = Table("Tools_Stock", ("json", Json(new { token = Token, partno = id.ToString(), cat = cat.ToString(), desc = "" }))).Single();
            Assert.Equal(8m, (decimal)stock["Balance"]);
            Assert.Equal(partno + "B", (string)stock["PartNo"]);
        }

        /// <summary>
        /// One purchase invoice goes through its whole life, reopened by invoice number first and
        /// by line key afterwards.
        /// </summary>
        [Fact]
        public void Job25_purchase_invoice_insert_open_update_print_delete()
        {
            string supplierName = Unique("Supplier");
            string supplier = Fixtures.Account(supplierName);
            int cat = Category(Unique("Cat"));
            // Tools start at zero quantity and rate, so only the invoice lines matter in this
            // test.
            int t1 = Tool(Unique("P1-"), cat, 0, 0), t2 = Tool(Unique("P2-"), cat, 0, 0);
            Assert.Contains(DataSet("LoadInventoryInvoices", ("json", Json(new { token = Token, Master = M })))["Table1"], r => (int)r["id"] == t1);

            // Two lines: 2 at 300 and 1 at 500, gross 1100 with no discounts or freight.
            var doc = Purchase(supplier, 0, 0, (t1, 2, 300, 0), (t2, 1, 500, 0));
            int inv = int.Parse(Insert("Inventory_Invoice_Insert", doc));
            var lines = Open("Inventory_Get_Invoice_By_Id", M, D, "Get Invoice", 0, inv);
            // Lines come back in sno order, so the quantities read 2 then 1.
            Assert.Equal(new[] { 2m, 1m }, lines.Select(l => (decimal)l["qty"]));
            int key = (int)lines[0]["key_pk"];

            // Only the first child line is edited. The header totals in the document keep their
            // inserted values.
            doc["Child"][0]["qty"] = 4; doc["Child"][0]["amount"] = 1200;
            // An update answers with the key it was given.
            Assert.Equal(key.ToString(), Change("Inventory_Invoice_Update", doc, key, inv));
            Assert.Equal(new[] { 4m, 1m }, Open("Inventory_Get_Invoice_By_Id", M, D, "Get Invoice", key).Select(l => (decimal)l["qty"]));

            // The print call is given both the invoice number and the key.
            var print = DataSet("Tools_Invoice_Print", ("json", Json(new { token = Token, type = "TPI", invno = inv, idno = key, master = M, child = D })));
            Assert.Equal(2, print["Table2"].Count());
            Assert.Equal(supplierName, ((string)print["Table2"][0]["Title"]).Trim());
            // The printed first line should equal the updated amount: 300 × 4 = 1200.
            Assert.Equal(1200m, (decimal)print["Table2"][0]["rate"] * (decimal)print["Table2"][0]["qty"]);

            // A delete answers with the invoice number, unlike an update, which answers with the
            // key.
            Assert.Equal(inv.ToString(), Remove("Inventory_Invoice_Delete", doc, key, inv));
            Assert.Empty(Open("Inventory_Get_Invoice_By_Id", M, D, "Get Invoice", key));
        }

        /// <summary>
        /// Same life cycle for an issue voucher, against a tool with an opening stock of 10.
        /// </summary>
        [Fact]
        public void Job26_issue_voucher_insert_open_update_print_delete()
        {
            string name = Unique("Emp");
            int emp = Employee(name);
            int t1 = Tool(Unique("I1-"), Category(Unique("Cat")), 10, 1);
            // The issue loader lists employees with their id under code.
            Assert.Contains(DataSet("LoadInventoryIssued", ("json", Json(new { token = Token, Master = IM })))["Table"], r => (int)r["code"] == emp);

            // Issued 3, returned 1, lost 1 gives balance_qty 3 − 1 − 1 = 1.
            var doc = Issue(emp, (t1, 3, 1, 1));
            int inv = int.Parse(Insert("Inventory_Issued_Insert", doc));
            var row = Open("Inventory_Issued_Invoice_By_Id", IM, ID, "Get Invoice", 0, inv).Single();
            Assert.Equal(1m, (decimal)row["balance_qty"]);
            int key = (int)row["key_pk"];

            // balance_qty is set by hand here, because the Issue helper computes it only when the
            // document is built.
            doc["Child"][0]["return_qty"] = 2; doc["Child"][0]["balance_qty"] = 0;
            Assert.Equal(key.ToString(), Change("Inventory_Issued_Update", doc, key, inv));
            // Only the third table of the print is read, and it must hold one row for the single
            // line.
            var print = DataSet("Tools_Issued_Print", ("json", Json(new { token = Token, type = "TIS", invno = inv, idno = key })))["Table2"].Single();
            Assert.Equal(name, (string)print["name"]);
            Assert.Equal(2m, (decimal)print["return_qty"]);

            Assert.Equal(inv.ToString(), Remove("Inventory_Issued_Delete", doc, key, inv));
            Assert.Empty(Open("Inventory_Issued_Invoice_By_Id", IM, ID, "Get Invoice", key));
        }

        /// <summary>
        /// One purchase of 3 at 200 (net 600) and one issue (2 issued, 1 lost) feed both report
        /// families.
        /// </summary>
        [Fact]
        public void Job27_reports_of_purchases_and_issues()
        {
            string supplierName = Unique("Supplier"), catName = Unique("Cat"), empName = Unique("Emp");
            string supplier = Fixtures.Account(supplierName);
            int cat = Category(catName), emp = Employee(empName);
            int t1 = Tool(Unique("R1-"), cat, 0, 0);
            int inv = int.Parse(Insert("Inventory_Invoice_Insert", Purchase(supplier, 0, 0, (t1, 3, 200, 0))));
            int.Parse(Insert("Inventory_Issued_Insert", Issue(emp, (t1, 2, 0, 1))));

            Assert.Contains(DataSet("Report_Tools_Load", ("json", Json(new { token = Token })))["Table1"], r => (int)r["id"] == t1);
            // index picks the report variant. The filters narrow it to this tool, category and
            // supplier within the year 2026.
            JArray Report(int index) => Table("Report_Tools", ("json", Json(new { token = Token, index, Master = M, Child = D, partno = t1.ToString(), category = cat.ToString(), desc = "", from = "2026-01-01", to = "2026-12-31", acode = supplier })));
            var r0 = Report(0).Single();
            Assert.Equal(inv, (int)r0["Invno"]);
            Assert.Equal(supplierName, ((string)r0["Party"]).Trim());
            Assert.Equal(600m, (decimal)r0["Net_Amount"]);
            Assert.Equal(3m, (decimal)Report(1).Single()["Qty"]);
            // Variant 2 splits amounts by month. The purchase is dated 2026-02-03, so its 600
            // falls under Feb.
            Assert.Equal(600m, (decimal)Report(2).Single()["Feb"]);
            Assert.Equal(3m, (decimal)Report(3).Single()["Total"]);

            Assert.Contains(DataSet("Report_Inventory_Load", ("json", Json(new { token = Token })))["Table2"], r => (string)r["name"] == catName);
            // Issue reports are filtered by employee only. Variants 0 to 2 return issued quantity,
            // employee name and lost quantity.
            JArray Issued(int index) => Table("Report_Inventory", ("json", Json(new { token = Token, index, from = "2026-01-01", to = "2026-12-31", emp = emp.ToString(), partno = "", cat = "", desc = "" })));
            Assert.Equal(2m, (decimal)Issued(0).Single()["Issued_Qty"]);
            Assert.Equal(empName, (string)Issued(1).Single()["Employee"]);
            Assert.Equal(1m, (decimal)Issued(2).Single()["Loss_Qty"]);
        }

        /// <summary>
        /// Trace: opening 10, then the purchase adds rec 4 (14). The issue takes 3 off (11).
        /// Changing rec to 6 gives 13, deleting the issue restores 16, deleting the purchase leaves
        /// 10, and a tool update to qty 7 gives 7.
        /// </summary>
        [Fact]
        public void Stock_balance_follows_opening_purchases_issues_and_their_changes()
        {
            int cat = Category(Unique("Cat")), t = Tool(Unique("S-"), cat, 10, 50);
            Assert.Equal(10m, Balance(t));

            var buy = Purchase("x", 0, 0, (t, 4, 60, 8));
            int inv = int.Parse(Insert("Inventory_Invoice_Insert", buy));
            int key = (int)Open("Inventory_Get_Invoice_By_Id", M, D, "Get Invoice", 0, inv)[0]["key_pk"];
            var stock = Table("Tools_Stock", ("json", Json(new { token = Token, partno = t.ToString(), cat = "", desc = "" })))[0];
            Assert.Equal(14m, (decimal)stock["Balance"]);
            Assert.Equal(58m, (decimal)stock["Last_Pu_Rate"]);

            var give = Issue(Employee(Unique("Emp")), (t, 3, 1, 1));
            int iinv = int.Parse(Insert("Inventory_Issued_Insert", give));
            int ikey = (int)Open("Inventory_Issued_Invoice_By_Id", IM, ID, "Get Invoice", 0, iinv)[0]["key_pk"];
            Assert.Equal(11m, Balance(t));

            // Only rec changes, and qty stays 4. The balance still rises by 2, so stock counts
            // rec.
            buy["Child"][0]["rec"] = 6;
            Change("Inventory_Invoice_Update", buy, key, inv);
            Assert.Equal(13m, Balance(t));
            Remove("Inventory_Issued_Delete", give, ikey, iinv);
            Assert.Equal(16m, Balance(t));
            Remove("Inventory_Invoice_Delete", buy, key, inv);
            Assert.Equal(10m, Balance(t));

            // With no vouchers left, the updated quantity becomes the whole balance.
            Get("Update_Tools", ("json", Json(new { token = Token, User = "t", UserId = "1", System = "x", id = t, name = "n", partno = "p", qty = 7, rate = 50, amount = 350, edate = "2026-01-05", active = 1, cat })));
            Assert.Equal(7m, Balance(t));
        }

        [Fact]
        public void Purchase_posts_the_supplier_ledger_and_update_and_delete_replace_it()
        {
            string supplier = Fixtures.Account(Unique("Supplier"));
            int t = Tool(Unique("L-"), Category(Unique("Cat")), 0, 0);
            // Reads the supplier's ledger with no date limits. Table1 holds the posted lines.
            JToken Ledger() => DataSet("GetLedger", ("code", Json(new { token = Token, code = supplier, from = "", to = "" })))["Table1"];

            // gross 1000, line discount 20, invoice discount 30, freight 50: 1000
            var doc = Purchase(supplier, 50, 30, (t, 10, 100, 20));
            // The total computed by Purchase is what the ledger credit must match.
            Assert.Equal(1000m, (decimal)doc["total"]);
            int inv = int.Parse(Insert("Inventory_Invoice_Insert", doc));
            int key = (int)Open("Inventory_Get_Invoice_By_Id", M, D, "Get Invoice", 0, inv)[0]["key_pk"];
            var line = Ledger().Single();
            Assert.Equal(1000m, (decimal)line["credit"]);
            Assert.Equal(inv, (int)line["ref"]);
            Assert.Equal(key, (int)line["pidno"]);
            // The stored description is the ledger description with the invoice remarks ("r") in
            // parentheses.
            Assert.Equal("Tools purchase(r)", (string)line["description"]);

            var r0 = Table("Report_Tools", ("json", Json(new { token = Token, index = 0, Master = M, Child = D, partno = t.ToString(), category = "", desc = "", from = "", to = "", acode = "" }))).Single();
            // DiscAmount adds the line discount and the invoice discount: 20 + 30 = 50.
            Assert.Equal(50m, (decimal)r0["DiscAmount"]);
            Assert.Equal(1000m, (decimal)r0["Net_Amount"]);

            // Only the ledger amount changes, not the total. A credit of 700 after the update
            // shows the ledger is rewritten from the Ledger array.
            doc["Ledger"][0]["c_amt"] = 700;
            Change("Inventory_Invoice_Update", doc, key, inv);
            Assert.Equal(700m, (decimal)Ledger().Single()["credit"]);
            Remove("Inventory_Invoice_Delete", doc, key, inv);
            Assert.Empty(Ledger());
        }

        /// <summary>
        /// Runs the same navigation checks for purchases and issues. make builds a fresh document
        /// for each insert.
        /// </summary>
        [Fact]
        public void Navigation_first_previous_next_last_over_purchases_and_issues()
        {
            int t = Tool(Unique("N-"), Category(Unique("Cat")), 0, 0), emp = Employee(Unique("Emp"));
            foreach (var (op, open, master, child, make) in new (string, string, string, string, System.Func<JObject>)[] {
                ("Inventory_Invoice_Insert", "Inventory_Get_Invoice_By_Id", M, D, () => Purchase("x", 0, 0, (t, 1, 10, 0))),
                ("Inventory_Issued_Insert", "Inventory_Issued_Invoice_By_Id", IM, ID, () => Issue(emp, (t, 1, 0, 0))) })
            {
                // Two vouchers are inserted one after the other, so b is the newer one.
                int a = (int)Open(open, master, child, "Get Invoice", 0, int.Parse(Insert(op, make())))[0]["key_pk"];
                int b = (int)Open(open, master, child, "Get Invoice", 0, int.Parse(Insert(op, make())))[0]["key_pk"];
                Assert.Equal(b, (int)Open(open, master, child, "Invoice Next", a)[0]["key_pk"]);
                Assert.Equal(a, (int)Open(open, master, child, "Invoice Previous", b)[0]["key_pk"]);
                Assert.Equal(b, (int)Open(open, master, child, "Invoice Last", 0)[0]["key_pk"]);
                // Vouchers from earlier tests may come before a, so First can only be checked as
                // not after a.
                Assert.True((int)Open(open, master, child, "Invoice First", 0)[0]["key_pk"] <= a);
                // b is the newest, so moving past it returns no rows.
                Assert.Empty(Open(open, master, child, "Invoice Next", b));
            }
        }

        [Fact]
        public void Wrong_token_and_unknown_numbers_change_nothing()
        {
            // bad carries only a wrong token. The Replace below adds empty User, UserId and System
            // fields before the closing brace.
            var bad = Json(new { token = "wrong" });
            foreach (var op in new[] { "Tools_Stock", "LoadInventoryInvoices", "Report_Tools", "Report_Tools_Load", "LoadInventoryIssued", "Inventory_Issued_Insert", "Inventory_Issued_Update", "Report_Inventory_Load", "Report_Inventory", "Inventory_Invoice_Insert", "Inventory_Invoice_Update", "Insert_Tools", "Update_Tools", "Tools_Invoice_Print" })
                Assert.Equal("404", Get(op, ("json", bad.Replace("}", ",\"User\":\"\",\"UserId\":\"\",\"System\":\"\"}"))));
            // Deletes are checked separately because they take jsondata instead of json.
            Assert.Equal("404", Get("Inventory_Invoice_Delete", ("jsondata", bad)));
            Assert.Equal("404", Get("Inventory_Issued_Delete", ("jsondata", bad)));
            // Inventory_Item_Get takes the token as its own parameter.
            Assert.Equal("404", Get("Inventory_Item_Get", ("where", ""), ("token", "wrong"), ("partno", "")));
            Assert.Equal("404", Get("Inventory_Get_Invoice_By_Id", ("table", "Get Invoice"), ("json", bad)));
            Assert.Equal("404", Get("Inventory_Issued_Invoice_By_Id", ("table", "Get Invoice"), ("json", bad)));
            // This print request has no token at all.
            Assert.Equal("404", Get("Tools_Issued_Print", ("json", Json(new { type = "TIS", invno = 1, idno = 1 }))));

            // an unknown voucher: nothing updated or deleted, its stock kept
            int t = Tool(Unique("U-"), Category(Unique("Cat")), 3, 1);
            // No voucher or tool has this number.
            const int none = 999999;
            // Updating or deleting an unknown key answers "0" instead of a key or an invoice
            // number.
            Assert.Equal("0", Change("Inventory_Invoice_Update", Purchase("x", 0, 0, (t, 5, 1, 0)), none, none));
            Assert.Equal("0", Change("Inventory_Issued_Update", Issue(1, (t, 5, 0, 0)), none, none));
            Assert.Equal("0", Remove("Inventory_Invoice_Delete", Purchase("x", 0, 0, (t, 1, 1, 0)), none, none));
            Assert.Equal("0", Remove("Inventory_Issued_Delete", Issue(1, (t, 1, 0, 0)), none, none));
            Assert.Equal("0", Get("Update_Tools", ("json", Json(new { token = Token, User = "t", UserId = "1", System = "x", id = none, name = "n", partno = "p", qty = 1, rate = 1, amount = 1, edate = "2026-01-05", active = 1, cat = 1 }))));
            // The tool keeps its opening stock of 3, so none of the rejected calls moved stock.
            Assert.Equal(3m, Balance(t));
            Assert.Empty(Open("Inventory_Get_Invoice_By_Id", M, D, "Get Invoice", none, none));
        }
    }
}
