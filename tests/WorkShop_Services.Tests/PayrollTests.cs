/*
 * Exercises the payroll list operations through five thin wrappers. Each wrapper sends an object
 * as JSON with a table name and returns either the service's reply or the rows as a JArray; a
 * reply of "1" means a change was made and "0" means none. Add and Employee build the inputs. Add
 * inserts with an empty code and then finds the assigned code by reading the list back by name, so
 * a name passed to it must not already be in that table. The first test takes each list type, a
 * shift and an employee from creation to deletion; the second checks how codes are numbered and
 * that unknown codes are left alone.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static WorkShop_Services.Tests.Client;

namespace WorkShop_Services.Tests
{
    // Payroll records on the payroll database (issue 14). These operations take no token.
    public class PayrollTests
    {
        static string Insert(string table, object o) => Get("PayRoll_IList_Json_Insert", ("json", Json(o)), ("table", table));
        static string Update(string table, object o) => Get("PayRoll_IList_Json_Update", ("json", Json(o)), ("table", table));
        static string Delete(string table, object o) => Get("PayRoll_IList_Json_Delete", ("json", Json(o)), ("table", table));
        static JArray List(string table) => Table("PayRoll_IList_Data", ("table", table));
        static JArray ByJson(string table, object o) => Table("PayRoll_IList_Data_Json", ("table", table), ("json", Json(o)));

        // a new code/name list entry; returns its code
        static string Add(string table, string name)
        {
            // An empty code asks the service to assign one; Single on the next line fails if the
            // name appears more than once, which is why callers pass Unique names.
            Assert.Equal("1", Insert(table, new { code = "", name }));
            return (string)List(table).Single(r => (string)r["name"] == name)["code"];
        }

        /// <summary>
        /// Only code, name, start and end vary per call; the fixed hours value 8.5 is what the
        /// first test later reads back as duty_working_hrs.
        /// </summary>
        static object Shift(string code, string name, string start, string end) =>
            new { code, name, start, end, late = "09:15", over = "17:30", early = "16:30", hours = "8.5", hstart = "13:00", hend = "14:00" };

        /// <summary>
        /// salary is basics plus the fixed 5000 rent and 2000 convey, so 30000 gives 37000. Passing
        /// left as 1 also sends the discharge date 2025-06-30; otherwise that date is sent empty.
        /// </summary>
        static object Employee(string ecode, string name, string depart, string desig, string shift, decimal basics, int left = 0) =>
            new { ecode, name, depart, desig, etype = "", gender = "Male", shift, app_date = "2024-02-01", dob_date = "1990-05-01", disch_date = left == 1 ? "2025-06-30" : "",
                address = "Street 1", cnic = "12345", qual = "", contact_no = "111", mobile_no = "222", marital = "Single", language = "Urdu", age = "34", bgroup = "B+",
                eobi = "E1", ntn = "N1", religion = "R", nationality = "PK", vname = "Father", replacement = "", bank_name = "Bank", bank_ac = "99", bank_branch = "Main",
                per_date = "", pcardno = "P1", emp_cat = "Staff", paymode = "Cash", basics, rent = 5000m, convey = 2000m, medical = 0m, utility = 0m, others = 0m,
                salary = basics + 7000m, overtime = 150m, latemin = 0m, late_days = 3, allow_overtime = 1, allow_late = 0, late_deduct = 1, left };

        // Each list (add, rename, read, delete), a shift, and an employee with its list codes, read by code, edited, attendance of a day, deleted.
        [Fact]
        public void Job36_payroll_lists_shifts_and_employees()
        {
            foreach (string table in new[] { "designation", "department", "qualification", "employe_type", "settlement" })
            {
                string n = Unique("N"), code = Add(table, n);
                // Inserting again with an existing code replaces that entry's name instead of
                // adding a row, which the next line checks by reading the entry back by code.
                Assert.Equal("1", Insert(table, new { code, name = n + "x" }));
                Assert.Equal(n + "x", (string)List(table).Single(r => (string)r["code"] == code)["name"]);
                Assert.Equal("1", Delete(table, new { code }));
                // After deletion the code must be absent from the list altogether, not merely
                // renamed.
                Assert.DoesNotContain(List(table), r => (string)r["code"] == code);
            }

            string sname = Unique("S");
            Assert.Equal("1", Insert("shift", Shift("", sname, "09:00", "17:00")));
            string shift = (string)List("shift").Single(r => (string)r["name"] == sname)["code"];
            // The same re-insert-by-code rule as the lists applies: the shift keeps its code and
            // takes the 08:00-16:00 times checked two lines below.
            Assert.Equal("1", Insert("shift", Shift(shift, sname, "08:00", "16:00")));
            var s = ByJson("shift", new { code = shift }).Single();
            Assert.Equal(("08:00", "16:00", 8.5m), ((string)s["shift_start_time"], (string)s["shift_end_time"], (decimal)s["duty_working_hrs"]));

            string dept = Add("department", Unique("D")), desig = Add("designation", Unique("G")), name = Unique("E");
            Assert.Equal("1", Insert("employee_list", Employee("", name, dept, desig, shift, 30000m)));
            // The employee is found by name through Single_Attendance_Load, because Insert answers
            // only "1" and not the code the service assigned.
            string ecode = (string)List("Single_Attendance_Load").Single(r => (string)r["name"] == name)["ecode"];
            var lists = DataSet("PayRoll_IList_Data", ("table", "emplyee_list"));
            Assert.Contains(lists["Table"], r => (string)r["ecode"] == ecode);
            // Table5 of the data set labels each shift with its name followed by its start and end
            // times in parentheses, here the updated 08:00-16:00.
            Assert.Equal(sname + "(08:00-16:00)", (string)lists["Table5"].Single(r => (string)r["code"] == shift)["name"]);
            var e = ByJson("employee_list", new { ecode }).Single();
            // An empty discharge date reads back as null, and salary is 30000 + 7000 = 37000.
            Assert.Equal((dept, desig, 37000m, (string)null), ((string)e["department"], (string)e["designation"], (decimal)e["salary"], (string)e["disch_date"]));

            Assert.Equal("1", Update("employee_list", Employee(ecode, name, dept, desig, shift, 32000m, left: 1)));
            e = ByJson("employee_list", new { ecode }).Single();
            // With basics raised to 32000 the salary becomes 39000, and left set to 1 marks the
            // employee not active and stores the discharge date.
            Assert.Equal((32000m, 39000m, true), ((decimal)e["sbasic"], (decimal)e["salary"], (bool)e["employee_not_active"]));
            Assert.Equal(new System.DateTime(2025, 6, 30), (System.DateTime)e["disch_date"]);
            Assert.DoesNotContain(ByJson("getatt", new { date = "2024-02-01" }), r => (string)r["ecode"] == ecode); // no attendance marked

            Assert.Equal("1", Delete("employee_list", new { ecode }));
            Assert.Empty(ByJson("employee_list", new { ecode }));
            Assert.Equal("1", Delete("shift", new { code = shift }));
            Assert.Empty(ByJson("shift", new { code = shift }));
        }

        // Codes are the last one + 1, zero-padded; employees are numbered 14-nnn; unknown codes change nothing.
        [Fact]
        public void Payroll_numbers_codes_and_leaves_unknown_codes_alone()
        {
            // Codes parse as integers, and two adds in a row get consecutive numbers.
            int first = int.Parse(Add("qualification", Unique("Q"))), second = int.Parse(Add("qualification", Unique("Q")));
            Assert.Equal(first + 1, second);
            // The next code is padded to four digits: a second code of 41 makes the third "0042".
            Assert.Equal((second + 1).ToString("0000"), Add("qualification", Unique("Q")));

            string n1 = Unique("E"), n2 = Unique("E");
            // An employee is accepted with an empty department, designation and shift.
            Assert.Equal("1", Insert("employee_list", Employee("", n1, "", "", "", 100m)));
            Assert.Equal("1", Insert("employee_list", Employee("", n2, "", "", "", 100m)));
            var staff = List("Single_Attendance_Load");
            string e1 = (string)staff.Single(r => (string)r["name"] == n1)["ecode"], e2 = (string)staff.Single(r => (string)r["name"] == n2)["ecode"];
            Assert.StartsWith("14-", e1);
            // The part after "14-" is a number, and the second employee's number is one more than
            // the first's.
            Assert.Equal(int.Parse(e1.Substring(3)) + 1, int.Parse(e2.Substring(3)));

            Assert.Equal("0", Delete("designation", new { code = "9999" }));
            // Insert with a non-empty code that no entry has returns "0" rather than creating the
            // entry, since a non-empty code selects an existing entry.
            Assert.Equal("0", Insert("department", new { code = "9999", name = "none" }));
            Assert.Equal("0", Update("employee_list", Employee("14-999999", n1, "", "", "", 1m)));
            Assert.Equal("0", Delete("employee_list", new { ecode = "14-999999" }));
            Assert.Equal("0", Update("COA", new { code = Unique("AC"), name = "x", name_urdu = "x" }));
            Assert.Empty(ByJson("employee_list", new { ecode = "14-999999" }));
            // An ecode containing an apostrophe yields an empty result rather than an error.
            Assert.Empty(ByJson("employee_list", new { ecode = "O'Brien" }));
            Assert.Empty(ByJson("shift", new { code = "O'Brien" }));
        }
    }
}
