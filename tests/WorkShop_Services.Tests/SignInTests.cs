/*
 * Drives the workshop service through the static Client helpers (Get, Post, Table, DataSet) and
 * checks answers as strings or as parsed JSON rows. The helpers build records in order: Brand
 * before an item, ItemJson as the item form, BrandedItem joining the two, and RoleAndUser making a
 * role with rights and then a user of it. Most facts create their own records under names from
 * Unique and find them again in the listings by name, code or idno. The service reports outcomes
 * as short codes such as "1", "3", "-1", "-2", "404" or "In-Valid", and the tests pin these codes
 * down.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static WorkShop_Services.Tests.Client;

namespace WorkShop_Services.Tests
{
    // Issue 5: service answers, sign-in and rights, setup records, items, vehicles.
    public class SignInTests
    {
        // IAccess: the one POST, a wrapped body in JSON or XML; the answer is an XML int.
        static int IAccess(string access, int user, string module, bool xml)
        {
            // The XML body wraps the three values in an IAccess element in the service's
            // namespace. The JSON body names the same values access, id and type, so one helper
            // checks both encodings against the same rights.
            var body = xml
                ? new StringContent($"<IAccess xmlns=\"http://tempuri.org/\"><access>{access}</access><id>{user}</id><type>{module}</type></IAccess>", Encoding.UTF8, "application/xml")
                : new StringContent(Json(new { access, id = user, type = module }), Encoding.UTF8, "application/json");
            // Whichever body was sent, the answer is an XML element whose text is parsed as an
            // int. The tests below expect 1 where the right is granted and 0 where it is not.
            return int.Parse(XElement.Parse(Post("IAccess", body)).Value);
        }

        // A brand (IList_Json_Insert "brand", numbered by the code); returns its code.
        static string Brand()
        {
            // The name from Unique is the only handle on the new brand, because code is sent empty
            // and the service assigns it.
            string name = Unique("Br");
            // The insert answers "1". The brand is then found in the "Table" listing by its exact
            // Name, and Single fails the test if the name matches no row or several.
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, code = "", name, short_code = "b" })), ("table", "brand")));
            return (string)DataSet("IList_Data", ("table", "brand"), ("token", Token))["Table"].Single(r => (string)r["Name"] == name)["Code"];
        }

        // The form of an item (IList_Json_Insert "itemlinked"): opening stock qty at cost; id "" adds, an idno edits.
        static string ItemJson(string brand, string partno, string linkno = null, decimal qty = 10, decimal cost = 5, string id = "")
        {
            // linkno falls back to partno, which makes the item its own link. op_amount is derived
            // as qty * cost, so the defaults give 10 * 5 = 50. Every other field is sent blank or
            // zero.
            return Json(new { token = Token, id, origin = "", maker = "", model = 0, brand, part = "", partno, linkno = linkno ?? partno,
                desc1 = partno, desc2 = "", desc_cr = partno, model_cr = "", op_qty = qty, op_cost = cost, op_amount = qty * cost, unit = "", re_qty = 0,
                re_level = 0, kept_place = "", pu_max = 0, pu_min = 0, pu_qty = 0, sa_max = 0, sa_min = 0, sa_qty = 0, itemcode = "", modelyear = "",
                package = "", weight_gross = 0, weight_net = 0, oem = "", misc1 = "", misc2 = "", size = "", engine = "", profit = 0, User = "test", System = "test" });
        }

        // An item of a new brand (the item lists join brand) with its opening stock; returns its idno.
        static int BrandedItem(string partno, decimal qty, decimal cost)
        {
            // A fresh brand is made for every item. The item insert answers "3" on success, not
            // the "1" that setup records answer.
            Assert.Equal("3", Get("IList_Json_Insert", ("json", ItemJson(Brand(), partno, null, qty, cost)), ("table", "itemlinked")));
            // GetProduct's partno values are compared after Trim, and the idno of the single match
            // is returned.
            return (int)Table("GetProduct", ("token", Token)).Single(r => ((string)r["partno"]).Trim() == partno)["idno"];
        }

        /// <summary>
        /// Only Add and Print vary between rights. Access is always 1 and the other flags are 0, so
        /// tests can tell two modules apart by those two columns.
        /// </summary>
        static object Right(string module, int add, int print) =>
            new { module, Access = 1, Add = add, Edit = 0, Delete = 0, Print = print, Post = 0, Docx = 0, Special = 0 };

        // A role (RoleReg) and a user of it (UserReg); returns (role id, user id, user name).
        static (int role, int user, string name) RoleAndUser(string pass, params object[] rights)
        {
            string roleName = Unique("Role");
            // The RoleReg insert answers the number of rights rows it stored, so the count sent
            // must come back as text.
            Assert.Equal(rights.Length.ToString(), Get("IList_Json_Insert", ("json", Json(new { token = Token, name = roleName, detail = rights })), ("table", "RoleReg")));
            // The new role's id is read from Table3 of the UserManagament listing, by the role's
            // name.
            int role = (int)DataSet("IList_Data", ("table", "UserManagament"), ("token", Token))["Table3"].Single(r => (string)r["Role_Name"] == roleName)["ROLE_ID"];
            string name = Unique("user");
            // The UserReg insert answers the new user's id as text. Any value that is not above
            // zero fails the next assert.
            int user = int.Parse(Get("IList_Json_Insert", ("json", Json(new { token = Token, name, pass, role, desig = "Clerk", depart = "Front", active = 1, access = 1 })), ("table", "UserReg")));
            Assert.True(user > 0);
            return (role, user, name);
        }

        [Fact]
        public void Job1_service_answers()
        {
            Assert.Equal("value", Get("Test"));
            // GetData is fetched raw, with no parameters, and the text of its XML answer must be
            // "You entered".
            Assert.Equal("You entered", XElement.Parse(Http.GetStringAsync(BaseUrl + "GetData").Result).Value);
            // Only that App_Version answers something is checked, not its value.
            Assert.False(string.IsNullOrWhiteSpace(Get("App_Version")));
        }

        [Fact]
        public void Job2_sign_in_returns_the_rights_of_the_users_role()
        {
            // The role gets hoc with Add and hos with Print, so the two modules differ in both
            // flags.
            var (role, user, name) = RoleAndUser("s3cret!", Right("hoc", 1, 0), Right("hos", 0, 1));

            // Login answers a JSON array with one row per module of the user's role, each row
            // carrying its Can_ flags.
            var rights = JArray.Parse(Get("Login", ("userno", name), ("password", "s3cret!")));
            // The module names are sorted first, so the order in which Login lists them does not
            // matter.
            Assert.Equal(new[] { "hoc", "hos" }, rights.Select(r => (string)r["Module"]).OrderBy(m => m));
            Assert.True((bool)rights.Single(r => (string)r["Module"] == "hoc")["Can_Add"]);
            Assert.False((bool)rights.Single(r => (string)r["Module"] == "hos")["Can_Add"]);
            // A wrong password answers an empty string, not an empty array.
            Assert.Equal("", Get("Login", ("userno", name), ("password", "wrong")));

            string version = Get("App_Version");
            // IsValidUser is given the version that App_Version reports at that moment, and
            // answers the user's row. With "0.0" in its place it answers "-1".
            Assert.Equal(name, (string)Table("IsValidUser", ("json", Json(new { id = user, version })))[0]["USERS_NAME"]);
            Assert.Equal("-1", Get("IsValidUser", ("json", Json(new { id = user, version = "0.0" }))));

            // RoleDetail lists more modules than the role was granted. kpt_place, never given to
            // this role, comes back with Can_Access 0.
            var detail = Table("RoleDetail", ("json", Json(new { token = Token, idno = role })));
            Assert.Equal(1, (int)detail.Single(r => (string)r["MODULE_TYPE"] == "hos")["Can_Print"]);
            Assert.Equal(0, (int)detail.Single(r => (string)r["MODULE_TYPE"] == "kpt_place")["Can_Access"]);

            // hoc has Add and hos has only Print, so the four calls expect 1, 0, 1, 0 and
            // alternate JSON and XML bodies.
            Assert.Equal(1, IAccess("rd.Can_Add", user, "hoc", xml: false));
            Assert.Equal(0, IAccess("rd.Can_Add", user, "hos", xml: false));
            Assert.Equal(1, IAccess("rd.Can_Print", user, "hos", xml: true));
            Assert.Equal(0, IAccess("rd.Can_Print", user, "kpt_place", xml: true));
        }

        [Fact]
        public void Job3_setup_records_add_read_edit_delete()
        {
            string state = Unique("S"), city = Unique("C");
            // The city's head is the state's code. The city listing resolves that code to the
            // state's name in its State column.
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, id = "", code = state, name = state + " state" })), ("table", "state")));
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, id = "", code = city, name = city, head = state })), ("table", "city")));
            var row = DataSet("IList_Data", ("table", "city"), ("token", Token))["Table"].Single(r => (string)r["code"] == city);
            Assert.Equal(state + " state", (string)row["State"]);
            // The row id lets the edit and delete below target this city.
            int id = (int)row["id"];

            // Sending the existing id as text turns the same insert call into an edit, which still
            // answers "1".
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, id = id.ToString(), code = city, name = city + " new", head = state })), ("table", "city")));
            Assert.Equal(city + " new", (string)DataSet("IList_Data", ("table", "city"), ("token", Token))["Table"].Single(r => (int)r["id"] == id)["name"]);
            // IList_Delete takes table, id and token as separate query values rather than JSON.
            Assert.Equal("1", Get("IList_Delete", ("table", "city"), ("id", id), ("token", Token)));
            Assert.DoesNotContain(DataSet("IList_Data", ("table", "city"), ("token", Token))["Table"], r => (int)r["id"] == id);

            string bank = Unique("Bank");
            // Banks take only a name, under data. The service assigns CODE, which is read back so
            // the bank can be edited and deleted.
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, data = bank })), ("table", "bank")));
            string code = (string)Table("IList_Data", ("table", "bank"), ("token", Token)).Single(r => (string)r["NAME"] == bank)["CODE"];
            Assert.Equal("1", Get("IList_Json_Update", ("json", Json(new { token = Token, code, data = bank + "2" })), ("table", "bank")));
            Assert.Contains(Table("IList_Data", ("table", "bank"), ("token", Token)), r => (string)r["NAME"] == bank + "2");
            // Ilist_Json_Delete is spelled as it stands, and the bank code travels inside the
            // JSON.
            Assert.Equal("1", Get("Ilist_Json_Delete", ("json", Json(new { token = Token, code })), ("table", "bank")));
            Assert.DoesNotContain(Table("IList_Data", ("table", "bank"), ("token", Token)), r => (string)r["CODE"] == code);

            string note = Unique("note");
            // IList_Data_Json both writes and reads here: table "Log Insert" adds a log line, and
            // table "Log" lists lines filtered by user and module "Lg".
            Assert.Equal("1", Get("IList_Data_Json", ("table", "Log Insert"), ("json", Json(new { token = Token, User = "tester", System = "pc", desc = note }))));
            // The description is read back from the Reamrks column, spelled as it stands.
            Assert.Contains(Table("IList_Data_Json", ("table", "Log"), ("json", Json(new { token = Token, user = "tester", module = "Lg", from = "", to = "", entry = 0 }))),
                r => (string)r["Reamrks"] == note);
        }

        [Fact]
        public void Setup_records_and_items_keep_names_with_an_apostrophe()
        {
            // The apostrophes go into names only. The city value doubles as the state's code and
            // as the city's head.
            string state = "O'Brien " + Unique("S"), city = Unique("C");
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, id = "", code = city, name = state })), ("table", "state")));
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, id = "", code = city, name = "O'Brien", head = city })), ("table", "city")));
            int id = (int)DataSet("IList_Data", ("table", "city"), ("token", Token))["Table"].Single(r => (string)r["code"] == city)["id"];
            // Editing by id to a name with a second apostrophe must still answer "1".
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, id = id.ToString(), code = city, name = "O'Brien's", head = city })), ("table", "city")));
            var row = DataSet("IList_Data", ("table", "city"), ("token", Token))["Table"].Single(r => (int)r["id"] == id);
            // Both the edited city name and the joined state name come back unchanged.
            Assert.Equal(("O'Brien's", state), ((string)row["name"], (string)row["State"]));

            string bank = "O'Brien " + Unique("Bank");
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, data = bank })), ("table", "bank")));
            Assert.Contains(Table("IList_Data", ("table", "bank"), ("token", Token)), r => (string)r["NAME"] == bank);

            // an item described with an apostrophe is added and edited (the edit logs the old row, apostrophe and all)
            string partno = Unique("P");
            // The item form is parsed into a JObject so that desc_cr can be replaced before it is
            // sent.
            var item = JObject.Parse(ItemJson(Brand(), partno));
            item["desc_cr"] = "O'Brien bolt";
            Assert.Equal("3", Get("IList_Json_Insert", ("json", item.ToString()), ("table", "itemlinked")));
            // Setting id to the new item's idno turns the second send into an edit, which also
            // answers "3".
            item["id"] = ((int)Table("GetProduct", ("token", Token)).Single(r => ((string)r["partno"]).Trim() == partno)["idno"]).ToString();
            Assert.Equal("3", Get("IList_Json_Insert", ("json", item.ToString()), ("table", "itemlinked")));
        }

        [Fact]
        public void A_delete_without_the_token_is_refused()
        {
            string city = Unique("C");
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, id = "", code = city, name = city, head = "" })), ("table", "city")));
            int id = (int)DataSet("IList_Data", ("table", "city"), ("token", Token))["Table"].Single(r => (string)r["code"] == city)["id"];
            // The same delete without a token answers "404", and the city is still listed
            // afterwards.
            Assert.Equal("404", Get("IList_Delete", ("table", "city"), ("id", id)));
            Assert.Contains(DataSet("IList_Data", ("table", "city"), ("token", Token))["Table"], r => (int)r["id"] == id);
        }

        [Fact]
        public void An_employee_or_checklist_parameter_edit_stores_the_category_sent()
        {
            // Both tables take the same form and list their rows in Table1, so one loop covers
            // them.
            foreach (string table in new[] { "employees", "inspection_parameter" })
            {
                string name = Unique("E");
                Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, name, active = 1, cat = 3, edate = "2026-01-05" })), ("table", table)));
                int id = (int)DataSet("IList_Data", ("table", table), ("token", Token))["Table1"].Single(r => (string)r["name"] == name)["id"];
                // The update changes only cat, from 3 to 11, so reading back 11 shows that the
                // category sent was stored.
                Assert.Equal("1", Get("IList_Json_Update", ("json", Json(new { token = Token, id, name, active = 1, cat = 11, edate = "2026-01-05" })), ("table", table)));
                Assert.Equal(11, (int)DataSet("IList_Data", ("table", table), ("token", Token))["Table1"].Single(r => (int)r["id"] == id)["cat"]);
            }
        }

        [Fact]
        public void Deleting_an_account_answers_its_own_count()
        {
            string code = Fixtures.Account();
            // Fixtures.Account returns the account code used in the delete JSON. The delete
            // answers "1", and the code is then absent from GetAccount, where codes are compared
            // after trimming.
            Assert.Equal("1", Get("Ilist_Json_Delete", ("json", Json(new { token = Token, code, s_user = "test", User = "test", UserId = "1" })), ("table", "ac")));
            Assert.DoesNotContain(Table("GetAccount", ("token", Token), ("json", "")), r => r["code"].ToString().Trim() == code);
        }

        [Fact]
        public void Job4_items_are_listed_found_and_filtered()
        {
            string partno = Unique("P");
            // 4 units at 2.5 give the opening amount 4 * 2.5 = 10, which is checked below as
            // op_amt.
            int idno = BrandedItem(partno, 4, 2.5m);

            // GeItemByCode, spelled as it stands, answers a single row for the idno.
            var item = Table("GeItemByCode", ("idno", idno), ("token", Token)).Single();
            Assert.Equal(partno, ((string)item["partno"]).Trim());
            Assert.Equal(10m, (decimal)item["op_amt"]);
            // Pu_Rate is 0 for an item that has only opening stock.
            Assert.Equal(0m, (decimal)item["Pu_Rate"]);
            // The records value is passed as text. The listing must hold this item with Qty 4, its
            // opening quantity.
            Assert.Contains(Table("GetLinkedItemByRecords", ("records", "top 100000")), r => (int)r["Idno"] == idno && (decimal)r["Qty"] == 4m);
            // Only presence is checked here: Table6 of GetLinkedItem holds the item, and
            // filter_product with an empty where has rows in Table2.
            Assert.Contains(DataSet("GetLinkedItem")["Table6"], r => (int)r["Idno"] == idno);
            Assert.True(DataSet("filter_product", ("where", ""))["Table2"].Any());
            Assert.Contains(Table("GetProduct", ("token", Token)), r => (int)r["idno"] == idno);
            // a where clause holds '=' and quotes: it reaches the service whole
            Assert.Equal(idno, (int)Table("Invoice_Item_Get", ("where", " and p.partno='" + partno + "'"), ("token", Token), ("partno", partno)).Single()["Itemno"]);
        }

        [Fact]
        public void Job5_vehicle_add_edit_and_find_by_vin()
        {
            // The vin is the key: inserting the same vehicle twice answers "1" and then "-2".
            string vin = Unique("VIN");
            var v = JObject.FromObject(new { token = Token, id = "", vin, maker = "Toyota", model = "Corolla", colour = "White", mileage = 12000, fuel_type = "Petrol",
                year = 2019, engno = "E1", regno = "R1", customer = "Ali", phone = "1", mobile = "2", address = "Street", trans = "Auto" });
            Assert.Equal("1", Get("Vehicle_Add", ("json", v.ToString())));
            Assert.Equal("-2", Get("Vehicle_Add", ("json", v.ToString())));

            // The lookup by vin answers one row whose code is the vehicle's id. Putting that value
            // in id makes the next Vehicle_Add an edit of colour and mileage.
            var row = Table("GetInspectionByVnNumber", ("json", Json(new { token = Token, vin, chasisno = "" }))).Single();
            Assert.Equal("White", (string)row["colour"]);
            v["id"] = (int)row["code"];
            v["colour"] = "Red";
            v["mileage"] = 13500;
            Assert.Equal("1", Get("Vehicle_Add", ("json", v.ToString())));
            // The vehicle is read back through IList_Data_Json table "Vehicle", where mileage
            // 13500 comes back as a decimal.
            row = Table("IList_Data_Json", ("table", "Vehicle"), ("json", Json(new { token = Token, vin }))).Single();
            Assert.Equal("Red", (string)row["colour"]);
            Assert.Equal(13500m, (decimal)row["mileage"]);
        }

        [Fact]
        public void A_wrong_token_is_refused()
        {
            // Every call carries a wrong token. All of them answer "404" except IList_Data_Json,
            // which answers "In-Valid" as IList_Data does.
            Assert.Equal("404", Get("GeItemByCode", ("idno", 1), ("token", "wrong")));
            Assert.Equal("404", Get("GetProduct", ("token", "wrong")));
            Assert.Equal("404", Get("RoleDetail", ("json", Json(new { token = "wrong", idno = 1 }))));
            Assert.Equal("404", Get("Vehicle_Add", ("json", Json(new { token = "wrong" }))));
            Assert.Equal("404", Get("GetInspectionByVnNumber", ("json", Json(new { token = "wrong", vin = "x" }))));
            Assert.Equal("404", Get("Ilist_Json_Delete", ("json", Json(new { token = "wrong", code = "1" })), ("table", "bank")));
            Assert.Equal("In-Valid", Get("IList_Data_Json", ("table", "Vehicle"), ("json", Json(new { token = "wrong", vin = "x" }))));
            Assert.Equal("404", Get("IList_Json_Insert", ("json", Json(new { token = "wrong", code = "", name = Unique("B"), short_code = "" })), ("table", "brand")));
        }

        [Fact]
        public void Passwords_and_rights_change_through_the_setup_forms()
        {
            // The role has hoc without Add, so IAccess starts at 0 below.
            var (role, user, name) = RoleAndUser("first", Right("hoc", 0, 0));

            // "password": the current password must match; it stays usable for Login
            Assert.Equal("-1", Get("IList_Json_Update", ("json", Json(new { token = Token, id = user, pass = "nope" })), ("table", "password")));
            // A wrong current password answered "-1", and the matching one answers "1". The
            // password stays as it was, so Login with it still succeeds.
            Assert.Equal("1", Get("IList_Json_Update", ("json", Json(new { token = Token, id = user, pass = "first" })), ("table", "password")));
            Assert.NotEqual("", Get("Login", ("userno", name), ("password", "first")));

            // UserReg edit sets a new password
            Assert.Equal("1", Get("IList_Json_Update", ("json", Json(new { token = Token, id = user, name, pass = "second", role, desig = "d", depart = "x", active = 1 })), ("table", "UserReg")));
            // After the UserReg edit, the old password gets the empty-string answer and the new
            // one gets a non-empty rights list.
            Assert.Equal("", Get("Login", ("userno", name), ("password", "first")));
            Assert.NotEqual("", Get("Login", ("userno", name), ("password", "second")));

            // RoleReg edit replaces the role's rights
            Assert.Equal(0, IAccess("rd.Can_Add", user, "hoc", xml: false));
            // The update sends a new name and a single hoc right with Add 1. It answers "2", and
            // IAccess for the same user flips from 0 to 1.
            Assert.Equal("2", Get("IList_Json_Update", ("json", Json(new { token = Token, role, name = Unique("Role"), detail = new[] { Right("hoc", 1, 0) } })), ("table", "RoleReg")));
            Assert.Equal(1, IAccess("rd.Can_Add", user, "hoc", xml: false));

            // a user of a deleted role no longer signs in
            Assert.Equal("2", Get("IList_Delete", ("table", "RoleReg"), ("id", role), ("token", Token)));
            // With the role deleted, Login answers "[]", an empty rights array, where a wrong
            // password gets "".
            Assert.Equal("[]", Get("Login", ("userno", name), ("password", "second")));
        }

        [Fact]
        public void Item_rules_partno_linkno_and_opening_stock()
        {
            string brand = Brand(), partno = Unique("P");
            // The first item opens with 10 at 5.5.
            int idno = BrandedItem(partno, 10, 5.5m);

            // Sending the same partno again answers "-1". A new partno whose linkno is a fresh
            // Unique value answers "-2".
            Assert.Equal("-1", Get("IList_Json_Insert", ("json", ItemJson(brand, partno)), ("table", "itemlinked")));
            Assert.Equal("-2", Get("IList_Json_Insert", ("json", ItemJson(brand, Unique("P"), Unique("L"))), ("table", "itemlinked")));

            // a second part linked to the first; editing the first's opening quantity re-posts its opening stock
            string linked = Unique("P");
            // linked uses partno as its linkno, so the Get Linkno lookup for the pair returns 2
            // rows.
            Assert.Equal("3", Get("IList_Json_Insert", ("json", ItemJson(brand, linked, partno)), ("table", "itemlinked")));
            Assert.Equal(2, Table("IList_Data_Json", ("table", "Get Linkno"), ("json", Json(new { token = Token, partno = linked, linkno = partno }))).Count);
            // Editing by idno to 6 at 5.5 must leave exactly one ledger row for the item: opening
            // stock "OS" with rec 6 and gross 6 * 5.5 = 33, and no row for the old 10.
            Assert.Equal("3", Get("IList_Json_Insert", ("json", ItemJson(brand, partno, null, 6, 5.5m, idno.ToString())), ("table", "itemlinked")));

            var moves = DataSet("IList_Data_Json", ("table", "Stock_Ledger"), ("json", Json(new { token = Token, product = idno })))["Table"];
            var opening = moves.Single();
            Assert.Equal("OS", (string)opening["estatus"]);
            Assert.Equal(6m, (decimal)opening["rec"]);
            Assert.Equal(33m, (decimal)opening["gross_amount"]);
            Assert.Equal(6m, (decimal)Table("GeItemByCode", ("idno", idno), ("token", Token)).Single()["op_qty"]);

            // a deleted item takes its opening stock with it: the next item gets its number and nothing in hand
            int gone = BrandedItem(Unique("P"), 3, 10);
            // The item is deleted by code = idno, which answers "1". The deleted item held 3
            // units, and the item that reuses its idno opens with 0, so a Balance of 0 shows that
            // none of the 3 remained.
            Assert.Equal("1", Get("Ilist_Json_Delete", ("json", Json(new { token = Token, code = gone, System = "test", User = "test" })), ("table", "itemlinked")));
            Assert.Equal(gone, BrandedItem(Unique("P"), 0, 0));
            Assert.Equal(0m, (decimal)DataSet("Stock_In_Hand", ("json", Json(new { token = Token, action = "", product = gone, invoice = "", idno = "", type = "" })))["Table"].Single()["Balance"]);
        }

        [Fact]
        public void Bank_codes_are_numbered_one_after_the_other()
        {
            string a = Unique("Bank"), b = Unique("Bank");
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, data = a })), ("table", "bank")));
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, data = b })), ("table", "bank")));
            var banks = Table("IList_Data", ("table", "bank"), ("token", Token));
            int first = int.Parse((string)banks.Single(r => (string)r["NAME"] == a)["CODE"]);
            // CODE comes back as zero-padded text, and int.Parse drops the padding. If a got
            // "00041", then b must get 42 padded to five digits, which is "00042".
            Assert.Equal((first + 1).ToString().PadLeft(5, '0'), (string)banks.Single(r => (string)r["NAME"] == b)["CODE"]);
        }
    }
}
