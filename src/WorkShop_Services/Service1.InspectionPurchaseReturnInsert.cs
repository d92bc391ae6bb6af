/*
 * Records an inspection purchase return sent as one JSON request. After a token check, it reads
 * the item, party and ledger rows into DataTables. Then, in a single SQL transaction, it writes a
 * master row, one detail row and one stock row per item, the party rows, the ledger postings and a
 * log entry. Each stage runs only if the stage before it reported affected rows, and a stage that
 * reports none rolls back the whole transaction. The new invoice number, key and ledger entry
 * number are read from current maximums inside the same transaction and reused by every later
 * insert.
 */
using System;
using System.ServiceModel.Web;
using System.Web;
using Newtonsoft.Json;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        /// <summary>
        /// Callers tell outcomes apart by the returned text: "404" for a bad token, "0" when
        /// nothing was saved, otherwise the committed invoice number. Only SqlException is caught
        /// below, so other exceptions, such as a failed number conversion, propagate to the caller.
        /// </summary>
        public string Inspection_Invoice_Purchase_Return_Insert(string json) {
            JObject jsonResult = JObject.Parse(json);
            string token = jsonResult["token"].ToString();
            // The token is compared before any table is read or any connection opened, so a
            // rejected call touches no data.
            if (token != this.app_key)
            {
                return "404";
            }
            /*  Child Type Item   */
            DataTable child = (DataTable)JsonConvert.DeserializeObject(jsonResult["Child"].ToString(), typeof(DataTable));
            /// Child Type Item   ///
            
            /*  Child Type Ledger   */
            DataTable Ledger = (DataTable)JsonConvert.DeserializeObject(jsonResult["Ledger"].ToString(), typeof(DataTable));
            /// Child Type Ledger   ///
            
            /*  Party Parameters   */
            DataTable Party = (DataTable)JsonConvert.DeserializeObject(jsonResult["Party"].ToString(), typeof(DataTable));
            /// Party Parameters   ///

            string user = jsonResult["User"].ToString();
            string system = jsonResult["System"].ToString();
            string UserId = jsonResult["UserId"].ToString();
            string Type = jsonResult["Type"].ToString();
            // edate stays raw text. It is bound to both date columns of the master row and, per
            // item, to the DateTime parameter of the stock insert.
            string cdate = jsonResult["edate"].ToString();

            // result stays 0 unless the final commit succeeds, so every rollback path and the
            // catch block return "0".
            int result = 0;
            // rows is reused as the gate for each next stage, and its meaning changes from stage
            // to stage as noted at each loop.
            int rows = 0;
            int log_rows = 0;
            int invoice_no = 0;
            int key_pk = 0;
            int entryNo = 0;
            string exc = "";

            SqlTransaction transaction = null;
            string master_table = "Inspection_Purchase_Return_Invoice_Master";
            string detail_table = " Inspection_Purchase_Return_Invoice_Detail";
            string party_table = " Inspection_Purchase_Return_Invoice_Detail_Party ";

            #region Insert
            string master_insert = " insert into " + master_table + "(key_pk,clkdate,date,invoice_no,prtclar,citmno,userno,amtgrs,inspection_id,ent_no) values ";

            // The same request edate fills both clkdate and date, and the request-level qty goes
            // into citmno.
            string master_values = " (@key_pk,@edate,@date,@invoice,@remarks,@qty,@users,@gross,@inspect_id,@ent_no); ";
            string query = master_insert + master_values;
            // The trailing Select Scope_identity() produces a result set that ExecuteNonQuery
            // discards.
            string detail_insert = " insert into " + detail_table + "(key_fk,acode,c_code,acitno,prtno,bn,invdesc,qty,rate,disc,disc_rate,amount,inspection_id) values " +
                        " (@key,@acode,@c_code,@item,@partno,@brand,@desc,@qty,@rate,@disc,@disc_rate,@amount,@inspect_id); Select Scope_identity() as code;";
            string party_insert = " Insert into " + party_table + "(key_fk,acode,gross,disc,disc_per,net_amount) values (@key_fk,@acode,@gross,@disc,@disc_per,@net_amount)";
            string ledger_insert = " insert into ledger(edate,description,details,type,ref,mrd,d_acode,d_amt,c_acode,c_amt,pidno,per,posted,entryno)  values(@edate,@desc,@det,@type,@ref,@mrd,@d_acode,@d_amt,@c_acode,@c_amt,@pidno,@per,@posted,@entryno);";
            // cidno takes SCOPE_IDENTITY() within the same batch, so each stock row links to the
            // identity of the detail row inserted just before it. This holds because both
            // statements are sent together as one command.
            string stock_insert = "  insert into stock(pidno,cidno,edate,refno,estatus,product,partno,description,rec,iss,rate,gross_amount,disc_rate,disc,net_amount,acode,inspect_id)   values (@key,(select SCOPE_IDENTITY()),@edate,@refno,@type,@item,@partno,@desc,@rec,@iss,@rate,@amt,@disc_rate,@disc,@amount,@acode,@inspect_id)";

            #endregion
            
            // Trimmed once here, so whitespace-only remarks count as empty when ledger text is
            // built later, while the master row receives the untrimmed value from the JSON.
            string remarks = jsonResult["remarks"].ToString().Trim();

            try
            {

                // con and cm are members shared by the class and reused for every command. The
                // using block disposes the connection when it ends, including on an exception.
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    // Every command below is created with this transaction, so the number lookups
                    // and all inserts commit or roll back together.
                    transaction = con.BeginTransaction();
                    #region Sql
                    // SQL Server sorts NULL lowest, so in descending order the top row holds the
                    // highest entryno, and 57 yields 58. On an empty Ledger, ExecuteScalar returns
                    // null, which Convert.ToInt32 turns into 0.
                    using (cm = new SqlCommand(" select top 1 isnull(entryno,0)+1 from Ledger order by entryno desc;", con, transaction))
                    {
                        entryNo = Convert.ToInt32(cm.ExecuteScalar());
                    }


                    // The increment happens in C#: a highest stored invoice number of 120 gives
                    // 121, and an empty master table yields null, converted to 0, giving 1.
                    using (cm = new SqlCommand(" select top 1 invoice_no from " + master_table + " order by invoice_no desc;", con, transaction))
                    {
                        invoice_no = Convert.ToInt32(cm.ExecuteScalar()) + 1;
                    }

                    // key_pk is derived the same way and becomes key_fk for detail and party rows,
                    // and pidno for stock and ledger rows.
                    using (cm = new SqlCommand(" select top 1 key_pk from " + master_table + " order by key_pk desc;", con, transaction))
                    {
                        key_pk = Convert.ToInt32(cm.ExecuteScalar()) + 1;
                    }

                    using (cm = new SqlCommand(query, con, transaction))
                    {
                        cm.Parameters.AddWithValue("key_pk", key_pk);
                        // users receives UserId, not the User value used for the log.
                        cm.Parameters.AddWithValue("users", jsonResult["UserId"].ToString());
                        cm.Parameters.AddWithValue("edate", jsonResult["edate"].ToString());
                        cm.Parameters.AddWithValue("date", jsonResult["edate"].ToString());
                        cm.Parameters.AddWithValue("invoice", invoice_no);
                        cm.Parameters.AddWithValue("remarks", jsonResult["remarks"].ToString());
                        cm.Parameters.AddWithValue("qty", jsonResult["qty"].ToString());
                        cm.Parameters.AddWithValue("gross", jsonResult["gross"].ToString());
                        cm.Parameters.AddWithValue("inspect_id", jsonResult["inspect_id"].ToString());
                        cm.Parameters.AddWithValue("ent_no", entryNo);

                        // master
                        rows = cm.ExecuteNonQuery();
                    }


                    // Here rows is the master insert count. Zero means the master row was not
                    // written, and the return is abandoned.
                    if (rows > 0)
                    {
                        // Parameters are declared once with fixed types, and only their values
                        // change per item, so one command serves every Child row.
                        using (cm = new SqlCommand(detail_insert + ";" + stock_insert, con, transaction))
                        {
                            cm.Parameters.Add("key", SqlDbType.Int);
                            cm.Parameters.Add("acode", SqlDbType.VarChar);
                            cm.Parameters.Add("c_code", SqlDbType.VarChar);
                            cm.Parameters.Add("item", SqlDbType.Int);
                            cm.Parameters.Add("partno", SqlDbType.VarChar);
                            cm.Parameters.Add("brand", SqlDbType.VarChar);
                            cm.Parameters.Add("desc", SqlDbType.VarChar);
                            cm.Parameters.Add("qty", SqlDbType.Decimal);
                            cm.Parameters.Add("rate", SqlDbType.Decimal);
                            cm.Parameters.Add("disc", SqlDbType.Decimal);
                            cm.Parameters.Add("disc_rate", SqlDbType.Decimal);
                            cm.Parameters.Add("amount", SqlDbType.Decimal);
                            cm.Parameters.Add("inspect_id", SqlDbType.Int);
                            cm.Parameters.Add("edate", SqlDbType.DateTime);
                            cm.Parameters.Add("refno", SqlDbType.Int);
                            cm.Parameters.Add("type", SqlDbType.VarChar);
                            cm.Parameters.Add("rec", SqlDbType.Decimal);
                            cm.Parameters.Add("iss", SqlDbType.Decimal);
                            cm.Parameters.Add("amt", SqlDbType.Decimal);

                            // Each iteration overwrites rows, but the party stage resets it before
                            // it is checked again. An empty Child table still leaves a master row
                            // with no details or stock.
                            foreach (DataRow row in child.Rows)
                            {

                                cm.Parameters["key"].Value = key_pk;
                                // An item code of 0 is stored as NULL.
                                cm.Parameters["item"].Value = Convert.ToInt32(row["item"]) == 0 ? (object)DBNull.Value : Convert.ToInt32(row["item"]);
                                cm.Parameters["acode"].Value = Convert.ToString(row["acode"]);
                                // Every detail row gets the same credit account, taken from the
                                // request root rather than from the item row.
                                cm.Parameters["c_code"].Value = Convert.ToString(jsonResult["credit"]);
                                // An empty part number is stored as NULL.
                                cm.Parameters["partno"].Value = Convert.ToString(row["partno"]) != string.Empty ? Convert.ToString(row["partno"]) : (object)DBNull.Value;
                                cm.Parameters["brand"].Value = Convert.ToString(row["brand"]);
                                cm.Parameters["desc"].Value = Convert.ToString(row["desc"]);
                                cm.Parameters["qty"].Value = Convert.ToDecimal(row["qty"]);
                                cm.Parameters["rate"].Value = Convert.ToDecimal(row["rate"]);
                                cm.Parameters["disc"].Value = Convert.ToDecimal(row["disc"]);
                                cm.Parameters["disc_rate"].Value = Convert.ToDecimal(row["disc_rate"]);
                                cm.Parameters["amount"].Value = Convert.ToDecimal(row["amount"]);
                                // inspect_id must parse as an integer here, whereas the master
                                // insert bound it as text.
                                cm.Parameters["inspect_id"].Value = Convert.ToInt32(jsonResult["inspect_id"].ToString());
                                cm.Parameters["edate"].Value = cdate;
                                // refno ties the stock movement to the invoice number, not to
                                // key_pk.
                                cm.Parameters["refno"].Value = invoice_no;
                                cm.Parameters["type"].Value = Type;
                                // rec is left NULL and the quantity goes to iss, so the return is
                                // recorded as stock issued out.
                                cm.Parameters["rec"].Value = DBNull.Value;
                                cm.Parameters["iss"].Value = Convert.ToDecimal(row["qty"]);
                                // amt is the undiscounted value, qty times rate, so 3 × 250.00
                                // gives 750.00, while amount keeps the row's own figure.
                                cm.Parameters["amt"].Value = Convert.ToDecimal(row["qty"]) * Convert.ToDecimal(row["rate"]);
                                cm.Parameters["acode"].Value = Convert.ToString(row["acode"]);
                                // Detail

                                rows = cm.ExecuteNonQuery();

                            }
                        }
                        using (cm = new SqlCommand(party_insert, con, transaction))
                        {
                            // Reset so that an empty Party table leaves rows at 0, which skips the
                            // ledger stage and rolls back.
                            rows = 0;
                            cm.Parameters.Add("key_fk", SqlDbType.Int);
                            cm.Parameters.Add("acode", SqlDbType.VarChar);
                            cm.Parameters.Add("gross", SqlDbType.Decimal);
                            cm.Parameters.Add("disc", SqlDbType.Decimal);
                            cm.Parameters.Add("disc_per", SqlDbType.Decimal);
                            cm.Parameters.Add("net_amount", SqlDbType.Decimal);


                            // rows is assigned, not added to, so after the loop it reflects only
                            // the last party row's insert.
                            foreach (DataRow row in Party.Rows)
                            {

                                cm.Parameters["key_fk"].Value = key_pk;
                                cm.Parameters["acode"].Value = row["acode"].ToString();
                                // gross, disc and net_amount are sent as "N0" text, rounded to
                                // whole numbers with group separators: 1234.56 becomes "1,235"
                                // under a culture that groups with commas. disc_per keeps its
                                // decimal value.
                                cm.Parameters["gross"].Value = Convert.ToDecimal(row["gross"].ToString()).ToString("N0");
                                cm.Parameters["disc"].Value = Convert.ToDecimal(row["disc"].ToString()).ToString("N0");
                                cm.Parameters["disc_per"].Value = Convert.ToDecimal(row["disc_per"].ToString());
                                cm.Parameters["net_amount"].Value = Convert.ToDecimal(row["net_amount"].ToString()).ToString("N0");

                                // Detail Child

                                rows = cm.ExecuteNonQuery();

                            }
                        }


                        // Non-zero only when the last party insert wrote a row.
                        if (rows > 0)
                        {
                            using (cm = new SqlCommand(ledger_insert, con, transaction))
                            {

                                // The same declare-once, set-per-row pattern as the item command.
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

                                // rows is incremented here, starting from the party count, so an
                                // empty Ledger table still passes the following check.
                                foreach (DataRow row in Ledger.Rows)
                                {
                                    #region parameters

                                    // The posting date comes from each ledger row, not from the
                                    // request edate.
                                    cm.Parameters["edate"].Value = row["edate"];
                                    // Non-empty remarks are appended in parentheses to both
                                    // description and details, so "Purchase Return" with remarks
                                    // "damaged" becomes "Purchase Return(damaged)".
                                    cm.Parameters["desc"].Value = row["description"] + (remarks == "" ? "" : "(" + remarks + ")");
                                    cm.Parameters["det"].Value = row["details"] + (remarks == "" ? "" : "(" + remarks + ")");
                                    cm.Parameters["type"].Value = row["type"];
                                    // Every posting shares ref = invoice number, pidno = key_pk
                                    // and the single entryNo read at the start, which ties them
                                    // together as one voucher.
                                    cm.Parameters["ref"].Value = invoice_no;
                                    cm.Parameters["mrd"].Value = row["mrd"];
                                    cm.Parameters["d_acode"].Value = row["d_acode"].ToString().Trim();
                                    cm.Parameters["d_amt"].Value = Convert.ToDecimal(row["d_amt"]);
                                    cm.Parameters["c_acode"].Value = row["c_acode"].ToString().Trim();
                                    cm.Parameters["c_amt"].Value = Convert.ToDecimal(row["c_amt"]);
                                    cm.Parameters["pidno"].Value = key_pk;
                                    cm.Parameters["per"].Value = row["per"];
                                    cm.Parameters["posted"].Value = row["posted"];
                                    cm.Parameters["entryno"].Value = entryNo;
                                    #endregion

                                    // rows is added to here, unlike in the item and party loops.
                                    rows += cm.ExecuteNonQuery();

                                }
                            }

                            if (rows > 0)
                            {
                                // The log row's remarks and data columns are fixed literals, and
                                // entry holds the invoice number.
                                using (this.cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(@entry,@type,@edate,@s_user,@l_user,'New Entry','',@users_id)", con, transaction))
                                {
                                    cm.Parameters.AddWithValue("entry", invoice_no);
                                    cm.Parameters.AddWithValue("type", Type);
                                    // The timestamp is the service machine's local clock,
                                    // formatted as text, not the request edate.
                                    cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                    cm.Parameters.AddWithValue("s_user", system);
                                    cm.Parameters.AddWithValue("l_user", user);
                                    cm.Parameters.AddWithValue("users_id", UserId);
                                    log_rows = cm.ExecuteNonQuery();
                                }
                                // The log insert is the last gate, and the commit happens only if
                                // it wrote a row.
                                if (log_rows > 0)
                                {
                                    transaction.Commit();
                                    // The invoice number becomes the success value only after the
                                    // commit.
                                    result = invoice_no;
                                }
                                else
                                {
                                    // Nothing is kept, so the next call recomputes the same
                                    // invoice number, key and entry number.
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
                #endregion

            }
            catch (SqlException ex)
            {
                // The message is handed to excp. result stays 0, so the caller receives "0".
                excp(ex.Message);
                exc = ex.Message;
                // After Commit or Rollback the transaction's Connection is null, and transaction
                // is still null if the error came before BeginTransaction, so this check skips a
                // rollback that cannot apply.
                if (transaction != null && transaction.Connection != null)
                {
                    transaction.Rollback();
                }
            }
            finally
            {
                // By this point the using block has disposed con, so it is normally already closed
                // here.
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            // Either the committed invoice number or "0".
            return result.ToString();
        }

    }
}
