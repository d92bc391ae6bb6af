/*
 * Builds SQL Server report queries from JSON requests and hands the SQL text to IList_GetTable or
 * IList_GetDataSet, returning their string result. Report_Sales and Report_ReOrder2 share the same
 * steps. They parse the JSON, strip the master and child table names down to word characters and
 * dots, and check that both dates are yyyy-MM-dd. They then build a WHERE clause from the date
 * range and any non-empty filter codes, quoting the codes with SqlQuote. Report_Load and
 * Report_Load_Quotation send batches of lookup queries as one string, and the quotation variant
 * adds three result sets after the same eight.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IO = System.IO;
using System.Data.SqlClient;
using System.Globalization;
using System.Text.RegularExpressions;

namespace WorkShop_Services
{
	public partial class Service1 : IService1
	{
        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' SQL literal; for example
        /// O'Neil becomes O''Neil, and a null input comes back as null.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

		#region All Getting Reports

		/// <summary>
		/// Expects JSON with keys index, from, to, Master, Child and the nine filter codes. The
		/// index picks one of five query shapes, and each shape has two index values (0/5, 1/6,
		/// 2/7, 3/8, 4/9).
		/// </summary>
		public string Report_Sales(string json)
		{
			JObject JSON = JObject.Parse(json);
			// Convert.ToInt32 throws if index is missing or not numeric, and a value outside 0-9
			// matches no branch below.
			var Mode = Convert.ToInt32(JSON["index"].ToString());
			var FromDate = JSON["from"].ToString();
			var ToDate = JSON["to"].ToString();
			// Master and Child are pasted into the FROM clause as table names. Keeping only word
			// characters and dots turns a value like "dbo.Sale Master" into "dbo.SaleMaster".
			JSON["Master"] = Regex.Replace(Convert.ToString(JSON["Master"]), @"[^\w.]", "");
			JSON["Child"] = Regex.Replace(Convert.ToString(JSON["Child"]), @"[^\w.]", "");
			// ParseExact throws FormatException unless from and to match yyyy-MM-dd exactly, so a
			// malformed date stops the request here, before the raw strings are placed in Search.
			var FDate = DateTime.ParseExact(FromDate, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("MM-dd-yyyy");
			var TDate = DateTime.ParseExact(ToDate, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("MM-dd-yyyy");

			var MySql = "";
			// Casting both sides to DATE drops the time of day, so the range includes every sale
			// on the to date, whatever its clock time.
			var Search = " where  CAST(sm.clkdate AS DATE) >= CAST( '" + FromDate + "' AS DATE)  AND CAST(sm.clkdate AS DATE) <= CAST( '" + ToDate + "' AS DATE) ";
			// SearchMacc follows Search but doubles every quote, so the whole clause can itself
			// sit inside a quoted SQL string.
			var SearchMacc = " where  CAST(sm.clkdate AS DATE) >= CAST( ''" + FromDate + "'' AS DATE)  AND CAST(sm.clkdate AS DATE) <= CAST( ''" + ToDate + "'' AS DATE) ";

			// Each filter key must exist, or ToString on the null token throws. An empty string
			// skips the filter, but the check runs before Trim, so a value of spaces still adds a
			// filter for code ''.
			if (JSON["acode"].ToString() != string.Empty) { Search += " and ac.code='" + SqlQuote(JSON["acode"].ToString().Trim()) + "'" ; SearchMacc += " and ac.code=''" + JSON["acode"].ToString().Trim() + "'' "; }
			if (JSON["city"].ToString() != string.Empty) { Search += " and city.code='" + SqlQuote(JSON["city"].ToString().Trim()) + "'" ; SearchMacc += " and city.code=''" + JSON["city"].ToString().Trim() + "'' "; ; }
			if (JSON["item"].ToString() != string.Empty) { Search += " and item.code='" + SqlQuote(JSON["item"].ToString().Trim()) + "'"; SearchMacc += " and item.code=''" + JSON["item"].ToString().Trim() + "'' "; }
			if (JSON["partno"].ToString() != string.Empty) { Search += " and im.idno='" + SqlQuote(JSON["partno"].ToString().Trim()) + "'"; SearchMacc += " and im.idno=" + JSON["partno"].ToString().Trim(); }
			if (JSON["origin"].ToString() != string.Empty) { Search += " and origin.code='" + SqlQuote(JSON["origin"].ToString().Trim()) + "'"; SearchMacc += " and origin.code=''" + JSON["origin"].ToString().Trim() + "''"; }
			if (JSON["brand"].ToString() != string.Empty) { Search += " and brand.code='" + SqlQuote(JSON["brand"].ToString().Trim()) + "'"; SearchMacc += " and brand.code=''" + JSON["brand"].ToString().Trim() + "''"; }
			if (JSON["model"].ToString() != string.Empty) { Search += " and model.code='" + SqlQuote(JSON["model"].ToString().Trim()) + "'"; SearchMacc += " and model.code=''" + JSON["model"].ToString().Trim() + "''"; }
			if (JSON["maker"].ToString() != string.Empty) { Search += " and maker.code='" + SqlQuote(JSON["maker"].ToString().Trim()) + "'"; SearchMacc += " and maker.code=''" + JSON["maker"].ToString().Trim() + "''"; }
			if (JSON["reference"].ToString() != string.Empty) { Search += " and rf.code='" + SqlQuote(JSON["reference"].ToString().Trim()) + "'"; SearchMacc += " and rf.code=''" + JSON["reference"].ToString().Trim() + "''"; }


			
		
			// Modes 0 and 5 return one row per invoice. Qty is the number of joined detail rows
			// and NetAmount is amount minus discount plus GST, summed across those rows.
			if (Mode == 0 ||Mode==5 )
			{
				// The ac join here is a left join, so invoices whose account code has no ac row
				// still appear with null City and Party. Every other report mode uses an inner
				// join and drops them.
				MySql = "" +
						"  select distinct sm.key_pk as [Computrized_No],sm.invoice_no as [Invno],FORMAT(Cast( sm.clkdate as Date), 'dd-MM-yyyy') as [InvDate],city.name as [City],ac.title as [Party],  count(*) as [Qty],sum(sd.amt) as [Amount],sum(sd.disc) as [DiscAmount],sum(gsta) as [GstAmount],sum(sd.amt-sd.disc+gsta) as [NetAmount] from " + JSON["Master"]+ " sm inner join " + JSON["Child"] + " sd on sm.key_pk=sd.key_fk " +
						"  left join ac on ac.code=sm.acode left join city on city.code=ac.city_code  left join itemlinked im on im.idno=sd.acitno  left  join origin on origin.code=im.origin  left join brand on brand.code=im.brnad " +
						"left join item on item.code=im.part  left join model on model.id=im.model_maker " +
						" left join maker on maker.code=model.maker left join reference rf on rf.code=item.reference " + Search +
						" group by sm.key_pk,sm.invoice_no,sm.clkdate,city.name,ac.title order by Invno,InvDate";
            }
            else if (Mode == 1 || Mode == 6 )
			{
				// Modes 1 and 6 give one row per linked item. They total sd.qty, amount and
				// discount over the date range and filters, and sort by item description.
				MySql = "" +
						"  select distinct im.idno,im.partno,im.linkno,im.desc1, sum( sd.qty) as [Qty],sum(sd.amt) as [Amount],sum(sd.disc) as [DiscAmount],sum(sd.amt-sd.disc) as[NetAmount] from " + JSON["Master"] + " sm inner join " + JSON["Child"] + " sd on sm.key_pk=sd.key_fk "+ 
						"  inner join ac on ac.code=sm.acode left join city on city.code=ac.city_code  left join itemlinked im on im.idno=sd.acitno  left  join origin on origin.code=im.origin  left join brand on brand.code=im.brnad " +
						"left join item on item.code=im.part  left join model on model.id=im.model_maker " +
						" left join maker on maker.code=model.maker left join reference rf on rf.code=item.reference " + Search +
						" group by im.idno,im.partno,im.linkno,im.desc1 order by im.desc1;";
			}
			else if (Mode == 2 || Mode == 7 )
			{
				// Modes 2 and 7 pivot sm.ttlamtnet into twelve month columns per item.
				// DateAdd(month, m, -1) counts from day -1, so m=3 gives a March date, and
				// DateName cut to three characters gives "Mar". The inner query groups by
				// YEAR*100+MONTH (for example 202303) but outputs only the month name. Because of
				// that, a range that spans two years sums both Marches into the Mar column. The
				// outer query turns empty months into 0 and adds up the twelve for Total.
				MySql = "" +
						"  select idno,isnull(PartNo,'') as Partno,isnull(LinkNo,'') as LinkNo,isnull(Description,'') as Description, isnull(Jan,0) as Jan,isnull(Feb,0) as Feb,isnull(Mar,0) as Mar,isnull(Apr,0) as Apr,   isnull(May,0) as May,isnull(Jun,0) as Jun,isnull(Jul,0)as Jul,isnull(Aug,0) as Aug,isnull(Sep,0) as Sep,isnull(Oct,0) as Oct,isnull(Nov,0) as Nov,   isnull(Dec,0) as Dec,   isnull(Jan,0) +isnull(Feb,0)+isnull(Mar,0)+isnull(Apr,0)+isnull(May,0)+isnull(Jun,0) +isnull(Jul,0)+isnull(Aug,0) +isnull(Sep,0)   +isnull(Oct,0) +isnull(Nov,0) + isnull(Dec,0) as Total   from (select Cast( DateName( month , DateAdd( month ,MONTH(sm.clkdate) , -1 )) as Varchar(3)) as Period,  im.idno, isnull(im.partno,'') as PartNo,isnull(im.partno,'') as LinkNo,isnull(im.desc1,'') as Description,sum( sm.ttlamtnet) as[Amount] from " + JSON["Master"] + " sm inner join "+ JSON["Child"] + " sd on sm.key_pk=sd.key_fk " +
						"  inner join ac on ac.code=sm.acode left join city on city.code=ac.city_code left join itemlinked im on im.idno=sd.acitno  left  join origin on origin.code=im.origin  left join brand on brand.code=im.brnad " +
						"  left join item on item.code=im.part  left join model on model.id=im.model_maker " +
						" left join maker on maker.code=model.maker left join reference rf on rf.code=item.reference  "+ Search +
						"  group by YEAR(sm.clkdate)*100 + MONTH(sm.clkdate),Cast( DateName( month , DateAdd( month ,MONTH(sm.clkdate) , -1 )) as Varchar(3)),im.idno,im.partno,im.linkno,im.desc1 ) t pivot (Sum(Amount) For Period IN([Jan],[Feb],[Mar],[Apr],[May],[Jun],[Jul],[Aug],[Sep],[Oct],[Nov],[Dec]) ) as pivot_table";
			}
			else if (Mode == 3 || Mode == 8)
			{
				// Modes 3 and 8 use the same month pivot per item as modes 2 and 7, but sum
				// sm.citmno instead of sm.ttlamtnet.
				MySql = "" +
						"  select idno,isnull(PartNo,'') as Partno,isnull(LinkNo,'') as LinkNo,isnull(Description,'') as Description, isnull(Jan,0) as Jan,isnull(Feb,0) as Feb,isnull(Mar,0) as Mar,isnull(Apr,0) as Apr,   isnull(May,0) as May,isnull(Jun,0) as Jun,isnull(Jul,0)as Jul,isnull(Aug,0) as Aug,isnull(Sep,0) as Sep,isnull(Oct,0) as Oct,isnull(Nov,0) as Nov,   isnull(Dec,0) as Dec,   isnull(Jan,0) +isnull(Feb,0)+isnull(Mar,0)+isnull(Apr,0)+isnull(May,0)+isnull(Jun,0) +isnull(Jul,0)+isnull(Aug,0) +isnull(Sep,0)   +isnull(Oct,0) +isnull(Nov,0) + isnull(Dec,0) as Total   from (select Cast( DateName( month , DateAdd( month ,MONTH(sm.clkdate) , -1 )) as Varchar(3)) as Period,  im.idno, isnull(im.partno,'') as PartNo,isnull(im.partno,'') as LinkNo,isnull(im.desc1,'') as Description,sum(sm.citmno) as[Amount] from " + JSON["Master"] + " sm inner join " + JSON["Child"] + " sd on sm.key_pk=sd.key_fk " +
						"  inner join ac on ac.code=sm.acode left join city on city.code=ac.city_code left join itemlinked im on im.idno=sd.acitno  left  join origin on origin.code=im.origin  left join brand on brand.code=im.brnad " +
						"  left join item on item.code=im.part  left join model on model.id=im.model_maker " +
						" left join maker on maker.code=model.maker left join reference rf on rf.code=item.reference  " + Search +
						"  group by YEAR(sm.clkdate)*100 + MONTH(sm.clkdate),Cast( DateName( month , DateAdd( month ,MONTH(sm.clkdate) , -1 )) as Varchar(3)),im.idno,im.partno,im.linkno,im.desc1 ) t pivot (Sum(Amount) For Period IN([Jan],[Feb],[Mar],[Apr],[May],[Jun],[Jul],[Aug],[Sep],[Oct],[Nov],[Dec]) ) as pivot_table";
			}
			else if (Mode == 4 || Mode == 9 )
			{
				// Modes 4 and 9 pivot sm.ttlamtnet by month per city, with city code and name as
				// the row key, and sort the rows by city name.
				MySql = "" +
						"  select isnull(Code,'') as Code,isnull(Title,'') as Name, isnull(Jan,0) as Jan,isnull(Feb,0) as Feb,isnull(Mar,0) as Mar,isnull(Apr,0) as Apr,   isnull(May,0) as May,isnull(Jun,0) as Jun,isnull(Jul,0)as Jul,isnull(Aug,0) as Aug,isnull(Sep,0) as Sep,isnull(Oct,0) as Oct,isnull(Nov,0) as Nov,   isnull(Dec,0) as Dec,   isnull(Jan,0) +isnull(Feb,0)+isnull(Mar,0)+isnull(Apr,0)+isnull(May,0)+isnull(Jun,0) +isnull(Jul,0)+isnull(Aug,0) +isnull(Sep,0)   +isnull(Oct,0) +isnull(Nov,0) + isnull(Dec,0) as Total   from (select Cast( DateName( month , DateAdd( month ,MONTH(sm.clkdate) , -1 )) as Varchar(3)) as Period,  city.code as Code,city.name as Title,sum(sm.ttlamtnet) as[Amount] from " + JSON["Master"] + " sm inner join " + JSON["Child"] + " sd on sm.key_pk=sd.key_fk " +
						"  inner join ac on ac.code=sm.acode left join city on city.code=ac.city_code left join itemlinked im on im.idno=sd.acitno  left  join origin on origin.code=im.origin  left join brand on brand.code=im.brnad " +
						"  left join item on item.code=im.part  left join model on model.id=im.model_maker " +
						" left join maker on maker.code=model.maker left join reference rf on rf.code=item.reference  " + Search +
						"  group by YEAR(sm.clkdate)*100 + MONTH(sm.clkdate),Cast( DateName( month , DateAdd( month ,MONTH(sm.clkdate) , -1 )) as Varchar(3)),city.code,city.name ) t pivot (Sum(Amount) For Period IN([Jan],[Feb],[Mar],[Apr],[May],[Jun],[Jul],[Aug],[Sep],[Oct],[Nov],[Dec]) ) as pivot_table " + " "  + " Order By Name";
			}

			// If no mode matched, MySql is still the empty string when it is passed here.
			return IList_GetTable(MySql);
			
		}

        /// <summary>
        /// Returns one row per invoice detail line, not per invoice, over the same date range and
        /// filter codes as Report_Sales. An extra type value can limit the rows by the invoice's
        /// closed flag. Index is parsed, so it must be numeric, but it does not choose the query.
        /// </summary>
        public string Report_ReOrder2(string json)
        {
            JObject JSON = JObject.Parse(json);
            var Mode = Convert.ToInt32(JSON["index"].ToString());
            var FromDate = JSON["from"].ToString();
            var ToDate = JSON["to"].ToString();
            // Convert.ToString turns a missing type into an empty string, so the Trim calls below
            // do not throw, and no closed filter is added.
            var Type = Convert.ToString(JSON["type"]);
            JSON["Master"] = Regex.Replace(Convert.ToString(JSON["Master"]), @"[^\w.]", "");
            JSON["Child"] = Regex.Replace(Convert.ToString(JSON["Child"]), @"[^\w.]", "");

            var FDate = DateTime.ParseExact(FromDate, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("MM-dd-yyyy");
            var TDate = DateTime.ParseExact(ToDate, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("MM-dd-yyyy");

            var MySql = "";
            // Search and SearchMacc are built exactly as in Report_Sales, with the same rules for
            // missing keys and blank values.
            var Search = " where  CAST(sm.clkdate AS DATE) >= CAST( '" + FromDate + "' AS DATE)  AND CAST(sm.clkdate AS DATE) <= CAST( '" + ToDate + "' AS DATE) ";
            var SearchMacc = " where  CAST(sm.clkdate AS DATE) >= CAST( ''" + FromDate + "'' AS DATE)  AND CAST(sm.clkdate AS DATE) <= CAST( ''" + ToDate + "'' AS DATE) ";

            if (JSON["acode"].ToString() != string.Empty) { Search += " and ac.code='" + SqlQuote(JSON["acode"].ToString().Trim()) + "'"; SearchMacc += " and ac.code=''" + JSON["acode"].ToString().Trim() + "'' "; }
            if (JSON["city"].ToString() != string.Empty) { Search += " and city.code='" + SqlQuote(JSON["city"].ToString().Trim()) + "'"; SearchMacc += " and city.code=''" + JSON["city"].ToString().Trim() + "'' "; ; }
            if (JSON["item"].ToString() != string.Empty) { Search += " and item.code='" + SqlQuote(JSON["item"].ToString().Trim()) + "'"; SearchMacc += " and item.code=''" + JSON["item"].ToString().Trim() + "'' "; }
            if (JSON["partno"].ToString() != string.Empty) { Search += " and im.idno='" + SqlQuote(JSON["partno"].ToString().Trim()) + "'"; SearchMacc += " and im.idno=" + JSON["partno"].ToString().Trim(); }
            if (JSON["origin"].ToString() != string.Empty) { Search += " and origin.code='" + SqlQuote(JSON["origin"].ToString().Trim()) + "'"; SearchMacc += " and origin.code=''" + JSON["origin"].ToString().Trim() + "''"; }
            if (JSON["brand"].ToString() != string.Empty) { Search += " and brand.code='" + SqlQuote(JSON["brand"].ToString().Trim()) + "'"; SearchMacc += " and brand.code=''" + JSON["brand"].ToString().Trim() + "''"; }
            if (JSON["model"].ToString() != string.Empty) { Search += " and model.code='" + SqlQuote(JSON["model"].ToString().Trim()) + "'"; SearchMacc += " and model.code=''" + JSON["model"].ToString().Trim() + "''"; }
            if (JSON["maker"].ToString() != string.Empty) { Search += " and maker.code='" + SqlQuote(JSON["maker"].ToString().Trim()) + "'"; SearchMacc += " and maker.code=''" + JSON["maker"].ToString().Trim() + "''"; }
            if (JSON["reference"].ToString() != string.Empty) { Search += " and rf.code='" + SqlQuote(JSON["reference"].ToString().Trim()) + "'"; SearchMacc += " and rf.code=''" + JSON["reference"].ToString().Trim() + "''"; }

            // Only the exact strings Pending and Closed (after Trim, case-sensitive) filter on
            // sm.closed; any other value returns both open and closed invoices.
            if (Type.Trim()== "Pending")
            {
                Search += " and sm.closed=0 ";
            }

            if (Type.Trim() == "Closed")
            {
                Search += " and sm.closed=1 ";
            }
                // The query has no GROUP BY, so each sd row is listed with its own quantity, rate
                // and amounts. Rows are sorted by invoice number and then by the formatted
                // dd-MM-yyyy date string.
                MySql = "" +
                        "  select distinct sm.key_pk as [Computrized_No],sm.invoice_no as [Invno],FORMAT(Cast( sm.clkdate as Date), 'dd-MM-yyyy') as [InvDate],city.name as [City],sd.invdesc as invDesc,sd.prtno as PartNo,sd.bn as Brand,  sd.qty as [Qty],sd.Rate,(sd.amt) as [Amount],(sd.disc) as [DiscAmount],(sd.amt-sd.disc+gsta) as [NetAmount] from " + JSON["Master"] + " sm inner join " + JSON["Child"] + " sd on sm.key_pk=sd.key_fk " +
                        "  left join ac on ac.code=sm.acode left join city on city.code=ac.city_code  left join itemlinked im on im.idno=sd.acitno  left  join origin on origin.code=im.origin  left join brand on brand.code=im.brnad " +
                        "left join item on item.code=im.part  left join model on model.id=im.model_maker " +
                        " left join maker on maker.code=model.maker left join reference rf on rf.code=item.reference " + Search +
                        " order by Invno,InvDate";

            // The finished SQL goes to the same IList_GetTable helper that Report_Sales uses.
            return IList_GetTable(MySql);

        }
        #endregion

        #region Get Loaded data 
        /// <summary>
        /// Loads the lookup lists that quotation reports need, filtering accounts by the iden value
        /// from the JSON.
        /// </summary>
        public string Report_Load_Quotation(string json)
        {
            JObject JSON = JObject.Parse(json);
            var Iden = JSON["iden"].ToString();

            // The batch returns eleven result sets in a fixed order: accounts, makers, brands,
            // items, origins, references, models, cities, then distinct vn_number, reg_number and
            // contactno from Quotation_Master. Callers pick sets by position, so inserting or
            // reordering a query shifts every later index.
            string MySql = "Select code,title,city_code from ac where iden='" + SqlQuote(Iden) + "' order by title; Select code as Code,name as Name,short_code as Short_Code from maker order by Name;  select code as Code,name as Name from brand order by Name;  Select item.code as Code,item.name as Name  from Item  order by name; Select code as Code,name as Name,short_code as Short_Code from origin ; select Code,Name from reference; Select * from Model;Select * from city order by name" +
                           " select distinct vn_number from Quotation_Master ; select distinct reg_number from Quotation_Master ;  select distinct contactno from Quotation_Master ;";  

            return IList_GetDataSet(MySql);
        }

        /// <summary>
        /// Returns the same first eight lookup result sets as Report_Load_Quotation, in the same
        /// order, so both share indexes 0 to 7.
        /// </summary>
        public string Report_Load(string json)
        {
            JObject JSON = JObject.Parse(json);
            var Iden = JSON["iden"].ToString();

            // Only iden comes from the request and it is quoted with SqlQuote; the other seven
            // queries read whole lookup tables with no filter.
            string MySql = "Select code,title,city_code from ac where iden='" + SqlQuote(Iden) + "' order by title; Select code as Code,name as Name,short_code as Short_Code from maker order by Name;  select code as Code,name as Name from brand order by Name;  Select item.code as Code,item.name as Name  from Item  order by name; Select code as Code,name as Name,short_code as Short_Code from origin ; select Code,Name from reference; Select * from Model;Select * from city order by name";

            return IList_GetDataSet(MySql);
        }

     }

#endregion
}
