/*
 * Drives the inspection invoicing operations end to end against the running service through
 * Client's Get, DataSet and Table calls. Private builders create an inspection with its fee
 * posting and an order of its parts. Others build the JSON of sales invoices and of supplier
 * purchases or returns. The tests save, read, print, update and delete those documents, checking
 * account balances and stock in hand after each step. Each test makes its own accounts, parts and
 * vehicle through Fixtures with unique names, so the expected balances and stock counts start from
 * known values.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static WorkShop_Services.Tests.Client;

namespace WorkShop_Services.Tests
{
    // Jobs 32-35: inspection sales invoices, inspection purchase invoices and returns, inspection and vehicle reports.
    public class InspectionInvoicesTests
    {
        // An inspection of a new vehicle for customer acode, its charges posted to income (Inspection_Insert); returns its id and number (vno).
        static (int id, int vno, string vin) Inspection(string acode, string income, decimal charges = 1750)
        {
            // Category and parameter names are made unique so the lookups below can match a single
            // row by name.
            string cat = Unique("Cat "), par = Unique("Par "), vin = Fixtures.Vehicle();
            // The category is inserted first because the parameter's insert carries the category
            // id found next.
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, name = cat, active = "1" })), ("table", "inspection_category")));
            // GetInspectionList returns categories in Table and parameters in Table1; the new id
            // is found by name because the insert answers only "1".
            int catId = (int)DataSet("GetInspectionList", ("Token", Token))["Table"].Single(r => (string)r["name"] == cat)["id"];
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, name = par, active = "1", cat = catId.ToString(), edate = "2026-01-05" })), ("table", "inspection_parameter")));
            int parId = (int)DataSet("GetInspectionList", ("Token", Token))["Table1"].Single(r => (string)r["name"] == par)["id"];
            // The fee is posted as a debit to the customer and a credit to income in two Ledger
            // rows of the same charges; with the default 1750 the customer's balance rises by
            // 1750, which the tests below count on.
            var ins = new { token = Token, Type = "IN", chasis_no = vin, reg_no = "R-" + vin, model = "Corolla", mileage = "12000", colour = "White", make = "Toyota",
                fuel_type = "Petrol", variant = "GLi", years = "2020", tr_type = "Auto", eng_no = "E-" + vin, ins_date = "2026-01-05", charges = charges.ToString(), paid = "0",
                balance = charges.ToString(), customer = "Customer " + vin, contactno = "P-" + vin, comments = "", acode, itype = "Credit", stats = "0", paydate = "",
                l_user = "test", s_user = "test", UserId = "1", Child = new[] { new { inspection_master = catId, inspection_parameter = parId, istatus = "OK", remarks = "" } },
                Ledger = new[] { Post("IN", "", acode, charges, "", 0), Post("IN", "", "", 0, income, charges) } };
            // Inspection_Insert answers the new inspection's id; 0 or below fails the next
            // assertion.
            int id = int.Parse(Get("Inspection_Insert", ("json", Json(ins))));
            Assert.True(id > 0);
            // The inspection's number (vno) is not its id and is what invoices carry as
            // inspec_code and as the ledger ref, so it is read back from GetInspectionById.
            return (id, (int)DataSet("GetInspectionById", ("json", Json(new { token = Token, id })))["Table"][0]["vno"], vin);
        }

        /// <summary>
        /// Builds one ledger row dated 2026-01-06 with either its debit side (debit, d) or its
        /// credit side (credit, c) filled; callers pass an empty code and 0 for the unused side.
        /// </summary>
        static object Post(string type, string refno, string debit, decimal d, string credit, decimal c) => new { edate = "2026-01-06", description = type + " test",
            details = "", type, @ref = refno, mrd = "", d_acode = debit, d_amt = d, c_acode = credit, c_amt = c, per = "", posted = 1 };

        // An order of the inspection's parts (Inspection_Orders_Insert): (item, partno, qty, purchase rate, sale rate).
        static void Order(int insp, params (int item, string partno, decimal qty, decimal pu, decimal sa)[] lines)
        {
            // The master totals are all "0"; only the Child lines carry amounts, each worked from
            // qty and rates, e.g. (2, 100, 120) gives pu_amount 200, sa_amount 240 and profit 40.
            var o = new { token = Token, System = "test", User = "test", UserId = "1", Type = "IO", edate = "2026-01-05", inspec_id = insp.ToString(), remarks = "", qty = "0",
                purchase = "0", profit_per = "0", profit = "0", gross = "0", disc_amt = "0", disc_per = "0", freight = "0", courier = "0", net_amt = "0", gst_per = "0", gst_val = "0",
                gstnet = "0", it_per = "0", it_val = "0", itnet = "0", total = "0", labour_per = "0", labour = "0",
                Child = lines.Select((l, i) => new { sno = i + 1, l.item, l.partno, brand = "BR", unit = "pcs", desc = l.partno, l.qty, pu_rate = l.pu, pu_amount = l.qty * l.pu,
                    sa_rate = l.sa, sa_amount = l.qty * l.sa, labour_per = 0m, labour_amount = 0m, profit = l.qty * (l.sa - l.pu), profit_per = 0m, line_total = l.qty * l.sa,
                    itype = "P", category = 0, approved_by = 0, approved_date = "", req_by = 1, req_date = "2026-01-05" }) };
            Assert.True(int.Parse(Get("Inspection_Orders_Insert", ("json", Json(o)))) > 0);
        }

        // A sales invoice of the inspection (parts lines with their labour, labour rows), re-posting the inspection charges less paid;
        // the customer is debited the parts and labour.
        static JObject Invoice((int id, int vno, string vin) insp, string cust, string sales, string income, decimal paid,
            (int item, string partno, decimal qty, decimal pu, decimal rate, decimal labour)[] lines, params (string descr, decimal amount)[] labour)
        {
            // The total is parts at sale rate plus each line's labour plus the labour rows. In
            // Job32: parts 2 x 120 + 1 x 330 = 570, line labour 50, labour rows 25 + 40 = 65,
            // total 685. The charges are fixed at 1750 here whatever fee the inspection was made
            // with.
            decimal parts = lines.Sum(l => l.qty * l.rate), total = parts + lines.Sum(l => l.labour) + labour.Sum(l => l.amount), charges = 1750;
            // The labour field is total less parts, 685 - 570 = 115 above. Ledger re-posts the fee
            // less paid from customer to income under the inspection's number, then posts the
            // whole total from customer to sales; with paid 250 the fee rows carry 1500.
            return JObject.FromObject(new { token = Token, Master = "Inspection_Invoice_Master", Detail = "Inspection_Invoice_Detail", inspec_id = insp.id.ToString(),
                inspec_code = insp.vno.ToString(), User = "test", System = "test", Type = "IS", edate = "2026-01-06", remarks = "", UserId = "1", invtype = "Credit",
                debit = cust, credit = sales, days = "", duedate = "", purchase = "0", profit_per = "0", profit = "0", gross = parts.ToString(), disc_amt = "0", disc_per = "0",
                freight = "0", courier = "0", labour_per = "0", labour = (total - parts).ToString(), net_amt = total.ToString(), gst_per = "0", gst_val = "0",
                gstnet = total.ToString(), it_per = "0", it_val = "0", itnet = total.ToString(), total = total.ToString(), qty = lines.Sum(l => l.qty).ToString(),
                insp_charges = charges.ToString(), insp_paid = paid.ToString(), insp_balance = (charges - paid).ToString(),
                Child = lines.Select((l, i) => new { sno = i + 1, l.item, l.partno, brand = "BR", desc = l.partno, unit = "pcs", purchase_rate = l.pu, l.qty, l.rate,
                    amount = l.qty * l.rate, profit = l.qty * (l.rate - l.pu), profit_per = 0m, l.labour, labour_per = 0m, line_total = l.qty * l.rate + l.labour, return_qty = 0m }),
                labour_table = labour.Select(l => new { l.descr, l.amount }),
                Ledger = new[] { Post("IN", insp.vno.ToString(), cust, charges - paid, "", 0), Post("IN", insp.vno.ToString(), "", 0, income, charges - paid),
                    Post("IS", "", cust, total, sales, total) } });
        }

        // A purchase (PI) or purchase return (PR) of the inspection's parts from several suppliers: (item, partno, supplier, qty, rate),
        // one party row and one ledger row per supplier against the stock account.
        static JObject Purchase(string type, int insp, string stock, params (int item, string partno, string supplier, decimal qty, decimal rate)[] lines)
        {
            // Lines are grouped by supplier so each supplier gets one Party row whose gross and
            // net are its lines' qty x rate; Job33's lines give s1 2 x 100 + 4 x 700 = 3000 and s2
            // 1 x 300 = 300.
            var party = lines.GroupBy(l => l.supplier).Select(g => new { acode = g.Key, gross = g.Sum(l => l.qty * l.rate), disc = 0m, disc_per = 0m, net_amount = g.Sum(l => l.qty * l.rate) }).ToArray();
            // For PI each supplier's net is debited to stock and credited to the supplier; for PR
            // the sides swap, so the stock account falls and the supplier's negative balance
            // shrinks. The master gross sums all lines, 3300 in Job33.
            return JObject.FromObject(new { token = Token, Master = "Inspection_Purchase_Invoice_Master", Detail = "Inspection_Purchase_Invoice_Detail", edate = "2026-01-07",
                remarks = "", qty = lines.Sum(l => l.qty).ToString(), gross = lines.Sum(l => l.qty * l.rate).ToString(), inspect_id = insp.ToString(), credit = stock, Type = type,
                User = "test", System = "test", UserId = "1",
                Child = lines.Select(l => new { l.item, acode = l.supplier, l.partno, brand = "BR", desc = l.partno, l.qty, l.rate, disc = 0m, disc_rate = 0m, amount = l.qty * l.rate }),
                Party = party,
                Ledger = party.Select(p => type == "PI" ? Post(type, "", stock, p.net_amount, p.acode, p.net_amount) : Post(type, "", p.acode, p.net_amount, stock, p.net_amount)) });
        }

        /// <summary>
        /// As the assertions read it, a debited account shows a positive balance and a credited
        /// one, such as sales or a supplier, a negative one.
        /// </summary>
        static decimal Balance(string code) => (decimal)Table("GetBalance", ("token", Token), ("code", code))[0]["balance"];

        /// <summary>
        /// Stock in hand of one item from the first row of Stock_In_Hand, with every other filter
        /// left blank.
        /// </summary>
        static decimal Stock(int item) => (decimal)DataSet("Stock_In_Hand", ("json", Json(new { token = Token, action = "", product = item, invoice = "", idno = "", type = "" })))["Table"][0]["Balance"];

        static (int item, string partno) Part(decimal opQty = 10)
        {
            // Opening stock of opQty at cost 4; Part() starts from 10, while Part(0) starts from
            // nothing so that stock equals what a purchase adds.
            int item = Fixtures.Item(opQty, 4);
            // The part number is read back by idno because Fixtures.Item returns only the id.
            return (item, (string)Table("GetProduct", ("token", Token)).Single(r => (int)r["idno"] == item)["partno"]);
        }

        [Fact]
        public void Job32_inspection_sales_invoice_is_saved_found_printed_updated_and_deleted_with_its_stock_labour_and_ledger()
        {
            string cust = Fixtures.Account(), income = Fixtures.Account(), sales = Fixtures.Account();
            // The inspection alone puts the 1750 fee on the customer.
            var insp = Inspection(cust, income);
            var (i1, p1) = Part(); var (i2, p2) = Part();
            // The two parts are ordered for the inspection before any invoice exists, so the next
            // check finds no invoice yet.
            Order(insp.id, (i1, p1, 2, 100, 120), (i2, p2, 1, 300, 330));
            Assert.Empty(DataSet("LoadInspectionInvoice", ("json", Json(new { token = Token, insp_id = insp.id })))["Table"]);

            var inv = Invoice(insp, cust, sales, income, 0, new[] { (i1, p1, 2m, 100m, 120m, 50m), (i2, p2, 1m, 300m, 330m, 0m) }, ("wash", 25m), ("align", 40m));
            int invno = int.Parse(Get("Inspection_Invoice_Insert", ("json", inv.ToString())));
            // Once saved, the invoice is the inspection's only one in LoadInspectionInvoice.
            Assert.Equal(invno, (int)DataSet("LoadInspectionInvoice", ("json", Json(new { token = Token, insp_id = insp.id })))["Table"].Single()["invoice_no"]);
            var got = DataSet("Get_Inspection_Invoice", ("json", Json(new { token = Token, invoice_no = invno })));
            var m = got["Table"].Single();
            Assert.Equal(685m, (decimal)m["ttlamtnet"]);
            // Table1 holds the part lines in entry order, Table2 the labour rows and Table3 the
            // inspection itself.
            Assert.Equal(new[] { p1, p2 }, got["Table1"].Select(r => (string)r["prtno"]));
            Assert.Equal(new[] { "wash", "align" }, got["Table2"].Select(r => (string)r["descr"]));
            Assert.Equal(insp.id, (int)got["Table3"].Single()["id"]);
            Assert.Equal(new[] { 25m, 40m }, Table("Get_Inspection_Labour", ("json", Json(new { token = Token, insp_id = insp.id }))).Select(r => (decimal)r["amount"]).OrderBy(x => x));   // (the query leaves them unordered)
            // The print gives the quantities 2 and 1 in Table1 and both labour rows in Table2.
            var print = DataSet("Inspection_Print1", ("json", Json(new { token = Token, invno })));
            Assert.Equal(new[] { 2m, 1m }, print["Table1"].Select(r => (decimal)r["qty"]));
            Assert.Equal(2, print["Table2"].Count());
            // Find matches on the inspection number and VIN together, the other filters blank, and
            // reports the invoice amount 685.
            var found = DataSet("Find_Inspection_Invoice", ("json", Json(new { token = Token, invoice_no = insp.vno.ToString(), vn_number = insp.vin, from = "", to = "", phone = "", acode = "" })))["Table"].Single();
            Assert.Equal(invno, (int)found["invoice_no"]);
            Assert.Equal(685m, (decimal)found["inv_amount"]);
            // The customer carries the 1750 fee once plus the 685 invoice, 2435, although both the
            // inspection and the invoice ledger hold a 1750 fee posting; sales is credited 685.
            Assert.Equal(1750m + 685m, Balance(cust));
            Assert.Equal(-685m, Balance(sales));
            // Opening 10 less the 2 and 1 invoiced leaves 8 and 9.
            Assert.Equal(8m, Stock(i1));
            Assert.Equal(9m, Stock(i2));

            // Update and delete address the invoice by key_pk and invoice number; update also
            // needs ent_no from the saved master.
            int key = (int)m["key_pk"];
            // The update pays 250 and keeps one line, 3 at 120 with 10 labour, and one labour row
            // of 30: 360 + 10 + 30 = 400.
            var upd = Invoice(insp, cust, sales, income, 250, new[] { (i1, p1, 3m, 100m, 120m, 10m) }, ("wash", 30m));
            upd["key"] = key; upd["inv"] = invno; upd["ent_no"] = (int)m["ent_no"];
            // A sales invoice update answers its key on success.
            Assert.Equal(key.ToString(), Get("Inspection_Invoice_Update", ("json", upd.ToString())));
            got = DataSet("Get_Inspection_Invoice", ("json", Json(new { token = Token, invoice_no = invno })));
            Assert.Equal(400m, (decimal)got["Table"].Single()["ttlamtnet"]);
            Assert.Equal(3m, (decimal)got["Table1"].Single()["qty"]);
            Assert.Equal(30m, (decimal)got["Table2"].Single()["amount"]);
            Assert.Equal(250m, (decimal)got["Table3"].Single()["paid"]);
            // Fee less paid, 1750 - 250 = 1500, plus the new 400.
            Assert.Equal(1500m + 400m, Balance(cust));
            // Stock follows the new lines: i1 is 10 - 3 = 7, and i2, dropped from the invoice, is
            // back to 10.
            Assert.Equal(7m, Stock(i1));
            Assert.Equal(10m, Stock(i2));

            // Delete needs the master and detail table names and the IS type, and answers the key.
            Assert.Equal(key.ToString(), Get("Inspection_Invoice_Delete", ("json", Json(new { token = Token, key, inv = invno, Type = "IS", User = "test", System = "test",
                Master = "Inspection_Invoice_Master", Detail = "Inspection_Invoice_Detail" }))));
            Assert.Empty(DataSet("Get_Inspection_Invoice", ("json", Json(new { token = Token, invoice_no = invno })))["Table"]);
            Assert.Empty(Table("Get_Inspection_Labour", ("json", Json(new { token = Token, insp_id = insp.id }))));
            // Deleting removes the 400 but the customer keeps the 1500 fee balance; i1's stock
            // returns to its opening 10.
            Assert.Equal(1500m, Balance(cust));
            Assert.Equal(10m, Stock(i1));
        }

        [Fact]
        public void Job33_inspection_purchase_from_two_suppliers_is_saved_printed_per_supplier_updated_and_deleted()
        {
            string cust = Fixtures.Account(), stock = Fixtures.Account(), s1 = Fixtures.Account(), s2 = Fixtures.Account();
            var insp = Inspection(cust, Fixtures.Account());
            // Parts start with no stock so stock in hand equals what was bought.
            var (i1, p1) = Part(0); var (i2, p2) = Part(0); var (i3, p3) = Part(0);
            // With three parts ordered and nothing bought, Load_Inspection_Purchase shows no
            // purchase in Table and 3 parts to buy in Table1.
            Order(insp.id, (i1, p1, 2, 100, 120), (i2, p2, 1, 300, 330), (i3, p3, 4, 700, 800));
            var load = DataSet("Load_Inspection_Purchase", ("json", Json(new { token = Token, insp_id = insp.id })));
            Assert.Empty(load["Table"]);
            Assert.Equal(3, (int)load["Table1"].Single()["Parts"]);

            // s1 supplies p1 and p3 (200 + 2800 = 3000) and s2 supplies p2 (300).
            int invno = int.Parse(Get("Inspection_Invoice_Purchase_Insert", ("json", Purchase("PI", insp.id, stock, (i1, p1, s1, 2, 100), (i2, p2, s2, 1, 300), (i3, p3, s1, 4, 700)).ToString())));
            load = DataSet("Load_Inspection_Purchase", ("json", Json(new { token = Token, insp_id = insp.id })));
            Assert.Equal(invno, (int)load["Table"].Single()["invoice_no"]);
            // Once bought, no ordered parts remain in Table1.
            Assert.Empty(load["Table1"]);
            // idno 0 prints every supplier; Table2 has one row per supplier with its net and the
            // key that later reads, updates and deletes the purchase.
            var print = DataSet("Inspection_Purchase_Invoice_Print", ("json", Json(new { token = Token, idno = 0, insp_id = insp.id, invno, type = "PI" })));
            int key = (int)print["Table2"].First()["keys"];
            Assert.Equal(new[] { (s1, 3000m), (s2, 300m) }, print["Table2"].Select(r => (((string)r["code"]).Trim(), (decimal)r["inv_net_amount"])));
            Assert.Equal(3, print["Table3"].Count());
            // Passing the key and a Child list of supplier codes limits the print to those
            // suppliers, here s2's one line.
            var one = DataSet("Inspection_Purchase_Invoice_Print", ("json", Json(new { token = Token, idno = key, Child = new[] { new { code = s2 } }, insp_id = insp.id, invno, type = "PI" })));
            Assert.Equal(p2, (string)one["Table3"].Single()["prtno"]);
            // The purchase is read by the print's key, not by the invoice number.
            var got = DataSet("Get_Inspection_Purchase_Invoice", ("json", Json(new { token = Token, invoice_no = key })));
            Assert.Equal(3300m, (decimal)got["Table"].Single()["amtgrs"]);
            Assert.Equal(new[] { p1, p2, p3 }, got["Table1"].Select(r => (string)r["prtno"]));
            Assert.Equal(2, got["Table4"].Count());
            // The stock account is debited 3300, s1 credited 3000, and p3 holds the 4 bought.
            Assert.Equal(3300m, Balance(stock));
            Assert.Equal(-3000m, Balance(s1));
            Assert.Equal(4m, Stock(i3));

            // The update keeps p1 (3 x 100 from s1) and p2 (2 x 300 from s2) and drops p3: gross
            // 900, party nets 300 and 600.
            var upd = Purchase("PI", insp.id, stock, (i1, p1, s1, 3, 100), (i2, p2, s2, 2, 300));
            upd["key"] = key; upd["inv"] = invno;
            // Purchase update and delete answer the invoice number, where the sales invoice
            // answers its key.
            Assert.Equal(invno.ToString(), Get("Inspection_Invoice_Purchase_Update", ("json", upd.ToString())));
            got = DataSet("Get_Inspection_Purchase_Invoice", ("json", Json(new { token = Token, invoice_no = key })));
            Assert.Equal(900m, (decimal)got["Table"].Single()["amtgrs"]);
            Assert.Equal(new[] { 300m, 600m }, got["Table4"].Select(r => (decimal)r["net_amount"]));
            // s1 now shows only 300; p3 falls back to 0 and p1 holds 3.
            Assert.Equal(-300m, Balance(s1));
            Assert.Equal(0m, Stock(i3));
            Assert.Equal(3m, Stock(i1));

            Assert.Equal(invno.ToString(), Get("Inspection_Purchase_Invoice_Delete", ("json", Json(new { token = Token, key, inv = invno, Type = "PI", User = "test", System = "test", UserId = "1" }))));
            Assert.Empty(DataSet("Get_Inspection_Purchase_Invoice", ("json", Json(new { token = Token, invoice_no = key })))["Table"]);
            // After the delete the stock account and p1's stock are back to 0.
            Assert.Equal(0m, Balance(stock));
            Assert.Equal(0m, Stock(i1));
        }

        [Fact]
        public void Job34_inspection_purchase_return_is_saved_counted_against_the_purchase_printed_updated_and_deleted()
        {
            string stock = Fixtures.Account(), s1 = Fixtures.Account(), s2 = Fixtures.Account();
            var insp = Inspection(Fixtures.Account(), Fixtures.Account());
            var (i1, p1) = Part(0); var (i2, p2) = Part(0);
            // Purchase first: s1 3 x 100 = 300 and s2 2 x 300 = 600, so the stock account holds
            // 900.
            Assert.True(int.Parse(Get("Inspection_Invoice_Purchase_Insert", ("json", Purchase("PI", insp.id, stock, (i1, p1, s1, 3, 100), (i2, p2, s2, 2, 300)).ToString()))) > 0);
            // Before any return Table is empty, Table1 holds the two bought lines and Table3 the
            // two suppliers, compared sorted because their order is not checked.
            var load = DataSet("Load_Inspection_Return_Purchase", ("json", Json(new { token = Token, insp_id = insp.id })));
            Assert.Empty(load["Table"]);
            Assert.Equal(2, load["Table1"].Count());
            Assert.Equal(new[] { s1, s2 }.OrderBy(s => s), load["Table3"].Select(r => ((string)r["code"]).Trim()).OrderBy(s => s));

            // Returns one of each: 100 to s1 and 300 to s2, 400 in all.
            int invno = int.Parse(Get("Inspection_Invoice_Purchase_Return_Insert", ("json", Purchase("PR", insp.id, stock, (i1, p1, s1, 1, 100), (i2, p2, s2, 1, 300)).ToString())));
            load = DataSet("Load_Inspection_Return_Purchase", ("json", Json(new { token = Token, insp_id = insp.id })));
            Assert.Equal(invno, (int)load["Table"].Single()["invoice_no"]);
            // Table2 gives what may still be returned: p1 3 - 1 = 2 and p2 2 - 1 = 1.
            Assert.Equal(2m, (decimal)load["Table2"].Single(r => (string)r["prtno"] == p1)["total"]);
            Assert.Equal(1m, (decimal)load["Table2"].Single(r => (string)r["prtno"] == p2)["total"]);
            var print = DataSet("Inspection_Purchase_Return_Invoice_Print", ("json", Json(new { token = Token, idno = 0, insp_id = insp.id, invno, type = "PR" })));
            // As with purchases, the first Table2 row of the print gives the key used by get,
            // update and delete.
            int key = (int)print["Table2"].First()["keys"];
            Assert.Equal(new[] { 100m, 300m }, print["Table2"].Select(r => (decimal)r["inv_net_amount"]));
            Assert.Equal(2, print["Table3"].Count());
            var got = DataSet("Get_Inspection_Purchase_Return_Invoice", ("json", Json(new { token = Token, invoice_no = key })));
            Assert.Equal(400m, (decimal)got["Table"].Single()["amtgrs"]);
            Assert.Equal(2, got["Table4"].Count());
            // p1's stock is 3 - 1 = 2, the stock account 900 - 400 = 500, and s2 -600 + 300 =
            // -300.
            Assert.Equal(2m, Stock(i1));
            Assert.Equal(500m, Balance(stock));
            Assert.Equal(-300m, Balance(s2));

            // The updated return keeps only p1, 2 x 100 from s1.
            var upd = Purchase("PR", insp.id, stock, (i1, p1, s1, 2, 100));
            upd["key"] = key; upd["inv"] = invno;
            Assert.Equal(invno.ToString(), Get("Inspection_Invoice_Purchase_Return_Update", ("json", upd.ToString())));
            got = DataSet("Get_Inspection_Purchase_Return_Invoice", ("json", Json(new { token = Token, invoice_no = key })));
            Assert.Equal(200m, (decimal)got["Table4"].Single()["net_amount"]);
            // p1's stock is 3 - 2 = 1; p2's return is undone, so its stock is 2 again and s2 is
            // back to -600.
            Assert.Equal(1m, Stock(i1));
            Assert.Equal(2m, Stock(i2));
            Assert.Equal(-600m, Balance(s2));

            Assert.Equal(invno.ToString(), Get("Inspection_Purchase_Return_Invoice_Delete", ("json", Json(new { token = Token, key, inv = invno, Type = "PR", User = "test", System = "test", UserId = "1" }))));
            Assert.Empty(DataSet("Get_Inspection_Purchase_Return_Invoice", ("json", Json(new { token = Token, invoice_no = key })))["Table"]);
            // Deleting the return restores p1 to 3 and the stock account to 900.
            Assert.Equal(3m, Stock(i1));
            Assert.Equal(900m, Balance(stock));
        }

        [Fact]
        public void Returnable_quantities_are_the_asked_inspections_bought_less_returned_per_part()
        {
            string stock = Fixtures.Account(), s1 = Fixtures.Account();
            var insp = Inspection(Fixtures.Account(), Fixtures.Account());
            var other = Inspection(Fixtures.Account(), Fixtures.Account());
            var (i1, p1) = Part(0); var (i2, p2) = Part(0); var (i3, p3) = Part(0);
            // p2 is bought on two lines, 4 and 2, so its bought total is 6.
            Assert.True(int.Parse(Get("Inspection_Invoice_Purchase_Insert", ("json", Purchase("PI", insp.id, stock, (i1, p1, s1, 4, 10), (i2, p2, s1, 4, 10), (i2, p2, s1, 2, 10)).ToString()))) > 0);
            // A purchase for another inspection, whose part must not appear in this inspection's
            // returnable list.
            Assert.True(int.Parse(Get("Inspection_Invoice_Purchase_Insert", ("json", Purchase("PI", other.id, stock, (i3, p3, s1, 1, 10)).ToString()))) > 0);
            // Two returns: p1 once and then once more, p2 once.
            foreach (var ret in new[] { Purchase("PR", insp.id, stock, (i1, p1, s1, 1, 10), (i2, p2, s1, 1, 10)), Purchase("PR", insp.id, stock, (i1, p1, s1, 1, 10)) })
                Assert.True(int.Parse(Get("Inspection_Invoice_Purchase_Return_Insert", ("json", ret.ToString()))) > 0);
            var left = DataSet("Load_Inspection_Return_Purchase", ("json", Json(new { token = Token, insp_id = insp.id })))["Table2"];
            // Bought less returned: p1 4 - 2 = 2 and p2 6 - 1 = 5, with p3 absent; both sides are
            // sorted by part number because the rows' order is not checked.
            Assert.Equal(new[] { (p1, 2m), (p2, 5m) }.OrderBy(r => r.Item1), left.Select(r => ((string)r["prtno"], (decimal)r["total"])).OrderBy(r => r.Item1));
        }

        // A payment received against the inspection (InsertVoucher with insp_id): debit cash, credit the customer.
        static void Pay(int insp, string cash, string cust, decimal amount) => Assert.True(int.Parse(Get("InsertVoucher", ("json", Json(new { edate = "2026-03-17",
            amount = amount.ToString(), bopr = "", chq_no = "", chq_date = "", particular = "inspection paid", narration = "", debit = cash, credit = cust, e_type = "IP",
            t_type = "", insp_id = insp.ToString(), insp_inv_id = "", voucherno = "", posted = "1", system = "test", user = "test" })))) > 0);

        /// <summary>
        /// Runs a report operation filtered only by VIN and by a status such as "Paid", "Unpaid" or
        /// blank.
        /// </summary>
        static JObject Report(string op, string vin, string status) => DataSet(op, ("json", Json(new { token = Token, from = "", to = "", id = "", vn_num = vin, reg = "",
            phone = "", status, acode = "" })));

        [Fact]
        public void Job35_inspection_and_vehicle_reports_show_charges_invoice_payments_and_due()
        {
            string cust = Fixtures.Account(), income = Fixtures.Account(), sales = Fixtures.Account(), cash = Fixtures.Account();
            var insp = Inspection(cust, income);
            var (i1, p1) = Part();
            Order(insp.id, (i1, p1, 2, 100, 120));
            int invno = int.Parse(Get("Inspection_Invoice_Insert", ("json", Invoice(insp, cust, sales, income, 250, new[] { (i1, p1, 2m, 100m, 120m, 50m) }, ("wash", 25m)).ToString())));
            // A 500 payment tied to the inspection through insp_id.
            Pay(insp.id, cash, cust, 500);

            var load = DataSet("Inspection_Report_Load", ("json", Json(new { token = Token })));
            Assert.Contains(load["Table"], r => (string)r["reg_no"] == "R-" + insp.vin);
            // Filters Report_Inspection by the inspection's number in id, every other field blank.
            var f = JObject.FromObject(new { token = Token, index = "0", from = "", to = "", id = insp.vno.ToString(), reg_num = "", make = "", model = "", vn_num = "", variant = "",
                year = "", type = "", status = "", eng_no = "", colour = "", fuel_type = "", cat = "" });
            var row = Table("Report_Inspection", ("json", f.ToString())).Single();
            // Charges 1750, Discount the 250 paid on the invoice, Balance 1500; the Reg_No column
            // is expected to hold the VIN.
            Assert.Equal((insp.vin, 1750m, 250m, 1500m, invno), ((string)row["Reg_No"], (decimal)row["Charges"], (decimal)row["Discount"], (decimal)row["Balance"], (int)row["Invoice_No"]));
            // The "Foc" status leaves this credit inspection out.
            f["status"] = "Foc";
            Assert.Empty(Table("Report_Inspection", ("json", f.ToString())));

            var vload = DataSet("Vehicle_Report_Load", ("json", Json(new { token = Token })));
            Assert.Contains(vload["Table"], r => (string)r["chasis_no"] == insp.vin);
            var veh = Report("Report_Vehicle_Inspection", insp.vin, "");
            Assert.Equal("E-" + insp.vin, (string)veh["Table"].Single()["Engine_No"]);
            row = veh["Table1"].Single();
            // Pu_Amount is 2 x 100; Due is the fee balance plus the invoice less the payment, 1500
            // + 315 - 500 = 1315.
            Assert.Equal((200m, 315m, 500m, 1315m), ((decimal)row["Pu_Amount"], (decimal)row["Invoice"], (decimal)row["Paid"], (decimal)row["Due"]));
            row = Report("Report_Inspection_Profit", insp.vin, "")["Table"].Single();
            // The profit report splits parts (240) from labour (50 + 25 = 75), and its Due, 1500 +
            // 240 - 500 = 1240, leaves the labour out.
            Assert.Equal((240m, 75m, 500m, 1240m), ((decimal)row["Invoice"], (decimal)row["Labour"], (decimal)row["Paid"], (decimal)row["Due"]));
            // The payments popup finds the 500 both by inspection id with no VIN and by VIN with
            // id 0.
            foreach (var (id, vin) in new[] { (insp.id, ""), (0, insp.vin) })
            {
                var pay = DataSet("Report_Vehicle_Payments_Popup", ("json", Json(new { token = Token, insp_id = id, vn_number = vin })))["Table"].Single();
                Assert.Equal(500m, (decimal)pay["Amount"]);
                Assert.Equal(insp.id, (int)pay["id"]);
            }
        }

        [Fact]
        public void Paid_and_unpaid_filters_split_inspections_by_what_is_still_due()
        {
            string cust = Fixtures.Account(), income = Fixtures.Account(), sales = Fixtures.Account(), cash = Fixtures.Account();
            var (i1, p1) = Part();
            var paid = Inspection(cust, income);
            // Fully settled: the invoice pays the whole 1750 fee, and its 240 of parts is met by
            // the 240 payment next.
            Assert.True(int.Parse(Get("Inspection_Invoice_Insert", ("json", Invoice(paid, cust, sales, income, 1750, new[] { (i1, p1, 2m, 100m, 120m, 0m) }).ToString()))) > 0);
            Pay(paid.id, cash, cust, 240);
            // A second inspection with no invoice or payment still owes its 1750 fee.
            var due = Inspection(cust, income);
            foreach (var op in new[] { "Report_Vehicle_Inspection", "Report_Inspection_Profit" })
            {
                // The profit report returns its rows in Table, the vehicle report in Table1; under
                // "Paid" the settled inspection shows Due 0.
                Assert.Equal(0m, (decimal)Report(op, paid.vin, "Paid")[op == "Report_Inspection_Profit" ? "Table" : "Table1"].Single()["Due"]);
                // Under "Unpaid" the settled inspection's Table is empty, as the due one's is
                // under "Paid".
                Assert.Empty(Report(op, paid.vin, "Unpaid")["Table"]);
                Assert.Equal(1750m, (decimal)Report(op, due.vin, "Unpaid")[op == "Report_Inspection_Profit" ? "Table" : "Table1"].Single()["Due"]);
                Assert.Empty(Report(op, due.vin, "Paid")["Table"]);
            }
        }

        [Fact]
        public void Wrong_token_is_refused_and_unknown_invoices_are_not_deleted()
        {
            // Every inspection invoice, purchase, return and report operation answers "404" for a
            // wrong token.
            foreach (var op in new[] { "LoadInspectionInvoice", "Inspection_Invoice_Insert", "Inspection_Invoice_Update", "Inspection_Invoice_Delete", "Get_Inspection_Invoice",
                "Inspection_Print1", "Get_Inspection_Labour", "Find_Inspection_Invoice", "Load_Inspection_Purchase", "Inspection_Invoice_Purchase_Insert",
                "Inspection_Invoice_Purchase_Update", "Get_Inspection_Purchase_Invoice", "Inspection_Purchase_Invoice_Delete", "Inspection_Purchase_Invoice_Print",
                "Load_Inspection_Return_Purchase", "Inspection_Invoice_Purchase_Return_Insert", "Inspection_Invoice_Purchase_Return_Update",
                "Get_Inspection_Purchase_Return_Invoice", "Inspection_Purchase_Return_Invoice_Delete", "Inspection_Purchase_Return_Invoice_Print", "Inspection_Report_Load",
                "Report_Inspection", "Report_Inspection_Profit", "Vehicle_Report_Load", "Report_Vehicle_Inspection", "Report_Vehicle_Payments_Popup" })
                Assert.Equal("404", Get(op, ("json", Json(new { token = "wrong", insp_id = "0" }))));

            // Key and invoice number -1 match no document, so each delete answers "0" and nothing
            // is removed.
            var del = new { token = Token, key = -1, inv = -1, User = "test", System = "test", UserId = "1" };
            Assert.Equal("0", Get("Inspection_Invoice_Delete", ("json", Json(new { del.token, del.key, del.inv, Type = "IS", del.User, del.System,
                Master = "Inspection_Invoice_Master", Detail = "Inspection_Invoice_Detail" }))));
            Assert.Equal("0", Get("Inspection_Purchase_Invoice_Delete", ("json", Json(new { del.token, del.key, del.inv, Type = "PI", del.User, del.System, del.UserId }))));
            Assert.Equal("0", Get("Inspection_Purchase_Return_Invoice_Delete", ("json", Json(new { del.token, del.key, del.inv, Type = "PR", del.User, del.System, del.UserId }))));
            Assert.Empty(DataSet("Get_Inspection_Invoice", ("json", Json(new { token = Token, invoice_no = -1 })))["Table"]);
        }
    }
}
