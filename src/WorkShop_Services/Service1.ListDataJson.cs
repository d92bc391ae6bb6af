/*
 * Answers one JSON request by building a fixed SQL statement for the branch named by `table` and
 * returning whatever string the data helpers give back. The request must carry a token equal to
 * app_key before any branch runs. Values the caller supplies reach the SQL text in one of three
 * ways: through sql_text, sql_number or Convert.ToInt32/ToDecimal; through a Regex that keeps only
 * word characters and dots for table names; or as SqlParameter values for row limits. Most
 * branches store their result in `collection`, which is returned at the end. "Find ReOrder" and
 * "Stock_Ledger" return straight from their helper call.
 */
using System;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        /// <summary>
        /// Prepares text for a single-quoted SQL literal by doubling each single quote, so it's
        /// becomes it''s. Null becomes an empty string, which turns a lookup such as vin='' into a
        /// match on empty values rather than an exception.
        /// </summary>
        private static string sql_text(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Passes a value into SQL only if the trimmed text parses as a decimal under invariant
        /// culture with NumberStyles.Float (sign, decimal point and exponent allowed, no thousands
        /// separators). The trimmed original text is returned, not a reformatted number, so "1e3"
        /// goes into the query as 1e3. Anything else, such as "12,5", null or an overflowing value,
        /// becomes the SQL keyword NULL. Under SQL Server's default ANSI null setting a test like
        /// key_pk=NULL is never true, so that branch finds no rows instead of throwing.
        /// </summary>
        private static string sql_number(string value)
        {
            decimal number;
            if (value != null && decimal.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return value.Trim();
            }
            return "NULL";
        }

        /// <summary>
        /// `table` selects the branch and `json` must parse as a JSON object, otherwise
        /// JObject.Parse throws. Keys read with .ToString() must be present, because a missing key
        /// gives a null JToken. Keys read through Convert.ToString fall back to "" when absent.
        /// Returns "In-Valid" on a token mismatch and "" when no branch name matches.
        /// </summary>
        public string IList_Data_Json(string table, string json)
        {
            // locals
            string qry = "";
            // Stays "" unless a branch assigns it, so an unknown `table` value returns an empty
            // string.
            string collection = "";

            // parse json object
            var o = JObject.Parse(json);

            // table calls ------------------------------------------------------------------------- begin
            // validate token
            var token = o["token"] == null ? "" : o["token"].ToString();
            // An absent token compares as "", so the request is rejected unless the comparison
            // value is also empty.
            if (token != app_key)
            {
                json = "In-Valid";
                return json;
            }
            // The next three tests are plain ifs, separate from the else-if chain that starts at
            // "subhead_code". A match here still falls through those tests, but because `table`
            // holds one value, no second branch runs.
            if (table == "Validate_Partno")
            {
                var partno = o["partno"].ToString().Trim();
                // Removes every character other than word characters and dots from the requested
                // table name, so "dbo.Insp-Parts" becomes "dbo.InspParts" before it is spliced in
                // as an identifier.
                var table_name = Regex.Replace(o["table"].ToString().Trim(), @"[^\w.]", "");
                // Convert.ToInt32 throws on non-integer text, so only an int value is written
                // after inspection_id=.
                var inspection_id = Convert.ToInt32(o["inspect_id"].ToString().Trim());
                qry = " select prtno from " + table_name + " where inspection_id=" + inspection_id;
                collection = IList_GetTable(qry);
            }
            if (table == "Vehicle")
            {
                var vin = o["vin"].ToString().Trim();
                qry = " Select * from Vehicle where vin='" + sql_text(vin) + "'";
                collection = IList_GetTable(qry);
            }
            if (table == "inspection_parameter_op")
            {
                var paramId = o["parameter"].ToString().Trim();

                // The parameter test sits inside the inner join's ON clause and the type table is
                // right-joined. Every inspection_parameter_type row therefore comes back, with
                // op_id and the parameter name null where this parameter has no op row. A
                // non-numeric parameter becomes NULL, so every type is returned with null op
                // columns.
                qry = " select it.id,it.name,op.id as op_id,ip.name from inspection_parameter_op op " +
                    " inner join inspection_parameter ip on op.parameter = ip.id and op.parameter=" + sql_number(paramId) +
                    " right join inspection_parameter_type it on it.id = op.ptype;  ";
                collection = IList_GetTable(qry);
            }
            if (table == "inspection_parameter_byid")
            {
                var paramId = o["parameter"].ToString().Trim();

                // Unlike the branch above, inner joins plus a WHERE on ip.id return only the types
                // that actually have an op row for this parameter.
                qry = " select it.id,it.name,op.id as op_id,ip.name from inspection_parameter_op op " +
                " inner join inspection_parameter ip on op.parameter = ip.id " +
                " inner join inspection_parameter_type it on it.id = op.ptype " +
                " where ip.id=" + sql_number(paramId);
                collection = IList_GetTable(qry);
            }
            if (table == "subhead_code")
            {
                var par_subhead = o["code"].ToString().Trim();
                // Picks the child code under the given parent whose last dash-separated segment
                // sorts highest. For code 01-02-15: REVERSE gives 51-20-10, CHARINDEX finds the
                // dash at 3, LEFT takes 51, and REVERSE yields 15 as the sort key. The parent
                // column is RTRIM'd so trailing spaces in stored values are ignored.
                qry = " select top 1 code from ac where rtrim(parent)='" + sql_text(par_subhead) + "'" +
                     " order by REVERSE( LEFT(REVERSE(code), CHARINDEX('-', REVERSE(code)) - 1)) desc ;";
                collection = IList_GetTable(qry);
            }
            else if (table == "COA Get")
            {
                // Only the stored code is RTRIM'd. The incoming code is not trimmed here, so
                // leading or trailing spaces in the request stop it matching.
                qry = "select * from ac where rtrim(code)='" + sql_text(o["code"].ToString()) + "'";
                collection = IList_GetTable(qry);
            }
            else if (table == "GJ Balance")
            {
                // Balance of one Child account is total Ledger debits minus total Ledger credits
                // for that code. For example, debits of 500 and credits of 200 give 300, while
                // heavier credits give a negative number. The outer ISNULL yields 0 when the
                // account has no ledger rows at all. The same code is spliced into three places.
                qry = " select isnull(isnull(a.debit,0)-ISNULL(b.credit,0),0) " +
                  "     from ac " +
                  "     left join (select d_acode,sum(isnull(d_amt,0)) as debit from Ledger where rtrim(d_acode)='" + sql_text(o["code"].ToString().Trim()) + "' group by d_acode)a on a.d_acode=ac.code " +
                  "     left join (select c_acode,sum(isnull(c_amt,0)) as credit from Ledger where rtrim(c_acode)='" + sql_text(o["code"].ToString().Trim()) + "' group by c_acode)b " +
                  "     on b.c_acode=ac.code left join city on city.code=ac.city_code left join market on market.code=ac.market " +
                  "     where ac.type='Child' and rtrim(ac.code)='" + sql_text(o["code"].ToString().Trim()) + "' order by ac.title";
                collection = IList_GetTable(qry);
            }
            else if (table == "GJ Print")
            {
                // Sends three statements to IList_GetDataSet: the journal row with its debit and
                // credit account titles, the company header, and the l_user of the lowest-id Log
                // row of type GJ for the entry. A non-numeric key or entry becomes NULL and leaves
                // its set empty.
                qry = " select gj.*,db.title as debit,cd.title as credit,im.customer from General_Journal gj " +
                    " inner join ac db on db.code=gj.d_acode " +
                    " inner join ac cd on cd.code=gj.c_acode " +
                    " left join inspection_master im on im.id=gj.insp_id " +
                    " where key_pk=" + sql_number(o["key"].ToString()) + "; " +
                    " Select name,address,contactno from companysetup;  " +
                    "" +
                    " Select top 1 l_user from Log where type='GJ' and Entry=" + sql_number(o["entry"].ToString()) + " order by id ";
                collection = IList_GetDataSet(qry);
            }
            else if (table == "GJ List")
            {
                // Reports each Child account's balance as a magnitude with a side label. Debits
                // 200 and credits 500 give -300, shown as Balance 300 with type CR. A positive
                // difference is DR, and exactly zero is Nil. Accounts with no ledger rows count as
                // 0 through ISNULL and show Nil.
                qry = " select ac.Title,city.name as City,market.name as Market , " +
                    "     case when(isnull(a.debit,0)-ISNULL(b.credit,0))<0 then (isnull(a.debit,0)-ISNULL(b.credit,0))*-1 else (isnull(a.debit,0)-ISNULL(b.credit,0)) end as Balance, " +
                    "     Case when(isnull(a.debit,0)-ISNULL(b.credit,0))=0  then 'Nil' else " +
                    "     case when(isnull(a.debit,0)-ISNULL(b.credit,0))>0 then 'DR' else 'CR' end end as type " +
                    " ,ac.Code from ac " +
                    "     left join (select d_acode,sum(isnull(d_amt,0)) as debit from Ledger group by d_acode)a on a.d_acode=ac.code " +
                    "     left join (select c_acode,sum(isnull(c_amt,0)) as credit from Ledger group by c_acode)b " +
                    "     on b.c_acode=ac.code left join city on city.code=ac.city_code left join market on market.code=ac.market " +
                    "  where ac.type='Child' order by ac.title";
                collection = IList_GetTable(qry);
            }
            else if (table == "Get Linkno")
            {
                // checking partno related items
                string linkno_filter = "";
                // First looks up the linkno stored for the given partno. A non-blank result adds
                // an OR test, so items matching either the requested linkno or the partno's own
                // linkno are listed.
                string linkno_query = " select linkno from itemlinked i where LTRIM(RTRIM(i.partno))='" + sql_text(o["partno"].ToString().Trim()) + "'";
                string linkno = IList_ExecuteScalerValue_String(linkno_query);
                if (linkno.Trim() != "")
                {
                    linkno_filter = linkno_filter + " or LTRIM(RTRIM(p.linkno))='" + sql_text(linkno.Trim()) + "'";
                }
                // The Last Sa Rate subquery takes a dscrate from the item's lines in the
                // Sales_Detail group with the highest key_fk for that item, that is, its latest
                // sale by key.
                qry = "  select  p.idno as [Itemno],brand.name as Brand,item.name as Part,p.desc1 as Description,p.unit as Unit,p.inhnd as InHand," +
                    " (select top 1 dscrate from  Sales_Detail sd" +
                    " where sd.acitno = p.idno and sd.key_fk = (Select max(key_fk) from Sales_Detail where acitno = p.idno)) as [Last Sa Rate]," +
                    "p.last_pu as [Last Pu Rate],p.model_cr as [Models(s) For Circular],p.partno as [PartNumber],p.linkno as [LinkNo]," +
                    "p.vcode as[VendorCode],p.kept_place as[Kept Place], rtrim(maker.name) as Maker,rtrim(model.name) as Model,rtrim(origin.name) as [Origin],rtrim(rf.name) as [Reference]" +
                    " from itemlinked p " +
                    "     left  join origin on origin.code=p.origin" +
                    "  left join brand on brand.code=p.brnad left join item on item.code=p.part" +
                    "     left join model on model.id=p.model_maker" +
                    "  left join maker on maker.code=model.maker left join reference rf on rf.code=item.reference" +
                    "     where  p.idno>0 and LTRIM(RTRIM(p.linkno))='" + sql_text(o["linkno"].ToString().Trim()) + "'" +
                    "" + linkno_filter;
                collection = IList_GetTable(qry);
            }
            else if (table == "Get Invoice")
            {
                // Master and Child table names come from the request with everything but word
                // characters and dots removed. A row matches on key_pk or on invoice_no; whichever
                // value is non-numeric becomes NULL and matches nothing, so the other can still
                // hit. Lines come back in detail key order, aliased sn.
                qry = " select distinct  sm.key_pk,sm.clkdate,sm.days,sm.duedate,sm.dscr_p as inv_disc,sm.disc as inv_disc_amt" +
                      ",sm.mrdminv_no,sm.invtype,sm.invoice_no,sm.acode,sm.prtclar" +
                      ",sm.expmnininv,sm.courier,sm.gstp,sm.gsta,sm.itp,sm.ita,sm.prtclar,sm.collection,sm.balance" +
                      ",sm.closed," +
                      "sd.citmno,sd.prtno,sd.bn " +
                      ",sd.key_fk,sd.key_pk as sn,sd.acitno,sd.invdesc,sd.subdesc" +
                      ",sd.qty,sd.rate,sd.amt,sd.dscrate,sd.disc" +
                      ",sd.dscr_p,sd.ntamt from " + Regex.Replace(Convert.ToString(o["Master"]), @"[^\w.]", "") + " sm" +
                      " inner join " + Regex.Replace(Convert.ToString(o["Child"]), @"[^\w.]", "") + " sd on sm.key_pk=sd.key_fk  where sm.key_pk=" + sql_number(o["id"].ToString())
                      + " or sm.invoice_no=" + sql_number(o["invoice_no"].ToString()) + " order by sn;";
                collection = IList_GetTable(qry);
            }
            else if (table == "Invoice Next")
            {
                var currId = 0;
                // The int returned by Invoice_Next is written directly into the WHERE, so header
                // and lines are loaded for that key. This branch alone also returns a warehouse
                // column holding the line's own warehouse when set and the header's otherwise. For
                // example, a null line_warehouse with sm.warehouse 3 gives 3.
                currId = Invoice_Next(Convert.ToInt32(o["id"].ToString()), Regex.Replace(Convert.ToString(o["Master"]), @"[^\w.]", ""), o["Child"].ToString());
                qry = "select distinct  sm.key_pk,sm.clkdate,sm.days,sm.duedate,sm.dscr_p as inv_disc,sm.disc as inv_disc_amt ,case when sd.line_warehouse is null then sm.warehouse else sd.line_warehouse end as warehouse" +
               ",sm.mrdminv_no,sm.invtype,sm.invoice_no,sm.acode,sm.prtclar" +
               ",sm.expmnininv,sm.courier,sm.gstp,sm.gsta,sm.itp,sm.ita,sm.prtclar,sm.collection,sm.balance" +
               ",sm.closed," +
               "sd.citmno,sd.prtno,sd.bn ,sd.key_fk,sd.key_pk as sn" +
               ",sd.acitno,sd.invdesc,sd.subdesc,sd.qty,sd.rate,sd.amt,sd.dscrate" +
               ",sd.disc,sd.dscr_p,sd.ntamt,sd.line_warehouse from " + Regex.Replace(Convert.ToString(o["Master"]), @"[^\w.]", "") + " sm" +
               " inner join " + Regex.Replace(Convert.ToString(o["Child"]), @"[^\w.]", "") + " sd on sm.key_pk=sd.key_fk  where sm.key_pk=" + currId + " order by sn";
                collection = IList_GetTable(qry);
            }
            else if (table == "Invoice Previous")
            {
                var currId = 0;
                // Same load as "Invoice Next" but keyed by Invoice_Previous's result, and without
                // the derived warehouse column; only the raw sd.line_warehouse is returned.
                currId = Invoice_Previous(Convert.ToInt32(o["id"].ToString()), Regex.Replace(Convert.ToString(o["Master"]), @"[^\w.]", ""), o["Child"].ToString());
                qry = "select distinct  sm.key_pk,sm.clkdate,sm.days,sm.duedate,sm.dscr_p as inv_disc,sm.disc as inv_disc_amt" +
               ",sm.mrdminv_no,sm.invtype,sm.invoice_no,sm.acode,sm.prtclar" +
               ",sm.expmnininv,sm.courier,sm.gstp,sm.gsta,sm.itp,sm.ita,sm.prtclar,sm.collection,sm.balance" +
               ",sm.closed," +
               "sd.citmno,sd.prtno,sd.bn,sd.key_fk,sd.key_pk as sn" +
               ",sd.acitno,sd.invdesc,sd.subdesc,sd.qty,sd.rate,sd.amt,sd.dscrate" +
               ",sd.disc,sd.dscr_p,sd.ntamt,sd.line_warehouse from " + Regex.Replace(Convert.ToString(o["Master"]), @"[^\w.]", "") + " sm" +
               " inner join " + Regex.Replace(Convert.ToString(o["Child"]), @"[^\w.]", "") + " sd on sm.key_pk=sd.key_fk  where sm.key_pk=" + currId + " order by sn";
                collection = IList_GetTable(qry);
            }
            else if (table == "Invoice First")
            {
                var currId = 0;
                // Needs no id from the request; the key comes from Invoice_First given the table
                // names. The column list matches "Invoice Previous".
                currId = Invoice_First(Regex.Replace(Convert.ToString(o["Master"]), @"[^\w.]", ""), o["Child"].ToString());
                qry = "select distinct  sm.key_pk,sm.clkdate,sm.days,sm.duedate,sm.dscr_p as inv_disc,sm.disc as inv_disc_amt" +
               ",sm.mrdminv_no,sm.invtype,sm.invoice_no,sm.acode,sm.prtclar" +
               ",sm.expmnininv,sm.courier,sm.gstp,sm.gsta,sm.itp,sm.ita,sm.prtclar,sm.collection,sm.balance" +
               ",sm.closed," +
               "sd.citmno,sd.prtno,sd.bn,sd.key_fk,sd.key_pk as sn" +
               ",sd.acitno,sd.invdesc,sd.subdesc,sd.qty,sd.rate,sd.amt,sd.dscrate" +
               ",sd.disc,sd.dscr_p,sd.ntamt,sd.line_warehouse from " + Regex.Replace(Convert.ToString(o["Master"]), @"[^\w.]", "") + " sm" +
               " inner join " + Regex.Replace(Convert.ToString(o["Child"]), @"[^\w.]", "") + " sd on sm.key_pk=sd.key_fk  where sm.key_pk=" + currId + " order by sn";
                collection = IList_GetTable(qry);
            }
            else if (table == "Invoice Last")
            {
                var currId = 0;
                // Keyed by Invoice_Last's result. The column list matches "Invoice First".
                currId = Invoice_Last(Regex.Replace(Convert.ToString(o["Master"]), @"[^\w.]", ""), o["Child"].ToString());
                qry = "select distinct  sm.key_pk,sm.clkdate,sm.days,sm.duedate,sm.dscr_p as inv_disc,sm.disc as inv_disc_amt" +
               ",sm.mrdminv_no,sm.invtype,sm.invoice_no,sm.acode,sm.prtclar" +
               ",sm.expmnininv,sm.courier,sm.gstp,sm.gsta,sm.itp,sm.ita,sm.prtclar,sm.collection,sm.balance" +
               ",sm.closed," +
               "sd.citmno,sd.prtno,sd.bn,sd.key_fk,sd.key_pk as sn" +
               ",sd.acitno,sd.invdesc,sd.subdesc,sd.qty,sd.rate,sd.amt,sd.dscrate" +
               ",sd.disc,sd.dscr_p,sd.ntamt,sd.line_warehouse from " + Regex.Replace(Convert.ToString(o["Master"]), @"[^\w.]", "") + " sm" +
               " inner join " + Regex.Replace(Convert.ToString(o["Child"]), @"[^\w.]", "") + " sd on sm.key_pk=sd.key_fk  where sm.key_pk=" + currId + " order by sn";
                collection = IList_GetTable(qry);
            }
            else if (table == "General Current")
            {
                // Convert.ToInt32 throws on a missing or non-integer id instead of building a
                // query.
                qry = "select * from General_Journal where key_pk=" + Convert.ToInt32(o["id"].ToString()) + " Order by key_pk asc";
                collection = IList_GetTable(qry);
            }
            else if (table == "Get General")
            {
                // Returns every journal row sharing the gjno, in key order, with edate formatted
                // by SQL style 105 as dd-mm-yyyy.
                qry = "select *,convert(varchar,cast(date as date), 105) as edate from General_Journal  where gjno=" + Convert.ToInt32(o["invoice_no"].ToString()) + " Order by key_pk asc";
                collection = IList_GetTable(qry);
            }
            else if (table == "Find ReOrder")
            {
                // Parses the same json again. Each filter below is added only when its key's text
                // is non-empty, so all five keys must be present: a missing key throws on
                // ToString. The key_pk>0 base condition lets each filter start with "and".
                var o1 = JObject.Parse(json);
                var extra = " where sm.key_pk>0 ";
                if (o1["from"].ToString() != string.Empty)
                {
                    extra = extra + " and  CAST(sm.clkdate AS DATE) >= CAST( '" + sql_text(o1["from"].ToString()) + "' AS DATE) ";
                }
                if (o1["to"].ToString() != string.Empty)
                {
                    extra = extra + " and CAST(sm.clkdate AS DATE) <= CAST( '" + sql_text(o1["to"].ToString()) + "' AS DATE) ";
                }
                if (o1["reorder_no"].ToString() != string.Empty)
                {
                    // Non-integer reorder or entry numbers throw here rather than reaching the
                    // query.
                    extra = extra + " and sm.invoice_no=" + Convert.ToInt32(o1["reorder_no"].ToString().Trim()) + "";
                }
                if (o1["entry_no"].ToString() != string.Empty)
                {
                    extra = extra + " and sm.key_pk=" + Convert.ToInt32(o1["entry_no"].ToString().Trim()) + "";
                }
                // Keeps only the digits of records, so "50 rows" becomes "50". An empty result
                // drops TOP entirely. A digit string beyond Int32 range throws in Convert.ToInt32
                // when the parameter is built.
                string records = Regex.Replace(o1["records"].ToString(), @"\D", "");
                // Items is the count of detail lines per order, produced by grouping on the header
                // columns. Status is blank unless closed is set to a non-zero value.
                qry = " select " + (records == "" ? "" : "top (@records)") + " sm.key_pk as [Computrized No],sm.invoice_no as [Reorder.no],"
                            + "FORMAT(Cast( sm.clkdate as Date), 'dd-MM-yyyy') as [Reorder.Date],"
                            + "count(*) as [Items],Case when isnull(sm.closed,0)=0 then ''  else 'Closed'  end as Status" +
                            " from Purchase_Order sm inner join Purchase_Order_Detail sd on sm.key_pk=sd.key_fk  "
                            + "" + extra + "  group by sm.key_pk,sm.invoice_no,sm.clkdate,sm.closed order by [Reorder.no],[Reorder.Date]";
                // Returns immediately with @records bound as a SqlParameter; when records is empty
                // the value 0 is bound but not referenced.
                return IList_GetTable(qry, new System.Data.SqlClient.SqlParameter("@records", records == "" ? 0 : Convert.ToInt32(records)));
            }
            else if (table == "Get Stock")
            {
                // Inner joins to warehouse twice, once for the source and once for the
                // destination, so a transfer line whose either warehouse id has no warehouse row
                // is left out.
                qry = "select sm.key_pk,sm.clkdate,sm.invoice_no,sm.mrdminv_no,sm.remarks" +
                ",sd.citmno,sd.prtno,sd.bn " +
                "" +
                ",sd.acitno,sd.invdesc,sd.tfq,sd.tflctncd as wh_From,sd.ttlctncd as wh_to" +
                ",wh1.name as name_from,wh2.name as name_to,sd.remarks as line_remarks from " + Regex.Replace(Convert.ToString(o["Master"]), @"[^\w.]", "") + " sm" +
                " inner join " + Regex.Replace(Convert.ToString(o["Child"]), @"[^\w.]", "") + " sd on sm.key_pk=sd.key_fk inner join warehouse as wh1 on wh1.id=sd.tflctncd inner join warehouse as wh2 on wh2.id=sd.ttlctncd   where key_fk=" + sql_number(o["id"].ToString()) + "";
                collection = IList_GetTable(qry);
            }
            else if (table == "Stock_Ledger")
            {
                // Builds one batch of eight SELECT statements over a single declared @id. Each
                // block below is commented with its result-set index from 0 to 7, in the order
                // IList_GetDataSet receives them.
                var prodId = o["product"].ToString();
                // The product id is set once into @id and reused by every statement. A non-numeric
                // product becomes NULL, so every set comes back empty. In set 1, rows with rec
                // above 0 are receipts labelled OPENING, PURCHASE or SALES RETURN from estatus.
                // Rows with rec of 0 are issues labelled SALES or PURCHASE RETURN, and SubIssued
                // shows gross_amount minus disc only when loose_iss is positive.
                qry = "declare @id int;set @id=" + sql_number(prodId) + ";";
                // (0) all movements
                qry += " select s.idno,s.pidno,s.edate,ac.title,s.estatus, s.rate,s.gross_amount,s.disc_rate,s.disc_p,s.disc,s.rec,s.iss,s.loose_iss,wh.name as warehouse,s.refno,s.description,s.remarks" +
                    " from stock s " +
                    " left join ac on ac.code=s.acode left join warehouse wh on wh.id=s.warehouse where product=@id order by edate,idno;";

                // (1) main grid
                qry += " select * from(" +
                    "  select s.idno,s.pidno,s.edate,s.estatus,case when estatus='OP' then 'OPENING' when estatus='PU' or estatus='PI' then 'PURCHASE' when estatus='SR' then 'SALES RETURN'  end Particular" +
                    ", ac.title,s.rate,s.gross_amount,s.disc_rate,s.disc_p,s.disc,s.rec as Qty,null as 'SubIssued',s.refno,s.description,wh.name as warehouse " +
                    "  from stock s" +
                    " left join warehouse wh on wh.id=s.warehouse " +
                    " left join ac on ac.code=s.acode where product=@id and ISNULL(rec,0)>0  " +
                    " union all " +
                    " select s.idno,s.pidno,s.edate,s.estatus,case when estatus='SI' then 'SALES'  " +
                    "  when estatus='PR' then 'PURCHASE RETURN'  end Particular" +
                    ",ac.title,s.rate,s.gross_amount,s.disc_rate,s.disc_p,s.disc," +
                    "s.iss as qty,case when isnull(s.loose_iss,0)>0 then  (s.gross_amount-isnull(s.disc,0)) else null end,s.refno ,s.description,wh.name as warehouse from stock s " +
                    " left join warehouse wh on wh.id=s.warehouse  " +
                    " left join  ac on ac.code=s.acode where product=@id and ISNULL(rec,0)=0  " +
                    ") a order by a.edate";
                //(2) main master summary
                qry += " select im.op_qty as Opening_Qty,im.op_amt as Opening_Amount,SI.Qty as Sales_Qty,SI.Amount as Sales_Amount,SR.Qty as Sales_Return_Qty,SR.Amount as Sales_Return_Amount,"
                    + "  PI.Qty as Purchase_Qty,PI.Amount as Purchase_Amount,PR.Qty as Purchase_Return_Qty,PR.Amount as Purchase_Return_Amount from itemlinked im " +
                    "  left join" +
                    "  (select sd.acitno,sum(sd.qty) as Qty,sum((sd.qty*sd.rate)-sd.disc) as Amount from " +
                    "  Sales_Detail sd " +
                    "  where acitno=@id group by sd.acitno" +
                    "  )SI on SI.acitno=im.idno" +
                    "  left join" +
                    "  (select sd.acitno,sum(sd.qty) as Qty,sum((sd.qty*sd.rate)-sd.disc) as Amount from " +
                    "  Sales_Return_Detail sd " +
                    "  where acitno=@id group by sd.acitno" +
                    "  )SR on SR.acitno=im.idno" +
                    "  left join" +
                    "  (select sd.acitno,sum(sd.qty) as Qty,sum((sd.qty*sd.rate)-sd.disc) as Amount from " +
                    "  Purchase_Detail sd " +
                    "  where acitno=@id group by sd.acitno" +
                    "  )PI on PI.acitno=im.idno" +
                    "  left join" +
                    "  (select sd.acitno,sum(sd.qty) as Qty,sum((sd.qty*sd.rate)-sd.disc) as Amount from " +
                    "  Purchase_Return_Detail sd " +
                    "  where acitno=@id group by sd.acitno" +
                    "  )PR on PR.acitno=im.idno" +
                    "  where im.idno=@id;";

                // (3) transfer records
                qry += "   select sm.key_pk,sm.clkdate,sm.invoice_no,sd.ttq as qty,w2.name as from_wh,w1.name as to_wh,sd.remarks from Stock_Transfer_Master sm "
                    + "   inner join Stock_Transfer_Detail sd on sm.key_pk=sd.key_fk "
                    + "   inner join warehouse w1 on rtrim(w1.id)=rtrim(sd.ttlctncd) "
                    + "   inner join warehouse w2 on rtrim(w2.id)=rtrim(sd.tflctncd) "
                    + "   where acitno=@id;";

                // (4) quotations
                qry += "  select t1.key_pk,t1.invoice_no,ac.title,t1.vn_number,t1.reg_number,t1.date,t1.Quotation_Qty,t2.Sales_Qty"
                    + ",t2.Inv_Rate,u.USERS_NAME,ac.code,au.USERS_NAME as auth_by,t1.closed,qd.* " +
                    " from(" +
                    "    select qm.key_pk,qm.invoice_no,qm.date,qm.acode,qm.vn_number,qm.reg_number,qm.users,qm.auth_by,qm.closed" +
                    "  ,qd.acitno,qd.rate, sum(qd.qty) as Quotation_Qty" +
                    "   from Quotation_Master qm " +
                    "inner join Quotation_Detail qd on qm.key_pk = qd.key_fk" +
                    " " +
                    "where qd.acitno=@id   " +
                    "    group by qm.key_pk,qm.invoice_no,qm.vn_number,qm.reg_number,qm.date,qm.acode,qm.users,qm.closed" +
                    ",qm.auth_by, qd.acitno,qd.rate" +
                    ")t1 left JOIN" +
                    "(" +
                    "    select qm.key_pk, qm.quotation_no, qd.acitno,qd.rate as Inv_Rate, sum(qd.qty) as Sales_Qty from Sales_Master qm" +
                    "    inner join Sales_Detail qd on qm.key_pk = qd.key_fk" +
                    "    where acitno=@id  and quotation_no is not null group by qm.quotation_no,qm.key_pk,qd.acitno,qd.rate)t2 on t1.key_pk = t2.quotation_no  " +
                    "    left join USERS u on u.USERS=t1.users left join USERS au on au.USERS=t1.auth_by " +
                    "   inner join ac on ac.code=t1.acode " +
                    " inner join itemlinked im on im.idno=t1.acitno inner join brand br on im.brnad=br.code " +
                    "   inner join Quotation_Detail qd on qd.key_fk=t1.key_pk and qd.acitno=@id ;";

                // (5) purchase orders
                qry += " select distinct sm.invoice_no as [Invno],FORMAT(Cast( sm.clkdate as Date), 'dd-MM-yyyy') as [InvDate]," +
                    "    sd.qty as [Qty],sd.rate as [Rate],sd.amt as [Amount],sd.dscrate as[Disc-Rate],sd.dscr_p as [Disc-Per]," +
                    "   sd.disc as [DiscAmount],gstp as [Gst - Per],gsta as [GstAmount],(sd.amt - sd.disc + gsta) as [NetAmount],isnull(sm.closed, 0) as Closed,u.USERS_NAME,sm.key_pk" +
                    "   from Purchase_Order sm " +
                    "  inner" +
                    "   join Purchase_Order_Detail sd on sm.key_pk = sd.key_fk " +
                    "  left join USERS u on u.USERS=sm.users " +
                    "   where sd.acitno=@id order by Invno;";

                // (6) arrivals
                qry += " select *,FORMAT(Cast( am.clkdate as Date), 'dd-MM-yyyy') as [ArrDate] from Arrivals_Master am " +
                    " inner join Arrival_Detail ad on am.key_pk=ad.key_fk left join USERS u on u.USERS=am.users where acitno=@id order by am.key_pk;";

                // (7) warehouse balances
                qry += " select st.warehouse,wh.name,(sum(ISNULL(rec,0))-sum(ISNULL(iss,0))) as Balance from stock st " +
                     "    inner join warehouse wh on wh.id = st.warehouse inner join itemlinked im on im.idno = st.product" +
                     "   where im.idno= @id group by product,st.warehouse,wh.name,im.partno order by wh.name;";
                // In set 2 each amount is sum of qty*rate minus disc, so 5 units at 100 with disc
                // 20 give 480. Set 4 matches quotations to sales through
                // Sales_Master.quotation_no. Set 7 gives per-warehouse balance as total rec minus
                // total iss; rec 10 and iss 4 give 6.
                return IList_GetDataSet(qry);
            }
            else if (table == "Log")
            {
                // Text filters use Convert.ToString, so an absent key becomes "" and is skipped.
                // entry is required, because a missing key throws on ToString.
                var user = System.Convert.ToString(o["user"]).Trim();
                var module = System.Convert.ToString(o["module"]).Trim();
                var from = System.Convert.ToString(o["from"]).Trim();
                var to = System.Convert.ToString(o["to"]).Trim();
                var entry = Convert.ToInt32(o["entry"].ToString());
                qry = "  select id as Idno,Entry as Entryno,edate as Datetime,type as Module,l_user as Users,s_user as System_Users,remarks as Reamrks,type" +
                    "    from Log where id is not null";
                // The date range applies only when both from and to are given; one bound alone is
                // ignored.
                if (from != string.Empty && to != string.Empty)
                {
                    qry = qry + " and CAST(edate AS DATE) >= CAST( '" + sql_text(from) + "' AS DATE)  AND CAST(edate AS DATE) <= CAST( '" + sql_text(to) + "' AS DATE) ";
                }
                if (user != string.Empty)
                {
                    qry = qry + " and l_user='" + sql_text(user) + "'";
                }
                if (module != string.Empty)
                {
                    qry = qry + " and type='" + sql_text(module) + "'";
                }
                // An entry of 0 or less adds no entry filter.
                if (entry > 0)
                {
                    qry = qry + " and Entry=" + entry + "";
                }
                collection = IList_GetTable(qry);
            }
            else if (table == "Get Log")
            {
                var id = Convert.ToInt32(o["id"].ToString());
                // Returns the single data value of the Log row through
                // IList_ExecuteScalerValue_String rather than a table.
                qry = "select data  from Log where id=" + id + "";
                collection = IList_ExecuteScalerValue_String(qry);
            }
            else if (table == "Log Insert")
            {
                var User = o["User"].ToString();
                // Inside this block the local named System hides the System namespace, so a
                // System.-qualified call cannot be written here.
                var System = o["System"].ToString();
                var desc = o["desc"].ToString();
                // Inserts a log row with null Entry, type 'Lg' and empty data. The timestamp is
                // the server's local time formatted as yyyy-MM-dd HH:mm:ss text. The helper's
                // return value is converted to a string for the caller.
                qry = "insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(null,'Lg','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + sql_text(System) + "','" +
                    "" + sql_text(User) + "','" + sql_text(desc) + "','')";
                collection = Convert.ToString(IList_execute(qry));
            }
            else if (table == "Find CR")
            {
                var entry = System.Convert.ToString(o["entry"]).Trim();
                var maincode = System.Convert.ToString(o["maincode"]).Trim();
                var acode = System.Convert.ToString(o["acode"]).Trim();
                var from = System.Convert.ToString(o["from"]).Trim();
                var to = System.Convert.ToString(o["to"]).Trim();
                var amount = System.Convert.ToString(o["amount"]).Trim();
                var type = System.Convert.ToString(o["type"]).Trim();
                var chequeno = System.Convert.ToString(o["chequeno"]).Trim();
                // Amount adds debit and credit with nulls as 0, so a row with null debit and
                // credit 250 shows 250. The voucher type filter is always applied, so an empty
                // type matches only rows whose type is ''.
                qry = " select vm.idno,vm.Entry,Convert(varchar(11) ,vm.edate,105) as Date,a.TITLE,vd.description,isnull(vd.debit,0)+ISNULL(vd.credit,0) as Amount,vd.chequeno from " +
                    "VoucherMaster vm,VoucherDetail vd ,ac a where vm.idno=vd.MEntry and vd.acode=a.code and vm.type='" + sql_text(type) + "'";
                if (entry != string.Empty)
                {
                    // A non-integer entry throws in Convert.ToInt32 rather than being skipped.
                    qry = qry + " and vm.entry= " + Convert.ToInt32(entry) + "";
                }
                if (maincode != string.Empty)
                {
                    qry = qry + " and RTRIM(vm.maincode)='" + sql_text(maincode.Trim()) + "'";
                }
                if (acode != string.Empty)
                {
                    qry = qry + " and RTRIM(vd.acode)='" + sql_text(acode.Trim()) + "'";
                }
                if (from != string.Empty && to != string.Empty)
                {
                    qry = qry + "  and CAST(vm.edate AS DATE) >= CAST( '" + sql_text(from) + "' AS DATE)  AND CAST(vm.edate AS DATE) <= CAST( '" + sql_text(to) + "' AS DATE) ";
                }
                if (amount != string.Empty)
                {
                    // The amount must equal either the debit or the credit of the same detail row.
                    qry = qry + " and (vd.debit=" + Convert.ToDecimal(amount) + " or vd.credit=" + Convert.ToDecimal(amount) + ")";
                }
                if (chequeno != string.Empty)
                {
                    qry = qry + " and vd.chequeno='" + sql_text(chequeno) + "'";
                }
                collection = IList_GetTable(qry);
            }
            else if (table == "Find RT")
            {
                var cheqdate = System.Convert.ToString(o["cheqdate"]).Trim();
                var amount = System.Convert.ToString(o["amount"]).Trim();
                var chequeno = System.Convert.ToString(o["cheqno"]).Trim();
                // The voucher type is fixed to BP, and vd.id is returned first so rows can be fed
                // back into "Get Pending Cheque".
                qry = " select vd.id,vm.Entry,Convert(varchar(11) ,vm.edate,105) as Date,a.TITLE,vd.description,isnull(vd.debit,0)+ISNULL(vd.credit,0) as Amount,vd.chequeno,vm.idno from VoucherMaster vm,VoucherDetail vd ,ac a where vm.idno=vd.MEntry and vd.acode=a.code and vm.type='BP'";
                if (cheqdate != string.Empty)
                {
                    // The cheque date acts only as a lower bound; later cheques also match.
                    qry = qry + "  and CAST(vd.cheqdate AS DATE) >= CAST( '" + sql_text(cheqdate) + "' AS DATE) ";
                }
                if (amount != string.Empty)
                {
                    qry = qry + " and (vd.debit=" + Convert.ToDecimal(amount) + " or vd.credit=" + Convert.ToDecimal(amount) + ")";
                }
                if (chequeno != string.Empty)
                {
                    qry = qry + " and vd.chequeno='" + sql_text(chequeno.Trim()) + "'";
                }
                collection = IList_GetTable(qry);
            }
            else if (table == "Get Pending Cheque")
            {
                var flag = false;
                var where_clause = " ";
                // data is a JSON array deserialised into a DataTable, and the first column of each
                // row is taken as a detail id. The first id opens a WHERE and later ones are OR'd
                // on, so ids 4 and 9 give " where vd.id=4 or vd.id=9". An empty array leaves no
                // WHERE, and every voucher row is returned.
                DataTable d = (DataTable)Newtonsoft.Json.JsonConvert.DeserializeObject(o["data"].ToString(), typeof(DataTable));
                foreach (DataRow r in d.Rows)
                {
                    if (flag == false)
                    {
                        where_clause = where_clause + " where vd.id=" + sql_number(r[0].ToString()) + "";
                        flag = true;
                    }
                    else
                    {
                        where_clause = where_clause + " or vd.id=" + sql_number(r[0].ToString()) + "";
                    }
                }
                // Rec is the acode of the VoucherDetail row whose Id equals this row's issued
                // value.
                qry = "select *,(select acode from VoucherDetail where Id=vd.issued) as Rec from VoucherMaster vm inner join VoucherDetail vd on vm.idno=vd.MEntry  " + where_clause;
                collection = IList_GetTable(qry);
            }
            else if (table == "Print Bank Voucher")
            {
                // Three statements for IList_GetDataSet: the bank voucher lines with bank, debit
                // and credit titles, the company header, and the lowest-id Log user for the given
                // type and voucher number.
                qry = " select Convert(varchar(11) ,vm.edate,105) as Date,vm.Entry,vd.Description,Convert(varchar(11) ,vd.cheqdate,105) as ChqDate, b.name as Bank,vd.chequeno as Chqno,vd.Chequetitle as ChqTitle,"
                    + "ac2.title as Debit,ac.title as Credit,ISNULL(vd.debit,0)+ISNULL(vd.credit,0) as Amount " +
                    " from VoucherMaster vm inner join VoucherDetail vd on vm.idno=vd.MEntry" +
                    " inner join ac on ac.code=vd.acode" +
                    " inner join ac ac2 on ac2.code=vm.maincode " +
                    " inner join Bank b on b.Code=vd.Bank" +
                    " where   vm.idno=" + sql_number(o["idno"].ToString()) + "" +
                    " Select name,address,contactno from companysetup" +
                    "" +
                    " Select top 1 l_user from Log where type='" + sql_text(o["type"].ToString()) + "' and Entry=" + sql_number(o["vno"].ToString()) + " order by id ";
                collection = IList_GetDataSet(qry);
            }
            else if (table == "Get Product Like")
            {
                // Matches linkno anywhere in the text. sql_text only doubles quotes, so % or _ in
                // txt still act as LIKE wildcards.
                qry = " select idno,partno,linkno from itemlinked where linkno like '%" + sql_text(System.Convert.ToString(o["txt"]).Trim()) + "%' ;";
                collection = IList_GetTable(qry);
            }
            else if (table == "Find Invoice")
            {
                var table_child = "";
                var extra = "";
                // Parses the request again. The date tests trim the value, but the untrimmed text
                // is what gets quoted into the query. Each filter is independent, so a from bound
                // without a to bound still applies.
                if (json != string.Empty)
                {
                    // filters
                    o = JObject.Parse(json);
                    if (System.Convert.ToString(o["from"]).Trim() != string.Empty)
                    {
                        extra = extra + "  and CAST(sm.date AS DATE) >= CAST( '" + sql_text(System.Convert.ToString(o["from"])) + "' AS DATE) ";
                    }
                    if (System.Convert.ToString(o["to"]).Trim() != string.Empty)
                    {
                        extra = extra + "  AND CAST(sm.date AS DATE) <= CAST( '" + sql_text(System.Convert.ToString(o["to"])) + "' AS DATE) ";
                    }
                    if (System.Convert.ToString(o["invoice"]) != string.Empty)
                    {
                        extra = extra + " and sm.invoice_no=" + sql_number(System.Convert.ToString(o["invoice"])) + " ";
                    }
                    if (System.Convert.ToString(o["bookno"]) != string.Empty)
                    {
                        extra = extra + " and sm.mrdminv_no='" + sql_text(System.Convert.ToString(o["bookno"])) + "' ";
                    }
                    if (System.Convert.ToString(o["netamount"]) != string.Empty)
                    {
                        // netamount and warehouse go through Convert, which throws on non-numeric
                        // text instead of dropping the filter.
                        extra = extra + " and sm.ttlamtnet=" + Convert.ToDecimal(o["netamount"]) + " ";
                    }
                    if (System.Convert.ToString(o["warehouse"]) != string.Empty)
                    {
                        extra = extra + " and  sm.warehouse=" + Convert.ToInt32(o["warehouse"].ToString()) + " ";
                    }
                    if(System.Convert.ToString(o["city"]) != string.Empty)
                    {
                        extra = extra + " and  ac.city_code='" + sql_text(System.Convert.ToString(o["city"])) + "' ";
                    }
                    if (System.Convert.ToString(o["account"]) != string.Empty)
                    {
                        extra = extra + " and  ac.code='" + sql_text(System.Convert.ToString(o["account"])) + "' ";
                    }
                    if (System.Convert.ToString(o["mode"]) != string.Empty)
                    {
                        extra = extra + " and  sm.invtype='" + sql_text(System.Convert.ToString(o["mode"])) + "' ";
                    }


                }
                // Only these four type values choose the header and line tables. For any other
                // type, table keeps the value "Find Invoice" and table_child stays empty.
                // Reassigning table does not affect branch selection, which has already happened.
                if (o["type"].ToString() == "Sales_Master") { table = "Sales_Master"; table_child = " Sales_Detail"; }
                if (o["type"].ToString() == "Sales_Return_Master") { table = " Sales_Return_Master"; table_child = " Sales_Return_Detail "; }
                if (o["type"].ToString() == "Purchase_Master") { table = "Purchase_Master"; table_child = " Purchase_Detail "; }
                if (o["type"].ToString() == "Purchase_Return_Master") { table = "Purchase_Return_Master"; table_child = " Purchase_Return_Detail "; }
                // Same digit-only handling as records above: an empty result drops TOP, and the
                // value is bound as @record.
                string record = Regex.Replace(o["record"].ToString(), @"\D", "");
                // Totals are summed per invoice across its lines, and results are ordered by
                // invoice_no descending so the highest numbers come first.
                qry = " Select " + (record == "" ? "" : "top (@record)") + " sm.key_pk,sm.invoice_no as [Cmp-InvNo],"
                    + "sm.mrdminv_no as [Book-InvNo],Convert(varchar(11) ,sm.date,105) as [Inv-Date],ac.title as [Party-Name],"
                    + "ac.code as [Party-Code],sum(ISNULL(sd.qty,0)) as TotalItem,sum(ISNULL(sd.ntamt,0))as [Total-Amt-Net],sm.invtype as Type,wh.name as GoDown from " + table + " "
                    + " as sm left join ac on ac.code=sm.acode left join warehouse wh on wh.id=sm.warehouse "
                    + " inner join " + table_child + " sd on sm.key_pk=sd.key_fk   where sm.key_pk is not null " + extra + "" +
                    "  group by sm.key_pk,sm.invoice_no,sm.mrdminv_no ,ac.title,ac.code,sm.invtype,sm.date ,wh.name order by sm.invoice_no desc";
                collection = IList_GetTable(qry, new System.Data.SqlClient.SqlParameter("@record", record == "" ? 0 : Convert.ToInt32(record)));
            }

            // --------------------------------------------------------------------------------------- end
            return collection;
        }
    }
}
