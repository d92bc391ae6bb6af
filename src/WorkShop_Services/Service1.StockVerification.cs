/*
 * Implements the stock-verification, pending-document and ledger-lookup operations of the Service1
 * web service. Most methods take a JSON string or a token, check access, build T-SQL text and hand
 * it to shared helpers that return the result as a string. The read operations gate access in one
 * of two ways: a token compared with app_key, or an Authorization result greater than zero.
 * VerifyStock_Insert, VerifyStock_Update and VerifyStock_Reset open a connection from cs and run
 * all their writes inside one SqlTransaction. They store their connection, command and adapter
 * objects in class-level fields rather than locals. A verification written by VerifyStock_Insert
 * is undone by VerifyStock_Reset, which finds it through the same product and header id.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Data.SqlClient;
using System.Data;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ServiceModel.Channels;
namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        /// <summary>
        /// Compares one quotation's item quantities with the quantities already sold against it.
        /// The quotation key comes from the "idno" field of the JSON. The result is returned as the
        /// string produced by IList_GetDataSet.
        /// </summary>
        public string PendingQuotationByKey(string json)
        {
            JObject jdata = JObject.Parse(json);
            // "idno" must be present and hold an integer. A missing field makes ToString throw,
            // and non-numeric text makes Convert.ToInt32 throw, in both cases before any query
            // runs.
            int doc_key = Convert.ToInt32(jdata["idno"].ToString());
            string qu = "";

            // t1 totals the quotation qty for each item and rate, for example detail lines of 6
            // and 4 give Quotation_Qty 10. t2 totals sales qty for each sales invoice, quotation
            // and item. The full outer join matches them on quotation key and item, and isnull
            // turns an item with no sales into 0. The later inner joins on ac, itemlinked and
            // brand use t1 columns, so only rows that have a quotation side are kept.
            qu = "  select t1.invoice_no,ac.code,t1.date,t1.Quotation_Qty,isnull(t2.Sales_Qty,0) as Sales_Qty,qd.* from(    select qm.key_pk,qm.invoice_no,qm.date,qm.acode,qm.users,qm.auth_by,qm.closed,qd.acitno,qd.rate, sum(qd.qty) as Quotation_Qty   from Quotation_Master qm inner   join Quotation_Detail qd on qm.key_pk = qd.key_fk where qm.key_pk=" + doc_key + "   group by qm.key_pk,qm.invoice_no, qd.acitno,qd.rate,qm.date,qm.acode,qm.users,qm.closed,qm.auth_by)t1 full outer JOIN(    select qm.key_pk, qm.quotation_no, qd.acitno,qd.rate as Inv_Rate, sum(qd.qty) as Sales_Qty from Sales_Master qm    inner join Sales_Detail qd on qm.key_pk = qd.key_fk    where  quotation_no is not null group by qm.quotation_no,qm.key_pk,qd.acitno,qd.rate)t2 on t1.key_pk = t2.quotation_no  and t1.acitno=t2.acitno   left join USERS u on u.USERS=t1.users left join USERS au on au.USERS=t1.auth_by inner join ac on ac.code=t1.acode  inner join itemlinked im on im.idno=t1.acitno inner join brand br on im.brnad=br.code   inner join Quotation_Detail qd on qd.key_fk=t1.key_pk and qd.acitno=im.idno";
            return IList_GetDataSet(qu);
        }

        /// <summary>
        /// Lists open arrival lines that still have quantity not yet covered by purchase invoices.
        /// Each row comes with its account title and item id, and the result is returned as the
        /// string from IList_GetTable.
        /// </summary>
        public string PendingArrival()
        {
            string json = "";
            // t1 sums the arrival qty of open arrivals (closed = 0) that have an account. The sum
            // is grouped by arrival, item, part, batch, description and rate. t2 sums purchase qty
            // for each arrival_no and item. A row survives only while Arrival_Qty minus
            // Purchase_Qty is positive. For example, an arrival of 10 with 4 purchased stays as a
            // row, and one with 10 purchased drops out.
            string sp = "  select t1.*,ac.title,t2.key_pk as invoice_key,t2.invoice_no as purchase_no,t2.arrival_no as refno,ISNULL(t2.Purchase_Qty, 0) as Purchase_Qty,im.idno,t1.invdesc as desc1,t1.prtno as partno,t1.bn,t1.rate from(  select qm.key_pk, qm.invoice_no, qm.date, qm.acode, qm.users, qd.acitno,qd.prtno,qd.bn,qd.invdesc,qd.rate, sum(qd.qty) as Arrival_Qty  from Arrivals_Master qm inner join Arrival_Detail qd on qm.key_pk = qd.key_fk  where qm.acode is not null   and qm.closed = 0  group by qm.key_pk,qm.invoice_no,qm.date,qm.acode,qm.users,qm.closed, qd.acitno,qd.prtno,qd.bn,qd.invdesc,qd.rate)t1 left join(  select qm.key_pk, qm.invoice_no, qd.arrival_no, qd.acitno,sum(qd.qty) as Purchase_Qty from Purchase_Master qm  inner join Purchase_Detail qd on qm.key_pk = qd.key_fk  where acode is not null and arrival_no is not null  group by  qm.key_pk,qm.invoice_no, qd.acitno,qd.arrival_no  )t2 on t1.key_pk = t2.arrival_no and t1.acitno=t2.acitno inner join itemlinked im on im.idno = t1.acitno inner join ac on ac.code = t1.acode  where(t1.Arrival_Qty - ISNULL(t2.Purchase_Qty, 0)) > 0 ; ";
            json = IList_GetTable(sp);
            return json;
        }

        /// <summary>
        /// Returns a table with one row holding code, d_limit and Balance for a 'Child' account
        /// that has a non-null debit limit. The code is trimmed and its single quotes are doubled
        /// so it stays inside the SQL string literal.
        /// </summary>
        private DataTable getBalance(string ac)
        {
            // Debits and credits are each summed per account in their own subquery before the
            // join, so each account joins at most one row from each side. Debits of 500 and
            // credits of 200 give a Balance of 300. An account with no ledger rows gets Balance 0.
            string qu = " select  ac.code,ac.d_limit,sum(isnull(dr.debit,0))-sum(isnull(cr.credit,0)) as Balance from  ac  left join(select l.d_acode,sum(ISNULL(d_amt,0)) as debit from Ledger l group by l.d_acode)dr on dr.d_acode=ac.code  left join(select l.c_acode,sum(ISNULL(c_amt,0)) as credit from Ledger l group by l.c_acode)cr on cr.c_acode=ac.code  where ac.type='Child' and d_limit is not null and LTRIM(RTRIM(ac.code))='" + ac.Trim().Replace("'", "''") + "'  group by ac.code,ac.title,ac.d_limit ;";
            DataTable dt = new DataTable();
            try
            {
                // Uses the class-level con, adp and cmd fields, so these objects are shared with
                // the other methods of Service1 that assign them.
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    using (adp = new SqlDataAdapter(qu, con))
                    {
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(dt);
                    }
                }
            }
            catch (SqlException sqlEx)
            {
                // A SQL error is passed to excp and the method still returns dt, which is then
                // empty, or partly filled if Fill failed midway.
                excp(sqlEx.Message);
            }
            finally
            {
                // con is the same field assigned in the using block above, so this check sees the
                // connection after the using has disposed it.
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            return dt;
        }

        /// <summary>
        /// Returns every 'Child' account code and title, ordered by title, when the trimmed token
        /// equals app_key.
        /// </summary>
        public string GetAccount(string token, string json)
        {
            // A wrong token returns the literal string "404" rather than a table, so callers must
            // check for it before parsing the result.
            if (token.Trim() != app_key)
            {
                return "404";
            }
            else
            {
                string sp = "select code,title from ac where type='Child'  order by title";
                return IList_GetTable(sp);
            }
        }
        /// <summary>
        /// Returns the net ledger balance, debit minus credit, of one account as the string from
        /// IList_GetTable.
        /// </summary>
        public string GetBalance(string token,string code)
        {
            string s = "";
            // Any value of zero or less from Authorization is treated as rejection, and the method
            // returns the text "In-Valid".
            int valid = Authorization(token);
            if (valid <= 0)
            {
                s = "In-Valid";
                return s;
            }
            // Doubling single quotes keeps the code inside the quoted SQL literals. A null code
            // concatenates as an empty string in C#, so the query then looks for an account whose
            // trimmed code is empty.
            string safeCode = code == null ? null : code.Replace("'", "''");
            // The query filters Ledger by account before summing debits and credits. Debits of
            // 1000 and credits of 250 give 750. An account with no ledger rows gives 0, and an
            // unknown code gives no row at all.
            string sp = " select isnull(isnull(a.debit,0)-ISNULL(b.credit,0),0) as balance     from ac      left join (select d_acode,sum(isnull(d_amt,0)) as debit from Ledger where rtrim(d_acode)='"+safeCode+"' group by d_acode)a on a.d_acode=ac.code      left join (select c_acode,sum(isnull(c_amt,0)) as credit from Ledger where rtrim(c_acode)='"+safeCode+"' group by c_acode)b      on b.c_acode=ac.code       where  rtrim(ac.code)='"+safeCode+"'";
            return IList_GetTable(sp);
        }
        /// <summary>
        /// Returns idno, partno and linkno for every itemlinked row when the trimmed token equals
        /// app_key, and otherwise returns the string "404".
        /// </summary>
        public string GetProduct(string token)
        {
            if (token.Trim() != app_key)
            {
                return "404";
            }
            else
            {
                string sp = " select idno,partno,linkno from itemlinked;";
                return IList_GetTable(sp);
            }
        }
        /// <summary>
        /// Returns what a client needs to verify one product's stock, as a dataset string. The
        /// product id is an int, so it can be concatenated into the SQL directly.
        /// </summary>
        public string getVerifyStock(int product,string token)
        {
            String json = "";
            int valid = Authorization(token);
            if (valid <= 0)
            {
                json = "In-Valid";
                return json;
            }
            // Computes the stock balance for each warehouse as received minus issued, so a
            // warehouse with rec 50 and iss 20 shows 30. Warehouses with no stock rows for the
            // product do not appear.
            var sp = "select product,st.warehouse,(sum(ISNULL(rec,0))-sum(ISNULL(iss,0))) as Balance from stock st  inner join warehouse wh on wh.id = st.warehouse inner join itemlinked im on im.idno = st.product  where im.idno = " + product +" group by product,st.warehouse  ;";
            // Prepending fixes the order of the result sets: existing verification header and
            // detail rows first, then all warehouses by name, then the per-warehouse balances.
            // Callers that read tables by position depend on this order.
            sp =" select * from godown_verify gd inner join godown_verify_detail gdf on gd.id=gdf.pid where product="+product+" ;  select * from warehouse order by name; "+sp;
            return IList_GetDataSet(sp);
        }

        /// <summary>
        /// Saves a stock verification for one product inside one transaction and returns the header
        /// id as a string, or "0" when nothing was saved. Each warehouse row with a non-zero adjust
        /// or opening quantity becomes a detail row plus a stock movement. The item is then marked
        /// verified and a log entry stores a JSON snapshot of the saved header and details.
        /// </summary>
        public string VerifyStock_Insert(string json)
        {
            JObject jdata = JObject.Parse(json);
            string formDetail = jdata["Child"].ToString();
            // Each row of Child must carry id (the warehouse), stock_qty, adjust_qty, op_qty,
            // remarks, rate and amount, since both loops below read these columns by name.
            DataTable ds = (DataTable)JsonConvert.DeserializeObject(formDetail, (typeof(DataTable)));
            string User = jdata["User"].ToString();
            string System = jdata["System"].ToString();
            string Type = jdata["Type"].ToString();
            string date = jdata["edate"].ToString();
            int product = Convert.ToInt32(jdata["product"].ToString());
            int qty = 0;
            int res = 0;
            int count = 0;
            int log_count = 0;
            // An empty "key" means a new verification. Any other value is the id of an existing
            // godown_verify header that is being re-saved.
            int key = jdata["key"].ToString() == "" ? 0 : Convert.ToInt32(jdata["key"].ToString());
            String log_data = "";
            DataSet head = new DataSet();
            // trans stays null until BeginTransaction runs. The catch block below calls Rollback
            // on it.
            SqlTransaction trans = null;
            #region vs
            String sp_c = " insert into godown_verify_detail(pid,warehouse,stock_qty,adjust_qty,op_qty,rate,amount,remarks) values(@pid,@warehouse,@stock_qty,@adjust_qty,@op_qty,@rate,@amount,@remarks); ";
            String sp_p = " insert into godown_verify(product,edate) values(@product,@edate);select SCOPE_IDENTITY() as code; ";
            String sp_up = " Update godown_verify set edate=@edate where product=@product;";
            String sp_s = "insert into stock(pidno,cidno,edate,refno,estatus,product,description,rec,iss,rate,gross_amount,disc_rate,disc_p,disc,net_amount,warehouse,remarks)   values (@pid,(select SCOPE_IDENTITY()),@edate,@refno,@type,@item,@desc,@rec,@iss,@rate,@amt,@rate,0,0,@amount,@warehouse,@remarks);";
            String sp_h = "select distinct  *  from godown_verify  where product=" + product;
            String sp_l = "select distinct  sd.*  from godown_verify sm inner join godown_verify_detail sd on sm.id=sd.pid where sm.product=" + product;
            // Removes the stock rows written earlier for this type, product and header id,
            // together with that header's detail rows, so that re-saving replaces the old lines
            // instead of adding to them.
            String sp_del_det = " delete from stock where estatus=@type and product=" + product + " and refno=" + key + ";  delete from godown_verify_detail where pid=" + key + ";";
            String sp_iup = "update itemlinked set verified=1 where idno=" + product;
            #endregion
            int rec_qty, iss_qty;
            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    // Every command and adapter on con from here on must be given trans, because
                    // SqlClient refuses to run a command on a connection that has a pending local
                    // transaction unless the command is enlisted in it.
                    trans = con.BeginTransaction();
                    // For a new verification the header is inserted first, so that its id can be
                    // used as pid, refno and pidno in every row written afterwards.
                    if (key == 0)
                    {
                        using (cm = new SqlCommand(sp_p, con, trans))
                        {
                            cm.Parameters.AddWithValue("product", jdata["product"].ToString());
                            cm.Parameters.AddWithValue("edate", jdata["edate"].ToString());
                            // The batch ends with SELECT SCOPE_IDENTITY(), so ExecuteScalar
                            // returns the new header id. count is set to 1 so that the detail step
                            // runs.
                            key = Convert.ToInt32(cm.ExecuteScalar());
                            count = 1;
                        }
                    }
                    else
                    {
                        // For an existing key the header is matched by product, not by id. count
                        // becomes the number of headers updated, and it is 0 when the product has
                        // no header.
                        using (cm = new SqlCommand(sp_up, con, trans))
                        {
                            cm.Parameters.AddWithValue("product", jdata["product"].ToString());
                            cm.Parameters.AddWithValue("edate", jdata["edate"].ToString());
                            count = cm.ExecuteNonQuery();
                        }
                    }
                    // After a new insert this also runs, but there are not yet any rows under the
                    // new id to delete.
                    if (key > 0)
                    {
                        using (cm = new SqlCommand(sp_del_det, con, trans))
                        {
                            cm.Parameters.AddWithValue("type", Type);
                            cm.ExecuteNonQuery();
                        }
                    }
                    // When no header was inserted or updated, the deletes above are rolled back
                    // along with everything else.
                    if (count > 0)
                    {
                        count = 0;
                        #region War-house Wise
                        // Each execution runs the detail insert and then the stock insert as one
                        // batch. In the stock insert, cidno takes SCOPE_IDENTITY(), which links it
                        // to the identity generated by the detail insert just before it in the
                        // same batch.
                        using (cm = new SqlCommand(sp_c + ";" + sp_s, con, trans))
                        {
                            cm.Parameters.Add("pid", SqlDbType.Int);
                            cm.Parameters.Add("edate", SqlDbType.DateTime);
                            cm.Parameters.Add("refno", SqlDbType.Int);
                            cm.Parameters.Add("type", SqlDbType.VarChar);
                            cm.Parameters.Add("item", SqlDbType.Int);
                            cm.Parameters.Add("rate", SqlDbType.Decimal);
                            cm.Parameters.Add("amt", SqlDbType.Decimal);
                            cm.Parameters.Add("disc_rate", SqlDbType.Decimal);
                            cm.Parameters.Add("amount", SqlDbType.Decimal);
                            cm.Parameters.Add("remarks", SqlDbType.VarChar);
                            cm.Parameters.Add("desc", SqlDbType.VarChar);
                            cm.Parameters.Add("rec", SqlDbType.Decimal);
                            cm.Parameters.Add("iss", SqlDbType.Decimal);
                            cm.Parameters.Add("warehouse", SqlDbType.Int);
                            cm.Parameters.Add("stock_qty", SqlDbType.Int);
                            cm.Parameters.Add("adjust_qty", SqlDbType.Int);
                            cm.Parameters.Add("op_qty", SqlDbType.Int);
                            foreach (DataRow r in ds.Rows)
                            {
                                // Rows whose adjustment is zero write nothing in this pass. A row
                                // may still be written in the opening pass below.
                                if (Convert.ToInt32(r["adjust_qty"]) != 0)
                                {
                                    qty = Convert.ToInt32(r["adjust_qty"].ToString());
                                    // A signed quantity is split into a receipt or an issue. For
                                    // example adjust_qty 5 gives rec 5 and iss 0, and -3 gives rec
                                    // 0 and iss 3.
                                    rec_qty = qty>=0 ? qty: 0;
                                    iss_qty = qty < 0 ? qty * -1 : 0;
                                    cm.Parameters["pid"].Value = key;
                                    cm.Parameters["edate"].Value = date;
                                    cm.Parameters["refno"].Value = key;
                                    cm.Parameters["type"].Value = Type;
                                    cm.Parameters["item"].Value = product;
                                    cm.Parameters["rate"].Value = 0;
                                    cm.Parameters["amt"].Value = 0;
                                    cm.Parameters["disc_rate"].Value =0;
                                    cm.Parameters["amount"].Value = 0;
                                    cm.Parameters["remarks"].Value = r["remarks"].ToString();
                                    cm.Parameters["desc"].Value = "ADJUST QTY";
                                    cm.Parameters["rec"].Value = rec_qty;
                                    cm.Parameters["iss"].Value = iss_qty;
                                    // The row's id column supplies the warehouse for both the
                                    // detail row and the stock row.
                                    cm.Parameters["warehouse"].Value = Convert.ToInt32(r["id"]);
                                    cm.Parameters["stock_qty"].Value = Convert.ToInt32(r["stock_qty"]);
                                    cm.Parameters["adjust_qty"].Value = Convert.ToInt32(r["adjust_qty"]);
                                    cm.Parameters["op_qty"].Value = Convert.ToInt32(r["op_qty"]);
                                    // ExecuteNonQuery returns the total rows affected by the whole
                                    // batch, normally 2 per row here: one detail row and one stock
                                    // row.
                                    count += cm.ExecuteNonQuery();
                                }
                            }
                        }
                        // Second pass, for opening quantities. A row with both adjust_qty and
                        // op_qty non-zero therefore produces two detail rows, and each of them
                        // records all three quantities.
                        using (cm = new SqlCommand(sp_c + sp_s, con, trans))
                        {
                            cm.Parameters.Add("pid", SqlDbType.Int);
                            cm.Parameters.Add("warehouse", SqlDbType.Int);
                            cm.Parameters.Add("stock_qty", SqlDbType.Int);
                            cm.Parameters.Add("adjust_qty", SqlDbType.Int);
                            cm.Parameters.Add("op_qty", SqlDbType.Int);
                            cm.Parameters.Add("remarks", SqlDbType.VarChar);
                            cm.Parameters.Add("desc", SqlDbType.VarChar);
                            cm.Parameters.Add("item", SqlDbType.Int);
                            cm.Parameters.Add("rate", SqlDbType.Decimal);
                            cm.Parameters.Add("amt", SqlDbType.Decimal);
                            cm.Parameters.Add("disc_rate", SqlDbType.Decimal);
                            cm.Parameters.Add("amount", SqlDbType.Decimal);
                            cm.Parameters.Add("edate", SqlDbType.DateTime);
                            cm.Parameters.Add("refno", SqlDbType.Int);
                            cm.Parameters.Add("type", SqlDbType.VarChar);
                            cm.Parameters.Add("rec", SqlDbType.Decimal);
                            cm.Parameters.Add("iss", SqlDbType.Decimal);
                            foreach (DataRow r in ds.Rows)
                            {
                                // Only rows with a non-zero op_qty are written here. Negative
                                // values are split into rec and iss the same way as in the
                                // adjustment pass.
                                if (Convert.ToInt32(r["op_qty"].ToString()) != 0)
                                {
                                    qty = Convert.ToInt32(r["op_qty"].ToString());
                                    rec_qty = qty >= 0 ? qty : 0;
                                    iss_qty = qty < 0 ? qty * -1 : 0;
                                    cm.Parameters["pid"].Value = key;
                                    cm.Parameters["warehouse"].Value = Convert.ToInt32(r["id"]);
                                    cm.Parameters["stock_qty"].Value = Convert.ToInt32(r["stock_qty"]);
                                    cm.Parameters["adjust_qty"].Value = Convert.ToInt32(r["adjust_qty"]);
                                    cm.Parameters["op_qty"].Value = Convert.ToInt32(r["op_qty"]);
                                    cm.Parameters["edate"].Value = date;
                                    cm.Parameters["refno"].Value = key;
                                    cm.Parameters["type"].Value = Type;
                                    cm.Parameters["item"].Value = product;
                                    cm.Parameters["remarks"].Value = r["remarks"].ToString();
                                    cm.Parameters["desc"].Value = "OPENING QTY";
                                    cm.Parameters["rec"].Value = rec_qty;
                                    cm.Parameters["iss"].Value = iss_qty;
                                    // Unlike adjustments, which are written with zero rate and
                                    // amount, opening quantities carry the row's rate and amount
                                    // into the stock movement.
                                    cm.Parameters["rate"].Value = Convert.ToDecimal(r["rate"]);
                                    cm.Parameters["amt"].Value = Convert.ToDecimal(r["amount"]);
                                    cm.Parameters["disc_rate"].Value = Convert.ToDecimal(r["rate"]);
                                    cm.Parameters["amount"].Value = Convert.ToDecimal(r["amount"]);
                                    cm.Parameters["warehouse"].Value = Convert.ToInt32(r["id"]);
                                    count += cm.ExecuteNonQuery();
                                }
                            }
                        }
                        #endregion
                        // When every row had zero adjust_qty and zero op_qty, count stays 0. The
                        // transaction is then rolled back and the method returns "0".
                        if (count > 0)
                        {
                            #region Update ItemMaster
                            // Marks the product as verified. VerifyStock_Reset sets this flag back
                            // to 0.
                            using (cm = new SqlCommand(sp_iup, con, trans))
                            {
                                cm.ExecuteNonQuery();
                            }
                            #endregion
                            #region Validate

                            // Reads the product's header and detail rows as they now stand inside
                            // the transaction, naming the two tables Master and Child for the log
                            // snapshot.
                            using (adp = new SqlDataAdapter(sp_h + ";"+sp_l, con))
                            {

                                // The adapter's SelectCommand needs the transaction for the same
                                // reason as the commands above, since it runs on the same
                                // connection.
                                adp.SelectCommand.Transaction = trans;
                                cmd = new SqlCommandBuilder(adp);
                                adp.Fill(head);
                                head.Tables[0].TableName = "Master";
                                head.Tables[1].TableName = "Child";
                            }
                            // The indented JSON of the Master and Child tables is stored in the
                            // Log row as the record of what was saved.
                            log_data = JsonConvert.SerializeObject(head, Newtonsoft.Json.Formatting.Indented);
                            #endregion
                            #region Log Entry

                            // The log row uses the header id as Entry, the request's Type and
                            // User, the System value as s_user, and the server's current time
                            // formatted as text.
                            using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,@type,@edate,@s_user,@l_user,'New Entry',@data)", con, trans))
                            {
                                cm.Parameters.AddWithValue("entry", key);
                                cm.Parameters.AddWithValue("type", Type);
                                cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                cm.Parameters.AddWithValue("s_user", System);
                                cm.Parameters.AddWithValue("l_user", User);
                                cm.Parameters.AddWithValue("data", log_data);
                                log_count = cm.ExecuteNonQuery();
                            }
                            #endregion
                            #region Free Resources
                            // The whole verification is committed only when the log row was
                            // written, and the caller then receives the header id.
                            if (log_count > 0)
                            {
                                trans.Commit();
                                res = key;
                            }
                            else
                            {
                                trans.Rollback();
                                res = 0;
                            }
                            #endregion
                        }
                        else
                        {
                            // This branch is reached when no detail or stock rows were written, so
                            // the header insert or update is undone as well.
                            trans.Rollback();
                            res = 0;
                        }
                    }
                    else
                    {
                        // This branch is reached when the header update matched no rows for the
                        // product.
                        trans.Rollback();
                        res = 0;
                    }
                }
            }
            catch (SqlException sqlEx)
            {
                // Only SqlException is caught here. res keeps 0 and the method returns "0". A
                // conversion error inside the loops is not caught and propagates to the caller.
                excp(sqlEx.Message);
                log_data = sqlEx.Message;
                trans.Rollback();
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            // The result is the header id on success and "0" on any handled failure.
            return res.ToString();
        }

        /// <summary>
        /// Marks a product as verified and writes a log row, both in one transaction, and returns
        /// the count of log rows inserted as a string, that is "1" on success. No token check is
        /// made here.
        /// </summary>
        public string VerifyStock_Update(string json)
        {
            // Every field read below (User, System, Type, edate, product, key) must be present in
            // the JSON, because a missing one makes ToString throw.
            JObject jdata = JObject.Parse(json);
            string User = jdata["User"].ToString();
            string System = jdata["System"].ToString();
            string Type = jdata["Type"].ToString();
            string date = jdata["edate"].ToString();
            int product = Convert.ToInt32(jdata["product"].ToString());
            int key = jdata["key"].ToString() == "" ? 0 : Convert.ToInt32(jdata["key"].ToString());
            string sp_iup = "update itemlinked set verified=1 where idno=" + product;
            SqlTransaction trans = null;
            int count = 0;
            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    trans = con.BeginTransaction();
                    // The verified flag is set before the log insert, so both changes commit
                    // together or not at all.
                    using (cm = new SqlCommand(sp_iup, con, trans)) { cm.ExecuteNonQuery(); }
                    using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,@type,@edate,@s_user,@l_user,'New Entry',' ')", con, trans))
                    {
                        cm.Parameters.AddWithValue("entry", product);
                        cm.Parameters.AddWithValue("type", Type);
                        cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cm.Parameters.AddWithValue("s_user", System);
                        cm.Parameters.AddWithValue("l_user", User);
                        count = cm.ExecuteNonQuery();
                        // When the log insert affects no rows, neither change is committed.
                        // Disposing the connection at the end of the using block then discards the
                        // open transaction.
                        if (count > 0) trans.Commit();
                    }
                }
            }
            catch (SqlException sqlEx)
            {
                excp(sqlEx.Message);
                // trans is null if the SqlException came from Open or BeginTransaction, before any
                // transaction existed.
                trans.Rollback();
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            // Returns "0" when the log insert failed or a SqlException was caught.
            return count.ToString();
        }

        /// <summary>
        /// Removes a product's verification header, its details and its 'VS' stock rows, and clears
        /// the verified flag, logging the removed data. It returns "1" when the batch changed any
        /// rows, "0" when it changed none, and "" on an exception.
        /// </summary>
        public string VerifyStock_Reset(string json)
        {
            JObject jdata = JObject.Parse(json);
            int product = Convert.ToInt32(jdata["product"].ToString());
            string to = jdata["token"].ToString();
            string User = jdata["User"].ToString();
            string System = jdata["System"].ToString();
            // Unlike VerifyStock_Update, this operation requires a token inside the JSON, and it
            // returns "In-Valid" when Authorization gives zero or less.
            int valid = Authorization(to);
            if (valid <= 0)
            {
                json = "In-Valid";
                return json;
            }

            string query = "select id from godown_verify where product=" + product;
            // The verification header id is looked up by product and then used as pid, id and
            // pidno in the delete batch.
            int key = IList_ExecuteScalerValue(query);
            query = "  delete from godown_verify_detail where pid="+key +";";
            query += " delete from godown_verify where id=" + key + ";";
            // Only stock rows tagged 'VS' are removed, so this undoes the stock rows of
            // VerifyStock_Insert only when that call used Type 'VS'.
            query += " delete from stock where estatus='VS' and product=" + product + " and pidno="+key+";";
            query+= " update itemlinked set verified=0 where idno=" + product;
            #region "VALIDATE"
            String sp_h = "select distinct  *  from godown_verify  where product=" + product;
            String sp_l = "select distinct  sd.*  from godown_verify sm inner join godown_verify_detail sd on sm.id=sd.pid where sm.product=" + product;
            String log_data = "";
            DataSet head = new DataSet();
            #endregion
            SqlTransaction trans = null;
            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    trans = con.BeginTransaction();
                    // The snapshot is read before the delete batch runs, so the log keeps the
                    // header and detail rows as they were before removal.
                    using (adp = new SqlDataAdapter(sp_h + ";" + sp_l, con))
                    {
                        adp.SelectCommand.Transaction = trans;
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(head);
                        head.Tables[0].TableName = "Master";
                        head.Tables[1].TableName = "Child";
                    }
                    log_data = JsonConvert.SerializeObject(head, Newtonsoft.Json.Formatting.Indented);
                    using (cm = new SqlCommand(query, con, trans))
                    {
                        // ExecuteNonQuery sums the rows affected by all statements in the batch.
                        // If the product exists in itemlinked, the flag update alone makes this
                        // greater than zero even when there was nothing to delete.
                        if (cm.ExecuteNonQuery() > 0)
                        {
                            // query is reused to carry the result string back to the caller.
                            query = "1";
                            using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,'VS',@edate,@s_user,@l_user,'Modified Entry',@data)", con, trans))
                            {
                                cm.Parameters.AddWithValue("entry", product);
                                cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                cm.Parameters.AddWithValue("s_user", System);
                                cm.Parameters.AddWithValue("l_user", User);
                                cm.Parameters.AddWithValue("data", log_data);
                                cm.ExecuteNonQuery();
                            }
                            trans.Commit();
                        }
                        else
                        {
                            query = "0";
                            trans.Rollback();
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception, not only SQL errors, gives an empty result and a rollback.
                query = "";
                excp(ex.Message);
                trans.Rollback();
            }
            return query;
        }

        /// <summary>
        /// Returns a product's total stock balance, and the quantity issued for it under one
        /// document line, as a dataset string with two result sets.
        /// </summary>
        public string Stock_In_Hand(string json)
        {
            JObject jdata = JObject.Parse(json);
            string token = jdata["token"].ToString();
            string act = jdata["action"].ToString();
            int product = Convert.ToInt32(jdata["product"].ToString());
            // Blank "invoice" or "idno" values become 0, which then match stock rows with refno 0
            // or pidno 0.
            int doc = jdata["invoice"].ToString().Trim() == "" ? 0 : Convert.ToInt32(jdata["invoice"].ToString());
            int sno = jdata["idno"].ToString().Trim() == "" ? 0 : Convert.ToInt32(jdata["idno"].ToString());
            string type = jdata["type"].ToString();
            string pr = "";
            string stk = "";
            // The token is compared with app_key without trimming, unlike GetAccount and
            // GetProduct.
            if (token != app_key)
            {
                json = "In-Valid";
                return json;
            }
            // The balance is taken across all warehouses, for example rec 100 and iss 40 give
            // Balance 60.
            pr = " select im.idno,(sum(ISNULL(rec,0))-sum(ISNULL(iss,0))) as Balance from stock st  inner join itemlinked im on im.idno = st.product  where im.idno = " + product + " group by im.idno ";
            // Sums iss for stock rows whose estatus equals type, refno equals the invoice and
            // pidno equals the idno. The type value has its single quotes doubled.
            stk = " select product,sum(isnull(iss,0)) as remaining from stock where estatus='" + type.Replace("'", "''") + "' and refno=" + doc + " and pidno=" + sno + " and product=" + product + " group by product";
            // The two statements are joined without a semicolon. T-SQL accepts this, and they come
            // back as two result sets, balance first and issued total second.
            return IList_GetDataSet(pr + stk);
            
        }

        /// <summary>
        /// Returns the header and detail lines of one invoice as a table. The master and child
        /// table names come from the request.
        /// </summary>
        public string LedgerInvoice(string json)
        {
            JObject jdata = JObject.Parse(json);
            string token = jdata["token"].ToString();
            int valid = Authorization(token);
            if (valid <= 0)
            {
                json = "In-Valid";
                return json;
            }
            // Table names are stripped of every character other than letters, digits, underscore
            // and dot, so "dbo.Sales Master" becomes "dbo.SalesMaster". A line's own warehouse is
            // used when present, and otherwise the header warehouse is used.
            string sp = " select distinct  sm.key_pk,sm.clkdate,sm.days,sm.duedate,sm.dscr_p as inv_disc,sm.disc as inv_disc_amt, case when sd.line_warehouse is null then sm.warehouse else sd.line_warehouse end as warehouse,sm.mrdminv_no,sm.invtype,sm.invoice_no,sm.acode,sm.prtclar,sm.expmnininv,sm.courier,sm.gstp,sm.gsta,sm.itp,sm.ita,sm.o_chgs,sm.prtclar,sm.sglc,sm.auth_by,sm.quotation_no,sm.collection,sm.balance,sm.closed,sd.citmno,sd.prtno,sd.bn " +
                         ",sd.key_fk,sd.key_pk as sn,sd.vndrcd,sd.acitno,sd.invdesc,sd.subdesc,sd.qty,sd.rate,sd.amt,sd.dscrate,sd.disc,sd.dscr_p,sd.ntamt,sd.line_warehouse from " + Regex.Replace(jdata["Master"].ToString(), @"[^\w.]", "") + " sm inner join " + Regex.Replace(jdata["Child"].ToString(), @"[^\w.]", "") + " sd on sm.key_pk=sd.key_fk " +
                          " where  sm.invoice_no=@invoice_no order by sn;";
            // invoice_no is passed as a parameter rather than concatenated into the text. Lines
            // are ordered by the detail key.
            return IList_GetTable(sp, new SqlParameter("@invoice_no", jdata["invoice_no"].ToString()));
            
        }
        /// <summary>
        /// Returns every account with its debit limit and net ledger position, plus the length of
        /// the longest account title, as a dataset string.
        /// </summary>
        public string LedgerDropDown(string token)
        {
            int valid = Authorization(token);
            if (valid <= 0)
            {
                return "In-Valid";
            }
            // Debit and credit totals per account are unioned, and the right join keeps accounts
            // that have no ledger rows, which get null in both columns. A net of zero or more goes
            // to Debit, and a negative net goes to Credit as a positive number. Debits of 300 and
            // credits of 500 give Credit 200 and Debit null.
            string sp = "select ac.code,ac.title,ac.d_limit,"+
                "  case when (sum(debit)-sum(credit))>=0 then sum(debit)-sum(credit) end as Debit,"+
                "  case when (sum(debit)-sum(credit))<0 then (sum(debit)-sum(credit))*-1 end as Credit"+
                " from (select d_acode as acode,sum(isnull(d_amt,0)) as debit,null as credit"+
                " from Ledger group by d_acode union all  select c_acode as acode,null as debit,sum(isnull(c_amt,0))"+ 
                " as credit from Ledger group by c_acode ) a right join ac on ac.code=a.acode group by ac.code,ac.title,ac.d_limit order by ac.title;";
            // The second result set has one row holding the largest LEN(title), which T-SQL
            // computes without counting trailing spaces.
            sp += " select top 1 LEN(title) lenth from ac order by lenth desc;";
            return IList_GetDataSet(sp);
            
        }
    }
}
