/*
 * Request handlers in a partial service class: each takes a JSON string, rejects it with 404 when
 * its token differs from app_key, and then reads or writes SQL Server tables. The inventory
 * invoice update and delete first save the invoice's current master and detail rows as JSON for
 * the Log table. They then remove its detail, stock and ledger rows in one transaction, and the
 * update writes them again from the request. The tool handlers build SQL text and pass it to the
 * IList_ helpers, and the print and report loaders return several result sets from
 * IList_GetDataSet. The con, cm, adp and cmd fields are class-level and reused, so each call
 * replaces the objects left by the previous one.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
  
        /* Files operation */
        public string Inventory_Invoice_Update(string json)
        {
            // Returns actkey as a string when the whole rewrite commits, "0" when any step rolls
            // back or a SqlException is caught, and "404" on a token mismatch; parse and
            // conversion errors raised before the try reach the caller.
            JObject jdata = JObject.Parse(json);
            string token = jdata["token"].ToString();
            if (token.Trim() != app_key)
            {
                return "404";
            }

            // Child rows must carry every column read in the insert loop (sno, item, partno, desc,
            // qty, rate, amount, disc_rate, disc_per, disc_amt, net_amt, rec, iss, acode), and
            // Ledger rows the columns read in the ledger loop; a missing column throws rather than
            // skipping the row.
            DataTable child = (DataTable)JsonConvert.DeserializeObject(jdata["Child"].ToString(), typeof(DataTable));
            DataTable ledgerrows = (DataTable)JsonConvert.DeserializeObject(jdata["Ledger"].ToString(), typeof(DataTable));

            string User = jdata["User"].ToString(), UserId = jdata["UserId"].ToString(), System = jdata["System"].ToString();
            int actkey = Convert.ToInt32(jdata["key"].ToString());
            string entrytype = jdata["Type"].ToString();

            string date = jdata["edate"].ToString();

            int result = 0, logrows = 0, rows = 0, entryno = 0;
            int invoice = Convert.ToInt32(jdata["inv"].ToString());
            string logresult = "";
            DataSet ds = new DataSet();

            SqlTransaction tr = null;
            // Master and Detail are table names joined into SQL text, so the regex keeps only word
            // characters and dots, e.g. "dbo.sale_m; x" becomes "dbo.sale_mx".
            string master = Regex.Replace(Convert.ToString(jdata["Master"]), @"[^\w.]", "");
            string detail = Regex.Replace(Convert.ToString(jdata["Detail"]), @"[^\w.]", "");

            /* File Master Operation */
            string detsql = " insert into " + detail + "(key_fk,citmno,acitno,prtno,invdesc,qty,rate,amt,dscrate,dscr_p,disc,ntamt) values  (@key,@sno,@item,@partno,@desc,@qty,@rate,@amt,@disc_rate,@disc_p,@disc,@amount)";

            // cidno takes SCOPE_IDENTITY(); because this insert runs right after detsql in the
            // same batch, it links the stock row to the identity just generated by the detail
            // insert.
            string stksql = "insert into inventory_stock(pidno,cidno,edate,refno,estatus,product,description,rec,iss,rate,gross_amount,disc_rate,disc_p,disc,net_amount,acode)   values (@key,(select SCOPE_IDENTITY()),@edate,@refno,@type,@item,@desc,@rec,@iss,@rate,@amt,@disc_rate,@disc_p,@disc,@amount,@acode)";

            /*  Main File    */

            string mastersql = "  Update " + master + " set invtype=@invtype,clkdate=@edate,date=@edate,acode=@acode,d_code=@debit,c_code=@credit,prtclar=@remarks,  amtgrs=@gross,disc=@disc,dscr_p=@dscr_p,expmnininv=@expense,courier=@courier,amtnet=@net,gstp=@gstp,gsta=@gsta,amtnetwgst=@gst_amt,  itp=@itp,ita=@itpa,na_w_itax=@itp_amt,ttlamtnet=@total,citmno=@qty where key_pk=@key_pk";

            string ledger = " insert into ledger(edate,description,details,type,ref,d_acode,d_amt,c_acode,c_amt,pidno,per,posted,entryno)  values(@edate,@desc,@det,@type,@ref,@d_acode,@d_amt,@c_acode,@c_amt,@pidno,@per,@posted,@entryno);";

            // Both selects use an inner join on the detail table, so an invoice with no detail
            // rows gives empty Master and Child tables in the log snapshot.
            string mastersel = "select distinct  sm.*  from " + master + " sm inner join " + detail + " sd on " +
                     "sm.key_pk=sd.key_fk where sd.key_fk=" + actkey;
            string childsel = "select distinct  sd.*  from " + master + " sm inner join " + detail + " sd on " +
                     "sm.key_pk=sd.key_fk where sd.key_fk=" + actkey;

            // Old detail, stock and ledger rows are deleted as a whole and then rewritten from the
            // request, rather than matched row by row; the stock and ledger deletes share the
            // @type parameter.
            String deletesql = "Delete from " + detail + " where key_fk=" + actkey + ";";
            String ledgersql = "Delete from Ledger where type=@type and ref=" + invoice + " and pidno=" + actkey + ";";

            String deletestock = "Delete from inventory_stock where estatus=@type and pidno=" + actkey + " and refno=" + invoice + ";";

            String finalsql = deletesql + deletestock + ledgersql;

            string remarks = jdata["remarks"].ToString().Trim();
            string logdata = "";
            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    tr = con.BeginTransaction();
                    // Reads the voucher's highest ledger entryno before its ledger rows are
                    // deleted, so the rewritten rows keep that number; with no ledger rows
                    // ExecuteScalar returns null and Convert.ToInt32 gives 0.
                    cm = new SqlCommand("select top 1 isnull(entryno,0) from Ledger where type=@type and ref='" + invoice + "' and pidno=" + actkey + " order by entryno desc;", con, tr);
                    cm.Parameters.AddWithValue("type", entrytype);
                    entryno = Convert.ToInt32(cm.ExecuteScalar());

                    // The snapshot is taken inside the transaction and before any change, so the
                    // log holds the invoice as it was.
                    adp = new SqlDataAdapter(mastersel + ";" + childsel, con);
                    // A command on a connection with an open local transaction must be enlisted in
                    // it, or SqlClient refuses to run it.
                    adp.SelectCommand.Transaction = tr;
                    cmd = new SqlCommandBuilder(adp);
                    adp.Fill(ds);
                    // Renaming the tables makes the serialized DataSet carry Master and Child keys
                    // instead of Table and Table1.
                    ds.Tables[0].TableName = "Master";
                    ds.Tables[1].TableName = "Child";
                    logdata = JsonConvert.SerializeObject(ds, Formatting.Indented);

                    cm = new SqlCommand(mastersql, con, tr);
                    cm.Parameters.AddWithValue("key_pk", actkey);
                    cm.Parameters.AddWithValue("invtype", jdata["invtype"].ToString());
                    cm.Parameters.AddWithValue("edate", jdata["edate"].ToString());
                    cm.Parameters.AddWithValue("invoice", invoice);
                    cm.Parameters.AddWithValue("acode", jdata["acode"].ToString());
                    cm.Parameters.AddWithValue("debit", jdata["debit"].ToString());
                    cm.Parameters.AddWithValue("credit", jdata["credit"].ToString());
                    cm.Parameters.AddWithValue("remarks", jdata["remarks"].ToString());
                    cm.Parameters.AddWithValue("gross", jdata["gross"].ToString());
                    // Only the discount percent is converted here; the other values go in as
                    // strings and SQL Server converts them to the column types.
                    cm.Parameters.AddWithValue("dscr_p", Convert.ToDecimal(jdata["disc_per"].ToString()));
                    cm.Parameters.AddWithValue("disc", jdata["disc_amt"].ToString());
                    cm.Parameters.AddWithValue("expense", jdata["freight"].ToString());
                    cm.Parameters.AddWithValue("courier", jdata["courier"].ToString());
                    cm.Parameters.AddWithValue("net", jdata["net_amt"].ToString());
                    cm.Parameters.AddWithValue("gstp", jdata["gst_per"].ToString());
                    cm.Parameters.AddWithValue("gsta", jdata["gst_val"].ToString());
                    cm.Parameters.AddWithValue("gst_amt", jdata["gstnet"].ToString());
                    cm.Parameters.AddWithValue("itp", jdata["it_per"].ToString());
                    cm.Parameters.AddWithValue("itpa", jdata["it_val"].ToString());
                    cm.Parameters.AddWithValue("itp_amt", jdata["itnet"].ToString());
                    cm.Parameters.AddWithValue("total", jdata["total"].ToString());
                    cm.Parameters.AddWithValue("qty", jdata["qty"].ToString());

                    // Zero rows means no master row has key_pk equal to actkey, and the else
                    // branch rolls back and returns "0".
                    rows = cm.ExecuteNonQuery();
                    if (rows > 0)
                    {
                        // The delete count is not checked, so an invoice that had no earlier
                        // detail, stock or ledger rows still goes on to the inserts.
                        cm = new SqlCommand(finalsql, con, tr);
                        cm.Parameters.AddWithValue("type", entrytype);
                        cm.ExecuteNonQuery();

                        // The parameters are declared once with fixed types and given new values
                        // for each Child row; each execution runs both the detail insert and the
                        // stock insert.
                        cm = new SqlCommand(detsql + ";" + stksql, con, tr);
                        cm.Parameters.Add("key", SqlDbType.Int);
                        cm.Parameters.Add("sno", SqlDbType.Int);
                        cm.Parameters.Add("item", SqlDbType.Int);
                        cm.Parameters.Add("partno", SqlDbType.VarChar);
                        cm.Parameters.Add("desc", SqlDbType.VarChar);
                        cm.Parameters.Add("qty", SqlDbType.Decimal);
                        cm.Parameters.Add("rate", SqlDbType.Decimal);
                        cm.Parameters.Add("amt", SqlDbType.Decimal);
                        cm.Parameters.Add("disc_rate", SqlDbType.Decimal);
                        cm.Parameters.Add("disc_p", SqlDbType.Decimal);
                        cm.Parameters.Add("disc", SqlDbType.Decimal);
                        cm.Parameters.Add("amount", SqlDbType.Decimal);
                        cm.Parameters.Add("edate", SqlDbType.DateTime);
                        cm.Parameters.Add("refno", SqlDbType.Int);
                        cm.Parameters.Add("type", SqlDbType.VarChar);
                        cm.Parameters.Add("rec", SqlDbType.Decimal);
                        cm.Parameters.Add("iss", SqlDbType.Decimal);
                        cm.Parameters.Add("acode", SqlDbType.VarChar);

                        foreach (DataRow dr in child.Rows)
                        {
                            cm.Parameters["key"].Value = actkey;
                            cm.Parameters["sno"].Value = Convert.ToInt32(dr["sno"]);
                            cm.Parameters["item"].Value = Convert.ToInt32(dr["item"]);
                            cm.Parameters["partno"].Value = Convert.ToString(dr["partno"]);
                            cm.Parameters["desc"].Value = Convert.ToString(dr["desc"]);
                            cm.Parameters["qty"].Value = Convert.ToDecimal(dr["qty"]);
                            cm.Parameters["rate"].Value = Convert.ToDecimal(dr["rate"]);
                            cm.Parameters["amt"].Value = Convert.ToDecimal(dr["amount"]);
                            cm.Parameters["disc_rate"].Value = Convert.ToDecimal(dr["disc_rate"]);
                            cm.Parameters["disc_p"].Value = Convert.ToDecimal(dr["disc_per"]);
                            cm.Parameters["disc"].Value = Convert.ToDecimal(dr["disc_amt"]);
                            cm.Parameters["amount"].Value = Convert.ToDecimal(dr["net_amt"]);
                            // Every stock row gets the invoice's edate, invoice number and entry
                            // type, whatever the Child row holds.
                            cm.Parameters["edate"].Value = date;
                            cm.Parameters["refno"].Value = invoice;
                            cm.Parameters["type"].Value = entrytype;
                            cm.Parameters["rec"].Value = Convert.ToDecimal(dr["rec"]);
                            cm.Parameters["iss"].Value = Convert.ToDecimal(dr["iss"]);
                            cm.Parameters["acode"].Value = Convert.ToString(dr["acode"]);

                            rows += cm.ExecuteNonQuery();
                        }

                        // rows still includes the master update count from above, so this test
                        // passes whenever this branch is reached.
                        if (rows > 0)
                        {
                            cm = new SqlCommand(ledger, con, tr);
                            cm.Parameters.Add("edate", SqlDbType.DateTime);
                            cm.Parameters.Add("desc", SqlDbType.VarChar);
                            cm.Parameters.Add("det", SqlDbType.VarChar);
                            cm.Parameters.Add("type", SqlDbType.VarChar);
                            cm.Parameters.Add("ref", SqlDbType.VarChar);
                            cm.Parameters.Add("d_acode", SqlDbType.VarChar);
                            cm.Parameters.Add("d_amt", SqlDbType.Decimal);
                            cm.Parameters.Add("c_acode", SqlDbType.VarChar);
                            cm.Parameters.Add("c_amt", SqlDbType.Decimal);
                            cm.Parameters.Add("pidno", SqlDbType.Int);
                            cm.Parameters.Add("per", SqlDbType.VarChar);
                            cm.Parameters.Add("posted", SqlDbType.Int);
                            cm.Parameters.Add("entryno", SqlDbType.Int);
                            foreach (DataRow row in ledgerrows.Rows)
                            {
                                cm.Parameters["edate"].Value = row["edate"];
                                // Non-empty remarks are added in parentheses to both texts, e.g.
                                // description "Sale" with remarks "urgent" becomes "Sale(urgent)".
                                cm.Parameters["desc"].Value = row["description"] + (remarks == "" ? "" : "(" + remarks + ")");
                                cm.Parameters["det"].Value = row["details"] + (remarks == "" ? "" : "(" + remarks + ")");
                                cm.Parameters["type"].Value = row["type"];
                                // ref and pidno always come from the request's inv and key, not
                                // from the ledger row, so the delete at the next update finds
                                // these rows again.
                                cm.Parameters["ref"].Value = invoice;
                                cm.Parameters["d_acode"].Value = row["d_acode"].ToString().Trim();
                                cm.Parameters["d_amt"].Value = Convert.ToDecimal(row["d_amt"]);
                                cm.Parameters["c_acode"].Value = row["c_acode"].ToString().Trim();
                                cm.Parameters["c_amt"].Value = Convert.ToDecimal(row["c_amt"]);
                                cm.Parameters["pidno"].Value = actkey;
                                cm.Parameters["per"].Value = row["per"];
                                cm.Parameters["posted"].Value = row["posted"];
                                // An entry number of 0, meaning none was found before, is stored
                                // as NULL rather than 0.
                                cm.Parameters["entryno"].Value = entryno == 0 ? (object)DBNull.Value : entryno;

                                rows += cm.ExecuteNonQuery();
                            }

                            if (rows > 0)
                            {
                                // The Log row stores the pre-update snapshot under 'Modified
                                // Entry', stamped with the server's local time; the commit depends
                                // on this insert succeeding.
                                cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(" + invoice + ",@type,'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',@s_user,@l_user,'Modified Entry',@data,@users_id)", con, tr);
                                cm.Parameters.AddWithValue("type", entrytype);
                                cm.Parameters.AddWithValue("s_user", System);
                                cm.Parameters.AddWithValue("l_user", User);
                                cm.Parameters.AddWithValue("data", logdata);
                                cm.Parameters.AddWithValue("users_id", UserId);
                                logrows = cm.ExecuteNonQuery();
                                if (logrows > 0)
                                {
                                    tr.Commit();
                                    result = actkey;
                                }
                                else
                                {
                                    tr.Rollback(); result = 0;
                                }
                            }
                            else
                            {
                                tr.Rollback();
                                result = 0;

                            }
                        }
                        else
                        {
                            tr.Rollback();
                            result = 0;
                        }
                    }
                    else
                    {
                        tr.Rollback();
                        result = 0;
                    }
                }
            }
            catch (SqlException ex)
            {
                // The result stays 0; the Connection check skips the rollback when the transaction
                // has already been committed or rolled back, because Connection is then null.
                excp(ex.Message);
                logresult = ex.Message;
                if (tr != null && tr.Connection != null)
                {
                    tr.Rollback();
                }
            }
            finally
            {
                // Reads the shared con field, which the using block has already disposed on normal
                // exit.
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            return result.ToString();
        }

        public int Inventory_Invoice_Delete(string jsondata)
        {
            // Returns the invoice number, not actkey, on commit, 0 on rollback or SqlException,
            // and 404 on a token mismatch.
            int result = 0;
            JObject jdata = JObject.Parse(jsondata);
            string token = jdata["token"].ToString();
            if (token.Trim() != app_key)
            {
                return 404;
            }
            int invoice = Convert.ToInt32(jdata["inv"].ToString());
            string User = jdata["User"].ToString(), UserId = jdata["UserId"].ToString(), System = jdata["System"].ToString();
            int actkey = Convert.ToInt32(jdata["key"].ToString());
            string entrytype = jdata["Type"].ToString();

            // The same character filter as in the update keeps the table names to word characters
            // and dots.
            string master = Regex.Replace(Convert.ToString(jdata["Master"]), @"[^\w.]", "");
            string detail = Regex.Replace(Convert.ToString(jdata["Detail"]), @"[^\w.]", "");
            try
            {
                string mastersel = "select distinct  sm.*  from " + master + " sm inner join " + detail + " sd on " +
                         "sm.key_pk=sd.key_fk where sd.key_fk=" + actkey;
                string childsel = "select distinct  sd.*  from " + master + " sm inner join " + detail + " sd on " +
                         "sm.key_pk=sd.key_fk where sd.key_fk=" + actkey;
                string strsql = mastersel + ";" + childsel;

                String deletesql = "Delete from " + detail + " where key_fk=" + actkey + ";";
                String ledger = "Delete from Ledger where type=@type and ref=" + invoice + " and pidno=" + actkey + ";";
                String deletemaster = "Delete from " + master + " where key_pk=" + actkey + ";";

                String deletestock = "Delete from inventory_stock where estatus=@type and refno=" + invoice + " and pidno=" + actkey + ";";

                // Order in the batch: detail, stock, ledger and finally the master row, with @type
                // shared by the stock and ledger deletes.
                String finalsql = deletesql + deletestock + ledger + deletemaster;
                string logdata = "";
                SqlTransaction tr = null;
                DataSet ds = new DataSet();
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    // The snapshot is filled before BeginTransaction, so the adapter's command
                    // needs no transaction.
                    adp = new SqlDataAdapter(strsql, con);
                    cmd = new SqlCommandBuilder(adp);
                    adp.Fill(ds);
                    logdata = JsonConvert.SerializeObject(ds.Tables[0]);
                    // The log data nests two JSON strings, Master and Child, inside an outer
                    // object, unlike the indented DataSet that the update stores.
                    dynamic logobject = new { Master = logdata, Child = JsonConvert.SerializeObject(ds.Tables[1]) };
                    logdata = JsonConvert.SerializeObject(logobject);

                    tr = con.BeginTransaction();
                    // The log insert runs inside the transaction, so a rollback below removes it
                    // along with the deletes.
                    cm = new SqlCommand("Insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(" + invoice + ",@type,'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',@s_user,@l_user,'Delete Entry',@data,@users_id)", con, tr);
                    cm.Parameters.AddWithValue("type", entrytype);
                    cm.Parameters.AddWithValue("s_user", System);
                    cm.Parameters.AddWithValue("l_user", User);
                    cm.Parameters.AddWithValue("data", logdata);
                    cm.Parameters.AddWithValue("users_id", UserId);
                    cm.ExecuteNonQuery();

                    cm = new SqlCommand(finalsql, con, tr);
                    cm.Parameters.AddWithValue("type", entrytype);
                    // For a batch, ExecuteNonQuery returns the total rows affected by all four
                    // deletes, so the commit happens if anything at all was removed.
                    int rows = cm.ExecuteNonQuery();
                    if (rows > 0)
                    {
                        tr.Commit(); result = invoice;
                    }
                    else { tr.Rollback(); result = 0; }
                }

            }
            catch (SqlException ex)
            {
                // tr is declared inside the try and cannot be reached here; disposing the
                // connection at the end of the using ends any uncommitted transaction.
                excp(ex.Message);
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            return result;
        }
        /* Tools Operation */
        public int Insert_Tools(string json)
        {
            JObject jdata = JObject.Parse(json);
            int retResult = 0;
            string token = jdata["token"].ToString();
            // Single quotes are doubled because these values are placed inside quoted SQL
            // literals.
            string User = jdata["User"].ToString().Replace("'", "''"), UserId = jdata["UserId"].ToString().Replace("'", "''"), System = jdata["System"].ToString().Replace("'", "''");
            if (token.Trim() != app_key)
            {
                return 404;
            }

            // The next code is the highest existing code plus one, padded to five digits, e.g.
            // "00041" gives 41 + 1 = "00042"; an empty result starts the series at "00001".
            string sql = " select top 1 isnull(code,0) from tools  order by CAST(code AS INT) desc";
            string code = IList_ExecuteScalerValue_String(sql);
            if (code == string.Empty)
            {
                code = "00001";
            }
            else
            {
                code = (Convert.ToInt32(code) + 1).ToString().PadLeft(5, '0');
            }
            string name = jdata["name"].ToString().Replace("'", "''");
            string partno = jdata["partno"].ToString().Replace("'", "''");
            decimal qty = Convert.ToDecimal(jdata["qty"].ToString());
            decimal rate = Convert.ToDecimal(jdata["rate"].ToString());
            decimal amount = Convert.ToDecimal(jdata["amount"].ToString());
            string date = jdata["edate"].ToString().Replace("'", "''");
            int active = Convert.ToInt32(jdata["active"].ToString());
            int cat = Convert.ToInt32(jdata["cat"].ToString());


            // The batch ends with SCOPE_IDENTITY(), so the scalar read back is taken as the new
            // tool's id and used as retResult.
            sql = " Insert Into tools(code,part_no,name,op_qty,cat,active,rate,amount,edate)  values('"
                     + code + "','" + partno + "','" + name + "'," + qty + "," + cat + "," + active + "," + rate + "," + amount + ",'" + date + "');(select SCOPE_IDENTITY());";
            retResult = IList_ExecuteScalerValue(sql);
            if (retResult > 0)
            {
                // The opening-stock row uses the new id for pidno, cidno and product, the code as
                // refno and 'OP' as estatus; Update_Tools finds it again by estatus 'OP' and
                // product.
                sql = "insert into inventory_stock(pidno,cidno,edate,refno,estatus,product,description,rec,rate,gross_amount,disc_rate,disc,net_amount)   values ("
                        + retResult + "," + retResult + ",'" + date + "','" + code + "','OP','" + retResult + "','OPENING QTY'," + qty + "," + rate + "," + amount + ",0,0," + amount + ")";
                IList_execute(sql);
            }
            // The Log row is written even when retResult is 0, with Entry set to retResult and
            // type 'TL'.
            string logsql = "Insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(" + retResult + ",'TL','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + System + "','" + User + "','New Entry','','"+UserId+"')";
            IList_execute(logsql);

            return retResult;
        }

        public int Update_Tools(string json)
        {
            JObject jdata = JObject.Parse(json);
            int retResult = 0;
            string token = jdata["token"].ToString();
            string User = jdata["User"].ToString().Replace("'", "''"), UserId = jdata["UserId"].ToString().Replace("'", "''"), System = jdata["System"].ToString().Replace("'", "''");
            if (token.Trim() != app_key)
            {
                return 404;
            }

            string sql = "";
            string id = jdata["id"].ToString().Replace("'", "''");
            string name = jdata["name"].ToString().Replace("'", "''");
            string partno = jdata["partno"].ToString().Replace("'", "''");
            decimal qty = Convert.ToDecimal(jdata["qty"].ToString());
            decimal rate = Convert.ToDecimal(jdata["rate"].ToString());
            decimal amount = Convert.ToDecimal(jdata["amount"].ToString());
            string date = jdata["edate"].ToString().Replace("'", "''");
            int active = Convert.ToInt32(jdata["active"].ToString());
            int cat = Convert.ToInt32(jdata["cat"].ToString());

            // The current tool row is read before the update so that it can be stored as the log's
            // data.
            sql = "select * from tools where id='" + id + "'";
            String olddata = IList_GetTable(sql);

            sql = " Update tools set Name='" + name + "',part_no='" + partno + "',op_qty=" + qty + ",rate=" + rate + ", amount=" + amount + ",active=" + active + ",cat=" + cat + ",edate='" + date + "' where id='" + id + "'";
            retResult = IList_execute(sql);
            if (retResult > 0)
            {
                // Keeps the opening-stock row in step with the tool: rec takes the new quantity,
                // and gross and net amounts both take the new amount.
                sql = " Update inventory_stock set edate='" + date + "',rec="+qty+",rate="+rate+",gross_amount="+amount+",net_amount="+amount+" where estatus='OP' and product='"+id+"'";
                IList_execute(sql);
            }

            // A null snapshot is stored as empty text, and its quotes are doubled so the JSON fits
            // inside the SQL literal.
            string logsql = "Insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(" + retResult + ",'TL','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + System + "','" + User + "','Modified Entry','"+(olddata ?? "").Replace("'", "''")+"','"+UserId+"')";
            IList_execute(logsql);
            return retResult;
        }
        public string Tools_Invoice_Print(string json)
        {
            // This handler reads lower-case keys (master, child, type, invno, idno), unlike the
            // invoice update and delete.
            JObject jdata = JObject.Parse(json);
            string token = jdata["token"].ToString();
            if (token.Trim() != app_key)
            {
                return "404";
            }
            string master = Regex.Replace(Convert.ToString(jdata["master"]), @"[^\w.]", "");
            string child = Regex.Replace(Convert.ToString(jdata["child"]), @"[^\w.]", "");

            // Three result sets: the company header, then the l_user of the oldest Log row for
            // this entry type and invoice number, then the invoice lines.
            string sql = "  Select name,address,contactno from companysetup;  select top 1 l_user from Log where type='" + jdata["type"].ToString().Replace("'", "''") + "' and Entry='" + jdata["invno"].ToString().Replace("'", "''") + "' order by id ;";
            // The inner join on tools drops any detail line whose acitno has no matching tool id,
            // while account, city and user data come through left joins and may be null.
            sql += "  select sm.key_pk,u.users_name as users,ac.title as Title,sm.invoice_no as Invno,sm.mrdminv_no as Bkno,sm.clkdate as Edate,c.name as City,ac.contactno as Contactno,ac.add1,ac.cell1," +
                "   sm.expmnininv as Freight,sm.courier as Courier,sm.gstp,sm.gsta,sm.itp,sm.ita,sd.acitno,it.part_no as partno,it.name as desc_cr,sd.qty," +
                "    sd.rate,sd.key_pk as sn,sd.disc,sd.invdesc,sd.dscr_p,sd.dscrate,sm.disc as in_disc,sm.dscr_p as inv_dscr_p,sm.prtclar from " + master + " sm inner join " + child + " sd on sm.key_pk=sd.key_fk " +
                "   left join ac on ac.code=sm.acode left join City c on c.code=ac.city_code " +
                "  left join users u on u.users=sm.usrno__ " +
                "  inner join tools it on it.id=sd.acitno" +
                "  where sm.key_pk='" + jdata["idno"].ToString().Replace("'", "''") + "' order by sn;";

            return IList_GetDataSet(sql);
        }

        public string Report_Tools_Load(string json)
        {
            JObject jdata = JObject.Parse(json);
            string token = jdata["token"].ToString();
            if (token.Trim() != app_key)
            {
                return "404";
            }
            // Returns three result sets: accounts whose iden is 'SPAC' ordered by title, all tools
            // by name, and all tool categories by name.
            string sql = "Select code,title,city_code from ac where iden='SPAC' order by title; select * from tools order by name;  select * from tool_category order by name;";

            return IList_GetDataSet(sql);
        }

    }
}
