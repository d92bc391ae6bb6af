/*
 * Takes JSON requests and returns strings: one method rewrites a stored purchase invoice, and
 * three build batches of SELECT statements for printing invoices, quotations and groups of
 * invoices. The update verifies the token, updates the master row, deletes the old detail, stock
 * and ledger rows, inserts new ones, re-reads the invoice and writes it to Log. All of that runs
 * in one SQL transaction, and Update_Stock runs only after the commit. The print methods pass
 * their query and parameters to IList_GetDataSet. Master and detail table names come from the
 * request, cut down to word characters and dots before they are spliced into SQL.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Web.UI.WebControls;
using System.ServiceModel.Activation;
using System.Text.RegularExpressions;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        #region PurchaseOrder

        /// <summary>
        /// Returns the invoice key as a string on success. Returns "In-Valid" when the token check
        /// fails, and "0" when the master update, the row counts or the log insert fail, or when a
        /// SqlException is caught. Other exceptions, such as a missing JSON key, are not caught
        /// here.
        /// </summary>
        public string Purchase_Invoice_Update(string json)
        {
            JObject jInput = JObject.Parse(json);

            // A missing token becomes an empty string and still goes to Authorization; only a
            // positive result lets the method continue.
            string tok = jInput["token"] == null ? "" : jInput["token"].ToString();

            if (Authorization(tok) > 0)
            {

            }
            else
            {
                json = "In-Valid";
                return json;
            }


            // Child and Ledger are JSON arrays turned into DataTables. Their column names (sno,
            // item, qty, d_acode and so on) must match the row keys read in the loops below.
            string child_json = jInput["Child"].ToString();
            System.Data.DataTable dt_Child = (System.Data.DataTable)JsonConvert.DeserializeObject(child_json, typeof(System.Data.DataTable));
            System.Data.DataTable dt_Ledger = (System.Data.DataTable)JsonConvert.DeserializeObject(jInput["Ledger"].ToString(), (typeof(System.Data.DataTable)));

            string user = jInput["User"].ToString();
            string sys = jInput["System"].ToString();

            // key is the master row's key_pk and is also written as pidno in stock and ledger. inv
            // is the invoice number, written as refno in stock and as ref in ledger.
            int invoice_id = Convert.ToInt32(jInput["key"].ToString());


            string type = jInput["Type"].ToString();

            string invoice_date = jInput["edate"].ToString();



            // res adds up affected rows across the master, detail, stock and ledger steps and
            // gates each later step. result is the only value returned.
            int res = 0, log_rows = 0, result = 0, ledger_entryno = 0;
            int inv = Convert.ToInt32(jInput["inv"].ToString());
            string json1 = "";




            System.Data.DataSet ds = new System.Data.DataSet();
            SqlTransaction transaction = null;
            // The Detail table name keeps only letters, digits, underscores and dots, so "[pur
            // detail]" becomes "purdetail".
            string child = " insert into " + Regex.Replace(Convert.ToString(jInput["Detail"]), @"[^\w.]", "") + "(key_fk,citmno,acitno,prtno,bn,invdesc,subdesc,qty,rate,amt,dscrate,dscr_p,disc,ntamt,line_warehouse,arrival_no,arrival_key) values " +
                                        " (@key,@sno,@item,@partno,@brand,@desc,@sub,@qty,@rate,@amt,@disc_rate,@disc_p,@disc,@amount,@warehouse,@arrival_no,@arrival_key)";

            // cidno takes SCOPE_IDENTITY(). Because this statement runs in the same batch right
            // after the detail insert (see the combined command below), it receives the identity
            // value that insert produced, which links each stock row to its detail line.
            string stock = "insert into stock(pidno,cidno,edate,refno,estatus,product,description,subdesc,rec,loose_rec,iss,loose_iss,rate,gross_amount,disc_rate,disc_p,disc,net_amount,acode,warehouse,inv_disc)  " +
                                            " values (@key,(select SCOPE_IDENTITY()),@edate,@refno,@type,@item,@desc,@sub,@rec,@loose_rec,@iss,@loose_iss,@rate,@amt,@disc_rate,@disc_p,@disc,@amount,@acode,@warehouse,@inv_disc)";

            // Updates the single master row picked by key_pk with the header totals, tax figures
            // and status fields from the request.
            string Master = "  Update " + Regex.Replace(Convert.ToString(jInput["Master"]), @"[^\w.]", "") + " set invtype=@invtype,clkdate=@edate,date=@edate,mrdminv_no=@vno,acode=@debit,c_code=@credit,duedate=@duedate,days=@days,prtclar=@remarks, "
                            + " warehouse=@warehouse,amtgrs=@gross,disc=@disc,dscr_p=@dscr_p,expmnininv=@expense,courier=@courier,amtnet=@net,gstp=@gstp,gsta=@gsta,amtnetwgst=@gst_amt, "
                            + " itp=@itp,ita=@itpa,na_w_itax=@itp_amt,ttlamtnet=@total,auth_by=@auth_by,closed=@closed,collection=@collection,balance=@balance where key_pk=@key_pk";

            string Ledger = " insert into ledger(edate,description,details,type,ref,mrd,d_acode,d_amt,c_acode,c_amt,pidno,per,posted,entryno)" +
                            " values(@edate,@desc,@det,@type,@ref,@mrd,@d_acode,@d_amt,@c_acode,@c_amt,@pidno,@per,@posted,@entryno);";



            // select reads the master columns and select1 reads the detail columns of the same
            // join. DISTINCT on sm.* collapses the master row that the join repeats once per
            // detail line. invoice_id is an int, so only digits are concatenated.
            string select = "select distinct  sm.*  from " + Regex.Replace(Convert.ToString(jInput["Master"]), @"[^\w.]", "") + " sm inner join " + Regex.Replace(Convert.ToString(jInput["Detail"]), @"[^\w.]", "") + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + invoice_id + "";
            string select1 = "select distinct  sd.*  from " + Regex.Replace(Convert.ToString(jInput["Master"]), @"[^\w.]", "") + " sm inner join " + Regex.Replace(Convert.ToString(jInput["Detail"]), @"[^\w.]", "") + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + invoice_id + "";

            // delete_all removes the old detail lines by key_fk, the stock rows by estatus, pidno
            // and refno, and the ledger rows by type, ref and pidno. Both later parts use the
            // @etype parameter bound to the request Type.
            string del = "Delete from " + Regex.Replace(Convert.ToString(jInput["Detail"]), @"[^\w.]", "") + " where key_fk=" + invoice_id + ";";
            string delL = "Delete from Ledger where type=@etype and ref=" + Convert.ToInt32(jInput["inv"].ToString()) + " and pidno=" + Convert.ToInt32(jInput["key"].ToString()) + ";";
            string delS = "Delete from stock where estatus=@etype and pidno=" + invoice_id + " and refno=" + Convert.ToInt32(jInput["inv"].ToString()) + ";";
            string delete_all = del + delS + delL;


            // The trimmed remarks are appended in parentheses to each ledger description and
            // details field; an empty value adds nothing.
            string remarks = jInput["remarks"].ToString().Trim();

            try
            {
                // con is a class member and not a local. The using block disposes it, and the
                // finally block below checks its state again.
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    // Every command below must be built with this transaction, because SqlCommand
                    // refuses to run on a connection that has a pending transaction unless the
                    // command is enlisted in it.
                    transaction = con.BeginTransaction();

                    {
                        // Reads the current ledger entry number before the ledger rows are
                        // deleted, so the rewritten rows keep it. If no row matches, ExecuteScalar
                        // returns null and Convert.ToInt32 yields 0. For example, existing rows
                        // with entryno 57 make every new ledger row 57.
                        cm = new SqlCommand("select top 1 isnull(entryno,0) from Ledger where type=@type and ref='" + inv + "' and pidno=" + invoice_id + " order by entryno desc;", con, transaction);
                        cm.Parameters.AddWithValue("type", type);
                        ledger_entryno = Convert.ToInt32(cm.ExecuteScalar());

                        cm = new SqlCommand(Master, con, transaction);
                        cm.Parameters.AddWithValue("key_pk", invoice_id);
                        cm.Parameters.AddWithValue("invtype", jInput["invtype"].ToString());
                        cm.Parameters.AddWithValue("edate", jInput["edate"].ToString());
                        cm.Parameters.AddWithValue("invoice", inv);
                        cm.Parameters.AddWithValue("vno", jInput["vno"].ToString());
                        cm.Parameters.AddWithValue("debit", jInput["debit"].ToString());
                        cm.Parameters.AddWithValue("credit", jInput["credit"].ToString());
                        // duedate is set to NULL when days is an empty string; otherwise the
                        // duedate text is sent as given.
                        cm.Parameters.AddWithValue("duedate", jInput["days"].ToString() == string.Empty ? DBNull.Value : (object)jInput["duedate"].ToString());
                        cm.Parameters.AddWithValue("days", jInput["days"].ToString() == string.Empty ? DBNull.Value : (object)Convert.ToInt32(jInput["days"].ToString()));
                        cm.Parameters.AddWithValue("remarks", jInput["remarks"].ToString());
                        cm.Parameters.AddWithValue("warehouse", jInput["warehouse"].ToString());
                        cm.Parameters.AddWithValue("gross", jInput["gross"].ToString());
                        // disc_per must parse as a decimal. The same value is written again as
                        // inv_disc on every stock row.
                        cm.Parameters.AddWithValue("dscr_p", Convert.ToDecimal(jInput["disc_per"].ToString()));
                        cm.Parameters.AddWithValue("disc", jInput["disc_amt"].ToString());
                        cm.Parameters.AddWithValue("expense", jInput["freight"].ToString());
                        cm.Parameters.AddWithValue("courier", jInput["courier"].ToString());
                        cm.Parameters.AddWithValue("net", jInput["net_amt"].ToString());
                        cm.Parameters.AddWithValue("gstp", jInput["gst_per"].ToString());
                        cm.Parameters.AddWithValue("gsta", jInput["gst_val"].ToString());
                        cm.Parameters.AddWithValue("gst_amt", jInput["gstnet"].ToString());
                        cm.Parameters.AddWithValue("itp", jInput["it_per"].ToString());
                        cm.Parameters.AddWithValue("itpa", jInput["it_val"].ToString());
                        cm.Parameters.AddWithValue("itp_amt", jInput["itnet"].ToString());
                        cm.Parameters.AddWithValue("total", jInput["total"].ToString());

                        // A missing auth_by or the value -1 both store NULL. For example, 4 stores
                        // 4 and -1 stores NULL.
                        cm.Parameters.AddWithValue("auth_by", jInput["auth_by"] != null ? (Convert.ToInt32(jInput["auth_by"]) == -1 ? DBNull.Value : (object)Convert.ToInt32(jInput["auth_by"].ToString())) : DBNull.Value);
                        // closed, collection and balance store NULL when the key is absent;
                        // otherwise they are converted to int or decimal.
                        cm.Parameters.AddWithValue("closed", jInput["closed"] == null ? DBNull.Value : (object)Convert.ToInt32(jInput["closed"].ToString()));
                        cm.Parameters.AddWithValue("collection", jInput["collection"] == null ? DBNull.Value : (object)Convert.ToDecimal(jInput["collection"].ToString()));
                        cm.Parameters.AddWithValue("balance", jInput["balance"] == null ? DBNull.Value : (object)Convert.ToDecimal(jInput["balance"].ToString()));

                        // Zero rows here means no master row has this key_pk, which goes to the
                        // rollback in the outer else.
                        res = cm.ExecuteNonQuery();
                        if (res > 0)
                        {

                            // The old rows are deleted before the new ones are inserted. Doing it
                            // the other way round would also delete the fresh lines. Deleting only
                            // after a successful master update leaves nothing removed for an
                            // unknown key.
                            cm = new SqlCommand(delete_all, con, transaction);
                            cm.Parameters.AddWithValue("etype", type);
                            cm.ExecuteNonQuery();


                            // The detail and stock inserts go into one command so that
                            // SCOPE_IDENTITY sees the detail identity. Each execution therefore
                            // returns the rows affected by both inserts. Parameters such as desc,
                            // sub, rate, amt, disc, amount and warehouse fill both statements with
                            // the same value.
                            cm = new SqlCommand(child + ";" + stock, con, transaction);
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


                            // The parameters are declared once and their values are reset for each
                            // child row. An empty Child table inserts no lines, and res keeps only
                            // the earlier counts.
                            foreach (DataRow row in dt_Child.Rows)
                            {
                                cm.Parameters["key"].Value = invoice_id;
                                cm.Parameters["sno"].Value = Convert.ToInt32(row["sno"]);
                                cm.Parameters["item"].Value = Convert.ToInt32(row["item"]);
                                cm.Parameters["partno"].Value = Convert.ToString(row["partno"]);
                                cm.Parameters["brand"].Value = Convert.ToString(row["brand"]);
                                cm.Parameters["desc"].Value = Convert.ToString(row["desc"]);
                                cm.Parameters["sub"].Value = Convert.ToString(row["sub"]);
                                cm.Parameters["qty"].Value = Convert.ToDecimal(row["qty"]);
                                cm.Parameters["rate"].Value = Convert.ToDecimal(row["rate"]);
                                // The row's gross amount goes to amt, and its net_amt goes to
                                // amount and so to ntamt and net_amount.
                                cm.Parameters["amt"].Value = Convert.ToDecimal(row["amount"]);
                                cm.Parameters["disc_rate"].Value = Convert.ToDecimal(row["disc_rate"]);
                                cm.Parameters["disc_p"].Value = Convert.ToDecimal(row["disc_per"]);
                                cm.Parameters["disc"].Value = Convert.ToDecimal(row["disc_amt"]);
                                cm.Parameters["amount"].Value = Convert.ToDecimal(row["net_amt"]);
                                // A JSON null becomes DBNull in the DataTable, and its ToString is
                                // empty, so null and "" both store NULL. Any other value must
                                // convert to int.
                                cm.Parameters["arrival_no"].Value = row["arrival_no"].ToString() == string.Empty ? DBNull.Value : (object)Convert.ToInt32(row["arrival_no"]);
                                cm.Parameters["arrival_key"].Value = row["arrival_key"].ToString() == string.Empty ? DBNull.Value : (object)Convert.ToInt32(row["arrival_key"]);

                                // The request date string goes to a DateTime parameter and is
                                // converted when the command runs, so it must be in a parseable
                                // format.
                                cm.Parameters["edate"].Value = invoice_date;
                                cm.Parameters["refno"].Value = inv;
                                cm.Parameters["type"].Value = type;
                                cm.Parameters["rec"].Value = Convert.ToDecimal(row["rec"]);
                                cm.Parameters["loose_rec"].Value = Convert.ToDecimal(row["loose_rec"]);
                                cm.Parameters["iss"].Value = Convert.ToDecimal(row["iss"]);
                                cm.Parameters["loose_iss"].Value = Convert.ToDecimal(row["loose_iss"]);
                                cm.Parameters["acode"].Value = Convert.ToString(row["acode"]);
                                cm.Parameters["warehouse"].Value = row["warehouse"].ToString() == string.Empty ? DBNull.Value : (object)Convert.ToInt32(row["warehouse"]);
                                // The invoice-level discount percentage from the header is copied
                                // to every stock row.
                                cm.Parameters["inv_disc"].Value = Convert.ToDecimal(jInput["disc_per"].ToString());


                                res = res + cm.ExecuteNonQuery();
                            }




                            // res is cumulative, so this check uses the master and line counts
                            // together and not only the detail inserts.
                            if (res > 0)
                            {
                                cm = new SqlCommand(Ledger, con, transaction);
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
                                // Each Ledger row takes its date, type, mrd, per and posted values
                                // from the request. ref is forced to inv and pidno to invoice_id,
                                // so the delete_all filter can find these rows on the next update.
                                foreach (DataRow row in dt_Ledger.Rows)
                                {
                                    cm.Parameters["edate"].Value = row["edate"];
                                    // For example, description "Purchase" with remarks "urgent" is
                                    // stored as "Purchase(urgent)".
                                    cm.Parameters["desc"].Value = row["description"] + (remarks == "" ? "" : "(" + remarks + ")"); ;
                                    cm.Parameters["det"].Value = row["details"] + (remarks == "" ? "" : "(" + remarks + ")");
                                    cm.Parameters["type"].Value = row["type"];
                                    cm.Parameters["ref"].Value = inv;
                                    cm.Parameters["mrd"].Value = row["mrd"];
                                    // Account codes are trimmed before insert; the amounts must
                                    // convert to decimal.
                                    cm.Parameters["d_acode"].Value = row["d_acode"].ToString().Trim(); ;
                                    cm.Parameters["d_amt"].Value = Convert.ToDecimal(row["d_amt"]);
                                    cm.Parameters["c_acode"].Value = row["c_acode"].ToString().Trim();
                                    cm.Parameters["c_amt"].Value = Convert.ToDecimal(row["c_amt"]);

                                    cm.Parameters["pidno"].Value = invoice_id;
                                    cm.Parameters["per"].Value = row["per"];
                                    cm.Parameters["posted"].Value = row["posted"];
                                    // A recovered entry number of 0 is written as NULL, not 0.
                                    cm.Parameters["entryno"].Value = (ledger_entryno == 0 ? DBNull.Value : (object)ledger_entryno);
                                    res = res + cm.ExecuteNonQuery();
                                }
                            }









                            if (res > 0)
                            {


                                // The adapter runs both SELECTs in one batch and fills two tables
                                // in order. Its SelectCommand needs the transaction for the same
                                // reason as the other commands, and this lets it read the rows
                                // this transaction just wrote.
                                using (adp = new SqlDataAdapter(select + ";" + select1, con))
                                {
                                    adp.SelectCommand.Transaction = transaction;
                                    cmd = new SqlCommandBuilder(adp);

                                    adp.Fill(ds);

                                    //this is for changing the name of the table at the time of JsonConvert
                                    ds.Tables[0].TableName = "Master";
                                    // The table names become the top-level property names in the
                                    // serialized JSON.
                                    ds.Tables[1].TableName = "Child";

                                }


                                // The re-read invoice, as indented JSON, is stored in the Log data
                                // column as the record of the modified entry.
                                json1 = JsonConvert.SerializeObject(ds, Formatting.Indented);
                                // inv is an int, so only digits are concatenated into the Entry
                                // value.
                                cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(" + inv + ",@type,@edate,@s_user,@l_user,'Modified Entry',@data)", con, transaction);
                                cm.Parameters.AddWithValue("type", type);
                                // The log timestamp is the server's local time, sent as a
                                // formatted string.
                                cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                cm.Parameters.AddWithValue("s_user", sys);
                                cm.Parameters.AddWithValue("l_user", user);
                                cm.Parameters.AddWithValue("data", json1);
                                log_rows = cm.ExecuteNonQuery();
                                // The commit depends on the log row being written; without it
                                // every earlier change is rolled back.
                                if (log_rows > 0)
                                {
                                    transaction.Commit();
                                    // Update_Stock runs after the commit with the Child table, so
                                    // its work is not part of this transaction.
                                    Update_Stock(dt_Child);
                                    result = invoice_id;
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

            }
            catch (SqlException ex)
            {
                // The message goes to excp and into json1, but json1 is not returned; result keeps
                // whatever value it had, normally 0.
                excp(ex.Message);
                json1 = ex.Message;
                if (transaction != null)
                {
                    transaction.Rollback();
                }
            }

            finally
            {
                // After the using block has disposed con, its state is Closed, so this close runs
                // only when control leaves without going through the using block's disposal.
                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
            }






            // Success returns the master key, for example "812"; every failure path in the try
            // returns "0".
            return result.ToString();

        }

        #endregion

        #region Print_Functions

        /// <summary>
        /// Returns three result sets in order: company details, the first logged user for this type
        /// and invoice number, and the invoice lines with account, city, item, brand and origin
        /// data. When idno is present the invoice is found by key_pk; otherwise it is found by
        /// invoice_no.
        /// </summary>
        public string Invoice_Print1(string json)
        {
            JObject jInput = JObject.Parse(json);


            // Single quotes in type are doubled, so "O'Neil" becomes "O''Neil". ORDER BY id with
            // TOP 1 picks the earliest matching log row.
            string query = "  Select name,address,contactno from companysetup;"
                           + "  select top 1 l_user from Log where type='" + jInput["type"].ToString().Replace("'", "''") + "' and Entry=@invno order by id ;";


            if (jInput["idno"] != null)
            {
                // The item join is LEFT here, so lines without a matching itemlinked row are still
                // printed with empty item columns.
                query = query + "  select sm.key_pk,u.users_name as users,ac.title as Title,sm.invoice_no as Invno,sm.mrdminv_no as Bkno,sm.clkdate as Edate,c.name as City,ac.contactno as Contactno,ac.add1,ac.cell1, "
                        + "   sm.expmnininv as Freight,sm.courier as Courier,sm.gstp,sm.gsta,sd.acitno,it.partno,it.desc_cr,br.name as Brand,it.model_cr,it.unit,sd.qty, "
                        + "   sd.rate,sd.key_pk as sn,sd.disc,sd.invdesc,sd.dscr_p,sd.dscrate,sm.disc as in_disc,sm.dscr_p as inv_dscr_p,sm.prtclar,org.short_code as origin from " + Regex.Replace(jInput["master"].ToString(), @"[^\w.]", "") + " sm inner join " + Regex.Replace(jInput["child"].ToString(), @"[^\w.]", "") + " sd on sm.key_pk=sd.key_fk  "
                        + "  left join ac on ac.code=sm.acode left join City c on c.code=ac.city_code "
                        + "  left join users u on u.users=sm.usrno__ "
                        + "  left join itemlinked it on it.idno=sd.acitno left join brand br on br.code=it.brnad "
                        + "  left join origin org on org.code=it.origin "
                        + "  where sm.key_pk=@idno order by sn;";
            }
            else
            {
                // The item join is INNER here, so when searching by invoice number, lines without
                // a matching itemlinked row are dropped.
                query = query + "  select sm.key_pk,u.users_name as users,ac.title as Title,sm.invoice_no as Invno,sm.mrdminv_no as Bkno,sm.clkdate as Edate,c.name as City,ac.contactno as Contactno,ac.add1,ac.cell1, "
                        + "   sm.expmnininv as Freight,sm.courier as Courier,sm.gstp,sm.gsta,sd.acitno,it.partno,it.desc_cr,br.name as Brand,it.model_cr,it.unit,sd.qty, "
                        + "   sd.rate,sd.key_pk as sn,sd.disc,sd.invdesc,sd.dscr_p,sd.dscrate,sm.disc as in_disc,sm.dscr_p as inv_dscr_p,sm.prtclar,org.short_code as origin from " + Regex.Replace(jInput["master"].ToString(), @"[^\w.]", "") + " sm inner join " + Regex.Replace(jInput["child"].ToString(), @"[^\w.]", "") + " sd on sm.key_pk=sd.key_fk  "
                        + "  left join ac on ac.code=sm.acode left join City c on c.code=ac.city_code "
                        + "  left join users u on u.users=sm.usrno__ "
                        + "  inner join itemlinked it on it.idno=sd.acitno left join brand br on br.code=it.brnad "
                        + "  left join origin org on org.code=it.origin "
                        + "  where sm.invoice_no=@invno order by sn;";
            }


            // Both parameters are always passed. A missing idno becomes an empty string through
            // Convert.ToString, and a missing invno throws before the query runs.
            return IList_GetDataSet(query, new SqlParameter("@invno", jInput["invno"].ToString()), new SqlParameter("@idno", Convert.ToString(jInput["idno"])));
        }

        /// <summary>
        /// Builds the same three result sets as Invoice_Print1 for quotations. It adds days and
        /// duedate, formatted with style 105 as dd-mm-yyyy, and returns NULL for inv_dscr_p. It
        /// takes the user from sm.users and has no origin join.
        /// </summary>
        public string Quotation_Print1(string json)
        {
            JObject jInput = JObject.Parse(json);


            string query = "  Select name,address,contactno from companysetup;"
                           + "  select top 1 l_user from Log where type='" + jInput["type"].ToString().Replace("'", "''") + "' and Entry=@invno order by id ;";


            if (jInput["idno"] != null)
            {
                // The INNER join on ac drops quotations whose account code has no ac row; the item
                // join stays LEFT in both branches.
                query = query + "  select sm.key_pk,u.users_name as users,ac.title as Title,sm.invoice_no as Invno,sm.mrdminv_no as Bkno,sm.clkdate as Edate,c.name as City,ac.contactno as Contactno,ac.add1,ac.cell1, "
                        + "   sm.expmnininv as Freight,sm.courier as Courier,sm.gstp,sm.gsta,sd.acitno,it.partno,it.desc_cr,br.name as Brand,it.model_cr,it.unit,sd.qty, "
                        + "   sd.rate,sd.key_pk as sn,sd.disc,sd.invdesc,sd.dscr_p,sd.dscrate,sm.disc as in_disc,null as inv_dscr_p,sm.prtclar,sm.days,convert(varchar,sm.duedate, 105) as duedate "
                        + "  from " + Regex.Replace(jInput["master"].ToString(), @"[^\w.]", "") + " sm inner join " + Regex.Replace(jInput["child"].ToString(), @"[^\w.]", "") + " sd on sm.key_pk=sd.key_fk  "
                        + "  inner join ac on ac.code=sm.acode left join City c on c.code=ac.city_code "
                        + "  left join users u on u.users=sm.users "
                        + "  left join itemlinked it on it.idno=sd.acitno left join brand br on br.code=it.brnad "
                        + "  where sm.key_pk=@idno order by sn;";
            }
            else
            {
                query = query + "  select sm.key_pk,u.users_name as users,ac.title as Title,sm.invoice_no as Invno,sm.mrdminv_no as Bkno,sm.clkdate as Edate,c.name as City,ac.contactno as Contactno,ac.add1,ac.cell1, "
                        + "   sm.expmnininv as Freight,sm.courier as Courier,sm.gstp,sm.gsta,sd.acitno,it.partno,it.desc_cr,br.name as Brand,it.model_cr,it.unit,sd.qty, "
                        + "   sd.rate,sd.key_pk as sn,sd.disc,sd.invdesc,sd.dscr_p,sd.dscrate,sm.disc as in_disc,null as inv_dscr_p,sm.prtclar,sm.days,convert(varchar,sm.duedate, 105) as duedate"
                        + "  from " + Regex.Replace(jInput["master"].ToString(), @"[^\w.]", "") + " sm inner join " + Regex.Replace(jInput["child"].ToString(), @"[^\w.]", "") + " sd on sm.key_pk=sd.key_fk  "
                        + "  inner join ac on ac.code=sm.acode left join City c on c.code=ac.city_code "
                        + "  left join users u on u.users=sm.users "
                        + "  left join itemlinked it on it.idno=sd.acitno left join brand br on br.code=it.brnad "
                        + "  where sm.invoice_no=@invno order by sn;";
            }


            return IList_GetDataSet(query, new SqlParameter("@invno", jInput["invno"].ToString()), new SqlParameter("@idno", Convert.ToString(jInput["idno"])));
        }

        /// <summary>
        /// Prints several invoices in one call. The table_key rows give invoice numbers, and they
        /// become numbered parameters in an OR chain.
        /// </summary>
        public string Invoice_Print_Batch(string json)
        {
            JObject jInput = JObject.Parse(json);


            // The two statements are separated only by whitespace, which T-SQL accepts. This log
            // lookup filters by type alone, so it returns the first logged user of any entry of
            // that type.
            string query = "  Select name,address,contactno from companysetup" +
                           "   select top 1 l_user from Log where type='" + jInput["type"].ToString().Replace("'", "''") + "' order by id ;";



            // table_key is a JSON array whose rows each need a "key" column that holds an invoice
            // number.
            DataTable key_dt = (DataTable)JsonConvert.DeserializeObject(jInput["table_key"].ToString(), (typeof(DataTable)));

            string where = "";
            int count = 0;
            // For three rows the clause becomes " where sm.invoice_no=@key0 or sm.invoice_no=@key1
            // or sm.invoice_no=@key2". An empty table leaves the clause empty, so the query
            // returns every joined row.
            foreach (DataRow row in key_dt.Rows)
            {
                if (count == 0)
                {
                    where = where + " where sm.invoice_no=@key" + key_dt.Rows.IndexOf(row);
                    count = 1;
                }
                else
                {
                    where = where + " or sm.invoice_no=@key" + key_dt.Rows.IndexOf(row);
                }

            }

            // Ordering by key_pk and then sn keeps each invoice's lines together and in detail-key
            // order.
            query = query + "  select sm.key_pk,ac.title as Title,u.users_name as users,sm.invoice_no as Invno,sm.mrdminv_no as Bkno,sm.clkdate as Edate,c.name as City,ac.contactno as Contactno,ac.add1,ac.cell1, "
                    + "   sm.expmnininv as Freight,sm.courier as Courier,sm.gstp,sm.gsta,sd.acitno,it.partno,it.desc_cr,br.name as Brand,it.model_cr,it.unit,sd.qty, "
                    + "   sd.rate,sd.key_pk as sn,sd.disc,sd.invdesc,sd.dscr_p,sd.dscrate,sm.disc as in_disc,sm.dscr_p as inv_dscr_p,sm.prtclar from " + Regex.Replace(jInput["master"].ToString(), @"[^\w.]", "") + " sm inner join " + Regex.Replace(jInput["child"].ToString(), @"[^\w.]", "") + " sd on sm.key_pk=sd.key_fk  "
                    + "   left join users u on u.users=sm.usrno__ "
                    + "   inner join ac on ac.code=sm.acode left join City c on c.code=ac.city_code"
                    + "   left join itemlinked it on it.idno=sd.acitno left join brand br on br.code=it.brnad"
                    + where + " order by sm.key_pk,sn";

            // One SqlParameter is built for each row, named @key plus the row's index and holding
            // its key as text, matching the names in the WHERE clause.
            return IList_GetDataSet(query, key_dt.Rows.Cast<DataRow>().Select(row => new SqlParameter("@key" + key_dt.Rows.IndexOf(row), row["key"].ToString())).ToArray());
        }



        #endregion
    }

}
