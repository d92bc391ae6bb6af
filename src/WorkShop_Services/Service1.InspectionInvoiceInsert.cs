/*
 * Records an inspection's sale invoice from one JSON request inside a single SQL transaction, then
 * returns the new invoice number as a string. The request holds header values and three embedded
 * tables: item lines, labour lines and ledger rows. The master and detail table names come from
 * the request and are resolved and quoted by QuotedTableName before they are spliced into query
 * text. The steps run in a fixed order: allocate numbers, insert the master row, replace the
 * inspection's ledger entries and charges, write item, stock, labour and ledger rows, then add a
 * log row. Each step gates the next through a shared affected count, and any gate that fails rolls
 * everything back and returns "0".
 */
using System;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
	{
        /// <summary>
        /// Returns "404" when the token does not match, the invoice number on commit, and "0" on
        /// any rolled-back path or caught SqlException. Parsing and conversion errors in the header
        /// values are thrown before the try block, so they leave the method as exceptions rather
        /// than as "0".
        /// </summary>
        public string Inspection_Invoice_Insert(string json)
        {
            JObject jObj = JObject.Parse(json);
            // A missing "token" key makes the indexer yield null, so ToString throws here instead
            // of returning "404".
            string key = jObj["token"].ToString().Trim();
            if (key != app_key)
            {
                return "404";
            }

            string child = jObj["Child"].ToString();
            // Child, Ledger and labour_table must each be a JSON array of objects; Json.NET builds
            // the DataTable columns from the property names, and the loops below read them by
            // those names.
            DataTable dtchild = (DataTable)JsonConvert.DeserializeObject(child, (typeof(DataTable)));
            DataTable dtledger = (DataTable)JsonConvert.DeserializeObject(jObj["Ledger"].ToString(), (typeof(DataTable)));
            DataTable dtLabour = (DataTable)JsonConvert.DeserializeObject(jObj["labour_table"].ToString(), (typeof(DataTable)));

            // Convert.ToInt32 throws FormatException for non-numeric text, so a bad inspec_id or
            // inspec_code aborts before any database work starts.
            int inspec_id = Convert.ToInt32(jObj["inspec_id"].ToString());
            int inspec_code = Convert.ToInt32(jObj["inspec_code"].ToString());
            string User = jObj["User"].ToString();
            string SysName = jObj["System"].ToString();
            string Type = jObj["Type"].ToString();
            string Inspect_edate = jObj["edate"].ToString();
            int invoice_no = 0;
            // affected carries the row count from one step to the gate of the next, so its value
            // at each check depends on which step ran last.
            int affected = 0, log_affected = 0, key_pk=0, entry_no=0 ;
            string err_msg = "";
            DataSet ds = new DataSet();
            // Declared outside the try so the catch block can still reach it to roll back.
            SqlTransaction tran = null;
            #region "Query"
            // {1} is replaced by the quoted detail table name; the trailing Scope_identity select
            // returns a result set that ExecuteNonQuery discards.
            string detail = @" insert into {1}(key_fk,acitno,prtno,bn,invdesc,purchase_rate,qty,rate,amount,inspection_id,profit_per,profit,unit,labour_per,labour,line_total,return_qty) values  (@key,@item,@partno,@brand,@desc,@purchase_rate,@qty,@rate,@amount,@inspect_id,@profit_per,@profit,@unit,@labour_per,@labour,@line_total,@return_qty); Select Scope_identity() as code;";
            // {0} is replaced by the quoted master table name; the values clause comes from vals
            // and holds no placeholders.
            string master = @" insert into {0}(key_pk,userno,inv_type,clkdate,date,invoice_no,acode,c_code,duedate,days,prtclar,total_pu,total_profit_per,total_profit,amtgrs,disc,dscr_p,expmnininv,courier,total_labour_per,total_labour,amtnet,gstp,gsta,amtnetwgst,itp,ita,na_w_itax,ttlamtnet,citmno,users,inspection_id,ent_no) values ";
            string vals = @" (@key_pk,@userno,@invtype,@edate,@date,@invoice,@debit,@credit,@duedate,@days,@remarks,@total_pu,@total_profit_per,@total_profit,@gross,@disc,@dscr_p,@expense,@courier,@total_labour_per,@total_labour,@net,@gstp,@gsta,@gst_amt,@itp,@itpa,@itp_amt,@total,@qty,@users,@inspection_id,@ent_no); ";
            string master_query = master + vals;
            // cidno reads SCOPE_IDENTITY() in the same batch as the detail insert, so each stock
            // row points at the detail row just inserted; the batch at 140 depends on the two
            // statements staying in this order.
            string stock = @"  insert into stock(pidno,cidno,edate,refno,estatus,product,partno,description,rec,iss,rate,gross_amount,disc_p,disc,net_amount,acode,inspect_id)   values (@key,(select SCOPE_IDENTITY()),@edate,@refno,@type,@item,@partno,@desc,@rec,@iss,@rate,@amount,@disc_p,@disc,@net_amount,@acode,@inspect_id)";
            string ledgerInsert = @" insert into ledger(edate,description,details,type,ref,mrd,d_acode,d_amt,c_acode,c_amt,pidno,per,posted,entryno)  values(@edate,@desc,@det,@type,@ref,@mrd,@d_acode,@d_amt,@c_acode,@c_amt,@pidno,@per,@posted,@entryno);";

            string LedgerQry = "select distinct  sm.*  from {0} sm inner join {1} sd on sm.key_pk=sd.key_fk where sd.key_fk=";
            string LedgerQry_details = "select distinct  sd.*  from {0} sm inner join {1} sd on sm.key_pk=sd.key_fk where sd.key_fk=";
            string remarks = jObj["remarks"].ToString().Trim();

            string Invoice_lbr = " Insert into inspection_invoice_labour(key_fk,descr,amount,insp_id)  values(@key_fk,@descr,@amount,@insp_id)";

            // Removes the inspection's earlier IN ledger rows, matched by inspection code and id,
            // so the IN rows from the request replace them instead of adding to them.
            string ledgerDelete = "Delete from Ledger where type='IN' and ref=" + inspec_code + " and pidno=" + inspec_id + ";";
            string Insp_update = "Update [inspection_master] set [charges]=@charges,[paid]=@paid,[balance]=@balance where id=@id;";
            #endregion
            try
            {
                // The connection created here is disposed when the block exits, including through
                // every early return below.
                using (con = new SqlConnection(cs))
                {
                        con.Open();

                        // Every command below is bound to this transaction, so nothing is kept
                        // unless the final commit at 298 is reached.
                        tran = con.BeginTransaction();

                        // Both names must resolve to existing database objects; if either does
                        // not, the transaction is rolled back and "0" is returned before any
                        // number is allocated.
                        string masterTable = QuotedTableName(con, tran, Convert.ToString(jObj["Master"]));
                        string detailTable = QuotedTableName(con, tran, Convert.ToString(jObj["Detail"]));
                        if (masterTable == null || detailTable == null)
                        {
                            tran.Rollback();
                            return Convert.ToString(0);
                        }

                        // Takes the row with the highest entryno and adds one; on an empty Ledger
                        // table ExecuteScalar returns null and Convert.ToInt32 makes it 0.
                        using (cm = new SqlCommand("select top 1 isnull(entryno,0)+1 from Ledger order by entryno desc;", con, tran))
                        {
                            entry_no = Convert.ToInt32(cm.ExecuteScalar());
                        }
                        // Next invoice number is the highest existing one plus one, e.g. 57 gives
                        // 58; an empty master table gives null, which converts to 0 and becomes 1.
                        using (cm = new SqlCommand(" select top 1 invoice_no from " + masterTable + "  order by invoice_no desc;", con, tran))
                        {
                            invoice_no = Convert.ToInt32(cm.ExecuteScalar()) + 1;
                        }
                        // key_pk is allocated the same way and reused as the foreign key for the
                        // detail, labour and IS ledger rows.
                        using (cm = new SqlCommand(" select top 1 key_pk from " + masterTable + " order by key_pk desc;", con, tran))
                        {
                            key_pk = Convert.ToInt32(cm.ExecuteScalar()) + 1;
                        }
                        using (cm = new SqlCommand(string.Format(master_query, masterTable, detailTable), con, tran))
                        {
                            cm.Parameters.AddWithValue("key_pk", key_pk);
                            cm.Parameters.AddWithValue("userno", jObj["UserId"].ToString());
                            cm.Parameters.AddWithValue("invtype", jObj["invtype"].ToString());
                            cm.Parameters.AddWithValue("edate", jObj["edate"].ToString());
                            cm.Parameters.AddWithValue("date", jObj["edate"].ToString());
                            cm.Parameters.AddWithValue("invoice", invoice_no);
                            cm.Parameters.AddWithValue("debit", jObj["debit"].ToString());
                            cm.Parameters.AddWithValue("credit", jObj["credit"].ToString());
                            // duedate and days are stored as NULL whenever days is an empty
                            // string, whatever duedate holds.
                            cm.Parameters.AddWithValue("duedate", jObj["days"].ToString() == string.Empty ? (object)DBNull.Value : jObj["duedate"].ToString());
                            cm.Parameters.AddWithValue("days", jObj["days"].ToString() == string.Empty ? (object)DBNull.Value : Convert.ToInt32(jObj["days"].ToString()));
                            cm.Parameters.AddWithValue("remarks", jObj["remarks"].ToString());
                            cm.Parameters.AddWithValue("total_pu", Convert.ToDecimal(jObj["purchase"].ToString()));
                            cm.Parameters.AddWithValue("total_profit_per", Convert.ToDecimal(jObj["profit_per"].ToString()));
                            cm.Parameters.AddWithValue("total_profit", Convert.ToDecimal(jObj["profit"].ToString()));
                            cm.Parameters.AddWithValue("gross", jObj["gross"].ToString());
                            cm.Parameters.AddWithValue("disc", jObj["disc_amt"].ToString());
                            cm.Parameters.AddWithValue("dscr_p", Convert.ToDecimal(jObj["disc_per"].ToString()));
                            cm.Parameters.AddWithValue("expense", jObj["freight"].ToString());
                            cm.Parameters.AddWithValue("courier", jObj["courier"].ToString());
                            cm.Parameters.AddWithValue("total_labour_per", Convert.ToDecimal(jObj["labour_per"].ToString()));
                            cm.Parameters.AddWithValue("total_labour", Convert.ToDecimal(jObj["labour"].ToString()));
                            cm.Parameters.AddWithValue("net", jObj["net_amt"].ToString());
                            cm.Parameters.AddWithValue("gstp", jObj["gst_per"].ToString());
                            cm.Parameters.AddWithValue("gsta", jObj["gst_val"].ToString());
                            cm.Parameters.AddWithValue("gst_amt", jObj["gstnet"].ToString());
                            cm.Parameters.AddWithValue("itp", jObj["it_per"].ToString());
                            cm.Parameters.AddWithValue("itpa", jObj["it_val"].ToString());
                            cm.Parameters.AddWithValue("itp_amt", jObj["itnet"].ToString());
                            cm.Parameters.AddWithValue("total", jObj["total"].ToString());
                            cm.Parameters.AddWithValue("qty", jObj["qty"].ToString());
                            cm.Parameters.AddWithValue("users", jObj["UserId"] ==null? (object)DBNull.Value : Convert.ToInt32(jObj["UserId"].ToString()));
                            cm.Parameters.AddWithValue("inspection_id", inspec_id);
                            cm.Parameters.AddWithValue("ent_no", entry_no);

                            // A master insert that reports no rows sends control to the rollback
                            // at 321.
                            affected = cm.ExecuteNonQuery();
                        }
                        if (affected > 0)
                        {
                            // Its row count is ignored; having no earlier ledger rows to delete is
                            // not a failure.
                            using (cm = new SqlCommand(ledgerDelete, con, tran))
                            {
                                cm.ExecuteNonQuery();
                            }
                            using (cm = new SqlCommand(Insp_update, con, tran))
                            {
                                cm.Parameters.AddWithValue("id", inspec_id);
                                // Each value passes through decimal so non-numeric input throws
                                // before the update, and then goes back to text for the parameter.
                                cm.Parameters.AddWithValue("charges", Convert.ToDecimal(jObj["insp_charges"].ToString()).ToString());
                                cm.Parameters.AddWithValue("paid", Convert.ToDecimal(jObj["insp_paid"].ToString()).ToString());
                                cm.Parameters.AddWithValue("balance", Convert.ToDecimal(jObj["insp_balance"].ToString()).ToString());

                                // This count becomes the gate value if the item and labour tables
                                // are both empty.
                                affected = cm.ExecuteNonQuery();
                            }

                            // One command runs the detail insert and the stock insert together for
                            // each item row, keeping the SCOPE_IDENTITY link described at 46.
                            using (cm = new SqlCommand(string.Format(detail, masterTable, detailTable) + ";" + stock, con, tran))
                            {
                                #region "Master Parameters"
                                // Parameters are declared once with fixed types and only their
                                // values change per row, so every execution reuses the same
                                // command.
                                cm.Parameters.Add("key", SqlDbType.Int);
                                cm.Parameters.Add("sno", SqlDbType.Int);
                                cm.Parameters.Add("item", SqlDbType.Int);
                                cm.Parameters.Add("partno", SqlDbType.VarChar);
                                cm.Parameters.Add("brand", SqlDbType.VarChar);
                                cm.Parameters.Add("desc", SqlDbType.VarChar);
                                cm.Parameters.Add("purchase_rate", SqlDbType.Decimal);
                                cm.Parameters.Add("qty", SqlDbType.Decimal);
                                cm.Parameters.Add("unit", SqlDbType.VarChar);
                                cm.Parameters.Add("profit", SqlDbType.Decimal);
                                cm.Parameters.Add("profit_per", SqlDbType.Decimal);
                                cm.Parameters.Add("rate", SqlDbType.Decimal);
                                cm.Parameters.Add("amount", SqlDbType.Decimal);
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
                                #endregion
                                foreach (DataRow dr in dtchild.Rows)
                                {
                                    // Every detail row belongs to the master row inserted above
                                    // through key_pk.
                                    cm.Parameters["key"].Value = key_pk;
                                    cm.Parameters["sno"].Value = Convert.ToInt32(dr["sno"]);
                                    // An item value of 0 is stored as NULL instead of a zero
                                    // reference.
                                    cm.Parameters["item"].Value = Convert.ToInt32(dr["item"]) == 0 ? (object)DBNull.Value : Convert.ToInt32(dr["item"]);
                                    cm.Parameters["partno"].Value = Convert.ToString(dr["partno"]);
                                    cm.Parameters["brand"].Value = Convert.ToString(dr["brand"]);
                                    cm.Parameters["desc"].Value = Convert.ToString(dr["desc"]);
                                    cm.Parameters["unit"].Value = Convert.ToString(dr["unit"]);
                                    cm.Parameters["purchase_rate"].Value = Convert.ToDecimal(dr["purchase_rate"]);
                                    cm.Parameters["qty"].Value = Convert.ToDecimal(dr["qty"]);
                                    cm.Parameters["rate"].Value = Convert.ToDecimal(dr["rate"]);
                                    cm.Parameters["amount"].Value = Convert.ToDecimal(dr["amount"]);
                                    cm.Parameters["profit"].Value = Convert.ToDecimal(dr["profit"]);
                                    cm.Parameters["profit_per"].Value = Convert.ToDecimal(dr["profit_per"]);
                                    cm.Parameters["inspect_id"].Value =  (inspec_id);
                                    cm.Parameters["labour"].Value = Convert.ToDecimal(dr["labour"]);
                                    cm.Parameters["labour_per"].Value = Convert.ToDecimal(dr["labour_per"]);
                                    cm.Parameters["line_total"].Value = Convert.ToDecimal(dr["line_total"]);
                                    cm.Parameters["return_qty"].Value = Convert.ToDecimal(dr["return_qty"]);
                                    // The text date is converted to the DateTime parameter type
                                    // when the command executes, so an unparsable edate throws a
                                    // SqlException-free conversion error there.
                                    cm.Parameters["edate"].Value = Inspect_edate;
                                    // The stock entry references the invoice number, not key_pk.
                                    cm.Parameters["refno"].Value = invoice_no;
                                    cm.Parameters["type"].Value = Type;
                                    // Stock rows from this path record only an issue: rec is NULL
                                    // and iss carries the sold quantity.
                                    cm.Parameters["rec"].Value = DBNull.Value;
                                    cm.Parameters["iss"].Value = Convert.ToDecimal(dr["qty"]);
                                    cm.Parameters["amount"].Value = Convert.ToDecimal(dr["amount"]);
                                    // The discount percentage comes from the header and is applied
                                    // to each line separately.
                                    cm.Parameters["disc_p"].Value = Convert.ToDecimal(jObj["disc_per"].ToString());
                                    cm.Parameters["disc"].Value = Convert.ToDecimal(jObj["disc_per"].ToString()) * Convert.ToDecimal(dr["amount"]) / 100;
                                    // Net is amount minus the percentage discount, rounded to two
                                    // places with banker's rounding; e.g. amount 250 at 10% gives
                                    // disc 25 and net 225.00, and 5.025 rounds to 5.02.
                                    cm.Parameters["net_amount"].Value = Math.Round((Convert.ToDecimal(dr["amount"]) - ((Convert.ToDecimal(jObj["disc_per"].ToString()) * Convert.ToDecimal(dr["amount"]) / 100))), 2);
                                    cm.Parameters["acode"].Value = jObj["debit"].ToString();
                                    // Overwritten each row, so after the loop affected holds the
                                    // count of the last item line only.
                                    affected = cm.ExecuteNonQuery();
                                }
                            }
                            if (dtLabour.Rows.Count > 0)
                            {
                                // Reset so the gate at 225 reflects the labour inserts when labour
                                // rows exist; otherwise the value from the item loop or the
                                // inspection update carries through.
                                affected = 0;
                                using (cm = new SqlCommand(Invoice_lbr, con, tran))
                                {
                                    cm.Parameters.Add("key_fk", SqlDbType.Int);
                                    cm.Parameters.Add("descr", SqlDbType.VarChar);
                                    cm.Parameters.Add("amount", SqlDbType.Decimal);
                                    cm.Parameters.Add("insp_id", SqlDbType.Int);

                                    foreach (DataRow dr in dtLabour.Rows)
                                    {
                                        // Labour rows are tied both to the new master row and to
                                        // the inspection.
                                        cm.Parameters["key_fk"].Value = key_pk;
                                        cm.Parameters["descr"].Value = Convert.ToString(dr["descr"]);
                                        cm.Parameters["amount"].Value = Convert.ToDecimal(dr["amount"]);
                                        cm.Parameters["insp_id"].Value = inspec_id;

                                        affected = cm.ExecuteNonQuery();
                                    }
                                }
                            }
                            // A zero count from the last step run before this point sends control
                            // to the rollback at 315.
                            if (affected > 0)
                            {
                                using (cm = new SqlCommand(ledgerInsert, con, tran))
                                   {
                                    // Column names in dtledger must match the names read below,
                                    // including type, ref, mrd, per and posted.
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
                                    // Only rows typed IN or IS are written; rows with any other
                                    // type are skipped without failing the invoice.
                                    foreach (DataRow dr in dtledger.Rows)
                                    {
                                        // IN rows keep their own ref and are tied to the
                                        // inspection id, matching the rows deleted at 126.
                                        if (dr["type"].ToString().Trim() == "IN")
                                        {
                                            cm.Parameters["edate"].Value = (dr["edate"]);
                                            cm.Parameters["desc"].Value = (dr["description"]);
                                            cm.Parameters["det"].Value = (dr["details"]);
                                            cm.Parameters["type"].Value = (dr["type"]);
                                            cm.Parameters["ref"].Value = (dr["ref"]);
                                            cm.Parameters["mrd"].Value = (dr["mrd"]);
                                            cm.Parameters["d_acode"].Value = dr["d_acode"].ToString().Trim();
                                            cm.Parameters["d_amt"].Value = Convert.ToDecimal(dr["d_amt"]);
                                            cm.Parameters["c_acode"].Value = dr["c_acode"].ToString().Trim();
                                            cm.Parameters["c_amt"].Value = Convert.ToDecimal(dr["c_amt"]);
                                            cm.Parameters["pidno"].Value = (inspec_id);
                                            cm.Parameters["per"].Value = (dr["per"]);
                                            cm.Parameters["posted"].Value = dr["posted"];
                                            cm.Parameters["entryno"].Value = entry_no;
                                            // Counts are added to the previous value, so the gate
                                            // at 285 passes even when no ledger row is inserted.
                                            affected = affected + cm.ExecuteNonQuery();

                                        }
                                        // IS rows are tied to the new invoice: ref becomes the
                                        // invoice number and pidno the master key.
                                        if (dr["type"].ToString().Trim() == "IS")
                                        {
                                            cm.Parameters["edate"].Value = (dr["edate"]);
                                            cm.Parameters["desc"].Value = (dr["description"]);
                                            cm.Parameters["det"].Value = (dr["details"]);
                                            cm.Parameters["type"].Value = (dr["type"]);
                                            cm.Parameters["ref"].Value = invoice_no;
                                            cm.Parameters["mrd"].Value = (dr["mrd"]);
                                            cm.Parameters["d_acode"].Value = dr["d_acode"].ToString().Trim();
                                            cm.Parameters["d_amt"].Value = Convert.ToDecimal(dr["d_amt"]);
                                            cm.Parameters["c_acode"].Value = dr["c_acode"].ToString().Trim();
                                            cm.Parameters["c_amt"].Value = Convert.ToDecimal(dr["c_amt"]);
                                            cm.Parameters["pidno"].Value = (key_pk);
                                            cm.Parameters["per"].Value = dr["per"];
                                            cm.Parameters["posted"].Value = dr["posted"];

                                            // IN and IS rows from one request all share the same
                                            // entry number allocated at 74.
                                            cm.Parameters["entryno"].Value = entry_no;
                                            affected = affected + cm.ExecuteNonQuery();
                                        }
                                    }
                                }
                                if (affected > 0)
                                {
                                    // The invoice number is written into the statement text as an
                                    // integer; the other values are parameters.
                                    using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(" + invoice_no + ",@log_type,@log_edate,@s_user,@l_user,'New Entry','')", con, tran))
                                    {
                                        cm.Parameters.AddWithValue("log_type", Type);
                                        // The log time is the server's local clock, formatted as
                                        // text, not the entry date from the request.
                                        cm.Parameters.AddWithValue("log_edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                        cm.Parameters.AddWithValue("s_user", SysName);
                                        cm.Parameters.AddWithValue("l_user", User);
                                        log_affected = cm.ExecuteNonQuery();
                                    }

                                    // The log insert is the last gate: a committed invoice always
                                    // has a log row in the same transaction.
                                    if (log_affected > 0)
                                    {
                                        tran.Commit();
                                        return Convert.ToString(invoice_no);
                                    }
                                    else
                                    {
                                        // Rolling back here also removes the master, detail,
                                        // stock, labour and ledger rows and restores the
                                        // inspection values.
                                        tran.Rollback();
                                        return Convert.ToString(0);
                                    }
                                }
                                else
                                {
                                    tran.Rollback();
                                    return Convert.ToString(0);
                                }
                            }
                            else
                            {
                                tran.Rollback();
                                return Convert.ToString(0);
                            }
                        }
                        else
                        {
                            tran.Rollback();
                            return Convert.ToString(0);
                        }
                }
            }
            catch (SqlException ex)
            {
                excp(ex.Message);
                err_msg = ex.Message;
                // Rollback is skipped once the transaction no longer has a connection, as is the
                // case after the using block has disposed it.
                if (tran != null && tran.Connection != null)
                {
                    tran.Rollback();
                }
            }
            finally
            {
                // Runs on every exit from the try, including the early returns with a value.
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            // Reached only after a caught SqlException, so failures from the database also report
            // "0".
            return Convert.ToString(0);
        }

        /// <summary>
        /// Turns a caller-supplied name into a bracket-quoted schema.object string, or returns null
        /// when the name does not resolve in the current database.
        /// </summary>
        private static string QuotedTableName(SqlConnection connection, SqlTransaction transaction, string name)
        {
            // object_id resolves any schema-scoped object, not only tables; for a name like
            // "dbo.sale_master" the result is "[dbo].[sale_master]".
            using (SqlCommand command = new SqlCommand("select quotename(object_schema_name(object_id(@name))) + '.' + quotename(object_name(object_id(@name)));", connection, transaction))
            {
                // A null name becomes an empty string, which object_id cannot resolve, so the
                // method returns null.
                command.Parameters.AddWithValue("name", name ?? string.Empty);
                object value = command.ExecuteScalar();
                // An unresolved name makes every part NULL, and the NULL concatenation arrives as
                // DBNull, which maps to null.
                return value == null || value == DBNull.Value ? null : (string)value;
            }
        }
	}
}
