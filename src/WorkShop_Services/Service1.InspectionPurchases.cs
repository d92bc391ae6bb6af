/*
 * Updates, deletes and reads inspection purchase invoices against SQL Server. Every entry point
 * parses a JSON string, compares its "token" with app_key and returns "404" on a mismatch before
 * any database work. The update and delete paths run inside one SqlTransaction. They first read
 * the invoice's current master and detail rows, serialise them to indented JSON, and write that
 * snapshot to the Log table. Because the log insert is in the same transaction, the audit record
 * commits or rolls back together with the change. Write methods return the invoice number on
 * success and "0" on failure; read methods return what IList_GetDataSet yields for a batch of
 * select statements.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Linq;
using System.ServiceModel;
using System.Web;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        /// <summary>
        /// Rewrites an existing invoice in stages. It updates the master row, then deletes the
        /// invoice's detail, stock, party and ledger rows. It reinserts a detail and a stock row
        /// for each Child row, then each Party row and each Ledger row, and finally logs the old
        /// snapshot. Each stage is gated on an affected-row count, and a zero count rolls
        /// everything back and returns "0".
        /// </summary>
        public string Inspection_Invoice_Purchase_Update(string json)
        {
            JObject data = JObject.Parse(json);
            // The token is held in return_key, which is later overwritten with the method's
            // result.
            string return_key = data["token"].ToString();

            if (return_key != this.app_key)
            {
                return "404";
            }
            // The Child, Ledger and Party arrays become DataTables, and their column names must
            // match the row[...] lookups further down. A missing key or column throws, and only
            // SqlException is caught below.
            DataTable child = (DataTable)JsonConvert.DeserializeObject(data["Child"].ToString(), typeof(DataTable));
            DataTable ledger_rows = (DataTable)JsonConvert.DeserializeObject(data["Ledger"].ToString(), typeof(DataTable));
            DataTable party_rows = (DataTable)JsonConvert.DeserializeObject(data["Party"].ToString(), typeof(DataTable));
            string session = data["User"].ToString();
            string compname = data["System"].ToString();

            string user_id = data["UserId"].ToString();

            int inv_sav = 0;
            int log_sav = 0;
            // key_pk is the master primary key. inv_no is written as ref/refno in stock and ledger
            // and as the Log entry. A non-numeric value throws here, before any connection is
            // opened.
            int inv_no = Convert.ToInt32(data["inv"].ToString());
            int key_pk = Convert.ToInt32(data["key"].ToString());
            string type = data["Type"].ToString();
            int entry_no = 0;

            string error = "";

            DataSet ds_old = new DataSet();
            SqlTransaction Tran = null;
            string log_data = "";
            // Master and Detail table names come from the request. The regex keeps only word
            // characters and dots, so "dbo.Inv Master;" becomes "dbo.InvMaster".
            string master = Regex.Replace(Convert.ToString(data["Master"]), @"[^\w.]", "");
            string detail = Regex.Replace(Convert.ToString(data["Detail"]), @"[^\w.]", "");
            // clkdate and date are both bound to the same edate value.
            string update_invoice = " Update " + master + "  set clkdate=@edate,date=@date, prtclar=@remarks,citmno=@qty,amtgrs=@gross where key_pk=@key_pk ";

            // The detail insert ends with a Scope_identity select. When it is batched with
            // stock_inv_sql, the stock row's cidno takes the identity of the detail row just
            // inserted, which ties each stock row to its detail line. The two statements must stay
            // in this order.
            string invoice_sql = " insert into " + detail + "(key_fk,acode,c_code,acitno,prtno,bn,invdesc,qty,rate,disc,disc_rate,amount,inspection_id) values  (@key,@acode,@c_code,@item,@partno,@brand,@desc,@qty,@rate,@disc,@disc_rate,@amount,@inspect_id); Select Scope_identity() as code;";
            string party_sql = " Insert into Inspection_Purchase_Invoice_Detail_Party(key_fk,acode,gross,disc,disc_per,net_amount) values (@key_fk,@acode,@gross,@disc,@disc_per,@net_amount)";
            string ledger = " insert into ledger(edate,description,details,type,ref,mrd,d_acode,d_amt,c_acode,c_amt,pidno,per,posted,entryno)  values(@edate,@desc,@det,@type,@ref,@mrd,@d_acode,@d_amt,@c_acode,@c_amt,@pidno,@per,@posted,@entryno);";
            // Both snapshot queries inner join master to detail, so an invoice with no detail rows
            // yields two empty tables.
            string ds_old_sql = "select distinct  sm.*  from " + master + " sm inner join " + detail + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key_pk + "";
            string ds_old1_sql = "select distinct  sd.*  from " + master + " sm inner join " + detail + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key_pk + "" ;
            string narr = data["remarks"].ToString().Trim();
            string delete_invoice = "Delete from " + detail + " where key_fk=" + key_pk + ";";
            // Ledger and stock rows are matched on @type, ref/refno = inv_no and pidno = key_pk.
            // Stock rows are reinserted with the same three values, so a repeat update replaces
            // them. Ledger rows are reinserted with each row's own type, which must equal the
            // request Type for them to be matched by this delete later.
            string delete_ledger = "Delete from Ledger where type=@type and ref=" + inv_no + " and pidno=" + key_pk + ";";
            string Delete_stock = "Delete from stock where estatus=@type and refno=" + inv_no + " and pidno=" + key_pk + ";";
            string Delete_Party = "Delete from Inspection_Purchase_Invoice_Detail_Party where key_fk=" + key_pk + ";";
            // One batch deletes, in order, detail, stock, party and ledger rows, all sharing the
            // single @type parameter.
            string delete_queries = "" + delete_invoice + "" + Delete_stock + "" + Delete_Party  + "" + delete_ledger + "";
            string stock_inv_sql = "  insert into stock(pidno,cidno,edate,refno,estatus,product,partno,description,rec,iss,rate,gross_amount,disc_rate,disc,net_amount,acode,inspect_id)   values (@key,(select SCOPE_IDENTITY()),@edate,@refno,@type,@item,@partno,@desc,@rec,@iss,@rate,@amt,@disc_rate,@disc,@amount,@acode,@inspect_id)";

            try
            {
                using (con = new SqlConnection(cs))
                {

                    con.Open();
                    Tran = con.BeginTransaction();

                    // entry_no is read from the fixed master table rather than the requested one
                    // and reused as entryno on every ledger row. If no row matches, ExecuteScalar
                    // returns null and Convert.ToInt32 gives 0.
                    cm = new SqlCommand("select ent_no from Inspection_Purchase_Invoice_Master where key_pk=" + key_pk + "", this.con, Tran);
                    entry_no = Convert.ToInt32(cm.ExecuteScalar());

                    // A SqlClient command on a connection with an open local transaction must be
                    // given that transaction, hence the assignment below. The two-statement select
                    // fills two tables.
                    using (adp = new SqlDataAdapter(ds_old_sql + ";" + ds_old1_sql, con))
                    {
                        adp.SelectCommand.Transaction = Tran;
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(ds_old);
                        // The tables are renamed so the logged JSON has "Master" and "Child" keys.
                        // Tables[1] exists even when both results are empty.
                        ds_old.Tables[0].TableName = "Master";
                        ds_old.Tables[1].TableName = "Child";

                        log_data = JsonConvert.SerializeObject(ds_old, Formatting.Indented);
                    }

                    cm = new SqlCommand(update_invoice, this.con, Tran);
                    cm.Parameters.AddWithValue("key_pk", key_pk);
                    cm.Parameters.AddWithValue("edate", data["edate"].ToString());
                    cm.Parameters.AddWithValue("date", data["edate"].ToString());
                    cm.Parameters.AddWithValue("remarks", data["remarks"].ToString());
                    cm.Parameters.AddWithValue("qty", data["qty"].ToString());
                    cm.Parameters.AddWithValue("gross", data["gross"].ToString());                    
                    // The count is zero when no master row has this key_pk, which leads to the
                    // rollback and "0" at the bottom.
                    inv_sav = cm.ExecuteNonQuery();
                    if (inv_sav > 0)
                    {
                        cm = new SqlCommand(delete_queries, this.con, Tran);
                        cm.Parameters.AddWithValue("type", type);
                        cm.ExecuteNonQuery();

                        // Parameters are declared once with fixed SQL types and only their values
                        // change per row. Each execution runs the detail insert and the stock
                        // insert together.
                        cm = new SqlCommand((invoice_sql + ";" + stock_inv_sql), this.con, Tran);
                        cm.Parameters.Add("key", System.Data.SqlDbType.Int);
                        cm.Parameters.Add("acode", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("c_code", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("item", System.Data.SqlDbType.Int);
                        cm.Parameters.Add("partno", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("brand", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("desc", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("qty", System.Data.SqlDbType.Decimal);
                        cm.Parameters.Add("rate", System.Data.SqlDbType.Decimal);
                        cm.Parameters.Add("disc", System.Data.SqlDbType.Decimal);
                        cm.Parameters.Add("disc_rate", System.Data.SqlDbType.Decimal);
                        cm.Parameters.Add("amount", System.Data.SqlDbType.Decimal);
                        cm.Parameters.Add("inspect_id", System.Data.SqlDbType.Int);
                        cm.Parameters.Add("edate", System.Data.SqlDbType.DateTime);
                        cm.Parameters.Add("refno", System.Data.SqlDbType.Int);
                        cm.Parameters.Add("type", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("rec", System.Data.SqlDbType.Decimal);
                        cm.Parameters.Add("iss", System.Data.SqlDbType.Decimal);
                        cm.Parameters.Add("amt", System.Data.SqlDbType.Decimal);
                        foreach (DataRow row in child.Rows)
                        {
                            cm.Parameters["key"].Value = key_pk;
                            // An item of 0 is stored as NULL, so "0" becomes DBNull and "15"
                            // becomes 15.
                            cm.Parameters["item"].Value = Convert.ToInt32(row["item"]) == 0 ? DBNull.Value : (object)Convert.ToInt32(row["item"]);
                            cm.Parameters["acode"].Value = Convert.ToString(row["acode"]);
                            cm.Parameters["c_code"].Value = Convert.ToString(data["credit"]);// PUrchase Account
                            cm.Parameters["partno"].Value = Convert.ToString(row["partno"]);
                            cm.Parameters["brand"].Value = Convert.ToString(row["brand"]);
                            cm.Parameters["desc"].Value = Convert.ToString(row["desc"]);
                            cm.Parameters["qty"].Value = Convert.ToDecimal(row["qty"]);
                            cm.Parameters["rate"].Value = Convert.ToDecimal(row["rate"]);
                            cm.Parameters["disc"].Value = Convert.ToDecimal(row["disc"]);
                            cm.Parameters["disc_rate"].Value = Convert.ToDecimal(row["disc_rate"]);
                            cm.Parameters["amount"].Value = Convert.ToDecimal(row["amount"]);
                            // inspect_id comes from the request and is the same for every detail
                            // and stock row.
                            cm.Parameters["inspect_id"].Value = Convert.ToInt32(data["inspect_id"].ToString());
                            cm.Parameters["edate"].Value = data["edate"].ToString();
                            cm.Parameters["refno"].Value = inv_no;
                            cm.Parameters["type"].Value = type;
                            // The purchase enters stock as received quantity, with iss left NULL.
                            cm.Parameters["rec"].Value = Convert.ToDecimal(row["qty"]);
                            cm.Parameters["iss"].Value = DBNull.Value;
                            // The stock gross is qty times rate before discount, so qty 3 at rate
                            // 250 gives 750. net_amount still takes the row's own amount.
                            cm.Parameters["amt"].Value = Convert.ToDecimal(row["qty"]) * Convert.ToDecimal(row["rate"]);
                            cm.Parameters["acode"].Value = Convert.ToString(row["acode"]); //IN Stock Table acode means CUstomer COde
                            inv_sav = inv_sav + cm.ExecuteNonQuery();
                        }

                        cm = new SqlCommand(party_sql, this.con, Tran);
                        // The counter is reset so the check below depends only on the party step.
                        // Each party insert assigns rather than adds, so the check sees the last
                        // row's count, and an empty Party table leaves 0 and rolls back.
                        inv_sav = 0;
                        cm.Parameters.Add("key_fk", System.Data.SqlDbType.Int);
                        cm.Parameters.Add("acode", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("gross", System.Data.SqlDbType.Decimal);
                        cm.Parameters.Add("disc", System.Data.SqlDbType.Decimal);
                        cm.Parameters.Add("disc_per", System.Data.SqlDbType.Decimal);
                        cm.Parameters.Add("net_amount", System.Data.SqlDbType.Decimal);
                        foreach (DataRow row in party_rows.Rows)
                        {
                            cm.Parameters["key_fk"].Value = key_pk;
                            cm.Parameters["acode"].Value = row["acode"].ToString().Trim();
                            // gross, disc and net_amount are formatted with "N0", which rounds to
                            // whole numbers with the current culture's group separator, so 1234.56
                            // becomes "1,235" under a comma culture. disc_per keeps its decimals.
                            cm.Parameters["gross"].Value = Convert.ToDecimal(row["gross"].ToString()).ToString("N0");
                            cm.Parameters["disc"].Value = Convert.ToDecimal(row["disc"].ToString()).ToString("N0");
                            cm.Parameters["disc_per"].Value = Convert.ToDecimal(row["disc_per"].ToString());
                            cm.Parameters["net_amount"].Value = Convert.ToDecimal(row["net_amount"].ToString()).ToString("N0");
                            inv_sav = cm.ExecuteNonQuery();
                        }



                        // Ledger rows are written only after the party rows succeed.
                        if (inv_sav > 0)
                        {
                            cm = new SqlCommand(ledger, this.con, Tran);
                            cm.Parameters.Add("edate", System.Data.SqlDbType.DateTime);
                            cm.Parameters.Add("desc", System.Data.SqlDbType.VarChar);
                            cm.Parameters.Add("det", System.Data.SqlDbType.VarChar);
                            cm.Parameters.Add("type", System.Data.SqlDbType.VarChar);
                            cm.Parameters.Add("ref", System.Data.SqlDbType.VarChar);
                            cm.Parameters.Add("mrd", System.Data.SqlDbType.VarChar);
                            cm.Parameters.Add("d_acode", System.Data.SqlDbType.VarChar);
                            cm.Parameters.Add("d_amt", System.Data.SqlDbType.Decimal);
                            cm.Parameters.Add("c_acode", System.Data.SqlDbType.VarChar);
                            cm.Parameters.Add("c_amt", System.Data.SqlDbType.Decimal);
                            cm.Parameters.Add("pidno", System.Data.SqlDbType.Int);
                            cm.Parameters.Add("per", System.Data.SqlDbType.VarChar);
                            cm.Parameters.Add("posted", System.Data.SqlDbType.Int);
                            cm.Parameters.Add("entryno", System.Data.SqlDbType.Int);
                            foreach (DataRow row in ledger_rows.Rows)
                            {
                                
                                // edate, type, mrd, per and posted come from each client row. ref,
                                // pidno and entryno are forced to this invoice's values.
                                cm.Parameters["edate"].Value = row["edate"];
                                // The trimmed remarks are appended in parentheses to description
                                // and details, so "Purchase" with remarks "urgent" gives
                                // "Purchase(urgent)". Blank remarks add nothing.
                                cm.Parameters["desc"].Value = row["description"] + (narr == "" ? "" : "(" + narr + ")");
                                cm.Parameters["det"].Value = row["details"] + (narr == "" ? "" : "(" + narr + ")");
                                cm.Parameters["type"].Value = row["type"];
                                cm.Parameters["ref"].Value = inv_no;
                                cm.Parameters["mrd"].Value = row["mrd"];
                                cm.Parameters["d_acode"].Value = row["d_acode"].ToString().Trim();
                                cm.Parameters["d_amt"].Value = Convert.ToDecimal(row["d_amt"]);
                                cm.Parameters["c_acode"].Value = row["c_acode"].ToString().Trim();
                                cm.Parameters["c_amt"].Value = Convert.ToDecimal(row["c_amt"]);
                                cm.Parameters["pidno"].Value = key_pk;
                                cm.Parameters["per"].Value = row["per"];
                                cm.Parameters["posted"].Value = row["posted"];
                                cm.Parameters["entryno"].Value = entry_no;
                                // Counts add to the party result, so the following check is met
                                // whenever the party step succeeded.
                                inv_sav = inv_sav + cm.ExecuteNonQuery();

                            }
                            if (inv_sav > 0)
                            {
                                // Logs the pre-change snapshot taken earlier with the fixed remark
                                // 'Modified Entry'. The timestamp is the server's local time
                                // formatted as text.
                                cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@log_entry,@log_type,@log_date,@s_user,@l_user,'Modified Entry',@log_data)", this.con, Tran);
                                cm.Parameters.AddWithValue("log_entry", inv_no);
                                cm.Parameters.AddWithValue("log_type", type);
                                cm.Parameters.AddWithValue("log_date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                cm.Parameters.AddWithValue("s_user", compname);
                                cm.Parameters.AddWithValue("l_user", session);
                                cm.Parameters.AddWithValue("log_data", log_data);
                                log_sav = cm.ExecuteNonQuery();
                                if (log_sav > 0)
                                {
                                    // The commit happens only after the log row is in, and the
                                    // invoice number is then returned as the result.
                                    Tran.Commit();
                                    return_key = inv_no.ToString();
                                }
                                else
                                {
                                    Tran.Rollback();
                                    return_key = "0";
                                }
                            }
                            else
                            {
                                Tran.Rollback();
                                return_key = "0";
                            }
                        }
                        else
                        {
                            Tran.Rollback();
                            return_key = "0";
                        }
                    }
                    else
                    {
                        Tran.Rollback();
                        return_key = "0";
                    }
                }
            }
            catch (SqlException ex)
            {
                // On a database error the message is passed to excp and the transaction is rolled
                // back. Other exception types, such as format errors from the conversions,
                // propagate to the caller.
                excp(ex.Message);
                error = ex.Message;
                return_key = "0";
                Tran.Rollback();
            }
            finally
            {
                // The connection is closed here if still open, so the same cleanup runs after a
                // commit, a rollback or a caught error.
                if (this.con.State == ConnectionState.Open)
                {
                    this.con.Close();
                }
            }
            return return_key;


        }

        /// <summary>
        /// Deletes a whole invoice. It first logs the current master and detail rows as 'Delete
        /// Entry' together with the user id, then removes detail, stock, party, ledger and master
        /// rows in one batch. It commits only if that batch affected at least one row.
        /// </summary>
        public string Inspection_Purchase_Invoice_Delete(string json)
        {
            JObject data = JObject.Parse(json);
            string return_key = data["token"].ToString();

            if (return_key != this.app_key)
            {
                return "404";
            }
            // Unlike the update, these table names are fixed rather than taken from the request.
            string master = "Inspection_Purchase_Invoice_Master";
            string detail = "Inspection_Purchase_Invoice_Detail";
            string session = data["User"].ToString();
            string compname = data["System"].ToString();
            string user_id = data["UserId"].ToString();
            int key_pk = Convert.ToInt32(data["key"].ToString());
            string type = data["Type"].ToString();
            int return_inv = 0;
            int log_sav = 0;
            int inv_no = Convert.ToInt32(data["inv"].ToString());
            string error = "";
            DataSet ds_old = new DataSet();
            SqlTransaction Tran = null;
            // If the invoice has no detail rows, the inner join gives empty snapshot tables, but
            // the log row is still written.
            string ds_old_sql = " select distinct  sm.*  from " + master + " sm inner join " + detail + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key_pk + "";
            string ds_old1_sql = " select distinct  sd.*  from " + master + " sm inner join " + detail + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key_pk + "";
            string Del_mst_sql = "Delete from " + master + "  where key_pk=" + key_pk + "";
            string Del_det_sql = " Delete from " + detail + " where key_fk=" + key_pk + ";";
            string Delete_stock = "Delete from stock where estatus=@type and refno=" + inv_no + " and pidno=" + key_pk + ";";
            string Delete_ledger = "Delete from Ledger where type=@type and ref=" + inv_no + " and pidno=" + key_pk + ";";
            string Delete_Party = "Delete from Inspection_Purchase_Invoice_Detail_Party where key_fk=" + key_pk + ";";
            // Detail rows are removed before the master row they reference through key_fk. The
            // extra ";" separators only add empty statements between them.
            string Del_out_queries = "" + Del_det_sql + ";" + Delete_stock + ";" + Delete_Party + ";" + Delete_ledger + ";" + Del_mst_sql + "";
            string log_data = "";
            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    Tran = con.BeginTransaction();
                    using (adp = new SqlDataAdapter(ds_old_sql + ";" + ds_old1_sql, con))
                    {
                        adp.SelectCommand.Transaction = Tran;
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(ds_old);
                        ds_old.Tables[0].TableName = "Master";
                        ds_old.Tables[1].TableName = "Child";

                        log_data = JsonConvert.SerializeObject(ds_old, Formatting.Indented);
                        cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(@log_entry,@log_type,@log_date,@s_user,@l_user,'Delete Entry',@log_data,@users_id)", this.con, Tran);
                        cm.Parameters.AddWithValue("log_entry", inv_no);
                        cm.Parameters.AddWithValue("log_type", type);
                        cm.Parameters.AddWithValue("log_date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cm.Parameters.AddWithValue("s_user", compname);
                        cm.Parameters.AddWithValue("l_user", session);
                        cm.Parameters.AddWithValue("log_data", log_data);
                        cm.Parameters.AddWithValue("users_id", user_id);
                        // The log insert runs before the deletes, and its count is not checked.
                        // The rollback below also removes this log row.
                        log_sav = cm.ExecuteNonQuery();
                    }

                    cm = new SqlCommand(Del_out_queries, this.con, Tran);
                    cm.Parameters.AddWithValue("type", type);
                    // The count is the total across all five deletes, so removing only a master
                    // row still counts as success.
                    return_inv = cm.ExecuteNonQuery();
                    if (return_inv > 0)
                    {
                        Tran.Commit();
                        return_key = inv_no.ToString();
                    }
                    else
                    {
                        Tran.Rollback();
                        return_key = "0";
                    }
                }
            }
            catch (SqlException ex)
            {
                excp(ex.Message);
                error = ex.Message;
                return_key = "0";
                Tran.Rollback();
            }
            finally
            {
                if (this.con.State == ConnectionState.Open)
                {
                    this.con.Close();
                }
            }
            return return_key;
        }

        /// <summary>
        /// Returns five result sets in order: master row, detail lines, labour lines, the linked
        /// inspection row, and party rows with account titles. The request's invoice_no is used as
        /// the master key_pk. TryParse turns a non-numeric value into 0, so every query then looks
        /// for key 0.
        /// </summary>
        public string Get_Inspection_Purchase_Invoice(string json)
        {
            JObject data = JObject.Parse(json);
            string return_key = data["token"].ToString();

            if (return_key != this.app_key)
            {
                return "404";
            }
            int inv_key;
            int.TryParse(data["invoice_no"].ToString().Trim(), out inv_key);
            string inv_no = inv_key.ToString();
            string master = "Inspection_Purchase_Invoice_Master";
            string detail = "Inspection_Purchase_Invoice_Detail";
            string sql = "";

            string master_query = " select sm.* from " + master + " sm  ";
            string detail_query = " select sd.* from " + detail + " sd  ";
            string labour_query = " select  * from inspection_invoice_labour  ";
            string inspection_query = " select im.* from inspection_master im inner join Inspection_Purchase_Invoice_Master inv on inv.inspection_id=im.id ";
            // The inner join on ac drops any party row whose acode has no matching account.
            string pty_query = " select im.*,ac.title from Inspection_Purchase_Invoice_Detail_Party im inner join ac on ac.code = im.acode ";
            master_query = master_query + " where sm.key_pk=" + inv_no + ";";
            detail_query = detail_query + " where sd.key_fk=" + inv_no + "  order by sd.key_pk ;";
            labour_query = labour_query + " where key_fk=" + inv_no + "  order by id ;";
            inspection_query = inspection_query + " where inv.key_pk=" + inv_no + ";";
            pty_query = pty_query + " where key_fk=" + inv_no + " order by key_pk;";
            sql = master_query + detail_query + labour_query+inspection_query+pty_query;

            return IList_GetDataSet(sql);

        }

        /// <summary>
        /// Builds a print batch of four result sets: company details, the user of the earliest
        /// matching Log row, the party list with totals and address, and the detail lines joined to
        /// their party totals. The request's idno, Child and insp_id narrow the last two.
        /// </summary>
        public string Inspection_Purchase_Invoice_Print(string json)
        {
            JObject data = JObject.Parse(json);
            string return_key = data["token"].ToString();

            if (return_key != this.app_key)
            {
                return "404";
            }
            string party_filter = " ";
            string detail_filter = " ";

            if (data["idno"] != null)
            {
                if (Convert.ToInt32(data["idno"].ToString()) > 0)
                {

                    // A positive idno limits both queries to one invoice. Here im is the master
                    // table in the party query and the detail table in the detail query.
                    party_filter = party_filter + " and im.key_pk=" + data["idno"].ToString() + "";
                    detail_filter = detail_filter + " and im.key_fk=" + data["idno"].ToString() + "";

                    if (data["Child"] != null)
                    {
                        // When Child is present, the filters are restarted, so the idno
                        // restriction above is replaced by a list of account codes.
                        party_filter = " and (";
                        detail_filter = " and (";
                        DataTable child = (DataTable)JsonConvert.DeserializeObject(data["Child"].ToString(), typeof(DataTable));
                        foreach (DataRow row in child.Rows)
                        {
                            // The first column of each Child row is quoted with single quotes
                            // doubled, and each condition ends in " or". The Substring then drops
                            // the last three characters, so codes A1 and B2 give " and (
                            // ac.code='A1' or ac.code='B2' )". Child needs at least one row for
                            // this to form a valid condition.
                            party_filter = party_filter + " ac.code='" + row[0].ToString().Replace("'", "''") + "' or";
                        }
                        party_filter = party_filter.Substring(0, party_filter.Length - 3);
                        party_filter = party_filter + " )";

                        foreach (DataRow row in child.Rows)
                        {
                            detail_filter = detail_filter + " im.acode='" + row[0].ToString().Replace("'", "''") + "' or";
                        }
                        detail_filter = detail_filter.Substring(0, detail_filter.Length - 3);
                        detail_filter = detail_filter + " )";
                    }
                }
            }
            // A non-numeric insp_id parses to 0. This filter is added on top of any idno or Child
            // filter.
            if (data["insp_id"] != null)
            {
                {
                    int insp_key;
                    int.TryParse(data["insp_id"].ToString(), out insp_key);
                    party_filter += " and im.inspection_id="+ insp_key +"";
                    detail_filter += " and im.inspection_id=" + insp_key + "";

                }
            }
            int log_entry;
            // top 1 with order by id picks the earliest Log row for this type and entry, so the
            // first user who logged the entry is returned.
            int.TryParse(data["invno"].ToString(), out log_entry);
            string sql = " Select name,address,contactno from companysetup; Select top 1 l_user from Log where type='" + data["type"].ToString().Replace("'", "''") + "' and Entry=" + log_entry + " order by id ;";
            // City is left joined so parties without a city still print. "im.key_pk is not null"
            // gives the appended " and ..." filters a condition to attach to.
            sql = sql + " select im.key_pk as keys,im.invoice_no,im.clkdate,ac.code,ac.title,ip.gross as inv_gross,ip.disc as inv_disc,  ip.disc_per as inv_disc_per,ip.net_amount as inv_net_amount,ac.add1,c.name,ac.cell1  from  " + "Inspection_Purchase_Invoice_Master" + " im  inner join   Inspection_Purchase_Invoice_Detail_Party ip on im.key_pk=ip.key_fk  inner join ac on ac.code=ip.acode left join City c on c.code=ac.city_code  where im.key_pk is not null " + party_filter + " order by ip.key_pk;";//Party query
            // Detail lines join to party rows on both acode and key_fk, so each line carries its
            // own party's gross, discount and net figures for that invoice.
            sql = sql + " select im.acode,ip.gross as inv_gross,ip.disc as inv_disc,ip.disc_per as inv_disc_per,ip.net_amount as inv_net_amount,im.*  from " + "Inspection_Purchase_Invoice_Detail " + " im inner join Inspection_Purchase_Invoice_Detail_Party ip on im.acode = ip.acode and ip.key_fk=im.key_fk  where im.key_fk is not null " + detail_filter;//Detail Query

            return IList_GetDataSet(sql);
        }

        /// <summary>
        /// Feeds the purchase-return screen. With no positive insp_id it returns only all return
        /// invoice numbers, newest key first. A non-numeric insp_id throws during conversion.
        /// </summary>
        public string Load_Inspection_Return_Purchase(string json)
        {
            JObject data = JObject.Parse(json);
            string return_key = data["token"].ToString();

            if (return_key != this.app_key)
            {
                return "404";
            }
            string result = "";
            int insp_id = Convert.ToInt32(data["insp_id"].ToString());

            string inv_query = " Select invoice_no from Inspection_Purchase_Return_Invoice_Master" +
                               "  Order By Key_pk desc;";
            // For one inspection it returns four sets: return invoice numbers, purchased detail
            // lines, the quantity still returnable per part number, and the parties on its
            // purchase invoices. For the returnable quantity, 10 of a part bought and 4 returned
            // gives 6; with no returns isnull supplies 0, giving 10.
            if (insp_id > 0)
            {
                inv_query = " Select invoice_no from Inspection_Purchase_Return_Invoice_Master " +
                            "  where  inspection_id=" + insp_id + " Order By Key_pk desc; select * from Inspection_Purchase_Invoice_Detail where inspection_id="+ insp_id + ";"+
                            " Select pu.prtno,sum(pu.qty)-isnull((select sum(pr.qty) from Inspection_Purchase_Return_Invoice_Detail pr where pu.inspection_id=pr.inspection_id " +
                            " and pu.prtno=pr.prtno),0) as total from Inspection_Purchase_Invoice_Detail pu where pu.inspection_id=" + insp_id + " group by pu.inspection_id,pu.prtno ; select ac.code,ac.title from Inspection_Purchase_Invoice_Detail_Party pty " +
                            " inner join Inspection_Purchase_Invoice_Master im on im.key_pk=pty.key_fk " +
                            " inner join ac on ac.code=pty.acode " +
                            " where im.inspection_id=" + insp_id + " order by title;";

            }
            // The whole batch is passed to IList_GetDataSet in one call, and its result is
            // returned as is.
            result = IList_GetDataSet(inv_query);
            return result;

        }
    }
}
