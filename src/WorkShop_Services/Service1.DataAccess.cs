/*
 * Data-access helpers and service operations that run SQL against the seed3 database and return
 * row counts, single values or JSON text. Every helper opens its own connection from cs, reports
 * failures through excp and returns a neutral value (0 or an empty string) instead of throwing.
 * Navigation, listing and order methods build a query and pass it to IList_ExecuteScalerValue or
 * IList_GetTable. voucher_insert writes VoucherMaster, VoucherDetail, ledger and Log rows in one
 * transaction and returns the new voucher number. Every method here stores its connection, command
 * and adapter in shared instance fields rather than locals.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net.Mail;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        string cs = @"Data Source=.\SQLEXPRESS;Initial Catalog=seed3; User ID=sa; Password=<password>";
        string payroll_cs = @"Data Source=.\SQLEXPRESS;Initial Catalog=payroll; User ID=sa; Password=<password>";
        string app_key = "WorkShop_Services-app-key";

        /// <summary>
        /// These are shared by every method in this class and reassigned on each call. excp also
        /// assigns con and cm, so after a caller's catch block has logged an error, its finally
        /// block checks the connection that excp opened.
        /// </summary>
        SqlConnection con;
        SqlCommand cm;
        SqlDataAdapter adp;
        SqlCommandBuilder cmd;
        DataTable dt;
        DataSet ds;


        /// <summary>
        /// Runs a scalar query and returns its value as an int, or 1 when the query returns no rows
        /// (ExecuteScalar gives null). A row holding SQL NULL comes back as DBNull, which
        /// Convert.ToInt32 rejects, so that case is handled in the catch block and returns 0.
        /// </summary>
        int IList_Lastid(string query, params SqlParameter[] parameters)
        {
            int id = 0;

            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();

                    cm = new SqlCommand(query, con);
                    cm.Parameters.AddRange(parameters);

                    object lastID = cm.ExecuteScalar();

                    id = (lastID == null) ? 1 : Convert.ToInt32(lastID);
                }
            }

            catch (Exception ex)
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

            return id;

        }

        /// <summary>
        /// Runs a non-query inside its own transaction and commits only when at least one row was
        /// affected. If no rows are affected, the change is rolled back and the method returns 0.
        /// On an error it also returns 0; the transaction is never committed, and disposing the
        /// connection rolls it back.
        /// </summary>
        int IList_execute(string query, params SqlParameter[] parameters)
        {
            int result = 0;
            SqlTransaction tran = null;
            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    tran = con.BeginTransaction();
                    cm = new SqlCommand(query, con, tran);
                    cm.Parameters.AddRange(parameters);
                    result = cm.ExecuteNonQuery();

                    if (result > 0)
                    {
                        tran.Commit();
                    }

                    else
                    {
                        tran.Rollback();
                        result = 0;
                    }
                }

            }

            catch (Exception ex)
            {
                result = 0;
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
        /// Returns the first column of the first row as an int. When there are no rows,
        /// ExecuteScalar gives null and Convert.ToInt32(null) gives 0, so "not found" and errors
        /// both come back as 0.
        /// </summary>
        int IList_ExecuteScalerValue(string query, params SqlParameter[] parameters)
        {
            int value = 0;

            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();

                    cm = new SqlCommand(query, con);
                    cm.Parameters.AddRange(parameters);

                    value = Convert.ToInt32(cm.ExecuteScalar());
                }
            }

            catch (Exception ex)
            {
                value = 0;
                excp(ex.Message);
            }

            finally
            {

                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }

            return value;
        }


        /// <summary>
        /// Returns the first column of the first row as a string. Convert.ToString turns both null
        /// (no rows) and DBNull into an empty string, so an empty string can mean no rows, a NULL
        /// value or an error.
        /// </summary>
        string IList_ExecuteScalerValue_String(string query, params SqlParameter[] parameters)
        {
            string value ="";

            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();

                    cm = new SqlCommand(query, con);
                    cm.Parameters.AddRange(parameters);

                    value = Convert.ToString(cm.ExecuteScalar());
                }
            }

            catch (Exception ex)
            {
                value = "";
                excp(ex.Message);
            }

            finally
            {

                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }

            return value;
        }

        /// <summary>
        /// Executes the query text without a transaction and returns the affected row count, or 0
        /// if it fails.
        /// </summary>
        int IList_bulkexecute(SqlCommand cm, string query)
        {
            int result = 0;

            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();

                    cm = new SqlCommand(query, con);

                    result = cm.ExecuteNonQuery();
                }
            }

            catch (Exception ex)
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
        /// Returns the smallest key_pk in the master table that is greater than id, or 0 when there
        /// is none. For example, with keys 3, 5 and 9, id 5 gives 9 and id 9 gives 0.
        /// </summary>
        int Invoice_Next(int id, string master, string child)
        {
            string query = "select distinct top 1  sm.key_pk from " + master + " sm where sm.key_pk>" + id + " order by sm.key_pk asc";
            return IList_ExecuteScalerValue(query);
        }

        /// <summary>
        /// Returns the largest key_pk below id, or 0 when there is none. With keys 3, 5 and 9, id 5
        /// gives 3 and id 3 gives 0.
        /// </summary>
        int Invoice_Previous(int id, string master, string child)
        {
            string query = "select distinct top 1  sm.key_pk from " + master + " sm   where sm.key_pk < " + id + " order by sm.key_pk desc";
            return IList_ExecuteScalerValue(query);
        }
        /// <summary>
        /// Returns the lowest key_pk in the master table, or 0 when the table is empty.
        /// </summary>
        int Invoice_First(string master, string child)
        {
            string query = "select distinct top 1 sm.key_pk from " + master + " sm order by sm.key_pk asc ";
            return IList_ExecuteScalerValue(query);
        }

        /// <summary>
        /// Returns the highest key_pk in the master table, or 0 when the table is empty.
        /// </summary>
        int Invoice_Last(string master, string child)
        {
            string query = "select distinct top 1 sm.key_pk from " + master + " sm order by sm.key_pk desc ";
            return IList_ExecuteScalerValue(query);
        }

        /// <summary>
        /// Same stepping rule as Invoice_Next, but always on General_Journal.
        /// </summary>
        int General_Next(int id)
        {
            string query = "select distinct top 1  sm.key_pk from General_Journal sm where sm.key_pk>" + id + " order by sm.key_pk asc";
            return IList_ExecuteScalerValue(query);
        }

        /// <summary>
        /// Same stepping rule as Invoice_Previous, but always on General_Journal.
        /// </summary>
        int General_Previous(int id)
        {
            string query = "select distinct top 1  sm.key_pk from General_Journal sm   where sm.key_pk < " + id + " order by sm.key_pk desc";
            return IList_ExecuteScalerValue(query);
        }




        /// <summary>
        /// Fills the shared dt with the query result and serializes it with Json.NET as an array
        /// with one object per row, keyed by column name. On an error the method returns an empty
        /// string instead of "[]", so callers can tell a failure from an empty result.
        /// </summary>
        public string IList_GetTable(string query, params SqlParameter[] parameters)
        {
            string data = "";
            dt = new DataTable();

            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();

                    using (adp = new SqlDataAdapter(query, con))
                    {
                        adp.SelectCommand.Parameters.AddRange(parameters);
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(dt);
                    }

                }



                data = JsonConvert.SerializeObject(dt);
            }



            catch (Exception ex)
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

            return data;
        }


        /// <summary>
        /// Like IList_GetTable, but fills a DataSet, so a batch with several SELECT statements
        /// gives one table per result set. Json.NET writes these as an indented object whose keys
        /// are the table names.
        /// </summary>
        public string IList_GetDataSet(string query, params SqlParameter[] parameters)
        {
            string data = "";

            ds = new DataSet();

            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();

                    using (adp = new SqlDataAdapter(query, con))
                    {
                        adp.SelectCommand.Parameters.AddRange(parameters);
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(ds);
                    }

                }



                data = JsonConvert.SerializeObject(ds, Formatting.Indented);
            }



            catch (Exception ex)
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

            return data;
        }



        /// <summary>
        /// Lists active child accounts as acode plus a title made from the account title followed
        /// directly by its town name. The left join and isnull keep accounts that have no town. A
        /// CAST to varchar with no length gives at most 30 characters, so each part is limited to
        /// that length.
        /// </summary>
        public string List_Accounts()
        {
            dt = new DataTable();

            string json = string.Empty;

            string query = "SELECT acode,cast(LTRIM(RTRIM(ac.TITLE)) as varchar) +''+ cast( LTRIM(RTRIM(isnull(t.NAME,''))) as varchar) as Title FROM AC left join TOWN t on t.CODE= ac.TOWN  where   SOUL is null and type='Child' and ac.ACTIVE=1 order by title";

            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();

                    using (adp = new SqlDataAdapter(query, con))
                    {
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(dt);
                    }

                }



                json = JsonConvert.SerializeObject(dt);
            }



            catch (Exception ex)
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

            return json;
        }

        /// <summary>
        /// Returns the rows of the AC_LEDGER table function for the account code, filtered to edate
        /// between from and to. Both ends are inclusive, and the time of day is ignored because
        /// both sides are cast to DATE.
        /// </summary>
        public string Ledger(int code, string from, string to)
        {
            dt = new DataTable();

            string json = string.Empty;

            string query = @"       select l.* from AC_LEDGER("+code+") as l left join Notes n on l.type=estatus and l.Ref=n.refno  where   CAST(edate AS DATE) >= CAST( @from AS DATE)" + "  AND CAST(edate AS DATE) <= CAST( @to AS DATE) ";

            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();

                    using (adp = new SqlDataAdapter(query, con))
                    {
                        // AddWithValue with a null value leaves the parameter unsupplied and the
                        // query fails, so a null bound is sent as an empty string instead.
                        adp.SelectCommand.Parameters.AddWithValue("from", from ?? "");
                        adp.SelectCommand.Parameters.AddWithValue("to", to ?? "");
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(dt);
                    }

                }



                json = JsonConvert.SerializeObject(dt);
            }



            catch (Exception ex)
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

            return json;
        }


        /*********ORDER FUNCTIONS**********/

        public string Order_Entry(int entry, string type)
        {
            // The order master columns are combined with every matching order_detail row. Trade is
            // pcs_box × to_pcs × qty, rounded to a whole number; for example, 12 × 2 × 3.4 gives
            // 81.6, which rounds to 82.00. com and to_target default to 0 when null.
            string s1 = " select om.zone,om.supervisor,om.saleman,om.town,om.customer,om.remarks,om.transport,isnull(om.com,0) as com,om.freight,om.extfreight,om.bilty,om.posted,om.edate,om.refno,om.driver,om.vehicle,om.round,od.*, cast( round(od.pcs_box*od.to_pcs*od.qty,0) as decimal(10,2)) as trade ,om.refno,isnull(od.com,0) as comrate,isnull(od.to_target,0) as totarget from OrderMaster om ";
            // Doubling apostrophes keeps the type text inside its SQL literal; for example, a'b
            // becomes 'a''b'. entry is an int, so it is appended as a plain number.
            string s2 = " inner join order_detail od on om.Entry=od.MEntry where estatus='" + (type ?? "").Replace("'", "''") + "' and om.Entry=" + entry;
            string query = s1 + s2;
            return IList_GetTable(query);
        }

        /*********ORDER FUNCTIONS**********/


        private void excp(string msg)
        {
            // Writes the message and the local time to Excep. Every exception is swallowed, so a
            // failure while logging cannot escape from the catch blocks that call this method.
            string query = " insert into Excep(msg,edate) values(@msg,@edate)";
            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();


                    cm = new SqlCommand(query, con);
                    cm.Parameters.AddWithValue("msg", msg);
                    cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cm.ExecuteNonQuery();

                }

            }

            catch (Exception)
            {
            }

            finally
            {

                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        //unique_string
        /// <summary>
        /// Gets a url-friendly unique string.
        /// </summary>
        /// <remarks>
        /// Although the strings' entropy derive from a cryptographically secure
        /// random byte generator, the strings themselves are not suited for
        /// cryptographic purposes.
        /// </remarks>
        /// <returns>Random string</returns>
        private string get_unique_string()
        {
            // 25 characters of 6 bits each give 150 bits. (150 + 7) / 8 rounds up to 19 bytes, and
            // Base64 encodes 19 bytes as 28 characters, with padding at the end.
            int chars = 25;
            using (var crypto = new RNGCryptoServiceProvider())
            {
                int bits = chars * 6;
                int bytes = (bits + 7) / 8;
                var data = new byte[bytes];
                crypto.GetBytes(data);
                return Convert.ToBase64String(data);
            }
        }

        //***********voucher functions***********
        #region voucher functions

        public int voucher_insert(string json)
        {
            // Parsing and reading the master fields happen before the try block. Malformed JSON,
            // or a missing period key (whose indexer returns null before ToString is called),
            // therefore throws to the caller instead of returning 0.
            JObject master = JObject.Parse(json);

            // The details array becomes a DataTable whose columns must include every name read
            // below, for both the detail and the ledger loops. A missing column throws inside the
            // try block and is not caught by the SqlException handler.
            DataTable details = (DataTable)JsonConvert.DeserializeObject(Convert.ToString(master["details"]), (typeof(DataTable)));

            string type = Convert.ToString(master["type"]);

            string person = Convert.ToString(master["person"]);

            string edate = Convert.ToString(master["edate"]);

            string maincode = Convert.ToString(master["maincode"]);

            string username = Convert.ToString(master["UserName"]);

            string sysname = Convert.ToString(master["System_Name"]);

            int posted = Convert.ToInt32(master["posted"]);

            int result = 0;

            int result4 = 0;

            int res = 0;

            string remarks = username;

            DataSet ds1 = new DataSet();


            DataTable dt1 = new DataTable();

            ds1.Tables.Add(dt1);


            SqlTransaction tran = null;

            int ledgerentryno = 0;

            string period = master["period"].ToString();


            // The voucher number for a type is taken from the Log table, not from VoucherMaster.
            // It depends on the Log row written at the end of a successful insert.
            string last_entry_query = "select  top 1 isnull(Entry,0) from Log where type=@type order by Entry desc";
            string master_query = "SELECT vm.* FROM VoucherMaster VM INNER JOIN VoucherDetail VD ON VM.idno=VD.MEntry WHERE VM.type=@type and vm.idno=";
            string detail_query = "SELECT vd.* FROM VoucherMaster VM INNER JOIN VoucherDetail VD ON VM.idno=VD.MEntry WHERE VM.type=@type and vm.idno=";
            
            int newentry = 0;
            int Mentry = 0;

            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();

                    tran = con.BeginTransaction();

                    //check
                    using (cm = new SqlCommand(last_entry_query, con, tran))
                    {
                        cm.Parameters.AddWithValue("type", type);
                        // With no Log rows for this type, ExecuteScalar returns null, Convert
                        // gives 0, and the first voucher number is 1. A last Entry of 41 gives 42.
                        newentry = Convert.ToInt32(cm.ExecuteScalar()) + 1;
                    }

                    // The ledger entry number is computed once and shared by the master row and
                    // every ledger row of this voucher. When Ledger is empty, the null result
                    // converts to 0.
                    using (cm = new SqlCommand(@"select top 1 isnull(entryno,0)+1 from Ledger order by entryno desc;", con, tran))
                    {
                        ledgerentryno = Convert.ToInt32(cm.ExecuteScalar());
                    }

                    //end
                    cm = new SqlCommand("insert into VoucherMaster(Entry,type,person,edate,sysdate,maincode,entry2,posted) values(@Entry,@type,@person,@edate,@sdate,@maincode,@entryno,@posted); SELECT SCOPE_IDENTITY() AS CODE", con, tran);

                    cm.Parameters.AddWithValue("Entry", newentry);
                    cm.Parameters.AddWithValue("type", type);
                    cm.Parameters.AddWithValue("person", person);
                    cm.Parameters.AddWithValue("maincode", maincode);
                    cm.Parameters.AddWithValue("edate", edate);
                    cm.Parameters.AddWithValue("sdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:s"));
                    cm.Parameters.AddWithValue("entryno", ledgerentryno);
                    cm.Parameters.AddWithValue("posted", posted);


                    // SCOPE_IDENTITY returns the identity value of the VoucherMaster row just
                    // inserted. It is used as Mentry for the detail rows and as pidno for the
                    // ledger rows, and the voucher is read back with it by idno.
                    Mentry = Convert.ToInt32(cm.ExecuteScalar());
                                       

                    if (Mentry > 0)
                    {
                        cm = new SqlCommand("insert into VoucherDetail(Mentry,acode,description,debit,credit,chequeno,cheqdate,issued,Bank,Chequetitle) values(@Mentry,@acode,@desc,@debit,@credit,@chequeno,@chequedate,@issued,@bank,@chequetitle);", con, tran);

                        // The parameters are declared once with fixed SQL types, and only their
                        // values change for each row.
                        cm.Parameters.Add("Mentry", System.Data.SqlDbType.Int);
                        cm.Parameters.Add("acode", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("desc", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("debit", System.Data.SqlDbType.Money);
                        cm.Parameters.Add("credit", System.Data.SqlDbType.Money);
                        cm.Parameters.Add("chequeno", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("chequedate", System.Data.SqlDbType.Date);
                        cm.Parameters.Add("issued", System.Data.SqlDbType.Int);
                        cm.Parameters.Add("Bank", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("Chequetitle", System.Data.SqlDbType.VarChar);

                        // result keeps only the count from the last detail row. If details is
                        // empty, result stays 0, and the check below rolls everything back and
                        // returns 0.
                        for (int i = 0; i < details.Rows.Count; ++i)
                        {
                            cm.Parameters["Mentry"].Value = Mentry;
                            cm.Parameters["acode"].Value = details.Rows[i]["acode"];
                            cm.Parameters["desc"].Value = details.Rows[i]["desc"];
                            cm.Parameters["debit"].Value = details.Rows[i]["debit"];
                            cm.Parameters["credit"].Value = details.Rows[i]["credit"];
                            cm.Parameters["chequeno"].Value = details.Rows[i]["chequeno"];
                            cm.Parameters["chequedate"].Value = details.Rows[i]["chequedate"];
                            cm.Parameters["issued"].Value = details.Rows[i]["issued"];
                            cm.Parameters["Bank"].Value = details.Rows[i]["Bank"];
                            cm.Parameters["Chequetitle"].Value = details.Rows[i]["Chequetitle"];

                            result = cm.ExecuteNonQuery();

                        }

                    }

                    else
                    {
                        tran.Rollback();

                        return 0;
                    }


                    //insert into ledger

                    if (result > 0)
                    {
                        result = 0;

                        // @amount appears twice in the VALUES list, so each ledger row has the
                        // same debit amount and credit amount.
                        cm = new SqlCommand("insert into ledger(edate,description,details,type,ref,mrd,d_acode,d_amt,c_acode,c_amt,pidno,per,posted,entryno) values(@date,@desc,@det,@type,@ref,@mrd,@d_code,@amount,@c_code,@amount,@pidno,@period,@posted,@entryno);", con, tran);

                        cm.Parameters.Add("date", System.Data.SqlDbType.DateTime);
                        cm.Parameters.Add("desc", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("det", System.Data.SqlDbType.VarChar);
                        // Because the size is 2, SqlClient cuts a longer type value to its first
                        // two characters.
                        cm.Parameters.Add("type", System.Data.SqlDbType.NVarChar,2);
                        cm.Parameters.Add("ref", System.Data.SqlDbType.Int);
                        cm.Parameters.Add("mrd", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("d_code", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("amount", System.Data.SqlDbType.Money);
                        cm.Parameters.Add("c_code", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("pidno", System.Data.SqlDbType.Int);
                        cm.Parameters.Add("period", System.Data.SqlDbType.VarChar);
                        cm.Parameters.Add("Posted", System.Data.SqlDbType.Int);
                        cm.Parameters.Add("entryno",System.Data.SqlDbType.Int);


                        for (int i = 0; i < details.Rows.Count; ++i)
                        {


                            cm.Parameters["date"].Value = details.Rows[i]["date"];
                            cm.Parameters["desc"].Value = details.Rows[i]["desc"];
                            cm.Parameters["det"].Value = details.Rows[i]["det"];
                            cm.Parameters["type"].Value = details.Rows[i]["type"];
                            cm.Parameters["mrd"].Value = details.Rows[i]["mrd"];
                            // ref links each ledger row to the voucher number, and pidno links it
                            // to the VoucherMaster identity.
                            cm.Parameters["ref"].Value = newentry;
                            cm.Parameters["d_code"].Value = details.Rows[i]["d_code"];
                            cm.Parameters["amount"].Value = details.Rows[i]["amount"];
                            cm.Parameters["c_code"].Value = details.Rows[i]["c_code"];
                            cm.Parameters["pidno"].Value = Mentry;
                            cm.Parameters["period"].Value = period;
                            cm.Parameters["Posted"].Value = details.Rows[i]["Posted"];
                            cm.Parameters["entryno"].Value =ledgerentryno;

                            result = cm.ExecuteNonQuery();
                        }


                        if (result > 0)
                        {

                            master_query = master_query+Mentry;
                            detail_query = detail_query+Mentry;
                            
                            DataSet voucher = new DataSet();

                            // Both SELECTs run as one batch, which gives two result sets: master
                            // columns repeated once for each detail row, then the detail rows.
                            // They are renamed Master and Child before serializing.
                            using (adp = new SqlDataAdapter(master_query+";"+ detail_query  , con))
                            {
                                // While the transaction is pending, the select command must be
                                // enlisted in it, or SqlClient refuses to run it. Reading inside
                                // the transaction also lets it see the uncommitted rows.
                                adp.SelectCommand.Transaction = tran;
                                adp.SelectCommand.Parameters.AddWithValue("type", type);
                                cmd = new SqlCommandBuilder(adp);
                                adp.Fill(voucher);
                                voucher.Tables[0].TableName = "Master";
                                voucher.Tables[1].TableName = "Child";

                            }

                            string voucher_json = JsonConvert.SerializeObject(voucher, Formatting.Indented);

                            // The Log row stores a JSON snapshot of the new voucher under
                            // newentry. The next call reads this row to compute the following
                            // voucher number.
                            cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@Entry,@type,@edate,@s_user,@l_user,'New Entry',@data)", con, tran);
                            cm.Parameters.AddWithValue("Entry", newentry);
                            cm.Parameters.AddWithValue("type", type);
                            cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            cm.Parameters.AddWithValue("s_user", sysname);
                            cm.Parameters.AddWithValue("l_user", username);
                            cm.Parameters.AddWithValue("data", voucher_json);
                            result4 = cm.ExecuteNonQuery();
                            if (result4 > 0)
                            {
                                // The commit happens only here, after the master, detail, ledger
                                // and Log inserts have all succeeded. Every other path rolls back
                                // or leaves the transaction uncommitted.
                                tran.Commit();
                                res = newentry;
                            }

                            else
                            {
                                tran.Rollback();
                                res = 0;
                                return 0;
                            }

                        }

                        else
                        {
                            tran.Rollback();
                            res = 0;
                            return 0;
                        }
                    }



                    else
                    {
                        tran.Rollback();
                        res = 0;
                        return 0;
                    }

                }
            }


            catch (SqlException)
            {


            }
            finally
            {

                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }

            // Returns the new voucher number (newentry) on success, or 0 otherwise.
            return res;
        }

        #endregion


    }
}
