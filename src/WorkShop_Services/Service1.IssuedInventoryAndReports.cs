/*
 * Edits and deletes tool-issue entries, prints one issue, and builds tool-issue, tool-stock and
 * vehicle-inspection reports from SQL Server. Each method parses a JSON request and checks its
 * token against app_key before touching the database, returning "404" (or 404) on a mismatch. The
 * update and delete methods each run in one SqlTransaction: they capture the entry's current
 * master and detail rows as JSON, change the master, detail and inventory_stock tables, and write
 * a Log row, committing or rolling back as a unit. The report methods start a WHERE clause with an
 * always-true predicate, append optional filters, and pass the SQL to IList_GetTable or
 * IList_GetDataSet. The stock rows that the update writes are the rows Tools_Stock later sums into
 * each tool's balance.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Linq.Expressions;
using global::System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.OleDb;
using System.Text.RegularExpressions;

namespace WorkShop_Services
{
    // NOTE: You can use the "Rename" command on the "Refactor" menu to change the class name "Service1" in both code and config file together.

    public partial class Service1 : IService1
    {
        /// <summary>
        /// Replaces an existing issue entry in one transaction: snapshot the old rows, update the
        /// master row, delete the entry's detail and stock rows, reinsert both from Child, then log
        /// the snapshot. It returns key as text on commit, and "0" on a rollback or a SqlException.
        /// </summary>
        public string Inventory_Issued_Update(string json)
        {
            JObject jObject = JObject.Parse(json);

            string token = jObject["token"].ToString();
            // The token is compared untrimmed here, while the delete and report methods trim it
            // first, so trailing spaces give "404" only in this method.
            if (token != app_key)
            {
                return "404";
            }
            string child = jObject["Child"].ToString();
            // Child is a JSON array whose rows must carry the sno, item, partno, desc, issued_qty,
            // return_qty, loss_qty and balance_qty columns that the insert loop reads.
            DataTable child_table = (DataTable)JsonConvert.DeserializeObject(child, typeof(DataTable));
            string user = jObject["User"].ToString();
            string userid = jObject["UserId"].ToString();
            string system = jObject["System"].ToString();
            int key = Convert.ToInt32(jObject["key"].ToString());
            string type = jObject["Type"].ToString();
            string edate = jObject["edate"].ToString();
            int result = 0;
            int affected_rows = 0;
            int log_rows = 0;
            int l_no = 0;
            int inv = Convert.ToInt32(jObject["inv"].ToString());
            string msg = "";
            DataSet dataSet = new DataSet();
            SqlTransaction Tran = null;
            // The master and detail table names come from the request; the regex drops every
            // character that is not a letter, digit, underscore or dot, so "dbo.Issued; x" becomes
            // "dbo.Issuedx".
            string update_master = "  Update " + Regex.Replace(Convert.ToString(jObject["Master"]), @"[^\w.]", "") + " set invtype=@invtype,clkdate=@edate,date=@edate,employee=@employee,prtclar=@remarks  where key_pk=@key_pk";
            string query_detail = " insert into " + Regex.Replace(Convert.ToString(jObject["Detail"]), @"[^\w.]", "") + "(key_fk,citmno,acitno,prtno,invdesc,issued_qty,return_qty,loss_qty,balance_qty) "
            + "values  (@key,@sno,@item,@partno,@desc,@issued_qty,@return_qty,@loss_qty,@balance_qty)"
            ;
            // Because this insert runs in the same batch as the detail insert, SCOPE_IDENTITY()
            // gives cidno the identity just generated for that detail row. The returned quantity
            // is stored as rec, the issued quantity as iss and the lost quantity as damage.
            string query_stock = "insert into inventory_stock(pidno,cidno,edate,refno,estatus,product,description,rec,iss,damage,employees)   values (@key,(select SCOPE_IDENTITY()),@edate,@refno,@type,@item,@desc,@return_qty,@issued_qty,@loss_qty,@employees)";
            // The inner join keeps only masters that have at least one detail row. Distinct
            // collapses the copy of the master that the join makes for each detail line.
            string master = "select distinct  sm.*  from " + Regex.Replace(Convert.ToString(jObject["Master"]), @"[^\w.]", "") + " sm inner join " + Regex.Replace(Convert.ToString(jObject["Detail"]), @"[^\w.]", "") + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key + "";
            string detail = "select distinct  sd.*  from " + Regex.Replace(Convert.ToString(jObject["Master"]), @"[^\w.]", "") + " sm inner join " + Regex.Replace(Convert.ToString(jObject["Detail"]), @"[^\w.]", "") + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key + "";
            string delete_detail = "Delete from " + Regex.Replace(Convert.ToString(jObject["Detail"]), @"[^\w.]", "") + " where key_fk=" + key + ";";
            // Stock rows are matched on type, key and inv together, so only the stock written for
            // this issue entry is removed.
            string delete_stock = "Delete from inventory_stock where estatus=@type and pidno=" + key + " and refno=" + Convert.ToInt32(jObject["inv"].ToString()) + ";";
            // Both deletes run as one batch that shares the @type parameter.
            string update_detail = delete_detail + delete_stock;
            DataTable _table = new DataTable();
            string remarks = jObject["remarks"].ToString().Trim();
            int employeeid = 0;

            try
            {
                using (con = new SqlConnection(cs))
                {

                    con.Open();
                    Tran = con.BeginTransaction();

                    // Both selects run as one batch, so Fill yields two tables. They are renamed
                    // Master and Child before serialization.
                    using (adp = new SqlDataAdapter(master + ";" + detail, con))
                    {
                        adp.SelectCommand.Transaction = Tran;
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(dataSet);
                        dataSet.Tables[0].TableName = "Master";
                        dataSet.Tables[1].TableName = "Child";
                    }
                    // The snapshot is serialized before any change, so the Log row records the
                    // entry as it was before this modification.
                    string ldata = JsonConvert.SerializeObject(dataSet, Formatting.Indented);

                    // Reads the highest entryno for this type, reference and key. With no matching
                    // row ExecuteScalar returns null, and Convert.ToInt32 turns that into 0.
                    cm = new SqlCommand("select top 1 isnull(entryno,0) from Ledger where type=@type and ref='" + inv + "' and pidno=" + key + " order by entryno desc;", con, Tran);
                    cm.Parameters.AddWithValue("type", type);
                    l_no = Convert.ToInt32(cm.ExecuteScalar());

                    // Only the row whose key_pk equals key is updated. Zero affected rows means
                    // the entry does not exist, and the whole transaction is rolled back.
                    cm = new SqlCommand(update_master, con, Tran);
                    cm.Parameters.AddWithValue("key_pk", key);
                    cm.Parameters.AddWithValue("userno", jObject["UserId"].ToString());
                    cm.Parameters.AddWithValue("invtype", jObject["invtype"].ToString());
                    cm.Parameters.AddWithValue("edate", jObject["edate"].ToString());
                    cm.Parameters.AddWithValue("date", jObject["edate"].ToString());
                    cm.Parameters.AddWithValue("invoice", inv);
                    cm.Parameters.AddWithValue("remarks", jObject["remarks"].ToString());
                    cm.Parameters.AddWithValue("employee", jObject["employee"].ToString());
                    // employee must be integer text because it is stored in each stock row's
                    // employees column. Non-numeric text throws a FormatException, which the
                    // SqlException handler does not catch.
                    employeeid = Convert.ToInt32(jObject["employee"].ToString());
                    affected_rows = cm.ExecuteNonQuery();
                    if (affected_rows > 0)
                    {
                        // The old detail and stock rows are removed before reinsertion, so the
                        // entry's lines are replaced rather than appended.
                        cm = new SqlCommand(update_detail, con, Tran);
                        cm.Parameters.AddWithValue("type", type);
                        cm.ExecuteNonQuery();
                        // One command is reused for every row: its parameters are declared once
                        // with SQL types, and only their values change in each pass.
                        cm = new SqlCommand(query_detail + ";" + query_stock, con, Tran);
                        cm.Parameters.Add("key", SqlDbType.Int);
                        cm.Parameters.Add("sno", SqlDbType.Int);
                        cm.Parameters.Add("item", SqlDbType.Int);
                        cm.Parameters.Add("partno", SqlDbType.VarChar);
                        cm.Parameters.Add("desc", SqlDbType.VarChar);
                        cm.Parameters.Add("issued_qty", SqlDbType.Decimal);
                        cm.Parameters.Add("return_qty", SqlDbType.Decimal);
                        cm.Parameters.Add("loss_qty", SqlDbType.Decimal);
                        cm.Parameters.Add("balance_qty", SqlDbType.Decimal);
                        cm.Parameters.Add("edate", SqlDbType.DateTime);
                        cm.Parameters.Add("refno", SqlDbType.Int);
                        cm.Parameters.Add("type", SqlDbType.VarChar);
                        cm.Parameters.Add("employees", SqlDbType.Int);
                        // Each Child row yields one detail row and one stock row. With an empty
                        // Child the loop is skipped and the entry is left with no lines, yet the
                        // commit still follows.
                        foreach (DataRow row in child_table.Rows)
                        {

                            cm.Parameters["key"].Value = key;
                            cm.Parameters["sno"].Value = Convert.ToInt32(row["sno"]);
                            cm.Parameters["item"].Value = Convert.ToInt32(row["item"]);
                            cm.Parameters["partno"].Value = Convert.ToString(row["partno"]);
                            cm.Parameters["desc"].Value = Convert.ToString(row["desc"]);
                            cm.Parameters["issued_qty"].Value = Convert.ToDecimal(row["issued_qty"]);
                            cm.Parameters["return_qty"].Value = Convert.ToDecimal(row["return_qty"]);
                            cm.Parameters["loss_qty"].Value = Convert.ToDecimal(row["loss_qty"]);
                            cm.Parameters["balance_qty"].Value = Convert.ToDecimal(row["balance_qty"]);
                            cm.Parameters["edate"].Value = edate;
                            cm.Parameters["refno"].Value = inv;
                            cm.Parameters["type"].Value = type;
                            cm.Parameters["employees"].Value = employeeid;

                            // ExecuteNonQuery on the two-statement batch returns the rows affected
                            // by both inserts, normally 2 for each Child row.
                            affected_rows = affected_rows + cm.ExecuteNonQuery();
                        }
                        // affected_rows already holds the positive master-update count, so this
                        // branch is taken whenever the loop finishes without an exception.
                        if (affected_rows > 0)
                        {
                            // Entry holds the issue number inv, edate is the server's local time
                            // at the moment of the change, and data holds the pre-change snapshot.
                            cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(" + inv + ",@type,'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',@s_user,@l_user,'Modified Entry',@data,@users_id)", con, Tran);
                            cm.Parameters.AddWithValue("type", type);
                            cm.Parameters.AddWithValue("s_user", system);
                            cm.Parameters.AddWithValue("l_user", user);
                            cm.Parameters.AddWithValue("data", ldata);
                            cm.Parameters.AddWithValue("users_id", userid);
                            log_rows = cm.ExecuteNonQuery();
                            // The transaction commits only after the Log row is written, so an
                            // edit is never kept without its log entry.
                            if (log_rows > 0)
                            {
                                Tran.Commit();
                                result = key;
                            }
                            else
                            {
                                Tran.Rollback();
                                result = 0;
                            }
                        }
                        else
                        {
                            Tran.Rollback();
                            result = 0;
                        }
                    }
                    else
                    {
                        Tran.Rollback();
                        result = 0;
                    }

                };

            }
            catch (SqlException ex)
            {
                // result keeps its initial 0, so the caller receives "0" after the rollback.
                excp(ex.Message);
                msg = ex.Message;
                Tran.Rollback();
            }
            finally
            {
                // The connection is closed even when an exception other than a SqlException leaves
                // the try block.
                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }

            }
            return result.ToString();

        }


        /// <summary>
        /// Deletes an issue entry together with its detail and stock rows after logging a snapshot
        /// of it. Returns inv on commit, 0 when nothing was deleted or a SqlException occurred, and
        /// 404 on a token mismatch.
        /// </summary>
        public int Inventory_Issued_Delete(string jsondata)
        {
            int result = 0;
            JObject jObject = JObject.Parse(jsondata);

            string token = jObject["token"].ToString();
            if (token.Trim() != app_key)
            {
                return 404;
            }
            int inv = Convert.ToInt32(jObject["inv"].ToString());
            string user = jObject["User"].ToString();
            string userid = jObject["UserId"].ToString();
            string system = jObject["System"].ToString();
            int key = Convert.ToInt32(jObject["key"].ToString());
            string type = jObject["Type"].ToString();
            string master = "select distinct  sm.*  from " + Regex.Replace(Convert.ToString(jObject["Master"]), @"[^\w.]", "") + " sm inner join " + Regex.Replace(Convert.ToString(jObject["Detail"]), @"[^\w.]", "") + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key + "";
            string detail = "select distinct  sd.*  from " + Regex.Replace(Convert.ToString(jObject["Master"]), @"[^\w.]", "") + " sm inner join " + Regex.Replace(Convert.ToString(jObject["Detail"]), @"[^\w.]", "") + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + key + "";

            // Both selects run as one batch, so Fill produces a master table and a detail table.
            string query = master + ";" + detail;
            SqlTransaction Tran = null;
            string msg = "";
            DataTable dvouchar = new DataTable();
            DataTable table = new DataTable();

            string delete_detail = "Delete from " + Regex.Replace(Convert.ToString(jObject["Detail"]), @"[^\w.]", "") + " where key_fk=" + key + ";";
            string delete_master = "Delete from " + Regex.Replace(Convert.ToString(jObject["Master"]), @"[^\w.]", "") + " where key_pk=" + key + ";";
            string delete_stock = "Delete from inventory_stock where estatus=@type and refno=" + inv + " and pidno=" + key + ";";
            // Detail and stock rows are deleted before the master row. ExecuteNonQuery then
            // reports the total across all three statements.
            string delete = delete_detail + delete_stock + delete_master;

            DataSet dataSet = new DataSet();
            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    // The snapshot is read before BeginTransaction, so the adapter's select needs
                    // no transaction assigned.
                    using (adp = new SqlDataAdapter(query, con))
                    {
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(dataSet);
                        msg = JsonConvert.SerializeObject(dataSet.Tables[0]);
                        // The master JSON and the detail JSON are passed to SerDe_Data, and that
                        // object is serialized again to form the Log data.
                        SerDe_Data<string, string> json1 = new SerDe_Data<string, string>(msg, JsonConvert.SerializeObject(dataSet.Tables[1]));
                        msg = JsonConvert.SerializeObject(json1);

                    };
                    // From here on the log insert and the deletes commit or roll back together.
                    Tran = con.BeginTransaction();

                    // The log row is written before the deletes. If nothing is deleted, the
                    // rollback removes this row as well.
                    cm = new SqlCommand("Insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(" + inv + ",@type,'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',@s_user,@l_user,'Delete Entry',@data,@users_id)", con, Tran);
                    cm.Parameters.AddWithValue("type", type);
                    cm.Parameters.AddWithValue("s_user", system);
                    cm.Parameters.AddWithValue("l_user", user);
                    cm.Parameters.AddWithValue("data", msg);
                    cm.Parameters.AddWithValue("users_id", userid);
                    cm.ExecuteNonQuery();

                    cm = new SqlCommand(delete, con, Tran);
                    cm.Parameters.AddWithValue("type", type);
                    int deleted_rows = cm.ExecuteNonQuery();
                    // A row deleted by any of the three statements counts, so leftover stock rows
                    // alone are enough for a commit even when no master row exists.
                    if (deleted_rows > 0)
                    {
                        Tran.Commit();
                        // Returns the issue number inv, whereas the update method returns the key.
                        result = inv;
                    }
                    else
                    {
                        Tran.Rollback();
                        result = 0;
                    }

                };

            }
            catch (SqlException ex)
            {
                // result stays 0, so a database error reads the same as a delete that removed
                // nothing.
                excp(ex.Message);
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
        /// Returns three result sets for printing one issue: the company details, the user of the
        /// issue's earliest Log row, and the issue lines.
        /// </summary>
        public string Tools_Issued_Print(string json)
        {
            JObject jObject = JObject.Parse(json);
            string token = Convert.ToString(jObject["token"]);
            if (token != app_key)
            {
                return "404";
            }
            string query;
            query = "  Select name,address,contactno from companysetup;" +
              "  select top 1 l_user from Log where type='" + jObject["type"].ToString().Replace("'", "''") + "' and Entry=@invno order by id ;";
            // The inner joins drop lines whose employee or tool row is missing. The left join on
            // users keeps lines even when usrno__ matches no user.
            query = query + "  select sm.key_pk,sm.invoice_no,sm.usrno__,sm.clkdate,sd.issued_qty, it.part_no as partno,it.name as desc_cr,  sd.return_qty,sd.loss_qty,sd.balance_qty,emp.name,u.users_name as users from Inventory_Issued sm  inner join Inventory_Issued_Detail sd on sm.key_pk=sd.key_fk    inner join employees emp on emp.id=sm.employee   inner join tools it on it.id=sd.acitno left join users u on u.users=sm.usrno__  where sm.key_pk=@idno order by sd.key_fk;";

            // @invno is matched against Log.Entry, and @idno against the issue's key_pk.
            return IList_GetDataSet(query, new SqlParameter("@invno", jObject["invno"].ToString()), new SqlParameter("@idno", jObject["idno"].ToString()));

        }


        /// <summary>
        /// Returns the employee, tool and tool-category lists, each ordered by name, as three
        /// result sets.
        /// </summary>
        public string Report_Inventory_Load(string json)
        {

            JObject jObject = JObject.Parse(json);
            string token = jObject["token"].ToString();
            if (token.Trim() != app_key)
            {
                return "404";
            }
            string query = " select * from employees order by name; select * from tools order by name;  select * from tool_category order by name;";

            return IList_GetDataSet(query);
        }

        /// <summary>
        /// Builds a tool-issue report whose shape is chosen by index. The date, employee, tool,
        /// category and text filters each apply only when their request value is non-empty.
        /// </summary>
        public string Report_Inventory(string json)
        {

            JObject jObject = JObject.Parse(json);
            string token = jObject["token"].ToString();
            if (token.Trim() != app_key)
            {
                return "404";
            }
            int index = Convert.ToInt32(jObject["index"].ToString());
            string query="";
             // The always-true base predicate lets every optional filter below begin with "and".
             string where = " where sm.invoice_no is not null ";
                          // Both sides are cast to DATE, so the time of day is ignored and the
                          // range includes both end days.
                          if (jObject["from"].ToString() != string.Empty)
                          {
                              where += " and CAST(sm.clkdate AS DATE) >= CAST( '" + jObject["from"].ToString().Replace("'", "''") + "' AS DATE) ";
                          }
                          if (jObject["to"].ToString() != string.Empty)
                          {
                              where += " and CAST(sm.clkdate AS DATE) <= CAST( '" + jObject["to"].ToString().Replace("'", "''") + "' AS DATE) ";
                          }
                          // The employee, tool and category filters compare ids through
                          // parameters. Note that "partno" is matched against t.id, not against
                          // part_no.
                          if (jObject["emp"].ToString() != string.Empty)
                          {
                              where += " and emp.id=@emp ";
                          }
                          if (jObject["partno"].ToString() != string.Empty)
                          {
                              where += " and t.id=@partno";
                          }
                          if (jObject["cat"].ToString() != string.Empty)
                          {
                              where += " and tc.id=@cat";
                          }
                          // The text filter matches any category name that contains the given
                          // text.
                          if (jObject["desc"].ToString() != string.Empty)
                          {
                              where += " and tc.name like '%" + jObject["desc"].ToString().Trim().Replace("'", "''") + "%'";
                          }
            // Index 0 gives one row per issue entry, with the quantities summed over all of its
            // lines.
            if (index == 0)
            {
                query = " select sm.key_pk as Computrized_No,sm.invoice_no as Issue_No,FORMAT(Cast( sm.clkdate as Date), 'dd-MM-yyyy') as Issued_Date,emp.name  as Employee,SUM(issued_qty) as Issued_Qty,SUM(return_qty) as Return_Qty,  SUM(loss_qty) as [Loss_Qty],SUM(balance_qty) as [Balance_Qty] from Inventory_Issued sm  inner join Inventory_Issued_Detail sd on sm.key_pk=sd.key_fk  inner join employees emp on emp.id=sm.employee   inner join tools t on t.id=sd.acitno  inner join tool_category tc on tc.id=t.cat" + where + "  group by sm.key_pk,sm.invoice_no,sm.clkdate,emp.name  order by sm.clkdate";
            }
            // Index 1 gives one row per issue and tool. The balance_qty>0 test runs in WHERE
            // before grouping, so for lines with balances 2 and 0 only the 2 is summed.
            if (index == 1)
            {
                query = " select sm.key_pk as Computrized_No,sm.invoice_no as Issue_No,FORMAT(Cast( sm.clkdate as Date), 'dd-MM-yyyy') as Issued_Date,emp.name as Employee,t.name as Description,SUM(issued_qty) as Issued_Qty,SUM(return_qty) as Return_Qty,  SUM(loss_qty) as [Loss_Qty],SUM(balance_qty) as [Balance_Qty] from Inventory_Issued sm  inner join Inventory_Issued_Detail sd on sm.key_pk=sd.key_fk  inner join employees emp on emp.id=sm.employee   inner join tools t on t.id=sd.acitno  inner join tool_category tc on tc.id=t.cat" + where + " and balance_qty>0 group by sm.key_pk,sm.invoice_no,sm.clkdate,emp.name,t.id,t.name order by sm.clkdate";

            }
            // Index 2 is the same grouping, keeping only lines with a positive loss_qty.
            if (index == 2)
            {
                query = " select sm.key_pk as Computrized_No,sm.invoice_no as Issue_No,FORMAT(Cast( sm.clkdate as Date), 'dd-MM-yyyy') as Issued_Date,emp.name as Employee,t.name as Description,SUM(issued_qty) as Issued_Qty,SUM(return_qty) as Return_Qty,  SUM(loss_qty) as [Loss_Qty],SUM(balance_qty) as [Balance_Qty] from Inventory_Issued sm  inner join Inventory_Issued_Detail sd on sm.key_pk=sd.key_fk  inner join employees emp on emp.id=sm.employee   inner join tools t on t.id=sd.acitno  inner join tool_category tc on tc.id=t.cat" + where + " and loss_qty>0 group by sm.key_pk,sm.invoice_no,sm.clkdate,emp.name,t.id,t.name order by sm.clkdate";

            }

            // For any other index, query stays empty and is passed on as is. All three parameters
            // are supplied even when no filter refers to them.
            return IList_GetTable(query, new SqlParameter("@emp", jObject["emp"].ToString().Trim()), new SqlParameter("@partno", jObject["partno"].ToString().Trim()), new SqlParameter("@cat", jObject["cat"].ToString().Trim()));
        }

        /// <summary>
        /// Returns each tool's stock balance and its latest purchase rate, with optional tool,
        /// category and category-name filters.
        /// </summary>
        public string Tools_Stock(string json)
        {
            JObject jObject = JObject.Parse(json);
            string token = jObject["token"].ToString();
            if (token != app_key)
            {
                return "404";
            }
            string json_data = "";
            string query = "";
            // The always-true predicate again lets each optional filter start with "and".
            string where = " where t.id is not null ";
            if (jObject["partno"].ToString() != string.Empty)
            {
                where += " and t.id=@partno";
            }
            if (jObject["cat"].ToString() != string.Empty)
            {
                where += " and tc.id=@cat";
            }
            if (jObject["desc"].ToString() != string.Empty)
            {
                where += " and tc.name like '%" + jObject["desc"].ToString().Trim().Replace("'", "''") + "%'";
            }
            // Balance equals rec minus iss minus damage over the tool's stock rows. An issue of 5
            // with 2 returned and 1 lost adds 2-5-1 = -4. The left join keeps tools that have no
            // stock rows, and their balance comes out as 0. Last_Pu_Rate is dscrate from the
            // tool's newest purchase by clkdate, or null when there is none.
            query = " select t.id,t.part_no as PartNo,t.name as Part_Description,sum(ISNULL(rec,0))-sum(ISNULL(iss,0))-sum(ISNULL(damage,0)) as Balance ,tc.name as Category,  (select top 1 sd.dscrate from Inventory_Master sm inner join Inventory_Detail sd on sm.key_pk=sd.key_fk where sd.acitno=t.id order by sm.clkdate desc) as Last_Pu_Rate  from tools t inner join tool_category tc on t.cat=tc.id left join inventory_stock st on st.product=t.id" + where + " group by t.id,t.name,t.part_no,tc.name";
            json_data = IList_GetTable(query, new SqlParameter("@partno", jObject["partno"].ToString().Trim()), new SqlParameter("@cat", jObject["cat"].ToString().Trim()));
            return json_data;
        }

        /// <summary>
        /// Returns eleven result sets: the distinct values of ten inspection_master columns, then
        /// the category ids and names. The result positions follow this fixed order.
        /// </summary>
        public string Inspection_Report_Load(string json)
        {

            JObject jObject = JObject.Parse(json);
            string token = jObject["token"].ToString();
            if (token.Trim() != app_key)
            {
                return "404";
            }
            string query = "select distinct reg_no from inspection_master;" +
                " select distinct make from inspection_master;" +
                " select distinct model from inspection_master;" +
                " select distinct chasis_no from inspection_master; select distinct variant from inspection_master;" +
                " select distinct[years] from inspection_master;" +
                " select distinct tr_type from inspection_master;" +
                " select distinct eng_no from inspection_master;" +
                " select distinct colour from inspection_master; select distinct fuel_type from inspection_master; select id, name from inspection_category; ";

            return IList_GetDataSet(query);
        }

        /// <summary>
        /// Builds the inspection report by appending each non-empty filter to the WHERE clause.
        /// </summary>
        public string Report_Inspection(string json)
        {

            JObject jObject = JObject.Parse(json);
            string token = jObject["token"].ToString();
            if (token.Trim() != app_key)
            {
                return "404";
            }
            int index = Convert.ToInt32(jObject["index"].ToString());
            string query = "  ";
            // The always-true predicate lets each filter below start with "and".
            string where =" where sm.id is not null ";
            
            if (jObject["from"].ToString() != string.Empty)
            {
                where += " and CAST(sm.ins_date AS DATE) >= CAST( '" + jObject["from"].ToString().Replace("'", "''") + "' AS DATE) ";
            }
            if (jObject["to"].ToString() != string.Empty)
            {
                where += " AND CAST(sm.ins_date AS DATE) <= CAST( '" + jObject["to"].ToString().Replace("'", "''") + "' AS DATE) ";
            }
            // id is compared with sm.vno, not with sm.id. The text filters trim both the column
            // and the input and then require an exact match.
            if (jObject["id"].ToString() != string.Empty)
            {
                where += " and sm.vno=@id ";
            } if (jObject["reg_num"].ToString() != string.Empty)
            {
                where += " and LTRIM(RTRIM(sm.reg_no))='" + jObject["reg_num"].ToString().Trim().Replace("'", "''") + "'";
            } if (jObject["make"].ToString() != string.Empty)
            {
                where += " and LTRIM(RTRIM(sm.make))='" + jObject["make"].ToString().Trim().Replace("'", "''") + "'";
            } if (jObject["model"].ToString() != string.Empty)
            {
                where += " and LTRIM(RTRIM(sm.model)) ='" + jObject["model"].ToString().Trim().Replace("'", "''") + "'";
            } if (jObject["vn_num"].ToString() != string.Empty)
            {
                where += " and LTRIM(RTRIM(sm.chasis_no))='" + jObject["vn_num"].ToString().Trim().Replace("'", "''") + "'";
            } if (jObject["variant"].ToString() != string.Empty)
            {
                where += " and LTRIM(RTRIM( sm.variant))='" + jObject["variant"].ToString().Trim().Replace("'", "''") + "'";
            } if (jObject["year"].ToString() != string.Empty)
            {
                where += " and sm.years=@year";
            } if (jObject["type"].ToString() != string.Empty)
            {
                where += " and LTRIM(RTRIM(sm.tr_type))='" + jObject["type"].ToString().Trim().Replace("'", "''") + "'";
            }
            // Only the exact, case-sensitive value "Foc" adds a filter, balance=0. Any other
            // non-empty status adds nothing.
            if (jObject["status"].ToString() != string.Empty)
            {
                if (jObject["status"].ToString() == "Foc")
                {
                    where += " and sm.balance=0 ";
                }
            } if (jObject["eng_no"].ToString() != string.Empty)
            {
                where += " and LTRIM(RTRIM(sm.eng_no)) ='" + jObject["eng_no"].ToString().Trim().Replace("'", "''") + "'";
            } if (jObject["colour"].ToString() != string.Empty)
            {
                where += " and LTRIM(RTRIM(sm.colour))='" + jObject["colour"].ToString().Trim().Replace("'", "''") + "'";
            } if (jObject["fuel_type"].ToString() != string.Empty)
            {
                where += " and LTRIM(RTRIM(sm.fuel_type))='" + jObject["fuel_type"].ToString().Trim().Replace("'", "''") + "'";
            } if (jObject["cat"].ToString() != string.Empty)
            {
                where += " and ic.id=@cat";
            }
            // Distinct collapses the repeats that the inner joins produce for each detail line,
            // and inspections with no detail line are dropped. The left join keeps inspections
            // without an invoice, with a null Invoice_No. In the output, the column labelled
            // Reg_No holds chasis_no and the column labelled Vn_Number holds reg_no.
            query = " select distinct sm.id as [Computrized_No],sm.vno as [Inspection_Id],FORMAT(Cast(sm.ins_date as Date), 'dd-MM-yyyy') as [Insp_Date],sm.chasis_no as [Reg_No],sm.customer as Customer,sm.reg_no as [Vn_Number],sm.eng_no as [Eng_No],sm.make as [Make],sm.model as [Model]  ,sm.colour as [Colour],sm.variant as [Vairant],sm.years as [Years],sm.tr_type as [Type],sm.fuel_type as [Fuel_Type],sm.charges as [Charges],sm.paid as [Discount],sm.balance as [Balance],inv.Invoice_No from inspection_master sm   inner join inspection_detail sd on sm.id=sd.pidno  inner join inspection_parameter ip on ip.id=sd.inpection_parameter    inner join inspection_category ic on ic.id=ip.cat  left join (select inspection_id,invoice_no from Inspection_Invoice_Master )inv on inv.inspection_id=sm.id " + where + "   order by insp_date";
            
            
            // @id, @year and @cat are always supplied, whether or not the WHERE clause uses them.
            return IList_GetTable(query, new SqlParameter("@id", jObject["id"].ToString().Trim()), new SqlParameter("@year", jObject["year"].ToString().Trim()), new SqlParameter("@cat", jObject["cat"].ToString().Trim()));
        }

    }
}
