/*
 * Serves the workshop's inspection order and invoice lookups and records inspection purchase
 * invoices. Every method parses a JSON request and compares its token with app_key. On a mismatch
 * it returns the string "404". Otherwise the lookup methods build one or more SELECT statements,
 * join them into one batch and return whatever IList_GetDataSet makes of it, so result tables
 * follow statement order. Inspection_Invoice_Purchase_Insert writes a purchase invoice master,
 * detail and stock rows, party rows, ledger rows and a log row. It does this inside one
 * SqlTransaction on the class-level con and cm fields and returns the new invoice number, or 0.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Linq;
using System.Web;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace WorkShop_Services
{ 
    public partial class Service1 : IService1
    {
        #region Inspection Purchase
        /// <summary>
        /// GET INSPECTION ORDER
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public string Get_Inspection_Pending_Orders(string json)
        {
            // JObject's indexer gives null for a missing key, so a request without token,
            // invoice_no, id or type throws a NullReferenceException at its ToString call before
            // any query is built.
            JObject obj = JObject.Parse(json);
            string token = obj["token"].ToString().Trim();
            if (token != app_key)
            {
                // The token check answers with the string "404" in the body, not an HTTP status,
                // and no SQL is run.
                return "404";
            }
            else
            {
                string invno = obj["invoice_no"].ToString().Trim();
                string id = obj["id"].ToString().Trim();
                string type = obj["type"].ToString().Trim();
                // For any type other than PI or SI the query stays empty, and that empty string is
                // what gets passed to IList_GetDataSet.
                string query = "";
                // The PI batch yields four tables: order masters, order details, the
                // inspection_master row only while no purchase invoice exists for it, and any
                // purchase invoice masters. Convert.ToInt32 throws a FormatException on a
                // non-numeric id, so only integers reach the SQL text.
                if (type == "PI")
                {
                    query = " " +
                 " select * from Inspection_Orders_Master sm "+
                 " where sm.inspection_id="+ Convert.ToInt32(id)+";" +
                 " select * from Inspection_Order_Detail sd "+
                 " where sd.inspection_id="+ Convert.ToInt32(id)+";" +
                 " select * from inspection_master where id="+ Convert.ToInt32(id)+
                 " and id not in " +
                 " ( select ins_inv.inspection_id  from Inspection_Purchase_Invoice_Master ins_inv ) ";
                 // This fourth SELECT follows the closing parenthesis with no semicolon; T-SQL
                 // still treats it as a separate statement in the batch.
                 query += " select * from Inspection_Purchase_Invoice_Master where inspection_id=" + Convert.ToInt32(id);
                }
                else if (type == "SI")
                {
                    // The SI batch yields five tables. The detail table carries return_qty, which
                    // is the returned quantity per inspection and part, or 0 when nothing was
                    // returned; return rows of 2 and 3 for one part give 5. The inspection row
                    // appears only while no sale invoice exists for it.
                    query = " " +
                 " select * from Inspection_Orders_Master sm " +
                 " where sm.inspection_id=" + Convert.ToInt32(id) + ";" +
                 " select sd.*,isnull(rtn.return_qty,0) as return_qty "+ 
                 " from Inspection_Order_Detail sd "+
                 " left join itemlinked im on im.idno=sd.acitno "+ 
                 " left join (select inspection_id,prtno,sum(qty) as return_qty from Inspection_Purchase_Return_Invoice_Detail "+ 
                 " group by inspection_id,prtno)rtn " +
                 " on rtn.inspection_id=sd.inspection_id and sd.prtno=rtn.prtno " +
                 " where sd.inspection_id=" + Convert.ToInt32(id) + "; " +
                 " select * from inspection_master where id=" + Convert.ToInt32(id) +
                 " and id not in " +
                 " ( select inspection_id  from Inspection_Invoice_Master  ); " +
                 " select * from Inspection_Invoice_Master where inspection_id=" + Convert.ToInt32(id) + ";";
                    // Unlike the statements above, this one uses the trimmed id text directly
                    // rather than its Convert.ToInt32 value. It reports how many purchase invoices
                    // the inspection already has.
                    query += " select COUNT(*) as total from Inspection_Purchase_Invoice_Master where inspection_id = " + id + ";";
                }
                // The returned string is whatever the helper produces for the batch, with one
                // table per statement in the order written.
                string dsJson = IList_GetDataSet(query);
                return dsJson;
            }
        }


        /// <summary>
        /// GET INSPECTION PENDING PART NO
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public string Get_Inspection_Pending_PartNo(string json)
        {
            JObject obj = JObject.Parse(json);
            string token = obj["token"].ToString().Trim();
            if (token != app_key)
            {
                return "404";
            }
            else
            {
                // Returns the order lines of an inspection whose part number has no row yet in
                // Inspection_Purchase_Invoice_Detail for that inspection. By SQL NOT IN rules, a
                // single NULL prtno in the subquery makes the result empty.
                string id = obj["id"].ToString().Trim();
                string cardno = obj["cardno"].ToString().Trim();
                string query = "";
                query = " select * from Inspection_Order_Detail sd " +
                 " where sd.inspection_id=" + Convert.ToInt32(id) +
                 " and prtno not in ( select prtno from Inspection_Purchase_Invoice_Detail " +
                 " where inspection_id=" + Convert.ToInt32(id) + ")";
                // A cardno above 0 narrows the lines to the one order whose key matches key_fk. A
                // cardno of 0 or below keeps the query built above, which covers all orders of the
                // inspection.
                if (Convert.ToInt32(cardno) > 0)
                {
                    query = " select * from Inspection_Order_Detail sd " +
                     " where sd.inspection_id=" + Convert.ToInt32(id) +
                     " and key_fk=" + Convert.ToInt32(cardno) +
                     " and prtno not in ( select prtno from Inspection_Purchase_Invoice_Detail " +
                     " where inspection_id=" + Convert.ToInt32(id) + ")";
                }

                string dsJson = IList_GetDataSet(query);
                return dsJson;
            }
        }


        /// <summary>
        /// GET INSPECTION REFRESH
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public string Get_Inspection_Pending_Refresh(string json)
        {
            JObject obj = JObject.Parse(json);
            string token = obj["token"].ToString().Trim();
            if (token != app_key)
            {
                return "404";
            }
            else
            {
                string id = obj["id"].ToString().Trim();
                // The where text is appended right after the id filter as it stands. It must
                // therefore be empty or begin with a connective such as " and ...", or the SQL
                // will not parse.
                string where = obj["where"].ToString().Trim();
                string query = "";
                query = " select * from Inspection_Order_Detail " +
                 " where inspection_id=" + Convert.ToInt32(id) + where;

                string dsJson = IList_GetDataSet(query);
                return dsJson;
            }
        }

        /// <summary>
        /// GET INSPECTION PRINT
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public string Inspection_Print1(string json)
        {
            // Builds three tables for printing a sale invoice: company name and contact, the
            // invoice lines with inspection, customer, city, user and part origin, and the invoice
            // master with its labour rows.
            JObject obj = JObject.Parse(json);
            string token = obj["token"].ToString().Trim();
            if (token != app_key)
            {
                return "404";
            }
            else
            {
                string query = "  Select name,address,contactno from companysetup;";
                // Doubling each apostrophe keeps invno inside the quoted literal, so O'1 becomes
                // 'O''1'. The left joins keep a master row even when it has no detail lines, with
                // the line columns left null. Lines are sorted by the detail key, aliased sn.
                query = query +
                    "  select im.id,im.ins_date,im.make,im.model,im.chasis_no,im.eng_no,im.reg_no,im.mileage,im.balance,im.tr_type,im.colour,ac.code,   sm.key_pk,u.users_name as users,ac.title as Title,sm.invoice_no as Invno,sm.clkdate as Edate,c.name as City, im.contactno as Contactno,ac.add1,ac.cell1,sm.total_labour as labour, sm.expmnininv as Freight,sm.courier as Courier,sm.gstp,sm.gsta,sd.acitno,sd.prtno,sd.bn,sd.qty,  sd.rate,sd.purchase_rate,sd.profit,sd.key_pk as sn,sd.invdesc,sm.disc as in_disc,sm.dscr_p as inv_dscr_p,sm.prtclar,org.short_code as origin,im.Customer  from Inspection_Invoice_Master sm  left join Inspection_Invoice_Detail sd on sm.key_pk=sd.key_fk   left join inspection_master im on im.id=sm.inspection_id   left join ac on ac.code=sm.acode left join City c on c.code=ac.city_code  " +
                    "left join users u on u.users=sm.userno   left join itemlinked it on it.idno=sd.acitno   left join origin org on org.code=it.origin   where sm.invoice_no='"+ obj["invno"].ToString().Replace("'", "''") + "' order by sn;";


                // Left-joining labour returns the master once per labour row, or once with null
                // labour columns when there is none.
                query += " select * from Inspection_Invoice_Master sm left join inspection_invoice_labour sd on sm.key_pk=sd.key_fk where sm.invoice_no='"+ obj["invno"].ToString().Replace("'", "''") + "'";
                string dsJson = IList_GetDataSet(query);

                return dsJson;

            }

        }


        /// <summary>
        /// GET Inspection Invoice
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public string Get_Inspection_Invoice(string json)
        {
            JObject obj = JObject.Parse(json);
            string token = obj["token"].ToString().Trim();
            if (token != app_key)
            {
                return "404";
            }
            else
            {
                // The invoice number is trimmed, its apostrophes are doubled and it is wrapped in
                // quotes once here, so every statement below compares against the same literal.
                string invno = "'" + obj["invoice_no"].ToString().Trim().Replace("'", "''") + "'";
                string mas = "inspection_Invoice_Master";
                string det = "inspection_Invoice_Detail";
                string lbr = "inspection_invoice_labour";
                string inspection = "inspection_master";
                string exists= "Inspection_Purchase_Invoice_Master";
                string query = "";
                // Each statement starts as a bare SELECT here; the matching where clause is
                // appended to it further down.
                string master = " select sm.* from " + mas + " sm  ";
                string detail = " select sd.* from " + det + " sd " +
                              " inner join " + mas + " sm on sm.key_pk=sd.key_fk ";
                string labour = " select  sd.* from " + lbr + " sd " +
                              " inner join " + mas + " sm on sm.key_pk=sd.key_fk ";
                string fetch_pending_pi = " select im.* from "+ inspection + " im " +
                    " inner join " + mas + " inv on inv.inspection_id=im.id ";
                // Counts purchase invoices for the inspection that this sale invoice belongs to.
                // top 1 picks a single inspection id if several masters share the number. If no
                // sale invoice matches, the subquery is empty and the count is 0.
                string exits = " select COUNT(*) as total from "+ exists +" im" + 
                    " where  inspection_id in ( select top 1 inspection_id from "+mas+" where invoice_no="+invno+");";

                master += " where sm.invoice_no=" + invno + ";";
                detail += " where sm.invoice_no=" + invno + "  order by sd.key_pk ;";
                labour += " where sm.invoice_no=" + invno + "  order by sd.id ;";
                fetch_pending_pi += " where inv.invoice_no=" + invno + ";";
               
                // The batch gives five tables in this order: master, detail by key_pk, labour by
                // id, linked inspection row, purchase invoice count.
                query = master + detail + labour + fetch_pending_pi+ exits;
                string PiJson = IList_GetDataSet(query);

                return PiJson;
            }
        }


       /// <summary>
       /// FIND INSPECTION INVOICE
       /// </summary>
       /// <param name="json"></param>
       /// <returns></returns>
        public string Find_Inspection_Invoice(string json)
        {
            JObject obj = JObject.Parse(json);
            string token = obj["token"].ToString().Trim();
            if (token != app_key)
            {
                return "404";
            }
            else
            {
                string invoice_no = obj["invoice_no"].ToString().Trim();
                // Each filter below is added only when its field is a non-empty string. An absent
                // key throws instead, because JObject's indexer returns null for it.
                string where = "";
                // The test uses the untrimmed value, so an invoice_no of only spaces still adds a
                // filter. The filter compares invoice_no with the inspection's vno column.
                if(obj["invoice_no"].ToString() != "")
                { where = where + " and sm.vno='" + obj["invoice_no"].ToString().Replace("'", "''") + "'"; }
                if (obj["vn_number"].ToString() != "")
                { where = where + " and sm.chasis_no='" + obj["vn_number"].ToString().Replace("'", "''") + "' "; }
                // Casting ins_date to Date drops the time, so both the from and to bounds are
                // inclusive whole days.
                if (obj["from"].ToString() != "")
                { where = where + " and cast(sm.ins_date as Date)>='" + obj["from"].ToString().Replace("'", "''") + "'"; }
                if (obj["to"].ToString() != "")
                { where = where + " and cast(sm.ins_date as Date)<='" + obj["to"].ToString().Replace("'", "''") + "'"; }
                // Phone is trimmed on the request side and LTRIM/RTRIM trims the column, so
                // padding on either side does not block a match.
                if (obj["phone"].ToString().Trim() != "")
                { where = where + " and LTRIM(RTRIM(sm.contactno))='" + obj["phone"].ToString().Trim().Replace("'", "''") + "'"; }
                if (obj["acode"].ToString() != "")
                { where = where + " and ac.code='" + obj["acode"].ToString().Replace("'", "''") + "'"; }

                // Lists inspections with the customer title, any sale invoice number and net
                // amount, and total credits posted to General_Journal as paid; journal credits of
                // 500 and 250 give 750. isnull turns missing invoices or payments into 0. The
                // inner join to ac drops inspections whose acode has no account row, and an
                // inspection with two invoice masters appears twice.
                string detail = " select sm.*,ac.title,im.invoice_no,im.key_pk,isnull(im.ttlamtnet,0) as inv_amount,isnull(gj.paid,0) as paid from inspection_master sm " +
                    " left join Inspection_Invoice_Master im on sm.id = im.inspection_id " +
                    " left join(select insp_id,sum(cramt) as paid from General_Journal where insp_id is not null group by insp_id) gj on gj.insp_id = sm.id " +
                       " inner join ac on ac.code=sm.acode  where sm.id is not null " + where;
                string dsJson = IList_GetDataSet(detail);
                return dsJson;
            }
        }


        /// <summary>
        /// LOAD INSPECTION PURCCHASE
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public string Load_Inspection_Purchase(string json)
        {
            JObject obj = JObject.Parse(json);
            // The token is not trimmed here, unlike the other methods, so surrounding spaces fail
            // the check.
            string token = obj["token"].ToString();
            if (token != app_key)
            {
                return "404";
            }
            else
            {
                string lst_json = "";
                // insp_id must hold an integer or Convert.ToInt32 throws.
                int inspection_id = Convert.ToInt32(obj["insp_id"].ToString());
                // Without an inspection, only the list of all purchase invoice numbers, newest key
                // first, is returned before the account list.
                string s_query = " Select invoice_no from Inspection_Purchase_Invoice_Master Order By Key_pk desc;";
                if (inspection_id > 0)
                {
                    s_query = "  Select invoice_no from Inspection_Purchase_Invoice_Master " +
                        "  where  inspection_id=" + inspection_id + " Order By Key_pk desc;";

                    // Per order of the inspection, Parts counts the detail rows with a non-null
                    // qty whose part has not been purchased yet; it counts rows, it does not add
                    // quantities. Orders with no such part drop out because of the inner join.
                    s_query += " select distinct sm.key_pk,sm.invoice_no,sm.clkdate,count(sd.qty) as Parts from Inspection_Orders_Master sm " +
                   " inner join Inspection_Order_Detail sd on sm.key_pk=sd.key_fk " +
                   " where sm.inspection_id= " + inspection_id + " and sd.prtno not in (" +
                   " select prtno from Inspection_Purchase_Invoice_Detail " +
                   " where inspection_id=" + inspection_id + ") group by sm.key_pk,sm.invoice_no,sm.clkdate ";

                }
                // The list of accounts of type Child is appended in both cases, so the result has
                // two tables when insp_id is 0 or less and three when it is above 0.
                s_query = s_query + " Select  title,code,iden from ac where type='Child'  order by title;";

                lst_json = IList_GetDataSet(s_query);
                return lst_json;
            }
        }

        /// <summary>
        /// INSPECTION INVOICE PURCHASE INSERT
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public string Inspection_Invoice_Purchase_Insert(string json)
        {
            JObject obj = JObject.Parse(json);
            string tkn = obj["token"].ToString();
            if (tkn != app_key)
            {
                return "404";
            }
            else
            {
                // Child, Ledger and Party arrive as JSON arrays. Json.NET turns each into a
                // DataTable whose column types it infers from the data.
                System.Data.DataTable det = (System.Data.DataTable)JsonConvert.DeserializeObject(obj["Child"].ToString(), typeof(System.Data.DataTable));
                System.Data.DataTable led = (System.Data.DataTable)JsonConvert.DeserializeObject(obj["Ledger"].ToString(), typeof(System.Data.DataTable));
                System.Data.DataTable party = (System.Data.DataTable)JsonConvert.DeserializeObject(obj["Party"].ToString(), typeof(System.Data.DataTable));
                string usr = obj["User"].ToString();
                string system = obj["System"].ToString();
                string usri = obj["UserId"].ToString();
                string typ = obj["Type"].ToString();
                string entry_date = obj["edate"].ToString();
                int result = 0, log_rows = 0, rows = 0;
                int invoice_no = 0, key_pk=0, ent=0;
                string msg = "";
                SqlTransaction transaction = null;
                // The master and detail table names come from the request and lose every character
                // that is not a word character or a dot, so "a b;c" becomes "abc" before being
                // placed in SQL text.
                string master = Regex.Replace(Convert.ToString(obj["Master"]), @"[^\w.]", "");
                string detail = Regex.Replace(Convert.ToString(obj["Detail"]), @"[^\w.]", "");
                string s_query = " insert into " + master + "(key_pk,clkdate,date,invoice_no,prtclar," +
                    "citmno,userno,amtgrs,inspection_id,ent_no) values ";
                string v_query = " (@key_pk,@edate,@date,@invoice,@remarks,@qty,@users,@gross,@inspect_id,@ent_no); ";
                string master_query = s_query + v_query;
                // The detail insert ends with Select Scope_identity(), and it is sent with the
                // stock insert in one command. The stock row's cidno therefore takes the identity
                // value just created for its detail row.
                string detail_query = " insert into " + detail + "(key_fk,acode,c_code,acitno,prtno,bn," +
                    "invdesc,qty,rate,disc,disc_rate,amount,inspection_id) values " +
                    " (@key,@acode,@c_code,@item,@partno,@brand,@desc,@qty,@rate,@disc,@disc_rate,@amount,@inspect_id); Select Scope_identity() as code;";
                string s_query_party = " Insert into Inspection_Purchase_Invoice_Detail_Party" +
                    "(key_fk,acode,gross,disc,disc_per,net_amount) " +
                    "values (@key_fk,@acode,@gross,@disc,@disc_per,@net_amount)";
                string s_query_led = " insert into ledger(edate,description,details,type,ref,mrd,d_acode,d_amt,c_acode,c_amt,pidno,per,posted,entryno) " +
                    " values(@edate,@desc,@det,@type,@ref,@mrd,@d_acode,@d_amt,@c_acode,@c_amt,@pidno,@per,@posted,@entryno);";

                string s_query_stk = "  insert into stock(pidno,cidno,edate,refno,estatus,product,partno,description,rec,iss,rate,gross_amount,disc_rate,disc,net_amount,acode,inspect_id) " +
                    "  values (@key,(select SCOPE_IDENTITY()),@edate,@refno,@type,@item,@partno,@desc,@rec,@iss,@rate,@amt,@disc_rate,@disc,@amount,@acode,@inspect_id)";

                // The trimmed remarks are used for ledger text, while the master row stores the
                // untrimmed remarks value.
                string remarks = obj["remarks"].ToString().Trim();
                try
                {
                    // con and cm are shared class fields; each using block disposes the object it
                    // was given.
                    using (con = new SqlConnection(cs))
                    {
                        con.Open();
                        // Every statement below runs in this one transaction, so a rollback
                        // removes the master, detail, stock, party, ledger and log rows together.
                        transaction = con.BeginTransaction();
                        // The next entry number is the highest ledger entryno plus 1. On an empty
                        // Ledger, ExecuteScalar returns null and Convert.ToInt32 turns that into
                        // 0, so ent becomes 0 rather than 1.
                        using (cm = new SqlCommand(" select top 1 isnull(entryno,0)+1 from Ledger order by entryno desc;", con, transaction))
                        {
                            ent = Convert.ToInt32(cm.ExecuteScalar());
                        }
                        // The new invoice number is the highest existing one plus 1, for example
                        // 57 gives 58. An empty table gives null, which converts to 0, so the
                        // first invoice is 1.
                        using (cm = new SqlCommand(" select top 1 invoice_no from " + master + " order by invoice_no desc;", con, transaction))
                        {
                            invoice_no = Convert.ToInt32(cm.ExecuteScalar()) + 1;
                        }
                        // key_pk is chosen the same way, highest plus 1, and links the detail,
                        // stock, party and ledger rows to this master.
                        using (cm = new SqlCommand(" select top 1 key_pk from " + master + " order by key_pk desc;", con, transaction))
                        {
                            key_pk = Convert.ToInt32(cm.ExecuteScalar()) + 1;
                        }
                        using (cm = new SqlCommand(master_query, con, transaction))
                        {
                            // AddWithValue passes most master values as strings, including the
                            // dates, qty and gross. SQL Server must convert them to the column
                            // types. The request's qty goes into the citmno column.
                            cm.Parameters.AddWithValue("key_pk", key_pk);
                            cm.Parameters.AddWithValue("users", obj["UserId"].ToString());
                            cm.Parameters.AddWithValue("edate", obj["edate"].ToString());
                            cm.Parameters.AddWithValue("date", obj["edate"].ToString());
                            cm.Parameters.AddWithValue("invoice", invoice_no);
                            cm.Parameters.AddWithValue("remarks", obj["remarks"].ToString());
                            cm.Parameters.AddWithValue("qty", obj["qty"].ToString());
                            cm.Parameters.AddWithValue("gross", obj["gross"].ToString());
                            cm.Parameters.AddWithValue("inspect_id", obj["inspect_id"].ToString());
                            cm.Parameters.AddWithValue("ent_no", ent);
                            rows = cm.ExecuteNonQuery();
                        }

                        // If the master insert affects no row, the whole transaction is rolled
                        // back and 0 is returned.
                        if (rows > 0)
                        {
                            // One command holding both inserts is prepared once with typed
                            // parameters and run once per Child row. edate is shared with the
                            // stock insert. An empty Child array inserts no lines but does not
                            // stop the save.
                            using (cm = new SqlCommand(detail_query + ";" + s_query_stk, con, transaction))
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
                                foreach (System.Data.DataRow dr in det.Rows)
                                {
                                    cm.Parameters["key"].Value = key_pk;
                                    // An item of 0 is stored as NULL rather than 0, and an empty
                                    // part number is likewise stored as NULL.
                                    cm.Parameters["item"].Value = Convert.ToInt32(dr["item"]) == 0 ? (object)DBNull.Value : Convert.ToInt32(dr["item"]);
                                    cm.Parameters["acode"].Value = Convert.ToString(dr["acode"]);
                                    // Every line receives the same credit account code, taken from
                                    // the request rather than from the row.
                                    cm.Parameters["c_code"].Value = Convert.ToString(obj["credit"]);
                                    cm.Parameters["partno"].Value = (Convert.ToString(dr["partno"]) == string.Empty) ? DBNull.Value : (object)Convert.ToString(dr["partno"]);
                                    cm.Parameters["brand"].Value = Convert.ToString(dr["brand"]);
                                    cm.Parameters["desc"].Value = Convert.ToString(dr["desc"]);
                                    cm.Parameters["qty"].Value = Convert.ToDecimal(dr["qty"]);
                                    cm.Parameters["rate"].Value = Convert.ToDecimal(dr["rate"]);
                                    cm.Parameters["disc"].Value = Convert.ToDecimal(dr["disc"]);
                                    cm.Parameters["disc_rate"].Value = Convert.ToDecimal(dr["disc_rate"]);
                                    cm.Parameters["amount"].Value = Convert.ToDecimal(dr["amount"]);
                                    cm.Parameters["inspect_id"].Value = Convert.ToInt32(obj["inspect_id"].ToString());

                                    cm.Parameters["edate"].Value = entry_date;
                                    cm.Parameters["refno"].Value = invoice_no;
                                    cm.Parameters["type"].Value = typ;
                                    // Each line is booked in stock as received, with iss left
                                    // NULL. amt is qty times rate, so qty 3 at rate 150 gives 450,
                                    // while amount keeps the row's own value.
                                    cm.Parameters["rec"].Value = Convert.ToDecimal(dr["qty"]);
                                    cm.Parameters["iss"].Value = DBNull.Value;
                                    cm.Parameters["amt"].Value = Convert.ToDecimal(dr["qty"]) * Convert.ToDecimal(dr["rate"]);

                                    cm.Parameters["acode"].Value = Convert.ToString(dr["acode"]);
                                    rows = cm.ExecuteNonQuery();
                                }
                            }

                            using (cm = new SqlCommand(s_query_party, con, transaction))
                            {
                                // rows is reset here, so the check after this loop depends only on
                                // the party inserts. The result of the detail loop does not affect
                                // it.
                                rows = 0;
                                cm.Parameters.Add("key_fk", SqlDbType.Int);
                                cm.Parameters.Add("acode", SqlDbType.VarChar);
                                cm.Parameters.Add("gross", SqlDbType.Decimal);
                                cm.Parameters.Add("disc", SqlDbType.Decimal);
                                cm.Parameters.Add("disc_per", SqlDbType.Decimal);
                                cm.Parameters.Add("net_amount", SqlDbType.Decimal);

                                foreach (System.Data.DataRow dr in party.Rows)
                                {
                                    cm.Parameters["key_fk"].Value = key_pk;
                                    cm.Parameters["acode"].Value = dr["acode"].ToString();
                                    // N0 rounds to a whole number and formats it with the current
                                    // culture's group separators before the Decimal parameter gets
                                    // it; 12345.6 becomes "12,346". disc_per keeps its fractions.
                                    cm.Parameters["gross"].Value = Convert.ToDecimal(dr["gross"].ToString()).ToString("N0");
                                    cm.Parameters["disc"].Value = Convert.ToDecimal(dr["disc"].ToString()).ToString("N0");
                                    cm.Parameters["disc_per"].Value = Convert.ToDecimal(dr["disc_per"].ToString());
                                    cm.Parameters["net_amount"].Value = Convert.ToDecimal(dr["net_amount"].ToString()).ToString("N0");
                                    rows = cm.ExecuteNonQuery();
                                }
                            }
                            // rows holds the result of the last party insert. An empty Party array
                            // leaves it at 0, which rolls back the whole invoice.
                            if (rows > 0)
                            {
                                using (cm = new SqlCommand(s_query_led, con, transaction))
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

                                    // Each ledger row is tied to the invoice through ref (invoice
                                    // number) and pidno (key_pk), and all of them share the entry
                                    // number ent. Non-empty remarks are appended in brackets, so
                                    // "Purchase" with remarks "urgent" becomes "Purchase(urgent)".
                                    foreach (System.Data.DataRow dr in led.Rows)
                                    {

                                        cm.Parameters["edate"].Value = dr["edate"];
                                        cm.Parameters["desc"].Value = dr["description"] + (remarks == "" ? "" : "(" + remarks + ")");
                                        cm.Parameters["det"].Value = dr["details"] + (remarks == "" ? "" : "(" + remarks + ")");
                                        cm.Parameters["type"].Value = dr["type"];
                                        cm.Parameters["ref"].Value = invoice_no;
                                        cm.Parameters["mrd"].Value = dr["mrd"];
                                        cm.Parameters["d_acode"].Value = dr["d_acode"].ToString().Trim();
                                        cm.Parameters["d_amt"].Value = Convert.ToDecimal(dr["d_amt"]);
                                        cm.Parameters["c_acode"].Value = dr["c_acode"].ToString().Trim();
                                        cm.Parameters["c_amt"].Value = Convert.ToDecimal(dr["c_amt"]);
                                        cm.Parameters["pidno"].Value = key_pk;
                                        cm.Parameters["per"].Value = dr["per"];
                                        cm.Parameters["posted"].Value = dr["posted"];
                                        cm.Parameters["entryno"].Value = ent;
                                        // rows keeps the party count and adds each ledger insert
                                        // to it.
                                        rows += cm.ExecuteNonQuery();


                                    }
                                }
                                if (rows > 0)
                                {
                                    // One log row records the invoice number, type, server local
                                    // time, system and user, with the fixed remark 'New Entry'.
                                    using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(@log_entry,@log_type,@log_date,@s_user,@l_user,'New Entry','',@users_id)", con, transaction))
                                    {
                                        cm.Parameters.AddWithValue("log_entry", invoice_no);
                                        cm.Parameters.AddWithValue("log_type", typ);
                                        cm.Parameters.AddWithValue("log_date", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                        cm.Parameters.AddWithValue("s_user", system);
                                        cm.Parameters.AddWithValue("l_user", usr);
                                        cm.Parameters.AddWithValue("users_id", usri);
                                        log_rows = cm.ExecuteNonQuery();
                                    }
                                    // The transaction is committed only once the log row is
                                    // written. The invoice number becomes the result; otherwise
                                    // everything is rolled back and 0 is returned.
                                    if (log_rows > 0)
                                    {
                                        transaction.Commit();
                                        result = invoice_no;
                                    }
                                    else
                                    {
                                        transaction.Rollback(); result = 0;
                                    }
                                }
                                else
                                {
                                    transaction.Rollback(); result = 0;
                                }
                            }
                            else
                            {
                                transaction.Rollback(); result = 0;
                            }
                        }
                        else
                        {
                            transaction.Rollback(); result = 0;
                        }
                    }
                }
                catch (SqlException ex)
                {
                    // Only SqlException is caught. The message goes to excp and result stays 0.
                    // The using block has already disposed con, and SQL Server rolls back a
                    // transaction left uncommitted when its connection closes. Any other
                    // exception, such as a FormatException from Convert, passes to the caller.
                    excp(ex.Message); msg = ex.Message;
                }
                finally
                {
                    // This closes the connection only if it is still open.
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                // The caller receives the new invoice number as text when the save commits, and
                // "0" otherwise.
                return result.ToString();
            }
        }
        #endregion
    }

}
