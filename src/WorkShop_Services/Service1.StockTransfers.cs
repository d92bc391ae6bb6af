/*
 * Handles stock transfers between warehouses: creating, changing and deleting a transfer, plus
 * loading lookup lists for a related screen. Each write method parses a JSON request whose Master
 * and Detail entries name the header and line tables, strips those names down to word characters
 * and dots, and concatenates them into SQL. Within one transaction per call, a transfer becomes a
 * header row, one line row per Child entry and two stock rows per line, followed by a Log row. The
 * stock rows are an issue at the source warehouse and a receipt at the destination. Insert and
 * Update return a number as text, with "0" on failure, and Delete returns an int.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        /// <summary>
        /// Creates a new transfer and returns its new invoice number as text. It returns "0" when
        /// the header insert affects no rows, the log insert fails, or a SqlException occurs. It
        /// expects Master, Detail, Child, User, System, Type, edate, vno, qty and remarks in the
        /// JSON. A missing key or malformed Child array throws here, before the try block, and
        /// reaches the caller.
        /// </summary>
        public string Stock_Transfer_Insert(string json)
        {
            JObject all = JObject.Parse(json);
            // Keeps only letters, digits, underscores and dots, so an input such as "x.y z;"
            // becomes "x.yz" before it is spliced into the table positions of the SQL below.
            all["Master"] = Regex.Replace(Convert.ToString(all["Master"]), @"[^\w.]", "");
            all["Detail"] = Regex.Replace(Convert.ToString(all["Detail"]), @"[^\w.]", "");
            // Child is a JSON array of objects that Newtonsoft turns into a DataTable. Its columns
            // must include sno, item, partno, brand, desc, qty, from_id, to_id and remarks, which
            // the loop reads per row.
            DataTable dt_child = (DataTable)JsonConvert.DeserializeObject(all["Child"].ToString(), typeof(DataTable));
            string user = all["User"].ToString();
            String sys = all["System"].ToString();
            string type = all["Type"].ToString();
            string lodate = all["edate"].ToString();

            // key is the value returned. It stays 0 on every failure path and becomes the invoice
            // number only just before commit.
            int key = 0; int check = 0; int ch = 0; int ino = 0; int key_pk = 0; int entryno = 0; string result = "";
            DataSet ds = new DataSet();
            SqlTransaction transaction = null;
            // Line row template: the same @qty fills both tfq and ttq, @from goes to tflctncd and
            // @to goes to ttlctncd.
            string qry = " insert into " + all["Detail"] + "(key_fk,citmno,acitno,prtno,bn,invdesc,tfq,tflctncd,ttq,ttlctncd,remarks) values  (@key,@sno,@item,@partno,@brand,@desc,@qty,@from,@qty,@to,@remarks)";
            // Receipt row: the quantity is booked as rec against the destination warehouse @to,
            // and cidno is filled from SCOPE_IDENTITY() at the moment this statement runs.
            string qry_stock = "insert into stock(pidno,cidno,edate,refno,estatus,product,description,rec,warehouse,remarks)   values (@key,(select SCOPE_IDENTITY()),@edate,@refno,@type,@item,@desc,@rec,@to,@remarks);";
            // Issue row: the same quantity is booked as iss against the source warehouse @from.
            string qry_stock1 = "insert into stock(pidno,cidno,edate,refno,estatus,product,description,iss,warehouse,remarks)   values (@key,(select SCOPE_IDENTITY()),@edate,@refno,@type,@item,@desc,@iss,@from,@remarks);";
            // Example: a Child row with qty 5, from_id 2 and to_id 7 yields one line row, a stock
            // row with rec 5 at warehouse 7, and a stock row with iss 5 at warehouse 2.
            string stock = qry_stock + qry_stock1;
            // Header insert template; its parameter names match the AddWithValue calls made at the
            // header step.
            string qry_mas = " insert into " + all["Master"] + "(key_pk,clkdate,date,invoice_no,mrdminv_no,citmno,remarks) values ";
            string qry_mas1 = " (@key_pk,@edate,@date,@invoice,@vno,@qty,@remarks); ";
            string qry1 = qry_mas + qry_mas1;
            // Both queries end at "key_fk=" and have a number appended only after the inserts
            // succeed. get returns the header columns and get1 the line columns, and both are read
            // back for the log snapshot.
            String get = "select distinct  sm.*  from " + all["Master"]+ " sm inner join " + all["Detail"] +" sd on sm.key_pk=sd.key_fk where sd.key_fk=";
            String get1 = "select distinct  sd.*  from " + all["Master"] + " sm inner join " + all["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=";

            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    // Every later command is created with this transaction, so the header, lines,
                    // stock rows and log row commit or roll back together.
                    transaction = con.BeginTransaction();
                    // With no Ledger rows, ExecuteScalar returns null and Convert.ToInt32(null)
                    // gives 0.
                    using (cm = new SqlCommand("select top 1 isnull(entryno,0)+1 from Ledger order by entryno desc;", con, transaction))
                    {
                        entryno = Convert.ToInt32(cm.ExecuteScalar());
                    }
                    // The next invoice number is the highest stored one plus one, read inside the
                    // transaction. An empty table yields null, which converts to 0, so the first
                    // transfer gets invoice 1.
                    using (cm = new SqlCommand(" select top 1 invoice_no from " + all["Master"] + " order by invoice_no desc;", con, transaction))
                    {
                        ino = Convert.ToInt32(cm.ExecuteScalar())+1;
                    }
                    // The new key_pk is taken from the row with the highest invoice_no, plus one;
                    // with no rows it is 1.
                    using (cm = new SqlCommand(" select top 1 key_pk from " + all["Master"] + " order by invoice_no desc;", con, transaction))
                    {
                        key_pk = Convert.ToInt32(cm.ExecuteScalar()) + 1;
                    }
                    using (cm = new SqlCommand(qry1, con, transaction))
                    {
                        cm.Parameters.AddWithValue("key_pk", key_pk);
                        // Both clkdate and date receive the request's edate string.
                        cm.Parameters.AddWithValue("edate", all["edate"].ToString());
                        cm.Parameters.AddWithValue("date", all["edate"].ToString());
                        cm.Parameters.AddWithValue("invoice", ino);
                        cm.Parameters.AddWithValue("vno", all["vno"].ToString());
                        cm.Parameters.AddWithValue("qty", all["qty"].ToString());
                        cm.Parameters.AddWithValue("remarks", all["remarks"].ToString());
                        ch = cm.ExecuteNonQuery();
                    }
                    // ch holds the header insert count. Zero means nothing was written, so the
                    // code rolls back and returns "0".
                    if (ch > 0)
                    {
                        // Each execution runs the line insert and both stock inserts as one batch,
                        // and ExecuteNonQuery returns their combined row count.
                        using (cm = new SqlCommand(qry + ";" + stock, con, transaction))
                        {
                            // Parameters are declared once with fixed SQL types, and only their
                            // values change per row, so one command serves every Child entry.
                            cm.Parameters.Add("key", SqlDbType.Int);
                            cm.Parameters.Add("sno", SqlDbType.Int);
                            cm.Parameters.Add("item", SqlDbType.Int);
                            cm.Parameters.Add("partno", SqlDbType.VarChar);
                            cm.Parameters.Add("brand", SqlDbType.VarChar);
                            cm.Parameters.Add("desc", SqlDbType.VarChar);
                            cm.Parameters.Add("qty", SqlDbType.Decimal);
                            cm.Parameters.Add("from", SqlDbType.Int);
                            cm.Parameters.Add("to", SqlDbType.Int);
                            cm.Parameters.Add("remarks", SqlDbType.VarChar);
                            cm.Parameters.Add("edate", SqlDbType.DateTime);
                            cm.Parameters.Add("refno", SqlDbType.Int);
                            cm.Parameters.Add("type", SqlDbType.VarChar);
                            cm.Parameters.Add("rec", SqlDbType.Decimal);
                            cm.Parameters.Add("iss", SqlDbType.Decimal);
                            // An empty Child array skips this loop, so no line or stock rows are
                            // written.
                            foreach (DataRow dr in dt_child.Rows)
                            {
                                // The line row and both stock rows share the header's key_pk, and
                                // refno carries the invoice number, which ties the stock rows to
                                // this transfer.
                                cm.Parameters["key"].Value = key_pk;
                                cm.Parameters["sno"].Value = Convert.ToInt32(dr["sno"]);
                                cm.Parameters["item"].Value = Convert.ToInt32(dr["item"]);
                                cm.Parameters["partno"].Value = Convert.ToString(dr["partno"]);
                                cm.Parameters["brand"].Value = Convert.ToString(dr["brand"]);
                                cm.Parameters["desc"].Value = Convert.ToString(dr["desc"]);
                                cm.Parameters["qty"].Value = Convert.ToDecimal(dr["qty"]);
                                cm.Parameters["from"].Value = Convert.ToInt32(dr["from_id"]);
                                cm.Parameters["to"].Value = Convert.ToInt32(dr["to_id"]);
                                cm.Parameters["remarks"].Value = Convert.ToString(dr["remarks"]);
                                cm.Parameters["edate"].Value = lodate; ;
                                cm.Parameters["refno"].Value = ino;
                                cm.Parameters["type"].Value = type;
                                // rec and iss both take the row's qty, so each line moves the same
                                // amount out of one warehouse and into the other.
                                cm.Parameters["rec"].Value = Convert.ToDecimal(dr["qty"]);
                                cm.Parameters["iss"].Value = Convert.ToDecimal(dr["qty"]);
                                cm.Parameters["from"].Value = Convert.ToInt32(dr["from_id"]);
                                cm.Parameters["to"].Value = Convert.ToInt32(dr["to_id"]);
                                ch += cm.ExecuteNonQuery();
                            }
                        }
                        if (ch > 0)
                        {
                            get += ino;
                            get1 += ino;
                            // The two SELECTs run as one batch, so Fill adds two tables to ds,
                            // which are then renamed Master and Child for the snapshot.
                            adp = new SqlDataAdapter(get + ";" + get1, con);
                            using (adp)
                            {
                                // SqlClient refuses to run a command on a connection with a
                                // pending local transaction unless the command is enlisted in it.
                                // Enlisting also lets these reads see the rows just inserted.
                                adp.SelectCommand.Transaction = transaction;
                                cmd = new SqlCommandBuilder(adp);
                                adp.Fill(ds);
                                ds.Tables[0].TableName = "Master"; ds.Tables[1].TableName = "Child";
                            }
                            // The whole DataSet is serialized as indented JSON and stored in the
                            // Log row's data column.
                            string log_data = Newtonsoft.Json.JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
                            using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,@type,@edate,@s_user,@l_user,'New Entry',@data)", con, transaction))
                            {
                                cm.Parameters.AddWithValue("entry", ino);
                                cm.Parameters.AddWithValue("type", type);
                                // The log time comes from the service's local clock, formatted as
                                // text, not from the request's edate.
                                cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                cm.Parameters.AddWithValue("s_user", sys);
                                cm.Parameters.AddWithValue("l_user", user);
                                cm.Parameters.AddWithValue("data", log_data);
                                check = cm.ExecuteNonQuery();
                            }
                            // The commit happens only once the log row is written, so a committed
                            // transfer always has its log entry.
                            if (check > 0)
                            {
                                key = ino;
                                transaction.Commit();
                            }
                            else
                            {
                                transaction.Rollback();
                                key = 0;
                            }
                        }
                        else
                        {
                            transaction.Rollback();
                            key = 0;
                        }
                    }
                    else
                    {
                        transaction.Rollback();
                        key = 0;
                    }
                }
            }
            catch (SqlException e)
            {
                // Only SqlException is handled: the message goes to excp and "0" is returned.
                // Other exceptions, such as a non-numeric value in Child, propagate. Disposing the
                // connection then discards the open transaction.
                excp(e.Message);
                result = e.Message;
                // After Commit or Rollback, the transaction's Connection is null, so this test
                // prevents a second Rollback from throwing.
                if (transaction != null && transaction.Connection != null)
                {
                    transaction.Rollback();
                }
            }
            finally
            {
                // The using block has normally disposed con before finally runs, so this check
                // usually finds it closed.
                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
            }
            return key.ToString();
        }

        /// <summary>
        /// Replaces an existing transfer's header fields, rebuilds its lines and stock rows, and
        /// returns the key as text, or "0". It needs the same JSON as Insert plus key (the header
        /// key_pk) and inv (used as refno and as the log Entry).
        /// </summary>
        public string Stock_Transfer_Update(string json)
        {
            JObject all = JObject.Parse(json);
            all["Master"] = Regex.Replace(Convert.ToString(all["Master"]), @"[^\w.]", "");
            all["Detail"] = Regex.Replace(Convert.ToString(all["Detail"]), @"[^\w.]", "");
            DataTable dt_child = (DataTable)JsonConvert.DeserializeObject(all["Child"].ToString(), typeof(DataTable));
            string user = all["User"].ToString();
            String sys = all["System"].ToString();
            // A non-numeric key throws FormatException before any database work.
            int key = Convert.ToInt32(all["key"].ToString());
            string type = all["Type"].ToString();
            string lodate = all["edate"].ToString();

            int _return_result = 0; int check = 0; int ch = 0;  int refno = Convert.ToInt32(all["inv"].ToString()); string result = "";
            DataSet ds = new DataSet();
            SqlTransaction transaction = null;
            string qry = " insert into " + all["Detail"] + "(key_fk,citmno,acitno,prtno,bn,invdesc,tfq,tflctncd,ttq,ttlctncd,remarks) values  (@key,@sno,@item,@partno,@brand,@desc,@qty,@from,@qty,@to,@remarks)";
            string qry_stock = "insert into stock(pidno,cidno,edate,refno,estatus,product,description,rec,warehouse,remarks)   values (@key,(select SCOPE_IDENTITY()),@edate,@refno,@type,@item,@desc,@rec,@to,@remarks);";
            string qry_stock1 = "insert into stock(pidno,cidno,edate,refno,estatus,product,description,iss,warehouse,remarks)   values (@key,(select SCOPE_IDENTITY()),@edate,@refno,@type,@item,@desc,@iss,@from,@remarks);";
            string stock = qry_stock + qry_stock1;
            // Only clkdate, date, mrdminv_no, remarks and citmno change. key_pk and invoice_no
            // keep their stored values, and both date columns take @edate.
            string qry_mas = "  Update " + all["Master"] + " set clkdate=@edate,date=@edate,mrdminv_no=@vno,remarks=@remarks,citmno=@qty   where key_pk=@key_pk";
             String get = "select distinct  sm.*  from " + all["Master"] + " sm inner join " + all["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key;
            String get1 = "select distinct  sd.*  from " + all["Master"] + " sm inner join " + all["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key;
            // Lines and stock rows are not edited in place. All lines with this key, and all stock
            // rows with this key and Type, are deleted and then reinserted from Child.
            string detail_ = "Delete from "+all["Detail"]+" where key_fk="+key+";";
            string stock_ = "Delete from stock where estatus=@type and pidno=" + key + ";";
            string delete_detail = detail_ + stock_;
        
            string result1 = " ";
            SqlCommand command = new SqlCommand();
            DataTable dt = new DataTable();
            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    transaction = con.BeginTransaction();
                    using (cm = new SqlCommand(qry_mas, con, transaction))
                    {
                        cm.Parameters.AddWithValue("key_pk", key);
                        cm.Parameters.AddWithValue("edate", all["edate"].ToString());
                        cm.Parameters.AddWithValue("date", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cm.Parameters.AddWithValue("vno", all["vno"].ToString());
                        cm.Parameters.AddWithValue("qty", all["qty"].ToString());
                        cm.Parameters.AddWithValue("remarks", all["remarks"].ToString());
                        ch = cm.ExecuteNonQuery();
                    }
                    // If no header row matches key, nothing else runs and "0" is returned.
                    if (ch > 0)
                    {
                        using (cm = new SqlCommand(delete_detail, con, transaction))
                        {
                            cm.Parameters.AddWithValue("type", type);
                            // The delete count is ignored, so a transfer that had no lines still
                            // proceeds to the inserts.
                            cm.ExecuteNonQuery();
                        }
                        // This is the same per-row batch as Insert, except that refno is the
                        // caller-supplied inv rather than a newly read invoice number.
                        using (cm = new SqlCommand(qry + ";" + stock, con, transaction))
                        {
                            cm.Parameters.Add("key", SqlDbType.Int);
                            cm.Parameters.Add("sno", SqlDbType.Int);
                            cm.Parameters.Add("item", SqlDbType.Int);
                            cm.Parameters.Add("partno", SqlDbType.VarChar);
                            cm.Parameters.Add("brand", SqlDbType.VarChar);
                            cm.Parameters.Add("desc", SqlDbType.VarChar);
                            cm.Parameters.Add("sub", SqlDbType.VarChar);
                            cm.Parameters.Add("qty", SqlDbType.Decimal);
                            cm.Parameters.Add("from", SqlDbType.Int);
                            cm.Parameters.Add("to", SqlDbType.Int);
                            cm.Parameters.Add("remarks", SqlDbType.VarChar);
                            cm.Parameters.Add("edate", SqlDbType.DateTime);
                            cm.Parameters.Add("refno", SqlDbType.Int);
                            cm.Parameters.Add("type", SqlDbType.VarChar);
                            cm.Parameters.Add("rec", SqlDbType.Decimal);
                            cm.Parameters.Add("iss", SqlDbType.Decimal);
                            foreach (DataRow dr in dt_child.Rows)
                            {
                                cm.Parameters["key"].Value = key;
                                cm.Parameters["sno"].Value = Convert.ToInt32(dr["sno"]);
                                cm.Parameters["item"].Value = Convert.ToInt32(dr["item"]);
                                cm.Parameters["partno"].Value = Convert.ToString(dr["partno"]);
                                cm.Parameters["brand"].Value = Convert.ToString(dr["brand"]);
                                cm.Parameters["desc"].Value = Convert.ToString(dr["desc"]);
                                cm.Parameters["sub"].Value = Convert.ToString(dr["sub"]);
                                cm.Parameters["qty"].Value = Convert.ToDecimal(dr["qty"]);
                                cm.Parameters["from"].Value = Convert.ToDecimal(dr["from_id"]);
                                cm.Parameters["to"].Value = Convert.ToDecimal(dr["to_id"]);
                                cm.Parameters["remarks"].Value = Convert.ToString(dr["remarks"]);
                                cm.Parameters["edate"].Value = lodate; ;
                                cm.Parameters["refno"].Value = refno;
                                cm.Parameters["type"].Value = type;
                                cm.Parameters["rec"].Value = Convert.ToDecimal(dr["qty"]);
                                cm.Parameters["iss"].Value = Convert.ToDecimal(dr["qty"]);
                                cm.Parameters["from"].Value = Convert.ToInt32(dr["from_id"]);
                                cm.Parameters["to"].Value = Convert.ToInt32(dr["to_id"]);
                                ch += cm.ExecuteNonQuery();
                            }
                        }
                        if (ch > 0)
                        {
                            // The snapshot queries already contain key, so they read back the
                            // updated header and the reinserted lines.
                            adp = new SqlDataAdapter(get + ";" + get1, con);
                            using (adp)
                            {
                                adp.SelectCommand.Transaction = transaction;
                                cmd = new SqlCommandBuilder(adp);
                                adp.Fill(ds);
                                ds.Tables[0].TableName = "Master"; ds.Tables[1].TableName = "Child";
                            }

                            string log_data = Newtonsoft.Json.JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
                            using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,@type,@edate,@s_user,@l_user,'Modified Entry',@data)", con, transaction))
                            {
                                cm.Parameters.AddWithValue("entry", refno);
                                cm.Parameters.AddWithValue("type", type);
                                cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                cm.Parameters.AddWithValue("s_user", sys);
                                cm.Parameters.AddWithValue("l_user", user);
                                cm.Parameters.AddWithValue("data", log_data);
                                check = cm.ExecuteNonQuery();
                            }
                            if (check > 0)
                            {
                                transaction.Commit();
                                // Update_Stock receives the Child table after Commit, outside the
                                // transaction, and _return_result is set only after it returns.
                                Update_Stock(dt_child);
                                _return_result = key;
                            }
                            else
                            {
                                transaction.Rollback();
                                _return_result = 0;
                            }
                        }
                        else
                        {
                            transaction.Rollback();
                            _return_result = 0;
                        }
                    }
                    else
                    {
                        transaction.Rollback();
                        _return_result = 0;
                    }
                }
            }
            catch (SqlException e)
            {
                excp(e.Message);
                result = e.Message;
                if (transaction != null && transaction.Connection != null)
                {
                    transaction.Rollback();
                }
            }
            finally
            {
                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
            }
            return _return_result.ToString();
        }

        /// <summary>
        /// Deletes a transfer's stock rows, lines and header in one transaction and returns inv on
        /// success, or 0. The Log row is inserted first in the same transaction, so it is kept only
        /// if the deletes commit.
        /// </summary>
        public Int32 Stock_Transfer_Delete(string jsondata)
        {
            int result = 0;
            JObject all = JObject.Parse(jsondata);
            all["Master"] = Regex.Replace(Convert.ToString(all["Master"]), @"[^\w.]", "");
            all["Detail"] = Regex.Replace(Convert.ToString(all["Detail"]), @"[^\w.]", "");
            // inv and key must both be numeric, or Convert.ToInt32 throws before the connection
            // opens.
            int inv = Convert.ToInt32(all["inv"].ToString());
            string user = (all["User"].ToString());
            String sys = (all["System"].ToString());
            int key_ = Convert.ToInt32(all["key"].ToString());
            string type = all["Type"].ToString();

            System.Data.DataTable dt = new System.Data.DataTable();
            String get = "select distinct  sm.*  from " + all["Master"] + " sm inner join " + all["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key_;
            String get1 = "select distinct  sd.*  from " + all["Master"] + " sm inner join " + all["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key_;
            String stock_ = "Delete from stock where estatus=@type and pidno=" + key_ + ";";
            String get_query = get + ";" + get1;
           
            SqlTransaction st1 = null;
            string mas = "";
            string d_detail = "Delete from " + all["Detail"] + " where key_fk=" + key_ + ";";
            string d_mas = "Delete from " + all["Master"] + " where key_pk=" + key_ + ";";
            // The batch deletes in this order: stock rows matching Type and key, then lines, then
            // the header.
            string qry = stock_ + ";" + d_detail + ";" + d_mas;
            DataSet ds = new DataSet();
                  try
                  {
                      using (con = new SqlConnection(cs))
                      {
                          con.Open();
                          st1 = con.BeginTransaction();
                          using (cm = new SqlCommand("Insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,@type,@edate,@s_user,@l_user,'Delete Entry',@data)", con, st1))
                          {
                              cm.Parameters.AddWithValue("entry", inv);
                              cm.Parameters.AddWithValue("type", type);
                              cm.Parameters.AddWithValue("edate", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                              cm.Parameters.AddWithValue("s_user", sys);
                              cm.Parameters.AddWithValue("l_user", user);
                              cm.Parameters.AddWithValue("data", mas);
                              cm.ExecuteNonQuery();
                          }
                          using (cm = new SqlCommand(qry, con, st1))
                          {
                              cm.Parameters.AddWithValue("type", type);
                              int resz = cm.ExecuteNonQuery();
                              // resz totals the rows removed by all three deletes, so the batch
                              // commits if any row went. For example, a header with no lines gives
                              // resz 1 and still commits.
                              if (resz > 0)
                              {
                                  st1.Commit();
                                  result = inv;
                              }
                              else
                              {
                                  st1.Rollback();
                                  result = 0;
                              }
                          }
                      }
                  }
                  catch (SqlException e)
                  {
                      // A SqlException is passed to excp, and the method returns 0. There is no
                      // explicit rollback; disposing the connection discards the open transaction.
                      excp(e.Message);
                  }
                  finally
                  {
                      if (con.State == System.Data.ConnectionState.Open)
                      {
                          con.Close();
                      }
                  }
            return result;
        }

        /// <summary>
        /// Fetches lookup data in one round trip and returns whatever string IList_GetDataSet
        /// produces for the batch. Only Master is read from the JSON, and it is sanitized like the
        /// table names in the other methods.
        /// </summary>
        public string LoadQuotation(string json)
        {
            var join = JObject.Parse(json);
            join["Master"] = Regex.Replace(Convert.ToString(join["Master"]), @"[^\w.]", "");
            String _return_result = "";
            // The result sets come in this order: warehouses by name, distinct vn_number, distinct
            // reg_number, active users, the latest Master row's key_pk and invoice_no, the Master
            // row count, Child-type accounts by title, and item links. Reordering the statements
            // changes which result sits at each index.
            String dsQuery = " select id,name from warehouse order by name; select distinct vn_number from Quotation_Master ; select distinct reg_number from Quotation_Master ;  select USERS,USERS_NAME from USERS where ISACTIVE=1 ORDER BY USERS_NAME; Select  top 1 key_pk,invoice_no from "+ join["Master"] + " Order By Key_pk desc; select count(key_pk) from "+ join["Master"] + "; select  title,code,iden from ac where type='Child'  order by title; select  idno,partno,linkno from itemlinked ;";
            _return_result = IList_GetDataSet(dsQuery);
            return _return_result;
        }
    }
}
