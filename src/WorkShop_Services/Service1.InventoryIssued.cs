/*
 * Serves the tool-issue screens as JSON-string endpoints. Each public method parses its request
 * with JObject and returns "404" unless the token field equals app_key; otherwise it builds SQL
 * from the request. Report_Tools, LoadInventoryIssued and Inventory_Issued_Invoice_By_Id assemble
 * query text and pass it to IList_GetTable or IList_GetDataSet for the serialized result.
 * Inventory_Issued_Insert writes a header row, its line and stock rows and a log row inside one
 * transaction. Table names arrive in the request and go through SqlTable, numeric keys spliced
 * into text go through SqlNumber, and text filters have single quotes doubled; fields are read by
 * indexer plus ToString, so a missing key throws instead of defaulting.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Data;
using System.Web.Services;
using System.Data.SqlClient;
using System.ServiceModel.Web;
using System.Net.Mail;
using System.Security.Cryptography;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        /// <summary>
        /// Picks one of four report shapes from index, pairing 0 with 4, 1 with 5, 2 with 6 and 3
        /// with 7, so each pair builds identical SQL. Any other index leaves sqlstr empty when it
        /// reaches IList_GetTable. Master and Child name the header and line tables that are
        /// queried.
        /// </summary>
        public string Report_Tools(string json)
        {
            JObject sett = JObject.Parse(json);
            string token = sett["token"].ToString();
            // Unlike the other endpoints, the token is trimmed before comparison, so surrounding
            // spaces still pass.
            if (token.Trim() != app_key)
            { return "404"; }
            int index =Convert.ToInt32(sett["index"].ToString());
            string sqlstr = "";
            string master = SqlTable(sett["Master"].ToString());
            string child = SqlTable(sett["Child"].ToString());
            string filter = "";
            string dates2 = "";
            string item_filter = "";
            // Invoice-level report: part, category and description filters go into item_filter,
            // which is applied to line rows inside the CTE, while date and account filters go into
            // filter and are applied to the outer header query.
            if (index == 0 || index == 4)
            {
                if (sett["partno"].ToString() != string.Empty)
                {
                    item_filter = item_filter + " and im.id=" + SqlNumber(sett["partno"].ToString());
                    dates2 = dates2 + " and im.id=" + sett["partno"].ToString().Trim();
                }
                if (sett["category"].ToString() != string.Empty)
                {
                    item_filter = item_filter + " and cat.id=" + SqlNumber(sett["category"].ToString());
                    dates2 = dates2 + " and cat.id=" + sett["category"].ToString().Trim();
                }
                if (sett["desc"].ToString() != string.Empty)
                {
                    // The description text is matched against the category name, not the tool
                    // name, as a contains match with single quotes doubled inside the literal.
                    item_filter = item_filter + " and cat.name like '%" + sett["desc"].ToString().Trim().Replace("'", "''") + "%'";
                    dates2 = dates2 + " and im.id=" + sett["partno"].ToString().Trim();
                }
                if (sett["from"].ToString() != string.Empty)
                {
                    // Both sides are cast to DATE, so the time part of clkdate is dropped and both
                    // bounds are inclusive: a to-date keeps rows clocked at any hour of that day.
                    filter = " And  CAST(sm.clkdate AS DATE) >= CAST( '" + sett["from"].ToString().Replace("'", "''") + "' AS DATE)   ";
                    dates2 = " And  CAST(sm.clkdate AS DATE) >= CAST( ''" + sett["from"].ToString() + "'' AS DATE)   ";
                }
                if (sett["to"].ToString() != string.Empty)
                {
                    filter = filter + " And CAST(sm.clkdate AS DATE) <= CAST( '" + sett["to"].ToString().Replace("'", "''") + "' AS DATE) ";
                    dates2 = dates2 + " And CAST(sm.clkdate AS DATE) <= CAST( ''" + sett["to"].ToString() + "'' AS DATE) ";
                }
                if (sett["acode"].ToString() != string.Empty)
                {
                    filter = filter + " and ac.code='" + sett["acode"].ToString().Trim().Replace("'", "''") + "'";
                    dates2 = dates2 + " and ac.code=''" + sett["acode"].ToString().Trim() + "'' ";
                }
                // GroupedData counts line rows per header (Qty is a row count, not a summed
                // quantity) and sums line amount and discount. A header with no line passing
                // item_filter has no group and drops out of the inner join. Net_Amount subtracts
                // header plus line discount, then adds GST, VAT and both charge columns: Amount
                // 1000, header disc 20, line disc 30, gsta 50, ita 0, expmnininv 10 and courier 5
                // give 1000 - 50 + 50 + 0 + 15 = 1015. InvDate is dd-MM-yyyy text, so ordering by
                // it sorts as text.
                sqlstr = "   WITH GroupedData AS(   select sd.key_fk,count(*) as [Qty],sum(sd.amt) as [Amount],sum(sd.disc) as [DiscAmount] from " + master + " sm inner join " + child + "  sd on sm.key_pk=sd.key_fk   left join ac on ac.code=sm.acode left join tools im on im.id=sd.acitno left  join tool_category cat on cat.id=im.cat  where sd.key_fk is not null "+item_filter +" group by sd.key_fk) (  select sm.key_pk as [Computrized_No],sm.invoice_no as [Invno],FORMAT(Cast( sm.clkdate as Date), 'dd-MM-yyyy') as [InvDate],   ac.title as [Party],gd.Qty,gd.Amount,(sm.disc+gd.DiscAmount) as [DiscAmount],(sm.expmnininv+sm.courier) as [Charges],   sm.gsta as [GstAmount],sm.ita as [VatAmount],(gd.Amount-(sm.disc+gd.DiscAmount)+gsta+ita+sm.expmnininv+sm.courier) as[Net_Amount] from GroupedData gd  inner join " + master + " sm on sm.key_pk=gd.key_fk  left join ac on ac.code=sm.acode  where  sm.key_pk is not null "  + filter + " ) order by [Invno],[InvDate] ";
            }
            else if (index == 1 || index == 5)
            {
                // Per-tool totals: every filter lands in one string applied to the joined line
                // rows, which are then grouped by tool.
                if (sett["partno"].ToString() != string.Empty)
                {
                    filter = filter + " and im.id=" + SqlNumber(sett["partno"].ToString());
                }
                if (sett["category"].ToString() != string.Empty)
                {
                    filter = filter + " and cat.id=" + SqlNumber(sett["category"].ToString());
                }
                if (sett["desc"].ToString() != string.Empty)
                {
                    filter = filter + " and cat.name like '%" + sett["desc"].ToString().Trim().Replace("'", "''") + "%'";
                }
                if (sett["from"].ToString() != string.Empty)
                {
                    filter = filter + " And  CAST(sm.clkdate AS DATE) >= CAST( '" + sett["from"].ToString().Replace("'", "''") + "' AS DATE)   ";

                }
                if (sett["to"].ToString() != string.Empty)
                {
                    filter = filter + " And CAST(sm.clkdate AS DATE) <= CAST( '" + sett["to"].ToString().Replace("'", "''") + "' AS DATE) ";

                }
                if (sett["acode"].ToString() != string.Empty)
                {
                    filter = filter + " and ac.code='" + sett["acode"].ToString().Trim().Replace("'", "''") + "'";
                }

                // The tools join is a left join, so the im.id is not null condition drops lines
                // whose acitno has no matching tool. NetAmount is the line amount minus the line
                // discount only; header discount and charges are not part of this report.
                sqlstr = "  select distinct im.id as Idno,im.part_no as Partno,im.name as Part_Descr, sum( sd.qty) as [Qty],sum(sd.amt) as [Amount],sum(sd.disc) as [DiscAmount],sum(sd.amt-sd.disc) as[NetAmount] from " + master + " sm inner join " + child + " sd on sm.key_pk=sd.key_fk left join ac on ac.code=sm.acode left join tools im on im.id=sd.acitno  left  join tool_category cat on cat.id=im.cat   where im.id is not null " + filter + " group by im.id,im.part_no,im.name order by im.name;";

            }
            else if (index == 2 || index == 6)
            {
                // Filters are built exactly as in the per-tool summary; only the SELECT below
                // differs.
                if (sett["partno"].ToString() != string.Empty)
                {
                    filter = filter + " and im.id=" + SqlNumber(sett["partno"].ToString());
                }
                if (sett["category"].ToString() != string.Empty)
                {
                    filter = filter + " and cat.id=" + SqlNumber(sett["category"].ToString());
                }
                if (sett["desc"].ToString() != string.Empty)
                {
                    filter = filter + " and cat.name like '%" + sett["desc"].ToString().Trim().Replace("'", "''") + "%'";
                }
                if (sett["from"].ToString() != string.Empty)
                {
                    filter = filter + " And  CAST(sm.clkdate AS DATE) >= CAST( '" + sett["from"].ToString().Replace("'", "''") + "' AS DATE)   ";

                }
                if (sett["to"].ToString() != string.Empty)
                {
                    filter = filter + " And CAST(sm.clkdate AS DATE) <= CAST( '" + sett["to"].ToString().Replace("'", "''") + "' AS DATE) ";

                }
                if (sett["acode"].ToString() != string.Empty)
                {
                    filter = filter + " and ac.code='" + sett["acode"].ToString().Trim().Replace("'", "''") + "'";
                }

                // Monthly pivot of line ntamt per tool. Period comes from adding MONTH(clkdate)
                // months to date -1, the day before SQL Server's base date, which lands on the
                // last day of that month: month 3 gives March, cut to Mar by the Varchar(3) cast.
                // These labels match the pivot columns only when DateName returns English names.
                // The inner group includes the year, but the pivot groups only on idno, PartNo and
                // Description, so one month across different years sums into one column. Empty
                // months come back NULL and become 0, and Total adds all twelve.
                sqlstr = "  select idno,isnull(PartNo,'') as Partno,isnull(Description,'') as Description, isnull(Jan,0) as Jan,isnull(Feb,0) as Feb,isnull(Mar,0) as Mar,isnull(Apr,0) as Apr,   isnull(May,0) as May,isnull(Jun,0) as Jun,isnull(Jul,0)as Jul,isnull(Aug,0) as Aug,isnull(Sep,0) as Sep,isnull(Oct,0) as Oct,isnull(Nov,0) as Nov,   isnull(Dec,0) as Dec,   isnull(Jan,0) +isnull(Feb,0)+isnull(Mar,0)+isnull(Apr,0)+isnull(May,0)+isnull(Jun,0) +isnull(Jul,0)+isnull(Aug,0) +isnull(Sep,0)   +isnull(Oct,0) +isnull(Nov,0) + isnull(Dec,0) as Total   from (select Cast( DateName( month , DateAdd( month ,MONTH(sm.clkdate) , -1 )) as Varchar(3)) as Period,  im.id as idno, isnull(im.part_no,'') as PartNo,isnull(im.name,'') as Description,sum(sd.ntamt) as[Amount] from " + master + " sm inner join " + child + " sd on sm.key_pk=sd.key_fk  left join ac on ac.code=sm.acode left join tools im on im.id=sd.acitno  left  join tool_category cat on cat.id=im.cat   where im.id is not null " + filter + "  group by YEAR(sm.clkdate)*100 + MONTH(sm.clkdate),Cast( DateName( month , DateAdd( month ,MONTH(sm.clkdate) , -1 )) as Varchar(3)),im.id,im.part_no,im.name ) t pivot (Sum(Amount) For Period IN([Jan],[Feb],[Mar],[Apr],[May],[Jun],[Jul],[Aug],[Sep],[Oct],[Nov],[Dec]) ) as pivot_table";

            }
            else if (index == 3 || index == 7)
            {
                if (sett["partno"].ToString() != string.Empty)
                {
                    filter = filter + " and im.id=" + SqlNumber(sett["partno"].ToString());
                }
                if (sett["category"].ToString() != string.Empty)
                {
                    filter = filter + " and cat.id=" + SqlNumber(sett["category"].ToString());
                }
                if (sett["desc"].ToString() != string.Empty)
                {
                    filter = filter + " and cat.name like '%" + sett["desc"].ToString().Trim().Replace("'", "''") + "%'";
                }
                if (sett["from"].ToString() != string.Empty)
                {
                    filter = filter + " And  CAST(sm.clkdate AS DATE) >= CAST( '" + sett["from"].ToString().Replace("'", "''") + "' AS DATE)   ";
                }
                if (sett["to"].ToString() != string.Empty)
                {
                    filter = filter + " And CAST(sm.clkdate AS DATE) <= CAST( '" + sett["to"].ToString().Replace("'", "''") + "' AS DATE) ";
                }
                if (sett["acode"].ToString() != string.Empty)
                {
                    filter = filter + " and ac.code='" + sett["acode"].ToString().Trim().Replace("'", "''") + "'";
                }

                // Same pivot as the amount version, but it sums sd.qty per month, so the columns
                // hold quantities and Total is the quantity over all months.
                sqlstr = "  select idno,isnull(PartNo,'') as Partno,isnull(Description,'') as Description, isnull(Jan,0) as Jan,isnull(Feb,0) as Feb,isnull(Mar,0) as Mar,isnull(Apr,0) as Apr,   isnull(May,0) as May,isnull(Jun,0) as Jun,isnull(Jul,0)as Jul,isnull(Aug,0) as Aug,isnull(Sep,0) as Sep,isnull(Oct,0) as Oct,isnull(Nov,0) as Nov,   isnull(Dec,0) as Dec,   isnull(Jan,0) +isnull(Feb,0)+isnull(Mar,0)+isnull(Apr,0)+isnull(May,0)+isnull(Jun,0) +isnull(Jul,0)+isnull(Aug,0) +isnull(Sep,0)   +isnull(Oct,0) +isnull(Nov,0) + isnull(Dec,0) as Total   from (select Cast( DateName( month , DateAdd( month ,MONTH(sm.clkdate) , -1 )) as Varchar(3)) as Period,  im.id as idno, isnull(im.part_no,'') as PartNo,isnull(im.name,'') as Description,sum(sd.qty) as[Amount] from " + master + " sm inner join " + child + " sd on sm.key_pk=sd.key_fk  left join ac on ac.code=sm.acode left join tools im on im.id=sd.acitno  left  join tool_category cat on cat.id=im.cat   where im.id is not null " + filter + "  group by YEAR(sm.clkdate)*100 + MONTH(sm.clkdate),Cast( DateName( month , DateAdd( month ,MONTH(sm.clkdate) , -1 )) as Varchar(3)),im.id,im.part_no,im.name ) t pivot (Sum(Amount) For Period IN([Jan],[Feb],[Mar],[Apr],[May],[Jun],[Jul],[Aug],[Sep],[Oct],[Nov],[Dec]) ) as pivot_table";

            }


            // All four branches run through this single call, so the shape of the returned table
            // depends only on which branch filled sqlstr.
            return IList_GetTable(sqlstr);

        }
        /// <summary>
        /// Returns the lookups the issue form needs as five result sets, in this order: employees
        /// as code/title, all tools by part number, the latest header's key_pk and invoice_no,
        /// active users by name, and the header row count. The token is compared without trimming.
        /// </summary>
        public string LoadInventoryIssued(string json)
        {
            JObject sett = JObject.Parse(json);
            string token = sett["token"].ToString();
            if (token != app_key)
            { return "404"; }
            string ds = "";
            // The five SELECTs are joined by semicolons and sent as one batch, so the caller must
            // read the tables by position.
            string sql = " select id as code,name as title from employees order by name; select * from tools order by part_no ;  Select distinct  top 1 key_pk,invoice_no from " + SqlTable(sett["Master"].ToString()) + " Order By Key_pk desc; select USERS,USERS_NAME from USERS where ISACTIVE=1 ORDER BY USERS_NAME; select count(key_pk) from " + SqlTable(sett["Master"].ToString());
            ds = IList_GetDataSet(sql);
            return ds;
        }
        /// <summary>
        /// table is an action name matched exactly; an unrecognised value skips every branch and
        /// returns an empty string. Each branch returns the chosen header joined to its lines,
        /// ordered by citmno.
        /// </summary>
        public string Inventory_Issued_Invoice_By_Id(string table, string json)
        {
            string sql = "";
            string result = "";
            JObject sett = JObject.Parse(json);
            string token = sett["token"].ToString();
            if (token != app_key)
            { return "404"; }
            if (table == "Get Invoice")
            {
                // Matches on key_pk or invoice_no. SqlNumber turns a non-numeric value into NULL,
                // and a comparison with NULL is never true, so only the other condition can match:
                // id 5 with invoice_no "x" finds key 5 only.
                sql = " select distinct sm.key_pk,sm.invoice_no,sm.clkdate,sm.employee,sm.prtclar,sd.citmno,sd.prtno, sd.acitno,sd.invdesc,sd.issued_qty,sd.return_qty,sd.loss_qty,sd.balance_qty  from " + SqlTable(sett["Master"].ToString()) + " sm inner join " + SqlTable(sett["Child"].ToString()) + " sd on sm.key_pk=sd.key_fk  where sm.key_pk=" + SqlNumber(sett["id"].ToString()) + " or sm.invoice_no=" + SqlNumber(sett["invoice_no"].ToString()) + " order by citmno;";
                result = IList_GetTable(sql);
            }

            else if (table == "Invoice Next")
            {
                int index = 0;
                // Invoice_Next resolves the key to show from the current id; Convert.ToInt32
                // throws when id is not a whole number. The returned key is an int, so it goes
                // into the SQL unquoted.
                index = Invoice_Next(Convert.ToInt32(sett["id"].ToString()), SqlTable(sett["Master"].ToString()), SqlTable(sett["Child"].ToString()));
                sql = " select distinct sm.key_pk,sm.invoice_no,sm.clkdate,sm.employee,sm.prtclar,sd.citmno,sd.prtno, sd.acitno,sd.invdesc,sd.issued_qty,sd.return_qty,sd.loss_qty,sd.balance_qty  from " + SqlTable(sett["Master"].ToString()) + " sm inner join " + SqlTable(sett["Child"].ToString()) + " sd on sm.key_pk=sd.key_fk  where sm.key_pk=" + index + " order by citmno";
                result = IList_GetTable(sql);
            }
            else if (table == "Invoice Previous")
            {
                int index = 0;
                index = Invoice_Previous(Convert.ToInt32(sett["id"].ToString()), SqlTable(sett["Master"].ToString()), SqlTable(sett["Child"].ToString()));
                sql = " select distinct sm.key_pk,sm.invoice_no,sm.clkdate,sm.employee,sm.prtclar,sd.citmno,sd.prtno, sd.acitno,sd.invdesc,sd.issued_qty,sd.return_qty,sd.loss_qty,sd.balance_qty  from " + SqlTable(sett["Master"].ToString()) + " sm inner join " + SqlTable(sett["Child"].ToString()) + " sd on sm.key_pk=sd.key_fk  where sm.key_pk=" + index + " order by citmno";

                result = IList_GetTable(sql);

            }
            else if (table == "Invoice First")
            {
                int index = 0;
                // First and Last need no current id; the helper picks the key from the tables
                // alone.
                index = Invoice_First(SqlTable(sett["Master"].ToString()), SqlTable(sett["Child"].ToString()));
                sql = " select distinct sm.key_pk,sm.invoice_no,sm.clkdate,sm.employee,sm.prtclar,sd.citmno,sd.prtno, sd.acitno,sd.invdesc,sd.issued_qty,sd.return_qty,sd.loss_qty,sd.balance_qty  from " + SqlTable(sett["Master"].ToString()) + " sm inner join " + SqlTable(sett["Child"].ToString()) + " sd on sm.key_pk=sd.key_fk  where sm.key_pk=" + index + " order by citmno";
                result = IList_GetTable(sql);

            }
            else if (table == "Invoice Last")
            {
                int index = 0;
                index = Invoice_Last(SqlTable(sett["Master"].ToString()), SqlTable(sett["Child"].ToString()));
                sql = " select distinct sm.key_pk,sm.invoice_no,sm.clkdate,sm.employee,sm.prtclar,sd.citmno,sd.prtno, sd.acitno,sd.invdesc,sd.issued_qty,sd.return_qty,sd.loss_qty,sd.balance_qty  from " + SqlTable(sett["Master"].ToString()) + " sm inner join " + SqlTable(sett["Child"].ToString()) + " sd on sm.key_pk=sd.key_fk  where sm.key_pk=" + index + " order by citmno";
                result = IList_GetTable(sql);
            }

            return result;
        }

        /// <summary>
        /// Saves one issue voucher: a header row, then a detail row plus an inventory_stock row for
        /// each line, then a Log row, all in one transaction that commits only when every stage
        /// reports affected rows. Returns the new invoice number as text, or "0" when nothing was
        /// committed.
        /// </summary>
        public string Inventory_Issued_Insert(string json)
        {
            JObject sett = JObject.Parse(json);
            string token = sett["token"].ToString();
            if (token != app_key)
            { return "404"; }
            // Child carries the lines as a JSON array that Json.NET turns into a DataTable; each
            // row needs sno, item, partno, desc, issued_qty, return_qty, loss_qty and balance_qty.
            DataTable items = (DataTable)JsonConvert.DeserializeObject(sett["Child"].ToString(), typeof(DataTable));
            string users = sett["User"].ToString();
            string systemname = sett["System"].ToString();
            string userid = sett["UserId"].ToString();
            string entrytype = sett["Type"].ToString();
            string dat = sett["edate"].ToString();
            int entry = 0;
            int result = 0;
            int log_rows = 0;
            int key_pk = 0;
            int invoice_no = 0;
            string error = "";
            SqlTransaction stran = null;
            // The header insert targets Master, while the line insert below targets Detail, not
            // Child.
            string master_insert = " insert into " + SqlTable(sett["Master"].ToString()) + "(key_pk,usrno__,invtype,clkdate,date,invoice_no,prtclar,employee) values ";
            string master_values = " (@key_pk,@userno,@invtype,@edate,@date,@invoice,@remarks,@employee); ";
            string master_sql = master_insert + master_values;
            string detail_sql = " insert into " + SqlTable(sett["Detail"].ToString()) + "(key_fk,citmno,acitno,prtno,invdesc,issued_qty,return_qty,loss_qty,balance_qty) values  (@key,@sno,@item,@partno,@desc,@issued_qty,@return_qty,@loss_qty,@balance_qty)";
            // cidno takes SCOPE_IDENTITY(), the last identity value produced in this scope, which
            // is the detail insert run just before it in the same command when that table has an
            // identity column. The stock row stores return_qty as rec, issued_qty as iss and
            // loss_qty as damage.
            string stock = "insert into inventory_stock(pidno,cidno,edate,refno,estatus,product,description,rec,iss,damage,employees)   values (@key,(select SCOPE_IDENTITY()),@edate,@refno,@type,@item,@desc,@return_qty,@issued_qty,@loss_qty,@employees)";
            string remarks = sett["remarks"].ToString().Trim();
            int emp = 0;
            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    // Both number lookups and every insert share this transaction, so a rollback
                    // removes the header, line, stock and log rows together.
                    stran = con.BeginTransaction();
                    using (cm = new SqlCommand(" select top 1 invoice_no from " + SqlTable(sett["Master"].ToString()) + " order by invoice_no desc;", con, stran))
                    {
                        // The next invoice number is the highest existing one plus one, so a
                        // highest of 57 gives 58. On an empty table ExecuteScalar returns null,
                        // which Convert.ToInt32 turns into 0, so the first voucher is 1.
                        invoice_no = Convert.ToInt32(cm.ExecuteScalar()) + 1;
                    }
                    using (cm = new SqlCommand(" select top 1 key_pk from " + SqlTable(sett["Master"].ToString()) + " order by key_pk desc;", con, stran))
                    {
                        // key_pk is computed the same way but independently of invoice_no, so the
                        // two values can differ.
                        key_pk = Convert.ToInt32(cm.ExecuteScalar()) + 1;
                    }

                    using (cm = new SqlCommand(master_sql, con, stran))
                    {
                        cm.Parameters.AddWithValue("key_pk", key_pk);
                        cm.Parameters.AddWithValue("userno", sett["UserId"].ToString());
                        cm.Parameters.AddWithValue("invtype", sett["invtype"].ToString());
                        cm.Parameters.AddWithValue("edate", sett["edate"].ToString());
                        // clkdate and date both receive the edate the request sent.
                        cm.Parameters.AddWithValue("date", sett["edate"].ToString());
                        cm.Parameters.AddWithValue("invoice", invoice_no);
                        cm.Parameters.AddWithValue("remarks", sett["remarks"].ToString());
                        cm.Parameters.AddWithValue("employee", sett["employee"].ToString());
                        // The employee id is parsed here so the same value can be stamped on every
                        // stock row.
                        emp = Convert.ToInt32(sett["employee"].ToString());
                        result = cm.ExecuteNonQuery();
                    }
                    // result holds the header rows affected; without a header row nothing else is
                    // written.
                    if (result > 0)
                    {
                        using (cm = new SqlCommand(detail_sql + ";" + stock, con, stran))
                        {
                            // Parameters are declared once with fixed types, and their values are
                            // replaced for each line, so one command runs once per row.
                            cm.Parameters.Add("key", SqlDbType.Int);
                            cm.Parameters.Add("sno", SqlDbType.Int);
                            cm.Parameters.Add("item", SqlDbType.Int);
                            cm.Parameters.Add("partno", SqlDbType.VarChar);
                            cm.Parameters.Add("desc", SqlDbType.VarChar);
                            cm.Parameters.Add("issued_qty", SqlDbType.Decimal);
                            cm.Parameters.Add("return_qty", SqlDbType.Decimal);
                            cm.Parameters.Add("loss_qty", SqlDbType.Decimal);
                            cm.Parameters.Add("balance_qty", SqlDbType.Decimal);
                            cm.Parameters.Add("edate", SqlDbType.DateTime);
                            cm.Parameters.Add("refno", SqlDbType.Int);
                            cm.Parameters.Add("type", SqlDbType.VarChar);
                            cm.Parameters.Add("employees", SqlDbType.Int);


                            foreach (DataRow item in items.Rows)
                            {
                                cm.Parameters["key"].Value = key_pk;
                                cm.Parameters["sno"].Value = Convert.ToInt32(item["sno"]);
                                cm.Parameters["item"].Value = Convert.ToInt32(item["item"]);
                                cm.Parameters["partno"].Value = Convert.ToString(item["partno"]);
                                cm.Parameters["desc"].Value = Convert.ToString(item["desc"]);
                                cm.Parameters["issued_qty"].Value = Convert.ToDecimal(item["issued_qty"]);
                                cm.Parameters["return_qty"].Value = Convert.ToDecimal(item["return_qty"]);
                                cm.Parameters["loss_qty"].Value = Convert.ToDecimal(item["loss_qty"]);
                                cm.Parameters["balance_qty"].Value = Convert.ToDecimal(item["balance_qty"]);
                                // edate is the raw request string placed in a DateTime parameter,
                                // so it must be in a form ADO.NET can convert.
                                cm.Parameters["edate"].Value = dat;
                                cm.Parameters["refno"].Value = invoice_no;
                                cm.Parameters["type"].Value = entrytype;
                                cm.Parameters["employees"].Value = emp;
                                // Each run executes the detail and stock inserts together, so a
                                // line normally adds 2 to the running total. With zero lines,
                                // result stays at the header's 1, which is still above 0, so the
                                // voucher commits with no lines.
                                result = result + cm.ExecuteNonQuery();
                            }

                        }
                        if (result > 0)
                        {
                            // The log row uses invoice_no as Entry with a fixed 'New Entry'
                            // remark; its timestamp is the server's local time.
                            using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(@entry,@type,@logdate,@s_user,@l_user,'New Entry','',@users_id)", con, stran))
                            {
                                cm.Parameters.AddWithValue("entry", invoice_no);
                                cm.Parameters.AddWithValue("type", entrytype);
                                cm.Parameters.AddWithValue("logdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                cm.Parameters.AddWithValue("s_user", systemname);
                                cm.Parameters.AddWithValue("l_user", users);
                                cm.Parameters.AddWithValue("users_id", userid);
                                log_rows = cm.ExecuteNonQuery();
                            }
                            if (log_rows > 0)
                            {
                                // Commit happens only after the log insert succeeds, and only then
                                // is entry set to the invoice number returned to the caller.
                                stran.Commit();
                                entry = invoice_no;

                            }
                            else
                            {
                                stran.Rollback();
                                entry = 0;
                            }
                        }
                        else
                        {
                            stran.Rollback();
                            entry = 0;
                        }
                    }
                    else
                    {
                        stran.Rollback();
                        entry = 0;
                    }
                }
            }

            catch (SqlException ex)
            {
                excp(ex.Message);
                error = ex.Message;
                // After Commit or Rollback the transaction's Connection becomes null, so this
                // check skips a rollback on a transaction that has already completed.
                if (stran != null && stran.Connection != null)
                {
                    stran.Rollback();
                }

            }
            finally
            {
                // On normal exit the using block has already disposed con, so its State is usually
                // Closed by now; this closes it only if it is still open.
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }

            // Returns "0" whenever the transaction did not commit, including after a SqlException,
            // whose message is passed to excp.
            return entry.ToString();



        }

        /// <summary>
        /// Reduces text to a plain integer for splicing into SQL: it trims, parses as long and
        /// returns the canonical digits, or the literal NULL for anything else. " 42 " gives "42"
        /// and "4a" gives "NULL", and a condition like id=NULL matches no rows.
        /// </summary>
        private static string SqlNumber(string value)
        {
            long number;
            return long.TryParse(value.Trim(), out number) ? number.ToString() : "NULL";
        }

        /// <summary>
        /// Quotes a possibly schema-qualified name part by part: it splits on dots, trims each
        /// part, strips leading '[' and trailing ']', doubles any remaining ']', then wraps the
        /// part in brackets. "dbo.issue_master" and "[dbo].[issue_master]" both become
        /// [dbo].[issue_master]. A dot inside a name always splits it into separate parts.
        /// </summary>
        private static string SqlTable(string name)
        {
            return string.Join(".", name.Trim().Split('.')
                .Select(part => "[" + part.Trim().TrimStart('[').TrimEnd(']').Replace("]", "]]") + "]"));
        }

    }
}
