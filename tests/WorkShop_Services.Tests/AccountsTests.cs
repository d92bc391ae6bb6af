/*
 * Runs the service's accounting calls end to end through the Client helpers and Fixtures. It
 * checks chart of accounts edits, balances, bank and journal vouchers, cheque tracking, ledgers,
 * period sheets, aging, and the refusals for missing or wrong tokens. Each test creates its own
 * accounts, so every balance it asserts starts from zero. Dates are offsets from a random
 * first-of-month day0 through Day. Balances read as debits minus credits, as the journal steps in
 * the first test show.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static WorkShop_Services.Tests.Client;

namespace WorkShop_Services.Tests
{
    // Chart of accounts, bank vouchers, general journal, ledgers and period sheets, aging and advances (issue 6).
    public class AccountsTests
    {
        // A month of its own, far from today, so that no other test's cash book closes our days.
        readonly DateTime day0 = new DateTime(2001 + Random.Shared.Next(20), 1 + Random.Shared.Next(12), 1);
        /// <summary>
        /// Gives an offset from day0 formatted as yyyy-MM-dd. Because day0 is the first of a month,
        /// Day(35) always lands in the following month.
        /// </summary>
        string Day(int days) => day0.AddDays(days).ToString("yyyy-MM-dd");

        /// <summary>
        /// Builds one voucher line. For BP the amount is a debit, with acode on the debit side and
        /// main on the credit side; for any other type, such as BR or RT, the two are swapped. For
        /// example, Line("BP", payee, main, 100m, ...) gives debit 100, d_code payee and c_code
        /// main. issued is passed through unchanged and stays null unless given.
        /// </summary>
        static object Line(string type, string acode, string main, decimal amount, string date, string bank = "", object issued = null) =>
            new { acode, desc = "line " + amount, debit = type == "BP" ? amount : 0, credit = type == "BP" ? 0 : amount, chequeno = Unique("Q"), chequedate = date,
                issued, Bank = bank, Chequetitle = "T", date, det = "d", type, mrd = "", d_code = type == "BP" ? acode : main, amount,
                c_code = type == "BP" ? main : acode, Posted = 1 };

        /// <summary>
        /// Posts voucher_insert and parses the reply as the entry number; a non-numeric reply fails
        /// the test at int.Parse.
        /// </summary>
        static int Voucher(string type, string main, string date, params object[] details) =>
            int.Parse(Get("voucher_insert", ("json", Json(new { type, person = "P", edate = date, maincode = main, UserName = "test", System_Name = "test", posted = 1, period = "p", details }))));

        /// <summary>
        /// Finds a voucher's idno from its entry number in voucher_list's Table1; Single fails
        /// unless exactly one row matches.
        /// </summary>
        static int VoucherId(string type, int entry) =>
            (int)DataSet("voucher_list", ("type", type))["Table1"].Single(r => (int)r["Entry"] == entry)["idno"];

        /// <summary>
        /// Reads balance from the first row GetBalance returns.
        /// </summary>
        static decimal Balance(string code) => (decimal)Table("GetBalance", ("token", Token), ("code", code))[0]["balance"];

        /// <summary>
        /// Empty from and to ask for the whole ledger, so every row for the code comes back in
        /// Table1.
        /// </summary>
        static JArray LedgerRows(string code) => (JArray)DataSet("GetLedger", ("code", Json(new { token = Token, code, from = "", to = "", sort = "asc" })))["Table1"];

        /// <summary>
        /// Two accounts under a fresh head get the codes head-00001 and head-00002, in that order.
        /// Journals then show balance as debit minus credit: a gains 500 and loses 200, ending at
        /// 300, while b ends at -300. LedgerDropDown reports b's balance as 300 in the Credit
        /// column. Account_Transfer then moves a's whole balance to c.
        /// </summary>
        [Fact]
        public void Job6_chart_of_accounts_add_edit_list_balance_and_transfer()
        {
            string head = Fixtures.Head();
            string a = Fixtures.Account("A " + head, head), b = Fixtures.Account("B " + head, head), c = Fixtures.Account();
            Assert.Equal(head + "-00001", a);
            Assert.Equal(head + "-00002", b);

            var edit = new { token = Token, action = "edit", code = a, parent = head, name = "A2 " + head, date = "2020-02-02", balance = "10", type = "Customer",
                iden = "OTAC", nat = "Assets", limit = "6000", person = "Bob", bank = "", s_user = "t", User = "t", UserId = "1" };
            Assert.Equal("1", Get("AddAc", ("json", Json(edit))));
            Assert.Contains(Table("GetAccount", ("token", Token), ("json", "")), r => (string)r["title"] == "A2 " + head && r["code"].ToString().Trim() == a);
            Assert.Contains(Table("List_Accounts"), r => (string)r["Title"] == "A2 " + head);

            Assert.Equal(0m, Balance(a));
            Assert.True(int.Parse(Fixtures.Journal(a, b, 500m, Day(1))) > 0);
            Assert.Equal(500m, Balance(a));
            Assert.True(int.Parse(Fixtures.Journal(b, a, 200m, Day(2))) > 0);
            Assert.Equal(300m, Balance(a));
            Assert.Equal(-300m, Balance(b));
            var info = Table("Account_Info2", ("json", Json(new { token = Token, ac = a }))).Single();
            Assert.Equal(300m, (decimal)info["Balance"]);
            Assert.Equal(6000m, (decimal)info["d_limit"]);
            var drop = DataSet("LedgerDropDown", ("token", Token))["Table"];
            Assert.Equal(300m, (decimal)drop.Single(r => r["code"].ToString().Trim() == a)["Debit"]);
            Assert.Equal(300m, (decimal)drop.Single(r => r["code"].ToString().Trim() == b)["Credit"]);

            Assert.Equal("1", Get("Account_Transfer", ("json", Json(new { token = Token, from = a, to = c }))));
            Assert.Equal(0m, Balance(a));
            Assert.Equal(300m, Balance(c));
        }

        /// <summary>
        /// With an empty token each call answers "In-Valid", and the refused transfer leaves a's
        /// balance at 50. A code containing an apostrophe returns no rows rather than an error.
        /// </summary>
        [Fact]
        public void Account_calls_without_the_token_are_refused_and_a_code_with_an_apostrophe_finds_nothing()
        {
            string a = Fixtures.Account(), c = Fixtures.Account();
            Assert.True(int.Parse(Fixtures.Journal(a, c, 50m, Day(1))) > 0);
            Assert.Equal("In-Valid", Get("Account_Transfer", ("json", Json(new { token = "", from = a, to = c }))));
            Assert.Equal(50m, Balance(a));
            Assert.Equal("In-Valid", Get("GetBalance", ("token", ""), ("code", a)));
            Assert.Equal("In-Valid", Get("LedgerDropDown", ("token", "")));
            Assert.Equal("In-Valid", Get("Account_Info2", ("json", Json(new { token = "", ac = a }))));
            Assert.Equal("In-Valid", Get("LedgerInvoice", ("json", Json(new { token = "", Master = "Sales_Master", Child = "Sales_Detail", invoice_no = "1" }))));
            Assert.Empty(Table("Account_Info2", ("json", Json(new { token = Token, ac = "O'Brien" }))));
        }

        /// <summary>
        /// Adds a bank through IList_Json_Insert and reads its code back by name from
        /// voucher_list's Table2; the name must be unique for Single to pass.
        /// </summary>
        static string NewBank(string name)
        {
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, data = name })), ("table", "bank")));
            return (string)DataSet("voucher_list", ("type", "BP"))["Table2"].Single(r => (string)r["name"] == name)["code"];
        }

        /// <summary>
        /// Two BP lines of 250.5 and 100 post to the payee's ledger with type BP and the voucher's
        /// entry as ref. The amounts are sorted before comparing because row order is not asserted.
        /// The update replaces both lines with a single 300 line, leaving main at -300. The delete
        /// removes the lines and the ledger rows and returns the entry number.
        /// </summary>
        [Fact]
        public void Job7_bank_vouchers_insert_read_update_report_and_delete()
        {
            string bankName = Unique("Bank "), bank = NewBank(bankName);
            string main = Fixtures.Account(), payee = Fixtures.Account();

            int entry = Voucher("BP", main, Day(2), Line("BP", payee, main, 250.5m, Day(2), bank), Line("BP", payee, main, 100m, Day(3), bank));
            Assert.True(entry > 0);
            int id = VoucherId("BP", entry);
            var lines = Table("voucher_entry", ("entry", id), ("type", "BP"));
            Assert.Equal(new[] { 100m, 250.5m }, lines.Select(r => (decimal)r["debit"]).OrderBy(x => x));
            Assert.Equal(new[] { 100m, 250.5m }, LedgerRows(payee).Select(r => (decimal)r["debit"]).OrderBy(x => x));
            Assert.All(LedgerRows(payee), r => { Assert.Equal("BP", r["type"].ToString().Trim()); Assert.Equal(entry, (int)r["ref"]); });

            var chq = Table("report_chq", ("json", Json(new { token = Token, index = "1", from = "", to = "", chq_from = "", chq_to = "", bank = "", debit_ac = "", credit_ac = "", chq = "", amount = "-1" })));
            // Both lines drawn on this test's bank appear in the cheque report with index 1.
            Assert.Equal(2, chq.Count(r => (string)r["Bank"] == bankName));

            // entryno comes from the first line's entry2, and idno with voucher_no identify the
            // voucher being replaced.
            var upd = new { type = "BP", person = "P2", edate = Day(4), maincode = main, UserName = "t", System_Name = "t", posted = 1, period = "p",
                entryno = (int)lines[0]["entry2"], voucher_no = entry, idno = id, details = new[] { Line("BP", payee, main, 300m, Day(4), bank) } };
            Assert.Equal(entry.ToString(), Get("voucher_update", ("json", Json(upd))));
            Assert.Equal(300m, (decimal)Table("voucher_entry", ("entry", id), ("type", "BP")).Single()["debit"]);
            Assert.Equal(300m, (decimal)LedgerRows(payee).Single()["debit"]);
            Assert.Equal(-300m, Balance(main));

            Assert.Equal(entry.ToString(), Get("voucher_delete", ("json", Json(new { idno = id, voucher = entry, type = "BP", UserName = "t", System = "t" }))));
            Assert.Empty(Table("voucher_entry", ("entry", id), ("type", "BP")));
            Assert.Empty(LedgerRows(payee));
        }

        /// <summary>
        /// A journal of 120.25 is found by a date window around Day(5) together with its debit
        /// account. UpdateVoucher with amount 130 replaces the ledger post rather than adding one,
        /// so dr still has a single row. Deleting returns the journal number once; a second delete
        /// of the same key returns "0".
        /// </summary>
        [Fact]
        public void Job8_general_journal_insert_list_update_and_delete()
        {
            string dr = Fixtures.Account(), cr = Fixtures.Account();
            int gj = int.Parse(Fixtures.Journal(dr, cr, 120.25m, Day(5), "first"));
            var filter = new { token = Token, records = "", from = Day(0), to = Day(27), entry = "", vouhcherno = "", debit = dr, credit = "", netamount = "" };
            var row = Table("GetGeneralEntries", ("json", Json(filter))).Single();
            Assert.Equal(120.25m, (decimal)row["dramt"]);
            Assert.Equal("first", (string)row["prtclar"]);
            int key = (int)row["key_pk"];
            Assert.Equal(gj, (int)Table("GetGeneralEntriesByCode", ("key", key)).Single()["gjno"]);
            Assert.Contains(DataSet("LoadGeneral", ("token", Token))["Table"], r => (int)r["key_pk"] == key);

            var upd = new { id = key.ToString(), invno = gj.ToString(), edate = Day(6), amount = "130", bopr = "Cash", chq_no = "", chq_date = "", particular = "second",
                narration = "n", debit = dr, credit = cr, e_type = "GJ", t_type = "Transfer", insp_id = "", insp_inv_id = "", voucherno = (string)row["vchr_no"], posted = "1", system = "t", user = "t" };
            Assert.Equal(key.ToString(), Get("UpdateVoucher", ("json", Json(upd))));
            var master = DataSet("GetVouchers", ("json", Json(new { token = Token, id = key })))["Table"].Single();
            Assert.Equal(130m, (decimal)master["cramt"]);
            Assert.Equal("second", (string)master["prtclar"]);
            var post = LedgerRows(dr).Single();
            Assert.Equal(130m, (decimal)post["debit"]);
            Assert.Equal("GJ", post["type"].ToString().Trim());

            Assert.Equal(gj.ToString(), Get("GeneralVoucher_Delete", ("jsondata", Json(new { inv = gj, key, User = "t", System = "t", Type = "GJ" }))));
            Assert.Empty(Table("GetGeneralEntriesByCode", ("key", key)));
            Assert.Empty(LedgerRows(dr));
            Assert.Equal("0", Get("GeneralVoucher_Delete", ("jsondata", Json(new { inv = gj, key, User = "t", System = "t", Type = "GJ" }))));
        }

        // Customer a and supplier b: a journal before the period (a dr 300), a sales invoice in it (a dr 1000 / b cr 1000)
        // and a journal a month later (b dr 130 / a cr 130).
        (string a, string b, string city, int invoiceKey, string aTitle) Books()
        {
            // The city is created first so the account can be placed in it; Aging and the by-city
            // Transaction_Detail read it back.
            string city = Unique("C"), aTitle = Unique("A ");
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, id = "", code = city, name = city, head = "" })), ("table", "city")));
            string a = Fixtures.Account(aTitle, city: city), b = Fixtures.Account();
            Assert.NotEqual("", Fixtures.Journal(a, b, 300m, Day(-10)));
            var inv = new { token = Token, Master = "Sales_Master", Detail = "Sales_Detail", User = "t", System = "t", Type = "SI", edate = Day(5), UserId = "1",
                remarks = "", invtype = "Credit", vno = "", debit = a, credit = b, days = "10", duedate = Day(15), gross = "1000", disc_amt = "0", disc_per = "0",
                freight = "0", courier = "0", net_amt = "1000", gst_per = "0", gst_val = "0", gstnet = "1000", it_per = "0", it_val = "0", itnet = "1000", total = "1000",
                qty = "2", closed = "0", collection = "0", balance = "1000",
                Child = new[] { new { sno = 1, item = 0, partno = "P1", brand = "B", desc = "part", sub = "", qty = 2, rate = 500, amount = 1000, disc_rate = 0, disc_per = 0,
                    disc_amt = 0, net_amt = 1000, rec = 0, loose_rec = 0, iss = 2, loose_iss = 0, acode = a } },
                Ledger = new[] { new { edate = Day(5), description = "sale", details = "sale", type = "SI", mrd = "", d_acode = a, d_amt = 1000, c_acode = b, c_amt = 1000, per = "p", posted = 1 } } };
            // Invoice_Insert answers with the new master key, which Job10 then looks up in
            // Report_Aging.
            int key = int.Parse(Get("Invoice_Insert", ("json", Json(inv))));
            Assert.True(key > 0);
            Assert.NotEqual("", Fixtures.Journal(b, a, 130m, Day(35)));
            return (a, b, city, key, aTitle);
        }

        /// <summary>
        /// Within Day(0) to Day(40) the ledger opens with BALANCE BF 300 from the journal at
        /// Day(-10), followed by the sale and the journal in ascending order. The running balance
        /// goes 300 + 1000 = 1300, then 1300 - 130 = 1170. WeeklySheet gives the same split:
        /// opening 300, sales 1000, other credits 130, ending 1170.
        /// </summary>
        [Fact]
        public void Job9_ledgers_and_period_sheets_carry_balances()
        {
            var (a, b, city, _, aTitle) = Books();
            var gl = DataSet("GetLedger", ("code", Json(new { token = Token, code = a, from = Day(0), to = Day(40), sort = "asc" })));
            var rows = (JArray)gl["Table1"];
            Assert.Equal("BALANCE BF", (string)rows[0]["description"]);
            Assert.Equal(300m, (decimal)rows[0]["debit"]);
            Assert.Equal(new[] { "SI", "GJ" }, rows.Skip(1).Select(r => r["type"].ToString().Trim()));
            int invoiceNo = (int)rows[1]["ref"];

            // Ledger is keyed by the account's idno from GetLedger's Table, not by its code; the
            // credit row has a null debit.
            int idno = (int)gl["Table"][0]["idno"];
            var led = Table("Ledger", ("code", idno), ("from", Day(0)), ("to", Day(40))).OrderBy(r => (DateTime)r["edate"]).ToList();
            Assert.Equal(new decimal?[] { 1000m, null }, led.Select(r => (decimal?)r["debit"]));
            Assert.Equal(new[] { 1300m, 1170m }, led.Select(r => (decimal)r["balance"]));

            var inv = Table("LedgerInvoice", ("json", Json(new { token = Token, Master = "Sales_Master", Child = "Sales_Detail", invoice_no = invoiceNo }))).Single();
            Assert.Equal(2m, (decimal)inv["qty"]);
            Assert.Equal(a, inv["acode"].ToString().Trim());

            var week = Table("WeeklySheet", ("json", Json(new { token = Token, ac = new[] { new { code = a } }, from = Day(0), to = Day(40) }))).Single();
            Assert.Equal(new[] { 300m, 1000m, 0m, 130m, 1170m }, new[] { "Opening", "Sales", "other_dr", "other_cr", "Ending_bl" }.Select(k => (decimal)week[k]));

            // Transaction_Detail groups by yyyyMM: the sale at Day(5) falls in day0's month and
            // the 130 journal at Day(35) in the next one. Rows with sno 0 carry the opening
            // balance, and rows with sno 1 carry the movements.
            string p1 = day0.ToString("yyyyMM"), p2 = day0.AddDays(35).ToString("yyyyMM");
            var months = Table("Transaction_Detail", ("json", Json(new { token = Token, ac = new[] { new { code = a }, new { code = b } }, from = Day(0), to = Day(40), index = "0" })));
            var mine = months.Where(r => (string)r["NAME"] == aTitle).ToList();
            Assert.Equal(300m, (decimal)mine.Single(r => (string)r["Year"] == p1 && (int)r["sno"] == 0)["Opening"]);
            Assert.Equal(1000m, (decimal)mine.Single(r => (string)r["Year"] == p1 && (int)r["sno"] == 1)["Debit"]);
            Assert.Equal(130m, (decimal)mine.Single(r => (string)r["Year"] == p2 && (int)r["sno"] == 1)["Credit"]);
            // With index 1, rows are grouped by the account's city; there the later month's Diff
            // is 0 debit minus 130 credit.
            var byCity = Table("Transaction_Detail", ("json", Json(new { token = Token, ac = new[] { new { code = a } }, from = Day(0), to = Day(40), index = "1" })));
            Assert.Equal(-130m, (decimal)byCity.Single(r => (string)r["NAME"] == city && (string)r["Year"] == p2 && (int)r["sno"] == 1)["Diff"]);
        }

        /// <summary>
        /// a's balance of 1170 is reported as DR and is left out when only credit balances are
        /// asked for. b's balance is -300 - 1000 + 130 = -1170, shown as 1170 in Credit.
        /// Report_Aging with a due date cutoff of Day(20) includes the invoice due at Day(15), with
        /// its full 1000 and its days counted from Day(15) to today.
        /// </summary>
        [Fact]
        public void Job10_aging_and_advances()
        {
            var (a, b, city, key, _) = Books();
            object Filter(string account, int index, string status) => Json(new { token = Token, iden = "", city = "", market = "", account, index = index.ToString(), status });
            var dr = Table("Aging", ("json", Filter(a, 0, "Both"))).Single();
            Assert.Equal(1170m, (decimal)dr["Debit"]);
            Assert.Equal("DR", (string)dr["type"]);
            Assert.Equal(city, (string)dr["City"]);
            Assert.Empty(Table("Aging", ("json", Filter(a, 0, "Credit"))));
            Assert.Equal(1170m, (decimal)Table("Aging", ("json", Filter(a, 1, "All"))).Single()["Debit"]);
            Assert.Equal(1170m, (decimal)Table("Aging", ("json", Filter(b, 2, "All"))).Single()["Credit"]);
            Assert.Contains(DataSet("LoadAging")["Table"], r => (string)r["code"] == city);

            var due = Table("Report_Aging", ("json", Json(new { token = Token, invoice_date = "", due_date = Day(20), marked = "0", type = "Credit" }))).Single(r => (int)r["key_pk"] == key);
            Assert.Equal(1000m, (decimal)due["balance"]);
            Assert.Equal((DateTime.Today - day0.AddDays(15)).Days, (int)due["days"]);

            // Only this 75 entry carries transaction type AD, so the advance report for a returns
            // it alone.
            Assert.NotEqual("", Fixtures.Journal(a, b, 75m, Day(3), "advance", "AD"));
            var adv = Table("Report_AdvancePayment", ("json", Json(new { token = Token, acode = a, from = Day(0), to = Day(40), sort = "asc" }))).Single();
            Assert.Equal(75m, (decimal)adv["Entry Amount"]);
            Assert.Equal("advance", (string)adv["Particulars"]);
        }

        /// <summary>
        /// A 400 cheque received from the customer is passed on to the supplier through issued and
        /// then returned through RT, leaving only the 250 cheque in hand. The received line's
        /// Issued and the paid line's Paid each end up holding their own line's id. main's balance
        /// rises to 400 + 250 = 650, drops 400 for the payment and regains 400 on the return, while
        /// the supplier nets to 0.
        /// </summary>
        [Fact]
        public void Cheques_received_paid_on_and_returned_move_out_of_hand()
        {
            string bankName = Unique("Bank "), bank = NewBank(bankName), customer = Unique("Cu "), supplier = Unique("Su ");
            string main = Fixtures.Account(), cu = Fixtures.Account(customer), su = Fixtures.Account(supplier);
            int br = VoucherId("BR", Voucher("BR", main, Day(1), Line("BR", cu, main, 400m, Day(1), bank), Line("BR", cu, main, 250m, Day(1), bank)));
            int received = (int)Table("voucher_entry", ("entry", br), ("type", "BR")).Single(r => (decimal)r["credit"] == 400m)["id"];
            int bp = VoucherId("BP", Voucher("BP", main, Day(2), Line("BP", su, main, 400m, Day(2), bank, received)));
            var paid = Table("voucher_entry", ("entry", bp), ("type", "BP")).Single();
            Voucher("RT", main, Day(3), Line("RT", su, main, 400m, Day(3), bank, (int)paid["Id"]));

            object Report(int index) => Json(new { token = Token, index = index.ToString(), from = "", to = "", chq_from = "", chq_to = "", bank, debit_ac = main, credit_ac = "", chq = "", amount = "-1" });
            Assert.Equal(250m, (decimal)Table("report_chq", ("json", Report(0))).Single()["Amount"]);
            Assert.Equal(received, (int)Table("voucher_entry", ("entry", br), ("type", "BR")).Single(r => (decimal)r["credit"] == 400m)["Issued"]);
            var chain = Table("report_chq", ("json", Report(1))).Single(r => (string)r["Bank"] == bankName);
            Assert.Equal(customer, (string)chain["Rec_From"]);
            Assert.Equal(supplier, (string)chain["Return_From"]);
            Assert.Equal(400m, (decimal)Table("report_chq", ("json", Report(2))).Single()["Amount"]);
            Assert.Equal((int)paid["Id"], (int)Table("voucher_entry", ("entry", bp), ("type", "BP")).Single()["Paid"]);
            Assert.Equal(650m, Balance(main));
            Assert.Equal(0m, Balance(su));
        }

        /// <summary>
        /// A cash book entry for Day(7) that lists the journal closes that day. A further journal
        /// dated Day(7) is answered with "-2" and not posted, while Day(8) still posts, so dr's
        /// balance is 40 + 10 = 50.
        /// </summary>
        [Fact]
        public void A_day_closed_by_the_cash_book_refuses_journal_entries()
        {
            string dr = Fixtures.Account(), cr = Fixtures.Account();
            Assert.True(int.Parse(Fixtures.Journal(dr, cr, 40m, Day(7))) > 0);
            int key = (int)Table("GetGeneralEntries", ("json", Json(new { token = Token, records = "", from = "", to = "", entry = "", vouhcherno = "", debit = dr, credit = "", netamount = "" }))).Single()["key_pk"];
            var book = new { token = Token, User = "t", System = "t", UserId = "1", edate = Day(7), opening = "0", debit = "40", credit = "0", closing = "40", tally = "1",
                Child = new[] { new { sno = 1, acode = dr, dscr = "cash", debit = 40, credit = 0, gjno = key } } };
            Assert.True(int.Parse(Get("Voucher_CashBook_Insert", ("json", Json(book)))) > 0);
            Assert.Equal(40m, (decimal)DataSet("GetVouchers", ("json", Json(new { token = Token, id = key })))["Table1"].Single()["debit"]);

            Assert.Equal("-2", Fixtures.Journal(dr, cr, 10m, Day(7)));
            Assert.True(int.Parse(Fixtures.Journal(dr, cr, 10m, Day(8))) > 0);
            Assert.Equal(50m, Balance(dr));
        }

        /// <summary>
        /// Aging with no request at all, and the sheets with a request that lacks a token, all
        /// answer "In-Valid".
        /// </summary>
        [Fact]
        public void Account_reports_without_the_token_are_refused()
        {
            string a = Fixtures.Account();
            Assert.Equal("In-Valid", Get("Aging"));
            Assert.Equal("In-Valid", Get("WeeklySheet", ("json", Json(new { ac = new[] { new { code = a } }, from = Day(0), to = Day(40) }))));
            Assert.Equal("In-Valid", Get("Transaction_Detail", ("json", Json(new { ac = new[] { new { code = a } }, from = Day(0), to = Day(40), index = "1" }))));
        }

        /// <summary>
        /// A wrong token makes AddAc, GetAccount and GetVouchers answer "404", and no account
        /// appears under the fresh head. An update or delete naming idno -1 answers "0" and posts
        /// nothing to the payee's ledger.
        /// </summary>
        [Fact]
        public void A_wrong_token_or_an_unknown_number_changes_nothing()
        {
            string head = Fixtures.Head();
            Assert.Equal("404", Get("AddAc", ("json", Json(new { token = "wrong", parent = head, action = "add" }))));
            Assert.DoesNotContain(Table("GetAccount", ("token", Token), ("json", "")), r => r["code"].ToString().StartsWith(head + "-"));
            Assert.Equal("404", Get("GetAccount", ("token", "wrong"), ("json", "")));
            Assert.Equal("404", Get("GetVouchers", ("json", Json(new { token = "wrong", id = 1 }))));

            string main = Fixtures.Account(), payee = Fixtures.Account();
            var upd = new { type = "BP", person = "P", edate = Day(1), maincode = main, UserName = "t", System_Name = "t", posted = 1, period = "p",
                entryno = 0, voucher_no = 0, idno = -1, details = new[] { Line("BP", payee, main, 5m, Day(1)) } };
            Assert.Equal("0", Get("voucher_update", ("json", Json(upd))));
            Assert.Equal("0", Get("voucher_delete", ("json", Json(new { idno = -1, voucher = -1, type = "BP", UserName = "t", System = "t" }))));
            Assert.Empty(LedgerRows(payee));
        }
    }
}
