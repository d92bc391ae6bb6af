/*
 * Updates and deletes inspection invoices in SQL Server, taking each request as a JSON string
 * whose token must equal app_key. Both methods first read the invoice's current master and detail
 * rows into a DataSet and serialize it to JSON, so the Log row holds the state before the change.
 * The update rewrites the master row, deletes the dependent detail, stock, labour and ledger rows,
 * re-inserts them from the request's arrays, and updates the linked inspection_master totals. The
 * delete removes the master row and its dependents in one batch. Both share one connection and
 * transaction through the class-level members con, cm and adp, and return the invoice key as text
 * on success, "0" on failure, or "404" on a token mismatch.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        #region Inspection_Invoice Methods

        /// <summary>
        /// Replaces an existing invoice by deleting its dependent rows and inserting them again.
        /// Each stage must report affected rows before the next one runs, and any zero count rolls
        /// back the whole transaction. The commit happens only after the final Log insert succeeds.
        /// </summary>
        public string Inspection_Invoice_Update(string json)
        {
            JObject jo = JObject.Parse(json);
            string token = jo["token"].ToString().Trim();


            // A wrong token returns "404" before anything else is read, so no JSON fields are
            // parsed and no connection is opened.
            if (token != app_key)
            {
                return "404";
            }
            // Child holds one row per invoice line and feeds both the detail insert and the stock
            // insert. Ledger holds journal rows, and labour_table holds labour charges, which may
            // be an empty array.
            DataTable dt = (DataTable)JsonConvert.DeserializeObject(jo["Child"].ToString(), typeof(DataTable));
            DataTable Ledger_dt = (DataTable)JsonConvert.DeserializeObject(jo["Ledger"].ToString(), typeof(DataTable));
            DataTable labour_dt = (DataTable)JsonConvert.DeserializeObject(jo["labour_table"].ToString(), typeof(DataTable));

            // inspection_id links the invoice to an inspection_master row and is written into
            // every detail, labour and "IN" ledger row. Convert.ToInt32 throws FormatException on
            // a non-numeric value, which the SqlException handler below does not catch.
            int inspection_id = Convert.ToInt32(jo["inspec_id"].ToString());
            string user = jo["User"].ToString();
            string system = jo["System"].ToString();
            string log_type = jo["Type"].ToString();
            string log_date = jo["edate"].ToString();
            int result = 0, result_child = 0, result_log = 0;
            // key_fk is the master row's key_pk, and inv is the invoice number used as refno in
            // stock and as ref in ledger. entry_no fills ledger.entryno.
            int entry_no = Convert.ToInt32(jo["ent_no"].ToString());
            int inv = Convert.ToInt32(jo["inv"].ToString());
            int key_fk = Convert.ToInt32(jo["key"].ToString());
            string excp_msg = "";
            DataSet ds = new DataSet();
            // The regex removes every character other than letters, digits, underscores and dots.
            // Only then are the caller-chosen table names pasted into the SQL text below, because
            // table names cannot be sent as parameters.
            string master = Regex.Replace(Convert.ToString(jo["Master"]), @"[^\w.]", "");
            string detail = Regex.Replace(Convert.ToString(jo["Detail"]), @"[^\w.]", "");
            // The batch inserts one detail row and then selects its new identity. ExecuteNonQuery
            // ignores the select's result set and only counts the inserted row.
            SqlTransaction transaction = null; string child_Sql = " insert into "+detail+"(key_fk,acitno,prtno,bn,invdesc,purchase_rate,qty,rate,amount,inspection_id,unit,profit_per,profit,labour_per,labour,line_total,return_qty) values  (@key,@item,@partno,@brand,@desc,@purchase_rate,@qty,@rate,@amount,@inspect_id,@unit,@profit_per,@profit,@labour_per,@labour,@line_total,@return_qty); Select Scope_identity() as code;";
            // cidno takes SCOPE_IDENTITY() from the detail insert run earlier in the same batch,
            // which ties each stock row to the detail line just created. For that reason the two
            // statements are always executed together in one command.
            string insert_Stock = "  insert into stock(pidno,cidno,edate,refno,estatus,product,partno,description,rec,iss,rate,gross_amount,disc_p,disc,net_amount,acode,inspect_id)   values (@key,(select SCOPE_IDENTITY()),@edate,@refno,@type,@item,@partno,@desc,@rec,@iss,@rate,@amount,@disc_p,@disc,@net_amount,@acode,@inspect_id)";
            // Only the header is updated; the line items are replaced by delete-and-insert. A zero
            // row count here means key_pk does not exist, and the method then rolls back.
            string master_Sql = "  Update "+master+" set inv_type=@invtype,clkdate=@edate,date=@edate,acode=@debit,c_code=@credit,duedate=@duedate,days=@days,prtclar=@remarks, total_pu=@total_pu,total_profit_per=@total_profit_per,total_profit=@total_profit,amtgrs=@gross,disc=@disc,dscr_p=@dscr_p,expmnininv=@expense,courier=@courier, total_labour_per=@total_labour_per,total_labour=@total_labour,amtnet=@net,gstp=@gstp,gsta=@gsta,amtnetwgst=@gst_amt,  itp=@itp,ita=@itpa,na_w_itax=@itp_amt,ttlamtnet=@total,citmno=@qty where key_pk=@key_pk";
            string Ledger_Sql = " insert into ledger(edate,description,details,type,ref,mrd,d_acode,d_amt,c_acode,c_amt,pidno,per,posted,entryno)  values(@edate,@desc,@det,@type,@ref,@mrd,@d_acode,@d_amt,@c_acode,@c_amt,@pidno,@per,@posted,@entryno);";
            // These two selects capture the header and the lines before anything is changed, and
            // the serialized result becomes the Log entry's data column.
            string master_sel = "select distinct  sm.*  from " + master + " sm inner join " + detail + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key_fk;
            string child_sel = "select distinct  sd.*  from " + master + " sm inner join " + detail + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key_fk;
            string child_del = "Delete from " + detail + " where key_fk=" + key_fk + ";";
            // Stock and ledger rows are matched by type, invoice number and master key, so only
            // this invoice's movements of this document type are removed.
            string stock_sql = "Delete from stock where estatus=@type and refno=" + inv + " and pidno=" + key_fk + ";";
            string type_Ledger_del = "Delete from Ledger where type=@type and ref=" + inv + " and pidno=" + key_fk + ";";
            string labour_Sql = "Delete from inspection_invoice_labour where key_fk=" + key_fk + ";";
            string labour_insert = " Insert into inspection_invoice_labour(key_fk,descr,amount,insp_id)  values(@key_fk,@descr,@amount,@insp_id)";
            int inspec_code = Convert.ToInt32(jo["inspec_code"].ToString());
            // This second ledger delete removes the inspection's "IN" rows, matched by inspec_code
            // and inspection_id rather than by the invoice keys. It mirrors the "IN" branch of the
            // ledger insert loop further down.
            string Ledger_del = "Delete from Ledger where type='IN' and ref=" + inspec_code + " and pidno=" + inspection_id +";";
            string inspec_sql = @"Update [inspection_master] set [charges]=@charges,[paid]=@paid,[balance]=@balance where id=@id;";
            // All five deletes run as one batch with one @type parameter. Their combined row count
            // is not checked, so an invoice that has no stock or ledger rows yet still proceeds.
            string del_sql = child_del + stock_sql + labour_Sql + type_Ledger_del + Ledger_del;
            string edit_remarks = jo["remarks"].ToString().Trim();
            string data = "";
            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    // Every command below joins this single transaction, so a rollback on any
                    // failed stage undoes the master update and all the deletes together.
                    transaction = con.BeginTransaction();
                    // The adapter fills two tables from the two selects in order. Index 0 is
                    // renamed Master and index 1 Child, which gives the JSON snapshot named
                    // sections.
                    using (adp = new SqlDataAdapter(master_sel + ";" + child_sel, con))
                    {
                        adp.SelectCommand.Transaction = transaction;
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(ds);
                        ds.Tables[0].TableName = "Master";
                        ds.Tables[1].TableName = "Child";
                        data = JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
                    }
                    using (cm = new SqlCommand(master_Sql, con, transaction))
                    {
                        cm.Parameters.AddWithValue("key_pk", key_fk);
                        cm.Parameters.AddWithValue("invtype", jo["invtype"].ToString());
                        cm.Parameters.AddWithValue("edate", jo["edate"].ToString());
                        cm.Parameters.AddWithValue("debit", jo["debit"].ToString());
                        cm.Parameters.AddWithValue("credit", jo["credit"].ToString());
                        // duedate and days both become NULL when the days field is empty. The due
                        // date is tested through days, not through its own value.
                        cm.Parameters.AddWithValue("duedate", (jo["days"].ToString() == string.Empty ? (object)DBNull.Value : jo["duedate"].ToString()));
                        cm.Parameters.AddWithValue("days", (jo["days"].ToString() == string.Empty ? (object)DBNull.Value : Convert.ToInt32(jo["days"].ToString())));
                        cm.Parameters.AddWithValue("remarks", jo["remarks"].ToString());
                        cm.Parameters.AddWithValue("total_pu", Convert.ToDecimal(jo["purchase"].ToString()));
                        cm.Parameters.AddWithValue("total_profit_per", Convert.ToDecimal(jo["profit_per"].ToString()));
                        cm.Parameters.AddWithValue("total_profit", Convert.ToDecimal(jo["profit"].ToString()));
                        cm.Parameters.AddWithValue("gross", jo["gross"].ToString());
                        cm.Parameters.AddWithValue("disc", jo["disc_amt"].ToString());
                        cm.Parameters.AddWithValue("dscr_p", Convert.ToDecimal(jo["disc_per"].ToString()));
                        cm.Parameters.AddWithValue("expense", jo["freight"].ToString());
                        cm.Parameters.AddWithValue("courier", jo["courier"].ToString());
                        cm.Parameters.AddWithValue("total_labour_per", Convert.ToDecimal(jo["labour_per"].ToString()));
                        cm.Parameters.AddWithValue("total_labour", Convert.ToDecimal(jo["labour"].ToString()));
                        cm.Parameters.AddWithValue("net", jo["net_amt"].ToString());
                        cm.Parameters.AddWithValue("gstp", jo["gst_per"].ToString());
                        cm.Parameters.AddWithValue("gsta", jo["gst_val"].ToString());
                        cm.Parameters.AddWithValue("gst_amt", jo["gstnet"].ToString());
                        cm.Parameters.AddWithValue("itp", jo["it_per"].ToString());
                        cm.Parameters.AddWithValue("itpa", jo["it_val"].ToString());
                        cm.Parameters.AddWithValue("itp_amt", jo["itnet"].ToString());
                        cm.Parameters.AddWithValue("total", jo["total"].ToString());
                        cm.Parameters.AddWithValue("qty", jo["qty"].ToString());
                        cm.Parameters.AddWithValue("inspection_id", inspection_id);
                        // result_child is reused as the stage counter for the whole method. Here
                        // it holds the number of master rows updated.
                        result_child = cm.ExecuteNonQuery();
                    }
                    if (result_child > 0)
                    {
                        // The old dependent rows are removed only after the master update has
                        // confirmed that the invoice exists.
                        using (cm = new SqlCommand(del_sql, con, transaction))
                        {
                            cm.Parameters.AddWithValue("type", log_type);
                            cm.ExecuteNonQuery();
                        }
                        // The amounts are parsed as decimals and turned back into strings, so a
                        // non-numeric value fails with FormatException before the update runs.
                        // This update's row count then becomes the gate value if Child is empty.
                        using (cm = new SqlCommand(inspec_sql, con, transaction))
                        {
                            cm.Parameters.AddWithValue("id", inspection_id);
                            cm.Parameters.AddWithValue("charges", Convert.ToDecimal(jo["insp_charges"].ToString()).ToString());
                            cm.Parameters.AddWithValue("paid", Convert.ToDecimal(jo["insp_paid"].ToString()).ToString());
                            cm.Parameters.AddWithValue("balance", Convert.ToDecimal(jo["insp_balance"].ToString()).ToString());
                            result_child = cm.ExecuteNonQuery();
                        }
                        // The parameters are declared once with explicit types and reassigned for
                        // each row. This avoids building a new command for every invoice line.
                        using (cm = new SqlCommand(child_Sql + ";" + insert_Stock, con, transaction))
                        {
                            cm.Parameters.Add("key", SqlDbType.Int);
                            cm.Parameters.Add("sno", SqlDbType.Int);
                            cm.Parameters.Add("item", SqlDbType.Int);
                            cm.Parameters.Add("partno", SqlDbType.VarChar);
                            cm.Parameters.Add("brand", SqlDbType.VarChar);
                            cm.Parameters.Add("desc", SqlDbType.VarChar);
                            cm.Parameters.Add("unit", SqlDbType.VarChar);
                            cm.Parameters.Add("purchase_rate", SqlDbType.Decimal);
                            cm.Parameters.Add("qty", SqlDbType.Decimal);
                            cm.Parameters.Add("rate", SqlDbType.Decimal);
                            cm.Parameters.Add("amount", SqlDbType.Decimal);
                            cm.Parameters.Add("profit", SqlDbType.Decimal);
                            cm.Parameters.Add("profit_per", SqlDbType.Decimal);
                            cm.Parameters.Add("inspect_id", SqlDbType.Int);
                            cm.Parameters.Add("labour", SqlDbType.Decimal);
                            cm.Parameters.Add("labour_per", SqlDbType.Decimal);
                            cm.Parameters.Add("line_total", SqlDbType.Decimal);
                            cm.Parameters.Add("return_qty", SqlDbType.Decimal);
                            cm.Parameters.Add("edate", SqlDbType.DateTime);
                            cm.Parameters.Add("refno", SqlDbType.Int);
                            cm.Parameters.Add("type", SqlDbType.VarChar);
                            cm.Parameters.Add("rec", SqlDbType.Decimal);
                            cm.Parameters.Add("iss", SqlDbType.Decimal);
                            cm.Parameters.Add("disc_p", SqlDbType.Decimal);
                            cm.Parameters.Add("disc", SqlDbType.Decimal);
                            cm.Parameters.Add("net_amount", SqlDbType.Decimal);
                            cm.Parameters.Add("acode", SqlDbType.VarChar);
                            foreach (DataRow row in dt.Rows)
                            {
                                cm.Parameters["key"].Value = key_fk;
                                cm.Parameters["sno"].Value = Convert.ToInt32(row["sno"]);
                                // An item code of 0 is stored as NULL in acitno, and stock.product
                                // receives the same parameter.
                                cm.Parameters["item"].Value = Convert.ToInt32(row["item"]) == 0 ? (object)DBNull.Value : Convert.ToInt32(row["item"]);
                                cm.Parameters["partno"].Value = Convert.ToString(row["partno"]);
                                cm.Parameters["brand"].Value = Convert.ToString(row["brand"]);
                                cm.Parameters["desc"].Value = Convert.ToString(row["desc"]);
                                cm.Parameters["unit"].Value = Convert.ToString(row["unit"]);
                                cm.Parameters["purchase_rate"].Value = Convert.ToDecimal(row["purchase_rate"]);
                                cm.Parameters["qty"].Value = Convert.ToDecimal(row["qty"]);
                                cm.Parameters["rate"].Value = Convert.ToDecimal(row["rate"]);
                                cm.Parameters["amount"].Value = Convert.ToDecimal(row["amount"]);
                                cm.Parameters["profit"].Value = Convert.ToDecimal(row["profit"]);
                                cm.Parameters["profit_per"].Value = Convert.ToDecimal(row["profit_per"]);
                                cm.Parameters["inspect_id"].Value = inspection_id;
                                cm.Parameters["labour"].Value = Convert.ToDecimal(row["labour"]);
                                cm.Parameters["labour_per"].Value = Convert.ToDecimal(row["labour_per"]);
                                cm.Parameters["line_total"].Value = Convert.ToDecimal(row["line_total"]);
                                cm.Parameters["return_qty"].Value = Convert.ToDecimal(row["return_qty"]);
                                cm.Parameters["edate"].Value = log_date;
                                cm.Parameters["refno"].Value = inv;
                                cm.Parameters["type"].Value = log_type;
                                cm.Parameters["rec"].Value = DBNull.Value;
                                // Each line is recorded as an issue: iss takes the line quantity
                                // and rec is NULL.
                                cm.Parameters["iss"].Value = Convert.ToDecimal(row["qty"]);
                                cm.Parameters["amount"].Value = Convert.ToDecimal(row["amount"]);
                                cm.Parameters["disc_p"].Value = Convert.ToDecimal(jo["disc_per"].ToString());
                                // The per-line discount applies the header discount percentage to
                                // the line amount. For example, disc_per 10 on amount 250 gives
                                // disc 25.
                                cm.Parameters["disc"].Value = Convert.ToDecimal(jo["disc_per"].ToString()) * Convert.ToDecimal(row["amount"]) / 100;
                                // Net is amount minus that discount, rounded to 2 places. For
                                // example, 250 at 10% gives 225.00, and 33.33 at 7.5% gives
                                // round(30.83025, 2) = 30.83.
                                cm.Parameters["net_amount"].Value = Math.Round(Convert.ToDecimal(row["amount"]) - Convert.ToDecimal(jo["disc_per"].ToString()) * Convert.ToDecimal(row["amount"]) / 100, 2);
                                cm.Parameters["acode"].Value = jo["debit"].ToString();
                                // Each execution counts both inserts. Only the last row's count
                                // survives the loop, and that count decides the next gate.
                                result_child = cm.ExecuteNonQuery();
                            }
                        }
                        // When labour rows exist, the gate value is reset and becomes the last
                        // labour insert's count. Otherwise it keeps the count from the line
                        // inserts.
                        if (labour_dt.Rows.Count > 0)
                        {
                            result_child = 0;
                            using (cm = new SqlCommand(labour_insert, con, transaction))
                            {
                                cm.Parameters.Add("key_fk", SqlDbType.Int);
                                cm.Parameters.Add("descr", SqlDbType.VarChar);
                                cm.Parameters.Add("amount", SqlDbType.Decimal);
                                cm.Parameters.Add("insp_id", SqlDbType.Int);
                                foreach (DataRow row in labour_dt.Rows)
                                {
                                    cm.Parameters["key_fk"].Value = key_fk;
                                    cm.Parameters["descr"].Value = Convert.ToString(row["descr"]);
                                    cm.Parameters["amount"].Value = Convert.ToDecimal(row["amount"]);
                                    cm.Parameters["insp_id"].Value = inspection_id;
                                    result_child = cm.ExecuteNonQuery();
                                }
                            }
                        }
                        // The ledger is written only if the last insert stage reported rows.
                        if (result_child > 0)
                        {
                            using (cm = new SqlCommand(Ledger_Sql, con, transaction))
                            {
                                cm.Parameters.Add("edate", SqlDbType.DateTime);
                                cm.Parameters.Add("desc", SqlDbType.VarChar);
                                cm.Parameters.Add("det", SqlDbType.VarChar);
                                cm.Parameters.Add("type", SqlDbType.VarChar);
                                cm.Parameters.Add("ref", SqlDbType.VarChar);
                                cm.Parameters.Add("mrd", SqlDbType.VarChar);
                                cm.Parameters.Add("d_acode", SqlDbType.VarChar);
                                cm.Parameters.Add("d_amt", SqlDbType.Decimal);
                                cm.Parameters.Add("c_acode", SqlDbType.VarChar);
                                cm.Parameters.Add("c_amt", SqlDbType.Decimal);
                                cm.Parameters.Add("pidno", SqlDbType.Int);
                                cm.Parameters.Add("per", SqlDbType.VarChar);
                                cm.Parameters.Add("posted", SqlDbType.Int);
                                cm.Parameters.Add("entryno", SqlDbType.Int);
                                
                                // Only rows typed "IN" or "IS" are posted, and rows of any other
                                // type are skipped. Counts are added with += so every posted row
                                // raises the gate value.
                                foreach (DataRow row in Ledger_dt.Rows)
                                {
                                    // "IN" rows keep their own ref, take pidno from inspection_id
                                    // and use entry_no as given. This matches the Ledger_del
                                    // statement that removed them.
                                    if (row["type"].ToString().Trim() == "IN")
                                    {
                                        cm.Parameters["edate"].Value = row["edate"];
                                        cm.Parameters["desc"].Value = row["description"];
                                        cm.Parameters["det"].Value = row["details"];
                                        cm.Parameters["type"].Value = row["type"];
                                        cm.Parameters["ref"].Value = row["ref"];
                                        cm.Parameters["mrd"].Value = row["mrd"];
                                        cm.Parameters["d_acode"].Value = row["d_acode"].ToString().Trim();
                                        cm.Parameters["d_amt"].Value = Convert.ToDecimal(row["d_amt"]);
                                        cm.Parameters["c_acode"].Value = row["c_acode"].ToString().Trim();
                                        cm.Parameters["c_amt"].Value = Convert.ToDecimal(row["c_amt"]);
                                        cm.Parameters["pidno"].Value = inspection_id;
                                        cm.Parameters["per"].Value = row["per"];
                                        cm.Parameters["posted"].Value = row["posted"];
                                        cm.Parameters["entryno"].Value = entry_no;
                                        result_child += cm.ExecuteNonQuery();
                                    }
                                    // "IS" rows take ref from inv and pidno from key_fk, which
                                    // matches type_Ledger_del. An entry_no of 0 is stored as NULL.
                                    if (row["type"].ToString().Trim() == "IS")
                                    {
                                        cm.Parameters["edate"].Value = row["edate"];
                                        cm.Parameters["desc"].Value = row["description"];
                                        cm.Parameters["det"].Value = row["details"];
                                        cm.Parameters["type"].Value = row["type"];
                                        cm.Parameters["ref"].Value = inv;
                                        cm.Parameters["mrd"].Value = row["mrd"];
                                        cm.Parameters["d_acode"].Value = row["d_acode"].ToString().Trim();
                                        cm.Parameters["d_amt"].Value = Convert.ToDecimal(row["d_amt"]);
                                        cm.Parameters["c_acode"].Value = row["c_acode"].ToString().Trim();
                                        cm.Parameters["c_amt"].Value = Convert.ToDecimal(row["c_amt"]);
                                        cm.Parameters["pidno"].Value = key_fk;
                                        cm.Parameters["per"].Value = row["per"];
                                        cm.Parameters["posted"].Value = row["posted"];
                                        cm.Parameters["entryno"].Value = (entry_no == 0 ? (object)DBNull.Value : entry_no);
                                        result_child += cm.ExecuteNonQuery();
                                    }
                                }
                            }
                            if (result_child > 0)
                            {
                                // The remarks text is fixed as 'Modified Entry'. data carries the
                                // JSON snapshot taken before the changes.
                                using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,@type,@edate,@s_user,@l_user,'Modified Entry',@data)", con, transaction))
                                {
                                    cm.Parameters.AddWithValue("entry", inv);
                                    cm.Parameters.AddWithValue("type", log_type);
                                    // The timestamp is the server's local time formatted as text,
                                    // not a value taken from the request.
                                    cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                    cm.Parameters.AddWithValue("s_user", system);
                                    cm.Parameters.AddWithValue("l_user", user);
                                    cm.Parameters.AddWithValue("data", data);
                                    result_log = cm.ExecuteNonQuery();
                                }
                                if (result_log > 0)
                                {
                                    // Update_Stock receives the Child table only after the commit.
                                    // key_fk is returned only after that call comes back.
                                    transaction.Commit();
                                    Update_Stock(dt);
                                    result = key_fk;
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
                    else
                    {
                        transaction.Rollback();
                        result = 0;
                    }
                }
            }
            catch (SqlException e)
            {
                // A SqlException is logged through excp and leaves result at 0, and other
                // exception types propagate to the caller. Disposing the connection at the end of
                // the using block ends the uncommitted transaction.
                excp(e.Message);
                excp_msg = e.Message;
            }
            finally
            {
                // The connection is closed only if it is still open, since the using block may
                // already have disposed it.
                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
            }
            // Returns key_fk as text on success and "0" on any rollback or SQL error.
            return result.ToString();
        }
        /// <summary>
        /// Deletes an invoice and its labour, detail, stock and ledger rows, and writes a 'Delete
        /// Entry' log holding the rows as they were before deletion.
        /// </summary>
        public string Inspection_Invoice_Delete(string json)
        {
            JObject jo = JObject.Parse(json);
            string token = jo["token"].ToString().Trim();


            if (token != app_key)
            {
                return "404";
            }

            string user = jo["User"].ToString();
            string system = jo["System"].ToString();
            // key is the master key_pk that every delete and select filters on, and inv is the
            // invoice number that stock and ledger rows reference.
            int iD = Convert.ToInt32(jo["key"].ToString());
            string log_type = jo["Type"].ToString();
            int result=0, result_log = 0;
            int inv = Convert.ToInt32(jo["inv"].ToString());
            string excp_msg="";
            DataSet ds = new DataSet();
            SqlTransaction transaction = null;
            string master = Regex.Replace(Convert.ToString(jo["Master"]), @"[^\w.]", "");
            string detail = Regex.Replace(Convert.ToString(jo["Detail"]), @"[^\w.]", "");
            // The inner join returns rows only when the invoice has at least one detail line. A
            // header with no lines gives an empty Master table in the snapshot.
            string master_sql = " select distinct  sm.*  from " + master + " sm inner join " + detail + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + iD + ""; ;
            string child_sql = " select distinct  sd.*  from " + master + " sm inner join " + detail + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + iD + ""; ;
            string master_del = "Delete from " + master + "  where key_pk=" + iD + "";
            string child_del = " Delete from "+detail+" where key_fk=" + iD + ";";
            string stock_sql = "Delete from stock where estatus=@type and refno=" + inv + " and pidno=" + iD + ";";
            string labour_sql = " Delete from inspection_invoice_labour where key_fk=" + iD + ";";
            string Ledger_del = "Delete from Ledger where type=@type and ref=" + inv + " and pidno=" + iD + ";";
            // Labour and detail rows are deleted before the master row, and stock and ledger rows
            // are then matched by type, inv and iD. Each statement runs in the same batch and
            // transaction.
            string del_sql = labour_sql + ";" + child_del + ";" + stock_sql + ";" + master_del + ";"+ Ledger_del;
            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    transaction = con.BeginTransaction();
                    // The adapter reads both tables inside the transaction before any delete runs,
                    // so the snapshot matches the rows being removed.
                    using (adp = new SqlDataAdapter(master_sql +";"+ child_sql, con))
                    {
                        adp.SelectCommand.Transaction = transaction;
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(ds);
                        ds.Tables[0].TableName = "Master";
                        ds.Tables[1].TableName = "Child";
                    }
                    string data = JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
                    // The log row is inserted before the deletes. It is committed or rolled back
                    // together with them.
                    using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,@type,@edate,@s_user,@l_user,'Delete Entry',@data)", con, transaction))
                    {
                        cm.Parameters.AddWithValue("entry", inv);
                        cm.Parameters.AddWithValue("type", log_type);
                        cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cm.Parameters.AddWithValue("s_user", system);
                        cm.Parameters.AddWithValue("l_user", user);
                        cm.Parameters.AddWithValue("data", data);
                        result_log = cm.ExecuteNonQuery();
                    }
                    // result is the total number of rows deleted across all five statements.
                    using (cm = new SqlCommand(del_sql, con, transaction))
                    {
                        cm.Parameters.AddWithValue("type", log_type);
                        result = cm.ExecuteNonQuery();
                    }
                    // The commit depends only on that combined delete count. It proceeds when any
                    // row was removed, and an invoice with nothing left to delete rolls back and
                    // returns 0.
                    if (result > 0)
                    {
                        transaction.Commit();
                        result = iD;
                    }
                    else
                    {
                        transaction.Rollback();
                        result = 0;
                    }
                }
            }
            catch (SqlException e)
            {
                // result is cleared explicitly here because an error can come after the delete
                // count was already stored in it.
                result = 0;
                excp(e.Message);
                excp_msg = e.Message;
            }
            finally
            {
                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
            }
            // Returns iD as text after a commit, and "0" after a rollback or SQL error.
            return result.ToString();
        }
        #endregion
    }
}
