/*
 * Serves the inventory and invoice list screens. Each method reads a JSON request or plain
 * arguments and builds a SQL text. It then either runs that text in a transaction or passes it to
 * IList_GetTable or IList_GetDataSet, returning their string result unchanged. Methods that read a
 * token stop with "In-Valid" when Authorization gives zero or less; GeItemByCode compares against
 * app_key instead. The order update assigns the class's con and cm fields rather than locals.
 * Table names taken from a request pass a regex that keeps only word characters and dots before
 * they are joined into SQL.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;


namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {

        #region "Inventory"

        /// <summary>
        /// Replaces an order in four steps inside one transaction: update the OrderMaster row,
        /// delete its order_detail rows, insert the rows of the request's Child array, then write a
        /// Log row. Each step runs only when the one before it changed at least one row. The
        /// transaction commits only after the Log insert and returns the entry number; every other
        /// outcome rolls back and returns 0. An order with no existing detail rows, or an empty
        /// Child array, therefore ends in rollback.
        /// </summary>
        public int IInventory_Order_Update(string type, string json)
        {                   //For Order
            JObject job = JObject.Parse(json);
            // Json.NET infers the DataTable's columns from the Child array's values. The loop
            // below reads columns by name, so the table must contain every column it reads.
            DataTable dt = (DataTable)JsonConvert.DeserializeObject(job["Child"].ToString() , (typeof(DataTable)));
            int i = 0;
            int detail_rows = 0;
            int affected_rows = 0;
            int entry = Convert.ToInt32(job["Entry"].ToString());
            int top_id = Convert.ToInt32(job["Customer"].ToString());
            int top_id_get = 0;

            DataSet dt1 = new DataSet();
            int result = 0;
            DataTable dt2 = new DataTable();
            dt1.Tables.Add(dt2);


           // Declared outside the try so the SqlException handler can reach it.
           SqlTransaction transaction = null;

            string detail_string = "insert into order_detail(Mentry,pcode,bag,ucode,qty,dozen,pcs_rate,pcs_box,unit,scheme,targ,to_pcs,disc,urate,sch_pcs," + 
                                                         "total_pcs,less,com,to_target) values(@entry,@pcode,@bag,@ucode,@qty,@dozen,@prate,@pbox,@unit,@scheme,@targ,@to_pcs,@disc,@URate,@sch_pcs,@total_pcs,@less,@com,@to_target)";
            string master_string;

            // The where clause also matches the trimmed estatus. A request whose Estatus differs
            // from the stored one updates nothing, and the whole call returns 0.
            master_string = "update OrderMaster set zone=@Zone,supervisor=@Supervisor,saleman=@so,town=@town,customer=@cus,"
                            + "transport=@trans,freight=@freight,extfreight=@ext,"
                            + "warehouse=@warehouse,com=@com,comamount=@comamount,amount=@amt,remarks=@remarks,bilty=@bilty,edate=@edate,posted=@posted,Refno=@ref where entry=@entry and LTRIM(RTRIM(estatus))=@estatus";
            try
            {

                // The connection and commands go into the class fields con and cm; the finally
                // block below reads con again.
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    transaction = con.BeginTransaction();
                    using (cm = new SqlCommand(master_string, con, transaction))
                    {


                       
                        // Integer and decimal fields are parsed from the JSON and then sent as
                        // their text. A non-numeric value throws before the update runs, and only
                        // SqlException is caught below.
                        cm.Parameters.AddWithValue("Zone", Convert.ToInt32(job["Zone"]).ToString());
                        cm.Parameters.AddWithValue("Supervisor", Convert.ToInt32(job["Supervisor"]).ToString());
                      
                        cm.Parameters.AddWithValue("so", Convert.ToInt32(job["Saleman"]).ToString());
                        cm.Parameters.AddWithValue("town", Convert.ToInt32(job["Town"]).ToString());
                        cm.Parameters.AddWithValue("cus", Convert.ToInt32(job["Customer"]).ToString());
                        // A Transport of -1 is stored as NULL; any other value is sent as its
                        // integer text.
                        cm.Parameters.AddWithValue("trans", Convert.ToInt32(job["Transport"]) == -1 ? (Object)(DBNull.Value) : Convert.ToInt32(job["Transport"]).ToString());

                        cm.Parameters.AddWithValue("warehouse", Convert.ToInt32(job["Warehouse"].ToString()));
                        cm.Parameters.AddWithValue("com", Convert.ToDecimal(job["com"]).ToString());
                        cm.Parameters.AddWithValue("comamount", Convert.ToDecimal(job["Com_Amount"]).ToString());
                        cm.Parameters.AddWithValue("freight", Convert.ToDecimal(job["freight"]).ToString());
                        cm.Parameters.AddWithValue("ext", Convert.ToDecimal(job["extfreight"]).ToString());
                        cm.Parameters.AddWithValue("bilty", job["Bilty"].ToString());
                        cm.Parameters.AddWithValue("amt", Convert.ToDecimal(job["NetAmount"]).ToString());

                        cm.Parameters.AddWithValue("remarks", job["Remarks"].ToString());
                        cm.Parameters.AddWithValue("estatus", job["Estatus"].ToString().Trim());
                        cm.Parameters.AddWithValue("edate", job["Edate"].ToString());
                        cm.Parameters.AddWithValue("posted", Convert.ToInt32(job["Posted"]).ToString());

                        // ChallanNo follows the same rule: -1 leaves Refno NULL.
                        cm.Parameters.AddWithValue("ref", Convert.ToInt32(job["ChallanNo"]) == -1 ? (Object)(DBNull.Value) : Convert.ToInt32(job["ChallanNo"].ToString()).ToString());

                        cm.Parameters.AddWithValue("entry", entry);


                        // This count gates the delete below; zero means no row matched both entry
                        // and estatus.
                        affected_rows = cm.ExecuteNonQuery();

                       
                    }

                  

                    if (affected_rows > 0)
                    {
                       

                        // Old detail rows are removed inside the same transaction, so a rollback
                        // restores them. entry is the parsed integer.
                        using (cm = new SqlCommand("delete from order_detail where mentry=" + entry + "", con, transaction))
                        {
                            result = cm.ExecuteNonQuery();
                        }
                    }


                    // At this point result holds the number of deleted detail rows, not yet the
                    // return value.
                    if (result > 0)
                    {
                       
                        using (cm = new SqlCommand(detail_string, con, transaction))
                        {

                            // Parameters are declared once and rebound for each row by position,
                            // so the loop's indices follow this order. Adding or moving a line
                            // here shifts every index below.
                            cm.Parameters.Add("entry", SqlDbType.Int);
                            cm.Parameters.Add("pcode", SqlDbType.Int);
                            cm.Parameters.Add("bag", SqlDbType.Int);
                            cm.Parameters.Add("ucode", SqlDbType.Int);
                            cm.Parameters.Add("qty", SqlDbType.Int);
                            cm.Parameters.Add("dozen", SqlDbType.Int);
                            cm.Parameters.Add("prate", SqlDbType.Decimal);
                            cm.Parameters.Add("pbox", SqlDbType.Int);
                            cm.Parameters.Add("unit", SqlDbType.VarChar);
                            cm.Parameters.Add("scheme", SqlDbType.Int);
                            cm.Parameters.Add("targ", SqlDbType.Int);
                            cm.Parameters.Add("to_pcs", SqlDbType.Decimal);
                            cm.Parameters.Add("disc", SqlDbType.Decimal);
                            cm.Parameters.Add("URate", SqlDbType.Decimal);
                            cm.Parameters.Add("sch_pcs", SqlDbType.Int);
                            cm.Parameters.Add("total_pcs", SqlDbType.Int);
                            cm.Parameters.Add("less", SqlDbType.Decimal);
                            cm.Parameters.Add("com", SqlDbType.Decimal);
                            cm.Parameters.Add("to_target", SqlDbType.Decimal);



                            foreach (DataRow dr in dt.Rows)
                            {
                                // Every detail row is tied to the master's entry, whatever the row
                                // itself carries.
                                cm.Parameters[0].Value = entry;
                                cm.Parameters[1].Value = Convert.ToInt32((dr["pcode"]));
                                cm.Parameters[2].Value = Convert.ToInt32((dr["bag"]));
                                cm.Parameters[3].Value = Convert.ToInt32((dr["ucode"]));
                                cm.Parameters[4].Value = Convert.ToInt32((dr["qty"]));
                                cm.Parameters[5].Value = Convert.ToInt32((dr["dozen"]));
                                cm.Parameters[6].Value = Convert.ToDecimal((dr["prate"]));
                                cm.Parameters[7].Value = Convert.ToInt32((dr["pbox"]));
                                // unit is passed without conversion, as are com and to_target
                                // below; less is always sent as NULL.
                                cm.Parameters[8].Value = dr["unit"];
                                cm.Parameters[9].Value = Convert.ToInt32((dr["scheme"]));
                                cm.Parameters[10].Value = Convert.ToInt32((dr["targ"]));
                                cm.Parameters[11].Value = Convert.ToDecimal((dr["to_pcs"]));
                                cm.Parameters[12].Value = Convert.ToDecimal((dr["disc"]));
                                cm.Parameters[13].Value = Convert.ToDecimal((dr["URate"]));
                                cm.Parameters[14].Value = Convert.ToInt32((dr["sch_pcs"]));
                                cm.Parameters[15].Value = Convert.ToDecimal((dr["total_pcs"]));
                                cm.Parameters[16].Value = DBNull.Value;
                                cm.Parameters[17].Value = dr["com"];
                                cm.Parameters[18].Value = dr["to_target"];
                                // Summed over all rows; an empty Child leaves it at 0, which leads
                                // to rollback.
                                detail_rows += cm.ExecuteNonQuery();
                            }

                        }

                        if (detail_rows > 0)
                        {

                            // The log row records type 'SV', the remark 'New Entry' and the whole
                            // request JSON, with s_user and l_user copied from the request.
                            using (this.cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,'SV',@edate,@s_user,@l_user,'New Entry',@data)", con, transaction))
                            {
                                cm.Parameters.AddWithValue("entry", entry);
                                // The timestamp is the server's local time, sent as text.
                                cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                cm.Parameters.AddWithValue("s_user", Convert.ToString(job["s_user"]));
                                cm.Parameters.AddWithValue("l_user", Convert.ToString(job["l_user"]));
                                cm.Parameters.AddWithValue("data", json);

                                affected_rows = cm.ExecuteNonQuery();
                            }
                            if (affected_rows > 0)
                            {
                                // The only commit, reached after all four steps changed rows;
                                // result then becomes the entry number returned to the caller.
                                transaction.Commit();
                                result = entry;
                            }
                            else
                            {
                                transaction.Rollback();
                                result = 0;
                            }

                        }
                        else
                        {
                            transaction.Rollback();
                            result = 0;
                        }

                    }
                    else
                    {
                        transaction.Rollback();
                        result = 0;

                    }

                }
            }
            catch (System.Data.SqlClient.SqlException sql)
            {
                // Only SqlException is handled here: its message goes to excp and the transaction
                // is rolled back.
                excp(sql.Message);
                transaction.Rollback();
            }
            finally
            {
                // Closes con if it is still open; the using block above has normally closed it
                // already.
                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
            }

            return result;

        }

        /// <summary>
        /// Lists invoices of one kind with each invoice's total line quantity, filtered by the
        /// request's optional fields. Each non-empty field adds one condition. Most conditions bind
        /// a parameter, but netamount and warehouse are converted to decimal and int and written
        /// into the text, so a non-numeric value there throws. The date bounds compare only the
        /// date part and are inclusive at both ends.
        /// </summary>
        public string GetInvoice(string type, string json)
        {
            string query = "";
            string dataString = "";
            string filterString = "";
            JObject job = null;
     

            if (json != string.Empty)
            {
                job = JObject.Parse(json);
                string token = job["token"] == null ? "" : job["token"].ToString();
                // A result of zero or less from Authorization ends the call with the text
                // "In-Valid".
                if (Authorization(token) <= 0)
                {
                    json = "In-Valid";
                    return json;
                }
            

                if (Convert.ToString(job["type"]) != string.Empty)
                {
                    filterString = filterString + " and ac.iden=@type ";
                }
                if (Convert.ToString(job["from"]).Trim() != string.Empty)
                {
                    filterString = filterString + "  and CAST(sm.date AS DATE) >= CAST( @from AS DATE) ";
                }
                if (Convert.ToString(job["to"]).Trim() != string.Empty)
                {
                    filterString = filterString + "  AND CAST(sm.date AS DATE) <= CAST( @to AS DATE) ";
                }
                if (Convert.ToString(job["invoice"]) != string.Empty)
                {
                    filterString = filterString + " and sm.invoice_no=@invoice ";
                }
                if (Convert.ToString(job["bookno"]) != string.Empty)
                {
                    filterString = filterString + " and sm.mrdminv_no=@bookno ";
                }
                if (Convert.ToString(job["netamount"]) != string.Empty)
                {
                    filterString = filterString + " and sm.ttlamtnet=" + Convert.ToDecimal(job["netamount"]) + " ";
                }
                if (Convert.ToString(job["warehouse"]) != string.Empty)
                {
                    filterString = filterString + " and  sm.warehouse=" + Convert.ToInt32(job["warehouse"].ToString()) + " ";
                }
                if (Convert.ToString(job["city"]) != string.Empty)
                {
                    filterString = filterString + " and  ac.city_code=@city ";
                }
                if (Convert.ToString(job["account"]) != string.Empty)
                {
                    filterString = filterString + " and  ac.code=@account ";
                }
                if (Convert.ToString(job["mode"]) != string.Empty)
                {
                    filterString = filterString + " and  sm.invtype=@mode ";
                }
            }

            // The four known types replace the sanitized name with fixed master and detail table
            // names.
            string master = Regex.Replace(type, @"[^\w.]", "");
            string detail = "";
            if (type == "Sales")
            {
                master = "Sales_Master";
                detail = " Sales_Detail";
                
            }
            if (type == "SalesReturn")
            {
                master = " Sales_Return_Master";
                detail = " Sales_Return_Detail ";
               
            }
            if (type == "Purchase")
            {
                master = "Purchase_Master";
                detail = " Purchase_Detail";
               
            }
            if (type == "PurchaseReturn")
            {
                master = "Purchase_Return_Master";
                detail = " Purchase_Return_Detail ";
               
            }

            // Only the digits of record are kept, so "50 rows" becomes "50" and adds top
            // (@record). With no digits the TOP clause is left out, and @record is bound to 0 but
            // not used.
            string record = Regex.Replace(job["record"].ToString(), @"\D", "");
            // The inner join on the detail table leaves out invoices with no lines. The group by
            // lets TotalItem sum line quantities per invoice, and the highest invoice numbers come
            // first.
            query += " Select " + (record == "" ? "" : "top (@record)") + " sm.key_pk,sm.invoice_no as [Cmp-InvNo],sm.mrdminv_no as [Book-InvNo],Convert(varchar(11) ,sm.date,105) as [Inv-Date],ac.title as [Party-Name],ac.code as [Party-Code],"
                        + "sum(ISNULL(sd.qty,0)) as TotalItem,(ISNULL(sm.ttlamtnet,0))"
                        + "as [Total-Amt-Net],sm.invtype as Type,wh.name as GoDown,CONVERT(varchar(15),CAST(sm.clkdate AS TIME),100) as [ETime] from " + master + " as sm left join ac on ac.code=sm.acode left join warehouse wh on wh.id=sm.warehouse inner join "+ detail +
                        " sd on sm.key_pk=sd.key_fk   where sm.key_pk is not null "
                        + filterString + "  group by sm.key_pk,sm.invoice_no,sm.mrdminv_no ,ac.title,ac.code,sm.invtype,sm.date,ttlamtnet,wh.name,sm.clkdate order by sm.invoice_no desc" ;
            // All nine parameters are bound whether or not their condition was added; the query
            // text decides which ones are used.
            dataString = this.IList_GetTable(query, new SqlParameter("@type", Convert.ToString(job["type"])), new SqlParameter("@from", Convert.ToString(job["from"])), new SqlParameter("@to", Convert.ToString(job["to"])),
                new SqlParameter("@invoice", Convert.ToString(job["invoice"])), new SqlParameter("@bookno", Convert.ToString(job["bookno"])), new SqlParameter("@city", Convert.ToString(job["city"])),
                new SqlParameter("@account", Convert.ToString(job["account"])), new SqlParameter("@mode", Convert.ToString(job["mode"])), new SqlParameter("@record", record == "" ? 0 : Convert.ToInt32(record)));

            return dataString;
        }

        /// <summary>
        /// Returns seven result sets in one call: cities, child accounts, warehouses, linked items,
        /// the chosen master's distinct invoice keys newest first, active users, and the master's
        /// key count. Master is reduced to word characters and dots before it is joined into the
        /// SQL twice.
        /// </summary>
        public string LoadInvoices(string json)
        {
            JObject job = JObject.Parse(json);
            job["Master"] = Regex.Replace(Convert.ToString(job["Master"]), @"[^\w.]", "");
            string dataString = "";


            string loadString = " Select code,name from City order by name; select  title,code,iden from ac where type='Child'  order by title; select id,name from warehouse order by name; select  idno,partno,linkno from itemlinked ; Select distinct key_pk,invoice_no from "
                                + job["Master"] + " Order By Key_pk desc; select USERS,USERS_NAME from USERS where ISACTIVE=1 ORDER BY USERS_NAME; select count(key_pk) from " + job["Master"];

            dataString = this.IList_GetDataSet(loadString);

            return dataString;
        }

        /// <summary>
        /// Works like LoadInvoices but returns five sets. Accounts are those with no parent, linked
        /// items are ordered by part number, and invoice keys run oldest first.
        /// </summary>
        public string LoadStockInvoices(string json)
        {
            JObject job = JObject.Parse(json);
            job["Master"] = Regex.Replace(Convert.ToString(job["Master"]), @"[^\w.]", "");
            string dataString = "";


            string loadString = " Select code,name from City order by name; select title,code,iden from ac where parent is null  order by title; select id,name from warehouse order by name; select idno,partno,linkno from itemlinked order by partno; Select distinct key_pk,invoice_no from "
                                + job["Master"] + " Order By Key_pk;";
            dataString = this.IList_GetDataSet(loadString);

            return dataString;
        }

        /// <summary>
        /// Returns the item setup lookups as eleven result sets, including only the latest 100
        /// linked items by idno. The two units queries are separate statements even without a
        /// semicolon between them.
        /// </summary>
        public string GetLinkedItem()
        {
            string dataString = "";


            string loadString = " Select code as Code,name as Name,short_code as Short_Code from maker order by Name; Select id,model.code as Code,model.name as Name,maker.name as Maker,isnull(maker.code,'') as maker_code,maker.short_code  from model left join maker on maker.code=model.maker order by model.name; Select code as Code,name as Name from brand order by Name; Select item.code as Code,item.name as Name,rf.name as Reference,isnull(rf.code,'') as Ref_code  from Item left join reference rf on rf.code=item.reference order by name; Select code as Code,name as Name from reference order by name; Select code as Code,name as Name,short_code as Short_Code from origin ; Select top 100 linkno,idno as Idno,desc1 as Description,partno as Partno,op_qty as Qty,op_cost as Cost,op_amt as Amount from itemlinked order by idno desc; Select id,name from warehouse order by name; Select code as Code,name as Name,short_code as Short_Code from units  select name,mrk_default from units order by name; select profit,mrk_default from prft_per order by profit;";
            dataString = this.IList_GetDataSet(loadString);

            return dataString;
        }

        /// <summary>
        /// Lists linked items newest idno first, limited by the digits found in records when there
        /// are any. The inner join on brand through brnad leaves out items with no matching brand
        /// row.
        /// </summary>
        public string GetLinkedItemByRecords(string records)
        {
            string dataString = "";


            string record = Regex.Replace(records, @"\D", "");
            string loadString = "  select " + (record == "" ? "" : "top (@record)") + " linkno,idno as Idno,desc1 as Description, partno as Partno,br.name as brand,op_qty as Qty,op_cost as Cost,op_amt as Amount  from itemlinked inner join brand br on br.code=brnad order by idno desc;";
            dataString = this.IList_GetTable(loadString, new SqlParameter("@record", record == "" ? 0 : Convert.ToInt32(record)));

            return dataString;
        }

        /// <summary>
        /// Checks the token against app_key itself and answers "404" on a mismatch. Otherwise it
        /// returns the item with its brand and Pu_Rate: the dscrate of the item's line in its
        /// highest-keyed Purchase_Detail invoice, or 0 when the item was never purchased.
        /// </summary>
        public string GeItemByCode(int idno, string token)
        {
            if (token != app_key)
            {
                return "404";
            }
            else
            {
                string dataString = "";
                string loadString = " Select im.*,br.name as brand," +

                                                 "  isnull((select top 1 dscrate from  Purchase_Detail sd    where sd.acitno=im.idno and sd.key_fk=" +
                                                 "(Select max(key_fk) from Purchase_Detail where acitno=im.idno)),0) as [Pu_Rate] from itemlinked im inner join brand br on br.code=im.brnad where im.idno=" + (idno);
                dataString = this.IList_GetTable(loadString);

                return dataString;

            }

        }

        /// <summary>
        /// Lists general journal entries newest first, with optional filters bound as parameters.
        /// Dates compare by day and are inclusive, vouhcherno matches anywhere inside vchr_no, and
        /// debit, credit and netamount must match exactly. The request's records field limits the
        /// count the same way as in GetInvoice.
        /// </summary>
        public string GetGeneralEntries(string json)
        {
            JObject job = null;
            string query_filter = "";
            if (json != string.Empty)
            {
                job = JObject.Parse(json);
                string token = job["token"] == null ? "" : job["token"].ToString();
                if (Authorization(token) <= 0)
                {
                    json = "In-Valid";
                    return json;
                }
                if (Convert.ToString(job["from"]) != string.Empty)
                {
                    query_filter = query_filter + "  and CAST(date AS DATE) >= CAST( @from AS DATE) ";
                }
                if (Convert.ToString(job["to"]) != string.Empty)
                {
                    query_filter = query_filter + " and CAST(date AS DATE) <= CAST( @to AS DATE) ";
                }
                if (Convert.ToString(job["entry"]) != string.Empty)
                {
                    query_filter = query_filter + " and gjno=@entry";
                }
                if (Convert.ToString(job["vouhcherno"]) != string.Empty)
                {
                    query_filter = query_filter + " and vchr_no like '%' + @vouhcherno + '%'";
                }
                if (Convert.ToString(job["debit"]) != string.Empty)
                {
                    query_filter = query_filter + " and d_acode=@debit";
                }
                if (Convert.ToString(job["credit"]) != string.Empty)
                {
                    query_filter = query_filter + " and c_acode=@credit";
                }
                if (Convert.ToString(job["netamount"]) != string.Empty)
                {
                    query_filter = query_filter + " and dramt=@netamount";
                }

            }
            string dataString = "";


            string record = Regex.Replace(job["records"].ToString(), @"\D", "");
            string query = " select " + (record == "" ? "" : "top (@record)") + " gj.key_pk,gj.gjno,vchr_no,Convert(varchar(11) ,gj.clkdate,105) as [eDate],d_acode ,gj.dramt,c_acode,gj.prtclar from General_Journal gj  where gj.key_pk>0 " + query_filter + "  order by key_pk desc";

            

            dataString = this.IList_GetTable(query, new SqlParameter("@from", Convert.ToString(job["from"])), new SqlParameter("@to", Convert.ToString(job["to"])), new SqlParameter("@entry", Convert.ToString(job["entry"])),
                new SqlParameter("@vouhcherno", Convert.ToString(job["vouhcherno"])), new SqlParameter("@debit", Convert.ToString(job["debit"])), new SqlParameter("@credit", Convert.ToString(job["credit"])),
                new SqlParameter("@netamount", Convert.ToString(job["netamount"])), new SqlParameter("@record", record == "" ? 0 : Convert.ToInt32(record)));

            return dataString;
        }

        /// <summary>
        /// Returns every column of the journal row with that key_pk, or no rows when none matches.
        /// </summary>
        public string GetGeneralEntriesByCode(int key)
        {
            string dataString = "";
            
            
            string loadString = " select * from General_Journal where key_pk= "+ key+"";
            dataString = this.IList_GetTable(loadString);

            return dataString;
        }

        /// <summary>
        /// Returns three sets: all journal keys in ascending order, particulars by name, and child
        /// accounts by title.
        /// </summary>
        public string LoadGeneral(string token)
        {
            string dataString = "";

            string loadString = "  select key_pk from General_Journal order by key_pk;";
            loadString += " SELECT  CODE,NAME FROM Particulars Order By Name;";
            loadString += " select code,title from ac where type='Child' order by title;";
            dataString = this.IList_GetDataSet(loadString);
    
            return dataString;
        }

        /// <summary>
        /// Lists advance entries, which are journal rows with transaction_type 'AD', joined to the
        /// titles of both accounts. acode matches either side of the entry, and from and to bound
        /// clkdate by day. The acode, from and to keys must be present. sort is appended after
        /// order by gj.clkdate, so "asc" lists oldest first.
        /// </summary>
        public string Report_AdvancePayment(string json)
        {
            JObject job = JObject.Parse(json);

            string final_string = "";
            string filter_string = "  ";
            string token = job["token"] == null ? "" : job["token"].ToString();
            if (Authorization(token) <= 0)
            {
                json = "In-Valid";
                return json;
            }

            if (job["acode"].ToString() != string.Empty)
            {
                filter_string = filter_string + " and ( d_acode='" + job["acode"].ToString().Trim() + "' or c_acode='" + job["acode"].ToString().Trim() + "') ";
            }
            if (job["from"].ToString() != string.Empty)
            {
                filter_string = filter_string + " and  CAST(gj.clkdate AS DATE) >= CAST( '" + job["from"].ToString() + "' AS DATE) ";
            }
            if (job["to"].ToString() != string.Empty)
            {
                filter_string = filter_string + " and CAST(gj.clkdate AS DATE) <= CAST( '" + job["to"].ToString() + "' AS DATE) ";
            }

            final_string = "     select gj.key_pk,gj.gjno as [Entry No],vchr_no as [Voucher No],Convert(varchar(11) ,gj.clkdate,105) as [Entry Date],debit.title as [Debit A/c name],gj.dramt as [Entry Amount],credit.title as [Credit A/c name],gj.prtclar as [Particulars] from General_Journal gj " +
                                                              " inner join  ac debit on debit.code = gj.d_acode  inner join ac credit on credit.code = gj.c_acode where gj.transaction_type = 'AD' " +
                                                              filter_string + "  order by gj.clkdate " + job["sort"] + "; ";

            return this.IList_GetTable(final_string);

        }

        #endregion

        /// <summary>
        /// Returns three lookup sets for the aging screen: cities with their state, all states, and
        /// markets with their city. The left joins keep cities and markets without a match, and a
        /// city with no state gets an empty State Code.
        /// </summary>
        public string LoadAging()
        {
            string dataString = "";
            string loadString = " select City.code,City.name,state.name as State,isnull(state.code,'') as [State Code] from City left join state on City.state=state.code order By name; select * from state order by name; select market.code,market.name,city.name as City,city.code as [City Code] from market left join city on city.code=market.city order by market.name;";
            dataString = this.IList_GetDataSet(loadString);

            return dataString;
        }

    }
}
