/*
 * Builds and runs ledger-based account reports: an aging report, a per-account period summary,
 * monthly debit and credit totals grouped by account or by city, and one account's ledger
 * statement. Each public method parses a JSON request and passes its "token" to Authorization,
 * returning "In-Valid" when that gives zero or less. It then assembles a T-SQL batch from request
 * fields and returns whatever string IList_GetTable or IList_GetDataSet gives for it. Request text
 * is placed inside SQL literals through SqlText, which doubles single quotes. The methods keep no
 * shared state, so each call stands alone.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        /// <summary>
        /// Requires the fields iden, city, market, account, index and status in the request,
        /// because ToString is called on each without a null check. A null request returns
        /// "In-Valid" before any query is built. The index value picks one of three queries, and
        /// any other index leaves qry empty when it is handed to IList_GetTable.
        /// </summary>
        public string Aging(string json)
        {
            String key = "";
            String key2 = "";
            String filters= "";
            int index = 0;
            string qry = "";
            if (json != null)
            {
                JObject obj = JObject.Parse(json);
                // A missing token becomes an empty string, and Authorization decides whether that
                // passes; only results above zero continue.
                String token = obj["token"] == null ? "" : obj["token"].ToString();
                int val_token = Authorization(token);
                if (val_token <= 0)
                {
                    json = "In-Valid";
                    return json;
                }
                // Each optional filter adds an "and" clause only when its trimmed value is not
                // blank, so an empty field widens the report rather than matching empty columns.
                if (obj["iden"].ToString().Trim() != String.Empty)
                {
                    filters += " and ac.iden='" + SqlText(obj["iden"].ToString().Trim()) + "' ";
                }
                if (obj["city"].ToString().Trim() != String.Empty)
                {
                    filters += " and city.code='" + SqlText(obj["city"].ToString().Trim()) + "' ";
                }
                if (obj["market"].ToString().Trim() != String.Empty)
                {
                    filters += " and market.code='" + SqlText(obj["market"].ToString().Trim()) + "' ";
                }
                if (obj["account"].ToString().Trim() != String.Empty)
                {
                    // The stored code is right-trimmed, so trailing spaces in ac.code don't stop a
                    // match with the trimmed request value.
                    filters += " and rtrim(ac.code)='" + SqlText(obj["account"].ToString().Trim()) + "' ";
                }
                // Convert.ToInt32 throws on a non-numeric index, so the request must send a whole
                // number here.
                index = Convert.ToInt32(obj["index"].ToString());
                key = obj["status"].ToString();
                // Net balance is summed debits minus summed credits. For example, debits of 500
                // and credits of 200 give 300, which is kept by "Debit" and "Both" and dropped by
                // "Credit" and "Nil". "All" and any unrecognised status add no condition. Only the
                // index 0 query uses this clause.
                key = (key == "Both") ? " and  (isnull(a.debit,0)-ISNULL(b.credit,0)!=0)" : (key == "Debit") ? " and (isnull(a.debit,0)-ISNULL(b.credit,0))>0 " : (key == "Credit") ? " and (isnull(a.debit,0)-ISNULL(b.credit,0))<0" : (key == "Nil") ? " and (isnull(a.debit,0)-ISNULL(b.credit,0))=0" : (key == "All") ? "" : "";
                key2 = (key2 == "Both") ? " and  (isnull(dr.debit,0)-ISNULL(cr.credit,0)!=0)" : (key2 == "Debit") ? " and (isnull(dr.debit,0)-ISNULL(cr.credit,0))>0 " : (key2 == "Credit") ? " and (isnull(a.debit,0)-ISNULL(b.credit,0))<0" : (key2 == "Nil") ? " and (isnull(dr.debit,0)-ISNULL(cr.credit,0))=0" : (key2 == "All") ? "" : "";
            }
            else
            {
                return "In-Valid";
            }
            if (index == 0)
            {
                // Lists every child account with its net balance. A positive net goes in Debit; a
                // negative net goes in Credit as a positive figure. Debits of 200 and credits of
                // 500 give -300, so Credit is 300 and type is CR. Left joins keep accounts that
                // have no ledger rows, and their net of 0 reads Nil. DBalance and ODBalance are
                // null here, so the columns line up with the other indexes.
                qry = "select ac.Code,ac.Title,city.name as City,market.name as Market "+
                    "  ,case when(isnull(a.debit,0)-ISNULL(b.credit,0))>0 then isnull(a.debit,0)-ISNULL(b.credit,0) end as Debit," +
                       "      case when(isnull(a.debit,0)-ISNULL(b.credit,0))<0 then (isnull(a.debit,0)-ISNULL(b.credit,0))*-1 end as Credit," +
                       "      Case when(isnull(a.debit,0)-ISNULL(b.credit,0))=0  then 'Nil' else case when(isnull(a.debit,0)-ISNULL(b.credit,0))>0 "+
                        "then 'DR' else 'CR' end end as type,null as DBalance,null as ODBalance,isnull(ac.person,'-') as [Deal Person] " +
                        "     from ac " +
                       "     left join (select d_acode,sum(isnull(d_amt,0)) as debit from Ledger group by d_acode)a on a.d_acode=ac.code " +
                       "     left join (select c_acode,sum(isnull(c_amt,0)) as credit from Ledger group by c_acode)b " +
                       "     on b.c_acode=ac.code left join city on city.code=ac.city_code left join market on market.code=ac.market " +
                       "     where ac.type='Child' " + filters + key + " order by ac.title";
            }
            else if (index == 1)
            {
                // Ages the outstanding debit of each account whose net is positive. The inner
                // joins keep only accounts that have both debit and credit entries. For each such
                // account, the loop takes its total credit as @balance and walks its debit entries
                // by edate, then id. In @ledger, d_amt keeps each entry's amount and c_amt keeps
                // the part the credits cover. Entries that are fully covered are left out.
                qry = " declare @balance money;declare @city varchar(150);declare @market varchar(100)" +
                      "    declare @ledger table(code char(34),edate datetime,city varchar(150),market varchar(150),d_amt money,id int,c_amt money)" +
                      "   declare @code char(34);declare @rows int,@count int ;set @rows=0;set @count =0;" +
                      "   declare @credit table(rowid int identity(1,1),acode Char(34),city varchar(150),market varchar(150),credit money )" +
                      "   insert into @credit(acode,city,market,credit)" +
                      "   select  ac.code as c_code,city.name as City,market.name as Market,sum(isnull(cr.credit,0)) as  paid from  ac  " +
                      "   left join city on city.code=ac.city_code left join market on market.code=ac.market   " +
                      "   inner join(select l.d_acode,sum(ISNULL(d_amt,0)) as debit from Ledger l group by l.d_acode)dr on dr.d_acode=ac.code " +
                      "  inner join(select l.c_acode,sum(ISNULL(c_amt,0)) as credit from Ledger l group by l.c_acode)cr on cr.c_acode=ac.code " +
                      "  where ac.type='Child' and (dr.debit-cr.credit)>0 " + filters + "  group by ac.code,city.name,market.name  ;" +
                      " set @rows=@@ROWCOUNT; while(@rows<>@count) begin set @count=@count+1; set @balance=( select credit from @credit where rowid=@count); " +
                      " set @code=( select acode from @credit where rowid=@count); set @city=( select City from @credit where rowid=@count);" +
                      " set @market=( select market from @credit where rowid=@count); WITH cte AS ( SELECT id,edate,type,d_amt,"+ 
                      " SUM(d_amt) OVER (ORDER BY edate, id ASC) as CumQty FROM Ledger as running  WHERe rtrim(d_acode)=@code ) "+
                      " insert into @ledger(code,edate,city,market,id,d_amt,c_amt)"+
                      "SELECT  @code,edate,@city,@market,id,d_amt, "+
                      " CASE WHEN CumQty<@balance  THEN d_amt ELSE @balance -(CumQty-d_amt)END AS TakenOut "+ 
                      " FROM cte where d_amt!=( CASE  WHEN CumQty<@balance  THEN d_amt ELSE @balance -(CumQty-d_amt) END) end " + 
                      " select ac.Code,ac.Title,l.City,l.Market,sum(case when c_amt<0 then d_amt else (d_amt-c_amt) end) as Debit, "+
                      " sum(case when DATEDIFF(day,cast(l.edate as Date), GETDATE()) BETWEEN ac.due_days AND ac.over_due_days "+
                      " then (case when c_amt<0 then d_amt else (d_amt-c_amt) end) end) [DBalance], "+
                      " sum(case when DATEDIFF(day,cast(l.edate as Date), GETDATE())> ac.over_due_days "+
                      " then (case when c_amt<0 then d_amt else (d_amt-c_amt) end) end) [ODBalance],null as Credit,isnull(ac.person,'-') as [Deal Person] "+
                      " from @ledger l inner join ac on ac.code=l.code "+
                      " group by ac.code,ac.title,l.city,l.market,ac.person  order by ac.title";
            }
            else if (index == 2)
            {
                // Mirrors index 1 for accounts whose net is negative. Here @balance is the
                // account's total debit, and the running total walks credit entries, so the
                // outstanding figures are unmatched credits. The results come back under Credit,
                // Balance and ODBalance, and Debit is null.
                qry = "    declare @balance money;declare @city varchar(150);declare @market varchar(100)" +
                      "       declare @ledger table(code char(34),edate datetime,city varchar(150),market varchar(150),d_amt money,id int,c_amt money)" +
                      "      declare @code char(34);declare @rows int,@count int ;set @rows=0;set @count =0;" +
                      "      declare @credit table(rowid int identity(1,1),acode Char(34),city varchar(150),market varchar(150),credit money )" +
                      "      insert into @credit(acode,city,market,credit)" +
                      "      select  ac.code as d_code,city.name as City,market.name as Market,sum(isnull(dr.debit,0)) as  paid from  ac " +
                      "      left join city on city.code=ac.city_code left join market on market.code=ac.market  " +
                      "        inner join(select l.d_acode,sum(ISNULL(d_amt,0)) as debit from Ledger l group by l.d_acode)dr on dr.d_acode=ac.code " +
                      "      inner join(select l.c_acode,sum(ISNULL(c_amt,0)) as credit from Ledger l group by l.c_acode)cr on cr.c_acode=ac.code " +
                      "      where ac.type='Child' and (dr.debit-cr.credit)<0 " +filters + "  group by ac.code,city.name,market.name  ;" +
                      "     set @rows=@@ROWCOUNT; while(@rows<>@count) begin set @count=@count+1; " +
                      "     set @balance=( select credit from @credit where rowid=@count); " +
                      "     set @code=( select acode from @credit where rowid=@count); " +
                      "     set @city=( select City from @credit where rowid=@count); " +
                      "     set @market=( select market from @credit where rowid=@count); " +
                      "     WITH cte AS ( SELECT id,edate,type,c_amt, "+
                      "     SUM(c_amt) OVER (ORDER BY edate, id ASC) as CumQty FROM Ledger as running " +
                      "      WHERe rtrim(c_acode)=@code ) " +
                      "     insert into @ledger(code,edate,city,market,id,d_amt,c_amt)"+
                      "SELECT  @code,edate,@city,@market,id,c_amt, "+
                      "     CASE WHEN CumQty<@balance  THEN c_amt ELSE @balance -(CumQty-c_amt)END AS TakenOut "+
                      "      FROM cte "+
                      "	where c_amt!=( CASE  WHEN CumQty<@balance  THEN c_amt ELSE @balance -(CumQty-c_amt) END) end " +
                      "	select ac.Code,ac.Title,l.City,l.Market,sum(case when c_amt<0 then d_amt else (d_amt-c_amt) end) as Credit, "+
                      "     sum(case when DATEDIFF(day,cast(l.edate as Date), GETDATE()) BETWEEN ac.due_days AND ac.over_due_days "+ 
                      " then (case when c_amt<0 then d_amt else (d_amt-c_amt) end) end) [Balance], "+
                      "     sum(case when DATEDIFF(day,cast(l.edate as Date), GETDATE()) >ac.over_due_days  "+ 
                      "then (case when c_amt<0 then d_amt else (d_amt-c_amt) end) end) [ODBalance],null as Debit,isnull(ac.person,'-') as [Deal Person] " +
                      "     from @ledger l inner join ac on ac.code=l.code " +
                      "     group by ac.code,ac.title,l.city,l.market,ac.person order by ac.title";
            }

            return IList_GetTable(qry);
        }
        /// <summary>
        /// Unlike Aging, there is no null check on the request, so JObject.Parse itself decides
        /// what happens with a null or malformed request.
        /// </summary>
        public string WeeklySheet(string json)
        {
            JObject js = JObject.Parse(json);
            String token = js["token"] == null ? "" : js["token"].ToString();
            int val_token = Authorization(token);
            if (val_token <= 0)
            {
                json = "In-Valid";
                return json;
            }

            // The "ac" field must hold a JSON array that deserializes into a DataTable. Only the
            // first column of each row is read, as an account code.
            DataTable acode = (DataTable)JsonConvert.DeserializeObject(js["ac"].ToString(), (typeof(DataTable)));
            string code = "";
            int count = 0; ;
            // The codes are joined with "or" into one condition. The list must hold at least one
            // row, or the WHERE clause is left with empty parentheses.
            foreach (DataRow row in acode.Rows)
            {
                // The count flag drops the leading "or" from the first term only.
                if (count == 0)
                {
                    code += "  ac.code='" + SqlText(row[0]) + "' ";
                    count = 1;
                }
                else
                {
                    code += " or ac.code='" + SqlText(row[0]) + "' ";
                }

            }
           

            String query = "";
            // For each selected account, the opening balance is its ledger debits minus credits
            // dated before @from. Sales, returns and purchases are net totals from the master
            // tables, by clkdate within @from to @to inclusive. The other_dr and other_cr figures
            // cover ledger rows in range whose type is not SI, SR, PI or PR. Ending_bl combines
            // them all: opening 1000, sales 500, sales return 50 and other_cr 300 give 1150.
            query = "declare @from char(10);declare @to char(10);set @from='" + SqlText(js["from"]) + "';set @to='" + SqlText(js["to"]) + "' " +
            " select ac.code,ac.title,isnull(op.Opening,0) as Opening,isnull(si.Sales,0) as Sales,isnull(" +
            " sr.Sales_Return,0) as Sales_Return,Isnull(" +
            " pu.Purchase,0) as Purchase,Isnull(" +
            " pr.Purchase_Return,0) as Purchase_Return,isnull(" +
            " total.other_dr,0) as other_dr,isnull(total.other_cr,0) as other_cr,"+
            " (isnull(op.Opening,0)+isnull(si.Sales,0)-isnull(sr.Sales_Return,0)+isnull(pu.Purchase,0)-isnull(pr.Purchase_Return,0)+isnull(total.other_dr,0)-isnull(total.other_cr,0)) as Ending_bl from ac " +
            " left join(select sm.acode,sum(sm.ttlamtnet) as Sales from Sales_Master sm where cast(clkdate as Date)>=@from and cast(clkdate as Date)<=@to group by sm.acode)si on si.acode=ac.code "+
            " left join(select sm.acode,sum(sm.ttlamtnet) as Sales_Return from Sales_Return_Master sm where cast(clkdate as Date)>=@from and cast(clkdate as Date)<=@to group by sm.acode)sr on sr.acode=ac.code " +
            " left join(select sm.acode,sum(sm.ttlamtnet) as Purchase from Purchase_Master sm where cast(clkdate as Date)>=@from and cast(clkdate as Date)<=@to group by sm.acode)pu on pu.acode=ac.code "+
            " left join(select sm.acode,sum(sm.ttlamtnet) as Purchase_Return from Purchase_Return_Master sm where cast(clkdate as Date)>=@from and cast(clkdate as Date)<=@to group by sm.acode)pr on pr.acode=ac.code " +
            " left join(select ac.code,(isnull(dr.Debit,0)-isnull(cr.Credit,0)) as Opening from ac " +
            " left join(select d_acode,sum(ISNULL(d_amt,0)) as Debit from Ledger where cast(edate as Date)<@from group by d_acode)dr on dr.d_acode=ac.code " +
            " left join(select c_acode,sum(ISNULL(c_amt,0)) as Credit from Ledger where cast(edate as Date)<@from  group by c_acode)cr on cr.c_acode=ac.code)op on op.code=ac.code " +
            " left join(select ac.code,dr.Debit as other_dr,cr.Credit as other_cr from ac " +
            " left join(select d_acode,sum(ISNULL(d_amt,0)) as Debit from Ledger  where cast(edate as Date)>=@from and cast(edate as Date)<=@to and (type!='SI' and type!='SR' and type!='PI' and type!='PR') group by d_acode)dr on dr.d_acode=ac.code " +
            " left join(select c_acode,sum(ISNULL(c_amt,0)) as Credit from Ledger  where cast(edate as Date)>=@from and cast(edate as Date)<=@to and ( type!='SI' and type!='SR' and type!='PI' and type!='PR') group by c_acode)cr on cr.c_acode=ac.code)total on total.code=ac.code " +
            " where ac.code is not null and ( " + code + " ) order by title";
            return IList_GetTable(query);
        }
        /// <summary>
        /// Returns monthly totals for a date range. Index 0 gives one block per selected account,
        /// and index 1 gives one block per city. Any other index leaves the query empty, and the
        /// empty string is passed on at the end.
        /// </summary>
        public string Transaction_Detail(string json)
        {
            JObject js = JObject.Parse(json);
            String token = js["token"] == null ? "" : js["token"].ToString();
            int val_token = Authorization(token);
            if (val_token <= 0)
            {
                json = "In-Valid";
                return json;
            }

            DataTable acode = (DataTable)JsonConvert.DeserializeObject(js["ac"].ToString(), (typeof(DataTable)));
            string code = "";
            string dcode = "";
            string ccode = "";
            int count = 0; ;
            string from = js["from"].ToString();
            string to = js["to"].ToString();
            // The from and to values must be in yyyy-MM-dd form, or ParseExact throws. They are
            // reformatted to MM-dd-yyyy only for the NameOfMonth call, while the raw values feed
            // @from and @to.
            string f_date = DateTime.ParseExact(from, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).ToString("MM-dd-yyyy");
            string t_date = DateTime.ParseExact(to, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).ToString("MM-dd-yyyy");

            // Builds three copies of the same code list: one for debit-side ledger columns, one
            // for credit-side ledger columns and one for ac.code. Each copy is matched against its
            // own column in the batch.
            foreach (DataRow row in acode.Rows)
            {
                if (count == 0)
                {
                    dcode += "  d_acode='" + SqlText(row[0]) + "' ";
                    count = 1;
                }
                else
                {
                    dcode += " or d_acode='" + SqlText(row[0]) + "' ";
                }
            }
            // The count is reset before each loop so that every list starts without a leading
            // "or".
            count = 0;
            foreach (DataRow row in acode.Rows)
            {
                if (count == 0)
                {
                    ccode += "  c_acode='" + SqlText(row[0]) + "' ";
                    count = 1;
                }
                else
                {
                    ccode += " or c_acode='" + SqlText(row[0]) + "' ";
                }

            }
            count = 0;
            foreach (DataRow row in acode.Rows)
            {
                if (count == 0)
                {
                    code += "  ac.code='" + SqlText(row[0]) + "' ";
                    count = 1;
                }
                else
                {
                    code += " or ac.code='" + SqlText(row[0]) + "' ";
                }

            }

            int g_by = Convert.ToInt32(js["index"].ToString());
            String query = "";

            if (g_by == 0)
            {
                // Builds @table as a grid of each selected child account against each row from
                // NameOfMonth. Into @trans go one opening row per account with sno 0, filed under
                // the period of @from. Monthly debit and monthly credit totals follow with sno 1.
                // The period key is YEAR*100+MONTH, so a ledger row reaches the grid only where a
                // NameOfMonth Name equals that number as text.
                query = "	 declare @from char(10);declare @to char(10);set @from='" + from + "';set @to='" + to + "';" +
                      "  declare @table table(code char(34),Title varchar(300),Period char(6))" +
                      "  declare @trans table(code char(34),sno int,Period char(6),Opening numeric(14,2),debit numeric(14,2),credit numeric(14,2))" +
                      "  insert into @table select ac.code,ac.title,nm.Name from ac,NameOfMonth('" + f_date + "','" + t_date + "') nm " +
                      "  where ac.type='Child' and ( " + code + " ) group by ac.code,ac.title,nm.Name" +
                      "  insert into @trans" +
                      "  select ac.code,0 as sno,(YEAR(@from)*100 + MONTH(@from)) as D_Period,(isnull(dr.op_Debit,0)-isnull(cr.op_Credit,0)) as Opening,null as Debit,null as Credit from ac" +
                      "  left join(select d_acode,sum(ISNULL(d_amt,0)) as op_Debit from Ledger where cast(edate as Date)<@from group by d_acode)dr on dr.d_acode=ac.code" +
                      "  left join(select c_acode,sum(ISNULL(c_amt,0)) as op_Credit from Ledger where cast(edate as Date)<@from  group by c_acode)cr on cr.c_acode=ac.code where  ac.type='Child'  and(" + code + ")" +
                      "  insert into @trans" +
                      "  select l.d_acode,1 as sno,(YEAR(l.edate)*100 + MONTH(l.edate)) as D_Period,null as Op,sum(isnull(d_amt,0)) as Debit,null as Credit from ledger l" +
                      "  where cast(edate as Date)>=@from and cast(edate as Date)<=@to  and(" + dcode + ")" +
                      "  group by l.d_acode,(YEAR(l.edate)*100 + MONTH(l.edate))" +
                      "  insert into @trans" +
                      "  select l.c_acode,1 as sno,(YEAR(l.edate)*100 + MONTH(l.edate)) as C_Period,null as Op,null as Debit,sum(isnull(c_amt,0)) as Credit from ledger l" +
                      "  where cast(edate as Date)>=@from and cast(edate as Date)<=@to and cast(edate as Date)<=@to" +
                      "    and(" + ccode + ")" +
                      "  group by l.c_acode,(YEAR(l.edate)*100 + MONTH(l.edate))" +
                      "  select t1.Title as NAME,t1.Period as Year,sno,isnull(sum(Opening),0) as Opening,isnull(sum(debit),0) as Debit,isnull(sum(credit),0) as Credit" +
                      "  ,isnull(sum(debit),0)-isnull(sum(credit),0) as Diff from @table t1 left join @trans tr on tr.code=t1.code and tr.Period=t1.Period" +
                      "  group by t1.title,t1.Period,sno order by t1.title,t1.Period,sno ";
                return IList_GetTable(query);
            }
            else if (g_by == 1)
            {
                // Same layout, but the grid rows are cities and every child account that has a
                // city_code contributes. Each @trans row carries the account's city, so opening
                // balances and monthly totals add up per city through tr.city = t1.code.
                query = "declare @from char(10);declare @to char(10);set @from='" + from + "';set @to='" + to + "';" +
                       "    declare @table table(code char(34),Title varchar(300),Period char(6))" +
                       "    declare @trans table(code char(34),sno int,Period char(6),Opening numeric(14,2),debit numeric(14,2),credit numeric(14,2),city char(10))" +
                       "     declare @ac table(acode char(34),city char(10))" +
                       "    insert into @table select City.code,City.name as City,nm.Name from city,NameOfMonth('" + f_date + "','" + t_date + "') nm" +
                       "     group by City.code,City.name,nm.Name " +
                       "    insert into @trans " +
                       "      select ac.code,0 as sno,(YEAR(@from)*100 +MONTH(@from)) as D_Period,(isnull(dr.op_Debit,0)-isnull(cr.op_Credit,0)) as Opening,null as Debit,null as Credit,ac.city_code from ac" +
                       "     left join(select d_acode,sum(ISNULL(d_amt,0)) as op_Debit from Ledger where cast(edate as Date)<@from group by d_acode)dr on dr.d_acode=ac.code " +
                       "    left join(select c_acode,sum(ISNULL(c_amt,0)) as op_Credit from Ledger where cast(edate as Date)<@from  group by c_acode)cr on cr.c_acode=ac.code where  ac.type='Child' " +
                       "     and ac.city_code is not null " +
                       "     insert into @trans" +
                       "    select l.d_acode,1 as sno,(YEAR(l.edate)*100 +MONTH(l.edate)) as D_Period,null as Op,sum(isnull(d_amt,0)) as Debit,null as Credit,ac.city_code from ledger l" +
                       "    inner join ac on ac.code=l.d_acode" +
                       "    where cast(l.edate as Date)>=@from and cast(l.edate as Date)<=@to " +
                       "     and ac.city_code is not null group by l.d_acode,ac.city_code,(YEAR(l.edate)*100 +MONTH(l.edate)) " +
                       "     insert into @trans " +
                       "     select l.c_acode,1 as sno,(YEAR(l.edate)*100 +MONTH(l.edate)) as C_Period,null as Op,null as Debit,sum(isnull(c_amt,0)) as Credit,ac.city_code from " +
                       "    ledger l" +
                       "    inner join ac on ac.code=l.c_acode" +
                       "    where cast(l.edate as Date)>=@from and cast(l.edate as Date)<=@to and cast(l.edate as Date)<=@to   " +
                       "    and ac.city_code is not null group by l.c_acode,ac.city_code,(YEAR(l.edate)*100 +MONTH(l.edate)) " +
                       "     select t1.Title as NAME,t1.Period as Year,sno,isnull(sum(Opening),0) as Opening,isnull(sum(debit),0) as Debit,isnull(sum(credit),0) as Credit " +
                       "     ,isnull(sum(debit),0)-isnull(sum(credit),0) as Diff from @table t1 left join @trans tr on tr.city=t1.code and tr.Period=t1.Period " +
                       "     group by tr.city,t1.Title,t1.Period,sno order by Name,t1.Period,sno ;";
            }
           
            // The index 0 branch has already returned, so this line runs the city query, or an
            // empty query for any other index.
            return IList_GetTable(query);
        }
        /// <summary>
        /// Needs the fields code, from and to in the request, since ToString is called on them
        /// directly.
        /// </summary>
        public string GetLedger(string json)
        {
            String period_filter = "";
            String opening_filter = "";
            String sort = "";
            JObject cate = JObject.Parse(json);
            String token = cate["token"] == null ? "" : cate["token"].ToString();
            int val_token = Authorization(token);
            if (val_token <= 0)
            {
                json = "In-Valid";
                return json;
            }
            else
            {
                // Sort order rules: a missing sort becomes "desc", and a blank sort stays empty,
                // which SQL Server orders ascending. A value equal to "asc" in any case is kept as
                // sent, while any other text becomes "desc". For example, "ASC" stays "ASC" and
                // "down" becomes "desc".
                if (cate["sort"] != null)
                {
                    sort = cate["sort"].ToString();
                    if (sort.Trim() != String.Empty && !sort.Trim().Equals("asc", StringComparison.OrdinalIgnoreCase))
                    {
                        sort = "desc";
                    }
                }
                else
                {
                    sort = "desc";
                }

                // A non-blank from builds both filters. The period filter keeps rows from "from"
                // to "to" inclusive, and the opening filter keeps rows before "from". Both use the
                // same condition, so they are always set together.
                if (cate["from"].ToString().Trim() != String.Empty)
                {
                    period_filter += " where CAST(t.edate AS DATE) >= CAST( '" + SqlText(cate["from"].ToString().Trim()) + "' AS DATE)  AND CAST(t.edate AS DATE) <= CAST( '" + SqlText(cate["to"].ToString().Trim()) + "' AS DATE)";
                }
                if (cate["from"].ToString().Trim() != String.Empty)
                {
                    opening_filter += " where CAST(edate AS DATE) < CAST( '" + SqlText(cate["from"].ToString().Trim()) + "' AS DATE)  ";
                }

                String query = "";
                // Loads @table with every ledger row touching the account. Debit-side rows leave
                // credit null, and credit-side rows leave debit null. Opposite holds the title of
                // the account on the other side. The batch then returns the account's ac row as
                // its own result set, before the ledger rows.
                query = " declare @code varchar(100);  declare @from char(10);declare @to char(10);  set @code='" + SqlText(cate["code"].ToString().Trim()) + "'" +
                          "  declare @table table(code char(34),id int,edate datetime,entryno int,description varchar(max),type char(3),ref int,mrd varchar(100),debit numeric (14,2),credit numeric (14,2),opposite varchar(350),pidno int)" +
                          "  insert into @table select * from(  " +
                          "  Select  d_acode,id,edate,entryno,description,type,ref,mrd,d_amt as debit,null as credit,(select title from ac where ac.code=c_acode) as Opposite,pidno from Ledger where (d_acode)=@code " +
                          "   union all" +
                          "   Select  c_acode,id,edate,entryno,description,type,ref,mrd,null,c_amt as credit,(select title from ac where ac.code=d_acode)as Opposite,pidno from Ledger where (c_acode)=@code " +
                          "   )a  order by a.edate " + sort + ",a.entryno " + sort + ",a.id asc; select * from ac where code=@code; ";
                if (cate["from"].ToString().Trim() != String.Empty)
                {

                    // With a date range, one BALANCE BF row carries the net of the earlier
                    // entries. A net that is zero or more goes in debit; a negative net goes in
                    // credit as a positive figure. For example, debits of 800 and credits of 1000
                    // before "from" show credit 200. Its edate is null, so SQL Server places it
                    // first when the order is ascending and last when it is descending.
                    query = query + " select * from (  select code,null as id,null as edate,null as entryno,'BALANCE BF' as description,null as type,null as ref,null as mrd," +
                          "  case when sum(ISNULL(debit,0))-sum(ISNULL(credit,0))>=0 then  sum(ISNULL(debit,0))-sum(ISNULL(credit,0)) else null end as debit," +
                          "  case when sum(ISNULL(debit,0))-sum(ISNULL(credit,0))<0 then (sum(ISNULL(debit,0))-sum(ISNULL(credit,0)))*-1 else null end as credit,null as opposite,null as pidno from " +
                          "  @table " + opening_filter + " group by code" +
                          "    union all select * from @table t  " + period_filter + " ) a order by a.edate " + sort +
                          ",a.entryno " + sort + ",a.id asc";
                }
                else
                {

                    // Without a range, all rows are returned. insp_payment holds the ref of a
                    // GJ-type entry that matches a general_journal row whose insp_id is not null,
                    // and 0 otherwise.
                    query = query + " Select a.*,isnull(gj.gjno,0) as insp_payment from @table a " +
                        " left join (select gjno from general_journal where insp_id is not null)gj on gj.gjno=a.ref and a.type='GJ' " +
                        " order by a.edate " + sort +
                          ",a.entryno " + sort + ",a.id asc";
                }
                // The batch yields two result sets, the ac row and the ledger rows, and both go to
                // IList_GetDataSet together.
                return IList_GetDataSet(query);
            }

        }

        /// <summary>
        /// Turns a value into SQL literal text. Null gives an empty string; anything else uses its
        /// ToString with each single quote doubled, so it's becomes it''s. A missing JSON field
        /// therefore becomes an empty literal.
        /// </summary>
        private static string SqlText(object value)
        {
            return value == null ? "" : value.ToString().Replace("'", "''");
        }
    }
}
