/*
 * Two authorized operations work on a master table and a detail table whose names the caller sends
 * in the JSON request. Report_Quotation parses the request, checks its token with Authorization,
 * builds a WHERE clause from optional filter fields, chooses one of five SELECT shapes by "index"
 * and passes the SQL to IList_GetTable. Arrivals_Insert checks the token the same way and then, in
 * one transaction on the class-level con and cm fields, numbers a new entry, inserts one master
 * row and one detail row per grid row, reads them back and writes a Log row holding them as JSON.
 * It commits only when the log row is written. Each method returns "In-Valid" when the token is
 * rejected; otherwise the first returns the table text and the second returns the new invoice
 * number, or "0".
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.ServiceModel.Web;
using System.Web;
using System.Xml;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Mail;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;


namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
//======================================================REPORT_QOUTATION=====================================================//
public string Report_Quotation(string json)
        {
            // Every key read with a plain ToString below must be present; a missing key gives null
            // and throws. The only optional keys are token and entry_no.
            JObject all = JObject.Parse(json);
            // index picks the report shape: 0 gives one row per detail line, 1 one row per
            // quotation, 2 totals per linked item, 3 monthly totals per item and 4 lines with no
            // linked item. Any other value leaves query empty.
            int index = Convert.ToInt32(all["index"].ToString());
            string from = all["from"].ToString();
            string to = all["to"].ToString();
            // ParseExact throws a FormatException unless from and to are exactly in yyyy-MM-dd
            // form, so a malformed date ends the call before any SQL is built.
            string a = DateTime.ParseExact(from, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture).ToString("MM-dd-yyyy");
            string b = DateTime.ParseExact(to, "yyyy-MM-dd",
                  System.Globalization.CultureInfo.InvariantCulture).ToString("MM-dd-yyyy");
            string query = "";
            // Every character that is not a word character or a dot is removed from the table
            // names, so "Quot Master!" becomes "QuotMaster" and "dbo.Quot" keeps its schema dot.
            string Master = Regex.Replace(all["Master"].ToString(), @"[^\w.]", "");
            string Child = Regex.Replace(all["Child"].ToString(), @"[^\w.]", "");
            // Both sides are cast to DATE, so the time of day on clkdate is dropped and entries
            // from any hour of the to day fall inside the range. Both ends are inclusive.
            string condition = " where  CAST(sm.clkdate AS DATE) >= CAST( '" + from + "' AS DATE)  AND CAST(sm.clkdate AS DATE) <= CAST( '" + to + "' AS DATE) ";
            // A missing token is sent to Authorization as an empty string. Any result of zero or
            // less rejects the request.
            string token = all["token"] == null ? "" : all["token"].ToString();
            int Auth = Authorization(token);
            if (Auth <= 0)
            {
                json = "In-Valid";
                return json;
            }
            // Each non-empty filter adds another AND, so all supplied filters must match together.
            // Values are trimmed and single quotes are doubled, so O'Neil becomes O''Neil inside
            // the literal.
            if (all["acode"].ToString() != string.Empty)
            {
                condition += " and ac.code='" + all["acode"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (all["city"].ToString() != string.Empty)
            {
                condition += " and city.code='" + all["city"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (all["item"].ToString() != string.Empty)
            {
                condition += " and item.code='" + all["item"].ToString().Trim().Replace("'", "''") + "'";
            }
            // origin, brand, item, model, maker and reference are left-joined through itemlinked.
            // A filter on any of them drops lines that have no linked item, because their NULL
            // code never equals the value.
            if (all["origin"].ToString() != string.Empty)
            {
                condition += " and origin.code='" + all["origin"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (all["brand"].ToString() != string.Empty)
            {
                condition += " and brand.code='" + all["brand"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (all["model"].ToString() != string.Empty)
            {
                condition += " and model.code='" + all["model"].ToString().Trim().Replace("'", "''") + "'";
            }
             if (all["maker"].ToString() != string.Empty)
            {
                condition += " and maker.code='" + all["maker"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (all["reference"].ToString() != string.Empty)
            {
                condition += " and rf.code='" + all["reference"].ToString().Trim().Replace("'", "''") + "'";
            }
            // The vn_number, reg_number and contact_number filters compare exactly, with no
            // wildcard or partial match.
            if (all["vn_number"].ToString() != string.Empty)
            {
                condition += " and sm.vn_number='" + all["vn_number"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (all["reg_number"].ToString() != string.Empty)
            {
                condition += " and sm.reg_number='" + all["reg_number"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (all["contact_number"].ToString() != string.Empty)
            {
                condition += " and sm.contactno='" + all["contact_number"].ToString().Trim().Replace("'", "''") + "'";
            }
            // quot_no is matched against the master's own invoice_no column. Convert.ToInt32
            // throws for non-numeric text, so only an integer is concatenated.
            if (all["quot_no"].ToString() != string.Empty)
            {
                condition += " and sm.invoice_no=" + Convert.ToInt32(all["quot_no"].ToString().Trim());
            }
            // invoice_no maps a sales invoice back to its quotation. It keeps the masters whose
            // key_pk is the quotation_no of a Sales_Master row with that invoice number.
            if (all["invoice_no"].ToString() != string.Empty)
            {
                condition += " and sm.key_pk in (select quotation_no from Sales_Master where invoice_no=" + Convert.ToInt32(all["invoice_no"].ToString().Trim()) + ")";
            }
            // entry_no is the one filter allowed to be absent, so it is checked for null before
            // ToString.
            if (all["entry_no"] != null)
            {
                if (all["entry_no"].ToString() != string.Empty)
                {
                    condition += " and sm.key_pk=" + Convert.ToInt32(all["entry_no"].ToString().Trim());
                }
            }



            // In index 0 the NetAmount of each line adds the master-level gsta to that line's
            // amount minus its discount, so every line of a quotation carries the whole master
            // GST. Status is Closed when closed is non-zero. Otherwise it is Completed when a
            // Sales_Master row references the quotation, and Pending when none does.
            if (index==0)
            {
                query = " select distinct sm.key_pk as [Computrized No],sm.invoice_no as [Quot_no],sales.invoice_no as [Inv.no],sm.contactno as [Contact_Number],sm.vn_number as [Vin Number],sm.reg_number as [Reg Number],FORMAT(Cast( sm.clkdate as Date), 'dd-MM-yyyy') as [Quot_Date],ac.title as [Party],im.desc1 as [Desc],im.partno as [PartNo],im.linkno as [LinkNo], sd.qty as [Qty],sd.rate as [Rate],sd.amt as [Amount],sd.dscrate as[Disc-Rate],sd.dscr_p as [Disc-Per],sd.disc as [DiscAmount],sm.gstp as [Gst-Per],sm.gsta as [GstAmount],(sd.amt-sd.disc+sm.gsta) as [NetAmount],Case when isnull(sm.closed,0)=0 then case when sales.invoice_no is null then 'Pending' else 'Completed' end else 'Closed'  end as Status from " +
                    Master + " sm inner join " + Child + " sd on sm.key_pk=sd.key_fk   inner join ac on ac.code=sm.acode left join city on city.code=ac.city_code  left join itemlinked im on im.idno=sd.acitno  left  join origin on origin.code=im.origin  left join brand on brand.code=im.brnad left join item on item.code=im.part  left join model on model.id=im.model_maker  left join maker on maker.code=model.maker left join reference rf on rf.code=item.reference  left join (select * from Sales_Master where quotation_no is not null)sales on sales.quotation_no=sm.key_pk " +
                    condition + " order by [Quot_no],[Quot_Date]";
            }
            else if(index==1)
            {
                // Grouping by the master fields collapses each quotation to one row. Here Qty is
                // the number of lines, not the sum of their quantities. sum(sm.gsta) adds the
                // master GST once per line, so three lines with gsta 50 show GstAmount 150. A
                // quotation referenced by two sales invoices appears twice, once per invoice
                // number.
                query = " select distinct sm.key_pk as [Computrized No],sm.invoice_no as [Quot_no],sales.invoice_no as [Inv.no],sm.contactno as [Contact_Number],sm.vn_number as [Vin_Number],sm.reg_number as [Reg_Number],FORMAT(Cast( sm.clkdate as Date), 'dd-MM-yyyy') as [Quot_Date],ac.title as [Party], count(*) as [Qty],sum(sd.amt) as [Amount],sum(sd.disc) as [DiscAmount], sum(sm.gsta) as [GstAmount],sum(sd.amt-sd.disc+sm.gsta) as [NetAmount],Case when isnull(sm.closed,0)=0 then case when sales.invoice_no is null then 'Pending' else 'Completed' end else 'Closed'  end as Status from "+
                    Master + " sm inner join " + Child + " sd on sm.key_pk=sd.key_fk   inner join ac on ac.code=sm.acode left join city on city.code=ac.city_code  left join itemlinked im on im.idno=sd.acitno  left  join origin on origin.code=im.origin  left join brand on brand.code=im.brnad left join item on item.code=im.part  left join model on model.id=im.model_maker  left join maker on maker.code=model.maker left join reference rf on rf.code=item.reference  left join (select * from Sales_Master where quotation_no is not null)sales on sales.quotation_no=sm.key_pk " +
                    condition + "  group by sm.key_pk,sm.invoice_no,sales.invoice_no,sm.clkdate,city.name,ac.title,sm.contactno,sm.vn_number,sm.reg_number,sm.closed  order by [Quot_no],[Quot_Date]";
            }
            else if(index==2)
            {
                // Index 2 totals quantity, amount and discount per linked item across all matching
                // quotations, with no master GST. Lines without a linked item group together under
                // a NULL idno.
                query = "  select distinct im.idno as acitno,im.partno as PartNo,im.linkno,im.desc1 as [Desc], sum( sd.qty) as [Qty],sum(sd.amt) as [Amount],sum(sd.disc) as [DiscAmount],sum(sd.amt-sd.disc) as[NetAmount] from "+
                    Master + " sm inner join " + Child + " sd on sm.key_pk=sd.key_fk inner join ac on ac.code=sm.acode left join city on city.code=ac.city_code  left join itemlinked im on im.idno=sd.acitno  left  join origin on origin.code=im.origin  left join brand on brand.code=im.brnad left join item on item.code=im.part  left join model on model.id=im.model_maker  left join maker on maker.code=model.maker left join reference rf on rf.code=item.reference " +
                    condition + " group by im.idno,im.partno,im.linkno,im.desc1 ;";

            }
            else if(index==3)
            {
                // The inner query labels each group with the three-letter month name that DateName
                // returns for the month number, such as Jan. PIVOT then sums Amount, which comes
                // from the master's citmno, into twelve month columns for each remaining idno,
                // PartNo, LinkNo and Description combination. The range is grouped by year and
                // month, but the columns hold only month names, so the same month in two years
                // adds into one column. isnull turns an empty month into 0 before Total adds all
                // twelve columns.
                query = "  select idno,isnull(PartNo,'') as Partno,isnull(LinkNo,'') as LinkNo,isnull(Description,'') as Description, isnull(Jan,0) as Jan,isnull(Feb,0) as Feb,isnull(Mar,0) as Mar,isnull(Apr,0) as Apr,   isnull(May,0) as May,isnull(Jun,0) as Jun,isnull(Jul,0)as Jul,isnull(Aug,0) as Aug,isnull(Sep,0) as Sep,isnull(Oct,0) as Oct,isnull(Nov,0) as Nov,   isnull(Dec,0) as Dec,   isnull(Jan,0) +isnull(Feb,0)+isnull(Mar,0)+isnull(Apr,0)+isnull(May,0)+isnull(Jun,0) +isnull(Jul,0)+isnull(Aug,0) +isnull(Sep,0)   +isnull(Oct,0) +isnull(Nov,0) + isnull(Dec,0) as Total   from (select Cast( DateName( month , DateAdd( month ,MONTH(sm.clkdate) , -1 )) as Varchar(3)) as Period,  im.idno, isnull(im.partno,'') as PartNo,isnull(im.partno,'') as LinkNo,isnull(im.desc1,'') as Description,sum(sm.citmno) as[Amount] from "+
                    Master + " sm inner join " + Child + " sd on sm.key_pk=sd.key_fk  inner join ac on ac.code=sm.acode left join city on city.code=ac.city_code left join itemlinked im on im.idno=sd.acitno  left  join origin on origin.code=im.origin  left join brand on brand.code=im.brnad  left join item on item.code=im.part   left join model on model.id=im.model_maker left join maker on maker.code=model.maker left join reference rf on rf.code=item.reference  " +
                    condition + "  group by YEAR(sm.clkdate)*100 + MONTH(sm.clkdate),Cast( DateName( month , DateAdd( month ,MONTH(sm.clkdate) , -1 )) as Varchar(3)),im.idno,im.partno,im.linkno,im.desc1 ) t pivot (Sum(Amount) For Period IN([Jan],[Feb],[Mar],[Apr],[May],[Jun],[Jul],[Aug],[Sep],[Oct],[Nov],[Dec]) ) as pivot_table";

            }
            // Index 4 lists detail lines whose acitno is NULL, which Arrivals_Insert stores when a
            // grid row has item 0. The description and part number therefore come from the
            // detail's own invdesc and prtno.
            if(index==4)
            {
                query = " select distinct sm.key_pk as [Computrized No],sm.invoice_no as [Quot.no],sm.vn_number as [Vin Number],sm.reg_number as [Reg Number],FORMAT(Cast( sm.clkdate as Date), 'dd-MM-yyyy') as [Quot.Date],ac.title as [Party],sd.invdesc as [Desc],sd.prtno as [PartNo], sd.qty as [Qty],sd.rate as [Rate],sd.amt as [Amount],sd.dscrate as[Disc-Rate],sd.dscr_p as [Disc-Per],sd.disc as [DiscAmount],sm.gstp as [Gst-Per],sm.gsta as [GstAmount],(sd.amt-sd.disc+sm.gsta) as [NetAmount] from "+
                    Master + " sm inner join " + Child + " sd on sm.key_pk=sd.key_fk   inner join ac on ac.code=sm.acode left join city on city.code=ac.city_code  left join itemlinked im on im.idno=sd.acitno  left  join origin on origin.code=im.origin  left join brand on brand.code=im.brnad left join item on item.code=im.part  left join model on model.id=im.model_maker  left join maker on maker.code=model.maker left join reference rf on rf.code=item.reference " +
                    condition + " and sd.acitno is null order by [Quot.no],[Quot.Date]";
            }

            // With an index outside 0–4, query is still an empty string at this point.
            return IList_GetTable(query);
        }

        //======================================================Arrivals_INSERT=====================================================//
        public string Arrivals_Insert(string json)
        {
            // The token is checked before any table name or grid value is read.
            JObject all = JObject.Parse(json);
            string token = all["token"] == null ? "" : all["token"].ToString();
            int Auth = Authorization(token);
            if (Auth <= 0)
            {
                json = "In-Valid";
                return json;
            }
            // Child must be a JSON array of row objects. Each row needs the columns sno, item,
            // partno, brand, maker, model, desc, qty, rate and amount, which are read in the loop
            // below.
            DataTable dt_grid = (DataTable)JsonConvert.DeserializeObject(all["Child"].ToString(), typeof(DataTable));
            String user = all["User"].ToString();
            String system = all["System"].ToString();
            String type = all["Type"].ToString();
            String edate = all["edate"].ToString();
            int Entry_No = 0;
            int affected = 0;
            int result = 0;
            int Log_insert = 0;
            int Invoice_No = 0;
            String errmsg = "";
            DataSet dataSet = new DataSet();
            SqlTransaction tran = null;
            // The cleaned names are written back into the JObject, so every later concatenation of
            // all["Master"] and all["Detail"] uses the stripped form.
            all["Master"] = Regex.Replace(Convert.ToString(all["Master"]), @"[^\w.]", "");
            all["Detail"] = Regex.Replace(Convert.ToString(all["Detail"]), @"[^\w.]", "");
            String detail_insert = " insert into " + all["Detail"]+"(key_fk,acitno,prtno,bn,maker,model,invdesc,qty,rate,amount) values  (@key,@item,@partno,@brand,@maker,@model,@desc,@qty,@rate,@amount)";
            String master_insert = " insert into " + all["Master"]+"(key_pk,clkdate,date,invoice_no,prtclar,citmno,closed,users,amtgrs,disc,dscr_p,expmnininv,courier,amtnet,gstp,gsta,amtnetwgst,itp,ita,na_w_itax,ttlamtnet,acode) values ";
            String master_values = " (@key_pk,@edate,@date,@invoice,@remarks,@qty,@closed,@users,@gross,@disc,@dscr_p,@expense,@courier,@net,@gstp,@gsta,@gst_amt,@itp,@itpa,@itp_amt,@total,@acode); ";

            // Both selects end in "where sd.key_fk=" and are completed with a number once the
            // inserts succeed.
            String master_select = "select distinct  sm.*  from " + all["Master"] + " sm inner join " + all["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=";
            String detail_select = "select distinct  sd.*  from " + all["Master"] + " sm inner join " + all["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=";
            try
            {
                // con, cm, adp and cmd are fields of the class, not locals, which is why the
                // finally block can still read con.State.
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    // Every command and the adapter's select command below receive tran, because
                    // commands on a connection with a pending local transaction must be enlisted
                    // in it.
                    tran = con.BeginTransaction();
                    // The next invoice number is the highest one plus one, so a highest value of
                    // 41 gives 42. On an empty table ExecuteScalar returns null and
                    // Convert.ToInt32 turns it into 0, so the first invoice is 1.
                    using (cm = new SqlCommand(" select top 1 invoice_no from " + all["Master"] + "  order by invoice_no desc;", con, tran)) { Invoice_No = Convert.ToInt32(cm.ExecuteScalar()) + 1; }
                    // The new key_pk is the key of the row with the highest invoice_no plus one,
                    // so a key of 57 there gives 58, and an empty table gives 1.
                    using (cm = new SqlCommand(" select top 1 key_pk from " + all["Master"]+ " order by invoice_no desc;", con, tran)) { Entry_No = Convert.ToInt32(cm.ExecuteScalar()) + 1; }




                    // Most values are passed as strings, and SQL Server converts them to the
                    // column types. Text that will not convert raises a SqlException, which the
                    // catch handles.
                    using (cm = new SqlCommand(master_insert + master_values, con, tran))
                    {
                        cm.Parameters.AddWithValue("key_pk", Entry_No);
                        cm.Parameters.AddWithValue("edate", all["edate"].ToString());
                        cm.Parameters.AddWithValue("date", all["edate"].ToString());
                        cm.Parameters.AddWithValue("invoice", Invoice_No);
                        cm.Parameters.AddWithValue("acode", all["acode"].ToString());
                        cm.Parameters.AddWithValue("remarks", all["remarks"].ToString());
                        cm.Parameters.AddWithValue("qty", all["qty"].ToString());
                        // closed is optional: a missing key stores NULL. dscr_p is converted in C#
                        // and throws a FormatException, which is not a SqlException, when disc_per
                        // is not numeric.
                        cm.Parameters.AddWithValue("closed", all["closed"] == null ? System.DBNull.Value : (object)Convert.ToInt32(all["closed"].ToString()));
                        cm.Parameters.AddWithValue("users", all["UserId"].ToString());
                        cm.Parameters.AddWithValue("gross", all["gross"].ToString());
                        cm.Parameters.AddWithValue("disc", all["disc_amt"].ToString());
                        cm.Parameters.AddWithValue("dscr_p", Convert.ToDecimal(all["disc_per"].ToString()));
                        cm.Parameters.AddWithValue("expense", all["freight"].ToString());
                        cm.Parameters.AddWithValue("courier", all["courier"].ToString());
                        cm.Parameters.AddWithValue("net", all["net_amt"].ToString());
                        cm.Parameters.AddWithValue("gstp", all["gst_per"].ToString());
                        cm.Parameters.AddWithValue("gsta", all["gst_val"].ToString());
                        cm.Parameters.AddWithValue("gst_amt", all["gstnet"].ToString());
                        cm.Parameters.AddWithValue("itp", all["it_per"].ToString());
                        cm.Parameters.AddWithValue("itpa", all["it_val"].ToString());
                        cm.Parameters.AddWithValue("itp_amt", all["itnet"].ToString());
                        cm.Parameters.AddWithValue("total", all["total"].ToString());
                        // affected counts the master row and then every detail row, and it gates
                        // each later step.
                        affected += cm.ExecuteNonQuery();
                    }
                    // The detail rows are inserted only after the master row exists.
                    if (affected > 0)
                    {
                        using (cm = new SqlCommand(detail_insert, con, tran))
                        {
                            // The parameters are declared once with fixed types, and only their
                            // values change for each grid row, so one command is reused for the
                            // whole grid.
                            cm.Parameters.Add("key", System.Data.SqlDbType.Int);
                            cm.Parameters.Add("sno", System.Data.SqlDbType.Int);
                            cm.Parameters.Add("item", System.Data.SqlDbType.Int);
                            cm.Parameters.Add("partno", System.Data.SqlDbType.VarChar);
                            cm.Parameters.Add("brand", System.Data.SqlDbType.VarChar);
                            cm.Parameters.Add("maker", System.Data.SqlDbType.VarChar);
                            cm.Parameters.Add("model", System.Data.SqlDbType.VarChar);
                            cm.Parameters.Add("desc", System.Data.SqlDbType.VarChar);
                            cm.Parameters.Add("qty", System.Data.SqlDbType.Decimal);
                            cm.Parameters.Add("rate", System.Data.SqlDbType.Decimal);
                            cm.Parameters.Add("amount", System.Data.SqlDbType.Decimal);

                            // An empty grid inserts no detail rows, but affected is already 1 from
                            // the master, so the entry goes ahead with a header only.
                            foreach (DataRow R in dt_grid.Rows)
                            {
                                cm.Parameters["key"].Value = Entry_No;
                                cm.Parameters["sno"].Value = Convert.ToInt32(R["sno"]);
                                // An item of 0 is stored as NULL, meaning no linked item. A DBNull
                                // item cell makes Convert.ToInt32 throw an InvalidCastException.
                                cm.Parameters["item"].Value = Convert.ToInt32(R["item"]) == 0 ? System.DBNull.Value : (object)Convert.ToInt32(R["item"]);
                                cm.Parameters["partno"].Value = Convert.ToString(R["partno"]);
                                cm.Parameters["brand"].Value = Convert.ToString(R["brand"]);
                                cm.Parameters["maker"].Value = Convert.ToString(R["maker"]);
                                cm.Parameters["model"].Value = Convert.ToString(R["model"]);
                                cm.Parameters["desc"].Value = Convert.ToString(R["desc"]);
                                cm.Parameters["qty"].Value = Convert.ToDecimal(R["qty"]);
                                cm.Parameters["rate"].Value = Convert.ToDecimal(R["rate"]);
                                cm.Parameters["amount"].Value = Convert.ToDecimal(R["amount"]);
                                affected += cm.ExecuteNonQuery();
                            }
                        }
                        if (affected > 0)
                        {
                            // Both selects are completed with Invoice_No.
                            master_select = master_select + Invoice_No;
                            detail_select = detail_select + Invoice_No;
                            // Both statements run in one batch, and Fill creates one table per
                            // result in order, so index 0 is the master select and index 1 the
                            // detail select.
                            using (adp = new SqlDataAdapter(master_select + ";" + detail_select, con))
                            {
                                adp.SelectCommand.Transaction = tran;
                                cmd = new SqlCommandBuilder(adp);
                                adp.Fill(dataSet);
                                dataSet.Tables[0].TableName = "Master";
                                dataSet.Tables[1].TableName = "Child";

                            }
                            // The data read back is serialized as indented JSON into the Log row's
                            // data column.
                            String data = JsonConvert.SerializeObject(dataSet, Newtonsoft.Json.Formatting.Indented);
                            using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,@type,@logdate,@s_user,@l_user,'New Entry',@data)", con, tran))
                            {
                                cm.Parameters.AddWithValue("entry", Invoice_No);
                                cm.Parameters.AddWithValue("type", type);
                                // The log time is the server's local clock, formatted as text.
                                cm.Parameters.AddWithValue("logdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                cm.Parameters.AddWithValue("s_user", system);
                                cm.Parameters.AddWithValue("l_user", user);
                                cm.Parameters.AddWithValue("data", data);
                                Log_insert = cm.ExecuteNonQuery();
                            }
                            // The commit happens only after the log row is written, and the caller
                            // receives Invoice_No, not the new key_pk.
                            if (Log_insert > 0)
                            {


                                tran.Commit();
                                result = Invoice_No;
                            }
                            else
                            {
                                // A failed log insert rolls back the master and detail rows too,
                                // so nothing of the entry is kept.
                                tran.Rollback();
                                result = 0;
                            }
                        }
                        else
                        {
                            // The rollback removes the master row inserted above.
                            tran.Rollback();
                            result = 0;
                        }


                    }
                    else
                    {
                        // With no master row inserted there is nothing to keep, and the result
                        // stays 0.
                        tran.Rollback();
                        result = 0;
                    }




                }
            }
            catch (SqlException e)
            {

                // excp receives the message, and the result stays 0.
                excp(e.Message);
                errmsg = e.Message;


                // The rollback discards every insert made so far in this call.
                tran.Rollback();
            }
            finally
            {
                // The connection field is closed only when it is still open after the using block.
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            // The caller receives either the new invoice number or "0".
            return result.ToString();
        }
    }
}
