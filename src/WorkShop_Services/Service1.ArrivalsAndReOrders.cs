/*
 * Handles JSON requests for arrival and reorder documents, each stored as a master table and a
 * detail table whose names arrive in the request. Every method parses the request into a JObject
 * and passes its "token" field to Authorization, returning "In-Valid" when that gives zero or
 * less. Arrivals_Update rewrites one master row and its detail rows in a single transaction, and
 * commits only after a Log row holding a JSON snapshot of the result is written. The report and
 * list methods build a WHERE clause from optional filters, splice the sanitized table names into
 * SQL text, and hand it to IList_GetTable or IList_GetDataSet, which return the serialized result.
 * The class-level con, cm, adp and cmd members are reassigned here on every call.
 */
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text.RegularExpressions;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        /// <summary>
        /// Replaces one arrival entry: it updates the master row, deletes and reinserts its detail
        /// rows, and logs a snapshot, all in one transaction. It returns the key as text on commit,
        /// "0" after any rollback or a caught SqlException, and "In-Valid" when authorization
        /// fails.
        /// </summary>
        public string Arrivals_Update(string json)
        {
            // jarray is a JObject, not an array; every field below is read from it by name.
            JObject jarray = JObject.Parse(json);
            // A request with no "token" sends an empty string to Authorization, so the same auth
            // <= 0 check covers it.
            string token = jarray["token"] == null ? "" : jarray["token"].ToString();
            int auth = Authorization(token);
            if (auth <= 0)
            {
                json = "In-Valid";
                return json;
            }
            // The "Child" JSON array becomes the set of new detail rows. Each row must have the
            // sno, item, partno, brand, maker, model, desc, qty, rate and amount columns that the
            // insert loop reads.
            DataTable Child_table = (DataTable)JsonConvert.DeserializeObject(jarray["Child"].ToString(), typeof(DataTable));

            string User = jarray["User"].ToString();
            string SysName = jarray["System"].ToString();
            // key is the master's key_pk; it selects the row to update and becomes key_fk on every
            // detail row. Non-numeric text throws FormatException here, before the try block.
            int key = Convert.ToInt32(jarray["key"].ToString());
            string OType = jarray["Type"].ToString();
            string edate = jarray["edate"].ToString();

            int result = 0;
            int affected = 0;
            int logged = 0;
            // inv becomes the Entry value of the Log row, not a column of the master update.
            int inv = Convert.ToInt32(jarray["inv"].ToString());
            string ret = "";
            // Removes every character that is not a letter, digit, underscore or dot before the
            // name is spliced into SQL, so "[dbo].[Arr Master]" becomes "dbo.ArrMaster".
            jarray["Master"] = Regex.Replace(Convert.ToString(jarray["Master"]), @"[^\w.]", "");
            jarray["Detail"] = Regex.Replace(Convert.ToString(jarray["Detail"]), @"[^\w.]", "");
            // Deletes all existing detail rows for the key so the insert loop below replaces the
            // whole detail set instead of adding to it.
            string query = "Delete from " + jarray["Detail"] + " where key_fk=" + key + ";";
            DataSet ds = new DataSet();
            SqlTransaction tran = null;
            // One insert template is reused for every Child row; only the parameter values change
            // between executions.
            string detail_insert = " insert into " + jarray["Detail"] + "(key_fk,acitno,prtno,bn,maker,model,invdesc,qty,rate,amount)"+
                          " values " +
                          " (@key,@item,@partno,@brand,@maker,@model,@desc,@qty,@rate,@amount)";
            // All totals (gross, discount, GST, income tax, net) are taken as sent and stored
            // without recalculation; edate is written to both clkdate and date.
            string master_update = "  Update " + jarray["Master"] + " set" +
                            " acode=@acode,clkdate=@edate,date=@edate,prtclar=@remarks, closed=@closed, " +
                            " amtgrs=@gross,disc=@disc,dscr_p=@dscr_p,expmnininv=@expense,courier=@courier," +
                            "amtnet=@net,gstp=@gstp,gsta=@gsta,amtnetwgst=@gst_amt, " +
                            " itp=@itp,ita=@itpa,na_w_itax=@itp_amt,ttlamtnet=@total" +
                            " where key_pk=@key_pk";

            // Both reads join master to detail on the key, so a master with no detail rows gives
            // an empty Master table. They run inside the transaction and therefore see the
            // uncommitted update and inserts.
            string master_select = "select distinct " + " sm.* " + " from " + jarray["Master"] +
                         " sm inner join " + jarray["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key;
            string detail_select = "select distinct " + " sd.* " + " from " + jarray["Master"] +
                          " sm inner join " + jarray["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key;
            
            try
            {
                // The transaction begins before any write, so the update, delete, inserts and Log
                // insert commit or roll back together.
                using (con = new SqlConnection(cs))
                    {
                        con.Open();
                        tran = con.BeginTransaction();
                        using (cm = new SqlCommand(master_update, con, tran))

                    {
                        // Parameters are bound by name; any parameter the SQL text does not
                        // reference has no effect on the update.
                        cm.Parameters.AddWithValue("key_pk", key);
                        cm.Parameters.AddWithValue("edate", jarray["edate"].ToString());
                        cm.Parameters.AddWithValue("date", jarray["edate"].ToString());
                        cm.Parameters.AddWithValue("invoice", inv);
                        cm.Parameters.AddWithValue("acode", jarray["acode"].ToString());
                        cm.Parameters.AddWithValue("remarks", jarray["remarks"].ToString());
                        cm.Parameters.AddWithValue("qty", jarray["qty"].ToString());
                        // A missing "closed" field stores NULL. When it is present it must be
                        // integer text, or Convert.ToInt32 throws FormatException.
                        if(jarray["closed"]==null)
                        {
                            cm.Parameters.AddWithValue("closed",DBNull.Value);
                        }
                        else
                        {
                            cm.Parameters.AddWithValue("closed", Convert.ToInt32(jarray["closed"].ToString()));
                        }
                        cm.Parameters.AddWithValue("gross", jarray["gross"].ToString());
                        // Only the discount percent is converted to decimal in code. The other
                        // amounts are sent as strings for SQL Server to convert to the column
                        // types, and a value it cannot convert raises a SqlException.
                        cm.Parameters.AddWithValue("dscr_p", Convert.ToDecimal(jarray["disc_per"].ToString()));
                        cm.Parameters.AddWithValue("disc", jarray["disc_amt"].ToString());
                        cm.Parameters.AddWithValue("expense", jarray["freight"].ToString());
                        cm.Parameters.AddWithValue("courier", jarray["courier"].ToString());
                        cm.Parameters.AddWithValue("net", jarray["net_amt"].ToString());
                        cm.Parameters.AddWithValue("gstp", jarray["gst_per"].ToString());
                        cm.Parameters.AddWithValue("gsta", jarray["gst_val"].ToString());
                        cm.Parameters.AddWithValue("gst_amt", jarray["gstnet"].ToString());
                        cm.Parameters.AddWithValue("itp", jarray["it_per"].ToString());
                        cm.Parameters.AddWithValue("itpa", jarray["it_val"].ToString());
                        cm.Parameters.AddWithValue("itp_amt", jarray["itnet"].ToString());
                        cm.Parameters.AddWithValue("total", jarray["total"].ToString());
                        // A count of zero means no master row has this key_pk, and the else branch
                        // at the end rolls the transaction back without touching detail rows.
                        affected = cm.ExecuteNonQuery();
                    }
                        if (affected > 0)
                        {
                             
                            // The delete's row count is not added to affected, so removing zero
                            // old rows does not block the inserts.
                            using (cm = new SqlCommand(query, con, tran))

                            {
                                cm.ExecuteNonQuery();
                             }
                            using (cm = new SqlCommand(detail_insert, con, tran))
                            {
                                // Parameters are declared once with explicit types, and each loop
                                // pass only assigns Value.
                                cm.Parameters.Add("key", SqlDbType.Int);
                                cm.Parameters.Add("sno", SqlDbType.Int);
                                cm.Parameters.Add("item", SqlDbType.Int);
                                cm.Parameters.Add("partno", SqlDbType.VarChar);
                                cm.Parameters.Add("brand", SqlDbType.VarChar);
                                cm.Parameters.Add("maker", SqlDbType.VarChar);
                                cm.Parameters.Add("model", SqlDbType.VarChar);
                                cm.Parameters.Add("desc", SqlDbType.VarChar);
                                cm.Parameters.Add("qty", SqlDbType.Decimal);
                                cm.Parameters.Add("rate", SqlDbType.Decimal);
                                cm.Parameters.Add("amount", SqlDbType.Decimal);

                                // Rows are inserted in Child table order. Any conversion failure
                                // in a row throws out of the loop, and that exception is not a
                                // SqlException.
                                foreach (DataRow row in Child_table.Rows)
                                {
                                    
                                    cm.Parameters["key"].Value = key;
                                    cm.Parameters["sno"].Value = Convert.ToInt32(row["sno"]);
                                    // An item of 0 is stored as NULL in acitno. For example, item
                                    // 0 inserts NULL, while item 57 inserts 57.
                                    cm.Parameters["item"].Value = Convert.ToInt32(row["item"]) == 0 ? DBNull.Value : (object)Convert.ToInt32(row["item"]);
                                    cm.Parameters["partno"].Value = Convert.ToString(row["partno"]);
                                    cm.Parameters["brand"].Value = Convert.ToString(row["brand"]);
                                    cm.Parameters["maker"].Value = Convert.ToString(row["maker"]);
                                    cm.Parameters["model"].Value = Convert.ToString(row["model"]);
                                    cm.Parameters["desc"].Value = Convert.ToString(row["desc"]);
                                    // qty, rate and amount go through Convert.ToDecimal. When the
                                    // cell holds a string, it is parsed with the current culture's
                                    // number format.
                                    cm.Parameters["qty"].Value = Convert.ToDecimal(row["qty"]);
                                    cm.Parameters["rate"].Value = Convert.ToDecimal(row["rate"]);
                                    cm.Parameters["amount"].Value = Convert.ToDecimal(row["amount"]);
                                    // affected already holds the master update count, so it stays
                                    // above zero for the check below even when Child has no rows.
                                    affected += cm.ExecuteNonQuery();
                                }
                            }
                            if (affected > 0)
                            {
                                // Two SELECTs run in one batch, and Fill makes one DataTable per
                                // result set, giving Tables[0] and Tables[1] even when both are
                                // empty.
                                using (adp = new SqlDataAdapter(master_select + ";" + detail_select ,con))
                                {
                                    // SqlClient refuses to run a command on a connection with a
                                    // pending local transaction unless the command is given that
                                    // transaction.
                                    adp.SelectCommand.Transaction = tran;
                                    cmd = new SqlCommandBuilder(adp);
                                    adp.Fill(ds);
                                    // Renaming the tables makes the serialized JSON carry "Master"
                                    // and "Child" keys instead of the default Table and Table1.
                                    ds.Tables[0].TableName = "Master";
                                    ds.Tables[1].TableName = "Child";
                                }
                                    // The indented JSON of both tables is the audit payload stored
                                    // in Log.data.
                                    string toSerialize = JsonConvert.SerializeObject(ds,Newtonsoft.Json.Formatting.Indented);
                                    // Every Log row written by this method carries the fixed
                                    // remark 'Modified Entry'. Type, system name and user come
                                    // from the request.
                                    using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,@type,@edate,@s_user,@l_user,'Modified Entry',@data)", con, tran))
                                {
                                    cm.Parameters.AddWithValue("entry", inv);
                                    cm.Parameters.AddWithValue("type", OType);
                                    // The log timestamp is the web server's local time, formatted
                                    // as yyyy-MM-dd HH:mm:ss text.
                                    cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                    cm.Parameters.AddWithValue("s_user", SysName);
                                    cm.Parameters.AddWithValue("l_user", User);
                                    cm.Parameters.AddWithValue("data", toSerialize);
                                    logged = cm.ExecuteNonQuery();
                                }
                                // Committing only after the log insert succeeds means an edit is
                                // never kept without its audit row.
                                if (logged > 0)
                                {
                                    tran.Commit();
                                    // The caller gets back the same key it sent, which signals
                                    // success.
                                    result = key;
                                }
                                else
                                {
                                    tran.Rollback();
                                    result = 0;
                                }

                            }
                            else
                            {
                                tran.Rollback();
                                result = 0;
                            }
                        }
                        else
                        {
                            tran.Rollback();
                            result = 0;
                        }
                    }
               
            }
            catch (SqlException ex)
            {
                // Only SqlException is caught. The rollback discards every write made so far, and
                // result stays 0, so the caller receives "0"; other exception types propagate
                // after finally runs.
                excp(ex.Message);
                ret = ex.Message;
                tran.Rollback();
            }
            finally
            {

                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            // Returns the key after a commit, or "0" after a rollback or a caught SqlException.
            return result.ToString();
        }

        /// <summary>
        /// Loads the data a new reorder entry needs, as three result sets: the row with the highest
        /// key_pk and its invoice_no, the active users sorted by name, and the master row count.
        /// </summary>
        public string ReOrder_Load(string json)
        {
            JObject jarray = JObject.Parse(json);
            string token = jarray["token"] == null ? "" : jarray["token"].ToString();
            int auth = Authorization(token);
            if (auth <= 0)
            {
                json = "In-Valid";
                return json;
            }

            // The master name is stripped to letters, digits, underscores and dots before it is
            // spliced into the queries.
            jarray["Master"] = Regex.Replace(Convert.ToString(jarray["Master"]), @"[^\w.]", "");
            // TOP 1 with ORDER BY key_pk DESC picks the latest entry. On an empty table the first
            // set is empty and the count is 0.
            String Query = @" Select distinct  top 1 key_pk,invoice_no from " + jarray["Master"] + @" Order By Key_pk desc; select USERS,USERS_NAME from USERS where ISACTIVE=1 ORDER BY USERS_NAME; select count(key_pk) from " + jarray["Master"];
            return IList_GetDataSet(Query);
        }

       

        /// <summary>
        /// Lists reorder masters in a date range with their detail-row count and status, narrowed
        /// by any non-empty filter fields.
        /// </summary>
        public string Report_ReOrder(string json)
        {
            JObject jarray = JObject.Parse(json);
            // Convert.ToString turns a missing "type" into an empty string, which matches neither
            // "Pending" nor "Closed", so no closed filter is applied.
            string type = Convert.ToString(jarray["type"]);
            String from = jarray["from"].ToString();
            String to = jarray["to"].ToString();
            int group = Convert.ToInt32(jarray["group"].ToString());
            // from and to must be exact yyyy-MM-dd text, or ParseExact throws FormatException
            // before authorization or any query runs.
            string d1 = DateTime.ParseExact(from, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).ToString("MM-dd-yyyy");
            string d2 = DateTime.ParseExact(to, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).ToString("MM-dd-yyyy");
            string qry = "";
            string condition = "";
            String Master = Regex.Replace(jarray["Master"].ToString(), @"[^\w.]", "");
            String Child = Regex.Replace(jarray["Child"].ToString(), @"[^\w.]", "");
            // The range is inclusive on whole days because both sides are cast to DATE, so a
            // clkdate late in the evening of the "to" day still matches.
            condition = " where  CAST(sm.clkdate AS DATE) >= CAST( '" + from + "' AS DATE) " + " AND CAST(sm.clkdate AS DATE) <= CAST( '" + to + "' AS DATE) ";
       
            // Authorization runs after the date and table-name parsing, so malformed input throws
            // before the token is checked.
            string token = jarray["token"] == null ? "" : jarray["token"].ToString();
            int auth = Authorization(token);
            if (auth <= 0)
            {
                json = "In-Valid";
                return json;
            }
            // Each filter key must be present in the JSON, and an empty string skips that filter.
            // A value is trimmed and has its single quotes doubled, then is compared with the code
            // column of the matching lookup join.
            if (jarray["acode"].ToString() != string.Empty)
            {
                condition = condition + " and ac.code='" + jarray["acode"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["city"].ToString() != string.Empty)
            {
                condition = condition + " and city.code='" + jarray["city"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["item"].ToString() != string.Empty)
            {
                condition = condition + " and item.code='" + jarray["item"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["origin"].ToString() != string.Empty)
            {
                condition = condition + " and origin.code='" + jarray["origin"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["brand"].ToString() != string.Empty)
            {
                condition = condition + " and brand.code='" + jarray["brand"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["model"].ToString() != string.Empty)
            {
                condition = condition + " and model.code='" + jarray["model"].ToString().Trim().Replace("'", "''") + "'";
            }
            if( jarray["maker"].ToString() != string.Empty)
            {
                condition = condition + " and maker.code='" + jarray["maker"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["reference"].ToString() != string.Empty)
            {
                condition = condition + " and rf.code='" + jarray["reference"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["partno"].ToString() != string.Empty)
            {
                // partno is compared numerically with itemlinked.idno, so non-numeric text throws
                // FormatException.
                condition = condition + " and im.idno=" + Convert.ToInt32(jarray["partno"].ToString().Trim());
            }
            // "Pending" matches closed = 0 exactly. A row whose closed is NULL still shows as
            // Pending in the Status column, because of ISNULL, but it is not returned by this
            // filter.
            if (type.Trim() == "Pending")
            {
                condition = condition + " and sm.closed=0 ";
            }
            if (type.Trim() == "Closed")
            {
                condition = condition + " and sm.closed=1 ";
            }
            // The query groups by master columns, so count(*) counts the joined detail rows per
            // master. [Date] is dd-MM-yyyy text, so within one invoice number it sorts as a
            // string, not as a date.
            qry = @"  select distinct sm.key_pk as [Computrized No],sm.invoice_no as [Invoice.no],FORMAT(Cast( sm.clkdate as Date), 'dd-MM-yyyy') as [Date],count(*) as [Qty],Case when isnull(sm.closed,0)=0 then 'Pending' else 'Closed' end as Status,sm.prtclar as Remarks   from " + Master +
                      " sm inner join " + Child + @" sd on sm.key_pk=sd.key_fk     left join itemlinked im on im.idno=sd.acitno left join ac on ac.code=sm.acode left join city on city.code=ac.city_code  left  join origin on origin.code=im.origin  left join brand on brand.code=im.brnad left join item on item.code=im.part  left join model on model.id=im.model_maker  left join maker on maker.code=model.maker left join reference rf on rf.code=item.reference "
                      + condition + @" group by sm.key_pk,sm.invoice_no,sm.clkdate,sm.closed,sm.prtclar order by [Invoice.no],[Date]";
            // IList_GetTable runs the query and returns its serialized result as the method's
            // string.
            return IList_GetTable(qry);
        }

        /// <summary>
        /// Lists arrival masters in the same way as the reorder report, adding the party title and
        /// the master's amount columns.
        /// </summary>
        public string Report_Arrival(string json)
        {
            JObject jarray = JObject.Parse(json);
            string type = Convert.ToString(jarray["type"]);
            String from = jarray["from"].ToString();
            String to = jarray["to"].ToString();
            int group = Convert.ToInt32(jarray["group"].ToString());
            string d1 = DateTime.ParseExact(from, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).ToString("MM-dd-yyyy");
            string d2 = DateTime.ParseExact(to, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).ToString("MM-dd-yyyy");
            string qry = "";
            string condition = "";
            String Master = Regex.Replace(jarray["Master"].ToString(), @"[^\w.]", "");
            String Child = Regex.Replace(jarray["Child"].ToString(), @"[^\w.]", "");
            // The date bounds are spliced as text; FormatException from ParseExact above is what
            // rejects any value that is not yyyy-MM-dd.
            condition = " where  CAST(sm.clkdate AS DATE) >= CAST( '" + from + "' AS DATE) " + " AND CAST(sm.clkdate AS DATE) <= CAST( '" + to + "' AS DATE) ";

            string token = jarray["token"] == null ? "" : jarray["token"].ToString();
            int auth = Authorization(token);
            if (auth <= 0)
            {
                json = "In-Valid";
                return json;
            }
            // This filter compares sm.acode directly. Because ac is inner-joined in this query,
            // that selects the same rows as comparing ac.code.
            if (jarray["acode"].ToString() != string.Empty)
            {
                condition = condition + " and sm.acode='" + jarray["acode"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["city"].ToString() != string.Empty)
            {
                condition = condition + " and city.code='" + jarray["city"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["item"].ToString() != string.Empty)
            {
                condition = condition + " and item.code='" + jarray["item"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["origin"].ToString() != string.Empty)
            {
                condition = condition + " and origin.code='" + jarray["origin"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["brand"].ToString() != string.Empty)
            {
                condition = condition + " and brand.code='" + jarray["brand"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["model"].ToString() != string.Empty)
            {
                condition = condition + " and model.code='" + jarray["model"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["maker"].ToString() != string.Empty)
            {
                condition = condition + " and maker.code='" + jarray["maker"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["reference"].ToString() != string.Empty)
            {
                condition = condition + " and rf.code='" + jarray["reference"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["partno"].ToString() != string.Empty)
            {
                condition = condition + " and im.idno=" + Convert.ToInt32(jarray["partno"].ToString().Trim());
            }
            if (type.Trim() == "Pending")
            {
                condition = condition + " and sm.closed=0 ";
            }
            if (type.Trim() == "Closed")
            {
                condition = condition + " and sm.closed=1 ";
            }
            // ac is inner-joined here, so masters with no matching account row are left out of the
            // arrival report. Every amount column is listed in GROUP BY, so each master still
            // yields one row.
            qry = @"  select distinct sm.key_pk as [Computrized No],sm.invoice_no as [Invoice.no],FORMAT(Cast( sm.clkdate as Date), 'dd-MM-yyyy') as [Date],ac.Title,count(*) as [Qty], sm.amtgrs as [Gross_Amount],sm.dscr_p as[Disc_Per],sm.disc as [Discount],sm.expmnininv as [Freight],sm.courier as[Courier],sm.gsta as [Gst_Amount],sm.ita as[IT_Amount],sm.ttlamtnet as[Net_Amount] ,Case when isnull(sm.closed,0)=0 then 'Pending' else 'Closed' end as Status   from " + Master +
                      " sm inner join " + Child + @" sd on sm.key_pk=sd.key_fk     left join itemlinked im on im.idno=sd.acitno inner join ac on ac.code=sm.acode left join city on city.code=ac.city_code  left  join origin on origin.code=im.origin  left join brand on brand.code=im.brnad left join item on item.code=im.part  left join model on model.id=im.model_maker  left join maker on maker.code=model.maker left join reference rf on rf.code=item.reference "
                      + condition + @" group by sm.key_pk,sm.invoice_no,sm.clkdate,ac.title,sm.closed,sm.amtgrs,sm.dscr_p,sm.disc,sm.expmnininv,sm.courier,sm.gsta,sm.ita,sm.ttlamtnet order by [Invoice.no],[Date]";
            return IList_GetTable(qry);
        }

        /// <summary>
        /// Lists quotation masters in a date range, filtered by authorization state ("index"),
        /// party, item attributes, vehicle and contact details, and by linked numbers.
        /// </summary>
        public string Pending_Authorization(string json)
        {
            JObject jarray = JObject.Parse(json);
            // index picks the authorization filter: 0 returns authorized rows, 1 returns
            // unauthorized rows and 2 returns both. Only these three values append the WHERE
            // clause, grouping and ordering.
            int type = Convert.ToInt32(jarray["index"].ToString());
            String from = jarray["from"].ToString();
            String to = jarray["to"].ToString();
            string qry = "";
            string condition = "";
            String Master = Regex.Replace(jarray["Master"].ToString(), @"[^\w.]", "");
            String Child = Regex.Replace(jarray["Child"].ToString(), @"[^\w.]", "");
            // from and to are not parsed here. Their quotes are doubled and any text SQL Server
            // can CAST to DATE is accepted.
            condition = " where  CAST(sm.clkdate AS DATE) >= CAST( '" + from.Replace("'", "''") + "' AS DATE) " + " AND CAST(sm.clkdate AS DATE) <= CAST( '" + to.Replace("'", "''") + "' AS DATE) ";

            string token = jarray["token"] == null ? "" : jarray["token"].ToString();
            int auth = Authorization(token);
            if (auth <= 0)
            {
                json = "In-Valid";
                return json;
            }
            if (jarray["acode"].ToString() != string.Empty)
            {
                condition = condition + " and ac.code='" + jarray["acode"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["city"].ToString() != string.Empty)
            {
                condition = condition + " and city.code='" + jarray["city"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["item"].ToString() != string.Empty)
            {
                condition = condition + " and item.code='" + jarray["item"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["origin"].ToString() != string.Empty)
            {
                condition = condition + " and origin.code='" + jarray["origin"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["brand"].ToString() != string.Empty)
            {
                condition = condition + " and brand.code='" + jarray["brand"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["model"].ToString() != string.Empty)
            {
                condition = condition + " and model.code='" + jarray["model"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["maker"].ToString() != string.Empty)
            {
                condition = condition + " and maker.code='" + jarray["maker"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["reference"].ToString() != string.Empty)
            {
                condition = condition + " and rf.code='" + jarray["reference"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["vn_number"].ToString() != string.Empty)
            {
                condition = condition + " and sm.vn_number='" + jarray["vn_number"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["reg_number"].ToString() != string.Empty)
            {
                condition = condition + " and sm.reg_number='" + jarray["reg_number"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["contact_number"].ToString() != string.Empty)
            {
                condition = condition + " and sm.contactno='" + jarray["contact_number"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["quot_no"].ToString() != string.Empty)
            {
                // quot_no is matched as an integer against the master's invoice_no, the column
                // shown as [Quot.no].
                condition = condition + " and sm.invoice_no=" + Convert.ToInt32(jarray["quot_no"].ToString().Trim());
            }
            if (jarray["invoice_no"].ToString() != string.Empty)
            {
                // invoice_no selects quotations by a sale: it keeps masters whose key_pk is the
                // quotation_no of a Sales_Master row with that invoice number.
                condition = condition + " and sm.key_pk in (select quotation_no from Sales_Master where invoice_no=" + Convert.ToInt32(jarray["invoice_no"].ToString().Trim()) + ")";
            }
            // entry_no may be absent, unlike the other filter keys, which must exist. When present
            // and non-empty, it pins a single key_pk.
            if (jarray["entry_no"] != null)
            {
                if (jarray["entry_no"].ToString() != string.Empty)
                {
                    condition = condition + " and sm.key_pk=" + Convert.ToInt32(jarray["entry_no"].ToString().Trim());
                }
            }
            // closed is required. -1 means no closed filter, and any other integer is matched
            // exactly, so 0 keeps only open rows and 1 keeps only closed ones.
            if (Convert.ToInt32(jarray["closed"].ToString()) != -1)
            {
                condition = condition + " and sm.closed=" + Convert.ToInt32(jarray["closed"].ToString().Trim());
            }

            // USERS is joined twice, once by sm.users for the creator's name and once by
            // sm.auth_by for the authorizer's name. The latter stays NULL for unauthorized rows.
            qry = @" select distinct sm.key_pk as [Computrized.no],sm.invoice_no as [Quot.no],FORMAT(Cast( sm.clkdate as Date), 'dd-MM-yyyy') as [Quot.Date],ac.title as [Party],count(*) as [Items],sm.contactno as [Contact_Number],sm.Vn_Number,sm.Reg_Number,u.USERS_NAME as [Created By],au.USERS_NAME as [Auth_By]  ,case when sm.closed=0 then '' else 'Closed' end as Status  from " + Master +
                      " sm inner join " + Child + @" sd on sm.key_pk=sd.key_fk   left join ac on ac.code=sm.acode left join city on city.code=ac.city_code  left join itemlinked im on im.idno=sd.acitno  left  join origin on origin.code=im.origin  left join brand on brand.code=im.brnad left join item on item.code=im.part  left join model on model.id=im.model_maker  left join maker on maker.code=model.maker left join reference rf on rf.code=item.reference  left join USERS u on u.USERS=sm.users left join USERS au on au.USERS=sm.auth_by ";


            // auth_by being non-null is the test for an authorized row.
            if (type == 0)
            {
                qry = qry + condition + " and sm.auth_by is not null  group by sm.key_pk,sm.invoice_no,sm.clkdate,ac.title,sm.vn_number,sm.reg_number,sm.contactno,u.USERS_NAME,au.USERS_NAME,sm.closed order by [Quot.no],[Quot.Date]";
            }
            else if (type == 1)
            {
                qry = qry + condition + " and sm.auth_by is null  group by sm.key_pk,sm.invoice_no,sm.clkdate,ac.title,sm.vn_number,sm.reg_number,sm.contactno,u.USERS_NAME,au.USERS_NAME,sm.closed  order by [Quot.no],[Quot.Date]";
            }
            else if (type == 2)
            {
                qry = qry + condition + "   group by sm.key_pk,sm.invoice_no,sm.clkdate,ac.title,sm.vn_number,sm.reg_number,u.USERS_NAME,au.USERS_NAME,sm.closed,sm.contactno  order by [Quot.no],[Quot.Date]";
            }

            return IList_GetTable(qry);
        }

        /// <summary>
        /// Lists reorder masters by authorization state, in the same way as Pending_Authorization,
        /// without party, city, vehicle or contact filters.
        /// </summary>
        public string Pending_ReOrder_Authorization(string json)
        {
            JObject jarray = JObject.Parse(json);
            int type = Convert.ToInt32(jarray["index"].ToString());
            String from = jarray["from"].ToString();
            String to = jarray["to"].ToString();
            string qry = "";
            string condition = "";
            String Master = Regex.Replace(jarray["Master"].ToString(), @"[^\w.]", "");
            String Child = Regex.Replace(jarray["Child"].ToString(), @"[^\w.]", "");
            // Date bounds are spliced with doubled quotes and cast to DATE, giving an inclusive
            // whole-day range.
            condition = " where  CAST(sm.clkdate AS DATE) >= CAST( '" + from.Replace("'", "''") + "' AS DATE) " + " AND CAST(sm.clkdate AS DATE) <= CAST( '" + to.Replace("'", "''") + "' AS DATE) ";

            string token = jarray["token"] == null ? "" : jarray["token"].ToString();
            int auth = Authorization(token);
            if (auth <= 0)
            {
                json = "In-Valid";
                return json;
            }
            if (jarray["item"].ToString() != string.Empty)
            {
                condition = condition + " and item.code='" + jarray["item"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["origin"].ToString() != string.Empty)
            {
                condition = condition + " and origin.code='" + jarray["origin"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["brand"].ToString() != string.Empty)
            {
                condition = condition + " and brand.code='" + jarray["brand"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["model"].ToString() != string.Empty)
            {
                condition = condition + " and model.code='" + jarray["model"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["maker"].ToString() != string.Empty)
            {
                condition = condition + " and maker.code='" + jarray["maker"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["reference"].ToString() != string.Empty)
            {
                condition = condition + " and rf.code='" + jarray["reference"].ToString().Trim().Replace("'", "''") + "'";
            }
            if (jarray["quot_no"].ToString() != string.Empty)
            {
                // quot_no is matched as an integer against the reorder's invoice_no, the column
                // shown as [Reorder.no].
                condition = condition + " and sm.invoice_no=" + Convert.ToInt32(jarray["quot_no"].ToString().Trim());
            }
            if (jarray["invoice_no"].ToString() != string.Empty)
            {
                condition = condition + " and sales.invoice_no=" + Convert.ToInt32(jarray["invoice_no"].ToString().Trim());
            }
            if (jarray["entry_no"] != null)
            {
                if (jarray["entry_no"].ToString() != string.Empty)
                {
                    condition = condition + " and sm.key_pk=" + Convert.ToInt32(jarray["entry_no"].ToString().Trim());
                }
            }
            // closed is required; -1 disables the filter and any other integer is matched exactly.
            if (Convert.ToInt32(jarray["closed"].ToString()) != -1)
            {
                condition = condition + " and sm.closed=" + Convert.ToInt32(jarray["closed"].ToString().Trim());
            }

            // There is no ac or city join in this query, so no party column appears; count(*)
            // counts detail rows per reorder master.
            qry = @"  select distinct sm.key_pk as [Computrized.no],sm.invoice_no as [Reorder.no],FORMAT(Cast( sm.clkdate as Date), 'dd-MM-yyyy') as [Reorder.Date],count(*) as [Items],u.USERS_NAME as [Created By],au.USERS_NAME as [Auth_By]  ,case when sm.closed=0 then '' else 'Closed' end as Status  from " + Master +
                      " sm inner join " + Child + @" sd on sm.key_pk=sd.key_fk   left join itemlinked im on im.idno=sd.acitno  left  join origin on origin.code=im.origin  left join brand on brand.code=im.brnad left join item on item.code=im.part  left join model on model.id=im.model_maker  left join maker on maker.code=model.maker left join reference rf on rf.code=item.reference  left join USERS u on u.USERS=sm.users left join USERS au on au.USERS=sm.auth_by ";


            // index 0 returns authorized reorders, 1 returns those with no auth_by, and 2 returns
            // both.
            if (type == 0)
            {
                qry = qry + condition + " and sm.auth_by is not null  group by sm.key_pk,sm.invoice_no,sm.clkdate,u.USERS_NAME,au.USERS_NAME,sm.closed order by [Reorder.no],[Reorder.Date]";
            }
            else if (type == 1)
            {
                qry = qry + condition + " and sm.auth_by is null  group by sm.key_pk,sm.invoice_no,sm.clkdate,u.USERS_NAME,au.USERS_NAME,sm.closed  order by [Reorder.no],[Reorder.Date]";
            }
            else if (type == 2)
            {
                qry = qry + condition + "   group by sm.key_pk,sm.invoice_no,sm.clkdate,u.USERS_NAME,au.USERS_NAME,sm.closed  order by [Reorder.no],[Reorder.Date]";
            }

            return IList_GetTable(qry);
        }
    }
}
