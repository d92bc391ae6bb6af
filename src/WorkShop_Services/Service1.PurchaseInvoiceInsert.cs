/*
 * Records a purchase invoice from one JSON request inside a single SQL transaction. After the
 * token check, it inserts one header row into the master table named by the request, then a detail
 * row plus a stock row for each Child line, then a ledger row for each Ledger line. The new header
 * key, invoice number and ledger entry number are each read as one more than the current highest
 * value, inside the same transaction. The saved header and lines are read back, serialized to JSON
 * and written to Log, and the transaction commits only if that log insert succeeds. After the
 * commit, Update_Stock receives the Child table. The method returns the new invoice number as
 * text, "0" after any rollback or caught SqlException, or "In-Valid" when authorization fails.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Ports;
using System.Web;
using System.Data;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        public string Purchase_Invoice_Insert(string json)
        {
            // Parsing and the reads of Child, Ledger, User, System, Type, edate and warehouse
            // happen before the try, so malformed JSON or a missing key throws straight to the
            // caller instead of returning "0".
            JObject dvm = JObject.Parse(json);

            // A missing token becomes an empty string, so Authorization still runs; any result of
            // zero or less ends the request with "In-Valid" before any database work.
            string token = dvm["token"] == null ? "" : dvm["token"].ToString();
            if (Authorization(token) <= 0)
            {
                json = "In-Valid";
                return json;
            }

            // Each Child row must carry every column read in the detail/stock loop below,
            // otherwise that read throws.
            DataTable dataTable = (DataTable)JsonConvert.DeserializeObject(dvm["Child"].ToString(), typeof(DataTable));

            // Ledger rows are posted as sent, except ref, pidno and entryno, which the method
            // fills in itself.
            DataTable ledger_table = (DataTable)JsonConvert.DeserializeObject(dvm["Ledger"].ToString(), typeof(DataTable));

            string session_user = dvm["User"].ToString(), sys = dvm["System"].ToString(), type = dvm["Type"].ToString();
            string edate = dvm["edate"].ToString(), warehousee = dvm["warehouse"].ToString();

            // result stays 0 unless the log insert succeeds and the commit runs; affected
            // accumulates row counts across the master, detail/stock and ledger steps.
            int result = 0, logged = 0, affected = 0, key_pk = 0, invoice_no = 0, entry_no = 0;
            string errorm = "";

            DataSet dsp = new DataSet();

            SqlTransaction trn = null;

            // Strips every character that is neither a word character nor a dot, so "pur
            // master[1]" becomes "purmaster1"; the cleaned names are concatenated into all later
            // SQL that touches these tables.
            string master = Regex.Replace(Convert.ToString(dvm["Master"]), @"[^\w.]", "");
            string detail = Regex.Replace(Convert.ToString(dvm["Detail"]), @"[^\w.]", "");

            // Detail insert; it is sent together with stock_A as one batch so both inserts run in
            // the same scope.
            string sql_in = " insert into " + detail + "(key_fk,citmno,acitno,prtno,bn,invdesc,subdesc,qty,rate,amt,dscrate,dscr_p,disc,ntamt,line_warehouse,arrival_no,arrival_key) " +
            " values (@key,@sno,@item,@partno,@brand,@desc,@sub,@qty,@rate,@amt,@disc_rate,@disc_p,@disc,@amount,@line_warehouse,@arrival_no,@arrival_key)";

            // SCOPE_IDENTITY returns the last identity value generated in the same scope, so cidno
            // takes the value produced by the detail insert that precedes it in the batch; this is
            // why sql_in must come first in that command.
            string stock_A = "insert into stock(pidno,cidno,edate,refno,estatus,product,description,subdesc,rec,loose_rec,iss,loose_iss,rate,gross_amount,disc_rate,disc_p,disc,net_amount,acode,warehouse,inv_disc)  " +

       "   values (@key,(select SCOPE_IDENTITY())," +
            "@edate,@refno,@type,@item,@desc," +
            "@sub,@rec,@loose_rec,@iss,@loose_iss,@rate,@amt,@disc_rate,@disc_p,@disc,@amount,@acode,@warehouse,@inv_disc)";


            // sql_m ends at "values" and sql_m_in supplies the single row tuple for the header.
            string sql_m = " insert into " + master + "(key_pk,usrno__,invtype,clkdate,date,invoice_no,mrdminv_no,acode,c_code,duedate,days,prtclar,warehouse,amtgrs,disc,dscr_p,expmnininv,courier,amtnet,gstp,gsta,amtnetwgst,itp,ita,na_w_itax,ttlamtnet,citmno,auth_by,closed,users,quotation_no,collection,balance) " +
           " values ";

            string sql_m_in = " (@key_pk,@userno,@invtype,@edate,@date,@invoice,@vno,@debit,@credit,@duedate,@days,@remarks,@warehouse,@gross,@disc,@dscr_p,@expense,@courier,@net,@gstp,@gsta,@gst_amt,@itp,@itpa,@itp_amt,@total,@qty,@auth_by,@closed,@users,@quotation_no,@collection,@balance); ";

            string ledger_In = " insert into ledger(edate,description,details,type,ref,mrd,d_acode,d_amt,c_acode,c_amt,pidno,per,posted,entryno) " +
 " values(@edate,@desc,@det,@type,@ref,@mrd,@d_acode,@d_amt,@c_acode,@c_amt,@pidno,@per,@posted,@entryno);";

            // The inner join returns the header only together with detail rows matching the
            // filter; distinct removes the duplicates the join produces.
            string master_select = "select distinct  sm.*  from " + master + " sm inner join " + detail + " sd on sm.key_pk=sd.key_fk where sd.key_fk=";
            string detail_select = "select distinct  sd.*  from " + master + " sm inner join " + detail + " sd on sm.key_pk=sd.key_fk where sd.key_fk=";

            // The trimmed remark is appended in parentheses to each ledger description and
            // details; an empty remark leaves them unchanged.
            string remark = dvm["remarks"].ToString().Trim();

            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();

                    // Every command below, including the adapter's select, is bound to this
                    // transaction, so the reads of current maxima and all inserts commit or roll
                    // back together.
                    trn = con.BeginTransaction();

                    // If the highest entryno is 57 this yields 58, and every ledger row of this
                    // invoice gets that same number; on an empty Ledger ExecuteScalar returns null
                    // and Convert.ToInt32 turns it into 0.
                    cm = new SqlCommand("select top 1 isnull(entryno,0)+1 from Ledger order by entryno desc;", con, trn);
                    using (cm)
                    {
                        entry_no = Convert.ToInt32(cm.ExecuteScalar());
                    }

                    cm = new SqlCommand(@" select top 1 invoice_no from " + master + " order by invoice_no desc;", con, trn);
                    using (cm)
                    {
                        // Highest invoice_no 120 gives 121; an empty master table gives null,
                        // converted to 0, so the first invoice is 1.
                        invoice_no = Convert.ToInt32(cm.ExecuteScalar()) + 1;
                    }

                    cm = new SqlCommand(@" select top 1 key_pk from " + master + " order by key_pk desc;", con, trn);
                    using (cm)
                    {
                        // Same rule as the invoice number; key_pk is what ties the detail rows
                        // (key_fk), stock rows (pidno) and ledger rows (pidno) to this header.
                        key_pk = Convert.ToInt32(cm.ExecuteScalar()) + 1;
                    }

                    cm = new SqlCommand(sql_m + sql_m_in, con, trn);
                    using (cm)
                    {
                        // Most header values are passed as JSON strings and left for SQL Server to
                        // convert to the column types.
                        cm.Parameters.AddWithValue("key_pk", key_pk);
                        cm.Parameters.AddWithValue("userno", dvm["UserId"].ToString());
                        cm.Parameters.AddWithValue("invtype", dvm["invtype"].ToString());
                        cm.Parameters.AddWithValue("edate", dvm["edate"].ToString());
                        cm.Parameters.AddWithValue("date", dvm["edate"].ToString());
                        cm.Parameters.AddWithValue("invoice", invoice_no);
                        cm.Parameters.AddWithValue("vno", dvm["vno"].ToString());
                        cm.Parameters.AddWithValue("debit", dvm["debit"].ToString());
                        cm.Parameters.AddWithValue("credit", dvm["credit"].ToString());
                        // duedate follows days: days "" makes both NULL even when a duedate was
                        // sent; days "30" passes duedate as sent and days as 30. A non-numeric
                        // days throws a FormatException, which the SqlException handler does not
                        // catch.
                        cm.Parameters.AddWithValue("duedate", (dvm["days"].ToString() == String.Empty) ? DBNull.Value : (object)dvm["duedate"].ToString());
                        cm.Parameters.AddWithValue("days", (dvm["days"].ToString() == String.Empty) ? DBNull.Value : (object)Convert.ToInt32(dvm["days"].ToString()));
                        cm.Parameters.AddWithValue("remarks", dvm["remarks"].ToString());
                        // An empty warehouse is stored as NULL.
                        cm.Parameters.AddWithValue("warehouse", (warehousee == String.Empty) ? DBNull.Value : (object)warehousee);
                        // An empty quotation_no becomes NULL; any other value must parse as an
                        // integer.
                        cm.Parameters.AddWithValue("quotation_no", (dvm["quotation_no"].ToString() == String.Empty) ? DBNull.Value : (object)Convert.ToInt32(dvm["quotation_no"].ToString()));
                        cm.Parameters.AddWithValue("gross", dvm["gross"].ToString());
                        cm.Parameters.AddWithValue("disc", dvm["disc_amt"].ToString());
                        // disc_per must parse as a decimal; the same header value is reused as
                        // inv_disc on every stock row.
                        cm.Parameters.AddWithValue("dscr_p", Convert.ToDecimal(dvm["disc_per"].ToString()));
                        cm.Parameters.AddWithValue("expense", dvm["freight"].ToString());
                        cm.Parameters.AddWithValue("courier", dvm["courier"].ToString());
                        cm.Parameters.AddWithValue("net", dvm["net_amt"].ToString());
                        cm.Parameters.AddWithValue("gstp", dvm["gst_per"].ToString());
                        cm.Parameters.AddWithValue("gsta", dvm["gst_val"].ToString());
                        cm.Parameters.AddWithValue("gst_amt", dvm["gstnet"].ToString());
                        cm.Parameters.AddWithValue("itp", dvm["it_per"].ToString());
                        cm.Parameters.AddWithValue("itpa", dvm["it_val"].ToString());
                        cm.Parameters.AddWithValue("itp_amt", dvm["itnet"].ToString());
                        cm.Parameters.AddWithValue("total", dvm["total"].ToString());
                        cm.Parameters.AddWithValue("qty", dvm["qty"].ToString());
                        // auth_by absent or -1 becomes NULL; "5" is stored as 5.
                        cm.Parameters.AddWithValue("auth_by", (dvm["auth_by"] != null) ? (Convert.ToInt32(dvm["auth_by"].ToString()) == -1) ? DBNull.Value : (object)Convert.ToInt32(dvm["auth_by"].ToString()) : DBNull.Value);
                        // Absent keys become NULL; present values must convert to the shown number
                        // types.
                        cm.Parameters.AddWithValue("closed", (dvm["closed"] == null) ? DBNull.Value : (object)Convert.ToInt32(dvm["closed"].ToString()));
                        cm.Parameters.AddWithValue("users", (dvm["UserId"] == null) ? DBNull.Value : (object)Convert.ToInt32(dvm["UserId"].ToString()));
                        cm.Parameters.AddWithValue("collection", (dvm["collection"] == null) ? DBNull.Value : (object)Convert.ToDecimal(dvm["collection"].ToString()));
                        cm.Parameters.AddWithValue("balance", (dvm["balance"] == null) ? DBNull.Value : (object)Convert.ToDecimal(dvm["balance"].ToString()));

                        affected = cm.ExecuteNonQuery();
                    }
                    // A header insert reporting no rows rolls back without touching detail, stock
                    // or ledger.
                    if (affected > 0)
                    {
                        cm = new SqlCommand(sql_in + ";" + stock_A, con, trn);
                        using (cm)
                        {
                            // Parameters are declared once with their types and refilled for each
                            // Child row, so one command object executes once per line.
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
                            cm.Parameters.Add("line_warehouse", SqlDbType.Int);
                            cm.Parameters.Add("arrival_no", SqlDbType.Int);
                            cm.Parameters.Add("arrival_key", SqlDbType.Int);
                            cm.Parameters.Add("edate", SqlDbType.DateTime);
                            cm.Parameters.Add("refno", SqlDbType.Int);
                            cm.Parameters.Add("type", SqlDbType.VarChar);
                            cm.Parameters.Add("rec", SqlDbType.Decimal);
                            cm.Parameters.Add("loose_rec", SqlDbType.Decimal);
                            cm.Parameters.Add("iss", SqlDbType.Decimal);
                            cm.Parameters.Add("loose_iss", SqlDbType.Decimal);
                            cm.Parameters.Add("acode", SqlDbType.VarChar);
                            cm.Parameters.Add("warehouse", SqlDbType.Int);
                            cm.Parameters.Add("inv_disc", SqlDbType.Decimal);

                            foreach (DataRow dr in dataTable.Rows)
                            {
                                cm.Parameters["key"].Value = key_pk;
                                cm.Parameters["sno"].Value = Convert.ToInt32(dr["sno"]);
                                cm.Parameters["item"].Value = Convert.ToInt32(dr["item"]);
                                cm.Parameters["partno"].Value = Convert.ToString(dr["partno"]);
                                cm.Parameters["brand"].Value = Convert.ToString(dr["brand"]);
                                cm.Parameters["desc"].Value = Convert.ToString(dr["desc"]);
                                cm.Parameters["sub"].Value = Convert.ToString(dr["sub"]);
                                cm.Parameters["qty"].Value = Convert.ToDecimal(dr["qty"]);
                                cm.Parameters["rate"].Value = Convert.ToDecimal(dr["rate"]);

                                // The row's amount column feeds amt (gross line amount), while
                                // net_amt feeds the @amount parameter used for ntamt and
                                // net_amount.
                                cm.Parameters["amt"].Value = Convert.ToDecimal(dr["amount"]);

                                cm.Parameters["disc_rate"].Value = Convert.ToDecimal(dr["disc_rate"]);
                                cm.Parameters["disc_p"].Value = Convert.ToDecimal(dr["disc_per"]);
                                cm.Parameters["disc"].Value = Convert.ToDecimal(dr["disc_amt"]);
                                cm.Parameters["amount"].Value = Convert.ToDecimal(dr["net_amt"]);

                                // A header warehouse that is non-empty after trimming overrides
                                // every line: header "3" puts "3" on each line; an empty header
                                // falls back to the row's warehouse as an integer, or NULL if that
                                // is empty too. The stock warehouse below uses the same rule.
                                cm.Parameters["line_warehouse"].Value = (warehousee.Trim() != String.Empty) ? (object)warehousee : (dr["warehouse"].ToString() == String.Empty) ? DBNull.Value : (object)Convert.ToInt32(dr["warehouse"]);

                                // Empty arrival values become NULL instead of failing the integer
                                // conversion.
                                cm.Parameters["arrival_no"].Value = (dr["arrival_no"].ToString() == String.Empty) ? DBNull.Value : (object)Convert.ToInt32(dr["arrival_no"]);
                                cm.Parameters["arrival_key"].Value = (dr["arrival_key"].ToString() == String.Empty) ? DBNull.Value : (object)Convert.ToInt32(dr["arrival_key"]);

                                // Each stock row takes the header edate, the new invoice number as
                                // refno and the request Type as estatus.
                                cm.Parameters["edate"].Value = edate;

                                cm.Parameters["refno"].Value = invoice_no;

                                cm.Parameters["type"].Value = type;

                                cm.Parameters["rec"].Value = Convert.ToDecimal(dr["rec"]);
                                cm.Parameters["loose_rec"].Value = Convert.ToDecimal(dr["loose_rec"]);
                                cm.Parameters["iss"].Value = Convert.ToDecimal(dr["iss"]);
                                cm.Parameters["loose_iss"].Value = Convert.ToDecimal(dr["loose_iss"]);
                                cm.Parameters["acode"].Value = Convert.ToString(dr["acode"]);
                                cm.Parameters["warehouse"].Value = (warehousee.Trim() != String.Empty) ? (object)warehousee : (dr["warehouse"].ToString() == String.Empty) ? DBNull.Value : (object)Convert.ToInt32(dr["warehouse"]);
                                // The header-level discount percent is repeated on every stock
                                // row.
                                cm.Parameters["inv_disc"].Value = Convert.ToDecimal(dvm["disc_per"].ToString());

                                // Adds the rows reported by both inserts of the batch.
                                affected = affected + cm.ExecuteNonQuery();
                            }
                        }
                        // affected already holds the master insert count, so an empty Child table
                        // still reaches the ledger step.
                        if (affected > 0)
                        {
                            cm = new SqlCommand(ledger_In, con, trn);
                            using (cm)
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

                                // All ledger rows share entry_no, ref = invoice_no and pidno =
                                // key_pk, grouping the invoice's postings under one entry number.
                                foreach (DataRow dr in ledger_table.Rows)
                                {
                                    cm.Parameters["edate"].Value = dr["edate"];
                                    // For example, description "Purchase" with remark "urgent"
                                    // becomes "Purchase(urgent)".
                                    cm.Parameters["desc"].Value = dr["description"] + ((remark == "") ? "" : "(" + remark + ")");
                                    cm.Parameters["det"].Value = dr["details"] + ((remark == "") ? "" : "(" + remark + ")");
                                    cm.Parameters["type"].Value = dr["type"];
                                    cm.Parameters["ref"].Value = invoice_no;
                                    cm.Parameters["mrd"].Value = dr["mrd"];
                                    // Account codes are trimmed; d_amt and c_amt must hold numeric
                                    // values for Convert.ToDecimal.
                                    cm.Parameters["d_acode"].Value = dr["d_acode"].ToString().Trim();
                                    cm.Parameters["d_amt"].Value = Convert.ToDecimal(dr["d_amt"]);
                                    cm.Parameters["c_acode"].Value = dr["c_acode"].ToString().Trim();
                                    cm.Parameters["c_amt"].Value = Convert.ToDecimal(dr["c_amt"]);
                                    cm.Parameters["pidno"].Value = key_pk;
                                    cm.Parameters["per"].Value = dr["per"];
                                    cm.Parameters["posted"].Value = dr["posted"];
                                    cm.Parameters["entryno"].Value = entry_no;

                                    affected = affected + cm.ExecuteNonQuery();
                                }
                            }
                            if (affected > 0)
                            {
                                // Both selects are completed with invoice_no as the key_fk filter
                                // value and sent as one batch, which yields two result sets.
                                master_select = master_select + invoice_no;
                                detail_select = detail_select + invoice_no;
                                using (adp = new SqlDataAdapter(master_select + ";" + detail_select, con))
                                {
                                    // SqlClient rejects a command on a connection with a pending
                                    // local transaction unless the command's Transaction is set,
                                    // so the adapter's select must join trn.
                                    adp.SelectCommand.Transaction = trn;
                                    cmd = new SqlCommandBuilder(adp);
                                    adp.Fill(dsp);
                                    // Renames the adapter's default table names so the JSON
                                    // snapshot has "Master" and "Child" keys.
                                    dsp.Tables[0].TableName = "Master";
                                    dsp.Tables[1].TableName = "Child";
                                }
                                // This indented JSON of both tables is stored in Log's data
                                // column.
                                string jsons = JsonConvert.SerializeObject(dsp, Newtonsoft.Json.Formatting.Indented);

                                // The log row records the invoice number, the request Type, the
                                // system and session user, the fixed remark 'New Entry' and the
                                // snapshot.
                                cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,@type,@edate,@s_user,@l_user,'New Entry',@data)", con, trn);
                                using (cm)
                                {
                                    cm.Parameters.AddWithValue("entry", invoice_no);
                                    cm.Parameters.AddWithValue("type", type);
                                    // The server's local time, formatted as year-month-day
                                    // hour:minute:second.
                                    cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                    cm.Parameters.AddWithValue("s_user", sys);
                                    cm.Parameters.AddWithValue("l_user", session_user);
                                    cm.Parameters.AddWithValue("data", jsons);
                                    logged = cm.ExecuteNonQuery();
                                }
                                // The commit waits for the log row, so an invoice whose log insert
                                // fails is rolled back as a whole.
                                if (logged > 0)
                                {
                                    trn.Commit();

                                    // Update_Stock runs after Commit, outside the transaction, and
                                    // receives the Child table as it arrived.
                                    Update_Stock(dataTable);
                                    // The new invoice number becomes the return value.
                                    result = invoice_no;
                                }
                                else
                                {
                                    // Log insert reported no rows: undo everything and return "0".
                                    trn.Rollback();
                                    result = 0;
                                }
                            }
                            else
                            {
                                // Reached only if every count so far summed to zero or less.
                                trn.Rollback();
                                result = 0;
                            }

                        }
                        else
                        {
                            // Same rule for the detail/stock step.
                            trn.Rollback();
                            result = 0;
                        }
                    }
                    else
                    {
                        // Header insert failed: nothing else was attempted.
                        trn.Rollback();
                        result = 0;
                    }
                }
            }
            catch (SqlException ex)
            {
                // Only SqlException is caught: the message goes to excp and into errorm, and
                // result stays 0, so the caller gets "0". Other exceptions, such as conversion
                // failures inside the try, propagate after finally runs.
                excp(ex.Message);
                errorm = ex.Message;
                if (trn != null)
                {
                    // trn is still null if the failure happened while opening the connection,
                    // before the transaction began.
                    trn.Rollback();
                }
            }
            finally
            {
                // Closes the connection if it is still open when the method leaves.
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }

            // For example "121" after a successful insert, or "0" after any rollback.
            return result.ToString();
        }
    }
}
