using System.Linq;
using Xunit;
using static WorkShop_Services.Tests.Client;

namespace WorkShop_Services.Tests
{
    // Records that several areas' tests need, created through the service's own operations.
    public static class Fixtures
    {
        // A parent head of the chart of accounts (IList_Json_Insert "subhead"); returns its code.
        public static string Head()
        {
            string code = Unique("H");
            // An empty head makes this a top-level head, and "1" is the only answer counted as
            // success. The fresh code is what later accounts use as their parent.
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, action = "add", code, name = code, head = "", nat = "Assets" })), ("table", "subhead")));
            return code;
        }

        // A child account (AddAc) under head (a new head if null); returns its code (head-00001, -00002 ...).
        public static string Account(string title = null, string head = null, decimal? limit = null, string city = null)
        {
            // With no head given, every account gets a head of its own. Pass one head to several
            // calls so their accounts share a parent.
            head = head ?? Head();
            title = title ?? Unique("Ac ");
            // iden depends on whether a city is given: "CUST" with a city, "OTAC" without. limit
            // is written in the invariant culture so its decimal point never depends on the
            // machine's locale.
            var ac = new { token = Token, action = "add", parent = head, name = title, date = "2020-01-01", balance = "0", type = "Customer",
                iden = city == null ? "OTAC" : "CUST", nat = "Assets", limit = limit?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "", person = "Tester", bank = "",
                city = city ?? "", market = "null", s_user = "test", User = "test", UserId = "1" };
            Assert.True(int.Parse(Get("AddAc", ("json", Json(ac)))) > 0);
            // The account is found again by its title. Single throws if two accounts share a
            // title, so the default title is made unique. The code is trimmed because it may come
            // back padded.
            return Table("GetAccount", ("token", Token), ("json", "")).Single(r => (string)r["title"] == title)["code"].ToString().Trim();
        }

        // An item (IList_Json_Insert "itemlinked") with an opening stock of opQty at opCost and a brand code; returns its idno.
        public static int Item(decimal opQty = 0, decimal opCost = 0, string brand = "")
        {
            string partno = Unique("P");
            var it = new { token = Token, id = "", partno, linkno = partno, User = "test", System = "test", origin = "", maker = "", model = "null", brand,
                part = "", desc1 = partno, desc2 = "", desc_cr = partno, model_cr = "", op_qty = opQty, op_cost = opCost, op_amount = opQty * opCost, unit = "",
                re_qty = 0, re_level = 0, kept_place = "", pu_max = 0, pu_min = 0, pu_qty = 0, sa_max = 0, sa_min = 0, sa_qty = 0, itemcode = "", modelyear = "",
                package = "", weight_gross = 0, weight_net = 0, oem = "", misc1 = "", misc2 = "", size = "", engine = "", profit = "0" };
            Assert.True(int.Parse(Get("IList_Json_Insert", ("json", Json(it)), ("table", "itemlinked"))) > 0);
            // The new item is found by its unique partno, because the insert answers only with a
            // count.
            return (int)Table("GetProduct", ("token", Token)).Single(r => (string)r["partno"] == partno)["idno"];
        }

        // A vehicle (Vehicle_Add) with a fresh VIN; returns the VIN.
        public static string Vehicle()
        {
            string vin = Unique("VIN");
            Assert.Equal("1", Get("Vehicle_Add", ("json", Json(new { token = Token, id = "", vin, maker = "Toyota", model = "Corolla", colour = "White", mileage = "12000",
                fuel_type = "Petrol", year = "2020", engno = "E-" + vin, regno = "R-" + vin, customer = "Owner", phone = "1", mobile = "2", address = "Street", trans = "Auto" }))));
            return vin;
        }

        // A general-journal entry (InsertVoucher, e_type GJ) debiting debit and crediting credit; returns the service's answer (the entry's number, or a code below 1).
        public static string Journal(string debit, string credit, decimal amount, string date, string particular = "jv", string tType = "Transfer") =>
            Get("InsertVoucher", ("json", Json(new { edate = date, amount = amount.ToString(System.Globalization.CultureInfo.InvariantCulture), bopr = "Cash", chq_no = "", chq_date = "", particular,
                narration = "n", debit, credit, e_type = "GJ", t_type = tType, insp_id = "", insp_inv_id = "", voucherno = "", posted = "1", system = "test", user = "test" })));

        // A brand (IList_Json_Insert "brand", numbered by the code); returns its code.
        public static string Brand()
        {
            string name = Unique("B");
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, code = "", name, short_code = "" })), ("table", "brand")));
            // The brand code is assigned by the service, so it is read back from
            // Rectification_Stocks_Load, matched by the unique name.
            return (string)DataSet("Rectification_Stocks_Load")["Table1"].Single(r => (string)r["Name"] == name)["Brand"];
        }
    }
}
