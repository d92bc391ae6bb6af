/*
 * Saves and rewrites header-plus-lines records in SQL Server from a JSON payload, each call
 * working inside one transaction. Quotation_Insert numbers a new header from the highest existing
 * invoice_no, inserts it, then inserts one line row per entry of the Child array. Quotation_Update
 * rewrites an existing header in place, deletes its lines and inserts the Child rows again. Both
 * then read the saved header and lines back, serialize them as JSON into the Log table, and commit
 * only if that log row was written. Table names come from the payload, and both methods work
 * through the class-level fields con, cm, adp and cmd.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        /// <summary>
        /// Returns the new invoice number as a string, or "0" when the header, lines or log write
        /// affects no rows or a SqlException is thrown. Any other exception, such as a missing JSON
        /// key or a non-numeric value, goes to the caller with the transaction left uncommitted.
        /// </summary>
        public string Quotation_Insert(string json)
        {
            JObject jObj = JObject.Parse(json);
            // Every character that is not a letter, digit, underscore or dot is removed, so a name
            // like dbo.Master stays intact while spaces, brackets and semicolons are dropped
            // before the names are concatenated into SQL text.
            jObj["Master"] = Regex.Replace(Convert.ToString(jObj["Master"]), @"[^\w.]", "");
            jObj["Detail"] = Regex.Replace(Convert.ToString(jObj["Detail"]), @"[^\w.]", "");
            // Child must be a JSON array of row objects; each row needs the sno, item, partno,
            // brand, maker, model, desc, sub, qty, rate, amount, disc_rate, disc_per, disc_amt and
            // net_amt columns read in the loop below.
            DataTable dataTable = (DataTable)JsonConvert.DeserializeObject(jObj["Child"].ToString(), typeof(DataTable));
            string users = jObj["User"].ToString();
            string system = jObj["System"].ToString();
            string type = jObj["Type"].ToString();
            string edate = jObj["edate"].ToString();
            string warehouse = jObj["warehouse"].ToString();
            // insert accumulates affected-row counts from the header insert and every line insert;
            // entry stays 0 unless the commit is reached.
            int entry = 0, insert = 0, log = 0, id = 0, invoice = 0;
            string res = "";
            DataSet ds = new DataSet();
            SqlTransaction objTran = null;
            // Child columns map to line columns as amount to amt, disc_per to dscr_p, disc_amt to
            // disc and net_amt to ntamt; key_fk receives the header key id.
            string detail = " insert into " + jObj["Detail"] + "(key_fk,citmno,acitno,prtno,bn,maker,model,invdesc,subdesc,qty,rate,amt,dscrate,dscr_p,disc,ntamt) values " +
     " (@key,@sno,@item,@partno,@brand,@maker,@model,@desc,@sub,@qty,@rate,@amt,@disc_rate,@disc_p,@disc,@amount)" +
     "  ";
            string master = " insert into " + jObj["Master"] + "(key_pk,invtype,clkdate,date,invoice_no,mrdminv_no,acode,c_code,duedate,days,prtclar," +
                "warehouse,amtgrs,disc,expmnininv,courier,amtnet,gstp,gsta,amtnetwgst,itp,ita,na_w_itax,ttlamtnet,citmno,quotation_no,closed,users,vn_number,reg_number,name,contactno,email) values ";
            string values = " (@key_pk,@invtype,@edate,@date,@invoice,@vno,@debit,@credit,@duedate,@days,@remarks,@warehouse,@gross,@disc,@expense,@courier,@net" +
                ",@gstp,@gsta,@gst_amt,@itp,@itpa,@itp_amt,@total,@qty,@quotation_no,@closed,@users,@vn_number,@reg_number,@name,@contactno,@email); ";
            string query = master + values;
            // Both selects end with an open key_fk filter that a number appended later completes;
            // joined with a semicolon they run as one batch returning the header rows, then the
            // line rows.
            string sel = "select distinct  sm.*  from " + jObj["Master"] + " sm inner join " + jObj["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=";
            string isel = "select distinct  sd.*  from " + jObj["Master"] + " sm inner join " + jObj["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=";
            try
            {

                con = new SqlConnection(cs);
                // The using disposes the same object held in con, so by the time the finally block
                // runs on this path the connection is already closed.
                using (SqlConnection thisConnection = con)
                {
                    con.Open();
                    // The two number lookups below run inside this transaction, so the header
                    // number and key are read in the same unit of work that writes them.
                    objTran = con.BeginTransaction();

                    // Next invoice number is the highest invoice_no plus one; on an empty table
                    // ExecuteScalar returns null, Convert.ToInt32 gives 0 and the first invoice is
                    // 1. Example: highest 41 gives 42.
                    using (cm = new SqlCommand(" select top 1 invoice_no from " + jObj["Master"] + "  order by invoice_no desc;", con, objTran))
                    {
                        invoice = Convert.ToInt32(cm.ExecuteScalar()) + 1;
                    }

                    // The new key_pk is the key of the row with the highest invoice_no plus one,
                    // not the highest key_pk plus one; a top row with key 57 gives id 58.
                    using (cm = new SqlCommand(" select top 1 key_pk from " + jObj["Master"] + " order by invoice_no desc;", con, objTran))
                    {
                        id = Convert.ToInt32(cm.ExecuteScalar()) + 1;
                    }

                    using (cm = new SqlCommand(query, con, objTran))
                    {
                        // clkdate and date both receive the payload's edate string, and invoice_no
                        // receives the computed number rather than a payload value.
                        cm.Parameters.AddWithValue("key_pk", id);
                        cm.Parameters.AddWithValue("invtype", jObj["invtype"].ToString());
                        cm.Parameters.AddWithValue("edate", jObj["edate"].ToString());
                        cm.Parameters.AddWithValue("date", jObj["edate"].ToString());
                        cm.Parameters.AddWithValue("invoice", invoice);
                        cm.Parameters.AddWithValue("vno", jObj["vno"].ToString());
                        cm.Parameters.AddWithValue("debit", jObj["debit"].ToString());
                        cm.Parameters.AddWithValue("credit", jObj["credit"].ToString());
                        // duedate is tied to days: when days is an empty string both columns
                        // become NULL even if duedate was sent; otherwise days must parse as an
                        // integer, or a FormatException escapes the SqlException handler.
                        cm.Parameters.AddWithValue("duedate", jObj["days"].ToString() == string.Empty ? (object)DBNull.Value : jObj["duedate"].ToString());
                        cm.Parameters.AddWithValue("days", jObj["days"].ToString() == string.Empty ? (object)DBNull.Value : Convert.ToInt32(jObj["days"].ToString()));
                        cm.Parameters.AddWithValue("remarks", jObj["remarks"].ToString());
                        // A null or empty warehouse is stored as NULL here.
                        cm.Parameters.AddWithValue("warehouse", (string.IsNullOrEmpty(warehouse)) ? (object)DBNull.Value : warehouse);
                        cm.Parameters.AddWithValue("gross", jObj["gross"].ToString());
                        cm.Parameters.AddWithValue("disc", jObj["disc_amt"].ToString());
                        cm.Parameters.AddWithValue("expense", jObj["freight"].ToString());
                        cm.Parameters.AddWithValue("courier", jObj["courier"].ToString());
                        cm.Parameters.AddWithValue("net", jObj["net_amt"].ToString());
                        cm.Parameters.AddWithValue("gstp", jObj["gst_per"].ToString());
                        cm.Parameters.AddWithValue("gsta", jObj["gst_val"].ToString());
                        cm.Parameters.AddWithValue("gst_amt", jObj["gstnet"].ToString());
                        cm.Parameters.AddWithValue("itp", jObj["it_per"].ToString());
                        cm.Parameters.AddWithValue("itpa", jObj["it_val"].ToString());
                        cm.Parameters.AddWithValue("itp_amt", jObj["itnet"].ToString());
                        cm.Parameters.AddWithValue("total", jObj["total"].ToString());
                        cm.Parameters.AddWithValue("qty", jObj["qty"].ToString());
                        // quotation_no, closed and UserId may be left out of the payload and then
                        // become NULL; when present, quotation_no and closed must convert to
                        // integers, while UserId is stored as text.
                        cm.Parameters.AddWithValue("quotation_no", jObj["quotation_no"] == null ? (object)DBNull.Value : Convert.ToInt32(jObj["quotation_no"].ToString()));
                        cm.Parameters.AddWithValue("closed", jObj["closed"] == null ? (object)DBNull.Value : Convert.ToInt32(jObj["closed"].ToString()));
                        cm.Parameters.AddWithValue("users", jObj["UserId"] != null ? jObj["UserId"].ToString() : (object)DBNull.Value);
                        cm.Parameters.AddWithValue("vn_number", jObj["vn_number"].ToString());
                        cm.Parameters.AddWithValue("reg_number", jObj["reg_number"].ToString());
                        cm.Parameters.AddWithValue("name", jObj["name"].ToString());
                        cm.Parameters.AddWithValue("contactno", jObj["contact_no"].ToString());
                        cm.Parameters.AddWithValue("email", jObj["email"].ToString());
                        insert = cm.ExecuteNonQuery();
                    }
                    // A header insert that affected no rows rolls the transaction back and returns
                    // 0 without touching the lines.
                    if (insert > 0)
                    {
                        using (cm = new SqlCommand(detail, con, objTran))
                        {
                            // Parameters are declared once with fixed types and only their values
                            // change per row, so one command serves every line.
                            cm.Parameters.Add("key", SqlDbType.Int);
                            cm.Parameters.Add("sno", SqlDbType.Int);
                            cm.Parameters.Add("item", SqlDbType.Int);
                            cm.Parameters.Add("partno", SqlDbType.VarChar);
                            cm.Parameters.Add("brand", SqlDbType.VarChar);
                            cm.Parameters.Add("maker", SqlDbType.VarChar);
                            cm.Parameters.Add("model", SqlDbType.VarChar);
                            cm.Parameters.Add("desc", SqlDbType.VarChar);
                            cm.Parameters.Add("sub", SqlDbType.VarChar);
                            cm.Parameters.Add("qty", SqlDbType.Decimal);
                            cm.Parameters.Add("rate", SqlDbType.Decimal);
                            cm.Parameters.Add("amt", SqlDbType.Decimal);
                            cm.Parameters.Add("disc_rate", SqlDbType.Decimal);
                            cm.Parameters.Add("disc_p", SqlDbType.Decimal);
                            cm.Parameters.Add("disc", SqlDbType.Decimal);
                            cm.Parameters.Add("amount", SqlDbType.Decimal);

                            // An empty Child array inserts no lines; insert still holds the
                            // header's count, so the method goes on to the read-back.
                            foreach (DataRow drc in dataTable.Rows)
                            {
                                cm.Parameters["key"].Value = id;
                                cm.Parameters["sno"].Value = Convert.ToInt32(drc["sno"]);
                                // An item of 0 is written as NULL; a DBNull or non-numeric item
                                // throws instead of reaching the database.
                                cm.Parameters["item"].Value = Convert.ToInt32(drc["item"]) == 0 ? (object)DBNull.Value : Convert.ToInt32(drc["item"]);
                                cm.Parameters["partno"].Value = Convert.ToString(drc["partno"]);
                                cm.Parameters["brand"].Value = Convert.ToString(drc["brand"]);
                                cm.Parameters["maker"].Value = Convert.ToString(drc["maker"]);
                                cm.Parameters["model"].Value = Convert.ToString(drc["model"]);
                                cm.Parameters["desc"].Value = Convert.ToString(drc["desc"]);
                                cm.Parameters["sub"].Value = Convert.ToString(drc["sub"]);
                                cm.Parameters["qty"].Value = Convert.ToDecimal(drc["qty"]);
                                cm.Parameters["rate"].Value = Convert.ToDecimal(drc["rate"]);
                                cm.Parameters["amt"].Value = Convert.ToDecimal(drc["amount"]);
                                cm.Parameters["disc_rate"].Value = Convert.ToDecimal(drc["disc_rate"]);
                                cm.Parameters["disc_p"].Value = Convert.ToDecimal(drc["disc_per"]);
                                cm.Parameters["disc"].Value = Convert.ToDecimal(drc["disc_amt"]);
                                cm.Parameters["amount"].Value = Convert.ToDecimal(drc["net_amt"]);
                                insert = insert + cm.ExecuteNonQuery();
                            }
                        }
                        // Because the running total already includes the header row, this check
                        // does not depend on the line inserts alone.
                        if (insert > 0)
                        {
                            sel = sel + invoice;
                            isel = isel + invoice;
                            // The invoice number completes both filters, so invoice 42 yields two
                            // selects ending in sd.key_fk=42, one for header columns and one for
                            // line columns.
                            string query1 = sel + ";" + isel;

                            using (adp = new SqlDataAdapter(query1, con))
                            {
                                // The select has to be enlisted in the open transaction, because
                                // SQL Server refuses a command on a connection with a pending
                                // local transaction otherwise; enlisting also lets it read the
                                // rows just written.
                                adp.SelectCommand.Transaction = objTran;

                                cmd = new SqlCommandBuilder(adp);
                                adp.Fill(ds);
                                // Fill names the batch's result tables Table and Table1; they are
                                // renamed so the logged JSON carries Master and Child keys.
                                ds.Tables[0].TableName = "Master";
                                ds.Tables[1].TableName = "Child";
                            }

                            // The DataSet becomes indented JSON, an object holding the Master and
                            // Child row arrays, stored as the log's data.
                            string datasetjson = JsonConvert.SerializeObject(ds, Formatting.Indented);

                            // The log row is written in the same transaction, with remarks fixed
                            // to 'New Entry' and Entry set to the invoice number, so header, lines
                            // and log commit or roll back together.
                            using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,@type,@logdate,@s_user,@l_user,'New Entry',@data)", con, objTran))
                            {
                                cm.Parameters.AddWithValue("entry", invoice);
                                cm.Parameters.AddWithValue("type", type);
                                // The log timestamp is the server's local clock formatted as text,
                                // not a payload value.
                                cm.Parameters.AddWithValue("logdate", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                cm.Parameters.AddWithValue("s_user", system);
                                cm.Parameters.AddWithValue("l_user", users);
                                cm.Parameters.AddWithValue("data", datasetjson);
                                log = cm.ExecuteNonQuery();
                            }

                            // Commit happens only here; every other path leaves the work
                            // uncommitted.
                            if (log > 0)
                            {
                                objTran.Commit();
                                entry = invoice;
                            }
                            else
                            {
                                objTran.Rollback();
                                entry = 0;
                            }
                        }
                        else
                        {
                            objTran.Rollback();
                            entry = 0;
                        }
                    }
                    else
                    {
                        objTran.Rollback();
                        entry = 0;
                    }
                }
            }

            catch (SqlException se)
            {
                // excp receives the SQL error text; entry is assigned only after Commit returns,
                // so the method still returns "0" from here.
                excp(se.Message);
                res = se.Message;
                // A SqlTransaction's Connection is null once it has been committed or rolled back,
                // so this guard rolls back only a transaction that is still pending.
                if (objTran != null && objTran.Connection != null)
                {
                    objTran.Rollback();
                }
            }
            finally
            {
                // Runs on every path, including exceptions other than SqlException that are not
                // caught above.
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            // The caller gets the invoice number on success and "0" on any handled failure.
            return entry.ToString();
        }

        /// <summary>
        /// Rewrites the header identified by the payload's key, replaces all its lines with the
        /// Child rows, logs the result and returns the key as a string, or "0" on failure. No
        /// numbers are generated; key and inv must both be present and numeric or parsing throws
        /// before the connection opens.
        /// </summary>
        public string Quotation_Update(string json)
        {
            JObject jObj = JObject.Parse(json);
            jObj["Master"] = Regex.Replace(Convert.ToString(jObj["Master"]), @"[^\w.]", "");
            jObj["Detail"] = Regex.Replace(Convert.ToString(jObj["Detail"]), @"[^\w.]", "");
            DataTable dataTable = (DataTable)JsonConvert.DeserializeObject(jObj["Child"].ToString(), typeof(DataTable));
            string users = jObj["User"].ToString();
            string system = jObj["System"].ToString();
            int id = Convert.ToInt32(jObj["key"].ToString());
            string type = jObj["Type"].ToString();
            string edate = jObj["edate"].ToString();
            string warehouse = jObj["warehouse"].ToString();
            int entry = 0, insert = 0, log = 0;
            // The delete is built from the parsed integer id and removes every line of this header
            // before the lines are reinserted.
            var delt = "Delete from " + jObj["Detail"] + " where key_fk=" + id + ";";
            string res = "";
            // The header's invoice_no is not among the updated columns; inv is what the log row
            // records as Entry.
            int invoice = Convert.ToInt32(jObj["inv"].ToString());
            DataSet ds = new DataSet();
            SqlTransaction objTran = null;
            string detail = " insert into " + jObj["Detail"] + "(key_fk,citmno,acitno,prtno,bn,maker,model,invdesc,subdesc,qty,rate,amt,dscrate,dscr_p,disc,ntamt) values " +
     " (@key,@sno,@item,@partno,@brand,@maker,@model,@desc,@sub,@qty,@rate,@amt,@disc_rate,@disc_p,@disc,@amount)" +
     " ";
            // Columns left out of the SET list, including invoice_no, quotation_no, users and
            // citmno, keep their stored values; key_pk selects the row to change.
            string master = "  Update " + jObj["Master"] + " set invtype=@invtype,clkdate=@edate,date=@edate,mrdminv_no=@vno,acode=@debit,c_code=@credit,duedate=@duedate,days=@days,prtclar=@remarks," +
                " warehouse=@warehouse,amtgrs=@gross,disc=@disc,expmnininv=@expense,courier=@courier,amtnet=@net,gstp=@gstp,gsta=@gsta,amtnetwgst=@gst_amt," +
                " itp=@itp,ita=@itpa,na_w_itax=@itp_amt,ttlamtnet=@total,closed=@closed,vn_number=@vn_number,reg_number=@reg_number,name=@name,contactno=@contactno,email=@email where key_pk=@key_pk";
            // Unlike the insert, both selects are completed at once with the header key id.
            string sel = "select distinct  sm.*  from " + jObj["Master"] + " sm inner join " + jObj["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + id + "";
            string isel = "select distinct  sd.*  from " + jObj["Master"] + " sm inner join " + jObj["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + id + "";
            DataTable check = new DataTable();
            try
            {
                con = new SqlConnection(cs);
                using (SqlConnection thisConnection = con)
                {
                    con.Open();
                    objTran = con.BeginTransaction();
                    using (cm = new SqlCommand(master, con, objTran))
                    {
                        cm.Parameters.AddWithValue("key_pk", id);
                        cm.Parameters.AddWithValue("invtype", jObj["invtype"].ToString());
                        cm.Parameters.AddWithValue("edate", jObj["edate"].ToString());
                        cm.Parameters.AddWithValue("invoice", invoice);
                        cm.Parameters.AddWithValue("vno", jObj["vno"].ToString());
                        cm.Parameters.AddWithValue("debit", jObj["debit"].ToString());
                        cm.Parameters.AddWithValue("credit", jObj["credit"].ToString());
                        cm.Parameters.AddWithValue("duedate", jObj["days"].ToString() == string.Empty ? (object)DBNull.Value : jObj["duedate"].ToString());
                        cm.Parameters.AddWithValue("days", jObj["days"].ToString() == string.Empty ? (object)DBNull.Value : Convert.ToInt32(jObj["days"].ToString()));
                        cm.Parameters.AddWithValue("remarks", jObj["remarks"].ToString());
                        // Here warehouse is passed as the raw string, so an empty value is stored
                        // as an empty string, whereas the insert stores NULL.
                        cm.Parameters.AddWithValue("warehouse", jObj["warehouse"].ToString());
                        cm.Parameters.AddWithValue("gross", jObj["gross"].ToString());
                        cm.Parameters.AddWithValue("disc", jObj["disc_amt"].ToString());
                        cm.Parameters.AddWithValue("expense", jObj["freight"].ToString());
                        cm.Parameters.AddWithValue("courier", jObj["courier"].ToString());
                        cm.Parameters.AddWithValue("net", jObj["net_amt"].ToString());
                        cm.Parameters.AddWithValue("gstp", jObj["gst_per"].ToString());
                        cm.Parameters.AddWithValue("gsta", jObj["gst_val"].ToString());
                        cm.Parameters.AddWithValue("gst_amt", jObj["gstnet"].ToString());
                        cm.Parameters.AddWithValue("itp", jObj["it_per"].ToString());
                        cm.Parameters.AddWithValue("itpa", jObj["it_val"].ToString());
                        cm.Parameters.AddWithValue("itp_amt", jObj["itnet"].ToString());
                        cm.Parameters.AddWithValue("total", jObj["total"].ToString());
                        cm.Parameters.AddWithValue("closed", jObj["closed"] == null ? (object)DBNull.Value : Convert.ToInt32(jObj["closed"].ToString()));
                        cm.Parameters.AddWithValue("vn_number", jObj["vn_number"].ToString());
                        cm.Parameters.AddWithValue("reg_number", jObj["reg_number"].ToString());
                        cm.Parameters.AddWithValue("name", jObj["name"].ToString());
                        cm.Parameters.AddWithValue("contactno", jObj["contact_no"].ToString());
                        cm.Parameters.AddWithValue("email", jObj["email"].ToString());

                        insert = cm.ExecuteNonQuery();
                    }
                    // An update that affects no rows, for example for an unknown key, rolls back
                    // and returns 0 before any lines are deleted.
                    if (insert > 0)
                    {
                        // The delete must run before the inserts, since the lines are replaced
                        // wholesale and old rows left in place would sit beside the new ones. Its
                        // count is not checked, so a header that had no lines still proceeds.
                        using (cm = new SqlCommand(delt, con, objTran))
                        {
                            cm.ExecuteNonQuery();
                        }

                        using (cm = new SqlCommand(detail, con, objTran))
                        {
                            cm.Parameters.Add("key", SqlDbType.Int);
                            cm.Parameters.Add("sno", SqlDbType.Int);
                            cm.Parameters.Add("item", SqlDbType.Int);
                            cm.Parameters.Add("partno", SqlDbType.VarChar);
                            cm.Parameters.Add("brand", SqlDbType.VarChar);
                            cm.Parameters.Add("maker", SqlDbType.VarChar);
                            cm.Parameters.Add("model", SqlDbType.VarChar);
                            cm.Parameters.Add("desc", SqlDbType.VarChar);
                            cm.Parameters.Add("sub", SqlDbType.VarChar);
                            cm.Parameters.Add("qty", SqlDbType.Decimal);
                            cm.Parameters.Add("rate", SqlDbType.Decimal);
                            cm.Parameters.Add("amt", SqlDbType.Decimal);
                            cm.Parameters.Add("disc_rate", SqlDbType.Decimal);
                            cm.Parameters.Add("disc_p", SqlDbType.Decimal);
                            cm.Parameters.Add("disc", SqlDbType.Decimal);
                            cm.Parameters.Add("amount", SqlDbType.Decimal);

                            // An empty Child array leaves the header with no lines after the
                            // delete; the running count still includes the header update, so the
                            // method carries on.
                            foreach (DataRow drc in dataTable.Rows)
                            {
                                cm.Parameters["key"].Value = id;
                                cm.Parameters["sno"].Value = Convert.ToInt32(drc["sno"]);
                                cm.Parameters["item"].Value = Convert.ToInt32(drc["item"]) == 0 ? (object)DBNull.Value : Convert.ToInt32(drc["item"]);
                                cm.Parameters["partno"].Value = Convert.ToString(drc["partno"]);
                                cm.Parameters["brand"].Value = Convert.ToString(drc["brand"]);
                                cm.Parameters["maker"].Value = Convert.ToString(drc["maker"]);
                                cm.Parameters["model"].Value = Convert.ToString(drc["model"]);
                                cm.Parameters["desc"].Value = Convert.ToString(drc["desc"]);
                                cm.Parameters["sub"].Value = Convert.ToString(drc["sub"]);
                                cm.Parameters["qty"].Value = Convert.ToDecimal(drc["qty"]);
                                cm.Parameters["rate"].Value = Convert.ToDecimal(drc["rate"]);
                                cm.Parameters["amt"].Value = Convert.ToDecimal(drc["amount"]);
                                cm.Parameters["disc_rate"].Value = Convert.ToDecimal(drc["disc_rate"]);
                                cm.Parameters["disc_p"].Value = Convert.ToDecimal(drc["disc_per"]);
                                cm.Parameters["disc"].Value = Convert.ToDecimal(drc["disc_amt"]);
                                cm.Parameters["amount"].Value = Convert.ToDecimal(drc["net_amt"]);
                                insert = insert + cm.ExecuteNonQuery();
                            }
                        }
                        if (insert > 0)
                        {
                            string query = sel + ";" + isel;

                            using (adp = new SqlDataAdapter(query, con))
                            {
                                adp.SelectCommand.Transaction = objTran;

                                cmd = new SqlCommandBuilder(adp);
                                adp.Fill(ds);
                                ds.Tables[0].TableName = "Master";
                                ds.Tables[1].TableName = "Child";
                            }

                            string datasetjson = JsonConvert.SerializeObject(ds, Formatting.Indented);

                            // Same log layout as the insert, marked 'Modified Entry' and keyed by
                            // inv rather than by the header key.
                            using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,@type,@logdate,@s_user,@l_user,'Modified Entry',@data)", con, objTran))
                            {
                                cm.Parameters.AddWithValue("entry", invoice);
                                cm.Parameters.AddWithValue("type", type);
                                cm.Parameters.AddWithValue("logdate", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                cm.Parameters.AddWithValue("s_user", system);
                                cm.Parameters.AddWithValue("l_user", users);
                                cm.Parameters.AddWithValue("data", datasetjson);
                                log = cm.ExecuteNonQuery();
                            }

                            if (log > 0)
                            {
                                objTran.Commit();
                                // The update returns the header key, whereas the insert returns
                                // the invoice number.
                                entry = id;
                            }
                            else
                            {
                                objTran.Rollback();
                                entry = 0;
                            }
                        }
                        else
                        {
                            objTran.Rollback();
                            entry = 0;
                        }
                    }
                    else
                    {
                        objTran.Rollback();
                        entry = 0;
                    }
                }
            }

            catch (SqlException se)
            {
                // As in the insert, entry is still 0 here, so a SQL failure returns "0" after the
                // message is passed to excp.
                excp(se.Message);
                res = se.Message;
                if (objTran != null && objTran.Connection != null)
                {
                    objTran.Rollback();
                }
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            return entry.ToString();
        }
    }
}
