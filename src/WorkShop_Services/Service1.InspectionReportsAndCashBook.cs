/*
 * Serves inspection reports and cash book vouchers. Every public method here parses a JSON
 * request, compares its token with app_key, and answers "404" when they differ. The report methods
 * build SQL text from the request fields. String filters go through SqlLiteral and integer ids
 * through Convert.ToInt32; the whole batch then goes to IList_GetDataSet and that string is
 * returned. The two cash book methods open their own connection in con and write master, detail
 * and Log rows inside one transaction. They return the voucher number on commit and "0" otherwise.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web.Hosting;
using System.Web;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' SQL literal without
        /// ending it early, e.g. a'b becomes a''b. A null value yields an empty string, so a
        /// missing value compares as ''. Only values placed between quotes are handled this way.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        #region " Inspection Report Load Ledger By Id"
        /// <summary>
        /// Gathers every record linked to one inspection into a single multi-statement batch and
        /// returns the string that IList_GetDataSet produces for it.
        /// </summary>
        public string Inspection_Ledger(string json)
        {
            JObject jObj = JObject.Parse(json);
            string token = jObj["token"].ToString();
            if (token.Trim() != app_key)
            {
                return "404";
            }
            else
            {
                // Convert.ToInt32 means only a number reaches the SQL text below. A request id
                // that is not an integer throws here, before any query runs.
                int id = Convert.ToInt32(jObj["id"].ToString());

                // type decides how id is read. PI, IR, SI and PO mean id is the key_pk of that
                // document, so it is replaced by the document's inspection_id. Any other type,
                // including an empty one, keeps id as the inspection id itself.
                string type = jObj["type"].ToString().Trim();
                // Each branch looks up one master table: PI uses
                // Inspection_Purchase_Invoice_Master, IR the purchase return master, SI
                // Inspection_Invoice_Master and PO Inspection_Orders_Master. The type strings
                // differ, so at most one branch runs.
                if (type == "PI")
                {
                    id = IList_ExecuteScalerValue("SELECT inspection_id FROM Inspection_Purchase_Invoice_Master WHERE key_pk=" + id);
                }
                if (type == "IR")
                {
                    id = IList_ExecuteScalerValue("SELECT inspection_id FROM Inspection_Purchase_Return_Invoice_Master WHERE key_pk=" + id);
                }

                if (type == "SI")
                {
                    id = IList_ExecuteScalerValue("SELECT inspection_id FROM Inspection_Invoice_Master WHERE key_pk=" + id);
                }
                if (type == "PO")
                {
                    id = IList_ExecuteScalerValue("SELECT inspection_id FROM Inspection_Orders_Master WHERE key_pk=" + id);
                }

                // Filled with the IList_GetDataSet result below. The empty value is never returned
                // on its own.
                string jsonstring = "";
                // Physical root of the application, spliced into the image query so each url
                // column comes back as this path followed by the stored url. For example, a root
                // ending in a backslash and a stored url img\1.jpg yield the root joined with
                // img\1.jpg.
                String loc = System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath;

                // Fourteen statements run as one batch, and their result sets come back in the
                // order written. They are: the inspection header; distinct categories; parameter
                // rows with status and remarks; images; the whole ac table; order lines with
                // category and requester and approver names; invoice header and lines; labour;
                // purchase invoice lines and parties; journal payments; purchase return lines and
                // parties. Adding or removing a statement shifts the position of every later set.
                // The left joins keep order lines whose category or user is missing, and isnull
                // reports those ids as 0.
                String sql = " Select * from inspection_master where id=" + id + "; " +
                             "select distinct im.inspection_master,ic.name from inspection_detail im inner join inspection_category ic on im.inspection_master=ic.id where im.pidno=" + id + " order by im.inspection_master; " +
                             "select im.inspection_master,im.inpection_parameter,ic.name,im.istatus,im.remarks from inspection_detail im inner join inspection_parameter ic on im.inpection_parameter=ic.id where im.pidno=" + id + " order by im.id; " +
                             "Select id,inspection_id,('" + loc + "' +url) as url,name from inspection_images where inspection_id=" + id + " order by id ; " +
                             "select * from ac;" +
                              " select sm.*,sd.*,sm.key_pk as keys,sd.key_pk as rowno," +
                              " isnull(cat.id,0) as category_id,cat.name as cat_name," +
                              " isnull(req.USERS,0) as req_id,req.USERS_NAME as req_name," +
                              " isnull(appr.USERS,0) as approved_id,appr.USERS_NAME as approved_name" +
                              " from Inspection_Orders_Master sm" +
                              " inner join Inspection_Order_Detail sd on sm.key_pk = sd.key_fk" +
                              " left join inspection_category cat on cat.id = sd.cat_id" +
                              " left join USERS req on req.USERS = sd.req_by" +
                              " left join USERS appr on appr.USERS = sd.approved_by" +
                              " where sm.inspection_id=" + id + "" +
                              "" +
                              "  order by sd.key_pk ; " +
                              " select sm.*,ac.title from Inspection_Invoice_Master sm inner join ac on ac.code=sm.acode where inspection_id=" + id + "" +
                              "; select sd.* from Inspection_Invoice_Detail sd  where inspection_id=" + id + "" +
                              "; select  * from inspection_invoice_labour  where insp_id=" + id + "" +
                              "; select sd.* from Inspection_Purchase_Invoice_Detail sd where inspection_id= " + id + "" +
                              "; select im.*,ac.title from Inspection_Purchase_Invoice_Detail_Party im inner join Inspection_Purchase_Invoice_Master sm on sm.key_pk=im.key_fk inner join ac on ac.code = im.acode  where sm.inspection_id=" + id + ";" +
                              "  Select im.*,ac2.title as customer_title,gj.gjno as General_No,ac.title as Debit,ac1.title as Credit,gj.dramt as Amount  " +
                              " From inspection_master im   " +
                              " inner join General_Journal gj on gj.insp_id=im.id " +
                              " inner join ac ac2 on ac2.code=im.acode  " +
                              " inner join ac on ac.code = gj.d_acode  " +
                              " inner join ac ac1 on ac1.code = gj.c_acode  " +
                              " where gj.insp_id =" + id + "; " +
                              "select sd.* from Inspection_Purchase_Return_Invoice_Detail sd where inspection_id= " + id + "" +
                              "; select im.*,ac.title from Inspection_Purchase_Return_Invoice_Detail_Party im inner join Inspection_Purchase_Return_Invoice_Master sm on sm.key_pk=im.key_fk inner join ac on ac.code = im.acode  where sm.inspection_id=" + id + ";";

                jsonstring = IList_GetDataSet(sql);
                return jsonstring;
            }
        }
        #endregion

        #region "Report Vehicle Inspectin"
        /// <summary>
        /// Returns four result sets in this order: distinct chassis numbers, code and title of ac
        /// rows whose type is 'Child' sorted by title, distinct registration numbers, and distinct
        /// contact numbers. DISTINCT groups all NULL values into one row per list.
        /// </summary>
        public string Vehicle_Report_Load(string json)
        {
            JObject jObj = JObject.Parse(json);
            string token = jObj["token"].ToString();
            if (token.Trim() != app_key)
            {
                return "404";
            }
            else
            {
                String sql = " select distinct chasis_no from inspection_master; " +
                             "select code,title from ac where type='Child' order by title; " +
                             "select distinct reg_no from inspection_master; " +
                             "select distinct contactno from inspection_master;";

                return IList_GetDataSet(sql);
            }
        }

        /// <summary>
        /// Builds a two-part vehicle report: totals per chassis, then one row per inspection, both
        /// filtered by the same optional request fields.
        /// </summary>
        public string Report_Vehicle_Inspection(string json)
        {
            JObject jObj = JObject.Parse(json);
            string token = jObj["token"].ToString();
            if (token.Trim() != app_key)
            {
                return "404";
            }
            else
            {
                // cla starts as a space and gathers AND conditions. having stays empty unless a
                // Paid or Unpaid status sets it.
                string sql = "  ";
                string cla = " ";
                string having = "";
                // Each non-empty field adds one condition after "where im.chasis_no is not null"
                // in both queries. An empty field adds nothing, so an all-empty request covers
                // every inspection that has a chassis number. Both sides are cast to DATE, so the
                // from and to days are included whole, e.g. from 2 to 2 matches any time on day 2.
                if (jObj["from"].ToString() != string.Empty)
                {
                    cla += " and CAST(im.ins_date AS DATE) >= CAST( '" + SqlLiteral(jObj["from"].ToString()) + "' AS DATE) ";
                }
                if (jObj["to"].ToString() != string.Empty)
                {
                    cla += " AND CAST(im.ins_date AS DATE) <= CAST( '" + SqlLiteral(jObj["to"].ToString()) + "' AS DATE) ";
                }
                // The id field filters on im.vno, not on im.id.
                if (jObj["id"].ToString() != string.Empty)
                {
                    cla += " and im.vno='" + SqlLiteral(jObj["id"].ToString().Trim()) + "' ";
                }
                // Only phone is trimmed before its emptiness test. For vn_num, reg and acode, a
                // value made only of spaces passes the test, is then trimmed to '', and adds a
                // condition that matches only blank stored values.
                if (jObj["vn_num"].ToString() != string.Empty)
                {
                    cla += " and LTRIM(RTRIM(im.chasis_no))='" + SqlLiteral(jObj["vn_num"].ToString().Trim()) + "'";
                }
                if (jObj["reg"].ToString() != string.Empty)
                {
                    cla += " and LTRIM(RTRIM(im.reg_no))='" + SqlLiteral(jObj["reg"].ToString().Trim()) + "'";
                }
                if (jObj["phone"].ToString().Trim() != "")
                {
                    cla += " and LTRIM(RTRIM(im.contactno))='" + SqlLiteral(jObj["phone"].ToString().Trim()) + "'";
                }
                // Only the exact values Paid and Unpaid change the query; any other status adds no
                // filter. Due is balance plus invoice total minus journal credits. For example,
                // balance 100, invoice 250 and credits 350 give 100+250-350 = 0, which counts as
                // Paid. The row-level test goes into cla, so it also narrows the first summary
                // query. having is appended only to the second query.
                if (jObj["status"].ToString() != string.Empty)
                {
                    if (jObj["status"].ToString() == "Paid")
                    {
                        cla = cla + " and ( (isnull(im.balance,0))+(isnull(sale.Invoice_Amount,0))-(isnull(gj.cramt,0)) )=0";
                        having = " having( sum(isnull(im.balance,0))+sum(isnull(sale.Invoice_Amount,0))-sum(isnull(gj.cramt,0)) )=0";
                    }
                    if (jObj["status"].ToString() == "Unpaid")
                    {
                        cla = cla + " and ((isnull(im.balance,0))+(isnull(sale.Invoice_Amount,0))-(isnull(gj.cramt,0)) )!=0";
                        having = " having ( sum(isnull(im.balance,0))+sum(isnull(sale.Invoice_Amount,0))-sum(isnull(gj.cramt,0)) )!=0";
                    }
                }
                // Compares the trimmed ac.code reached through im.acode. An inspection whose acode
                // has no ac row has a NULL ac.code, so this filter drops it.
                if (jObj["acode"].ToString() != string.Empty)
                {
                    cla += " and LTRIM(RTRIM(ac.code))='" + SqlLiteral(jObj["acode"].ToString().Trim()) + "'";
                }

                // First result set: one row per chassis with its vehicle details, summed over all
                // matching inspections. Invoice totals, journal credits and purchase amounts are
                // pre-aggregated per inspection in derived tables, so each joins as one row. For
                // example, two invoices of 100 and 50 join as a single 150. count(*) therefore
                // gives the number of inspections as long as the vehicle join finds at most one
                // vin. The Discount column reports im.paid.
                sql = " select im.chasis_no as [Vn_Number],vh.engno as [Engine_No],vh.regno as [Reg_No],vh.model as [Model],vh.Maker, " +
                      " count(*) as [No_Of_Inspection],sum(isnull(pu.pu_amount,0)) as Pu_Amount,sum(isnull(im.charges, 0)) as [Charges],sum(isnull(im.paid, 0)) as [Discount], " +
                      " sum(isnull(im.balance, 0)) as [Balance],sum(isnull(sale.Invoice_Amount, 0)) as Invoice,sum(isnull(gj.cramt, 0)) as Paid," +
                      " sum(isnull(im.balance,0))+sum(isnull(sale.Invoice_Amount,0))-sum(isnull(gj.cramt,0)) as [Due] " +
                      " from inspection_master im " +
                      " left join vehicle vh on vh.vin = im.chasis_no " +
                      " left join (select inspection_id,sum(ttlamtnet) as invoice_amount from Inspection_Invoice_Master group by inspection_id)sale on sale.inspection_id = im.id " +
                      " left join(select insp_id,sum(isnull(cramt, 0)) as cramt from General_Journal where insp_id is not null group by insp_id) gj on gj.insp_id = im.id " +
                      " left join (select inspection_id,sum(purchase_rate*qty) as pu_amount from Inspection_Invoice_Detail group by inspection_id)pu on pu.inspection_id=im.id" +
                      " left join ac on ac.code=im.acode " +
                      " where im.chasis_no is not null " + cla + " " +
                      " group by im.chasis_no,vh.engno,vh.RegNo,vh.model,vh.maker;";

                // Second result set: the same money columns per inspection, grouped on im.id with
                // its descriptive columns, plus the optional having clause, ordered by inspection
                // date. Each derived table gives one row per inspection, so No_Of_Inspection here
                // counts rows produced by the vehicle join for that inspection.
                sql = sql +
                        " select im.id,im.vno as [Insp_No],im.ins_date as [Insp_Date],ac.Title,im.customer,im.chasis_no as [Vn_Number],vh.engno as [Engine_No],vh.regno as [Reg_No],vh.model as [Model],vh.Maker, " +
                        " count(*) as [No_Of_Inspection],sum(isnull(pu.pu_amount,0)) as Pu_Amount,sum(isnull(im.charges, 0)) as [Charges],sum(isnull(im.paid, 0)) as [Discount], " +
                        " sum(isnull(im.balance, 0)) as [Balance],sum(isnull(sale.Invoice_Amount, 0)) as Invoice,sum(isnull(gj.cramt, 0)) as Paid," +
                        " sum(isnull(im.balance,0))+sum(isnull(sale.Invoice_Amount,0))-sum(isnull(gj.cramt,0)) as [Due],im.contactno " +
                        " from inspection_master im " +
                        " left join vehicle vh on vh.vin = im.chasis_no " +
                        " left join (select inspection_id,sum(ttlamtnet) as invoice_amount from Inspection_Invoice_Master group by inspection_id)sale on sale.inspection_id = im.id " +
                        " left join(select insp_id,sum(isnull(cramt, 0)) as cramt from General_Journal where insp_id is not null group by insp_id) gj on gj.insp_id = im.id " +
                        " left join (select inspection_id,sum(purchase_rate*qty) as pu_amount from Inspection_Invoice_Detail group by inspection_id)pu on pu.inspection_id=im.id" +
                        " left join ac on ac.code=im.acode " +
                        " where im.chasis_no is not null " + cla + "  " +
                        " group by im.id,im.vno,im.ins_date,im.chasis_no,vh.engno,vh.RegNo,vh.model,vh.maker,ac.Title,im.customer,im.contactno " + having + " order by im.ins_date ";

                return IList_GetDataSet(sql);
            }
        }

        /// <summary>
        /// Lists the journal entries of an inspection with the debit and credit ac titles and dramt
        /// as Amount. It selects either by inspection id or by chassis number.
        /// </summary>
        public string Report_Vehicle_Payments_Popup(string json)
        {
            JObject jObj = JObject.Parse(json);
            string token = jObj["token"].ToString();
            if (token.Trim() != app_key)
            {
                return "404";
            }
            else
            {
                string sql = "  ";
                // insp_id must parse as an integer; a positive value filters on gj.insp_id. A
                // non-blank vn_number runs second and overwrites sql, so the chassis filter wins
                // when both are given. When neither applies, sql stays as blank spaces, and that
                // text is what IList_GetDataSet receives.
                if (Convert.ToInt32(jObj["insp_id"].ToString()) > 0)
                {
                    // The inner joins drop any journal row whose d_acode or c_acode, or whose
                    // inspection's acode, has no ac row.
                    sql = "  Select im.*,ac2.title as customer_title,gj.gjno as General_No,ac.title as Debit,ac1.title as Credit,gj.dramt as Amount  " +
                             " From inspection_master im   " +
                             " inner join General_Journal gj on gj.insp_id=im.id " +
                             " inner join ac ac2 on ac2.code=im.acode  " +
                             " inner join ac on ac.code = gj.d_acode  " +
                             " inner join ac ac1 on ac1.code = gj.c_acode  " +
                             " where gj.insp_id =" + Convert.ToInt32(jObj["insp_id"].ToString());
                }
                if (jObj["vn_number"].ToString().Trim() != string.Empty)
                {
                    sql = "  Select im.*,ac2.title as customer_title,gj.gjno as General_No,ac.title as Debit,ac1.title as Credit,gj.dramt as Amount  " +
                             " From inspection_master im   " +
                             " inner join General_Journal gj on gj.insp_id=im.id " +
                             " inner join ac ac2 on ac2.code=im.acode  " +
                             " inner join ac on ac.code = gj.d_acode  " +
                             " inner join ac ac1 on ac1.code = gj.c_acode  " +
                             " where im.chasis_no='" + SqlLiteral(jObj["vn_number"].ToString().Trim()) + "';";
                }
                return IList_GetDataSet(sql);
            }
        }

        /// <summary>
        /// Builds a per-inspection profit listing with invoice, labour, purchase and payment
        /// figures, using filters like those of Report_Vehicle_Inspection.
        /// </summary>
        public string Report_Inspection_Profit(string json)
        {
            JObject jObj = JObject.Parse(json);
            string token = jObj["token"].ToString();
            if (token.Trim() != app_key)
            {
                return "404";
            }
            else
            {
                string sql = "  ";
                string cla = " ";
                string having = "";
                // The filters match Report_Vehicle_Inspection except that there is no reg field
                // here. The Paid and Unpaid tests use sale.amtgrs instead of the net invoice
                // total.
                if (jObj["from"].ToString() != string.Empty)
                {
                    cla += " and CAST(im.ins_date AS DATE) >= CAST( '" + SqlLiteral(jObj["from"].ToString()) + "' AS DATE) ";
                }
                if (jObj["to"].ToString() != string.Empty)
                {
                    cla += " AND CAST(im.ins_date AS DATE) <= CAST( '" + SqlLiteral(jObj["to"].ToString()) + "' AS DATE) ";
                }
                if (jObj["id"].ToString() != string.Empty)
                {
                    cla += " and im.vno='" + SqlLiteral(jObj["id"].ToString().Trim()) + "' ";
                }
                if (jObj["vn_num"].ToString() != string.Empty)
                {
                    cla += " and LTRIM(RTRIM(im.chasis_no))='" + SqlLiteral(jObj["vn_num"].ToString().Trim()) + "'";
                }
                if (jObj["phone"].ToString().Trim() != "")
                {
                    cla += " and LTRIM(RTRIM(im.contactno))='" + SqlLiteral(jObj["phone"].ToString().Trim()) + "'";
                }
                if (jObj["status"].ToString() != string.Empty)
                {
                    if (jObj["status"].ToString() == "Paid")
                    {
                        // Example: balance 0, amtgrs 500 and credits 500 give 0+500-500 = 0, so
                        // the row passes the Paid test and fails the Unpaid test.
                        cla = cla + " and ( (isnull(im.balance,0))+(isnull(sale.amtgrs,0))-(isnull(gj.cramt,0)) )=0";
                        having = " having( sum(isnull(im.balance,0))+sum(isnull(sale.amtgrs,0))-sum(isnull(gj.cramt,0)) )=0";
                    }
                    if (jObj["status"].ToString() == "Unpaid")
                    {
                        cla = cla + " and ((isnull(im.balance,0))+(isnull(sale.amtgrs,0))-(isnull(gj.cramt,0)) )!=0";
                        having = " having ( sum(isnull(im.balance,0))+sum(isnull(sale.amtgrs,0))-sum(isnull(gj.cramt,0)) )!=0";
                    }
                }
                if (jObj["acode"].ToString() != string.Empty)
                {
                    cla += " and LTRIM(RTRIM(ac.code))='" + SqlLiteral(jObj["acode"].ToString().Trim()) + "'";
                }
                // Inspection_Invoice_Master is joined directly, not pre-aggregated, and sale.date
                // is a grouping column. An inspection with invoices on two different dates
                // therefore yields two rows, each with its own amtgrs and total_labour. An
                // inspection with no invoice still appears, with a NULL Sale_Date. Pu_Amount here
                // sums Inspection_Order_Detail.pu_amount, whereas Report_Vehicle_Inspection
                // derives it from purchase_rate*qty in Inspection_Invoice_Detail. Results are
                // ordered by inspection id.
                sql = " select im.id,im.vno as [Insp_No],im.ins_date as [Insp_Date],sale.date as [Sale_Date],ac.Title,im.customer,vh.vin as [Reg_No],vh.engno as [Engine_No],vh.regno as [Vn_Number],vh.model as [Model],vh.Maker, " +
                      " count(*) as [No_Of_Inspection],sum(isnull(pu.pu_amount,0)) as Pu_Amount,sum(isnull(im.charges, 0)) as [Charges],sum(isnull(im.paid, 0)) as [Discount], " +
                      " sum(isnull(im.balance, 0)) as [Balance],sum(isnull(sale.amtgrs, 0)) as Invoice,sum(isnull(gj.cramt, 0)) as Paid," +
                      " sum(isnull(im.balance,0))+sum(isnull(sale.amtgrs,0))-sum(isnull(gj.cramt,0)) as [Due] ,sum(isnull(sale.total_labour,0)) as Labour" +
                      " from inspection_master im " +
                      " left join Inspection_Invoice_Master sale on im.id=sale.inspection_id " +
                      " left join vehicle vh on vh.vin = im.chasis_no " +
                      " left join(select insp_id,sum(isnull(cramt, 0)) as cramt from General_Journal where insp_id is not null group by insp_id) gj on gj.insp_id = im.id " +
                      " left join (select inspection_id,sum(pu_amount) as pu_amount from Inspection_Order_Detail group by inspection_id)pu on pu.inspection_id=im.id" +
                      " left join ac on ac.code=im.acode " +
                      " where im.chasis_no is not null " + cla + "  " +
                      " group by im.id,im.vno,im.ins_date,sale.date,vh.vin,vh.engno,vh.RegNo,vh.model,vh.maker,ac.Title,im.customer " + having + " order by im.id ";

                return IList_GetDataSet(sql);
            }
        }


        #endregion

        #region "  Cash Book Entry"
        /// <summary>
        /// Saves a new cash book voucher. The header, one detail line per Child row and a Log row
        /// are written in one transaction, and the new vno is returned as text after commit.
        /// </summary>
        public string Voucher_CashBook_Insert(string json)
        {
            //# json--------------------       
            JObject jObj = JObject.Parse(json);
            string token = jObj["token"].ToString();
            // Unlike the report methods, this compares the token without Trim, so a token with
            // surrounding spaces gets 404 here.
            if (token != app_key)
            {
                return "404";
            }
            else
            {

                // Child is a JSON array deserialized into a DataTable. Each row needs sno, acode,
                // dscr, debit, credit and gjno, which the detail loop reads by name.
                DataTable childTable = (DataTable)JsonConvert.DeserializeObject(jObj["Child"].ToString(), typeof(DataTable));
                //# json------------Log_Entry-----------
                String users = jObj["User"].ToString();
                String sys = jObj["System"].ToString();
                String u_id = jObj["UserId"].ToString();
                String type = "CB";
                String date = jObj["edate"].ToString();

                // res stays 0 unless the transaction commits. Every rollback path, including a
                // caught SqlException, therefore returns "0".
                int result = 0, res = 0, log_rows = 0, id = 0, vno = 0;
                SqlTransaction tran = null;

                //--------------------Master Query--------------
                string master_insert = " insert into cash_book(id,vno,edate,opening,debit,credit,closing,users,tally) values ";
                string master_values = " (@id,@vno,@edate,@opening,@debit,@credit,@closing,@users,@tally); ";
                string master_query = master_insert + master_values;
                //---------------Child Query----------------
                string child_query = " insert into cash_book_detail(pid,sno,acode,dscr,debit,credit,gjno) values " +
                    " (@key,@sno,@acode,@dscr,@debit,@credit,@gjno)";

                try
                {
                    using (con = new SqlConnection(cs))
                    {

                        con.Open();
                        // Every command below takes this transaction, so the id and vno lookups,
                        // both inserts and the log row commit or roll back together.
                        tran = con.BeginTransaction();

                        //----------------Getting Last Id---------
                        using (cm = new SqlCommand(" select top 1 id from cash_book order by id desc;", con, tran))
                        {
                            // The next id is the highest stored id plus one, e.g. 41 becomes 42.
                            // On an empty table, ExecuteScalar returns null, Convert.ToInt32 turns
                            // that into 0, and the first id is 1.
                            id = Convert.ToInt32(cm.ExecuteScalar()) + 1;
                        }

                        using (cm = new SqlCommand(" select top 1 vno from cash_book order by vno desc;", con, tran))
                        {
                            // vno is derived from the highest stored vno, independently of id, so
                            // the two can differ. vno is the number returned to the caller and
                            // written to the log.
                            vno = Convert.ToInt32(cm.ExecuteScalar()) + 1;

                        }
                        //-------Inser-----
                        using (cm = new SqlCommand(master_query, con, tran))
                        {
                            cm.Parameters.AddWithValue("id", id);
                            cm.Parameters.AddWithValue("vno", vno);
                            // Header values are passed as the request's strings and left to SQL
                            // Server to convert to the column types; only tally is converted to
                            // int here. The users column receives UserId, not User.
                            cm.Parameters.AddWithValue("edate", jObj["edate"].ToString());
                            cm.Parameters.AddWithValue("opening", jObj["opening"].ToString());
                            cm.Parameters.AddWithValue("debit", jObj["debit"].ToString());
                            cm.Parameters.AddWithValue("credit", jObj["credit"].ToString());
                            cm.Parameters.AddWithValue("closing", jObj["closing"].ToString());
                            cm.Parameters.AddWithValue("users", jObj["UserId"].ToString());
                            cm.Parameters.AddWithValue("tally", Convert.ToInt32(jObj["tally"].ToString()));
                            // result counts the affected rows. If it is 0, the master insert did
                            // nothing and the voucher is rolled back below.
                            result = cm.ExecuteNonQuery();


                        }
                        //---------------------Item Detail Inersion--------
                        if (result > 0)
                        {

                            using (cm = new SqlCommand(child_query, con, tran))
                            {
                                // Parameters are declared once with fixed types, and only their
                                // values change for each row, so one command serves every detail
                                // line.
                                cm.Parameters.Add("key", SqlDbType.Int);
                                cm.Parameters.Add("sno", SqlDbType.Int);
                                cm.Parameters.Add("acode", SqlDbType.VarChar);
                                cm.Parameters.Add("dscr", SqlDbType.VarChar);
                                cm.Parameters.Add("debit", SqlDbType.Decimal);
                                cm.Parameters.Add("credit", SqlDbType.Decimal);
                                cm.Parameters.Add("gjno", SqlDbType.Int);

                                foreach (DataRow item in childTable.Rows)
                                {

                                    // Every detail line points to the master through pid, using
                                    // the id computed above.
                                    cm.Parameters["key"].Value = id;
                                    cm.Parameters["sno"].Value = Convert.ToInt32(item["sno"]);
                                    cm.Parameters["acode"].Value = Convert.ToString(item["acode"]);
                                    cm.Parameters["dscr"].Value = Convert.ToString(item["dscr"]);
                                    cm.Parameters["debit"].Value = Convert.ToDecimal(item["debit"]);
                                    cm.Parameters["credit"].Value = Convert.ToDecimal(item["credit"]);
                                    // A gjno of 0 is stored as NULL and any other number as
                                    // itself, e.g. 0 gives DBNull.Value and 57 gives 57. A missing
                                    // or non-numeric gjno, sno, debit or credit makes Convert
                                    // throw before the insert.
                                    cm.Parameters["gjno"].Value = Convert.ToInt32(item["gjno"]) == 0 ? DBNull.Value : (object)Convert.ToInt32(item["gjno"]);
                                    // result keeps adding to the master count. With an empty Child
                                    // table it is still 1, so the voucher is saved with no detail
                                    // lines.
                                    result = result + cm.ExecuteNonQuery();
                                }
                            }

                            //------------Log Entry------------------
                            if (result > 0)
                            {
                                // The log row stores vno as Entry, the remark New Entry and empty
                                // data. Its edate is the server's local time formatted as
                                // yyyy-MM-dd HH:mm:ss, not the voucher date.
                                using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(" +
                                    "@entry,@type,@edate,@s_user,@l_user,'New Entry','',@users_id)", con, tran))
                                {
                                    cm.Parameters.AddWithValue("entry", vno);
                                    cm.Parameters.AddWithValue("type", type);
                                    cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                    cm.Parameters.AddWithValue("s_user", sys);
                                    cm.Parameters.AddWithValue("l_user", users);
                                    cm.Parameters.AddWithValue("users_id", u_id);
                                    log_rows = cm.ExecuteNonQuery();
                                }

                                // The commit happens only after the log row is written. A zero
                                // count at any earlier step rolls back the master and detail
                                // inserts as well.
                                if (log_rows > 0)
                                {
                                    tran.Commit();
                                    res = vno;
                                }
                                else
                                {
                                    tran.Rollback();
                                    res = 0;
                                }
                            }
                            else
                            {
                                tran.Rollback();
                                res = 0;
                            }
                        }
                        else
                        {
                            tran.Rollback();
                            res = 0;
                        }
                    }
                }
                catch (SqlException ex)
                {
                    // Only a SqlException is caught: its message goes to excp, the transaction
                    // rolls back, and res stays 0. Other exceptions, such as a failed Convert on a
                    // detail row, leave the method, and finally still runs.
                    excp(ex.Message);
                    string exc = ex.Message;
                    tran.Rollback();

                }
                finally
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                return res.ToString();
            }

        }

        //--------------Cash book Updatae---------
        public string Voucher_CashBook_Update(string json)
        {
            //# json--------------------       
            JObject jObj = JObject.Parse(json);
            // Rewrites an existing voucher: it snapshots the old rows for the log, updates the
            // header, replaces all detail lines and writes a Modified Entry log row in one
            // transaction. As in the insert, the token is compared without Trim.
            string token = jObj["token"].ToString();
            if (token != app_key)
            {
                return "404";
            }
            else
            {
                // Child must carry the complete new set of detail lines, because every stored line
                // for this id is deleted before these rows are inserted.
                DataTable childTable = (DataTable)JsonConvert.DeserializeObject(jObj["Child"].ToString(), typeof(DataTable));
                //# json------------Log_Entry-----------
                String users = jObj["User"].ToString();
                String sys = jObj["System"].ToString();
                String u_id = jObj["UserId"].ToString();
                String type = "CB";
                String date = jObj["edate"].ToString();
                // Both vno and id come from the request and must parse as integers. id selects the
                // rows to change, while vno is only logged and returned, so the stored vno is
                // never updated.
                int result = 0, res = 0, log_rows = 0, vno = Convert.ToInt32(jObj["vno"].ToString()), id = Convert.ToInt32(jObj["id"].ToString());
                DataSet ds = new DataSet();
                SqlTransaction tran = null;

                //--------------------Master Query--------------
                string master_query = " update cash_book set edate=@edate,opening=@opening,debit=@debit,credit=@credit,closing=@closing,tally=@tally where id=@id";


                //---------------Child Query for Insert--------------------
                string child_query = " insert into cash_book_detail(pid,sno,acode,dscr,debit,credit,gjno) values " +
                            " (@key,@sno,@acode,@dscr,@debit,@credit,@gjno)";

                //---------------Child Query For Delete----------------
                string del = " delete from cash_book_detail where pid=" + id;
                //---------------Query For Log-----------
                string master_select = "select distinct  *  from cash_book  where id=" + id;
                // Both selects read the voucher before any change. id is an int, so only digits
                // enter these statements and the delete.
                string child_select = "select distinct  *  from cash_book_detail where pid=" + id;
                string log = "";
                try
                {
                    using (con = new SqlConnection(cs))
                    {

                        con.Open();
                        tran = con.BeginTransaction();


                        //---------------Log----------------
                        using (adp = new SqlDataAdapter(master_select + ";" + child_select, con))
                        {
                            // The adapter's select must join the pending transaction. SqlClient
                            // rejects a command on a connection with an open local transaction
                            // unless the command carries it.
                            adp.SelectCommand.Transaction = tran;
                            cmd = new SqlCommandBuilder(adp);
                            // Fill creates one table per select, in order, so table 0 holds the
                            // header and table 1 the detail lines, even when either is empty.
                            adp.Fill(ds);
                            ds.Tables[0].TableName = "Master";
                            ds.Tables[1].TableName = "Child";
                            // The indented JSON of this pre-update snapshot becomes the log's
                            // data, which keeps the old values after they are overwritten.
                            log = JsonConvert.SerializeObject(ds, Formatting.Indented);
                        }

                        //-----------Update-----------
                        using (cm = new SqlCommand(master_query, con, tran))
                        {

                            // The users column is not set, so the user stored when the voucher was
                            // created stays unchanged.
                            cm.Parameters.AddWithValue("id", id);
                            cm.Parameters.AddWithValue("edate", jObj["edate"].ToString());
                            cm.Parameters.AddWithValue("opening", jObj["opening"].ToString());
                            cm.Parameters.AddWithValue("debit", jObj["debit"].ToString());
                            cm.Parameters.AddWithValue("credit", jObj["credit"].ToString());
                            cm.Parameters.AddWithValue("closing", jObj["closing"].ToString());
                            cm.Parameters.AddWithValue("tally", Convert.ToInt32(jObj["tally"].ToString()));
                            // A result of 0 means no cash_book row has this id. The method then
                            // rolls back and returns 0 without touching the details.
                            result = cm.ExecuteNonQuery();


                        }
                        //---------------------Item Detail Inersion--------
                        if (result > 0)
                        {

                            // Detail lines are replaced, not merged, so a line left out of Child
                            // is removed. The delete's row count is not added to result.
                            using (cm = new SqlCommand(del, con, tran))
                            {
                                cm.ExecuteNonQuery();
                            }
                            using (cm = new SqlCommand(child_query, con, tran))
                            {
                                cm.Parameters.Add("key", SqlDbType.Int);
                                cm.Parameters.Add("sno", SqlDbType.Int);
                                cm.Parameters.Add("acode", SqlDbType.VarChar);
                                cm.Parameters.Add("dscr", SqlDbType.VarChar);
                                cm.Parameters.Add("debit", SqlDbType.Decimal);
                                cm.Parameters.Add("credit", SqlDbType.Decimal);
                                cm.Parameters.Add("gjno", SqlDbType.Int);
                                foreach (DataRow item in childTable.Rows)
                                {

                                    cm.Parameters["key"].Value = id;
                                    cm.Parameters["sno"].Value = Convert.ToInt32(item["sno"]);
                                    cm.Parameters["acode"].Value = Convert.ToString(item["acode"]);
                                    cm.Parameters["dscr"].Value = Convert.ToString(item["dscr"]);
                                    cm.Parameters["debit"].Value = Convert.ToDecimal(item["debit"]);
                                    cm.Parameters["credit"].Value = Convert.ToDecimal(item["credit"]);
                                    // Same gjno rule as in the insert: 0 becomes NULL, e.g. 0
                                    // gives DBNull.Value and 12 gives 12.
                                    cm.Parameters["gjno"].Value = Convert.ToInt32(item["gjno"]) == 0 ? DBNull.Value : (object)Convert.ToInt32(item["gjno"]);
                                    // As in the insert, result already holds 1 from the header
                                    // update. An empty Child therefore still reaches the log and
                                    // commits, leaving the voucher with no lines.
                                    result = result + cm.ExecuteNonQuery();
                                }
                            }

                            //------------Log Entry------------------
                            if (result > 0)
                            {
                                using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(" +
                                    "@entry,@type,@edate,@s_user,@l_user,'Modified Entry',@data,@users_id)", con, tran))
                                {
                                    cm.Parameters.AddWithValue("entry", vno);
                                    cm.Parameters.AddWithValue("type", type);
                                    cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                    cm.Parameters.AddWithValue("s_user", sys);
                                    cm.Parameters.AddWithValue("l_user", users);
                                    cm.Parameters.AddWithValue("data", log);
                                    cm.Parameters.AddWithValue("users_id", u_id);
                                    log_rows = cm.ExecuteNonQuery();
                                }

                                if (log_rows > 0)
                                {
                                    tran.Commit();
                                    // Returns the request's vno after commit. It is not compared
                                    // with the stored vno.
                                    res = vno;
                                }
                                else
                                {
                                    tran.Rollback();
                                    res = 0;
                                }
                            }
                            else
                            {
                                tran.Rollback();
                                res = 0;
                            }
                        }
                        else
                        {
                            tran.Rollback();
                            res = 0;
                        }
                    }
                }
                catch (SqlException ex)
                {
                    // Only a SqlException is handled here: excp receives the message, the
                    // transaction rolls back and "0" is returned. Conversion errors from the
                    // detail rows are not caught.
                    excp(ex.Message);
                    string exc = ex.Message;
                    tran.Rollback();

                }
                finally
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                return res.ToString();
            }
        }
        #endregion
    }
}
