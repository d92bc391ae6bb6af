/*
 * Reads, deletes and inserts orders kept as a master row in OrderMaster plus line rows in
 * order_detail, and builds the lookup lists an order form needs. Callers pass a type code and a
 * JSON string. The public methods parse the JSON, choose a query by type, and hand the SQL text to
 * IList_GetTable or IList_GetDataSet, which return JSON. Order_Delete and IInventory_Order_Insert
 * use the shared con, cm and adp fields. Each runs its writes and a Log insert in one
 * SqlTransaction, so the audit row and the data change commit or roll back together.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        /// <summary>
        /// Only type "CO" produces output; any other type returns an empty string. The JSON needs a
        /// lowercase "type" key, which picks the query in GetQuery, and a capitalised "Entry" key,
        /// which GetQuery reads. With type "CO" and an empty json, json_Object stays null and the
        /// indexer throws.
        /// </summary>
        public string IInventory_GetEntry(string type, string json)
        {
            JObject json_Object = null;
            string result = "";
            string query = "";

            if (json != string.Empty)
            {
                json_Object = JObject.Parse(json);
            }
            if (type == "CO")
            {
                query = GetQuery(json_Object["type"].ToString(), json_Object);
                result = IList_GetTable(query);
            }

            return result;
        }

        /// <summary>
        /// Returns the deleted entry number, or 0 when the type is not "CO" or nothing was deleted.
        /// The JSON keys here are all lowercase: entry, type, user, system.
        /// </summary>
        public int IInventory_Delete(string type, string json)
        {
            JObject json_Object = null;

            if (json != string.Empty)
            {
                json_Object = JObject.Parse(json);
            }
            int result = 0;

            if (type == "CO")
            {
                // "user" is passed as UserName and "system" as System; both end up in the Log row.
                result = Order_Delete(Convert.ToInt32(json_Object["entry"].ToString()), json_Object["type"].ToString(), json_Object["user"].ToString(), json_Object["system"].ToString());

            }
            return result;

        }

        /// <summary>
        /// Only "CO Entry" is recognised; any other type yields an empty query string. Entry goes
        /// through Convert.ToInt32 first, so a non-numeric value throws FormatException before any
        /// SQL is built.
        /// </summary>
        private string GetQuery(string type, JObject json_Object)
        {

            string res = "";

            if (type == "CO Entry")
            {
                // trade is pcs_box * to_pcs * qty, rounded to whole units and then cast to two
                // decimals; for example 12 * 2.5 * 3 = 90 gives 90.00. The inner join on product
                // drops any detail line whose pcode has no product row.
                res = " Select  om.zone,om.supervisor,om.saleman,om.town,om.customer,om.remarks,om.transport,om.com,om.extfreight,om.bilty,om.posted,om.edate,od.*, cast( round(od.pcs_box*od.to_pcs*od.qty,0) as decimal(10,2)) as trade " +
                               ",om.refno,isnull(od.com,0) as comrate,isnull(od.to_target,0) as totarget,om.warehouse" +
                                " from OrderMaster om " +
                                " inner join order_detail od on om.Entry=od.MEntry inner join product p on p.code=od.pcode" +
                                " Where om.estatus='CO' and  " +
                                         "om.Entry=" + Convert.ToInt32(json_Object["Entry"].ToString()) + " order by od.id";


            }

                return res;
        }

        /// <summary>
        /// Snapshots the order, writes that snapshot to Log, and then deletes the detail rows and
        /// master row, in that order. The snapshot read runs before BeginTransaction. Only the log
        /// insert and the deletes share the transaction.
        /// </summary>
        public int Order_Delete(int entry, string type, string UserName, string System)
        {
            int result = 0;
            // The batch returns two result sets: the master row, then its detail rows. Both use an
            // inner join, so an entry with no detail lines gives two empty tables.
            string query = "select distinct om.* from OrderMaster om,order_detail od where om.Entry=od.Mentry and om.Entry=" + entry;
            query += ";Select od.* from OrderMaster om,order_detail od where om.Entry=od.Mentry and om.Entry=" + entry;

            // Detail rows are removed before the master row. ExecuteNonQuery on this batch returns
            // the rows affected by both statements added together.
            string query2 = "DELETE  FROM order_detail WHERE Mentry=" + entry + "; DELETE FROM OrderMaster where Entry=" + entry;


            SqlTransaction trans = null;
            string result_string = "";
            DataSet res_ds = new DataSet();

            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    using (adp = new SqlDataAdapter(query, con))
                    {
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(res_ds);

                        // The Log data is a JSON object whose order_m and od values are themselves
                        // JSON strings (serialised twice), one per table.
                        result_string = JsonConvert.SerializeObject(res_ds.Tables[0]);
                        var t = new { order_m = result_string, od = JsonConvert.SerializeObject(res_ds.Tables[1]) };
                        result_string = JsonConvert.SerializeObject(t);
                    }

                    trans = con.BeginTransaction();

                    using (cm = new SqlCommand("Insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(" + entry + ",@type,'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',@s_user,@l_user,'Delete Entry',@data)", con, trans))
                    {
                        cm.Parameters.AddWithValue("@type", type ?? "");
                        cm.Parameters.AddWithValue("@s_user", System ?? "");
                        cm.Parameters.AddWithValue("@l_user", UserName ?? "");
                        cm.Parameters.AddWithValue("@data", result_string ?? "");
                        cm.ExecuteNonQuery();
                    }
                    using (cm = new SqlCommand(query2, con, trans))
                    {
                        int res = cm.ExecuteNonQuery();
                        // A count of zero means neither table held the entry. The rollback then
                        // also removes the Log row written just above, so no audit row is kept for
                        // a delete that did nothing.
                        if (res > 0)
                        {
                            trans.Commit();
                            result = entry;
                        }
                        else
                        {
                            trans.Rollback();
                            result = 0;
                        }
                    }
                }

            }
            catch (SqlException ex)
            {
                
                // Only SqlException is caught here. result keeps its value of 0, and any other
                // exception type propagates to the caller.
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
        /// Cascading lookup for the order form. Each positive argument runs its own query and
        /// overwrites jsonResults, so only the last positive argument in the order zone,
        /// supervisor, saleman, town, customer decides the result. For example, zone=3 and
        /// supervisor=5 with the rest 0 returns the salesmen of supervisor 5. All zeros return an
        /// empty string.
        /// </summary>
        public string IList_Supervisor(int zone, int supervisor, int saleman, int town,int customer,int transport)
        {
            string query = "";

            string jsonResults = "";
            if (zone > 0)
            {
                query = "select * from SUPERVISOR where active=1 and  City=" + zone;
                jsonResults = IList_GetTable(query);
            }

            if (supervisor > 0)
            {
                query = "select * from So where so.active=1 and SO.SUPERVISOR=" + supervisor;
                jsonResults = IList_GetTable(query);
                    }

            // Returns the distinct active towns that hold accounts assigned to this salesman.
            if (saleman > 0)
            {
                query = "select distinct t.CODE as CODE,t.NAME from ac a" +
                        " inner join TOWN t on t.CODE=a.TOWN " +
                " inner join SO on so.CODE=a.SO where a.SO is not null and t.ACTIVE=1 and so.code=" + saleman + " order by t.NAME";
                jsonResults = IList_GetTable(query);
            }
            if (town > 0)
            {
                // The town branch also filters on saleman, so it expects saleman to be set as
                // well. It leaves out any account whose acode appears as a SOUL value in ac.
                query = "select distinct a.acode,a.TITLE from ac a" +
                        " inner join TOWN t on t.CODE=a.TOWN  " +
                        " inner join SO on so.CODE=a.SO where a.ACTIVE=1 and so.code=" + saleman + " and t.code=" + town +
                        "  and a.acode not in(select SOUL from ac where SOUL is not null) order by a.title;";
                // A second result set lists transporters with a TRANS_PROFILE for the town, which
                // is why this branch calls IList_GetDataSet instead of IList_GetTable.
                query += ";select distinct t.CODE,t.NAME from TRANSPORT t inner join TRANS_PROFILE tp on t.CODE=tp.TRANS_CODE ";
                query = query + " where TOWN_CODE=" + town;
                jsonResults = IList_GetDataSet(query);
            }
            if (customer > 0)
            {
                // Lists the rate-list lines for the customer's rate list, with product and unit
                // details. The left join picks the freight rate for the given town, transport and
                // unit size; when no profile matches, freight is null and the line is still
                // returned.
                query = " select distinct isnull(ac.COM,0) as bill_com,ac.RATELIST,p.code as pcode,p.NAME,u.Code as Ucode,u.Qty,rd.Pcs,rd.rate as [PCS RATE],p.UNIT,rd.TO_RATE as[T.O],rd.TARG as[SCH QTY],rd.Discount ,RD.SCHEME,isnull(rd.com ,0) as com,isnull(to_target ,0) as to_target,u.bag,tr.RATE as freight ";
                query += "  from ac inner join RATELIST rl on rl.CODE=ac.RATELIST inner join RATEDETAIL rd on rd.RateList=rl.CODE inner join PRODUCT p on p.CODE=rd.PCODE  inner join Units u on u.Code=rd.Units  ";
                query = query + " left join TRANS_PROFILE tr on tr.TOWN_CODE=" + town + " and tr.TRANS_CODE=" + transport + " and tr.SIZE=u.Code where ac.acode=" + customer;

                jsonResults = IList_GetTable(query);
            }
            return jsonResults;
        }

        /// <summary>
        /// For types CO, DC and SV, this sends one batch that returns ten result sets in a fixed
        /// order: cities, supervisors, salesmen, towns, customers, type-1 products, units,
        /// transporters, entries of this type that have detail lines, and warehouses. Callers read
        /// the sets by position, so reordering the concatenation changes what each index means. Any
        /// other type passes an empty query.
        /// </summary>
        public string Order_Load(string type)
        {

            string qry = "";
            if (type == "CO" || type == "DC" || type == "SV")
            {
                string query = " select C.CODE,C.NAME  from CITY C order by Name;";
                string query1 = "select i.CODE,i.NAME,i.City from SUPERVISOR i  order by Name;";
                string query2 = "select i.CODE,i.NAME,i.SUPERVISOR from SO i  order by Name;";
                string query3 = "select CODE,NAME from TOWN ORDER BY NAME";
                string query4 = " select i.acode,i.TITLE,i.TOWN,t.NAME,i.SO,i.RATELIST,i.Soul,i.Com from AC i,town t  where   t.CODE=i.TOWN order by TITLE;";
                string query5 = " select p.CODE,p.NAME,p.UNIT,p.QTY from PRODUCT p where p.TYPE=1 order by name;";
                string query6 = "Select code,qty from units;" +
                                  "select CODE,NAME from TRANSPORT ORDER BY NAME;";
                // Only entries that have at least one order_detail row are listed, because of the
                // join with od.
                string query8 = " select distinct om.entry from OrderMaster om,order_detail od where om.Entry=od.MEntry and om.estatus='" + type + "' order by om.Entry;";
                string query10 = " Select Code,Name from warehouse Order By Name;";

                qry = query + query1 + query2 + query3 + query4 + query5 + query6 + query8 + query10;
            }
            
            return IList_GetDataSet(qry);

        }

        /// <summary>
        /// Inserts one order inside a single transaction: it reads the next Ledger entry number,
        /// inserts the master row, inserts each child line, and then writes a Log row. It commits
        /// only if at least one child row and the log row were written. The return value is the
        /// JSON list of SV entries on success, the SqlException message on a database error, and
        /// otherwise an empty string.
        /// </summary>
        public string IInventory_Order_Insert(string type, string json)
        {
            JObject json_Object = JObject.Parse(json);
            // The "Child" array becomes a DataTable whose columns come from the JSON property
            // names. The loop below reads those columns by name, so each line must carry every
            // field it uses.
            DataTable dt_child = (DataTable)JsonConvert.DeserializeObject(json_Object["Child"].ToString(), (typeof(DataTable)));
            int result = 0, RowsAffected_child = 0, RowsAffected_log = 0, master_entry = 0, led_ent_no = 0;

            int customer = Convert.ToInt32(json_Object["Customer"].ToString());
            string err_msg = "";
            SqlTransaction trans = null;
            //START TRANSACTION
            string empty_entry_query = "select TOP 1 Entry+1 from Log where type=@type ORDER BY Entry DESC";

            string query_child = "insert into order_detail(Mentry,pcode,bag,ucode,qty,dozen,pcs_rate,pcs_box,unit,scheme,targ,to_pcs,disc,urate,sch_pcs,total_pcs,less,com,to_target)" +
                                    " values(@entry,@pcode,@bag,@ucode,@qty,@dozen,@prate,@pbox,@unit,@scheme,@targ,@to_pcs,@disc,@URate,@sch_pcs,@total_pcs,@less,@com,@to_target)";

            // The INSERT is followed by SELECT SCOPE_IDENTITY() in the same batch, so
            // ExecuteScalar returns the new master identity for this scope.
            string query_master = "insert into ordermaster(zone,supervisor,saleman,town,customer,transport,warehouse,com,amount,remarks,estatus,edate,sysdate,freight,extfreight,bilty,comamount,Posted,RefNo,entry2) " +
                " values";

            string query_values = " (@zone,@supervisor,@so,@town,@cus,@trans,@warehouse,@com,@amt,@remarks,@estatus,@edate,@sysdate,@freight,@ext,@bilty,@comamount,@posted,@ref,@entry); SELECT SCOPE_IDENTITY() AS CODE";
            string query = query_master + query_values;
            

            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    trans = con.BeginTransaction();


                    using (cm = new SqlCommand(empty_entry_query, con, trans))
                    {
                        cm.Parameters.AddWithValue("@type", Convert.ToString(json_Object["estatus"]));
                        master_entry = Convert.ToInt32(cm.ExecuteScalar());
                    }

                    // Next ledger number = highest entryno + 1; for example, a top value of 41
                    // gives 42. On an empty Ledger, ExecuteScalar returns null and Convert.ToInt32
                    // turns it into 0. The value is stored in ordermaster.entry2.
                    using (cm = new SqlCommand("select top 1 isnull(entryno,0)+1 from Ledger order by entryno desc", con, trans))
                    {
                        led_ent_no = Convert.ToInt32(cm.ExecuteScalar());
                    }


                    using (cm = new SqlCommand(query, con, trans))
                    {
                        // Numeric fields are converted to numbers and then back to strings. A
                        // non-numeric value throws FormatException here, inside the try but
                        // outside the SqlException catch.
                        cm.Parameters.AddWithValue("Zone", Convert.ToInt32(json_Object["Zone"]).ToString());
                        cm.Parameters.AddWithValue("Supervisor", Convert.ToInt32(json_Object["Supervisor"]).ToString());
                        cm.Parameters.AddWithValue("so", Convert.ToInt32(json_Object["Saleman"]).ToString());
                        cm.Parameters.AddWithValue("town", Convert.ToInt32(json_Object["Town"]).ToString());
                        cm.Parameters.AddWithValue("cus", Convert.ToInt32(json_Object["Customer"]).ToString());
                        // A Transport of -1 is stored as NULL; any other value, such as 4, is
                        // stored as "4". ChallanNo follows the same -1-to-NULL rule for RefNo.
                        cm.Parameters.AddWithValue("trans", (Convert.ToInt32(json_Object["Transport"])) != -1 ? (object)Convert.ToInt32(json_Object["Transport"]).ToString() : System.DBNull.Value);
                        cm.Parameters.AddWithValue("warehouse", Convert.ToInt32(json_Object["Warehouse"].ToString()));
                        cm.Parameters.AddWithValue("com", Convert.ToDecimal(json_Object["com"]).ToString());
                        cm.Parameters.AddWithValue("comamount", Convert.ToDecimal(json_Object["Com_Amount"]).ToString());
                        cm.Parameters.AddWithValue("freight", Convert.ToDecimal(json_Object["freight"]).ToString());
                        cm.Parameters.AddWithValue("ext", Convert.ToDecimal(json_Object["extfreight"]).ToString());
                        cm.Parameters.AddWithValue("bilty", json_Object["Bilty"].ToString());
                        cm.Parameters.AddWithValue("amt", Convert.ToDecimal(json_Object["NetAmount"]).ToString());
                        cm.Parameters.AddWithValue("remarks", json_Object["Remarks"].ToString());
                        cm.Parameters.AddWithValue("estatus", json_Object["Estatus"].ToString());
                        cm.Parameters.AddWithValue("edate", json_Object["Edate"].ToString());
                        cm.Parameters.AddWithValue("sysdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cm.Parameters.AddWithValue("posted", Convert.ToInt32(json_Object["Posted"]).ToString());
                        cm.Parameters.AddWithValue("ref", (Convert.ToInt32(json_Object["ChallanNo"])) != -1 ? (object)Convert.ToInt32(json_Object["ChallanNo"].ToString()).ToString() : System.DBNull.Value);
                        cm.Parameters.AddWithValue("entry", led_ent_no);

                        // master_entry now holds the identity of the new master row, which the
                        // child rows and the Log row use as their reference.
                        master_entry = Convert.ToInt32(cm.ExecuteScalar());
                    }

                    if (master_entry > 0)
                    {
                        using (cm = new SqlCommand(query_child, con, trans))
                        {
                            // The parameters are created once and then addressed by index 0 to 18
                            // in the loop, so the order of these Add calls must match the indexes
                            // used below.
                            cm.Parameters.Add("entry", System.Data.SqlDbType.Int);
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

                            foreach (DataRow row in dt_child.Rows)
                            {
                                cm.Parameters[0].Value = master_entry;
                                cm.Parameters[1].Value = Convert.ToInt32(row["pcode"]);
                                cm.Parameters[2].Value = Convert.ToInt32(row["bag"]);
                                cm.Parameters[3].Value = Convert.ToInt32(row["ucode"]);
                                cm.Parameters[4].Value = Convert.ToInt32(row["qty"]);
                                cm.Parameters[5].Value = Convert.ToInt32(row["dozen"]);
                                cm.Parameters[6].Value = Convert.ToDecimal(row["prate"]);
                                cm.Parameters[7].Value = Convert.ToInt32(row["pbox"]);
                                cm.Parameters[8].Value = row["unit"];
                                cm.Parameters[9].Value = Convert.ToInt32(row["scheme"]);
                                cm.Parameters[10].Value = Convert.ToInt32(row["targ"]);
                                cm.Parameters[11].Value = Convert.ToDecimal(row["to_pcs"]);
                                cm.Parameters[12].Value = Convert.ToDecimal(row["disc"]);
                                cm.Parameters[13].Value = Convert.ToDecimal(row["URate"]);
                                cm.Parameters[14].Value = Convert.ToInt32(row["sch_pcs"]);
                                cm.Parameters[15].Value = Convert.ToDecimal(row["total_pcs"]);
                                // less is always written as NULL. com and to_target are passed
                                // through as the raw DataRow values, without conversion.
                                cm.Parameters[16].Value = System.DBNull.Value;
                                cm.Parameters[17].Value = row["com"];
                                cm.Parameters[18].Value = row["to_target"];
                                // The affected-row counts are summed across lines. A Child array
                                // with no rows leaves the sum at 0, which rolls the whole order
                                // back, so an order without lines is never saved.
                                RowsAffected_child += cm.ExecuteNonQuery();

                            }
                        }
                        if (RowsAffected_child > 0)
                        {
                            // The Log type is the fixed literal 'SV' whatever the type argument
                            // is. The data column receives the request JSON unchanged.
                            using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(" + master_entry + ",'SV','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',@s_user,@l_user,'New Entry',@data)", con, trans))
                            {
                                cm.Parameters.AddWithValue("@s_user", Convert.ToString(json_Object["s_user"]));
                                cm.Parameters.AddWithValue("@l_user", Convert.ToString(json_Object["l_user"]));
                                cm.Parameters.AddWithValue("@data", json ?? "");

                                RowsAffected_log = cm.ExecuteNonQuery();
                            }
                            // Committing only after the log insert succeeds keeps every saved
                            // order paired with its 'New Entry' audit row.
                            if (RowsAffected_log > 0)
                            {
                                trans.Commit();

                                result = master_entry;
                            }
                            else
                            {

                                trans.Rollback();
                                result = 0;
                            }

                        }
                        else
                        {

                            trans.Rollback();
                            result = 0;
                        }

                    }
                    else
                    {

                        trans.Rollback();
                        result = 0;
                    }
                }

            }
            catch (SqlException ex)
            {
                // On a database error, the message is both passed to excp and returned to the
                // caller, and the open transaction is rolled back.
                excp(ex.Message);
                err_msg = ex.Message;
                            trans.Rollback();
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            // After a successful save, the caller gets the refreshed list of SV entries that have
            // detail lines, not the new entry number.
            if (result > 0)
            {
                string qry = " select distinct om.entry from OrderMaster om,order_detail od where om.Entry=od.MEntry and om.estatus='SV' order by om.Entry;";
                err_msg = IList_GetTable(qry);
                
            }
            //END TRANSACTION
            return err_msg;
        }

    }
}
