/*
 * Serves JSON requests against two databases. The main connection string is used to move account
 * codes, read purchase invoices and account balances, and delete inspection images; the payroll
 * connection string is used to keep the payroll lookup lists and employee records. Most public
 * methods parse the request with Newtonsoft's JObject, read fixed keys, build SQL text and pass it
 * with SqlParameters to shared helpers (IList_GetTable, IList_execute, PayRoll_IList_GetTable,
 * PayRoll_IList_execute). The methods that take a token call Authorization first and return
 * "In-Valid" when it yields zero or less. The shared con and cm fields are reassigned on every
 * call, so each helper opens and closes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        /// <summary>
        /// Moves every reference to the "from" account code onto the "to" code across the arrivals,
        /// journal, ledger, order, purchase, quotation, sales, stock and voucher tables. It does
        /// this in one SQL batch under one transaction. It returns "1" after a commit, "0" when no
        /// commit happens, the SqlException message on a database error, or "In-Valid" for a
        /// rejected token.
        /// </summary>
        public string Account_Transfer(string json)
        {
            // The indexer returns null for a missing key, so ToString on a missing "token", "from"
            // or "to" throws before the token is checked. Malformed JSON makes JObject.Parse
            // throw.
            dynamic result = JObject.Parse(json);
            string token = result["token"].ToString();
            string acode_from = result["from"].ToString().Trim();
            string acode_to = result["to"].ToString().Trim();
            if (Authorization(token) <= 0) { json = "In-Valid"; return json; }
            String message = "";
            int rtn = 0;
            string query = "";
            // The incoming values are copied into char(34) locals, so a code longer than 34
            // characters is cut to 34 and a shorter one is space-padded before the WHERE
            // comparisons use it.
            query = query + " declare @acode_from char(34);set @acode_from=@from;";
            query = query + " declare @acode_to char(34);set @acode_to=@to;";
            // Each statement touches only rows holding the old code. Tables with two account
            // columns (acode and c_code, d_acode and c_acode, d_code and c_code) need one UPDATE
            // per column so that both roles move.
            query = query + " Update Arrivals_Master set acode=@acode_to  where acode=@acode_from; ";
            query = query + " Update general_journal set d_acode = @acode_to where d_acode = @acode_from; ";
            query = query + " Update general_journal set c_acode = @acode_to where c_acode = @acode_from; ";
            query = query + " Update Ledger set d_acode = @acode_to where d_acode = @acode_from; ";
            query = query + " Update Ledger set c_acode = @acode_to where c_acode = @acode_from; ";
            query = query + " Update Order_Master set acode = @acode_to where acode = @acode_from; ";
            query = query + " Update Order_Master set c_code = @acode_to where c_code = @acode_from; ";
            query = query + " Update Purchase_Master set acode = @acode_to where acode = @acode_from; ";
            query = query + " Update Purchase_Master set c_code = @acode_to where c_code = @acode_from; ";
            query = query + " Update Purchase_Return_Master set acode = @acode_to where acode = @acode_from; ";
            query = query + " Update Purchase_Return_Master set c_code = @acode_to where c_code = @acode_from; ";
            query = query + " Update Purchase_Order set acode = @acode_to where acode = @acode_from; ";
            query = query + " Update Purchase_Order set c_code = @acode_to where c_code = @acode_from; ";
            query = query + " Update Quotation_Master set acode = @acode_to where acode = @acode_from; ";
            query = query + " Update Quotation_Master set c_code = @acode_to where c_code = @acode_from; ";
            query = query + " Update Sales_Master set acode = @acode_to where acode = @acode_from; ";
            query = query + " Update Sales_Master set c_code = @acode_to where c_code = @acode_from; ";
            query = query + " Update Sales_Return_Master set acode = @acode_to where acode = @acode_from; ";
            query = query + " Update Sales_Return_Master set c_code = @acode_to where c_code = @acode_from; ";
            query = query + " Update stock set acode = @acode_to where acode = @acode_from; ";
            query = query + " Update voucher_cash set d_code = @acode_to where d_code = @acode_from; ";
            query = query + " Update voucher_cash set c_code = @acode_to where c_code = @acode_from; ";
            query = query + " Update vouchermaster set maincode = @acode_to where maincode = @acode_from; ";
            query = query + " Update voucherdetail set acode = @acode_to where acode = @acode_from;";
            SqlTransaction transaction = null;
            try
            {
                using (con = new SqlConnection(cs))
                {
                    // The command must be built with this transaction, because SqlCommand refuses
                    // to run on a connection with a pending local transaction unless it is
                    // enlisted.
                    con.Open(); transaction = con.BeginTransaction();
                    cm = new SqlCommand(query, con, transaction);
                    cm.Parameters.AddWithValue("@from", acode_from);
                    cm.Parameters.AddWithValue("@to", acode_to);
                    // ExecuteNonQuery returns the rows affected summed over all statements in the
                    // batch. For example, 3 ledger rows plus 1 sales row gives 4, and a code found
                    // nowhere gives 0, which still passes the >= 0 test, commits and returns "1".
                    rtn = cm.ExecuteNonQuery();
                    // When the commit is skipped, the transaction is still open as the using block
                    // disposes the connection, and SqlClient rolls it back at that point.
                    if (rtn >= 0) { message = "1"; transaction.Commit(); } else { message = "0"; }
                }
            }
            catch (SqlException ex) { message = ex.Message; excp(ex.Message); }
            finally { if (con.State == ConnectionState.Open) { con.Close(); } }
            return message;
        }

        /// <summary>
        /// Returns the header and line rows of one invoice by joining the caller-named master and
        /// child tables. The row is chosen by key or invoice number, or by the neighbouring, first
        /// or last key found through the Invoice_* helpers. An action string matching none of the
        /// five branches leaves the query without a WHERE clause, so every joined row is returned.
        /// </summary>
        public string Get_Purchase_Invoice(string json)
        {
            dynamic result = JObject.Parse(json);
            // The regex keeps only letters, digits, underscores and dots in the table names. For
            // example, "Purchase_Master x;" becomes "Purchase_Masterx". The id and invoice_no
            // values are read with ToString, so they must be present even for First and Last.
            string token = result["token"].ToString(); string invoice_no = result["invoice_no"].ToString().Trim(); string id = result["id"].ToString().Trim(); string master = Regex.Replace(Convert.ToString(result["Master"]), @"[^\w.]", ""); string child = Regex.Replace(Convert.ToString(result["Child"]), @"[^\w.]", ""); string action = result["action"].ToString();
            if (Authorization(token) <= 0) { json = "In-Valid"; return json; }
            // The warehouse column takes the line's own warehouse when it is set and falls back to
            // the header's. The child key is aliased sn so that lines come back in entry order.
            string query; int id_of_inv; query = " select distinct  sm.key_pk,sm.clkdate,sm.days,sm.duedate,sm.dscr_p as inv_disc,sm.disc as inv_disc_amt, case when sd.line_warehouse is null then sm.warehouse else sd.line_warehouse end as warehouse,sm.mrdminv_no,sm.invtype,sm.invoice_no,sm.acode,sm.prtclar,sm.expmnininv,sm.courier,sm.gstp,sm.gsta,sm.itp,sm.ita,sm.o_chgs,sm.prtclar,sm.sglc,sm.auth_by,sm.quotation_no,sm.collection,sm.balance,sm.closed,sd.citmno,sd.prtno,sd.bn ,sd.key_fk,sd.key_pk as sn,sd.vndrcd,sd.acitno,sd.invdesc,sd.subdesc,sd.qty,sd.rate,sd.amt,sd.dscrate,sd.disc,sd.dscr_p,sd.ntamt,sd.line_warehouse,sd.arrival_no,sd.arrival_key from " + master + " sm inner join " + child + " sd on sm.key_pk=sd.key_fk ";
            // A match on either the key or the invoice number selects the invoice. The Next and
            // Previous branches first convert id with Convert.ToInt32, which throws on non-numeric
            // text, and then splice the integer key returned by the helper into the query.
            if (action == "Get Purchase Invoice") { query += " where sm.key_pk=@id or sm.invoice_no=@invoice_no order by sn;"; }
            else if (action == "Purchase Invoice Next") { id_of_inv = 0; id_of_inv = Invoice_Next(Convert.ToInt32(id), master, child); query += " where sm.key_pk=" + id_of_inv + " order by sn"; }
            else if (action == "Purchase Invoice Previous") { id_of_inv = 0; id_of_inv = Invoice_Previous(Convert.ToInt32(id), master, child); query += " where sm.key_pk=" + id_of_inv + " order by sn"; }
            else if (action == "Purchase Invoice First") { id_of_inv = 0; id_of_inv = Invoice_First(master, child); query += " where sm.key_pk=" + id_of_inv + " order by sn"; }
            else if (action == "Purchase Invoice Last") { id_of_inv = 0; id_of_inv = Invoice_Last(master, child); query += " where sm.key_pk=" + id_of_inv + " order by sn"; }
            // Both parameters are always supplied, even for the navigation branches whose query
            // text names neither of them.
            return IList_GetTable(query, new SqlParameter("@id", id), new SqlParameter("@invoice_no", invoice_no));
        }

        //------------------------------------------------------ COA---------------------------------------------------------------//
        public string Account_Info2(string json)
        {
            // Lists child accounts with their credit limit, person and balance. The balance is
            // total ledger debits minus total ledger credits. For example, debits of 500 and
            // credits of 200 give 300.
            dynamic result = JObject.Parse(json);
            string token = result["token"].ToString();
            string ac = result["ac"].ToString().Trim();
            String query, where = "";
            if (Authorization(token) <= 0) { return "In-Valid"; }

            // A blank "ac" leaves the filter off and returns every child account. Otherwise only
            // that code is returned.
            if (ac.Trim() != string.Empty) { where = " and ac.code = @ac"; }

            // The dr and cr subqueries hold one row per code, so the outer SUMs just carry those
            // totals through. Because both joins are inner, an account needs at least one debit
            // entry and one credit entry in Ledger to appear at all.
            query = " select  ac.code,ac.d_limit,ac.person,sum(isnull(dr.debit,0))-sum(isnull(cr.credit,0)) as Balance from " +
                    "  ac " +
                    "  inner join(select l.d_acode,sum(ISNULL(d_amt,0)) as debit from Ledger l group by l.d_acode)dr " +
                    "  on dr.d_acode=ac.code " +
                    "  inner join(select l.c_acode,sum(ISNULL(c_amt,0)) as credit from Ledger l group by l.c_acode)cr " +
                    "  on cr.c_acode=ac.code " +
                    "  where ac.type='Child'  " + where + "" +
                    "  group by ac.code,ac.title,ac.d_limit,ac.person ;";

            // The @ac parameter is passed even when the WHERE text does not reference it.
            return IList_GetTable(query, new SqlParameter("@ac", ac.Trim()));
        }

        #region Save and Get Image Product 
        /// <summary>
        /// Returns the constant string "value".
        /// </summary>
        public string Test()
        {
            return "value";
        }

        /// <summary>
        /// Decodes the posted stream as a bitmap, encodes it to bytes and reloads it as an Image.
        /// It then saves it as PNG to one fixed file path, so each upload replaces the previous
        /// file, and returns "success". A stream that is not a readable image makes the Bitmap
        /// constructor throw.
        /// </summary>
        public string PostImage(Stream sm)
        {
            Bitmap image = new Bitmap(sm);
            byte[] photoBytes = ImageToByte(image);
            MemoryStream ms = new MemoryStream(photoBytes);

            Image img = System.Drawing.Image.FromStream(ms);

            img.Save("D:\\sample.png", System.Drawing.Imaging.ImageFormat.Png);


            return "success";
        }
        /// <summary>
        /// Uses ImageConverter to encode the image into a byte array that Image.FromStream can read
        /// back.
        /// </summary>
        public static byte[] ImageToByte(System.Drawing.Image img)
        {
            System.Drawing.ImageConverter converter = new System.Drawing.ImageConverter();
            return (byte[])converter.ConvertTo(img, typeof(byte[]));
        }
        /// <summary>
        /// Deletes one inspection_images row by "id" after the token check. It returns
        /// IList_execute's result as text, or the exception message if anything throws. The "code"
        /// and "name" keys must exist because ToString is called on them.
        /// </summary>
        public string DeleteImage(string json) { 
            dynamic result = JObject.Parse(json);
            string token = result["token"].ToString();
            string id = result["id"].ToString().Trim();
            string code = result["code"].ToString().Trim();
            string name = result["name"].ToString();
            if (Authorization(token) <= 0) { json = "In-Valid"; return json; }
            string query;
            string msg = "";
            try
            { 
                // The id is passed as the string read from JSON, and SQL Server converts it to the
                // column type.
                query = "Delete from inspection_images where id=@id";
                msg = IList_execute(query, new SqlParameter("@id", id)).ToString();
            }
            catch (Exception ex)
            {
                msg = ex.Message;
            }

            return msg;
        }
        #endregion

        #region Employee
        /// <summary>
        /// Saves an entry in one payroll list chosen by table. For the six code/name lists, a blank
        /// "code" inserts a new row and a filled one updates that row's name; "employee_list"
        /// always inserts. Unmatched table names do nothing and return 0. The result is
        /// PayRoll_IList_execute's affected-row count, which is 0 after a SqlException.
        /// </summary>
        public int PayRoll_IList_Json_Insert(string json, string table)
        {
            int rtn = 0; string query = "";
            dynamic result = JObject.Parse(json);
            List<SqlParameter> parameters = new List<SqlParameter>();
            if (table == "designation")
            {
                // A code that is blank after trimming selects insert, and any other code selects
                // update of the row with exactly that code.
                if (result["code"].ToString().Trim() == string.Empty)
                {
                    // The cast makes the top row the numerically largest code rather than the
                    // textually largest, so 10 ranks above 9 even if a code is not zero-padded.
                    query = " select top 1 cast(code as int) from designation_list order by cast (code as Int)  desc ";
                    // The next code is the largest plus one, left-padded to four digits. For
                    // example, 0012 gives 13, which becomes "0013"; PadLeft never truncates, so
                    // 9999 gives "10000".
                    string code = (PayRoll_IList_ExecuteScalerValue(query) + 1).ToString().PadLeft(4, '0');
                    query = "Insert Into designation_list(Code,Name) values(@code,@name);";
                    parameters.Add(new SqlParameter("@code", code));
                    parameters.Add(new SqlParameter("@name", (object)result["name"].ToString()));
                }
                else
                {
                    query = " Update designation_list set name=@name where code=@code;";
                    parameters.Add(new SqlParameter("@name", (object)result["name"].ToString()));
                    parameters.Add(new SqlParameter("@code", (object)result["code"].ToString()));
                }
                rtn = PayRoll_IList_execute(query, parameters.ToArray());
            }

            // These checks are separate ifs rather than else-ifs, but at most one can match
            // because the table names differ.
            if (table == "department")
            {
                if (result["code"].ToString().Trim() == string.Empty)
                {
                    query = " select top 1 cast(code as int) from department order by cast (code as Int)  desc ";
                    string code = (PayRoll_IList_ExecuteScalerValue(query) + 1).ToString().PadLeft(4, '0');
                    query = "Insert Into department(Code,Name) values(@code,@name);";
                    parameters.Add(new SqlParameter("@code", code));
                    parameters.Add(new SqlParameter("@name", (object)result["name"].ToString()));
                }
                else
                {
                    query = " Update department set name=@name where code=@code;";
                    parameters.Add(new SqlParameter("@name", (object)result["name"].ToString()));
                    parameters.Add(new SqlParameter("@code", (object)result["code"].ToString()));
                }
                rtn = PayRoll_IList_execute(query, parameters.ToArray());
            }

            // Same flow as designation, against qualification_list.
            if (table == "qualification")
            {
                if (result["code"].ToString().Trim() == string.Empty)
                {
                    query = " select top 1 cast(code as int) from qualification_list order by cast (code as Int)  desc ";
                    string code = (PayRoll_IList_ExecuteScalerValue(query) + 1).ToString().PadLeft(4, '0');
                    query = "Insert Into qualification_list(Code,Name) values(@code,@name);";
                    parameters.Add(new SqlParameter("@code", code));
                    parameters.Add(new SqlParameter("@name", (object)result["name"].ToString()));
                }
                else
                {
                    query = " Update qualification_list set name=@name where code=@code;";
                    parameters.Add(new SqlParameter("@name", (object)result["name"].ToString()));
                    parameters.Add(new SqlParameter("@code", (object)result["code"].ToString()));
                }
                rtn = PayRoll_IList_execute(query, parameters.ToArray());
            }

            // The key compared here is "employe_type", and the Delete and Data methods use the
            // same spelling; rows go to employee_type_list.
            if (table == "employe_type")
            {
                if (result["code"].ToString().Trim() == string.Empty)
                {
                    query = " select top 1 cast(code as int) from employee_type_list order by cast (code as Int)  desc ";
                    string code = (PayRoll_IList_ExecuteScalerValue(query) + 1).ToString().PadLeft(4, '0');
                    query = "Insert Into employee_type_list(Code,Name) values(@code,@name);";
                    parameters.Add(new SqlParameter("@code", code));
                    parameters.Add(new SqlParameter("@name", (object)result["name"].ToString()));
                }
                else
                {
                    query = " Update employee_type_list set name=@name where code=@code;";
                    parameters.Add(new SqlParameter("@name", (object)result["name"].ToString()));
                    parameters.Add(new SqlParameter("@code", (object)result["code"].ToString()));
                }
                rtn = PayRoll_IList_execute(query, parameters.ToArray());
            }

            // The "settlement" key maps to the fsettle table.
            if (table == "settlement")
            {
                if (result["code"].ToString().Trim() == string.Empty)
                {
                    query = " select top 1 cast(code as int) from fsettle order by cast (code as Int)  desc ";
                    string code = (PayRoll_IList_ExecuteScalerValue(query) + 1).ToString().PadLeft(4, '0');
                    query = "Insert Into fsettle(Code,Name) values(@code,@name);";
                    parameters.Add(new SqlParameter("@code", code));
                    parameters.Add(new SqlParameter("@name", (object)result["name"].ToString()));
                }
                else
                {
                    query = " Update fsettle set name=@name where code=@code;";
                    parameters.Add(new SqlParameter("@name", (object)result["name"].ToString()));
                    parameters.Add(new SqlParameter("@code", (object)result["code"].ToString()));
                }
                rtn = PayRoll_IList_execute(query, parameters.ToArray());
            }

            // Shifts carry times and hours besides the name, so both insert and update bind more
            // parameters, with the code generated the same way as for the other lists.
            if (table == "shift")
            {
                if (result["code"].ToString().Trim() == string.Empty)
                {
                    query = " select top 1 cast(code as int) from shifts_list order by cast (code as Int)  desc ";
                    string code = (PayRoll_IList_ExecuteScalerValue(query) + 1).ToString().PadLeft(4, '0');
                    query = "insert into shifts_list(code,name,shift_start_time,shift_end_time,latetime_start,overtime_start,early_go_time,duty_working_hrs,half_day_start,half_day_end) values(@code,@name,@start,@end,@late,@over,@early,@hours,@hstart,@hend);";
                    parameters.Add(new SqlParameter("@code", code));
                    // These values are passed as text, and SQL Server converts them to the column
                    // types on insert.
                    foreach (string key in new[] { "name", "start", "end", "late", "over", "early" })
                    {
                        parameters.Add(new SqlParameter("@" + key, (object)result[key].ToString()));
                    }
                    // On insert, hours is converted to decimal with the server's culture, so text
                    // such as "8.5" must match that culture's decimal separator. The update path
                    // sends hours as plain text instead.
                    parameters.Add(new SqlParameter("@hours", (object)Convert.ToDecimal(result["hours"].ToString())));
                    parameters.Add(new SqlParameter("@hstart", (object)result["hstart"].ToString()));
                    parameters.Add(new SqlParameter("@hend", (object)result["hend"].ToString()));
                }
                else
                {
                    query = "update shifts_list set name=@name,shift_start_time=@start,shift_end_time=@end,latetime_start=@late,overtime_start=@over,early_go_time=@early,duty_working_hrs=@hours,half_day_start=@hstart,half_day_end=@hend where code=@code;";
                    foreach (string key in new[] { "name", "start", "end", "late", "over", "early", "hours", "hstart", "hend", "code" })
                    {
                        parameters.Add(new SqlParameter("@" + key, (object)result[key].ToString()));
                    }
                }
                rtn = PayRoll_IList_execute(query, parameters.ToArray());
            }
            // The new employee code takes the numeric part after the first '-' of the highest
            // existing ecode, adds one, pads it to three digits and prefixes "14-". For example,
            // "14-027" gives 28, which becomes "14-028", and 999 becomes "14-1000". A code without
            // '-' makes CHARINDEX return 0, so the whole code is cast.
            if (table == "employee_list")
            {
                query = " SELECT top 1 cast(SUBSTRING(ecode,CHARINDEX('-',ecode)+1,LEN(ecode)) as Int) FROM employee  order by cast(SUBSTRING(ecode,CHARINDEX('-',ecode)+1,LEN(ecode)) as Int) desc";
              string  id = "14-" + (PayRoll_IList_ExecuteScalerValue (query)+1).ToString().PadLeft(3, '0');

                query = " INSERT INTO [dbo].[employee]  ([ecode],[name],[department],[designation],[etype],[gender],[shift],[app_date],[date_of_birth],[disch_date], [address],[cnic],[qualification],[contact_no],[mobile_no],[marital_status],[language],[age],[blood_group] ,[eobino],[ntnno] ,[religion],[nationality],[vname] ,[replacement_of],[bank_name],[bank_ac_no],[bank_branch],[permanent_date],[pcard_mno],[emp_category],[sbasic],[shr],[sconvey],[smedical],[sutility],[sothers],[salary],[pay_mode],[allow_overtime],[overtime_perhour],[allow_late],[allow_90_min_late],[late_deduct] ,[late_deduct_days],[employee_not_active]) values (@ecode,@name,@depart,@desig,@etype,@gender,@shift,@app_date,@dob_date,@disch_date,@address,@cnic,@qual,@contact_no,@mobile_no,@marital,@language,@age,@bgroup,@eobi,@ntn,@religion,@nationality,@vname,@replacement,@bank_name,@bank_ac,@bank_branch,@per_date,@pcardno,@emp_cat,@basics,@rent,@convey,@medical,@utility,@others,@salary,@paymode,@allow_overtime,@overtime,@allow_late,@latemin,@late_deduct,@late_days,@left)";
                parameters.Add(new SqlParameter("@ecode", id));
                foreach (string key in new[] { "name", "depart", "desig", "etype", "gender", "shift", "app_date", "dob_date", "address", "cnic", "qual", "contact_no", "mobile_no", "marital", "language", "age", "bgroup", "eobi", "ntn", "religion", "nationality", "vname", "replacement", "bank_name", "bank_ac", "bank_branch", "pcardno", "emp_cat", "paymode" })
                {
                    // Convert.ToString turns a missing key (null) into an empty string, whereas
                    // ToString would throw.
                    parameters.Add(new SqlParameter("@" + key, Convert.ToString((object)result[key])));
                }
                // An empty discharge or permanent date is sent as DBNull so that the column stores
                // NULL rather than an empty string. ToString here still needs the key to be
                // present.
                parameters.Add(new SqlParameter("@disch_date", result["disch_date"].ToString() == string.Empty ? (object)DBNull.Value : (object)result["disch_date"].ToString()));
                parameters.Add(new SqlParameter("@per_date", result["per_date"].ToString() == string.Empty ? (object)DBNull.Value : (object)result["per_date"].ToString()));
                foreach (string key in new[] { "basics", "rent", "convey", "medical", "utility", "others", "salary", "overtime", "latemin", "late_days" })
                {
                    // Convert.ToDecimal returns 0 for a missing key and throws for non-numeric
                    // text. late_days is treated as a decimal on insert but as an int in the
                    // update.
                    parameters.Add(new SqlParameter("@" + key, (object)Convert.ToDecimal((object)result[key])));
                }
                // The flags are sent as integers, for example 0 or 1.
                foreach (string key in new[] { "allow_overtime", "allow_late", "late_deduct", "left" })
                {
                    parameters.Add(new SqlParameter("@" + key, (object)Convert.ToInt32((object)result[key])));
                }
                rtn = PayRoll_IList_execute(query, parameters.ToArray());
            }
            return rtn;
        }
        /// <summary>
        /// Updates either a chart-of-accounts title pair or a full employee record on the payroll
        /// connection. Any other table returns 0 without touching the database.
        /// </summary>
        public int PayRoll_IList_Json_Update(string json, string table)
        {
            string query = ""; int rtn = 0;
            dynamic result = JObject.Parse(json);
            List<SqlParameter> parameters = new List<SqlParameter>();
            if (table == "COA")
            {
                // Rows are matched on ac_no, and both the English title and name_urdu are
                // overwritten.
                query = "Update AC set Title=@name,name_urdu=@name_urdu where ac_no=@code";
                parameters.Add(new SqlParameter("@name", Convert.ToString((object)result["name"])));
                parameters.Add(new SqlParameter("@name_urdu", Convert.ToString((object)result["name_urdu"])));
                parameters.Add(new SqlParameter("@code", Convert.ToString((object)result["code"])));
                rtn = PayRoll_IList_execute(query, parameters.ToArray());
            }
            else if (table == "employee_list")
            {
                // Every employee column is overwritten, so a key missing from the JSON stores an
                // empty string, 0, or NULL for the two dates rather than keeping the old value.
                query = " update employee  set name=@name,department=@depart, designation=@desig,etype=@etype, gender=@gender,shift=@shift, app_date=@app_date,date_of_birth=@dob_date, disch_date=@disch_date, address=@address,cnic=@cnic,qualification=@qual, contact_no=@contact_no,mobile_no=@mobile_no, marital_status=@marital,language=@language,age=@age, blood_group=@bgroup, eobino=@eobi, ntnno=@ntn, religion=@religion, nationality=@nationality,vname=@vname, replacement_of=@replacement,bank_name=@bank_name, bank_ac_no=@bank_ac,bank_branch=@bank_branch, permanent_date=@per_date, pcard_mno=@pcardno, emp_category=@emp_cat,sbasic=@basics, shr=@rent,sconvey=@convey, smedical=@medical,sutility=@utility, sothers=@others,salary=@salary, pay_mode=@paymode,allow_overtime=@allow_overtime, overtime_perhour=@overtime,allow_late=@allow_late, allow_90_min_late=@latemin,late_deduct=@late_deduct, late_deduct_days=@late_days,employee_not_active=@left where ecode=@ecode";
                foreach (string key in new[] { "name", "depart", "desig", "etype", "gender", "shift", "app_date", "dob_date", "address", "cnic", "qual", "contact_no", "mobile_no", "marital", "language", "age", "bgroup", "eobi", "ntn", "religion", "nationality", "vname", "replacement", "bank_name", "bank_ac", "bank_branch", "pcardno", "emp_cat", "paymode" })
                {
                    parameters.Add(new SqlParameter("@" + key, Convert.ToString((object)result[key])));
                }
                parameters.Add(new SqlParameter("@disch_date", result["disch_date"].ToString() == string.Empty ? (object)DBNull.Value : (object)result["disch_date"].ToString()));
                parameters.Add(new SqlParameter("@per_date", result["per_date"].ToString() == string.Empty ? (object)DBNull.Value : (object)result["per_date"].ToString()));
                foreach (string key in new[] { "basics", "rent", "convey", "medical", "utility", "others", "salary", "overtime", "latemin" })
                {
                    parameters.Add(new SqlParameter("@" + key, (object)Convert.ToDecimal((object)result[key])));
                }
                foreach (string key in new[] { "allow_overtime", "allow_late", "late_deduct", "late_days", "left" })
                {
                    // Convert.ToInt32 on a JSON value rounds fractional numbers, while numeric
                    // text with a fraction such as "1.5" throws.
                    parameters.Add(new SqlParameter("@" + key, (object)Convert.ToInt32((object)result[key])));
                }
                // The ecode is trimmed and matched exactly, unlike the delete, which also trims
                // the stored code.
                parameters.Add(new SqlParameter("@ecode", (object)result["ecode"].ToString().Trim()));
                rtn = PayRoll_IList_execute(query, parameters.ToArray());

            }
            return rtn;
        }
        /// <summary>
        /// Deletes one row from the payroll list chosen by table, keyed by "code", or deletes an
        /// employee together with that employee's attendance rows. It returns the affected-row
        /// count from PayRoll_IList_execute.
        /// </summary>
        public int PayRoll_IList_Json_Delete(string json, string table)
        {
            int rtn = 0;
            dynamic result = JObject.Parse(json);
            List<SqlParameter> parameters = new List<SqlParameter>();

            string query = "";
            if (table == "designation")
            {
                query = "delete from designation_list where code=@code ";
                parameters.Add(new SqlParameter("@code", (object)result["code"].ToString()));
            }
            if (table == "department")
            {
                query = "delete from department where code=@code ";
                parameters.Add(new SqlParameter("@code", (object)result["code"].ToString()));
            }
            if (table == "qualification")
            {
                query = "delete from qualification_list where code=@code ";
                parameters.Add(new SqlParameter("@code", (object)result["code"].ToString()));
            }
            if (table == "employe_type")
            {
                query = "delete from employee_type_list where code=@code ";
                parameters.Add(new SqlParameter("@code", (object)result["code"].ToString()));
            }
            if (table == "settlement")
            {
                query = "delete from fsettle where code=@code ";
                parameters.Add(new SqlParameter("@code", (object)result["code"].ToString()));
            }
            if (table == "shift")
            {
                query = "delete from shifts_list where code=@code ";
                parameters.Add(new SqlParameter("@code", (object)result["code"].ToString()));
            }
             if (table == "employee_list")
            {
                // Attendance rows are removed in the same batch before the employee row. The
                // employee match applies RTRIM to the stored code, so trailing spaces in the
                // column do not prevent the delete.
                query = "delete from Attendance where ecode=@ecode;" + " delete from employee where rtrim(ecode)=@ecode";
                parameters.Add(new SqlParameter("@ecode", (object)result["ecode"].ToString().Trim()));
            }
            rtn = PayRoll_IList_execute(query, parameters.ToArray());
            return rtn;
        }

        /// <summary>
        /// Builds a delete by idno only when table is "city", and the integer id is written into
        /// the statement text.
        /// </summary>
        public int PayRoll_IList_Delete(string table, int id)
        {
             int rtn = 0;
            string query = "";
            if (table == "city")
            {
                query = "Delete from " + table + " where idno=" + id ;
            }
            rtn = PayRoll_IList_execute(query);
            return rtn;
        }
        /// <summary>
        /// Returns a lookup list as PayRoll_IList_GetTable output, ordered by numeric code.
        /// "emplyee_list" instead returns six result sets from PayRoll_IList_GetDataSet: employees,
        /// departments, designations, qualifications, employee types and shifts. An unmatched name
        /// returns an empty string.
        /// </summary>
        public string PayRoll_IList_Data(string table)
        {
            string query = "";
            string msg = "";

            // Surrounding spaces in the table name are removed, so " shift " still matches.
            table = table.Trim();

            if (table == "designation")
            {
                query = "select * from designation_list order by CAST(code as Int) ";
                msg = PayRoll_IList_GetTable(query);
            }
            if (table == "department")
            {
                query = "select * from department order by CAST(code as Int) ";
                msg = PayRoll_IList_GetTable(query);
            }
            if (table == "qualification")
            {
                query = "select * from qualification_list order by CAST(code as Int) ";
                msg = PayRoll_IList_GetTable(query);
            }
            if (table == "employe_type")
            {
                query = "select * from employee_type_list order by CAST(code as Int) ";
                msg = PayRoll_IList_GetTable(query);
            }
            if (table == "settlement")
            {
                query = "select * from fsettle order by CAST(code as Int) ";
                msg = PayRoll_IList_GetTable(query);
            }
            if (table == "shift")
            {
                query = "select * from shifts_list order by CAST(code as Int) ";
                msg = PayRoll_IList_GetTable(query);
            }
            // This branch matches "emplyee_list", not the "employee_list" key used by the other
            // payroll methods.
            if (table == "emplyee_list")
            {
                // Shift entries are labelled with their times. For example, a shift named Morning
                // with times 09:00 and 17:00 is listed as "Morning(09:00-17:00)". This
                // concatenation yields NULL if any of the three parts is NULL.
                query = " select ecode  ,name from employee name order by name; select  code ,name from department order by name;  select  code ,name from designation_list order by name;  select  code ,name from qualification_list order by name;  select  code ,name from employee_type_list order by name;  select  code ,name+'('+shift_start_time+'-'+shift_end_time+')' as name from shifts_list order by name;";
                msg = PayRoll_IList_GetDataSet(query);
            }
            if (table == "Single_Attendance_Load")
            {
                query = " select ecode,name from employee order by name";
                msg = PayRoll_IList_GetTable(query);
            }
            return msg;
        }
        /// <summary>
        /// Reads one shift by code, one employee by ecode, or the attendance of all employees for a
        /// date, depending on type. An unmatched type returns an empty string.
        /// </summary>
        public string PayRoll_IList_Data_Json(string type, string json)
        {
            string query = "";
            string msg = "";
            dynamic result = JObject.Parse(json);
            if (type == "shift")
            {
                string shift = result["code"].ToString().Trim();
                // RTRIM on the stored code lets a space-padded column match the trimmed request
                // value.
                query = " select * from shifts_list where rtrim(code)=@code order by cast(code as Int);";
                msg = PayRoll_IList_GetTable(query, new SqlParameter("@code", shift));
            }
            if (type == "employee_list")
            {
                query = " select * from employee where rtrim(ecode)=@ecode";
                msg = PayRoll_IList_GetTable(query, new SqlParameter("@ecode", result["ecode"].ToString().Trim()));
            }
            if (type == "getatt")
            {
                // For each employee, CROSS APPLY takes only the attendance row with the highest
                // idno whose date part equals the requested date. Employees with no row for that
                // day are left out of the result.
                query = " select d.ecode,d.name,d.shift,ds.* from employee as d " + " cross apply(select top 1 * from Attendance " + " where ecode = d.ecode and CAST(attdate AS DATE) = CAST(@date AS DATE) " + " order by idno desc) as ds";
                msg = PayRoll_IList_GetTable(query, new SqlParameter("@date", result["date"].ToString()));
            }

            return msg;
        }


        /// <summary>
        /// Returns the first column of the first row as an int, 1 when the query returns no rows,
        /// and 0 when a SqlException occurs.
        /// </summary>
        private int PayRoll_IList_Lastid(string query)
        {
            int cntr = 0;
            try {using  (con = new SqlConnection (payroll_cs)) {con.Open(); cm = new SqlCommand(query, con); object value = cm.ExecuteScalar(); cntr = value == null ? 1 : Convert.ToInt32(value); }}
            catch (SqlException ex) { }
            finally { if (con.State == ConnectionState.Open) { con.Close(); } }
            return cntr;
        }
      
        /// <summary>
        /// Runs a non-query on the payroll connection and returns its affected-row count, or 0
        /// after a SqlException. Each SqlParameter can belong to only one command's collection,
        /// which is why callers build new ones on every call.
        /// </summary>
        private int PayRoll_IList_execute(string query, params SqlParameter[] parameters)
        {
            int rtn = 0;
            try{using (con = new SqlConnection(payroll_cs)) { con.Open(); cm = new SqlCommand(query, con); if (parameters != null) { cm.Parameters.AddRange(parameters); } rtn = cm.ExecuteNonQuery(); } }
            catch (SqlException ex) { }
            finally { if (con.State == ConnectionState.Open) { con.Close(); } }
            return rtn;
        }

        #endregion

    }
}
