/*
 * Web-service handlers for inspection orders. Each one takes a JSON request string and returns
 * "404" unless the request's token equals app_key; otherwise it returns a string result. Update
 * and Delete each run on one SQL transaction. They first read the order's master and detail rows
 * into a DataSet and serialize it to JSON, then change the tables and write a Log row that carries
 * this pre-change snapshot. They commit only when the row counts they test are above zero,
 * returning the order key, and return "0" otherwise. The other methods build SELECT text from
 * request fields and pass it to IList_GetTable or IList_GetDataSet, whose string result they
 * return.
 */
namespace WorkShop_Services
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Net;
    using System.ServiceModel.Web;
    using System.Security.Cryptography;
    using System.Web;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public partial class Service1 : IService1
    {
        /// <summary>
        /// Replaces an order's header totals and its whole detail list with the request's values.
        /// Steps run in a fixed order on one transaction: snapshot the old rows, update
        /// Inspection_Orders_Master, delete all of the order's details, insert each Child row, then
        /// insert the log. A zero row count at a tested step rolls back and returns "0"; success
        /// returns key as text.
        /// </summary>
        public string Inspection_Orders_Update(string json)
        {
            JObject jsonObj = JObject.Parse(json);
            // Trim lets a token with surrounding whitespace still match app_key.
            string ServiceToken = jsonObj["token"].ToString().Trim();
            if (ServiceToken != app_key)
            {
                return "404";
            }
            // Child arrives as a JSON array of row objects, and Newtonsoft builds the DataTable
            // columns from it. Each column read in the insert loop below must exist on those rows.
            DataTable child = (DataTable)JsonConvert.DeserializeObject(jsonObj["Child"].ToString(), typeof(DataTable));
            string s_User = jsonObj["User"].ToString();
            string s_System = jsonObj["System"].ToString();
            string UserId = jsonObj["UserId"].ToString();
            string type = jsonObj["Type"].ToString();
            string edate = jsonObj["edate"].ToString();
            int key_pk = 0, rows = 0, log_rows = 0;
            // inspec_id is written into every detail row, inv is only recorded as the log's Entry,
            // and key is the master key_pk being updated and the key_fk of its details.
            int inspec_id = Convert.ToInt32(jsonObj["inspec_id"].ToString());
            int inv = Convert.ToInt32(jsonObj["inv"].ToString());
            int key = Convert.ToInt32(jsonObj["key"].ToString());
            string ErrorMessage = "";
            DataSet ds = new DataSet();
            SqlTransaction trans = null;
            
            String mStr = " insert into Inspection_Order_Detail(key_fk,acitno,prtno,bn,invdesc,unit,qty,pu_rate,pu_amount,sa_rate,sa_amount,"
                          + "labour_per,labour_amount,profit_per,profit,line_total,inspection_id,itype,cat_id,approved_by,approved_date,req_by,req_date)"
                          + " values " +
"                     (@key,@item,@partno,@brand,@desc,@unit,@qty,@pu_rate,@pu_amount,@sa_rate,@sa_amount,@labour_per,@labour_amount,@profit_per,@profit,@line_total,@inspect_id,@itype,@cat_id,@approved_by,@approved_date,@req_by,@req_date); Select Scope_identity() as code;";
            String Inspection_str = "  Update Inspection_Orders_Master set clkdate=@edate,date=@edate,prtclar=@remarks, closed=@closed, total_pu=@total_pu,total_profit_per=@total_profit_per,total_profit=@total_profit,   amtgrs=@gross,disc=@disc,dscr_p=@dscr_p,expmnininv=@expense,courier=@courier,amtnet=@net,gstp=@gstp,gsta=@gsta,amtnetwgst=@gst_amt,  itp=@itp,ita=@itpa,na_w_itax=@itp_amt,ttlamtnet=@total,total_labour_per=@total_labour_per,total_labour=@total_labour where key_pk=@key_pk";
            // Because of the inner join, an order with no detail rows yields an empty master
            // snapshot, so its log then holds empty Master and Child tables.
            string Order_Master = " select distinct  sm.*  from Inspection_Orders_Master sm inner join Inspection_Order_Detail sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key + "";
            string Order_Child = " select distinct  sd.*  from Inspection_Orders_Master sm inner join Inspection_Order_Detail sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key + "";
            // All existing detail rows go, so Child must be the complete new detail set, not just
            // the changed lines.
            string delete_query = " Delete from Inspection_Order_Detail where key_fk=" + key + ";";            
            String Log_Data = "";
            
            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    trans = con.BeginTransaction();
                    // Both SELECTs run in one batch, so Fill creates two tables in that order.
                    // Renaming them to Master and Child sets the property names in the serialized
                    // log JSON. The command is enlisted in trans because SqlClient refuses to run
                    // a command on a connection with a pending local transaction unless it is.
                    using (adp = new SqlDataAdapter(Order_Master + ";" + Order_Child, con))
                    {
                        adp.SelectCommand.Transaction = trans;
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(ds);
                        ds.Tables[0].TableName = "Master";
                        ds.Tables[1].TableName = "Child";
                        // Serialized before any change, so the log keeps the order as it was
                        // before the update.
                        Log_Data = JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
                    }

                    // The single edate parameter fills both the clkdate and date columns.
                    using (cm = new SqlCommand(Inspection_str, con, trans))
                    {
                        cm.Parameters.AddWithValue("key_pk", key);
                        cm.Parameters.AddWithValue("edate", jsonObj["edate"].ToString());   
                        cm.Parameters.AddWithValue("date", jsonObj["edate"].ToString());                                               
                        cm.Parameters.AddWithValue("invoice", inv);
                        cm.Parameters.AddWithValue("remarks", jsonObj["remarks"].ToString());                        
                        cm.Parameters.AddWithValue("qty", Convert.ToDecimal(jsonObj["qty"].ToString()));
                        // A missing closed key sends NULL. The other header fields must be present
                        // and numeric, otherwise the indexer or Convert.ToDecimal throws before
                        // anything is written.
                        cm.Parameters.AddWithValue("closed", jsonObj["closed"]==null ?(object)DBNull.Value : Convert.ToInt32(jsonObj["closed"].ToString()));
                        cm.Parameters.AddWithValue("total_pu", Convert.ToDecimal(jsonObj["purchase"].ToString()));
                        cm.Parameters.AddWithValue("total_profit_per", Convert.ToDecimal(jsonObj["profit_per"].ToString()));
                        cm.Parameters.AddWithValue("total_profit", Convert.ToDecimal(jsonObj["profit"].ToString()));
                        cm.Parameters.AddWithValue("gross", Convert.ToDecimal(jsonObj["gross"].ToString()));
                        cm.Parameters.AddWithValue("dscr_p", Convert.ToDecimal(jsonObj["disc_per"].ToString()));
                        cm.Parameters.AddWithValue("disc", Convert.ToDecimal(jsonObj["disc_amt"].ToString()));
                        cm.Parameters.AddWithValue("expense", Convert.ToDecimal(jsonObj["freight"].ToString()));
                        cm.Parameters.AddWithValue("courier", Convert.ToDecimal(jsonObj["courier"].ToString()));
                        cm.Parameters.AddWithValue("net", Convert.ToDecimal(jsonObj["net_amt"].ToString()));
                        cm.Parameters.AddWithValue("gstp", Convert.ToDecimal(jsonObj["gst_per"].ToString()));
                        cm.Parameters.AddWithValue("gsta", Convert.ToDecimal(jsonObj["gst_val"].ToString()));
                        cm.Parameters.AddWithValue("gst_amt", Convert.ToDecimal(jsonObj["gstnet"].ToString()));
                        cm.Parameters.AddWithValue("itp", Convert.ToDecimal(jsonObj["it_per"].ToString()));
                        cm.Parameters.AddWithValue("itpa", Convert.ToDecimal(jsonObj["it_val"].ToString()));
                        cm.Parameters.AddWithValue("itp_amt", Convert.ToDecimal(jsonObj["itnet"].ToString()));
                        cm.Parameters.AddWithValue("total", Convert.ToDecimal(jsonObj["total"].ToString()));
                        cm.Parameters.AddWithValue("total_labour_per", Convert.ToDecimal(jsonObj["labour_per"].ToString()));
                        cm.Parameters.AddWithValue("total_labour", Convert.ToDecimal(jsonObj["labour"].ToString()));
                      
                        // rows gates the rest: zero means no master row has this key_pk, and the
                        // method rolls back and returns "0".
                        rows = cm.ExecuteNonQuery();
                    }

                    if (rows > 0)
                    {
                        using (cm = new SqlCommand(delete_query, con, trans))
                        {                                  
                            cm.ExecuteNonQuery();                           
                        }
                        // Parameters are declared once with their types, and only their values
                        // change per row, so one command serves every insert.
                        using (cm = new SqlCommand(mStr, con, trans))
                        {
                            cm.Parameters.Add("key", SqlDbType.Int);                              
                            cm.Parameters.Add("sno", SqlDbType.Int);                              
                            cm.Parameters.Add("item", SqlDbType.Int);                              
                            cm.Parameters.Add("partno", SqlDbType.VarChar);                              
                            cm.Parameters.Add("brand", SqlDbType.VarChar);                              
                            cm.Parameters.Add("desc", SqlDbType.VarChar);                              
                            cm.Parameters.Add("unit", SqlDbType.VarChar);                              
                            cm.Parameters.Add("qty", SqlDbType.Decimal);                              
                            cm.Parameters.Add("pu_rate", SqlDbType.Decimal);                              
                            cm.Parameters.Add("pu_amount", SqlDbType.Decimal);                              
                            cm.Parameters.Add("sa_rate", SqlDbType.Decimal);                              
                            cm.Parameters.Add("sa_amount", SqlDbType.Decimal);                              
                            cm.Parameters.Add("labour_per", SqlDbType.Decimal);                              
                            cm.Parameters.Add("labour_amount", SqlDbType.Decimal);                              
                            cm.Parameters.Add("profit", SqlDbType.Decimal);                              
                            cm.Parameters.Add("profit_per", SqlDbType.Decimal);                              
                            cm.Parameters.Add("line_total", SqlDbType.Decimal);                              
                            cm.Parameters.Add("inspect_id", SqlDbType.Int);                              
                            cm.Parameters.Add("itype", SqlDbType.VarChar);                              
                            cm.Parameters.Add("cat_id", SqlDbType.Int);                              
                            cm.Parameters.Add("approved_by", SqlDbType.Int);                              
                            cm.Parameters.Add("approved_date", SqlDbType.DateTime);                              
                            cm.Parameters.Add("req_by", SqlDbType.Int);                              
                            cm.Parameters.Add("req_date", SqlDbType.Date);



                            // rows is overwritten by each insert, so afterwards it holds only the
                            // last row's count. With an empty Child it keeps the master update's
                            // count, so the method still logs and commits, leaving the order with
                            // no detail rows.
                            foreach (DataRow DR in child.Rows)
                            {
                                cm.Parameters["key"].Value = key;
                                cm.Parameters["sno"].Value = Convert.ToInt32(DR["sno"]);
                                // A zero id means none and is stored as NULL: item 0 gives NULL
                                // and item 42 gives 42. Category, approved_by and req_by follow
                                // the same rule.
                                cm.Parameters["item"].Value = Convert.ToInt32(DR["item"]) == 0 ? (object)DBNull.Value : Convert.ToInt32(DR["item"]);
                                cm.Parameters["partno"].Value = Convert.ToString(DR["partno"]);
                                cm.Parameters["brand"].Value = Convert.ToString(DR["brand"]);
                                cm.Parameters["desc"].Value = Convert.ToString(DR["desc"]);
                                cm.Parameters["unit"].Value = Convert.ToString(DR["unit"]);
                                cm.Parameters["qty"].Value = Convert.ToDecimal(DR["qty"]);
                                cm.Parameters["pu_rate"].Value = Convert.ToDecimal(DR["pu_rate"]);
                                cm.Parameters["pu_amount"].Value = Convert.ToDecimal(DR["pu_amount"]);
                                cm.Parameters["sa_rate"].Value = Convert.ToDecimal(DR["sa_rate"]);
                                cm.Parameters["sa_amount"].Value = Convert.ToDecimal(DR["sa_amount"]);
                                cm.Parameters["labour_per"].Value = Convert.ToDecimal(DR["labour_per"]);
                                cm.Parameters["labour_amount"].Value = Convert.ToDecimal(DR["labour_amount"]);
                                cm.Parameters["profit"].Value = Convert.ToDecimal(DR["profit"]);
                                cm.Parameters["profit_per"].Value = Convert.ToDecimal(DR["profit_per"]);
                                cm.Parameters["line_total"].Value = Convert.ToDecimal(DR["line_total"].ToString());
                                cm.Parameters["inspect_id"].Value = inspec_id;
                                cm.Parameters["itype"].Value = Convert.ToString(DR["itype"]);
                                cm.Parameters["cat_id"].Value = Convert.ToInt32(DR["category"].ToString()) == 0 ? (object)DBNull.Value : Convert.ToInt32(DR["category"].ToString());
                                cm.Parameters["approved_by"].Value = Convert.ToInt32(DR["approved_by"].ToString()) == 0 ? (object)DBNull.Value : Convert.ToInt32(DR["approved_by"].ToString());
                                // Blank date text becomes NULL; otherwise the text is sent and
                                // must convert to a date. approved_date is trimmed before the test
                                // but req_date is not, so a req_date of only spaces is sent as
                                // text.
                                cm.Parameters["approved_date"].Value = DR["approved_date"].ToString().Trim() == "" ? (object)DBNull.Value : DR["approved_date"].ToString();
                                cm.Parameters["req_by"].Value = Convert.ToInt32(DR["req_by"].ToString()) == 0 ? (object)DBNull.Value : Convert.ToInt32(DR["req_by"].ToString());
                                cm.Parameters["req_date"].Value = DR["req_date"].ToString() == "" ? (object)DBNull.Value : DR["req_date"].ToString();
                                
                                rows = cm.ExecuteNonQuery();                           

                            }
                        }
                        // The log insert shares the transaction, so a failed log write also undoes
                        // the header update and the detail replacement.
                        if (rows > 0)
                        {
                            using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(@log_inv,@log_type,@log_edate,@log_system,@log_user,'Modified Entry',@log_data,@log_userid)", con, trans))
                            {
                                cm.Parameters.AddWithValue("log_inv", inv);
                                cm.Parameters.AddWithValue("log_type", type);
                                // The log time is the server's local clock, formatted as text, not
                                // the request's edate.
                                cm.Parameters.AddWithValue("log_edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                cm.Parameters.AddWithValue("log_system", s_System);
                                cm.Parameters.AddWithValue("log_user", s_User);
                                cm.Parameters.AddWithValue("log_data", Log_Data);
                                cm.Parameters.AddWithValue("log_userid", UserId);
                                log_rows = cm.ExecuteNonQuery();
                            }
                            if (log_rows > 0)
                            {
                                trans.Commit();
                                // key_pk becomes key only after the commit, so every rollback path
                                // returns "0".
                                key_pk = key;
                            }
                            else
                            {
                                trans.Rollback();
                                key_pk = 0;
                            }
                        }
                        else
                        {
                            trans.Rollback();
                            key_pk = 0;
                        }

                    }
                    else
                    { trans.Rollback(); key_pk = 0; }
                }
            }
            catch (SqlException ex)
            {
                // Only SqlException is caught here and the method then returns "0". JSON,
                // conversion or missing-field errors from the request propagate to the caller.
                excp(ex.Message);
                ErrorMessage = ex.Message;
                trans.Rollback();
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            return key_pk.ToString();

        }
                
        /// <summary>
        /// Deletes an order with all its detail rows. Within one transaction it snapshots both
        /// tables, inserts a 'Delete Entry' log carrying that snapshot, runs the delete batch, and
        /// commits only if the batch removed rows.
        /// </summary>
        public string Inspection_Orders_Delete(string json)
        {
            JObject jsonObj = JObject.Parse(json);
            string ServiceToken = jsonObj["token"].ToString().Trim();
            if (ServiceToken != app_key)
            {
                return "404";
            }
            string s_User = jsonObj["User"].ToString();
            string s_System = jsonObj["System"].ToString();
            string UserId = jsonObj["UserId"].ToString();
            int key_pk = 0;
            int key = Convert.ToInt32(jsonObj["key"].ToString());
            int inv = Convert.ToInt32(jsonObj["inv"].ToString());
            string type = jsonObj["Type"].ToString();
             
            string ErrorMessage = "";
            DataSet ds = new DataSet();
            SqlTransaction trans = null;

            // As in Update, the inner join makes both snapshot tables empty for an order with no
            // detail rows.
            string Order_Master = " select distinct  sm.*  from Inspection_Orders_Master sm inner join Inspection_Order_Detail sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key + "";
            string Order_Child = " select distinct  sd.*  from Inspection_Orders_Master sm inner join Inspection_Order_Detail sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key + "";
            string delete_query = "Delete from Inspection_Orders_Master  where key_pk=" + key + "";
            string child_delete = " Delete from Inspection_Order_Detail where key_fk=" + key + ";";            
            // Details are deleted before their master in one batch. ExecuteNonQuery returns the
            // total across both statements, so three detail rows plus one master row gives 4.
            string delstr = child_delete + ";" + delete_query;
            
            

            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    trans = con.BeginTransaction();
                    using (adp = new SqlDataAdapter(Order_Master + ";" + Order_Child, con))
                    {
                        adp.SelectCommand.Transaction = trans;
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(ds);
                        ds.Tables[0].TableName = "Master";
                        ds.Tables[1].TableName = "Child";
                    }
                    string  Log_Data = JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
                                        
                    // The log is written before the delete but inside the transaction, so it
                    // survives only if the delete commits.
                    using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(@log_inv,@log_type,@log_edate,@log_system,@log_user,'Delete Entry',@log_data,@log_userid)", con, trans))
                    {
                        cm.Parameters.AddWithValue("log_inv", inv);
                        cm.Parameters.AddWithValue("log_type", type);
                        cm.Parameters.AddWithValue("log_edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cm.Parameters.AddWithValue("log_system", s_System);
                        cm.Parameters.AddWithValue("log_user", s_User);
                        cm.Parameters.AddWithValue("log_data", Log_Data);
                        cm.Parameters.AddWithValue("log_userid", UserId);
                        // This count is replaced by the delete's count below, so only the delete
                        // decides whether to commit.
                        key_pk = cm.ExecuteNonQuery();
                    }
                    using (cm = new SqlCommand(delstr, con, trans))
                    {
                        key_pk = cm.ExecuteNonQuery();
                    }

                   // A key that matches nothing gives 0, which rolls back and discards the log row
                   // too.
                   if (key_pk > 0)
                    {
                        trans.Commit();
                        key_pk = key;                       
                    }
                    else {trans.Rollback(); key_pk = 0; }
                    
                }
            }
            catch (SqlException ex)
            {
                excp(ex.Message);
                ErrorMessage = ex.Message;
                trans.Rollback();
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            return key_pk.ToString();

        }
        
        /// <summary>
        /// Returns one row per detail line of the order with the given invoice_no, ordered by
        /// detail key, along with the master columns and the category and user names.
        /// </summary>
        public string Get_Inspection_Orders_Invoice(string json)
        {
            JObject jsonObj = JObject.Parse(json);
            // Unlike Update and Delete, the token is compared without trimming.
            string ServiceToken = jsonObj["token"].ToString();
            if (ServiceToken != app_key)
            {
                return "404";
            }
            string invoice = jsonObj["invoice_no"].ToString().Trim();
          
            // Both order tables have key_pk, so the aliases keys (master) and rowno (detail) give
            // them distinct names. Left joins keep lines with no category or user, and isnull
            // reads their missing ids back as 0, the reverse of the zero-to-NULL rule on insert.
            // Single quotes in the invoice number are doubled so it stays one string literal.
            string str = "  select sm.*,sd.*,sm.key_pk as keys,sd.key_pk as rowno,  isnull(cat.id,0) as category_id,cat.name as cat_name,isnull(req.USERS,0) as req_id,req.USERS_NAME as req_name,  isnull(appr.USERS,0) as approved_id,appr.USERS_NAME as approved_name  from Inspection_Orders_Master sm inner join Inspection_Order_Detail sd on sm.key_pk = sd.key_fk  left join inspection_category cat on cat.id = sd.cat_id  left join USERS req on req.USERS = sd.req_by  left join USERS appr on appr.USERS = sd.approved_by   where sm.invoice_no='"+invoice.Replace("'", "''")+"'  order by sd.key_pk ;";
            
            return IList_GetTable(str);
        }
       
        /// <summary>
        /// Returns print data as two result sets. The first holds the company name, address and
        /// contact number. The second holds inspection, order header and detail rows, narrowed by
        /// optional filters.
        /// </summary>
        public string Inspection_Orders_Print1(string json)
        {
            JObject jsonObj = JObject.Parse(json);
            string ServiceToken = jsonObj["token"].ToString().Trim();
            string filter = "";
            
            if (ServiceToken != app_key)
            {
                return "404";
            }
            else
            {                                
                // When Child is given, the first column of each of its rows names a detail key_pk
                // to print, and these are joined with OR.
                if (jsonObj["Child"] != null)
                {
                    string data = jsonObj["Child"].ToString();
                    DataTable child = (DataTable)JsonConvert.DeserializeObject(data, typeof(DataTable));
                    if (child.Rows.Count > 0)
                    {
                        filter = " and (";
                        foreach (DataRow dr in child.Rows)
                        {
                                                        
                            filter = filter + " ins_detail.key_pk ='" + dr[0].ToString().Replace("'", "''") + "'or";

                        }
                        // Cuts the trailing "or". For example, values 5 and 7 give " and (
                        // ins_detail.key_pk ='5'or ins_detail.key_pk ='7' )".
                        filter = filter.Substring(0, filter.Length - 2);
                        filter += " )";
                    }
                }

                // The insp_id and invno filters apply only when the key is present and above zero.
                // invno is matched against the order master's key_pk, not an invoice number.
                if (jsonObj["insp_id"] != null)
                {
                    if (Convert.ToInt32(jsonObj["insp_id"].ToString()) > 0)
                    {
                        filter += " and im.id=" + Convert.ToInt32(jsonObj["insp_id"].ToString());
                    }
                }
                if (jsonObj["invno"] != null)
                {
                    if (Convert.ToInt32(jsonObj["invno"].ToString()) > 0)
                    {
                        filter += " and ins_order.key_pk=" + Convert.ToInt32(jsonObj["invno"].ToString());
                    }
                }
                // Both statements go in one batch, so IList_GetDataSet receives two tables.
                string str = "  Select name,address,contactno from companysetup;";
                
                
                // "key_pk is not null" holds for every inner-joined row; it gives a WHERE clause
                // that each optional " and ..." filter can extend.
                str += " select im.id,im.ins_date,im.customer,im.make,im.model,im.chasis_no,im.eng_no,im.reg_no,im.mileage,im.tr_type,"
                        + "  im.colour,im.contactno, " +
"                           ins_order.*,ins_detail.* from inspection_master im " +
"                        inner join Inspection_Orders_Master ins_order on ins_order.inspection_id=im.id "+
"                        inner join Inspection_Order_Detail ins_detail on ins_detail.key_fk=ins_order.key_pk "+
"                         where ins_order.key_pk is not null " + filter+" order by ins_detail.key_pk;";
                return IList_GetDataSet(str);
            }
        }
        
        /// <summary>
        /// Searches inspection_master. Every field tested below must be present in the request. An
        /// empty value, after trimming for all but reg, skips its condition, and the conditions
        /// that remain are ANDed.
        /// </summary>
        public string Find_Inspection(string json)
        {
            JObject jsonObj = JObject.Parse(json);
            string ServiceToken = jsonObj["token"].ToString().Trim();
            string filter = "";
            if (ServiceToken != app_key)
            {
                return "404";
            }
            else
            {
                string mStr = " select im.* from inspection_master  im "
                             + " left join vehicle v on v.vin=im.chasis_no where im.id is not null ";
                if (jsonObj["from"].ToString().Trim() != "")
                {
                    // Both sides are cast to DATE, so time of day is ignored and both bounds are
                    // inclusive. Setting from and to to the same day returns every inspection on
                    // that day.
                    filter += " and CAST(im.ins_date AS DATE) >= CAST( '" + jsonObj["from"].ToString().Trim().Replace("'", "''") + "' AS DATE) ";
                }
                if (jsonObj["to"].ToString().Trim() != "")
                {
                    filter += " AND CAST(im.ins_date AS DATE) <= CAST( '" + jsonObj["to"].ToString().Trim().Replace("'", "''") + "' AS DATE) ";
                }
                if (jsonObj["invno"].ToString().Trim() != "")
                {
                    // The request's invno is matched against the vno column.
                    filter += " and im.vno='" + jsonObj["invno"].ToString().Trim().Replace("'", "''") + "'";
                }
               
                if (jsonObj["vn_number"].ToString().Trim() != "")
                {
                    filter += " and im.chasis_no='" + jsonObj["vn_number"].ToString().Trim().Replace("'", "''") + "' ";
                }
                if (jsonObj["make"].ToString().Trim() != "")
                {
                    filter += " and im. make='" + jsonObj["make"].ToString().Trim().Replace("'", "''") + "'";
                }
                if (jsonObj["model"].ToString().Trim() != "")
                {
                    filter += " and im.model='" + jsonObj["model"].ToString().Trim().Replace("'", "''") + "'";
                }
                if (jsonObj["acode"].ToString().Trim() != "")
                {
                    filter += " and im. acode='" + jsonObj["acode"].ToString().Trim().Replace("'", "''") + "'";
                }
                if (jsonObj["mode"].ToString().Trim() != "")
                {
                    filter += " and im.itype='" + jsonObj["mode"].ToString().Trim().Replace("'", "''") + "'";
                }
                if (jsonObj["phone"].ToString().Trim() != "")
                {
                    // The stored phone is trimmed in SQL and the input in C#, so stray spaces on
                    // either side don't prevent a match.
                    filter += " and LTRIM(RTRIM(im.contactno))='" + jsonObj["phone"].ToString().Trim().Replace("'", "''") + "'";
                }
                
                // reg is neither trimmed nor tested after trimming, so a value of only spaces
                // still adds a filter.
                if (jsonObj["reg"].ToString() != "")
                {
                    filter += " and im.reg_no='" + jsonObj["reg"].ToString().Replace("'", "''") + "' ";
                }
                mStr += filter;
                return IList_GetTable(mStr);
            }
        }
               
        /// <summary>
        /// Lists inspections that have orders but no matching invoice yet. SI checks
        /// Inspection_Invoice_Master and PI checks Inspection_Purchase_Invoice_Master. distinct
        /// merges an inspection's several orders into one row, and the newest inspection comes
        /// first.
        /// </summary>
        public string LoadPendingInspection(string json)
        {
            JObject jsonObj = JObject.Parse(json);
            string ServiceToken = jsonObj["token"].ToString();
            if (ServiceToken != app_key)
            {
                return "404";
            }
            string type = jsonObj["type"].ToString();
            string mStr = "";
            string mQry = "";
            
             if (type == "SI")
             {
                  mQry = " select distinct ins_m.id,ins_m.vno,ins_m.ins_date,ins_m.customer,ins_m.reg_no,ins_m.eng_no, " +
                    "  ins_m.make,ins_m.model from Inspection_Orders_Master ins_o   " +
                    "  inner join inspection_master ins_m on ins_m.id=ins_o.inspection_id " +
                    "  where ins_o.inspection_id not in (  select ins_inv.inspection_id " +
                    "  from Inspection_Invoice_Master ins_inv  ) order by ins_m.ins_date desc ";
             }
             if (type == "PI")
             {
                  mQry = " select distinct ins_m.id,ins_m.vno,ins_m.ins_date,ins_m.customer,ins_m.reg_no,ins_m.eng_no, " +
                    "  ins_m.make,ins_m.model from Inspection_Orders_Master ins_o   " +
                    "  inner join inspection_master ins_m on ins_m.id=ins_o.inspection_id " +
                    "  where ins_o.inspection_id not in (  select ins_inv.inspection_id " +
                    "  from Inspection_Purchase_Invoice_Master ins_inv  ) order by ins_m.ins_date desc ";
             }
                // Any type other than SI or PI reaches this call with mQry still empty.
                mStr = IList_GetTable(mQry);                
            return mStr;
        }

        /// <summary>
        /// Returns inspection_invoice_labour rows for one inspection. The token must equal app_key,
        /// and Authorization on the token must return above zero; otherwise the method returns
        /// "In-Valid".
        /// </summary>
        public string Get_Inspection_Labour(string json)
        {
            JObject jsonObj = JObject.Parse(json);
            string ServiceToken = System.Convert.ToString(jsonObj["token"].ToString());
            if (ServiceToken != app_key)
            {
                return "404";
            }
            string insp_id = jsonObj["insp_id"].ToString().Trim();
            if (ServiceToken != "")
            {
                if (Authorization(ServiceToken) <= 0)
                {
                    json = "In-Valid";
                    return json;
                }
            }
            // insp_id is converted to int before it goes into the SQL, so non-numeric text throws
            // FormatException instead of becoming part of the query.
            string mStr = "select * from inspection_invoice_labour where insp_id="+Convert.ToInt32(insp_id)+";";                                        
            return IList_GetTable(mStr);
        }

        /// <summary>
        /// Returns four result sets in one batch: the inspection's invoice numbers newest first,
        /// units by name, profit percentages ordered by value, and labour estimates.
        /// </summary>
        public string LoadInspectionInvoice(string json)
        {
            JObject jsonObj = JObject.Parse(json);
            string ServiceToken = jsonObj["token"].ToString();
            // insp_id is parsed before the token check, so a missing or non-numeric id throws even
            // on a request whose token would be rejected.
            int inspec_id = Convert.ToInt32(jsonObj["insp_id"].ToString());
            if (ServiceToken != app_key)
            {
                return "404";
            }
            string mStr = "";
           
            // descr is the profit value as text, with '->Default' appended on the row whose
            // mrk_default is 1, giving a ready-made display label.
            string mQry =  " Select  invoice_no from inspection_Invoice_Master where inspection_id="+inspec_id+" Order By Key_pk desc; "
                + "select * from units order by name;  select *,cast(profit as varchar(10))+(case when mrk_default=1 then '->Default' else '' end)  as descr from prft_per order by profit; select * from labour_estimated ; ";

            mStr = IList_GetDataSet(mQry);
            
            return mStr;
        }        
    }
}
