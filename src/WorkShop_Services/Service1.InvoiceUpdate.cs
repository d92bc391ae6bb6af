/*
 * Replaces a saved invoice from a JSON request inside one SQL transaction. It first checks the
 * token and, for type SI, the debit account's limit. It then updates the master row, deletes and
 * reinserts the invoice's detail, stock and ledger rows, and writes a Log row holding a JSON
 * snapshot of the stored master and detail rows. Each step runs only when the step before it
 * affected rows, and the transaction commits only after the log insert succeeds. The method
 * assigns the class-level con, cm, adp and cmd members instead of locals, so it shares them with
 * the rest of Service1.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net.Mail;
using System.ServiceModel.Activation;
using System.Web;
using System.Web.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace WorkShop_Services
{
    public partial class Service1 : IService1

    {
        /// <summary>
        /// Returns the key as text on success, "0" when any step affects no rows or a SqlException
        /// occurs, "402" when the credit check fails and "In-Valid" for a wrong token; a missing
        /// required field throws while reading the request, before any database work starts.
        /// </summary>
        public string Invoice_Update(string json)
        {

            JObject obj = JObject.Parse(json);
            string token = obj["token"].ToString();

            // An exact string comparison against app_key; on a mismatch nothing else in the
            // request is parsed and the database is not touched.
            if (token != app_key)
            {

                json = "In-Valid";
                return json;
            }


            // Each Child row becomes one detail row plus one stock row, and each Ledger row
            // becomes one ledger posting; the column names read later in the loops must exist in
            // these tables or the conversions throw.
            DataTable Dt = (DataTable)JsonConvert.DeserializeObject(obj["Child"].ToString(), typeof(DataTable));

            DataTable LedgDt = (DataTable)JsonConvert.DeserializeObject(obj["Ledger"].ToString(), (typeof(DataTable)));

            string user = obj["User"].ToString();
            string org = obj["System"].ToString();
            string userId = obj["UserId"].ToString();
            // key is matched against key_pk of the master row and written as key_fk in the detail
            // table and as pidno in stock and Ledger.
            int key = Convert.ToInt32(obj["key"].ToString());
            string type = obj["Type"].ToString();

            string edate = obj["edate"].ToString();
            string warehouse = obj["warehouse"].ToString();
            // Every character that is not a word character or a dot is removed, so "dbo.Inv-M x"
            // becomes "dbo.InvMx"; these two values are then concatenated into the SQL text as
            // table names.
            obj["Master"] = Regex.Replace(Convert.ToString(obj["Master"]), @"[^\w.]", "");
            obj["Detail"] = Regex.Replace(Convert.ToString(obj["Detail"]), @"[^\w.]", "");

            int result = 0, affected = 0, entryNo = 0, logged = 0;
            // inv is stored as refno in stock, as ref in Ledger and as Entry in Log, and it scopes
            // the deletes below.
            int inv = Convert.ToInt32(obj["inv"].ToString());
            string errMsg = "";
            DataSet ds = new DataSet();
            SqlTransaction tran = null;

            string insertDetail = " insert into " + obj["Detail"] + "(key_fk,citmno,acitno,prtno,bn,invdesc,subdesc,qty,rate,amt,dscrate," +
                                                      "dscr_p,disc,ntamt) values  (@key,@sno,@item,@partno,@brand,@desc,@sub,@qty,@rate,@amt,@disc_rate,@disc_p,@disc,@amount)";

            // SCOPE_IDENTITY() returns the identity value created by the detail insert that runs
            // just before this statement in the same batch, so cidno links each stock row to its
            // detail row, provided the detail table has an identity column.
            string insertStock = "insert into stock(pidno,cidno,edate,refno,estatus,product,description,subdesc,rec,loose_rec,iss,loose_iss,rate,gross_amount," +
                          "disc_rate,disc_p,disc,net_amount,acode,inv_disc)   values " +
                          "(@key,(select SCOPE_IDENTITY()),@edate,@refno,@type,@item,@desc,@sub,@rec,@loose_rec,@iss,@loose_iss,@rate,@amt,@disc_rate,@disc_p,@disc,@amount,@acode,@inv_disc)";

            // The WHERE clause on key_pk means an unknown key updates zero rows, which sends
            // control to the rollback branch further down.
            string updateMaster = "  Update " + obj["Master"] + " set invtype=@invtype,clkdate=@edate,date=@edate,mrdminv_no=@vno,acode=@debit,c_code=@credit,duedate=@duedate,days=@days,"
                        + "prtclar=@remarks,  amtgrs=@gross,disc=@disc,dscr_p=@dscr_p,expmnininv=@expense,courier=@courier,amtnet=@net,gstp=@gstp,gsta=@gsta,amtnetwgst=@gst_amt,"
                        + "  itp=@itp,ita=@itpa,na_w_itax=@itp_amt,ttlamtnet=@total,closed=@closed,collection=@collection,balance=@balance where key_pk=@key_pk";

            string insertLedger = " insert into ledger(edate,description,details,type,ref,mrd,d_acode,d_amt,c_acode,c_amt,pidno,per,posted,entryno)" +
                          "  values(@edate,@desc,@det,@type,@ref,@mrd,@d_acode,@d_amt,@c_acode,@c_amt,@pidno,@per,@posted,@entryno);";


            // Because the two inserts are joined into one batch, a single ExecuteNonQuery per
            // Child row inserts both rows, and the count it returns covers both inserts.
            insertDetail = insertDetail + ";" + insertStock;

            // The two selects share the same join; the first returns the master columns and the
            // second returns the detail columns, with distinct collapsing the master row that
            // repeats once per detail line.
            string fillStr = "select distinct  sm.*  from " + obj["Master"] + " sm " +
                             "inner join " + obj["Detail"] + " sd on sm.key_pk=sd.key_fk" +
                             " where sd.key_fk=" + key +"";

            string fillStrcln = "select distinct  sd.*  from " + obj["Master"] + " sm " +
                                "inner join " + obj["Detail"] + " sd on sm.key_pk=sd.key_fk" +
                                " where sd.key_fk=" + key +"";

            string delDet = "Delete from " + obj["Detail"] + " where key_fk=" + key + ";";

            // Only postings with this type, invoice number and key are removed, so other documents
            // stored under the same key are left alone.
            string dell = "Delete from Ledger where type=@type and ref=" + inv +" and pidno=" + key + ";";

            string dels = "Delete from stock where estatus=@type and pidno=" + key + " and refno=" + inv + ";";

            // A single batch removes the old detail, stock and ledger rows of this invoice so that
            // the inserts below replace them instead of adding to them.
            string delString = delDet + dels + dell;


            DataTable dtrv = new DataTable();
            string remarks = obj["remarks"].ToString().Trim();

            // The credit check runs only for SI and before the transaction opens, so a rejected
            // request changes nothing.
            if (type == "SI")
            {
                DataTable dcl = getBalance(obj["debit"].ToString());

                if (dcl.Rows.Count > 0)
                {
                    decimal dbl = Convert.ToDecimal(dcl.Rows[0]["d_limit"]);
                    string debit = SqlText(obj["debit"].ToString().Trim());
                    // The new balance is the current balance plus the new total, minus what this
                    // invoice already posted to the debit account. For example, a balance of 1000,
                    // a new total of 500 and an existing net posting of 300 give 1200, so the old
                    // version of the invoice is not counted twice.
                    decimal bal = Convert.ToDecimal(dcl.Rows[0]["balance"]) + Convert.ToDecimal(obj["total"].ToString()) - Convert.ToDecimal(IList_ExecuteScalerValue_String("select isnull(sum(case when rtrim(d_acode)='" + debit + "' then d_amt else 0 end)-sum(case when rtrim(c_acode)='" + debit + "' then c_amt else 0 end),0) from Ledger where type='" + type + "' and ref=" + inv + " and pidno=" + key));

                    // The comparison is strict, so a balance exactly equal to d_limit passes; when
                    // getBalance returns no rows, the check is skipped entirely.
                    if (bal > dbl)
                    {
                        return "402";
                    }
                }

            }



            try
            {
                using (con = new SqlConnection(cs))
                {



                    con.Open();
                    // Every later command is created with this transaction, and the adapter's
                    // select is given it explicitly, because SqlClient rejects commands without
                    // the pending transaction on this connection.
                    tran = con.BeginTransaction();


                    // The previous entry number is read before the ledger rows are deleted so the
                    // reinserted postings can keep it; when there is no row, ExecuteScalar returns
                    // null and Convert.ToInt32 turns it into 0.
                    using (cm = new SqlCommand("select top 1 isnull(entryno,0) from Ledger where type=@type and ref=@ref and pidno=@pidno order by entryno desc;", con, tran))
                    {
                        cm.Parameters.AddWithValue("type", type);
                        cm.Parameters.AddWithValue("ref", inv.ToString());
                        cm.Parameters.AddWithValue("pidno", key);
                        entryNo = Convert.ToInt32(cm.ExecuteScalar());
                    }


                    using (cm = new SqlCommand(updateMaster, con, tran))
                    {
                        cm.Parameters.AddWithValue("key_pk", key);
                        cm.Parameters.AddWithValue("invtype", obj["invtype"].ToString());
                        cm.Parameters.AddWithValue("edate", obj["edate"].ToString());
                        cm.Parameters.AddWithValue("invoice", inv);
                        cm.Parameters.AddWithValue("vno", obj["vno"].ToString());
                        cm.Parameters.AddWithValue("debit", obj["debit"].ToString());
                        cm.Parameters.AddWithValue("credit", obj["credit"].ToString());
                        // duedate is bound only when days is non-empty; an empty days value stores
                        // NULL in both columns, even if a duedate was supplied.
                        cm.Parameters.AddWithValue("duedate", obj["days"].ToString() == string.Empty ? System.DBNull.Value : (object)obj["duedate"].ToString());
                        cm.Parameters.AddWithValue("days", obj["days"].ToString() == string.Empty ? System.DBNull.Value : (object)Convert.ToInt32(obj["days"].ToString()));
                        cm.Parameters.AddWithValue("remarks", obj["remarks"].ToString());
                        cm.Parameters.AddWithValue("gross", obj["gross"].ToString());
                        // Only the discount percentage is converted here; the other amounts are
                        // passed as strings and converted by SQL Server against the column types.
                        cm.Parameters.AddWithValue("dscr_p", Convert.ToDecimal(obj["disc_per"].ToString()));
                        cm.Parameters.AddWithValue("disc", obj["disc_amt"].ToString());
                        cm.Parameters.AddWithValue("expense", obj["freight"].ToString());
                        cm.Parameters.AddWithValue("courier", obj["courier"].ToString());
                        cm.Parameters.AddWithValue("net", obj["net_amt"].ToString());
                        cm.Parameters.AddWithValue("gstp", obj["gst_per"].ToString());
                        cm.Parameters.AddWithValue("gsta", obj["gst_val"].ToString());
                        cm.Parameters.AddWithValue("gst_amt", obj["gstnet"].ToString());
                        cm.Parameters.AddWithValue("itp", obj["it_per"].ToString());
                        cm.Parameters.AddWithValue("itpa", obj["it_val"].ToString());
                        cm.Parameters.AddWithValue("itp_amt", obj["itnet"].ToString());
                        cm.Parameters.AddWithValue("total", obj["total"].ToString());
                        // The JObject indexer returns null for an absent key, so a request without
                        // closed, collection or balance stores NULL; a key that is present must
                        // hold a number.
                        cm.Parameters.AddWithValue("closed", obj["closed"] == null ? System.DBNull.Value : (object)Convert.ToInt32(obj["closed"].ToString()));
                        cm.Parameters.AddWithValue("collection", obj["collection"] == null ? System.DBNull.Value : (object)Convert.ToDecimal(obj["collection"].ToString()));
                        cm.Parameters.AddWithValue("balance", obj["balance"] == null ? System.DBNull.Value : (object)Convert.ToDecimal(obj["balance"].ToString()));

                        affected = cm.ExecuteNonQuery();
                    }


                    // A count of zero means no master row has this key_pk, so nothing is deleted
                    // or inserted.
                    if (affected > 0)
                    {

                        using (cm = new SqlCommand(delString, con, tran))
                        {
                            cm.Parameters.AddWithValue("type", type);
                            cm.ExecuteNonQuery();
                        }


                        using (cm = new SqlCommand(insertDetail, con, tran))
                        {

                            // The parameters are declared once with their types, and each loop
                            // pass only overwrites their values before executing the same batch
                            // again.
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
                            cm.Parameters.Add("edate", SqlDbType.DateTime);
                            cm.Parameters.Add("refno", SqlDbType.Int);
                            cm.Parameters.Add("type", SqlDbType.VarChar);
                            cm.Parameters.Add("rec", SqlDbType.Decimal);
                            cm.Parameters.Add("loose_rec", SqlDbType.Decimal);
                            cm.Parameters.Add("iss", SqlDbType.Decimal);
                            cm.Parameters.Add("loose_iss", SqlDbType.Decimal);
                            cm.Parameters.Add("acode", SqlDbType.VarChar);
                            cm.Parameters.Add("inv_disc", SqlDbType.Decimal);

                            foreach (DataRow dr in Dt.Rows)
                            {
                                cm.Parameters["key"].Value = key;
                                cm.Parameters["sno"].Value = Convert.ToInt32(dr["sno"]);
                                cm.Parameters["item"].Value = Convert.ToInt32(dr["item"]);
                                cm.Parameters["partno"].Value = Convert.ToString(dr["partno"]);
                                cm.Parameters["brand"].Value = Convert.ToString(dr["brand"]);
                                cm.Parameters["desc"].Value = Convert.ToString(dr["desc"]);
                                cm.Parameters["sub"].Value = Convert.ToString(dr["sub"]);
                                cm.Parameters["qty"].Value = Convert.ToDecimal(dr["qty"]);
                                cm.Parameters["rate"].Value = Convert.ToDecimal(dr["rate"]);
                                // The Child column amount goes to @amt and net_amt goes to
                                // @amount, so the detail columns amt/ntamt and the stock columns
                                // gross_amount/net_amount receive the gross and net line values
                                // respectively.
                                cm.Parameters["amt"].Value = Convert.ToDecimal(dr["amount"]);
                                cm.Parameters["disc_rate"].Value = Convert.ToDecimal(dr["disc_rate"]);
                                cm.Parameters["disc_p"].Value = Convert.ToDecimal(dr["disc_per"]);
                                cm.Parameters["disc"].Value = Convert.ToDecimal(dr["disc_amt"]);
                                cm.Parameters["amount"].Value = Convert.ToDecimal(dr["net_amt"]);
                                // edate, refno and type come from the request and are the same for
                                // every line, so all stock rows carry the invoice's date, number
                                // and type.
                                cm.Parameters["edate"].Value = edate;
                                cm.Parameters["refno"].Value = inv;
                                cm.Parameters["type"].Value = type;
                                cm.Parameters["rec"].Value = Convert.ToDecimal(dr["rec"]);
                                cm.Parameters["loose_rec"].Value = Convert.ToDecimal(dr["loose_rec"]);
                                cm.Parameters["iss"].Value = Convert.ToDecimal(dr["iss"]);
                                cm.Parameters["loose_iss"].Value = Convert.ToDecimal(dr["loose_iss"]);
                                cm.Parameters["acode"].Value = Convert.ToString(dr["acode"]);
                                // inv_disc holds the header discount percentage, repeated on every
                                // stock row.
                                cm.Parameters["inv_disc"].Value = Convert.ToDecimal(obj["disc_per"].ToString());

                                // affected keeps the master update count and adds two rows per
                                // line, so one master row and three lines give 7.
                                affected = affected + cm.ExecuteNonQuery();

                            }
                        }

                        // affected still includes the master update count, so this condition holds
                        // whenever control reaches it, even when Child has no rows.
                        if (affected > 0)
                        {

                            using (cm = new SqlCommand(insertLedger, con, tran))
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

                                foreach (DataRow dr in LedgDt.Rows)
                                {
                                    cm.Parameters["edate"].Value = dr["edate"];
                                    // A non-empty remarks value is appended in parentheses, so a
                                    // description "Sale" with remarks "cash" is stored as
                                    // "Sale(cash)".
                                    cm.Parameters["desc"].Value = dr["description"] + (remarks == "" ? "" : "(" + remarks + ")");
                                    cm.Parameters["det"].Value = dr["details"] + (remarks == "" ? "" : "(" + remarks + ")");
                                    // type is taken from each Ledger row, whereas the delete and
                                    // the entry number lookup match on the request Type.
                                    cm.Parameters["type"].Value = dr["type"];
                                    // ref and pidno are forced to the request's inv and key, so
                                    // these postings match the delete scope used on the next
                                    // update.
                                    cm.Parameters["ref"].Value = inv;
                                    cm.Parameters["mrd"].Value = dr["mrd"];
                                    cm.Parameters["d_acode"].Value = dr["d_acode"].ToString().Trim();
                                    cm.Parameters["d_amt"].Value = Convert.ToDecimal(dr["d_amt"]);
                                    cm.Parameters["c_acode"].Value = dr["c_acode"].ToString().Trim();
                                    cm.Parameters["c_amt"].Value = Convert.ToDecimal(dr["c_amt"]);
                                    cm.Parameters["pidno"].Value = key;
                                    cm.Parameters["per"].Value = dr["per"];
                                    cm.Parameters["posted"].Value = dr["posted"];
                                    // An entry number of 0, which also covers the case where no
                                    // earlier posting existed, is stored as NULL.
                                    cm.Parameters["entryno"].Value = entryNo == 0 ? System.DBNull.Value : (object)entryNo;


                                    affected = affected + cm.ExecuteNonQuery();
                                }
                            }


                            if (affected > 0)
                            {

                                // Running both selects in one command fills two tables, in
                                // statement order, which are then named Master and Child; because
                                // it reads inside the transaction, it sees the rows written above
                                // before they are committed.
                                using (adp = new SqlDataAdapter(fillStr + ";" + fillStrcln, con))
                                {

                                    adp.SelectCommand.Transaction = tran;
                                    cmd = new SqlCommandBuilder(adp);
                                    adp.Fill(ds);
                                    ds.Tables[0].TableName = "Master";
                                    ds.Tables[1].TableName = "Child";
                                }

                                // The snapshot is serialized as indented JSON with Master and
                                // Child arrays named after the tables, and this text is what the
                                // log row stores.
                                string xml = JsonConvert.SerializeObject(ds, Formatting.Indented);


                                // The log row records the fixed remark 'Modified Entry', the
                                // invoice number, the caller's System, User and UserId values, and
                                // the server's local time formatted as text.
                                using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(@entry,@type,@edate,@s_user,@l_user,'Modified Entry',@data,@users_id)", con, tran))
                                {
                                    cm.Parameters.AddWithValue("entry", inv);
                                    cm.Parameters.AddWithValue("type", type);
                                    cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                    cm.Parameters.AddWithValue("s_user", org);
                                    cm.Parameters.AddWithValue("l_user", user);
                                    cm.Parameters.AddWithValue("data", xml);
                                    cm.Parameters.AddWithValue("users_id", userId);
                                    logged = cm.ExecuteNonQuery();
                                }


                                // The commit happens only after the log row is written, so an
                                // update is never kept without its log entry; result then becomes
                                // the key.
                                if (logged > 0)
                                {


                                    tran.Commit();
                                    result = key;



                                }
                                else
                                {

                                    // Every rollback branch leaves result at 0, so the caller gets
                                    // "0" without being told which step affected no rows.
                                    tran.Rollback();
                                    result = 0;//fail

                                }


                            }
                            else
                            {
                                tran.Rollback();
                                result = 0;//fail


                            }


                        }
                        else
                        {

                            tran.Rollback();
                            result = 0;//fail


                        }

                    }
                    else
                    {
                        tran.Rollback();
                        result = 0;//fail

                    }

                }
            }
            catch (SqlException sql)
            {
                // Only SqlException is handled here. The message goes to excp and errMsg, the
                // transaction is rolled back and result stays 0; other exceptions propagate after
                // the finally block runs.
                excp(sql.Message);
                errMsg = sql.Message;

                tran.Rollback();

            }
            finally
            {

                // The connection is closed here if it is still open, whether the method succeeds,
                // fails or throws.
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            // A successful update returns the key as text, and every failure path returns "0".
            return result.ToString();
        }

    }
}
