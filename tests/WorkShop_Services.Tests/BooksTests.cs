/*
 * Drives the running service's cash-book and parts-book voucher operations end to end through the
 * Client helpers Get, Table and DataSet. Cash-book tests make two fresh accounts and set one as
 * the company's cash in hand. They then post journal entries on it and pull the day's unbooked
 * cash lines. Only after that do they insert a book built by Book and Lines, so the order is
 * journal, then Unbooked, then insert. Parts-book tests build their payloads with Part and Parts.
 * All state lives in the service's database, and the assembly runs tests one at a time, so voucher
 * numbers come out consecutive.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static WorkShop_Services.Tests.Client;

namespace WorkShop_Services.Tests
{
    // Cash book and parts book (issue 7).
    public class BooksTests
    {
        // A month of its own, after every other area's dates, so that the days and the report ranges hold only our books.
        readonly DateTime day0 = new DateTime(2101 + Random.Shared.Next(80), 1 + Random.Shared.Next(12), 1);
        /// <summary>
        /// xUnit makes a new instance for each test, so each test draws its own month; day0 is the
        /// 1st, and the offsets used (0 to 6) stay inside it, e.g. Day(3) of 2150-03-01 is
        /// "2150-03-04".
        /// </summary>
        string Day(int days) => day0.AddDays(days).ToString("yyyy-MM-dd");

        /// <summary>
        /// The posting answers with the new entry's key as a string, which must parse to a positive
        /// number.
        /// </summary>
        static void Journal(string debit, string credit, decimal amount, string date, string particular) =>
            Assert.True(int.Parse(Fixtures.Journal(debit, credit, amount, date, particular)) > 0);

        // companysetup.cash_in_hnd (IList_Json_Update "CompanySetup"), keeping the other fields as they are
        static void CashInHand(string code)
        {
            // Print with id 0 still returns the company setup in Table1, so its current fields can
            // be sent back unchanged.
            var c = (JObject)DataSet("Voucher_CashBook_Print", ("json", Json(new { token = Token, id = 0 })))["Table1"][0];
            // The print columns go back under the update's own names (stregno as stno, ntnno as
            // ntno, image_saving as logo); the update answers "1" on success.
            Assert.Equal("1", Get("IList_Json_Update", ("json", Json(new { token = Token, name = c["name"], address = c["address"], stno = c["stregno"], ntno = c["ntnno"],
                ystart = c["yearstart"], yend = c["yearend"], contactno = c["contactno"], logo = c["image_saving"], doc_db = c["doc_db"], cash_in_hnd = code })), ("table", "CompanySetup")));
        }

        // the day's journal entries on cash not yet in the cash book, as cash-book lines
        static JArray Unbooked(string date) => Table("Voucher_CashBook_ByDate", ("json", Json(new { token = Token, edate = date })));
        /// <summary>
        /// Numbers the lines from 1 in the rows' order and carries each journal key as gjno, the
        /// link that takes that entry off the unbooked list once saved.
        /// </summary>
        static object[] Lines(JArray rows) => rows.Select((r, i) => (object)new { sno = i + 1, acode = r["code"].ToString().Trim(), dscr = (string)r["prtclar"],
            debit = (decimal)r["debit"], credit = (decimal)r["credit"], gjno = (int)r["key_pk"] }).ToArray();

        /// <summary>
        /// Amounts go as invariant-culture strings, so the decimal point is "." on any machine;
        /// closing is derived, e.g. opening 100, debit 700, credit 50 gives "750"; id and vno stay
        /// 0 for an insert.
        /// </summary>
        static object Book(string date, decimal opening, decimal debit, decimal credit, int tally, object[] lines, int id = 0, int vno = 0) =>
            new { token = Token, User = "t", System = "t", UserId = "1", id, vno, edate = date, opening = opening.ToString(CultureInfo.InvariantCulture),
                debit = debit.ToString(CultureInfo.InvariantCulture), credit = credit.ToString(CultureInfo.InvariantCulture),
                closing = (opening + debit - credit).ToString(CultureInfo.InvariantCulture), tally = tally.ToString(), Child = lines };

        /// <summary>
        /// The closing of the single row returned, or 0 when there is none; more than one row fails
        /// Single.
        /// </summary>
        static decimal Opening() => Table("Voucher_CashBook_Opening", ("json", Json(new { token = Token }))).Select(r => (decimal)r["closing"]).DefaultIfEmpty(0m).Single();

        /// <summary>
        /// The Load list is in Table1; Single fails if the voucher number is absent or appears
        /// twice.
        /// </summary>
        static int CashBookId(int vno) => (int)DataSet("Voucher_CashBook_Load", ("token", Token))["Table1"].Single(r => (int)r["vno"] == vno)["id"];
        /// <summary>
        /// Table holds the book's header, Table1 its lines and Table2 the next day's book, as the
        /// tests below read them.
        /// </summary>
        static JObject CashEntry(int id) => DataSet("Voucher_CashBook_ByEntry", ("json", Json(new { token = Token, id, edate = "" })));
        /// <summary>
        /// Index 0 gives one row per voucher with a Closing; index 1 gives the lines with their
        /// dscr.
        /// </summary>
        static JArray CashReport(int index, string from, string to) => Table("Voucher_CashBook_Report", ("json", Json(new { token = Token, index, from, to })));
        // the summary report's balance brought forward: the row with no voucher
        static JToken BroughtForward(JArray report) => report.Single(r => (int?)r["vno"] == null);

        // A day's cash book: its lines from the day's journal, read back, printed, edited, reported and deleted.
        [Fact]
        public void Job11_cash_book_day_from_the_journal_read_edit_report_delete()
        {
            string cash = Fixtures.Account(), sales = Fixtures.Account();
            CashInHand(cash);
            // Two receipts and one payment on the same day: debits 700, credits 50, net 650.
            Journal(cash, sales, 500m, Day(0), "r500");
            Journal(cash, sales, 200m, Day(0), "r200");
            Journal(sales, cash, 50m, Day(0), "p50");
            var rows = new JArray(Unbooked(Day(0)).OrderBy(r => (int)r["key_pk"]));   // in the journal's order (the query leaves them unordered)
            // Debit and credit are as the cash account sees them, while code is the other side of
            // the entry (checked next).
            Assert.Equal(new[] { "r500:500:0", "r200:200:0", "p50:0:50" }, rows.Select(r => $"{r["prtclar"]}:{(decimal)r["debit"]:0}:{(decimal)r["credit"]:0}"));
            Assert.All(rows, r => Assert.Equal(sales, r["code"].ToString().Trim()));

            // Read before the insert, since the insert moves the opening on to this book's
            // closing.
            decimal opening = Opening();
            // Insert answers with the new voucher number.
            int vno = int.Parse(Get("Voucher_CashBook_Insert", ("json", Json(Book(Day(0), opening, 700m, 50m, 1, Lines(rows))))));
            Assert.True(vno > 0);
            int id = CashBookId(vno);
            // Once booked, none of the day's entries is left unbooked.
            Assert.Empty(Unbooked(Day(0)));
            Assert.Equal(opening + 650m, Opening());

            var entry = CashEntry(id);
            Assert.Equal(opening + 650m, (decimal)entry["Table"].Single()["closing"]);
            // Lines come back in sno order; the payment has debit 0.
            Assert.Equal(new[] { 500m, 200m, 0m }, entry["Table1"].Select(r => (decimal)r["debit"]));
            // Each saved line's invoice_no matches the gjno of the row it came from, in the same
            // order.
            Assert.Equal(rows.Select(r => (int)r["gjno"]), entry["Table1"].Select(r => (int)r["invoice_no"]));
            // With id 0 the lookup goes by date instead and finds this day's book.
            Assert.Equal(id, (int)DataSet("Voucher_CashBook_ByEntry", ("json", Json(new { token = Token, id = 0, edate = Day(0) })))["Table"].Single()["id"]);
            var print = DataSet("Voucher_CashBook_Print", ("json", Json(new { token = Token, id })));
            // Print's Table holds one row per line of the voucher.
            Assert.Equal(3, print["Table"].Count(r => (int)r["vno"] == vno));
            Assert.Equal(cash, print["Table1"][0]["cash_in_hnd"].ToString().Trim());
            // the report's lines (and its Balance B/F, a union all) come in no set order
            Assert.Equal(new[] { "Balance B/F", "p50", "r200", "r500" }, CashReport(1, Day(0), Day(0)).Select(r => (string)r["dscr"]).OrderBy(d => d, StringComparer.Ordinal));

            // the 200 taken out of the day: it is unbooked again
            Assert.Equal(vno.ToString(), Get("Voucher_CashBook_Update", ("json", Json(Book(Day(0), opening, 500m, 50m, 1, Lines(new JArray(rows[0], rows[2])), id, vno)))));
            // Only r500 and p50 are kept: debit 500, credit 50, so the closing falls to opening +
            // 450.
            Assert.Equal(2, CashEntry(id)["Table1"].Count());
            Assert.Equal(opening + 450m, (decimal)CashEntry(id)["Table"].Single()["closing"]);
            Assert.Equal("r200", (string)Unbooked(Day(0)).Single()["prtclar"]);

            // Delete answers with the deleted voucher number.
            Assert.Equal(vno.ToString(), Get("Voucher_CashBook_Delete", ("json", Json(new { token = Token, User = "t", System = "t", UserId = "1", vno, id }))));
            Assert.Empty(CashEntry(id)["Table"]);
            // All three journal entries become unbooked again.
            Assert.Equal(3, Unbooked(Day(0)).Count);
        }

        // The next day opens with the last closing; Valid and ByEntry lead to the next day; the report brings forward only tallied days.
        [Fact]
        public void Cash_book_days_chain_their_balances_and_lead_to_the_next_day()
        {
            string cash = Fixtures.Account(), sales = Fixtures.Account();
            CashInHand(cash);
            // One entry per day: +300, -120, +70.
            Journal(cash, sales, 300m, Day(1), "d1");
            Journal(sales, cash, 120m, Day(2), "d2");
            Journal(cash, sales, 70m, Day(3), "d3");
            decimal open1 = Opening();
            int vno1 = int.Parse(Get("Voucher_CashBook_Insert", ("json", Json(Book(Day(1), open1, 300m, 0m, 1, Lines(Unbooked(Day(1))))))));
            decimal open2 = Opening();
            Assert.Equal(open1 + 300m, open2);
            int vno2 = int.Parse(Get("Voucher_CashBook_Insert", ("json", Json(Book(Day(2), open2, 0m, 120m, 1, Lines(Unbooked(Day(2))))))));
            // Day 3 is saved untallied (tally 0).
            int vno3 = int.Parse(Get("Voucher_CashBook_Insert", ("json", Json(Book(Day(3), Opening(), 70m, 0m, 0, Lines(Unbooked(Day(3))))))));
            // Consecutive numbers hold only because no other test inserts in between.
            Assert.Equal(new[] { vno1 + 1, vno1 + 2 }, new[] { vno2, vno3 });
            // Opening follows the last book even untallied: open1 + 300 - 120 + 70.
            Assert.Equal(open1 + 250m, Opening());
            int id1 = CashBookId(vno1), id2 = CashBookId(vno2), id3 = CashBookId(vno3);

            // Valid answers with the next book's id as a string, and "" when there is none.
            Assert.Equal(id2.ToString(), Get("Voucher_CashBook_Valid", ("json", Json(new { token = Token, id = id1.ToString() }))));
            Assert.Equal(id3, (int)CashEntry(id2)["Table2"].Single()["id"]);
            Assert.Equal("", Get("Voucher_CashBook_Valid", ("json", Json(new { token = Token, id = id3.ToString() }))));
            Assert.Empty(CashEntry(id3)["Table2"]);

            // from day 1 to day 3: the balance before day 1, then days 1 and 2 (day 3 is not tallied)
            // (the report's rows, the balance a union all with the days, come in no set order)
            var report = CashReport(0, Day(1), Day(3));
            // OrderBy puts the null voucher of the brought-forward row first; day 3 is missing
            // because it is untallied.
            Assert.Equal(new int?[] { null, vno1, vno2 }, report.Select(r => (int?)r["vno"]).OrderBy(v => v));
            decimal bf = (decimal?)BroughtForward(report)["Closing"] ?? 0m; // NULL when no tallied day comes before
            // Starting at day 2 brings day 1's +300 forward.
            Assert.Equal(bf + 300m, (decimal)BroughtForward(CashReport(0, Day(2), Day(3)))["Closing"]);
            // An empty upper bound still works; starting at day 3 brings forward 300 - 120 = 180.
            Assert.Equal(bf + 180m, (decimal)BroughtForward(CashReport(0, Day(3), ""))["Closing"]);
            var lines = CashReport(1, Day(2), Day(3));
            Assert.Equal(new[] { "Balance B/F", "d2" }, lines.Select(r => (string)r["dscr"]).OrderBy(d => d, StringComparer.Ordinal));
            Assert.Equal(120m, (decimal)lines.Single(r => (string)r["dscr"] == "d2")["credit"]);
        }

        /// <summary>
        /// Every operation answers "404" to a wrong token, while update and delete of an id that
        /// matches no book answer "0".
        /// </summary>
        [Fact]
        public void Books_refuse_a_wrong_token_and_leave_unknown_numbers_alone()
        {
            // One payload carries every field any of these operations reads, so a single object
            // serves them all.
            var wrong = new { token = "wrong", User = "t", System = "t", UserId = "1", vno = 1, id = 1, edate = Day(4), index = 0, from = "", to = "", tally = "1", Child = new object[0] };
            foreach (var op in new[] { "Voucher_CashBook_Insert", "Voucher_CashBook_Update", "Voucher_CashBook_Delete", "Voucher_CashBook_ByEntry", "Voucher_CashBook_ByDate",
                "Voucher_CashBook_Opening", "Voucher_CashBook_Valid", "Voucher_CashBook_Print", "Voucher_CashBook_Report", "Voucher_PartsBook_Insert", "Voucher_PartsBook_Update",
                "Voucher_PartsBook_Delete", "Voucher_PartsBook_ByEntry", "Voucher_PartsBook_Print", "Voucher_PartsBook_Report" })
                Assert.Equal("404", Get(op, ("json", Json(wrong))));
            // Load takes the token as its own query parameter, not inside json.
            Assert.Equal("404", Get("Voucher_CashBook_Load", ("token", "wrong")));
            Assert.Equal("404", Get("Voucher_PartsBook_Load", ("token", "wrong")));

            var none = new { token = Token, User = "t", System = "t", UserId = "1", vno = 1, id = -5 };
            Assert.Equal("0", Get("Voucher_CashBook_Delete", ("json", Json(none))));
            Assert.Equal("0", Get("Voucher_PartsBook_Delete", ("json", Json(none))));
            // Id -5 matches no book, so the update answers "0" instead of the voucher number.
            Assert.Equal("0", Get("Voucher_CashBook_Update", ("json", Json(Book(Day(4), 0m, 1m, 0m, 1, new object[0], -5, 1)))));
            Assert.Equal("0", Get("Voucher_PartsBook_Update", ("json", Json(Parts(Day(4), 1, new[] { Part(1, "X", 1m, 1m) }, -5, 1)))));
        }

        /// <summary>
        /// The vendor fields derive from the part number so they can be checked after the round
        /// trip; ret defaults to "", which comes back as an empty v_return.
        /// </summary>
        static object Part(int sno, string partno, decimal qty, decimal rate, string ret = "") =>
            new { sno, partno, dscr = "d " + partno, qty, rate, v_name = "V " + partno, v_inv_no = "I " + partno, v_sales_return = ret, remarks = "r" };
        /// <summary>
        /// No amounts are sent; the reports derive them as qty * rate.
        /// </summary>
        static object Parts(string date, int tally, object[] lines, int id = 0, int vno = 0) =>
            new { token = Token, User = "t", System = "t", UserId = "1", id, vno, edate = date, tally = tally.ToString(), Child = lines };
        static JArray PartsReport(int index, string from, string to) => Table("Voucher_PartsBook_Report", ("json", Json(new { token = Token, index, from, to })));

        // Parts lent out on a day: saved with their lines, read back, printed, reported, edited and deleted.
        [Fact]
        public void Job12_parts_book_voucher_lines_read_edit_report_delete()
        {
            // Fresh part numbers, so the date lookup finds only these lines.
            string a = Unique("PA"), b = Unique("PB");
            // Tallied day 5: 2 × 150.5 = 301 and 1 × 300 = 300, so 601 for qty 3.
            int vno = int.Parse(Get("Voucher_PartsBook_Insert", ("json", Json(Parts(Day(5), 1, new[] { Part(1, a, 2m, 150.5m), Part(2, b, 1m, 300m, "SR1") })))));
            // Day 6 is untallied; its voucher number follows the first.
            int vno0 = int.Parse(Get("Voucher_PartsBook_Insert", ("json", Json(Parts(Day(6), 0, new[] { Part(1, a, 9m, 10m) })))));
            Assert.Equal(vno + 1, vno0);
            // Unlike the cash book, the parts Load list is in Table.
            int id = (int)DataSet("Voucher_PartsBook_Load", ("token", Token))["Table"].Single(r => (int)r["vno"] == vno)["id"];

            var entry = DataSet("Voucher_PartsBook_ByEntry", ("json", Json(new { token = Token, id })));
            Assert.Equal(vno, (int)entry["Table"].Single()["vno"]);
            // The saved vendor fields come back named v_inv and v_return.
            Assert.Equal(new[] { a + ":2:V " + a + ":I " + a + ":", b + ":1:V " + b + ":I " + b + ":SR1" },
                entry["Table1"].Select(r => $"{r["partno"]}:{(decimal)r["qty"]:0}:{r["v_name"]}:{r["v_inv"]}:{r["v_return"]}"));
            // Table2 holds a later book, here the day 6 one.
            Assert.True((int)entry["Table2"].Single()["id"] > id);
            Assert.Equal(new[] { a, b }, DataSet("Voucher_PartsBook_ByEntry", ("json", Json(new { token = Token, id = 0, edate = Day(5) })))["Table1"].Select(r => (string)r["partno"]));
            var print = DataSet("Voucher_PartsBook_Print", ("json", Json(new { token = Token, id })));
            Assert.Equal(new[] { 150.5m, 300m }, print["Table"].Select(r => (decimal)r["rate"]));
            // Print's Table1 holds a single row.
            Assert.Single(print["Table1"]);

            // the untallied day is left out of the report; amounts are qty * rate
            var sum = PartsReport(0, Day(5), Day(6)).Single();
            // Only the tallied voucher is summed.
            Assert.Equal((vno, 3m, 601m), ((int)sum["vno"], (decimal)sum["qty"], (decimal)sum["amount"]));
            // Index 1 gives one amount per line, in line order.
            Assert.Equal(new[] { 301m, 300m }, PartsReport(1, Day(5), "").Where(r => (int)r["vno"] == vno).Select(r => (decimal)r["amount"]));

            // Tallying day 6 and replacing its line with 4 × 25 puts it into the report with
            // amount 100.
            Assert.Equal(vno0.ToString(), Get("Voucher_PartsBook_Update", ("json", Json(Parts(Day(6), 1, new[] { Part(1, b, 4m, 25m) }, IdOf(vno0), vno0)))));
            Assert.Equal(new[] { vno, vno0 }, PartsReport(0, Day(5), Day(6)).Select(r => (int)r["vno"]));
            Assert.Equal(100m, (decimal)PartsReport(1, Day(6), Day(6)).Single()["amount"]);

            Assert.Equal(vno.ToString(), Get("Voucher_PartsBook_Delete", ("json", Json(new { token = Token, User = "t", System = "t", UserId = "1", vno, id }))));
            entry = DataSet("Voucher_PartsBook_ByEntry", ("json", Json(new { token = Token, id })));
            // Delete removes the header and its lines alike.
            Assert.Empty(entry["Table"]);
            Assert.Empty(entry["Table1"]);
            // Only the day 6 voucher is left in the range.
            Assert.Equal(new[] { vno0 }, PartsReport(0, Day(5), Day(6)).Select(r => (int)r["vno"]));
        }

        /// <summary>
        /// The same Load lookup as above, by voucher number.
        /// </summary>
        static int IdOf(int vno) => (int)DataSet("Voucher_PartsBook_Load", ("token", Token))["Table"].Single(r => (int)r["vno"] == vno)["id"];
    }
}
