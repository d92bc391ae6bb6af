/*
 * Covers inspection setup, inspections, their images and their parts orders against the running
 * service. Checklist creates a category and a parameter, and Insp and Order build the JSON that
 * insert and update take. Find builds a Find_Inspection filter with every field blank except those
 * passed. Png assembles a small PNG in memory with its own chunk framing and CRC-32, and Upload
 * sends it as an array of byte values. Tests save a record, read it back through the get, find,
 * print and ledger operations, update it and delete it, checking the balances and numbering that
 * follow.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static WorkShop_Services.Tests.Client;

namespace WorkShop_Services.Tests
{
    // Issue 12: inspection setup (28), inspections (29), inspection images (30), inspection orders (31).
    public class InspectionsTests
    {
        // A checklist category with one parameter under it, made by the setup operations; returns their ids.
        static (int cat, int par) Checklist()
        {
            // Names are unique so each new row can be found by name; the category's id goes into
            // the parameter's insert.
            string cat = Unique("Cat "), par = Unique("Par ");
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, name = cat, active = "1" })), ("table", "inspection_category")));
            // Categories come back in Table of GetInspectionList, parameters in Table1.
            int catId = (int)DataSet("GetInspectionList", ("Token", Token))["Table"].Single(r => (string)r["name"] == cat)["id"];
            Assert.Equal("1", Get("IList_Json_Insert", ("json", Json(new { token = Token, name = par, active = "1", cat = catId.ToString(), edate = "2026-01-05" })), ("table", "inspection_parameter")));
            return (catId, (int)DataSet("GetInspectionList", ("Token", Token))["Table1"].Single(r => (string)r["name"] == par)["id"]);
        }

        // The JSON of Inspection_Insert/Update: a checklist row per category and a debit/credit pair of fee postings.
        static JObject Insp(string vin, string acode, string income, decimal charges, params (int cat, int par)[] rows)
        {
            // Each (cat, par) pair becomes one checklist row; the two Ledger rows debit acode and
            // credit income with the same charges, so an insert of 1750 moves each account by
            // 1750.
            return JObject.FromObject(new
            {
                token = Token, Type = "IN", chasis_no = vin, reg_no = "R-" + vin, model = "Corolla", mileage = "12000", colour = "White", make = "Toyota",
                fuel_type = "Petrol", variant = "GLi", years = "2020", tr_type = "Auto", eng_no = "E-" + vin, ins_date = "2026-01-05", charges = charges.ToString(),
                paid = "0", balance = charges.ToString(), customer = "Customer " + vin, contactno = "P-" + vin, comments = "first visit", acode, itype = "Credit",
                stats = "0", paydate = "", l_user = "test", s_user = "test", UserId = "1",
                Child = rows.Select(r => new { inspection_master = r.cat, inspection_parameter = r.par, istatus = "OK", remarks = "checked " + r.par }),
                Ledger = new[] {
                    new { edate = "2026-01-05", description = "Inspection", details = vin, type = "IN", mrd = "", d_acode = acode, d_amt = charges, c_acode = "", c_amt = 0m, per = "", posted = 1 },
                    new { edate = "2026-01-05", description = "Inspection", details = vin, type = "IN", mrd = "", d_acode = "", d_amt = 0m, c_acode = income, c_amt = charges, per = "", posted = 1 } }
            });
        }

        // A new inspection of a new vehicle with two checklist rows; returns its id.
        static int NewInspection(string acode = "C1", string income = "I1")
        {
            // Each call makes a fresh vehicle, since an inspection of a VIN never added is refused
            // with "-2" in the last test.
            string vin = Fixtures.Vehicle();
            // Two separate checklists give two categories of one row each; the fee is 1750 against
            // codes C1 and I1 unless others are passed.
            return int.Parse(Get("Inspection_Insert", ("json", Insp(vin, acode, income, 1750m, Checklist(), Checklist()).ToString())));
        }

        // The JSON of Inspection_Orders_Insert/Update: two parts lines (2 x 100/120 with 50 labour, 1 x 300/330).
        static JObject Order(int insp, params object[] extra)
        {
            // First line: 2 x 100 bought = 200, 2 x 120 sold = 240, profit 40, plus 50 labour, so
            // line_total 290.
            var line = new { sno = 1, item = 0, partno = "PN-1", brand = "BR", unit = "pcs", desc = "filter", qty = 2m, pu_rate = 100m, pu_amount = 200m, sa_rate = 120m, sa_amount = 240m,
                labour_per = 0m, labour_amount = 50m, profit = 40m, profit_per = 20m, line_total = 290m, itype = "P", category = 0, approved_by = 0, approved_date = "", req_by = 1, req_date = "2026-01-05" };
            // Master totals match the lines: qty 2 + 1 = 3, purchase 200 + 300 = 500, gross 240 +
            // 330 = 570, total 570 + 50 labour = 620.
            var o = JObject.FromObject(new { token = Token, System = "test", User = "test", UserId = "1", Type = "IO", edate = "2026-01-05", inspec_id = insp.ToString(), remarks = "estimate",
                qty = "3", purchase = "500", profit_per = "14", profit = "70", gross = "570", disc_amt = "0", disc_per = "0", freight = "0", courier = "0", net_amt = "570", gst_per = "0",
                gst_val = "0", gstnet = "570", it_per = "0", it_val = "0", itnet = "570", total = "620", labour_per = "0", labour = "50",
                Child = new object[] { line, new { line.sno, line.item, partno = "PN-2", line.brand, line.unit, desc = "pad", qty = 1m, pu_rate = 300m, pu_amount = 300m, sa_rate = 330m, sa_amount = 330m,
                    line.labour_per, labour_amount = 0m, profit = 30m, profit_per = 10m, line_total = 330m, line.itype, line.category, line.approved_by, line.approved_date, line.req_by, line.req_date } } });
            // extra alternates keys and values and needs an even count; each pair overwrites or
            // adds a top-level field, e.g. ("total", "999") replaces the total.
            for (int i = 0; i < extra.Length; i += 2) o[(string)extra[i]] = JToken.FromObject(extra[i + 1]);
            return o;
        }

        static JObject Find(params (string key, string value)[] filter)
        {
            // Every filter starts blank; each pair passed replaces one field.
            var f = JObject.FromObject(new { token = Token, from = "", to = "", invno = "", vn_number = "", make = "", model = "", acode = "", mode = "", phone = "", reg = "" });
            foreach (var (k, v) in filter) f[k] = v;
            return f;
        }

        // A 2 x 2 red PNG.
        static byte[] Png()
        {
            // A PNG chunk is the data length as 4 big-endian bytes, then the type and data, then
            // the CRC-32 of type and data.
            byte[] Chunk(string type, byte[] data)
            {
                var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
                return Be((uint)data.Length).Concat(body).Concat(Be(Crc(body))).ToArray();
            }
            var z = new MemoryStream();
            // Two scanlines, each a filter byte 0 followed by two RGB pixels of 255, 0, 0;
            // leaveOpen keeps z readable after disposing the zlib stream, which writes the
            // compressed end.
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(new byte[] { 0, 255, 0, 0, 255, 0, 0, 0, 255, 0, 0, 255, 0, 0 });
            // The 8-byte PNG signature, then IHDR for width 2, height 2, bit depth 8, colour type
            // 2 (RGB) and no interlace, the compressed pixels in IDAT, and an empty IEND.
            return new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }.Concat(Chunk("IHDR", Be(2).Concat(Be(2)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray()))
                .Concat(Chunk("IDAT", z.ToArray())).Concat(Chunk("IEND", new byte[0])).ToArray();
        }
        /// <summary>
        /// Four bytes, most significant first.
        /// </summary>
        static byte[] Be(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        static uint Crc(byte[] b)
        {
            // CRC-32 as PNG uses it: start with all bits set, shift each byte through the
            // reflected polynomial 0xEDB88320, and invert at the end.
            uint c = 0xFFFFFFFF;
            foreach (byte x in b) { c ^= x; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; }
            return ~c;
        }

        /// <summary>
        /// Sends the PNG as a JSON array of numbers 0 to 255; an empty id adds a new image and an
        /// existing image's id renames it, as Job30 shows. The answer's surrounding quotes are
        /// trimmed.
        /// </summary>
        static string Upload(int insp, string name, string id, string token = Token) =>
            Post("UploadImage", new StringContent(Json(new { token, insp_id = insp.ToString(), name, id, images = Png().Select(b => (int)b) }), Encoding.UTF8, "application/json")).Trim('"');

        [Fact]
        public void Job28_setup_lists_categories_parameters_and_the_one_charges_row()
        {
            var (cat, par) = Checklist();
            var list = DataSet("GetInspectionList", ("Token", Token));
            // The parameter's row in Table1 records the category it was created under.
            Assert.Equal(cat, (int)list["Table1"].Single(r => (int)r["id"] == par)["cat"]);
            // Charges are set to another value and then to 1750, so the single charges row must
            // show the later write.
            Assert.Equal("1", Get("UpdateInspectionCharges", ("json", Json(new { token = Token, charges = "1500.50" }))));
            Assert.Equal("1", Get("UpdateInspectionCharges", ("json", Json(new { token = Token, charges = "1750" }))));
            Assert.Equal(1750m, (decimal)Table("GetInspectionCharges", ("json", Json(new { token = Token }))).Single()["charges"]);
            // LoadInspection takes the bare token as its json argument; Table lists the categories
            // and Table4 the charges row.
            var load = DataSet("LoadInspection", ("json", Token));
            Assert.Contains(load["Table"], r => (int)r["id"] == cat);
            Assert.Equal(1750m, (decimal)load["Table4"].Single()["charges"]);
        }

        [Fact]
        public void Job29_inspection_is_saved_found_printed_updated_and_deleted()
        {
            var a = Checklist(); var b = Checklist();
            string vin = Fixtures.Vehicle();
            // Two checklist rows, a then b.
            var ins = Insp(vin, "C1", "I1", 1750m, a, b);
            int id = int.Parse(Get("Inspection_Insert", ("json", ins.ToString())));
            Assert.True(id > 0);

            var byId = DataSet("GetInspectionById", ("json", Json(new { token = Token, id })));
            var m = byId["Table"].Single();
            Assert.Equal(vin, (string)m["chasis_no"]);
            Assert.Equal(1750m, (decimal)m["charges"]);
            // Checklist rows come back in insert order; the column is spelt inpection_parameter.
            Assert.Equal(new[] { a.par, b.par }, byId["Table2"].Select(r => (int)r["inpection_parameter"]));
            // A fresh inspection's Table4 total is expected to be 0.
            Assert.Equal(0, (int)byId["Table4"].Single()["total"]);

            // vno is the inspection's number, used as invno in Find and as code in update and
            // delete.
            string vno = (string)m["vno"];
            // Each filter on its own, the rest blank, must find the inspection; from and to both
            // equal its ins_date.
            foreach (var f in new[] { ("invno", vno), ("vn_number", vin), ("make", "Toyota"), ("model", "Corolla"), ("acode", "C1"), ("mode", "Credit"),
                ("phone", "P-" + vin), ("reg", "R-" + vin), ("from", "2026-01-05"), ("to", "2026-01-05") })
                Assert.Contains(Table("Find_Inspection", ("json", Find(f).ToString())), r => (int)r["id"] == id);
            // A from date after ins_date excludes it even with the right VIN.
            Assert.Empty(Table("Find_Inspection", ("json", Find(("vn_number", vin), ("from", "2026-01-06")).ToString())));

            var print = DataSet("Inspection_Print", ("json", Json(new { token = Token, id })));
            Assert.Equal(id, (int)print["Table"].Single()["id"]);
            Assert.Equal(2, print["Table1"].Count());
            // The ledger card returns the vehicle in Table and two rows in Table2, as many as the
            // fee postings sent.
            var card = DataSet("Inspection_Ledger", ("json", Json(new { token = Token, id, type = "" })));
            Assert.Equal(vin, (string)card["Table"].Single()["chasis_no"]);
            Assert.Equal(2, card["Table2"].Count());

            // The update carries only checklist b, 2000 in charges and a new customer name; id and
            // code name the inspection.
            var upd = Insp(vin, "C1", "I1", 2000m, b);
            upd["id"] = id.ToString(); upd["code"] = vno; upd["customer"] = "Renamed";
            Assert.Equal(id.ToString(), Get("Inspection_Update", ("json", upd.ToString())));
            byId = DataSet("GetInspectionById", ("json", Json(new { token = Token, id })));
            Assert.Equal("Renamed", (string)byId["Table"].Single()["customer"]);
            Assert.Equal(2000m, (decimal)byId["Table"].Single()["charges"]);
            // The checklist is replaced, leaving b alone.
            Assert.Equal(b.par, (int)byId["Table2"].Single()["inpection_parameter"]);

            // Delete answers the inspection id.
            Assert.Equal(id.ToString(), Get("Inspection_Delete", ("json", Json(new { token = Token, UserId = "1", User = "test", System = "test", id, code = vno, Type = "IN" }))));
            Assert.Empty(DataSet("GetInspectionById", ("json", Json(new { token = Token, id })))["Table"]);
        }

        [Fact]
        public void An_inspections_image_url_names_the_uploaded_file()
        {
            int id = NewInspection();
            Assert.Equal("1", Upload(id, "front", ""));
            string stored = (string)Table("GetInspectionIamgesList", ("json", Json(new { token = Token, inspect_id = id }))).Single()["url"];
            foreach (var set in new[] { DataSet("GetInspectionById", ("json", Json(new { token = Token, id }))), DataSet("Inspection_Ledger", ("json", Json(new { token = Token, id, type = "" }))) })
            {
                string url = (string)set["Table3"].Single()["url"];
                Assert.EndsWith(stored, url);
                // The URL is also checked as a local file path, backslashes turned into this
                // system's separator, so the service's files must be reachable from where the test
                // runs.
                Assert.True(File.Exists(url.Replace('\\', Path.DirectorySeparatorChar)), url);
            }
        }

        [Fact]
        public void An_image_named_with_a_slash_is_saved_in_its_inspections_folder()
        {
            int id = NewInspection();
            // Of a name with a slash only the last part, Left, names the file, kept in the
            // inspection's own folder.
            Assert.Equal("1", Upload(id, "Front/Left", ""));
            Assert.Equal($"images\\Inspection\\{id}\\Left.png", (string)Table("GetInspectionIamgesList", ("json", Json(new { token = Token, inspect_id = id }))).Single()["url"]);
        }

        [Fact]
        public void Job30_images_are_uploaded_under_the_site_listed_renamed_and_deleted()
        {
            int id = NewInspection();
            Assert.Equal("1", Upload(id, "front", ""));
            var img = Table("GetInspectionIamgesList", ("json", Json(new { token = Token, inspect_id = id }))).Single();
            // A new image is stored as its name plus .png under images\Inspection and the
            // inspection's id.
            Assert.Equal($"images\\Inspection\\{id}\\front.png", (string)img["url"]);
            // the service writes the image again as PNG, under the site's images folder
            Assert.Equal(Png().Take(8), Http.GetByteArrayAsync(BaseUrl.Replace("Service1.svc/", "") + $"images/Inspection/{id}/front.png").Result.Take(8));

            // Uploading with the image's id renames that image to rear instead of adding a second
            // one.
            int imgId = (int)img["id"];
            Assert.Equal("1", Upload(id, "rear", imgId.ToString()));
            var byId = DataSet("GetInspectionById", ("json", Json(new { token = Token, id })))["Table3"].Single();
            Assert.Equal("rear", (string)byId["name"]);
            Assert.EndsWith($"images\\Inspection\\{id}\\rear.png", (string)byId["url"]);

            // DeleteImage by id removes the image from the list.
            Assert.Equal("1", Get("DeleteImage", ("json", Json(new { token = Token, id = imgId.ToString(), code = "", name = "rear" }))));
            Assert.Empty(Table("GetInspectionIamgesList", ("json", Json(new { token = Token, inspect_id = id }))));
            // PostImage takes raw PNG bytes with an image/png content type and answers "success".
            var raw = new ByteArrayContent(Png());
            raw.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
            Assert.Equal("success", Post("PostImage", raw).Trim('"'));
        }

        [Fact]
        public void Job31_orders_are_estimated_listed_updated_printed_and_deleted()
        {
            int id = NewInspection();
            // The insert answers the order's invoice number.
            int inv = int.Parse(Get("Inspection_Orders_Insert", ("json", Order(id).ToString())));
            Assert.True(inv > 0);
            var rows = Table("Get_Inspection_Orders_Invoice", ("json", Json(new { token = Token, invoice_no = inv.ToString() })));
            // Lines come back in entry order with totals 290 and 330, and the first row carries
            // the master's ttlamtnet of 620.
            Assert.Equal(new[] { 290m, 330m }, rows.Select(r => (decimal)r["line_total"]));
            Assert.Equal(620m, (decimal)rows[0]["ttlamtnet"]);
            // keys is the order's key, used by update, delete and the pending-part lookup.
            int key = (int)rows[0]["keys"];

            var load = DataSet("LoadInspectionOrders", ("json", Json(new { token = Token, id })));
            Assert.Equal(inv, (int)load["Table"].Single()["invoice_no"]);
            Assert.Equal(2, load["Table3"].Count());
            // The new order makes the inspection pending for both SI and PI, with its two lines in
            // Table1.
            foreach (string t in new[] { "SI", "PI" })
            {
                Assert.Contains(Table("LoadPendingInspection", ("json", Json(new { token = Token, type = t }))), r => (int)r["id"] == id);
                var pending = DataSet("Get_Inspection_Pending_Orders", ("json", Json(new { token = Token, invoice_no = "", id, type = t })));
                Assert.Equal(2, pending["Table1"].Count());
                Assert.Equal(id, (int)pending["Table2"].Single()["id"]);
            }
            // The pending part numbers are looked up with the order's key as cardno.
            Assert.Equal(2, DataSet("Get_Inspection_Pending_PartNo", ("json", Json(new { token = Token, id, cardno = key.ToString() })))["Table"].Count());
            // where is sent as a text condition; this one narrows the pending parts to PN-2.
            Assert.Equal("PN-2", (string)DataSet("Get_Inspection_Pending_Refresh", ("json", Json(new { token = Token, id, where = " and prtno='PN-2'" })))["Table"].Single()["prtno"]);
            // The print is limited to the Child rows named by key_pk, here the second line's
            // rowno, so only PN-2 prints.
            var print = DataSet("Inspection_Orders_Print1", ("json", Json(new { token = Token, Child = new[] { new { key_pk = (int)rows[1]["rowno"] } }, insp_id = id, invno = key })));
            Assert.Equal("PN-2", (string)print["Table1"].Single()["prtno"]);

            // The update names the order by inv and key, marks it closed and sets total 999; the
            // second line is then removed.
            var upd = Order(id, "inv", inv.ToString(), "key", key.ToString(), "closed", "1", "total", "999");
            ((JArray)upd["Child"]).RemoveAt(1);
            Assert.Equal(key.ToString(), Get("Inspection_Orders_Update", ("json", upd.ToString())));
            var row = Table("Get_Inspection_Orders_Invoice", ("json", Json(new { token = Token, invoice_no = inv.ToString() }))).Single();
            // ttlamtnet follows the total sent, 999, not a sum of the remaining line.
            Assert.Equal(999m, (decimal)row["ttlamtnet"]);
            Assert.True((bool)row["closed"]);

            // Delete answers the key.
            Assert.Equal(key.ToString(), Get("Inspection_Orders_Delete", ("json", Json(new { token = Token, User = "test", System = "test", UserId = "1", key, inv, Type = "IO" }))));
            Assert.Empty(Table("Get_Inspection_Orders_Invoice", ("json", Json(new { token = Token, invoice_no = inv.ToString() }))));
        }

        [Fact]
        public void Inspection_fee_postings_are_replaced_on_update_and_removed_on_delete_and_numbers_follow_on()
        {
            string cust = Fixtures.Account(), income = Fixtures.Account();
            // Reads GetBalance like the invoice tests, but Single also requires exactly one row.
            decimal Balance(string ac) => (decimal)Table("GetBalance", ("token", Token), ("code", ac)).Single()["balance"];
            string vin = Fixtures.Vehicle();
            var (c, p) = Checklist();
            int id = int.Parse(Get("Inspection_Insert", ("json", Insp(vin, cust, income, 1750m, (c, p)).ToString())));
            // The insert debits the customer 1750 and credits income 1750.
            Assert.Equal(1750m, Balance(cust));
            Assert.Equal(-1750m, Balance(income));

            string vno = (string)DataSet("GetInspectionById", ("json", Json(new { token = Token, id })))["Table"].Single()["vno"];
            // Updating to 2000 replaces the fee postings: balances become 2000 and -2000, not
            // 3750.
            var upd = Insp(vin, cust, income, 2000m, (c, p));
            upd["id"] = id.ToString(); upd["code"] = vno;
            Assert.Equal(id.ToString(), Get("Inspection_Update", ("json", upd.ToString())));
            Assert.Equal(2000m, Balance(cust));
            Assert.Equal(-2000m, Balance(income));

            int next = NewInspection();
            // Inspection numbers run on by one, which holds only if no other inspection is
            // inserted between the two.
            Assert.Equal(int.Parse(vno) + 1, (int)DataSet("GetInspectionById", ("json", Json(new { token = Token, id = next })))["Table"].Single()["vno"]);
            int inv = int.Parse(Get("Inspection_Orders_Insert", ("json", Order(next).ToString())));
            // A second order answers the next invoice number.
            Assert.Equal((inv + 1).ToString(), Get("Inspection_Orders_Insert", ("json", Order(next).ToString())));

            Assert.Equal(id.ToString(), Get("Inspection_Delete", ("json", Json(new { token = Token, UserId = "1", User = "test", System = "test", id, code = vno, Type = "IN" }))));
            // Deleting the inspection removes its postings, so both balances return to 0.
            Assert.Equal(0m, Balance(cust));
            Assert.Equal(0m, Balance(income));
        }

        [Fact]
        public void Wrong_token_unknown_vehicle_and_unknown_numbers_are_refused()
        {
            // One object carrying each field the listed reads look at, with a wrong token.
            var bad = new { token = "wrong", id = 1, inspect_id = 1, type = "SI", invoice_no = "1" };
            foreach (string op in new[] { "GetInspectionCharges", "GetInspectionById", "GetInspectionIamgesList", "Inspection_Ledger", "LoadPendingInspection", "Get_Inspection_Orders_Invoice" })
                Assert.Equal("404", Get(op, ("json", Json(bad))));
            // LoadInspection takes the token itself as json.
            Assert.Equal("404", Get("LoadInspection", ("json", "wrong")));
            // The order's token is replaced through Order's key/value pairs.
            Assert.Equal("404", Get("Inspection_Orders_Insert", ("json", Order(1, "token", "wrong").ToString())));
            Assert.Equal("404", Upload(1, "x", "", "wrong"));
            // DeleteImage with an empty token answers "In-Valid" rather than "404".
            Assert.Equal("In-Valid", Get("DeleteImage", ("json", Json(new { token = "", id = int.MaxValue.ToString(), code = "", name = "rear" }))));

            // A VIN never added through Vehicle_Add: both insert and update answer "-2".
            var ins = Insp(Unique("NOVIN"), "C1", "I1", 100m, Checklist());
            Assert.Equal("-2", Get("Inspection_Insert", ("json", ins.ToString())));
            ins["id"] = "1"; ins["code"] = "1";
            Assert.Equal("-2", Get("Inspection_Update", ("json", ins.ToString())));
            // Deleting an inspection or an order that does not exist answers "0".
            Assert.Equal("0", Get("Inspection_Delete", ("json", Json(new { token = Token, UserId = "1", User = "test", System = "test", id = int.MaxValue, code = 1, Type = "IN" }))));
            Assert.Equal("0", Get("Inspection_Orders_Delete", ("json", Json(new { token = Token, User = "test", System = "test", UserId = "1", key = int.MaxValue, inv = 1, Type = "IO" }))));
        }
    }
}
