/*
 * Deletes stored entries and builds read queries for stock rectification, item lookup and
 * quotation history. Each delete method first reads the rows it will remove and serializes them to
 * JSON. It then opens a transaction on the shared con field, inserts that JSON into Log and runs
 * one batch of DELETE statements. It commits when the batch affects at least one row and otherwise
 * rolls back, which also drops the log row. The read methods build SQL text and return the string
 * produced by IList_GetTable or IList_GetDataSet. Update_Stock sends one T-SQL batch that
 * recomputes the last purchase rate, quantity in hand and stock value for a list of items.
 */
using System;
using System.Linq;

using System.Data.SqlClient;
using System.Data;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        /// <summary>
        /// Expects JSON with token, inv, User, System, UserId, key, Type, Master and Detail.
        /// Returns 404 when the token differs from app_key, inv after a commit, and 0 after a
        /// rollback or a SqlException. A missing field makes json[...] null, and the ToString call
        /// then throws a NullReferenceException, which the SqlException handler does not catch.
        /// </summary>
        public int Invoice_Delete(string jsondata)
        {
            int result = 0;
            JObject json = JObject.Parse(jsondata);
            string s_key = json["token"].ToString();
            // The token is compared directly with app_key here; Arrival_Orders_Quotation_Delete
            // uses Authorization instead.
            if (s_key != app_key)
            {
                return 404;
            }

            int inv = Convert.ToInt32 (json["inv"].ToString());
            string u_name = json["User"].ToString();
            string sys_n = json["System"].ToString();
            string user_id = json["UserId"].ToString();
            int pid = Convert.ToInt32(json["key"].ToString());
            string tp = json["Type"].ToString();
            // Removes every character that is neither a word character nor a dot, so
            // "dbo.Sales_Master" is kept as it is and "Sales Master;" becomes "SalesMaster".
            json["Master"] = Regex.Replace(Convert.ToString(json["Master"]), @"[^\w.]", "");
            json["Detail"] = Regex.Replace(Convert.ToString(json["Detail"]), @"[^\w.]", "");

            DataTable dt = new DataTable();

            // The inner join repeats the master row once per detail row, and distinct collapses
            // those copies. If a master has no detail rows, both selects return nothing and the
            // log snapshot is empty.
            string cmd1 = "select distinct  sm.*  from " + json["Master"] + " sm inner join "+ json["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + pid;
            string cmd2 ="select distinct  sd.*  from " + json["Master"] + " sm inner join "+ json["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + pid;

           // Sending both selects as one command makes Fill create two tables: Tables[0] holds the
           // master rows and Tables[1] the detail rows.
           string cmnd = cmd1 +";" + cmd2;
            SqlTransaction tr = null;
            string log_data = "";

            DataTable table = new DataTable();
            // The batch deletes the detail rows (key_fk) first, then the stock and ledger rows,
            // and the master row (key_pk) last.
            string d_cmd = "Delete from " + json["Detail"] + " where key_fk=" + pid+";";
            // Ledger rows are matched on the @type parameter (Type), ref = inv and pidno = pid.
            // Stock rows are matched on the same type through estatus.
            string l_cmd = "Delete from Ledger where type=@type and ref=" + inv + " and pidno=" + pid ;
            string m_cmd = "Delete from "+json["Master"] + " where key_pk="+pid +";";

            string s_cmd = "Delete from stock where estatus=@type and pidno=" + pid + ";";

            string cmdtext = d_cmd + s_cmd+ l_cmd + m_cmd;

            DataSet ds = new DataSet();
            try
            {

                // con is a class field that is reassigned on every call; the using block disposes
                // it when the block ends.
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    using (adp = new SqlDataAdapter(cmnd, con))
                    {
                        cmd = new SqlCommandBuilder(adp);

                        adp.Fill(ds);
                        log_data = JsonConvert.SerializeObject(ds.Tables[0]);
                        var auditRecord = new
                        {
                            Master = JsonConvert.SerializeObject(ds.Tables[0]),
                            Detail = JsonConvert.SerializeObject(ds.Tables[1])
                        };
                        // The final payload nests two JSON strings, like
                        // {"Master":"[{...}]","Detail":"[{...}]"}, so readers must parse each
                        // property a second time.
                        log_data = JsonConvert.SerializeObject(auditRecord);
                    }


                    // The snapshot reads run before the transaction starts. The log insert and the
                    // deletes share the transaction, so they commit or roll back together.
                    tr = con.BeginTransaction();

                    // edate is stored as local-time text in yyyy-MM-dd HH:mm:ss form, and remarks
                    // is always the literal 'Delete Entry'.
                    using (cm = new SqlCommand("Insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(@entry,@type,@edate,@s_user,@l_user,'Delete Entry',@data,@users_id)", con, tr))
                    {
                        cm.Parameters.AddWithValue("@entry", inv);
                        cm.Parameters.AddWithValue("@type", tp);
                        cm.Parameters.AddWithValue("@edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cm.Parameters.AddWithValue("@s_user", sys_n);
                        cm.Parameters.AddWithValue("@l_user", u_name);
                        cm.Parameters.AddWithValue("@data", log_data);
                        cm.Parameters.AddWithValue("@users_id", user_id);
                        cm.ExecuteNonQuery();
                    }

                    using (cm = new SqlCommand(cmdtext, con, tr))
                    {
                        cm.Parameters.AddWithValue("@type", tp);
                        // For a batch, ExecuteNonQuery returns the total rows affected by all its
                        // statements. If only two ledger rows match, k is 2 and the deletion still
                        // commits.
                        int k = cm.ExecuteNonQuery();
                        if (k > 0)
                        {
                            tr.Commit();
                            result = inv;
                        }
                        else
                        {
                            tr.Rollback();
                            result = 0;
                        };
                    }
                }
            }
            catch (SqlException ex)
            {
                // result stays 0. The transaction is neither committed nor explicitly rolled back
                // before the connection is disposed.
                excp(ex.Message);
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            return result;

        }


        /// <summary>
        /// Follows the same read, log and delete flow as Invoice_Delete, with three differences.
        /// The token is checked through Authorization, and a value of 0 or less returns 404. Only
        /// the detail and master tables are cleared, with no ledger or stock rows. The log row
        /// carries no users_id.
        /// </summary>
        public int Arrival_Orders_Quotation_Delete(string jsondata)
        {
            int result = 0;
            JObject json = JObject.Parse(jsondata);
            // A missing token becomes an empty string passed to Authorization instead of throwing.
            string helpkey = (json["token"] == null) ? "" :json["token"].ToString();
            if (Authorization(helpkey) <=0)
            {
                return 404;
            }

            int inv = Convert.ToInt32(json["inv"].ToString());
            string u_name = json["User"].ToString();
            string sys_n = json["System"].ToString();
            int pid = Convert.ToInt32(json["key"].ToString());
            string tp = json["Type"].ToString();
            json["Master"] = Regex.Replace(Convert.ToString(json["Master"]), @"[^\w.]", "");
            json["Detail"] = Regex.Replace(Convert.ToString(json["Detail"]), @"[^\w.]", "");

            DataTable dt = new DataTable();

            string cmd1 = "select distinct  sm.*  from " + json["Master"] + " sm inner join " + json["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + pid;
            string cmd2 = "select distinct  sd.*  from " + json["Master"] + " sm inner join " + json["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + pid;

            string cmnd = cmd1 + ";" + cmd2;
            SqlTransaction tr = null;
            string log_data = "";

            string d_cmd = "Delete from " + json["Detail"] + " where key_fk=" + pid + ";";
            string m_cmd = "Delete from " + json["Master"] + " where key_pk=" + pid + ";";

            // k counts only detail plus master rows, so the call commits whenever either table had
            // a match.
            string cmdtext = d_cmd +  m_cmd ;

            DataSet ds = new DataSet();
            try
            {

                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    using (adp = new SqlDataAdapter(cmnd, con))
                    {
                        cmd = new SqlCommandBuilder(adp);

                        adp.Fill(ds);
                        log_data = JsonConvert.SerializeObject(ds.Tables[0]);
                        var auditRecord = new
                        {
                            Master= JsonConvert.SerializeObject(ds.Tables[0]),
                            Detail= JsonConvert.SerializeObject(ds.Tables[1])
                        };
                       log_data=   JsonConvert.SerializeObject( auditRecord);
                    }

                    tr = con.BeginTransaction();

                    using (cm = new SqlCommand("Insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,@type,@edate,@s_user,@l_user,'Delete Entry',@data)", con, tr))
                    {
                        cm.Parameters.AddWithValue("@entry", inv);
                        cm.Parameters.AddWithValue("@type", tp);
                        cm.Parameters.AddWithValue("@edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cm.Parameters.AddWithValue("@s_user", sys_n);
                        cm.Parameters.AddWithValue("@l_user", u_name);
                        cm.Parameters.AddWithValue("@data", log_data);
                        cm.ExecuteNonQuery();
                    }

                    using (cm = new SqlCommand(cmdtext, con, tr))
                    {
                        int k = cm.ExecuteNonQuery();
                        if (k > 0)
                        {
                            tr.Commit();
                            result = inv;
                        }
                        else
                        {
                            tr.Rollback();
                            result = 0;
                        };
                    }

                    
                }
            }
            catch (SqlException ex)
            {
                excp(ex.Message);
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            return result;

        }


        /// <summary>
        /// Deletes one General_Journal entry and its ledger rows, with no token check. The log
        /// payload is the serialized General_Journal rows directly, without the Master/Detail
        /// wrapper. It returns inv on commit and 0 otherwise.
        /// </summary>
        public int GeneralVoucher_Delete(string jsondata)
        {
            int result = 0;
            JObject json = JObject.Parse(jsondata);
            int inv = Convert.ToInt32(json["inv"].ToString());
            string u_name = json["User"].ToString();
            string sys_n = json["System"].ToString();
            int pid = Convert.ToInt32(json["key"].ToString());
            string tp = json["Type"].ToString();

            DataTable dt = new DataTable();

           
            string cmd1 = " select * from General_Journal where key_pk=" + pid;
            SqlTransaction tr = null;
            string log_data = "";

          
            // Ledger rows are identified by Type, ref = inv and pidno = pid, the same rule
            // Invoice_Delete uses.
            string l_cmd = "Delete from Ledger where type=@type and ref=" + inv + " and pidno=" + pid;
            string m_cmd = "Delete from General_Journal where key_pk=" + pid + ";";

            string cmdtext =  l_cmd + m_cmd;

            DataSet ds = new DataSet();
            try
            {

                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    using (adp = new SqlDataAdapter(cmd1, con))
                    {
                        cmd = new SqlCommandBuilder(adp);

                        adp.Fill(ds);
                        log_data = JsonConvert.SerializeObject(ds.Tables[0]);
                    }


                    tr = con.BeginTransaction();

                    using (cm = new SqlCommand("Insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,@type,@edate,@s_user,@l_user,'Delete Entry',@data)", con, tr))
                    {
                        cm.Parameters.AddWithValue("@entry", inv);
                        cm.Parameters.AddWithValue("@type", tp);
                        cm.Parameters.AddWithValue("@edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cm.Parameters.AddWithValue("@s_user", sys_n);
                        cm.Parameters.AddWithValue("@l_user", u_name);
                        cm.Parameters.AddWithValue("@data", log_data);
                        cm.ExecuteNonQuery();
                    }

                    using (cm = new SqlCommand(cmdtext, con, tr))
                    {
                        cm.Parameters.AddWithValue("@type", tp);
                        int k = cm.ExecuteNonQuery();
                        if (k > 0)
                        {
                            tr.Commit();
                            result = inv;
                        }
                        else
                        {
                            tr.Rollback();
                            result = 0;
                        };
                    }
                }
            }
            catch (SqlException ex)
            {
                excp(ex.Message);
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            return result;

        }

        /// <summary>
        /// Returns five result sets for filter lists, in this order: maker, brand, item, origin and
        /// reference, each sorted by name. No token is required.
        /// </summary>
        public string Rectification_Stocks_Load()
        {
            string cmdtext = "";
            cmdtext += " Select code as Maker,name as Name,short_code as Short_Code from maker order by Name;" +
                " select code as Brand,name as Name from brand order by Name;" +
                " Select item.code as Part,item.name as Name " +
                " from Item " +
                " order by name; Select code as Origin,name as Name,short_code as Short_Code from origin order by name ; " +
                " select Code as Reference,Name from reference order by name";

            return IList_GetDataSet(cmdtext);
        }

        public string Rectification_Stocks_Get(string @where, string token, string partno)
        {
            if (Authorization(token) <= 0)
            {
                return "In-Valid";
            }
            if (partno.Trim() != string.Empty)
            {
                // The part number is trimmed and its single quotes are doubled before it is
                // embedded in the query. The lookup yields the linkno of the item with that part
                // number.
                string cmd = " select linkno from itemlinked i where LTRIM(RTRIM(i.partno))='" + partno.Trim().Replace("'", "''") + "'";
                string result = IList_ExecuteScalerValue_String(cmd);
                if (result.Trim() != "")
                {
                    // The OR is appended without parentheses, so "a and b" becomes "(a and b) or
                    // linkno='X'" under SQL precedence. Items sharing the link number are then
                    // included whatever the rest of the filter says.
                    @where = @where + " or LTRIM(RTRIM(linkno))='" + result.Trim().Replace("'", "''") + "'";
                }

            }


            // InHand sums rec minus iss from stock and shows 0 for items with no stock rows. Cost
            // Price divides stock_value by inhnd, so 500 over 4 gives 125.00, and it is NULL when
            // stock_value is 0 or less. The last sale and purchase rates come from the detail row
            // with the highest key_fk for the item. total_quotation counts open quotations whose
            // quoted quantity exceeds what has been invoiced against them: quoted 10 with 4 sold
            // counts, quoted 10 with 10 sold does not. arrival sums quantities on open arrivals.
            string cmdtext = "  select  p.idno as [Itemno],p.brnad as Brand,p.part as Part,p.desc1 as Description,p.unit as Unit,isnull(st.balance,0) as InHand," +
                " case when isnull(p.stock_value,0)>0 then cast (p.stock_value/p.inhnd as numeric(14,2)) end as [Cost Price], " +
                " ( select top 1 dscrate from  Sales_Detail sd " +
                "    where sd.acitno=p.idno and sd.key_fk=(Select max(key_fk) from Sales_Detail where acitno=p.idno)) as [Last Sa Rate], " +
                "(select top 1 dscrate from  Purchase_Detail sd " +
                "    where sd.acitno=p.idno and sd.key_fk=(Select max(key_fk) from Purchase_Detail where acitno=p.idno)) as [Last Pu Rate], " +
                " p.model_cr as [Models(s) For Circular], " +
                " p.partno as [PartNumber],p.linkno as [LinkNo],p.vcode as[VendorCode]," +
                "(SELECT top 1 remarks FROM stock where product=p.idno ORDER BY idno desc) as Remarks," +
                "p.kept_place as[Kept Place], " +
                " rtrim(p.maker) as Maker,rtrim(md.name) as Model,rtrim(p.origin) as [Origin],rtrim(p.reference) as [Reference],a.total_quotation,arrival.qty as arrival,p.size,p.engine_num,isnull(verified,0) as verified" +
                  " from itemlinked p " +
                 " left join model md " +
                 " on md.id=p.model_maker  left join (select product,sum(ISNULL(rec,0))-sum(ISNULL(iss,0)) as Balance from stock group by product)st" +
                 " on st.product=p.idno  left join (" +
                 " select t1.acitno,count(*) as total_quotation from(" +
                 " select qm.key_pk, qd.acitno, sum(qd.qty) as Quotation_Qty" +
                 " from Quotation_Master qm inner join Quotation_Detail qd on qm.key_pk = qd.key_fk where closed = 0" +
                 " group by qm.key_pk, qd.acitno)t1" +
                 " left JOIN(" +
                 " select qm.key_pk, qm.quotation_no, qd.acitno, sum(qd.qty) as Sales_Qty from Sales_Master qm" +
                 " inner join Sales_Detail qd on qm.key_pk = qd.key_fk" +
                 " where qm.quotation_no is not null group by qm.quotation_no,qm.key_pk,qd.acitno)t2" +
                 " on t1.key_pk = t2.quotation_no and t1.acitno=t2.acitno" +
                 " where(t1.Quotation_Qty - Isnull(t2.Sales_Qty, 0)) > 0" +
                 " group by t1.acitno)a on a.acitno=p.idno" +
                 " left join (select ad.acitno,sum(ad.qty) as qty from Arrivals_Master am inner join Arrival_Detail ad on am.key_pk=ad.key_fk" +
                 " where am.closed = 0" +
                 " group by ad.acitno)arrival on arrival.acitno=p.idno " +
                 " where " + @where + " order by p.idno";

            return IList_GetTable(cmdtext);

        }


        public string Invoice_Item_Get(string @where, string token, string partno)
            {
            if (Authorization(token) <= 0)
            {
                return "In-Valid";
            }
     

            string cmdtext = "  select  p.idno as [Itemno],p.brnad as Brand,p.part as Part,p.desc1 as Description,p.unit as Unit,p.inhnd as InHand," +
                " case when isnull(p.stock_value,0)> 0 then cast(p.stock_value/ p.inhnd as numeric(14, 2)) end as [Cost Price], " +
                " p.model_cr as [Models(s) For Circular], " +
                " p.partno as [PartNumber],p.linkno as [LinkNo],p.vcode as[VendorCode]," +
                "p.kept_place as[Kept Place], " +
                " rtrim(p.maker) as Maker,rtrim(p.origin) as [Origin],rtrim(p.reference) as [Reference]  ,p.size,p.engine_num" +
                  " from itemlinked p " +
                 " where p.idno>0 " + @where;

            return IList_GetTable(cmdtext);

        }

        /// <summary>
        /// Returns two result sets: the quotation-versus-sales lines for item idno, then the
        /// itemlinked row for that item. The closed filter is added only when "closed" parses as an
        /// integer, and it applies only to the quotation side.
        /// </summary>
        public string GetQuotationLedger(string json)
        {
            JObject js = JObject.Parse(json);
            int pid = Convert.ToInt32(js["idno"].ToString());
           string cmd = "";
            string cmd1 = "";
            string wher = "";
            int idno= Convert.ToInt32(js["idno"].ToString());

            if (js["closed"] !=null)
            {
                int closed;
                if (js["closed"].ToString() != string.Empty && int.TryParse(js["closed"].ToString(), out closed))
                {
                    wher = " and qm.closed=" + closed;
                }
            }


            string cmdtext = "";
            // t1 groups quotation lines per quotation and rate, and t2 groups invoice lines linked
            // through quotation_no. The inner joins on t1.acode and t1.acitno that follow the full
            // outer join drop any row without a quotation side.
            cmdtext = "  select t1.key_pk,t1.invoice_no,ac.title,t1.date,t1.Quotation_Qty,t2.Sales_Qty" +
                ",t2.Inv_Rate,u.USERS_NAME,ac.code,au.USERS_NAME as auth_by,qd.*" +
                " from(" +
                "    select qm.key_pk,qm.invoice_no,qm.date,qm.acode,qm.users,qm.auth_by,qm.closed,qd.acitno,qd.rate, sum(qd.qty) as Quotation_Qty" +
                "   from Quotation_Master qm inner join Quotation_Detail qd on qm.key_pk = qd.key_fk" +
                " where qd.acitno= " + idno +wher+
                "   group by qm.key_pk,qm.invoice_no, qd.acitno,qd.rate,qm.date,qm.acode,qm.users,qm.closed,qm.auth_by)t1" +
                " full outer JOIN(" +
                "    select qm.key_pk, qm.quotation_no, qd.acitno,qd.rate as Inv_Rate, sum(qd.qty) as Sales_Qty from Sales_Master qm" +
                "    inner join Sales_Detail qd on qm.key_pk = qd.key_fk" +
                "    where acitno=" + idno + "  and quotation_no is not null group by qm.quotation_no,qm.key_pk,qd.acitno,qd.rate)t2" +
                " on t1.key_pk = t2.quotation_no" +
                " left join USERS u on u.USERS=t1.users left join USERS au on au.USERS=t1.auth_by " +
                " inner join ac on ac.code=t1.acode" +
                 " inner join itemlinked im on im.idno=t1.acitno inner join brand br on im.brnad=br.code " +
                " inner join Quotation_Detail qd on qd.key_fk=t1.key_pk and qd.acitno="+ idno+"";

            cmdtext += " Select * from itemlinked where idno=" + idno;
            return IList_GetDataSet(cmdtext);
        }


       
        private void Update_Stock(DataTable table)
        {
            string product_inserts = "";
            foreach(DataRow row in table.Rows)
            {
                product_inserts= product_inserts + " insert into @product(idno) values(" + row["item"] + ");";
            }

            // For each item, every issue row takes srl 0 with a negative qty, and receipts are
            // numbered by date. Because of the default RANGE frame, every srl 0 row sums all
            // issues together. Example: issues of 5 and receipts of 10@2 then 8@3 give cumulatives
            // of -5, 5 and 13. The top row is 13 at rate 3, and since its qty 8 is less than 13,
            // stock_value is 24. Items with no stock rows add nothing to @stock, so the final
            // UPDATE skips them.
            string cmd1 = " declare @stock table(product int,pu_last numeric(14,2),Inhand numeric(14,2),stock_value numeric(14,2))" +
             " declare @rowid int;declare @count int;declare @pid int;" +
             "  declare @product table(rowid int identity(1,1),idno int) "+ product_inserts + "    set @rowid="+table.Rows.Count+";set @count=0;" +
             " while (@count<>@rowid)begin set @count=@count+1; set @pid=(select p.idno from @product p where p.rowid=@count)" +
             " insert into @stock(product,pu_last,Inhand,stock_value)" +
             " Select top 1 product,rate,cumulative, case when cumulative>0 and qty>=cumulative then cumulative*rate when cumulative>0 and qty<cumulative then qty*rate else 0 end as closing_stock from (" +
             " select *, sum(qty) over (order by srl) as cumulative from (" +
             " select 0 as srl, idno,product, 0-iss as qty, rate,edate from stock where (ISNULL(iss,0))>0 and product=@pid" +
             " union select row_number() over(order by edate) as srl, idno,product,rec, rate,edate from stock where (ISNULL(rec,0))>0 and product=@pid" +
             " )as tab ) as maintab order by cumulative desc,idno asc end" +
             " UPDATE R SET R.last_pu=p.pu_last,R.Inhnd=p.Inhand,R.stock_value=p.stock_value" +
             " FROM dbo.itemlinked AS R" +
             " INNER JOIN @stock AS P ON R.idno = P.product";
            IList_execute(cmd1);

        }



    }




}
