/*
 * Reads and writes inventory invoices kept in a master/detail pair of tables whose names arrive in
 * the request JSON. Both methods parse the JSON and return "404" unless its token matches app_key.
 * They also strip each table name down to word characters and dots before splicing it into SQL.
 * Inventory_Get_Invoice_By_Id finds a master key, either from the request or through Invoice_Next,
 * Invoice_Previous, Invoice_First or Invoice_Last, and returns the joined rows from
 * IList_GetTable. Inventory_Invoice_Insert writes master, detail, inventory_stock, ledger and Log
 * rows in one SqlTransaction on the class's con and cm fields, and returns the new invoice number
 * or "0".
 */
namespace WorkShop_Services
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Text.RegularExpressions;
    

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.Drawing.Drawing2D;
    using System.ServiceModel.Web;


    


    public partial class Service1 : IService1
    {
        /// <summary>
        /// Returns one invoice's master columns joined to each of its detail rows, ordered by
        /// detail key (aliased sn). The table argument only chooses how the master key is found;
        /// every branch builds the same select list, so a column change must be made in all five
        /// queries.
        /// </summary>
        public string Inventory_Get_Invoice_By_Id(string table, string json)
        {
            string sql = "";
            string JsonStr = "";
            JObject jsonparam = JObject.Parse(json);
            string key = jsonparam["token"].ToString();
            // Removes every character that is neither a word character nor a dot, so "sale
            // master!" becomes "salemaster" and "dbo.inv_m" stays as it is. An empty result would
            // leave the FROM clause without a table name.
            string master = Regex.Replace(Convert.ToString(jsonparam["Master"]), @"[^\w.]", "");
            string child = Regex.Replace(Convert.ToString(jsonparam["Child"]), @"[^\w.]", "");

            // The token is compared untrimmed here, while Inventory_Invoice_Insert trims it first,
            // so a token with trailing spaces passes only there.
            if (key != app_key)
            {
                return "404";
            }

            // Matches on either the master key or the invoice number, so one request can name an
            // invoice by whichever value it has.
            if (table == "Get Invoice")
            {
                // TryParse leaves 0 when parsing fails, so {"id":"abc","invoice_no":"12"} queries
                // key_pk=0 or invoice_no=12. The lookup then depends on no master row having key 0
                // or invoice number 0.
                long invoiceId; long.TryParse(jsonparam["id"].ToString(), out invoiceId);
                long invoiceNo; long.TryParse(jsonparam["invoice_no"].ToString(), out invoiceNo);

                sql = " select distinct sm.key_pk,sm.clkdate,sm.days,sm.duedate,sm.dscr_p as inv_disc,sm.disc as inv_disc_amt,"
                + " sm.mrdminv_no,sm.invtype,sm.invoice_no,sm.c_code as acode,sm.prtclar,sm.expmnininv,sm.courier,sm.gstp,sm.gsta,"
                + " sm.itp,sm.ita,sm.prtclar,sd.citmno,sd.prtno, sd.key_fk,sd.key_pk as sn,sd.vndrcd,sd.acitno,sd.invdesc,sd.qty,sd.rate,sd.amt,"
                + " sd.dscrate,sd.disc,sd.dscr_p,sd.ntamt "
                + " from " + master + " sm inner join " + child + " sd on sm.key_pk=sd.key_fk "
                + " where sm.key_pk=" + invoiceId + " or sm.invoice_no=" + invoiceNo  + " order by sn;";
                JsonStr = IList_GetTable(sql);
            }
            else if (table == "Invoice Next")
            {
                int id = 0;
                // Convert.ToInt32 throws FormatException on a non-numeric id, which this method
                // does not catch. The key returned by Invoice_Next, given the same master and
                // child names, becomes the WHERE value.
                id = Invoice_Next(Convert.ToInt32(jsonparam["id"].ToString()), master, child);

                sql = " select distinct sm.key_pk,sm.clkdate,sm.days,sm.duedate,sm.dscr_p as inv_disc,sm.disc as inv_disc_amt,"
                + " sm.mrdminv_no,sm.invtype,sm.invoice_no,sm.c_code as acode,sm.prtclar,sm.expmnininv,sm.courier,sm.gstp,sm.gsta,"
                + " sm.itp,sm.ita,sm.prtclar,sd.citmno,sd.prtno, sd.key_fk,sd.key_pk as sn,sd.vndrcd,sd.acitno,sd.invdesc,sd.qty,sd.rate,sd.amt,"
                + " sd.dscrate,sd.disc,sd.dscr_p,sd.ntamt "
                + " from " + master + " sm inner join " + child + " sd on sm.key_pk=sd.key_fk "
                + " where sm.key_pk=" + id + " order by sn";
                JsonStr = IList_GetTable(sql);
            }
            else if (table == "Invoice Previous")
            {
                int id = 0;
                // Same flow as the Next branch, with Invoice_Previous deciding the target key from
                // the current id.
                id = Invoice_Previous(Convert.ToInt32(jsonparam["id"].ToString()), master, child);

                sql = " select distinct sm.key_pk,sm.clkdate,sm.days,sm.duedate,sm.dscr_p as inv_disc,sm.disc as inv_disc_amt,"
                + " sm.mrdminv_no,sm.invtype,sm.invoice_no,sm.c_code as acode,sm.prtclar,sm.expmnininv,sm.courier,sm.gstp,sm.gsta,"
                + " sm.itp,sm.ita,sm.prtclar,sd.citmno,sd.prtno, sd.key_fk,sd.key_pk as sn,sd.vndrcd,sd.acitno,sd.invdesc,sd.qty,sd.rate,sd.amt,"
                + " sd.dscrate,sd.disc,sd.dscr_p,sd.ntamt "
                + " from " + master + " sm inner join " + child + " sd on sm.key_pk=sd.key_fk "
                + " where sm.key_pk=" + id + " order by sn";
                JsonStr = IList_GetTable(sql);
            }
            else if (table == "Invoice First")
            {
                int id = 0;
                // No id is read from the request. Invoice_First decides the key from the two table
                // names alone.
                id = Invoice_First(master, child);

                sql = " select distinct sm.key_pk,sm.clkdate,sm.days,sm.duedate,sm.dscr_p as inv_disc,sm.disc as inv_disc_amt,"
                + " sm.mrdminv_no,sm.invtype,sm.invoice_no,sm.c_code as acode,sm.prtclar,sm.expmnininv,sm.courier,sm.gstp,sm.gsta,"
                + " sm.itp,sm.ita,sm.prtclar,sd.citmno,sd.prtno, sd.key_fk,sd.key_pk as sn,sd.vndrcd,sd.acitno,sd.invdesc,sd.qty,sd.rate,sd.amt,"
                + " sd.dscrate,sd.disc,sd.dscr_p,sd.ntamt "
                + " from " + master + " sm inner join " + child + " sd on sm.key_pk=sd.key_fk "
                + " where sm.key_pk=" + id + " order by sn";
                JsonStr = IList_GetTable(sql);
            }
            else if (table == "Invoice Last")
            {
                int id = 0;
                // Like the First branch, the key comes only from Invoice_Last and the table names.
                id = Invoice_Last(master, child);

                sql = " select distinct sm.key_pk,sm.clkdate,sm.days,sm.duedate,sm.dscr_p as inv_disc,sm.disc as inv_disc_amt,"
                + " sm.mrdminv_no,sm.invtype,sm.invoice_no,sm.c_code as acode,sm.prtclar,sm.expmnininv,sm.courier,sm.gstp,sm.gsta,"
                + " sm.itp,sm.ita,sm.prtclar,sd.citmno,sd.prtno, sd.key_fk,sd.key_pk as sn,sd.vndrcd,sd.acitno,sd.invdesc,sd.qty,sd.rate,sd.amt,"
                + " sd.dscrate,sd.disc,sd.dscr_p,sd.ntamt "
                + " from " + master + " sm inner join " + child + " sd on sm.key_pk=sd.key_fk "
                + " where sm.key_pk=" + id + " order by sn";
                JsonStr = IList_GetTable(sql);
            }

            // When table matches no branch, no query runs and JsonStr is returned at its initial
            // value.
            return JsonStr;
        }       

        /// <summary>
        /// Saves a new invoice in a fixed order: master row, then a detail row plus a stock row per
        /// product, then ledger rows, then one Log row. Each step runs only if the running affected
        /// count is positive, so the transaction commits only after the Log insert succeeds.
        /// </summary>
        public string Inventory_Invoice_Insert(string json)
        {
            JObject jsonparam = JObject.Parse(json);
            string key = jsonparam["token"].ToString();
            if (key.Trim() != app_key)
            {
                return "404";
            }

            // Child and Ledger are JSON arrays turned into DataTables. The column names read in
            // the loops below (sno, item, rec, iss, d_acode, per and so on) must exist in them, or
            // the loops fail.
            DataTable ProductT = (DataTable)JsonConvert.DeserializeObject(jsonparam["Child"].ToString(), typeof(DataTable));
            DataTable Ledger = (DataTable)JsonConvert.DeserializeObject(jsonparam["Ledger"].ToString(), typeof(DataTable));
            string S_User = jsonparam["User"].ToString();
            string S_Sys = jsonparam["System"].ToString();
            string UserId = jsonparam["UserId"].ToString();
            string Type = jsonparam["Type"].ToString();
            string edate = jsonparam["edate"].ToString();
            string master = Regex.Replace(Convert.ToString(jsonparam["Master"]), @"[^\w.]", "");
            // The table name is read from "Detail" here, whereas the read method reads it from
            // "Child".
            string detail = Regex.Replace(Convert.ToString(jsonparam["Detail"]), @"[^\w.]", "");
            int affected = 0; int result = 0;
            int log = 0; int MaxInv = 0;
            int MaxPk = 0; int MaxEntry = 0;
            SqlTransaction transaction = null;
            //detail------------------------------
            string detailInsert = " insert into " + detail + "(key_fk,citmno,acitno,prtno,invdesc,qty,rate,amt,dscrate,dscr_p,disc,ntamt) "
                        + "values "
                        + " (@key,@sno,@item,@partno,@desc,@qty,@rate,@amt,@disc_rate,@disc_p,@disc,@amount)"
                        + "";

            // SCOPE_IDENTITY() yields the last identity value created in the current scope.
            // Because this statement runs in the same batch right after detailInsert, cidno
            // receives the identity generated for that detail row.
            string stockInsert = "insert into inventory_stock(pidno,cidno,edate,refno,estatus,product,description,rec,iss,rate,gross_amount,disc_rate,disc_p,disc,net_amount,acode) "
                        + "values (@key,(select SCOPE_IDENTITY()),@edate,@refno,@type,@item,@desc,@rec,@iss,@rate,@amt,@disc_rate,@disc_p,@disc,@amount,@acode)";

            string masterColumns = " insert into " + master + "(key_pk,usrno__,invtype,clkdate,date,invoice_no,acode,d_code,c_code,prtclar,amtgrs,disc,dscr_p,expmnininv,courier,amtnet,gstp,gsta,amtnetwgst,itp,ita,na_w_itax,ttlamtnet,citmno,users) values ";
            string masterValues = " (@key_pk,@userno,@invtype,@edate,@date,@invoice,@acode,@debit,@credit,@remarks,@gross,@disc,@dscr_p,@expense,@courier,@net,@gstp,@gsta,@gst_amt,@itp,@itpa,@itp_amt,@total,@qty,@users); ";
            string masterInsert = masterColumns + masterValues;

            string ledgerInsert = " insert into ledger(edate,description,details,type,ref,d_acode,d_amt,c_acode,c_amt,pidno,per,posted,entryno) "
                        + " values(@edate,@desc,@det,@type,@ref,@d_acode,@d_amt,@c_acode,@c_amt,@pidno,@per,@posted,@entryno);";

            // The trimmed remarks decorate only the ledger text; the master row stores the
            // untrimmed value read again below.
            var remarks = jsonparam["remarks"].ToString().Trim();


            try
            {
                // Every command below is bound to this one connection and transaction, so a
                // rollback undoes all tables together.
                con = new SqlConnection(cs); con.Open();
                transaction = con.BeginTransaction();
                // On an empty Ledger table the query returns no row, ExecuteScalar gives null and
                // Convert.ToInt32 turns that into 0. All ledger rows of this invoice share the
                // resulting entry number.
                cm = new SqlCommand("select top 1 isnull(entryno,0)+1 from Ledger order by entryno desc;", con, transaction);
                MaxEntry = Convert.ToInt32(cm.ExecuteScalar());

                cm = new SqlCommand(" select top 1 invoice_no from "+ master + " order by invoice_no desc;", con, transaction);
                // The next invoice number is the current highest plus one: a top invoice_no of 57
                // gives 58, and an empty master table gives 0 + 1 = 1.
                MaxInv = Convert.ToInt32(cm.ExecuteScalar())+1;

                cm = new SqlCommand(" select top 1 key_pk from " + master + " order by key_pk desc;", con, transaction);
                // key_pk is computed the same way and inserted explicitly, and the detail rows,
                // stock rows and ledger pidno all use it.
                MaxPk = Convert.ToInt32(cm.ExecuteScalar())+1;
                

                //Master------------------------------
                cm = new SqlCommand(masterInsert, con, transaction);
                cm.Parameters.AddWithValue("key_pk", MaxPk);
                cm.Parameters.AddWithValue("userno", jsonparam["UserId"].ToString());
                cm.Parameters.AddWithValue("invtype", jsonparam["invtype"].ToString());
                cm.Parameters.AddWithValue("edate", jsonparam["edate"].ToString());
                cm.Parameters.AddWithValue("date", jsonparam["edate"].ToString());
                cm.Parameters.AddWithValue("invoice", MaxInv);
                cm.Parameters.AddWithValue("acode", jsonparam["acode"].ToString());
                cm.Parameters.AddWithValue("debit", jsonparam["debit"].ToString());
                cm.Parameters.AddWithValue("credit", jsonparam["credit"].ToString());
                cm.Parameters.AddWithValue("remarks", jsonparam["remarks"].ToString());
                cm.Parameters.AddWithValue("gross", jsonparam["gross"].ToString());
                cm.Parameters.AddWithValue("disc", jsonparam["disc_amt"].ToString());
                // disc_per is converted to decimal here. A non-numeric value throws
                // FormatException, which the SqlException handler below does not catch.
                cm.Parameters.AddWithValue("dscr_p", Convert.ToDecimal(jsonparam["disc_per"].ToString()));
                cm.Parameters.AddWithValue("expense", jsonparam["freight"].ToString());
                cm.Parameters.AddWithValue("courier", jsonparam["courier"].ToString());
                cm.Parameters.AddWithValue("net", jsonparam["net_amt"].ToString());

                cm.Parameters.AddWithValue("gstp", jsonparam["gst_per"].ToString());
                cm.Parameters.AddWithValue("gsta", jsonparam["gst_val"].ToString());
                cm.Parameters.AddWithValue("gst_amt", jsonparam["gstnet"].ToString());
                cm.Parameters.AddWithValue("itp", jsonparam["it_per"].ToString());
                cm.Parameters.AddWithValue("itpa", jsonparam["it_val"].ToString());
                cm.Parameters.AddWithValue("itp_amt", jsonparam["itnet"].ToString());

                cm.Parameters.AddWithValue("total", jsonparam["total"].ToString());
                cm.Parameters.AddWithValue("qty", jsonparam["qty"].ToString());
                // UserId is stored twice: as text in usrno__ and as an integer in users, with
                // DBNull only when the key is absent.
                cm.Parameters.AddWithValue("users", jsonparam["UserId"] == null ? (object)DBNull.Value : Convert.ToInt32(jsonparam["UserId"].ToString()));
                affected = cm.ExecuteNonQuery();

                if (affected > 0)
                {
                    // Each execution runs two statements, the detail insert and its stock insert.
                    // The parameters are declared once with fixed SQL types, and only their values
                    // are reset for each product row.
                    cm = new SqlCommand(detailInsert + ";" + stockInsert, con, transaction);
                    cm.Parameters.Add("key", System.Data.SqlDbType.Int);
                    cm.Parameters.Add("sno", System.Data.SqlDbType.Int);
                    cm.Parameters.Add("item", System.Data.SqlDbType.Int);
                    cm.Parameters.Add("partno", System.Data.SqlDbType.VarChar);
                    cm.Parameters.Add("desc", System.Data.SqlDbType.VarChar);
                    cm.Parameters.Add("qty", System.Data.SqlDbType.Decimal);
                    cm.Parameters.Add("rate", System.Data.SqlDbType.Decimal);
                    cm.Parameters.Add("amt", System.Data.SqlDbType.Decimal);
                    cm.Parameters.Add("disc_rate", System.Data.SqlDbType.Decimal);
                    cm.Parameters.Add("disc_p", System.Data.SqlDbType.Decimal);
                    cm.Parameters.Add("disc", System.Data.SqlDbType.Decimal);
                    cm.Parameters.Add("amount", System.Data.SqlDbType.Decimal);

                    cm.Parameters.Add("edate", System.Data.SqlDbType.DateTime);
                    cm.Parameters.Add("refno", System.Data.SqlDbType.Int);
                    cm.Parameters.Add("type", System.Data.SqlDbType.VarChar);
                    cm.Parameters.Add("rec", System.Data.SqlDbType.Decimal);
                    cm.Parameters.Add("iss", System.Data.SqlDbType.Decimal);
                    cm.Parameters.Add("acode", System.Data.SqlDbType.VarChar);


                    foreach (DataRow dr in ProductT.Rows)
                    {
                        // Every detail and stock row points back to the master through MaxPk, and
                        // the stock row's refno carries MaxInv.
                        cm.Parameters["key"].Value = MaxPk;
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

                        // edate stays a string here and is converted to DateTime by the parameter
                        // when the command runs, so it must be in a format that conversion
                        // accepts.
                        cm.Parameters["edate"].Value = edate;
                        cm.Parameters["refno"].Value = MaxInv;
                        cm.Parameters["type"].Value = Type;
                        cm.Parameters["rec"].Value = Convert.ToDecimal(dr["rec"]);
                        cm.Parameters["iss"].Value = Convert.ToDecimal(dr["iss"]);
                        cm.Parameters["acode"].Value = Convert.ToString(dr["acode"]);

                        // ExecuteNonQuery returns the rows affected by both statements in the
                        // batch, added to the master's count. A product table with no rows leaves
                        // only the master's count.
                        affected += cm.ExecuteNonQuery();
                    }

                    if (affected > 0)
                    {
                        cm = new SqlCommand(ledgerInsert, con, transaction);
                        cm.Parameters.Add("edate", System.Data.SqlDbType.DateTime);
                        cm.Parameters.Add("desc", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("det", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("type", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("ref", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("d_acode", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("d_amt", System.Data.SqlDbType.Decimal);
                        cm.Parameters.Add("c_acode", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("c_amt", System.Data.SqlDbType.Decimal);
                        cm.Parameters.Add("pidno", System.Data.SqlDbType.Int);
                        cm.Parameters.Add("per", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("posted", System.Data.SqlDbType.Int);
                        cm.Parameters.Add("entryno", System.Data.SqlDbType.Int);

                        // Writes one ledger row per input row. All of them share ref = MaxInv,
                        // pidno = MaxPk and entryno = MaxEntry, so together they form a single
                        // entry tied to this invoice.
                        foreach (DataRow dr in Ledger.Rows)
                        {
                            cm.Parameters["edate"].Value = dr["edate"];
                            // A description "Sale" with remarks "cash" is stored as "Sale(cash)".
                            // With empty remarks nothing is appended.
                            cm.Parameters["desc"].Value = dr["description"] + (remarks == ""? "" : "("+ remarks + ")");
                            cm.Parameters["det"].Value = dr["details"] + (remarks == ""? "" : "("+ remarks + ")");
                            cm.Parameters["type"].Value = dr["type"];
                            cm.Parameters["ref"].Value = MaxInv;
                            // Account codes are trimmed so that padding from the client does not
                            // end up in d_acode or c_acode.
                            cm.Parameters["d_acode"].Value = dr["d_acode"].ToString().Trim();
                            cm.Parameters["d_amt"].Value = Convert.ToDecimal(dr["d_amt"]);
                            cm.Parameters["c_acode"].Value = dr["c_acode"].ToString().Trim();
                            cm.Parameters["c_amt"].Value = Convert.ToDecimal(dr["c_amt"]);
                            cm.Parameters["pidno"].Value = MaxPk;
                            cm.Parameters["per"].Value = dr["per"];
                            cm.Parameters["posted"].Value = dr["posted"];
                            cm.Parameters["entryno"].Value = MaxEntry;
                            affected += cm.ExecuteNonQuery();
                        }
                        // The Log row records the new invoice number, the Type value and both user
                        // names, with the fixed remark 'New Entry'.
                        if (affected > 0)
                        {
                            //log-----------------------                   
                            cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values("
                                + "@entry,@type,@edate,@s_user,@l_user,'New Entry','',@users_id)", con, transaction);
                            cm.Parameters.AddWithValue("entry", MaxInv);
                            cm.Parameters.AddWithValue("type", Type);
                            // The log time is the server's local clock in "yyyy-MM-dd HH:mm:ss"
                            // form, independent of the invoice's edate.
                            cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            cm.Parameters.AddWithValue("s_user", S_Sys);
                            cm.Parameters.AddWithValue("l_user", S_User);
                            cm.Parameters.AddWithValue("users_id", UserId);

                            log = cm.ExecuteNonQuery();
                            // The commit happens only here. result takes the invoice number just
                            // assigned, so the caller learns which number the invoice received.
                            if (log > 0) { transaction.Commit(); result = MaxInv; }
                            else { transaction.Rollback(); result = 0; }
                        }
                        else { transaction.Rollback(); result = 0; }
                    }
                    else { transaction.Rollback(); result = 0; }
                }
                else { transaction.Rollback(); result = 0; }

            }
            catch (SqlException ex)
            {
                // The SQL error message is passed to excp, and result keeps its initial 0.
                excp(ex.Message);
              
                transaction.Rollback();
            }
            finally { if (con.State == ConnectionState.Open) { con.Close(); } }

           

            // Returns the new invoice number after a commit, or "0" after a rollback or a caught
            // SqlException.
            return result.ToString();
        }
    }
}
