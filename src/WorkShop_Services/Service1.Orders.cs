/*
 * Saves order documents held in a pair of SQL tables (a master row and its detail lines), either
 * creating, replacing or removing one order. Each method takes a JSON object that names the master
 * and detail tables and carries the header fields, plus a "Child" array of line items for insert
 * and update. Each also takes user, system and type values that are written to the Log table.
 * Insert and update run all their statements inside one SqlTransaction. They read the saved rows
 * back and store them as JSON in Log before committing, so a failed log insert undoes the whole
 * save. Delete takes a snapshot and writes the Log row before removing anything, then passes the
 * removed item numbers to Update_Stock once the removal is committed.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Data;
using System.Web.Configuration;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        /// <summary>
        /// Creates a new order and returns its invoice number as a string, or "0" when nothing is
        /// saved. Only a SqlException is caught. A malformed JSON value, a missing property read
        /// with ToString (which throws NullReferenceException) or a non-numeric number field throws
        /// out of the method before or during the transaction.
        /// </summary>
        public string Order_Insert(string json)
        {
            // The "Child" array becomes a DataTable whose column names must include sno, item,
            // partno, brand, desc, sub, qty, rate, amount, disc_rate, disc_per, disc_amt and
            // net_amt, because the detail loop reads each of them by name.
            JObject master = JObject.Parse(json);
            string childData = master["Child"].ToString();
            DataTable dt = (DataTable)JsonConvert.DeserializeObject(childData, (typeof(DataTable)));
            string user = master["User"].ToString();
            string system = master["System"].ToString();
            string type = master["Type"].ToString();
            string date = master["edate"].ToString();
            string warehouse = master["warehouse"].ToString();
            // Every character that is not a letter, digit, underscore or dot is stripped from both
            // table names before they are pasted into SQL text. For example, "dbo.Sale Master;"
            // becomes "dbo.SaleMaster", while a schema-qualified name keeps its dot.
            master["Master"] = Regex.Replace(Convert.ToString(master["Master"]), @"[^\w.]", "");
            master["Detail"] = Regex.Replace(Convert.ToString(master["Detail"]), @"[^\w.]", "");


            int result = 0;
            int res = 0;
            int invoice_no = 0;
            int key_pk = 0;
            int logged = 0;

            string mess = "";
            DataSet ds = new DataSet();
            SqlTransaction transaction = null;

            // One command built from this text is reused for every detail line. Each line is
            // linked to the master row through key_fk, which receives the key_pk value computed
            // below.
            string detail_insert = " insert into " + master["Detail"] + "(key_fk,citmno,acitno,prtno,bn,invdesc,subdesc,qty,rate,amt,dscrate,dscr_p,disc,ntamt) values  (@key,@sno,@item,@partno,@brand,@desc,@sub,@qty,@rate,@amt,@disc_rate,@disc_p,@disc,@amount)";

            // The column list and the value list in sql1 are matched by position, so a column
            // added to one must be added to the other in the same place.
            string sql = " insert into " + master["Master"] + "(key_pk,invtype,clkdate,date,invoice_no,mrdminv_no,acode," +
             "c_code,duedate,days,prtclar,warehouse,amtgrs,disc,expmnininv,courier,amtnet,gstp,gsta,amtnetwgst,itp,ita,na_w_itax,ttlamtnet,citmno,quotation_no,closed,users) " +
             "values ";

            string sql1 = " (@key_pk,@invtype,@edate,@date,@invoice,@vno,@debit,@credit,@duedate,@days,@remarks,@warehouse,@gross,@disc,@expense,@courier,@net,@gstp,@gsta,@gst_amt,@itp,@itpa,@itp_amt,@total,@qty,@quotation_no,@closed,@users); ";

            // Both selects join master to detail and filter on key_fk, so a master row with no
            // detail lines is returned by neither query. The key is appended after the insert once
            // it is known.
            string master_select = "select distinct  sm.*  from " + master["Master"] + " sm inner join " + master["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=";
            string detail_select = "select distinct  sd.*  from " + master["Master"] + " sm inner join " + master["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=";
            try
            {
                // The connection, command, adapter and command builder are assigned to members of
                // the class rather than locals, so every method in this file overwrites the same
                // references.
                using (con = new SqlConnection(cs))
                {
                    con.Open();

                    transaction = con.BeginTransaction();
                    // The next invoice number is the current highest one plus one. On an empty
                    // table, ExecuteScalar returns null and Convert.ToInt32(null) gives 0, so the
                    // first order gets 1. A table whose highest invoice_no is 41 gives 42.
                    cm = new SqlCommand(" select top 1 " + "invoice_no" + " from " + master["Master"] + "  order by invoice_no desc;", con, transaction);
                    invoice_no = Convert.ToInt32(cm.ExecuteScalar()) + 1;

                    // The new key_pk is taken from the row with the highest invoice_no, not the
                    // highest key_pk, and then increased by one. Both reads run inside the
                    // transaction before the insert.
                    cm = new SqlCommand(" select top 1 " + "key_pk" + " from " + master["Master"] + " order by invoice_no desc;", con, transaction);
                    key_pk = Convert.ToInt32(cm.ExecuteScalar()) + 1;

                    // AddWithValue adds every header field below as a string, apart from the
                    // computed numbers and the converted ones. SQL Server then converts each
                    // string to its column's type, and a value it cannot convert raises a
                    // SqlException.
                    cm = new SqlCommand(sql + sql1, con, transaction);
                    cm.Parameters.AddWithValue("key_pk", key_pk);
                    cm.Parameters.AddWithValue("invtype", master["invtype"].ToString());
                    cm.Parameters.AddWithValue("edate", master["edate"].ToString());
                    cm.Parameters.AddWithValue("date", master["edate"].ToString());
                    cm.Parameters.AddWithValue("invoice", invoice_no);
                    cm.Parameters.AddWithValue("vno", master["vno"].ToString());
                    // An empty debit account is stored as NULL; an empty credit value is stored as
                    // an empty string.
                    cm.Parameters.AddWithValue("debit", (master["debit"].ToString() == string.Empty) ? DBNull.Value : (object)master["debit"].ToString());
                    cm.Parameters.AddWithValue("credit", master["credit"].ToString());
                    // Both duedate and days become NULL when the days text is empty. Otherwise
                    // duedate is passed on as text and days is parsed with Convert.ToInt32, which
                    // throws FormatException for text such as "ten".
                    cm.Parameters.AddWithValue("duedate", (master["days"].ToString() == string.Empty) ? DBNull.Value : (object)master["duedate"].ToString());
                    cm.Parameters.AddWithValue("days", (master["days"].ToString() == string.Empty) ? DBNull.Value : (object)Convert.ToInt32(master["days"].ToString()));
                    cm.Parameters.AddWithValue("remarks", master["remarks"].ToString());
                    // Unlike most header fields, an empty warehouse is stored as NULL.
                    cm.Parameters.AddWithValue("warehouse", (warehouse == string.Empty) ? DBNull.Value : (object)warehouse);
                    cm.Parameters.AddWithValue("gross", master["gross"].ToString());
                    cm.Parameters.AddWithValue("disc", master["disc_amt"].ToString());
                    cm.Parameters.AddWithValue("expense", master["freight"].ToString());
                    cm.Parameters.AddWithValue("courier", master["courier"].ToString());
                    cm.Parameters.AddWithValue("net", master["net_amt"].ToString());
                    cm.Parameters.AddWithValue("gstp", master["gst_per"].ToString());
                    cm.Parameters.AddWithValue("gsta", master["gst_val"].ToString());
                    cm.Parameters.AddWithValue("gst_amt", master["gstnet"].ToString());
                    cm.Parameters.AddWithValue("itp", master["it_per"].ToString());
                    cm.Parameters.AddWithValue("itpa", master["it_val"].ToString());
                    cm.Parameters.AddWithValue("itp_amt", master["itnet"].ToString());
                    cm.Parameters.AddWithValue("total", master["total"].ToString());
                    cm.Parameters.AddWithValue("qty", master["qty"].ToString());
                    // Only a property missing from the JSON gives null here. A property that is
                    // present but holds JSON null reaches Convert.ToInt32 as an empty string and
                    // throws FormatException.
                    cm.Parameters.AddWithValue("quotation_no", (master["quotation_no"] == null) ? DBNull.Value : (object)Convert.ToInt32(master["quotation_no"].ToString()));
                    cm.Parameters.AddWithValue("closed", (master["closed"] == null) ? DBNull.Value : (object)Convert.ToInt32(master["closed"].ToString()));
                    // A missing UserId is stored as NULL in users.
                    cm.Parameters.AddWithValue("users", (master["UserId"] != null) ? master["UserId"].ToString() : (object)DBNull.Value);

                    // A successful single-row insert returns 1. Any result of 0 or less skips to
                    // the rollback at the end of the method.
                    res = cm.ExecuteNonQuery();
                    if (res > 0)
                    {
                        // The parameters are declared once with fixed SQL types, and only their
                        // values change for each row, so one command serves the whole loop.
                        cm = new SqlCommand(detail_insert, con, transaction);
                        {
                            cm.Parameters.Add("key", SqlDbType.Int);
                            cm.Parameters.Add("sno", SqlDbType.Int);
                            cm.Parameters.Add("item", SqlDbType.Int);
                            cm.Parameters.Add("partno", SqlDbType.VarChar);
                            cm.Parameters.Add("brand", SqlDbType.VarChar);
                            cm.Parameters.Add("desc", SqlDbType.VarChar);
                            cm.Parameters.Add("sub", SqlDbType.VarChar);
                            cm.Parameters.Add("qty", SqlDbType.Decimal);
                            cm.Parameters.Add("rate", SqlDbType.Decimal);
                            cm.Parameters.Add("amt", SqlDbType.Decimal);
                            cm.Parameters.Add("disc_rate", SqlDbType.Decimal);
                            cm.Parameters.Add("disc_p", SqlDbType.Decimal);
                            cm.Parameters.Add("disc", SqlDbType.Decimal);
                            cm.Parameters.Add("amount", SqlDbType.Decimal);

                            // Each Child row becomes one detail row under the same key_pk. The sno
                            // and item values go through Convert.ToInt32, and all money and
                            // quantity values go through Convert.ToDecimal, so a DBNull cell
                            // throws InvalidCastException.
                            foreach (DataRow row in dt.Rows)
                            {
                                cm.Parameters["key"].Value = key_pk;
                                cm.Parameters["sno"].Value = Convert.ToInt32(row["sno"]);
                                cm.Parameters["item"].Value = Convert.ToInt32(row["item"]);
                                cm.Parameters["partno"].Value = Convert.ToString(row["partno"]);
                                cm.Parameters["brand"].Value = Convert.ToString(row["brand"]);
                                cm.Parameters["desc"].Value = Convert.ToString(row["desc"]);
                                cm.Parameters["sub"].Value = Convert.ToString(row["sub"]);
                                cm.Parameters["qty"].Value = Convert.ToDecimal(row["qty"]);
                                cm.Parameters["rate"].Value = Convert.ToDecimal(row["rate"]);
                                // The JSON names differ from the column names here: "amount" fills
                                // amt, "disc_per" fills dscr_p, "disc_amt" fills disc, and
                                // "net_amt" fills ntamt.
                                cm.Parameters["amt"].Value = Convert.ToDecimal(row["amount"]);
                                cm.Parameters["disc_rate"].Value = Convert.ToDecimal(row["disc_rate"]);
                                cm.Parameters["disc_p"].Value = Convert.ToDecimal(row["disc_per"]);
                                cm.Parameters["disc"].Value = Convert.ToDecimal(row["disc_amt"]);
                                cm.Parameters["amount"].Value = Convert.ToDecimal(row["net_amt"]);
                                // res adds each detail row's count to the master row's count.
                                res = res + cm.ExecuteNonQuery();
                            }
                        }
                        // Because res already includes the master insert, this test passes even
                        // when Child has no rows.
                        if (res > 0)
                        {
                            master_select = master_select + key_pk;
                            detail_select = detail_select + key_pk;
                            // The two selects are sent as one batch, so Fill puts them in two
                            // tables in order. The select command must join the open transaction,
                            // or SQL Server rejects it on a connection that has a pending
                            // transaction.
                            using (adp = new SqlDataAdapter(master_select + ";" + detail_select, con))
                            {
                                adp.SelectCommand.Transaction = transaction;
                                cmd = new SqlCommandBuilder(adp);
                                adp.Fill(ds);
                                // The two tables are renamed so that the logged JSON has "Master"
                                // and "Child" keys, matching the shape of the request's child
                                // array.
                                ds.Tables[0].TableName = "Master";
                                ds.Tables[1].TableName = "Child";
                            }
                            // The method's json argument is overwritten with the saved rows as
                            // indented JSON. That text is what gets logged, not the original
                            // request.
                            json = JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);

                            // The Log row records the invoice number, the type, the system and
                            // user values, the fixed remark 'New Entry' and the snapshot. It runs
                            // in the same transaction, so it commits or rolls back together with
                            // the order.
                            cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,@type,@logdate,@s_user,@l_user,'New Entry',@data)", con, transaction);
                            cm.Parameters.AddWithValue("entry", invoice_no);
                            cm.Parameters.AddWithValue("type", type);
                            // The log time is the server's local clock, formatted as text in the
                            // form yyyy-MM-dd HH:mm:ss.
                            cm.Parameters.AddWithValue("logdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            cm.Parameters.AddWithValue("s_user", system);
                            cm.Parameters.AddWithValue("l_user", user);
                            cm.Parameters.AddWithValue("data", json);
                            logged = cm.ExecuteNonQuery();
                            // The order is committed only after its log row is written. The caller
                            // receives the new invoice number only in that case.
                            if (logged > 0)
                            {
                                transaction.Commit();
                                result = invoice_no;
                            }
                            else
                            {
                                transaction.Rollback();
                                result = 0;
                            }
                        }
                        else
                        {
                            transaction.Rollback();
                            result = 0;
                        }
                    }
                    else
                    {
                        transaction.Rollback();
                        result = 0;

                    }
                }
            }
            catch (SqlException ex)
            {
                // The message is passed to excp, and result stays 0. The rollback is tried only
                // when a transaction was begun and is still open; a committed or rolled-back
                // SqlTransaction has a null Connection.
                excp(ex.Message);
                mess = ex.Message;
                if (transaction != null && transaction.Connection != null)
                {
                    transaction.Rollback();
                }
            }
            finally
            {
                // The State check avoids calling Close on a connection that the using block has
                // already closed.
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            // The return value is "0" on any failure path, otherwise the new invoice number.
            return result.ToString();
        }

        /// <summary>
        /// Replaces an existing order's header and all of its lines. It returns the order's key as
        /// a string on success, or "0". The same exception rules apply as for insert.
        /// </summary>
        public string Order_Update(string json)
        {
            JObject master = JObject.Parse(json);
            string childData = master["Child"].ToString();
            DataTable dt = (DataTable)JsonConvert.DeserializeObject(childData, (typeof(DataTable)));
            string user = master["User"].ToString();
            string system = master["System"].ToString();
            // key selects the master row to overwrite. inv is the invoice number that is written
            // to the log; invoice_no itself is never changed here.
            int key = Convert.ToInt32(master["key"].ToString());
            string type = master["Type"].ToString();
            string date = master["edate"].ToString();
            string warehouse = master["warehouse"].ToString();
            master["Master"] = Regex.Replace(Convert.ToString(master["Master"]), @"[^\w.]", "");
            master["Detail"] = Regex.Replace(Convert.ToString(master["Detail"]), @"[^\w.]", "");

            int result = 0;
            int res = 0;
            int logged = 0;
            int inv = Convert.ToInt32(master["inv"].ToString());

            // The detail rows are removed by key and then rebuilt from Child. Lines left out of
            // the request therefore disappear, rather than being matched and updated.
            string delq = "Delete from " + master["Detail"] + " where key_fk=" + key + ";";
            DataTable dtr = new DataTable();
            string mess = "";
            DataSet ds = new DataSet();
            SqlTransaction transaction = null;

            // This statement leaves key_pk, invoice_no, quotation_no and users as they were. Both
            // clkdate and date take the single edate value.
            string master_update = "  Update " + master["Master"] + " set invtype=@invtype,clkdate=@edate,date=@edate,mrdminv_no=@vno,acode=@debit,c_code=@credit,duedate=@duedate,days=@days,prtclar=@remarks,  warehouse=@warehouse,amtgrs=@gross,disc=@disc,expmnininv=@expense,courier=@courier,amtnet=@net,gstp=@gstp,gsta=@gsta,amtnetwgst=@gst_amt,  itp=@itp,ita=@itpa,na_w_itax=@itp_amt,ttlamtnet=@total,closed=@closed where key_pk=@key_pk";
            string detail_insert = " insert into " + master["Detail"] + "(key_fk,citmno,acitno,prtno,bn,invdesc,subdesc,qty,rate,amt,dscrate,dscr_p,disc,ntamt) values  (@key,@sno,@item,@partno,@brand,@desc,@sub,@qty,@rate,@amt,@disc_rate,@disc_p,@disc,@amount)";
            string master_select = "select distinct  sm.*  from " + master["Master"] + " sm inner join " + master["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key;
            string detail_select = "select distinct  sd.*  from " + master["Master"] + " sm inner join " + master["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key;

            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    transaction = con.BeginTransaction();
                    cm = new SqlCommand(master_update, con, transaction);
                    cm.Parameters.AddWithValue("key_pk", key);
                    cm.Parameters.AddWithValue("invtype", master["invtype"].ToString());
                    cm.Parameters.AddWithValue("edate", master["edate"].ToString());
                    cm.Parameters.AddWithValue("invoice", inv);
                    cm.Parameters.AddWithValue("vno", master["vno"].ToString());
                    cm.Parameters.AddWithValue("debit", (master["debit"].ToString() == string.Empty) ? DBNull.Value : (object)master["debit"].ToString());
                    cm.Parameters.AddWithValue("credit", master["credit"].ToString());
                    cm.Parameters.AddWithValue("duedate", (master["days"].ToString() == string.Empty) ? DBNull.Value : (object)master["duedate"].ToString());
                    cm.Parameters.AddWithValue("days", (master["days"].ToString() == string.Empty) ? DBNull.Value : (object)Convert.ToInt32(master["days"].ToString()));
                    cm.Parameters.AddWithValue("remarks", master["remarks"].ToString());
                    // Unlike the insert, an empty warehouse is stored here as an empty string, not
                    // NULL.
                    cm.Parameters.AddWithValue("warehouse", master["warehouse"].ToString());
                    cm.Parameters.AddWithValue("gross", master["gross"].ToString());
                    cm.Parameters.AddWithValue("disc", master["disc_amt"].ToString());
                    cm.Parameters.AddWithValue("expense", master["freight"].ToString());
                    cm.Parameters.AddWithValue("courier", master["courier"].ToString());
                    cm.Parameters.AddWithValue("net", master["net_amt"].ToString());
                    cm.Parameters.AddWithValue("gstp", master["gst_per"].ToString());
                    cm.Parameters.AddWithValue("gsta", master["gst_val"].ToString());
                    cm.Parameters.AddWithValue("gst_amt", master["gstnet"].ToString());
                    cm.Parameters.AddWithValue("itp", master["it_per"].ToString());
                    cm.Parameters.AddWithValue("itpa", master["it_val"].ToString());
                    cm.Parameters.AddWithValue("itp_amt", master["itnet"].ToString());
                    cm.Parameters.AddWithValue("total", master["total"].ToString());
                    cm.Parameters.AddWithValue("closed", (master["closed"] == null) ? DBNull.Value : (object)Convert.ToInt32(master["closed"].ToString()));
                    // A result of 0 means no row has that key_pk, and the method then rolls back
                    // and returns "0" without touching the details.
                    res = cm.ExecuteNonQuery();
                    if (res > 0)
                    {
                        // The delete's row count is not added to res, so an order that had no
                        // lines still continues.
                        cm = new SqlCommand(delq, con, transaction);
                        cm.ExecuteNonQuery();

                        // This uses the same reusable typed-parameter pattern as the insert, with
                        // key supplying key_fk for every line.
                        cm = new SqlCommand(detail_insert, con, transaction);
                        {
                            cm.Parameters.Add("key", SqlDbType.Int);
                            cm.Parameters.Add("sno", SqlDbType.Int);
                            cm.Parameters.Add("item", SqlDbType.Int);
                            cm.Parameters.Add("partno", SqlDbType.VarChar);
                            cm.Parameters.Add("brand", SqlDbType.VarChar);
                            cm.Parameters.Add("desc", SqlDbType.VarChar);
                            cm.Parameters.Add("sub", SqlDbType.VarChar);
                            cm.Parameters.Add("qty", SqlDbType.Decimal);
                            cm.Parameters.Add("rate", SqlDbType.Decimal);
                            cm.Parameters.Add("amt", SqlDbType.Decimal);
                            cm.Parameters.Add("disc_rate", SqlDbType.Decimal);
                            cm.Parameters.Add("disc_p", SqlDbType.Decimal);
                            cm.Parameters.Add("disc", SqlDbType.Decimal);
                            cm.Parameters.Add("amount", SqlDbType.Decimal);

                            // The same column name mapping as the insert applies: "amount" goes to
                            // amt, "disc_per" to dscr_p, "disc_amt" to disc, and "net_amt" to
                            // ntamt.
                            foreach (DataRow row in dt.Rows)
                            {
                                cm.Parameters["key"].Value = key;
                                cm.Parameters["sno"].Value = Convert.ToInt32(row["sno"]);
                                cm.Parameters["item"].Value = Convert.ToInt32(row["item"]);
                                cm.Parameters["partno"].Value = Convert.ToString(row["partno"]);
                                cm.Parameters["brand"].Value = Convert.ToString(row["brand"]);
                                cm.Parameters["desc"].Value = Convert.ToString(row["desc"]);
                                cm.Parameters["sub"].Value = Convert.ToString(row["sub"]);
                                cm.Parameters["qty"].Value = Convert.ToDecimal(row["qty"]);
                                cm.Parameters["rate"].Value = Convert.ToDecimal(row["rate"]);
                                cm.Parameters["amt"].Value = Convert.ToDecimal(row["amount"]);
                                cm.Parameters["disc_rate"].Value = Convert.ToDecimal(row["disc_rate"]);
                                cm.Parameters["disc_p"].Value = Convert.ToDecimal(row["disc_per"]);
                                cm.Parameters["disc"].Value = Convert.ToDecimal(row["disc_amt"]);
                                cm.Parameters["amount"].Value = Convert.ToDecimal(row["net_amt"]);
                                res = res + cm.ExecuteNonQuery();

                            }
                        }
                        // res already counts the updated master row, so this holds even when Child
                        // is empty.
                        if (res > 0)
                        {
                            // The read-back runs inside the transaction, so the snapshot shows the
                            // rebuilt lines before they are committed.
                            using (adp = new SqlDataAdapter(master_select + ";" + detail_select, con))
                            {
                                adp.SelectCommand.Transaction = transaction;
                                cmd = new SqlCommandBuilder(adp);
                                adp.Fill(ds);
                                ds.Tables[0].TableName = "Master";
                                ds.Tables[1].TableName = "Child";
                            }
                            json = JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);

                            // The log row uses the remark 'Modified Entry' and the invoice number
                            // inv. A failed log insert rolls back the header update and the line
                            // rebuild together.
                            cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,@type,@logdate,@s_user,@l_user,'Modified Entry',@data)", con, transaction);
                            cm.Parameters.AddWithValue("entry", inv);
                            cm.Parameters.AddWithValue("type", type);
                            cm.Parameters.AddWithValue("logdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            cm.Parameters.AddWithValue("s_user", system);
                            cm.Parameters.AddWithValue("l_user", user);
                            cm.Parameters.AddWithValue("data", json);
                            logged = cm.ExecuteNonQuery();
                            // On commit the caller gets back the key it sent, not the invoice
                            // number.
                            if (logged > 0)
                            {
                                transaction.Commit();
                                result = key;
                            }
                            else
                            {
                                transaction.Rollback();
                                result = 0;
                            }
                        }
                        else
                        {
                            transaction.Rollback();
                            result = 0;
                        }

                    }
                    else
                    {
                        transaction.Rollback();
                        result = 0;

                    }
                }
            }
            catch (SqlException ex)
            {
                // The message is passed to excp, and any open transaction is rolled back, leaving
                // the order as it was before the call.
                excp(ex.Message);
                mess = ex.Message;
                if (transaction != null && transaction.Connection != null)
                {
                    transaction.Rollback();
                }
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            // The return value is the order's key on success, or "0" on any failure.
            return result.ToString();
        }

        /// <summary>
        /// Removes one order's master row and detail rows and returns its invoice number, or 0.
        /// Unlike the other two methods, it returns an int.
        /// </summary>
        public int Order_Delete(string jsondata)
        {
            {
                int result = 0;
                JObject master = JObject.Parse(jsondata);
                // inv is only used for the log entry and the return value; key selects the rows to
                // delete.
                int inv = Convert.ToInt32(master["inv"].ToString());
                string user = master["User"].ToString();
                string system = master["System"].ToString();
                int key = Convert.ToInt32(master["key"].ToString());
                string type = master["Type"].ToString();
                master["Master"] = Regex.Replace(Convert.ToString(master["Master"]), @"[^\w.]", "");
                master["Detail"] = Regex.Replace(Convert.ToString(master["Detail"]), @"[^\w.]", "");
                DataTable dtr = new DataTable();
                // Both snapshot queries use the inner join, so they capture the order only if it
                // still has at least one detail line.
                string master_select = "select distinct  sm.*  from " + master["Master"] + " sm inner join " + master["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key;
                string detail_select = "select distinct  sd.*  from " + master["Master"] + " sm inner join " + master["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key;
                string sql = master_select + ";" + detail_select;
                SqlTransaction transaction = null;

                string log_data = "";
                // The master and detail deletes are joined into one batch. ExecuteNonQuery returns
                // the total rows removed by both statements.
                string delq = "Delete from " + master["Detail"] + " where key_fk=" + key + ";";
                string delq2 = "Delete from " + master["Master"] + " where key_pk=" + key + ";";
                // Joining the strings produces ";;" between the two statements; SQL Server accepts
                // the empty statement.
                string delq3 = delq + ";" + delq2;
                DataSet ds = new DataSet();
                try
                {
                    using (con = new SqlConnection(cs))
                    {
                        con.Open();
                        // The item numbers of the lines are read before anything is deleted,
                        // because the rows that hold them are gone once the delete commits. They
                        // are later passed to Update_Stock.
                        adp = new SqlDataAdapter("Select acitno as item from " + master["Detail"] + " where key_fk=" + key, con);
                        using (adp)
                        {
                            // No transaction has been started yet, so this assigns null and the
                            // read runs outside any transaction.
                            adp.SelectCommand.Transaction = transaction;
                            cmd = new SqlCommandBuilder(adp);
                            adp.Fill(dtr);
                        }
                        // The master and detail snapshot is also taken before the transaction
                        // begins, so it shows the rows exactly as they are before deletion.
                        using (adp = new SqlDataAdapter(sql, con))
                        {
                            cmd = new SqlCommandBuilder(adp);
                            adp.Fill(ds);
                            log_data = JsonConvert.SerializeObject(ds.Tables[0]);
                            // Each table is serialized on its own, and the pair is serialized
                            // again. The logged data is therefore a JSON object whose master1 and
                            // master2 values are JSON strings, not nested arrays.
                            var auditRecord = new
                            {
                                master1 = log_data,
                                master2 = JsonConvert.SerializeObject(ds.Tables[1])
                            };

                            log_data = JsonConvert.SerializeObject(auditRecord);
                        }
                        // The log row is written first, inside the transaction. Its row count is
                        // ignored, but it is rolled back along with everything else if nothing is
                        // deleted.
                        transaction = con.BeginTransaction();
                        cm = new SqlCommand("Insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,@type,@logdate,@s_user,@l_user,'Delete Entry',@data)", con, transaction);
                        cm.Parameters.AddWithValue("entry", inv);
                        cm.Parameters.AddWithValue("type", type);
                        cm.Parameters.AddWithValue("logdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cm.Parameters.AddWithValue("s_user", system);
                        cm.Parameters.AddWithValue("l_user", user);
                        cm.Parameters.AddWithValue("data", log_data);
                        // The Log entry uses the remark 'Delete Entry' and the snapshot built
                        // above.
                        cm.ExecuteNonQuery();

                        // res counts rows from both deletes. A master row with no lines still
                        // gives 1, while a key that matches nothing gives 0 and causes a rollback.
                        cm = new SqlCommand(delq3, con, transaction);
                        int res = cm.ExecuteNonQuery();
                        if (res >0)
                        {
                            // Update_Stock runs only after the commit and on its own, outside the
                            // transaction. A failure inside it cannot undo the delete.
                            transaction.Commit();
                            Update_Stock(dtr);
                            result = inv;
                        }
                        else
                        {
                            transaction.Rollback();
                            result = 0;
                        }
                    }
                }
                catch (SqlException ex)
                {
                    // Only the message is passed to excp, and result stays 0.
                    excp(ex.Message);
                }
                finally
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                // The return value is the deleted order's invoice number, or 0 when nothing was
                // removed or a SqlException occurred.
                return result;
            }

        }
    }
}
