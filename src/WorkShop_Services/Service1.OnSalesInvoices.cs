/*
 * Records cash vouchers against sales invoices, together with their ledger postings and audit log
 * rows, and serves the related reports. Insert, update and delete each run a single SqlTransaction
 * on one connection: the voucher_cash row is written first, then the Ledger rows from the "Ledger"
 * JSON array, then a Log row holding a JSON snapshot of the voucher. The transaction commits only
 * if each step reports affected rows. Insert links its ledger rows to the voucher through ref (the
 * voucher number) and pidno (the voucher key), and update and delete look rows up by those same
 * links. The report methods build SQL text, doubling any single quotes with SqlText, and return it
 * through IList_GetTable or IList_GetDataSet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        /// <summary>
        /// Marks several quotation rows at once, either closed or authorised by a user, and returns
        /// 404 when the token fails Authorization; otherwise it returns whatever IList_execute
        /// returns for the built UPDATE.
        /// </summary>
        public int AuthorizedQuotation(string json)
        {
            string condition = "";
            JObject jo = JObject.Parse(json);
            // A missing "token" key becomes an empty string, so Authorization decides the result
            // instead of a null reference being thrown.
            string tkn = jo["token"] == null ? "" : jo["token"].ToString();
            if (Authorization(tkn) <= 0)
            {
                return 404;
            }
            string Status = jo["type"].ToString();
            string User = jo["users"].ToString();
            string ids = jo["Child"].ToString();
            // Every character that is not a letter, digit, underscore or dot is removed from the
            // table name before it is concatenated. For example, "dbo.Quotation_Master;--" becomes
            // "dbo.Quotation_Master".
            string master = Regex.Replace(jo["Table_Master"].ToString(), @"[^\w.]", "");
            string chi = jo["Table_Child"].ToString();

            // "Child" is a JSON array of row objects; only the first column of each row is used,
            // as a key_pk value.
            DataTable dt = (DataTable)JsonConvert.DeserializeObject(ids, typeof(DataTable));
            int ss = 0;
            string sql = "";
            List<SqlParameter> prm = new List<SqlParameter> { new SqlParameter("@user", User) };
            // Each key gets its own parameter named from the current list size, so names stay
            // unique because @user is already at index 0. For keys 5 and 7 this gives @k1=5 and
            // @k2=7, and the condition " key_pk=@k1 or key_pk=@k1 or key_pk=@k2", because the
            // first row is added both before and after the flag is set.
            foreach (DataRow drr in dt.Rows)
            {
                string k = "@k" + prm.Count;
                prm.Add(new SqlParameter(k, drr[0].ToString()));
                if (ss == 0)
                {
                    condition = condition + "  key_pk=" + k;
                    ss = 1;
                }
                condition = condition + " or key_pk=" + k;
            }
            // Only the exact value "closed" sets the closed flag. Any other type stamps auth_by
            // with the user.
            if (Status == "closed")
            {
                sql = "Update " + master + " set closed=1 where " + condition;
            }
            else
            {
                sql = "Update " + master + " set auth_by=@user where " + condition;
            }
            return IList_execute(sql, prm.ToArray());
        }
        /// <summary>
        /// Creates a cash voucher and its ledger postings, then logs them. It returns the new
        /// voucher number as a string, or "0" when any step affects no rows or a SqlException
        /// occurs.
        /// </summary>
        public string Invoice_OnSales_Insert(string json)
        {
            JObject jo = JObject.Parse(json);
            // Each row in this table becomes one Ledger insert, and all of them share the same
            // entry number, ref and pidno.
            DataTable dt = (DataTable)JsonConvert.DeserializeObject(jo["Ledger"].ToString(), typeof(DataTable));
            string User = jo["User"].ToString();
            string Systemo = jo["System"].ToString();
            int affected = 0;
            int key_pk = 0;
            int voucher_no = 0;
            int result = 0;
            int entryno = 0;
            string error = "";
            DataSet ds = new DataSet();
            SqlTransaction tran = null;
            // key_pk is supplied explicitly here; its value is computed from the current maximum
            // rather than taken from an identity column.
            string insert_voucher = " insert into voucher_cash(key_pk,userno,userno_edit,clkdate,date,voucher_no,invoice_pk_key,d_code,c_code,description,amount) ";
            string voucher_values = " values (@key_pk,@userno,@userno_edit,@clkdate,@date,@voucher_no,@invoice_pk_key,@d_code,@c_code,@description,@amount);select SCOPE_IDENTITY() as code; ";
            string insert_ledger = " insert into ledger(edate,description,details,type,ref,mrd,d_acode,d_amt,c_acode,c_amt,pidno,per,posted,entryno)  "
                 + "values(@edate,@desc,@det,@type,@ref,@mrd,@d_acode,@d_amt,@c_acode,@c_amt,@pidno,@per,@posted,@entryno);";
            string select_voucher = "select distinct *  from voucher_cash where key_pk=";
            try
            {
                // con, cm and adp are not locals. Each method here reassigns them, so the finally
                // block checks whichever connection was assigned last.
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    // The three "next number" reads run inside the transaction, so they see this
                    // transaction's own view of the tables before the inserts that use the
                    // numbers.
                    tran = con.BeginTransaction();
                    // The highest entryno plus one. On an empty Ledger, ExecuteScalar returns null
                    // and Convert.ToInt32(null) gives 0, so the first entry number is 0.
                    using (cm = new SqlCommand("select top 1 isnull(entryno,0)+1 from Ledger order by entryno desc;", con, tran))
                    {
                        entryno = System.Convert.ToInt32(cm.ExecuteScalar());
                    }

                    // Next voucher number as max + 1. For example, a highest voucher_no of 41
                    // gives 42, and an empty table gives null → 0 → 1.
                    using (cm = new SqlCommand(" select top 1 voucher_no from voucher_cash order by voucher_no desc;", con, tran))
                    {
                        voucher_no = System.Convert.ToInt32(cm.ExecuteScalar()) + 1;
                    }
                    // The key is derived the same way as the voucher number, so a voucher's key
                    // and its number are counted separately.
                    using (cm = new SqlCommand(" select top 1 key_pk from voucher_cash  order by key_pk desc;", con, tran))
                    {
                        key_pk = System.Convert.ToInt32(cm.ExecuteScalar()) + 1;
                    }
                    using (cm = new SqlCommand(insert_voucher + voucher_values, con, tran))
                    {
                        cm.Parameters.AddWithValue("key_pk", key_pk);
                        cm.Parameters.AddWithValue("userno", jo["UserId"].ToString());
                        cm.Parameters.AddWithValue("userno_edit", jo["UserId"].ToString());
                        cm.Parameters.AddWithValue("voucher_no", voucher_no);
                        cm.Parameters.AddWithValue("clkdate", jo["edate"].ToString());
                        cm.Parameters.AddWithValue("date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cm.Parameters.AddWithValue("invoice_pk_key", jo["inv_no"].ToString());
                        cm.Parameters.AddWithValue("d_code", jo["debit"].ToString());
                        cm.Parameters.AddWithValue("c_code", jo["credit"].ToString());
                        cm.Parameters.AddWithValue("description", jo["description"].ToString());
                        cm.Parameters.AddWithValue("amount", Convert.ToDecimal(jo["amount"]));
                        cm.Parameters.AddWithValue("type", jo["inv_type"].ToString());

                        // The count comes from the INSERT, which is 1 when the row was written.
                        affected = cm.ExecuteNonQuery();
                    }
                    if (affected > 0)
                    {
                        // The parameters are declared once with fixed SQL types and only their
                        // values change per row, so one command is reused for every ledger line.
                        using (cm = new SqlCommand(insert_ledger, con, tran))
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

                            // For each incoming row, the account codes are trimmed and the amounts
                            // go through Convert.ToDecimal, which requires numeric or
                            // numeric-string values.
                            foreach (DataRow dr in dt.Rows)
                            {
                                cm.Parameters["edate"].Value = dr["edate"];
                                cm.Parameters["desc"].Value = dr["description"];
                                cm.Parameters["det"].Value = dr["details"];
                                cm.Parameters["type"].Value = dr["type"];
                                // ref carries the voucher number and pidno carries the voucher
                                // key. Invoice_OnSales_Delete relies on both, and
                                // Invoice_OnSales_Update relies on pidno, to find these rows
                                // again.
                                cm.Parameters["ref"].Value = voucher_no;
                                cm.Parameters["mrd"].Value = dr["mrd"];
                                cm.Parameters["d_acode"].Value = dr["d_acode"].ToString().Trim();
                                cm.Parameters["d_amt"].Value = Convert.ToDecimal(dr["d_amt"]);
                                cm.Parameters["c_acode"].Value = dr["c_acode"].ToString().Trim();
                                cm.Parameters["c_amt"].Value = Convert.ToDecimal(dr["c_amt"]);
                                cm.Parameters["pidno"].Value = key_pk;
                                cm.Parameters["per"].Value = dr["per"];
                                cm.Parameters["posted"].Value = dr["posted"];
                                cm.Parameters["entryno"].Value = entryno;

                                affected += cm.ExecuteNonQuery();
                            }
                        }
                        // affected still includes the voucher insert count, so this check also
                        // passes when the Ledger array is empty.
                        if (affected > 0)
                        {
                            select_voucher = select_voucher + key_pk;
                            // Re-reads the just-inserted voucher inside the transaction, because
                            // the row is not yet visible to other connections; without the
                            // Transaction assignment the adapter's command could not run on this
                            // connection.
                            using (adp = new SqlDataAdapter(select_voucher, con))
                            {
                                adp.SelectCommand.Transaction = tran;
                                cmd = new SqlCommandBuilder(adp);
                                adp.Fill(ds);
                                ds.Tables[0].TableName = "Master";
                            }
                            // The Log row stores the snapshot as indented JSON with the table
                            // named "Master", type 'IOS' and remark 'New Entry', keyed by voucher
                            // number.
                            var log_data = JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
                            using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@Entry,'IOS',@edate,@s_user,@l_user,'New Entry',@data)", con, tran))
                            {
                                cm.Parameters.AddWithValue("Entry", voucher_no);
                                cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                cm.Parameters.AddWithValue("s_user", Systemo);
                                cm.Parameters.AddWithValue("l_user", User);
                                cm.Parameters.AddWithValue("data", log_data);
                                affected = cm.ExecuteNonQuery();
                            }
                            if (affected > 0)
                            {
                                // Commit is the last step, so a failed log insert rolls back the
                                // voucher and ledger rows as well.
                                tran.Commit();
                                result = voucher_no;//Return Voucher No
                            }
                            else
                            {
                                tran.Rollback();
                                result = 0;
                            }
                        }
                        else
                        {
                            tran.Rollback();
                            result = 0;
                        }
                    }
                    else
                    {
                        tran.Rollback();
                        result = 0;
                    }
                }
            }
            catch (SqlException ex)
            {
                // The error is passed to excp and the method still returns "0", because result is
                // set only on the success path.
                excp(ex.Message);
                error = ex.Message;
                // After Commit or Rollback a SqlTransaction's Connection is null, so this avoids a
                // second rollback on a transaction that has already ended.
                if (tran != null && tran.Connection != null)
                {
                    tran.Rollback();
                }
            }
            finally
            {
                // Closing here covers the exception path; on the normal path the using block has
                // already disposed the connection.
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Edits an existing voucher and its ledger rows in one transaction and logs the result. It
        /// returns "1" on success and "0" otherwise.
        /// </summary>
        public string Invoice_OnSales_Update(string json)
        {
            JObject jo = JObject.Parse(json);
            string User = jo["User"].ToString();
            string Systemo = jo["System"].ToString();
            DataTable dt = (DataTable)JsonConvert.DeserializeObject(jo["Ledger"].ToString(), typeof(DataTable));
            int ledger_rows = 0;
            int result = 0;
            int logged = 0;
            int voucher_rows = 0;
            string error = "";
            DataSet ds = new DataSet();
            SqlTransaction tran = null;
            string update_voucher = " update voucher_cash set userno_edit=@userno_edit,clkdate=@clkdate,d_code=@d_code,description=@description,amount=@amount where key_pk=@key_pk and voucher_no=@voucher_no ";
            string update_ledger = "  Update  Ledger set edate=@edate,per=@per,description=@desc,details=@det,mrd=@mrd,d_acode=@d_acode,d_amt=@d_amt,c_acode=@c_acode,c_amt=@c_amt   where type=@type and pidno=@pidno";
            string select_voucher = "select distinct *  from voucher_cash where key_pk=@key_pk";
            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    tran = con.BeginTransaction();
                    using (cm = new SqlCommand(update_voucher, con, tran))
                    {
                        // The request's "entryno" is matched against the voucher's key_pk, which
                        // is the same value Insert wrote into ledger pidno. The voucher number
                        // must match as well, or no row is updated.
                        cm.Parameters.AddWithValue("key_pk", jo["entryno"].ToString());
                        cm.Parameters.AddWithValue("userno_edit", jo["UserId"].ToString());
                        cm.Parameters.AddWithValue("voucher_no", jo["voucherno"].ToString());
                        cm.Parameters.AddWithValue("clkdate", jo["edate"].ToString());
                        cm.Parameters.AddWithValue("d_code", jo["debit"].ToString());
                        cm.Parameters.AddWithValue("description", jo["description"].ToString());
                        cm.Parameters.AddWithValue("amount", Convert.ToDecimal(jo["amount"]));
                        voucher_rows = cm.ExecuteNonQuery();
                    }

                    // Nothing else is touched unless the voucher row was found and updated.
                    if (voucher_rows > 0)
                    {
                        // The credit code is not changed on the voucher itself; the credit side is
                        // updated only through the ledger rows.
                        using (cm = new SqlCommand(update_ledger, con, tran))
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

                            // Each row updates every Ledger row whose type and pidno match, so two
                            // incoming rows with the same type overwrite the same ledger lines,
                            // and the later row wins.
                            foreach (DataRow dr in dt.Rows)
                            {
                                cm.Parameters["edate"].Value = dr["edate"];
                                cm.Parameters["desc"].Value = dr["description"];
                                cm.Parameters["det"].Value = dr["details"];
                                cm.Parameters["type"].Value = dr["type"];
                                cm.Parameters["ref"].Value = jo["voucherno"].ToString();
                                cm.Parameters["mrd"].Value = dr["mrd"];
                                cm.Parameters["d_acode"].Value = dr["d_acode"].ToString().Trim();
                                cm.Parameters["d_amt"].Value = Convert.ToDecimal(dr["d_amt"]);
                                cm.Parameters["c_acode"].Value = dr["c_acode"].ToString().Trim();
                                cm.Parameters["c_amt"].Value = Convert.ToDecimal(dr["c_amt"]);
                                cm.Parameters["pidno"].Value = jo["entryno"].ToString();
                                cm.Parameters["per"].Value = dr["per"];
                                ledger_rows += cm.ExecuteNonQuery();
                            }
                        }
                        // The rows updated in all iterations are added together, so one matching
                        // ledger row is enough to continue.
                        if (ledger_rows > 0)
                        {
                            using (adp = new SqlDataAdapter(select_voucher, con))
                            {
                                adp.SelectCommand.Transaction = tran;
                                // This snapshot uses a parameter for the key, unlike Insert,
                                // because the key comes from request text rather than from an int.
                                adp.SelectCommand.Parameters.AddWithValue("key_pk", jo["entryno"].ToString());
                                cmd = new SqlCommandBuilder(adp);
                                adp.Fill(ds);
                                ds.Tables[0].TableName = "Master";
                            }
                            var log_data = JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
                            using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@Entry,'IOS',@edate,@s_user,@l_user,'Modified Entry',@data)", con, tran))
                            {
                                cm.Parameters.AddWithValue("Entry", jo["entryno"].ToString());
                                cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                cm.Parameters.AddWithValue("s_user", Systemo);
                                cm.Parameters.AddWithValue("l_user", User);
                                cm.Parameters.AddWithValue("data", log_data);
                                logged = cm.ExecuteNonQuery();
                            }
                            // Success is reported as 1, not as a voucher number.
                            if (logged > 0)
                            {
                                tran.Commit();
                                result = 1;
                            }
                            else
                            {
                                tran.Rollback();
                                result = 0;
                            }
                        }
                        else
                        {
                            tran.Rollback();
                            result = 0;
                        }
                    }
                    else
                    {
                        tran.Rollback();
                        result = 0;
                    }
                }
            }
            catch (SqlException ex)
            {
                excp(ex.Message);
                error = ex.Message;
                if (tran != null && tran.Connection != null)
                {
                    tran.Rollback();
                }
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            return result.ToString();
        }
        /// <summary>
        /// Deletes a voucher and its ledger rows after logging a snapshot of the voucher. It
        /// returns the deleted key, or 0 if nothing was deleted or a SqlException occurred.
        /// </summary>
        public int Invoice_OnSales_Delete(string jsondata)
        {
            int result = 0;
            JObject jo = JObject.Parse(jsondata);
            string User = jo["User"].ToString();
            string Systemo = jo["System"].ToString();
            // Both values are parsed to int first, so only digits reach the concatenated SQL; text
            // that is not numeric throws a FormatException here.
            int key_pk = Convert.ToInt32(jo["key_pk"].ToString());
            int voucher = Convert.ToInt32(jo["voucherno"].ToString());
            string Type = jo["Type"].ToString();
            DataTable dt = new DataTable();
            // The snapshot is read before the transaction starts, on the same open connection.
            string select = "select distinct  *  from voucher_cash where key_pk=" + key_pk;
            SqlTransaction tran = null;
            string log_data = "";
            string dele = "Delete from voucher_cash where key_pk=" + key_pk + ";";
            // Ledger rows are found by the same type, ref and pidno that Insert wrote, and the
            // type is passed as a parameter.
            string dele1 = "Delete from Ledger where type=@type and ref=" + voucher + " and pidno=" + key_pk + ";";
            string fin = dele + dele1;
            DataSet ds = new DataSet();
            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    using (adp = new SqlDataAdapter(select, con))
                    {
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(ds);
                        // Only the first table is serialised, and it is not indented, unlike the
                        // snapshots written by Insert and Update.
                        log_data = JsonConvert.SerializeObject(ds.Tables[0]);
                    }
                    // The log insert and the deletes share this transaction, so a rollback also
                    // removes the log row.
                    tran = con.BeginTransaction();
                    using (cm = new SqlCommand("Insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@Entry,@type,@edate,@s_user,@l_user,'Delete Entry',@data)", con, tran))
                    {
                        cm.Parameters.AddWithValue("Entry", key_pk);
                        cm.Parameters.AddWithValue("type", Type);
                        cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cm.Parameters.AddWithValue("s_user", Systemo);
                        cm.Parameters.AddWithValue("l_user", User);
                        cm.Parameters.AddWithValue("data", log_data);
                        cm.ExecuteNonQuery();
                    }
                    using (cm = new SqlCommand(fin, con, tran))
                    {
                        cm.Parameters.AddWithValue("type", Type);
                        // s is the total for both DELETE statements. For example, one voucher row
                        // and two ledger rows give 3, and any positive total commits.
                        int s = cm.ExecuteNonQuery();
                        if (s > 0)
                        {
                            tran.Commit();
                            // Update_Stock runs after the commit, so a failure there cannot undo
                            // the deletion, and result is left at 0 if it throws.
                            Update_Stock(dt);
                            result = key_pk;
                        }
                        else
                        {
                            tran.Rollback();
                            result = 0;
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                // The exception goes to excp, and result keeps whatever value it had.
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
        /// <summary>
        /// Lists overdue sales invoices that still have an outstanding balance, with their customer
        /// title and days overdue. It returns "In-Valid" for a rejected token.
        /// </summary>
        public string Report_Aging(string json)
        {
            JObject jo = JObject.Parse(json);
            string whr = "";
            string sql = "";
            string tkn = jo["token"] == null ? "" : jo["token"].ToString();
            if (Authorization(tkn) <= 0)
            {
                json = "In-Valid";
                return json;
            }
            // Empty strings skip a filter. Non-empty dates are inserted as quoted literals after
            // SqlText, and each filter is an upper bound on the date.
            if (jo["invoice_date"].ToString() != string.Empty)
            {
                whr = whr + " and cast(sm.clkdate as Date)<='" + SqlText(jo["invoice_date"].ToString().Trim()) + "'";
            }
            if (jo["due_date"].ToString() != string.Empty)
            {
                whr = whr + " and  cast(sm.duedate as Date)<='" + SqlText(jo["due_date"].ToString().Trim()) + "'";
            }
            // Received is the sum of voucher_cash amounts grouped by invoice_pk_key, which Insert
            // fills from "inv_no". Only invoices due today or earlier are kept, where balance
            // minus received is not zero. For example, balance 500 and received 200 is listed,
            // while 500 and 500 is not.
            sql = " select sm.key_pk,sm.invoice_no,ac.title,sm.clkdate,sm.duedate,DATEDIFF(day, sm.duedate,GETDATE()) as days, sm.balance,"
                  + "isnull(voucher.recieved,0) as Recieved from Sales_Master sm  left join(select invoice_pk_key, sum(ISNULL(amount,0)) as recieved"
                  + " from voucher_cash  group by invoice_pk_key)voucher on voucher.invoice_pk_key = sm.key_pk inner join ac on ac.code=sm.acode " +
  " where isnull(marked,0)=" + System.Convert.ToInt32(jo["marked"].ToString()) +
  " and sm.invtype = '" + SqlText(jo["type"].ToString()) + "' and DATEDIFF(day, sm.duedate,GETDATE())>=0 and (sm.balance-isnull(voucher.recieved,0))!=0 " + whr +
  " order by sm.clkdate  ";

            return IList_GetTable(sql);
        }
        /// <summary>
        /// Builds one of three item sales reports over a day window, with optional filters on item,
        /// origin, brand, model, maker and reference codes. It returns "In-Valid" for a rejected
        /// token.
        /// </summary>
        public string Report_HotSellingProducts(string json)
        {
            JObject jo = JObject.Parse(json);
            string whr = "";
            string sql = "";
            // "index" selects the report: 0 for items sold in the window, 1 for items in stock but
            // unsold, and any other value for both combined.
            int val = System.Convert.ToInt32(jo["index"].ToString());
            string tkn = jo["token"] == null ? "" : jo["token"].ToString();
            if (Authorization(tkn) <= 0)
            {
                json = "In-Valid";
                return json;
            }
            // Every non-empty filter adds an equality condition on a code; all of them are joined
            // with AND.
            if (jo["idno"].ToString() != string.Empty)
            {
                whr = whr + " and im.idno='" + SqlText(jo["idno"].ToString().Trim()) + "'";
            }
            if (jo["item"].ToString() != string.Empty)
            {
                whr = whr + " and item.code='" + SqlText(jo["item"].ToString().Trim()) + "'";
            }
            if (jo["origin"].ToString() != string.Empty)
            {
                whr = whr + " and origin.code='" + SqlText(jo["origin"].ToString().Trim()) + "'";
            }
            if (jo["brand"].ToString() != string.Empty)
            {
                whr = whr + " and brand.code='" + SqlText(jo["brand"].ToString().Trim()) + "'";
            }
            if (jo["model"].ToString() != string.Empty)
            {
                whr = whr + " and model.code='" + SqlText(jo["model"].ToString().Trim()) + "'";
            }
            if (jo["maker"].ToString() != string.Empty)
            {
                whr = whr + " and maker.code='" + SqlText(jo["maker"].ToString().Trim()) + "'";
            }
            if (jo["reference"].ToString() != string.Empty)
            {
                whr = whr + " and rf.code='" + SqlText(jo["reference"].ToString().Trim()) + "'";
            }
            // Sums quantities sold per item over sales whose date is at most "days" days before
            // today. The filters come before GROUP BY, so they restrict which sales lines are
            // counted.
            if (val == 0)//hot
            {
                sql = " select sd.acitno as Item_Id,im.partno as [PartNo],im.linkno,im.desc1 as [Desc],sum(sd.qty) as [Selling_Qty], "
                     +" im.inhnd as InHand,im.kept_place as[Kept Place],brand.name as brand,rtrim(maker.name) as Maker,rtrim(model.name) as Model,rtrim(origin.name) as [Origin],rtrim(rf.name) as [Reference] " 
                     +" from Sales_Master sm inner join Sales_Detail sd on sm.key_pk = sd.key_fk "
                     +" inner join ac on ac.code = sm.acode "
                     + " left  join itemlinked im on im.idno = sd.acitno "
                     + " left join origin on origin.code = im.origin "
                     + " left join brand on brand.code = im.brnad " 
                     + "  left join item on item.code = im.part "
                     + " left join model on model.id = im.model_maker "
                     + " left join maker on maker.code = model.maker "
                     + " left join reference rf on rf.code = item.reference "
                     +"where DATEDIFF(day, sm.clkdate, GETDATE()) <= " + System.Convert.ToInt32(jo["days"].ToString()) + whr +" "
                     +" group by sd.acitno,im.desc1,im.partno,im.linkno,im.inhnd,im.kept_place,model.name,origin.name,rf.name,maker.name,brand.name";
            }
            else if (val == 1)//Dead
            {
                // Lists items with stock on hand that have no sale fewer than "days" days ago.
                // With days=30, an item last sold exactly 30 days ago is not excluded here, and it
                // also counts in report 0, whose bound is <=.
                sql = " select im.idno as Item_Id,im.partno as [PartNo],im.linkno,im.desc1 as [Desc],im.Inhnd as [InHand_Qty], "
                     + " im.kept_place as[Kept Place],brand.name as brand,rtrim(maker.name) as Maker,rtrim(model.name) as Model,rtrim(origin.name) as [Origin],rtrim(rf.name) as [Reference] "
                     +" from itemlinked im "
                     + " left join origin on origin.code = im.origin "
                     + " left join brand on brand.code = im.brnad "
                     + "  left join item on item.code = im.part "
                     + " left join model on model.id = im.model_maker "
                     + " left join maker on maker.code = model.maker "
                     + " left join reference rf on rf.code = item.reference "
                     +" where im.Inhnd>0 and im.idno not in "
                     +" ( select sd.acitno as Item_Id from Sales_Master sm inner join Sales_Detail sd on sm.key_pk = sd.key_fk "
                     +" where DATEDIFF(day, sm.clkdate, GETDATE()) <" + System.Convert.ToInt32(jo["days"].ToString()) + " and acitno is not null group by sd.acitno) " + whr;

            }
            else
            {
                // UNION ALL takes its column names from the first SELECT, so the in-hand quantity
                // of the second branch ends up in the Dead_Stock column. Lookup joins and filters
                // are applied once, outside the union, to both branches.
                sql = @" select a.Item_Id,im.partno as [PartNo],im.linkno,im.desc1 as [Desc],a.[Hot_Stock],a.[Dead_Stock],brand.name as brand,rtrim(maker.name) as Maker,rtrim(model.name) as Model,rtrim(origin.name) as [Origin],rtrim(rf.name) as [Reference] from (
 select sd.acitno as Item_Id,im.partno as [PartNo],im.linkno,im.desc1 as [Desc],sum(sd.qty) as [Hot_Stock],null as [Dead_Stock]
  from Sales_Master sm inner join Sales_Detail sd on sm.key_pk = sd.key_fk 
   left  join itemlinked im on im.idno = sd.acitno 
  where sd.acitno>0 and
   DATEDIFF(day, sm.clkdate, GETDATE()) <=" + System.Convert.ToInt32(jo["days"].ToString()) + @" "+
                       @" group by sd.acitno,im.desc1,im.partno,im.linkno,im.kept_place

union all

 select im.idno as Item_Id,im.partno as [PartNo],im.linkno,im.desc1 as [Desc],null as [Hot_Stock],im.Inhnd as [InHand_Qty]
  from itemlinked im 
  where im.Inhnd>0 and im.idno not in 
 ( select sd.acitno as Item_Id from Sales_Master sm inner join Sales_Detail sd on sm.key_pk = sd.key_fk 
  where DATEDIFF(day, sm.clkdate, GETDATE()) <" + System.Convert.ToInt32(jo["days"].ToString()) + @" and acitno is not null group by sd.acitno) 
                   ) a
  left join itemlinked im on im.idno = a.Item_Id
  left join origin on origin.code = im.origin
  left join brand on brand.code = im.brnad 
    left join item on item.code = im.part
  left join model on model.id = im.model_maker 
  left join maker on maker.code = model.maker
   left join reference rf on rf.code = item.reference " +
        @" where a.Item_Id>0 " + whr + " ";
            }
            return IList_GetTable(sql);
        }

        /// <summary>
        /// Returns two result sets for one account: its ledger balance (debits minus credits), then
        /// its open quotations that still have quantity left to sell.
        /// </summary>
        public string PendingQuotation(string acode)
        {
            string code = SqlText(acode);
            // The quote-escaped code is used both in literals and in the declared @id variable
            // that the quotation queries compare against.
            string sqlq = " declare  @id varchar(250); set @id='" + code+"'; "
                  +" select isnull(isnull(a.debit,0)-ISNULL(b.credit,0),0) "
                  + " from ac  left join (select d_acode,sum(isnull(d_amt,0)) as debit from Ledger "
                  +" where rtrim(d_acode)='"+ code + "' group by d_acode)a on a.d_acode=ac.code "
                  + " left join (select c_acode,sum(isnull(c_amt,0)) as credit from Ledger "
                  + " where rtrim(c_acode)='"+code+"' group by c_acode)b"
                  +" on b.c_acode=ac.code left join city on city.code=ac.city_code "
                  + " left join market on market.code=ac.market "
                  + " where ac.type='Child' and rtrim(ac.code)='"+code+"' order by ac.title;"
                  + "select t1.key_pk,t1.invoice_no,ac.title,t1.vn_number,t1.reg_number,t1.date,sum(t1.Quotation_Qty) as Quotation_Qty, "
                  + "sum(ISNULL(t2.Sales_Qty,0)) as Sales_Qty,u.USERS_NAME,au.USERS_NAME as auth_by,t1.closed" +
                          "  from( " +
                          "  select qm.key_pk,qm.invoice_no,qm.date,qm.acode,qm.vn_number,qm.reg_number,qm.users,qm.auth_by,qm.closed,qd.acitno, sum(qd.qty) as Quotation_Qty " +
                          " from Quotation_Master qm inner  join Quotation_Detail qd on qm.key_pk = qd.key_fk where qm.acode = @id " +
                          "  group by qm.key_pk,qm.invoice_no,qm.vn_number,qm.reg_number,qm.date,qm.acode,qm.users,qm.closed,qm.auth_by, qd.acitno )t1" +
                          
                          " left JOIN( " +
                          " select qm.key_pk, qm.quotation_no, qd.acitno, sum(qd.qty) as Sales_Qty from Sales_Master qm " +
                          " inner join Sales_Detail qd on qm.key_pk = qd.key_fk " +
                          " where acode = @id " +
                          " and quotation_no is not null group by qm.quotation_no, qm.key_pk, qd.acitno " +
                          " )t2 on t1.key_pk = t2.quotation_no " +
                          " and t1.acitno=t2.acitno left join USERS u on u.USERS = t1.users " +
                          "  left join USERS au on au.USERS = t1.auth_by " +
                          "  inner join ac on ac.code = t1.acode where closed = 0 " +
                          "  group by t1.key_pk,t1.invoice_no,ac.title,t1.vn_number,t1.reg_number,t1.date,t1.auth_by,t1.closed,U.USERS_NAME,au.USERS_NAME" +
                          " " +
                          "  having " +
                          "  sum(t1.Quotation_Qty) - sum(ISNULL(t2.Sales_Qty, 0)) > 0 ";

            return IList_GetDataSet(sqlq);
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a SQL string literal, for example
        /// "it's" becomes "it''s". Null is returned unchanged.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }

}
