/*
 * Handles sign-in and account work for the service: password and app-key checks, step-by-step
 * schema upgrades keyed on the stored app version, creating and editing AC rows with a matching
 * Log row, and role permission lookups. Requests come in as plain arguments or JSON strings read
 * with JObject. Values are spliced into SQL text after EscapeSqlText doubles their single quotes.
 * Results go back as JSON built from a filled DataTable or DataSet, or as integer codes. The
 * database helpers shown here each put a new SqlConnection into the shared con field and dispose
 * it within the same call, so con, cm, adp, dt and ds hold only per-call state.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Web;

namespace WorkShop_Services
{
    
    public partial class Service1 : IService1
    {
        /// <summary>
        /// Doubles every single quote so a value can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil; null is returned as null rather than as an empty string.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Runs a scalar query on the payroll connection string and converts the first column of
        /// the first row to int. A SqlException is caught, and the method then returns 0, so a
        /// failed query looks the same as a scalar of zero.
        /// </summary>
        private int PayRoll_IList_ExecuteScalerValue(string query)
        {
            int result = 0;
            try
            {
                this.con = new SqlConnection(this.payroll_cs);
                using (this.con)
                {
                    this.con.Open();
                    this.cm = new SqlCommand(query, this.con);
                    result = Convert.ToInt32(this.cm.ExecuteScalar());
                }
            }
            catch (SqlException)
            {

            }
            finally
            {
                // The using block has already disposed con on the normal path, so this Close only
                // matters if an exception leaves it open.
                if (this.con.State == ConnectionState.Open)
                    this.con.Close();
            }
            return result;
        }

        /// <summary>
        /// Runs a non-query on the payroll database and returns the affected row count, or 0 when a
        /// SqlException is caught. The command runs from a new SqlCommand built from query, not
        /// from the cm argument's contents.
        /// </summary>
        private int PayRoll_IList_bulkexecute(SqlCommand cm, string query)
        {
            int result = 0;
            try
            {
                this.con = new SqlConnection(this.payroll_cs);
                using (this.con)
                {
                    this.con.Open();
                    cm = new SqlCommand(query, this.con);
                    result = cm.ExecuteNonQuery();
                }
            }
            catch (SqlException)
            {

            }
            finally
            {
                if (this.con.State == ConnectionState.Open)
                    this.con.Close();
            }
            return result;
        }
        
        /// <summary>
        /// Fills the shared dt field with the query's rows, binding the given parameters to the
        /// select command, and returns the table as JSON: Newtonsoft writes a DataTable as an array
        /// of row objects. On a SqlException the result stays "", so callers must treat an empty
        /// string as failure, not as zero rows.
        /// </summary>
        public string PayRoll_IList_GetTable(string query, params SqlParameter[] parameters)
        {
          
            string json = "";
            dt = new DataTable();
            try
            {
                this.con = new SqlConnection(this.payroll_cs);
                using (this.con)
                {
                    this.con.Open();
                    this.adp = new SqlDataAdapter(query, this.con);
                    using (this.adp)
                    {
                        // Parameters are added before Fill, because Fill runs the select command
                        // with whatever parameters it holds at that moment.
                        this.adp.SelectCommand.Parameters.AddRange(parameters);
                        this.cmd = new SqlCommandBuilder(this.adp);
                        this.adp.Fill(dt);
                    }
                }
                json = JsonConvert.SerializeObject(dt);
            }
            catch (SqlException)
            {
                
            }
            finally
            {
                if (this.con.State == ConnectionState.Open)
                    this.con.Close();
            }
            return json;

            
        }

        /// <summary>
        /// Works like PayRoll_IList_GetTable but fills a DataSet, so a batch returning several
        /// result sets yields several tables. The JSON is an indented object keyed by table name;
        /// it is "" on a SqlException.
        /// </summary>
        public string PayRoll_IList_GetDataSet(string query)
        {
            string json = "";
            ds = new DataSet();
            try
            {
                this.con = new SqlConnection(this.payroll_cs);
                using (this.con)
                {
                    this.con.Open();
                    this.adp = new SqlDataAdapter(query, this.con);
                    using (this.adp)
                    {
                        this.cmd = new SqlCommandBuilder(this.adp);
                        this.adp.Fill(ds);
                    }
                }
                json = JsonConvert.SerializeObject(ds, Formatting.Indented);
            }
            catch (SqlException)
            {

            }
            finally
            {
                if (this.con.State == ConnectionState.Open)
                    this.con.Close();
            }
            return json;
        }

        public string GetData()
        {
            return "You entered";
        }
        /// <summary>
        /// Reads the stored password for the user name, decrypts it with PasswordHashing.Decrypt
        /// and compares it exactly with the given password. An empty stored value and a mismatch
        /// both return "". On success the JSON holds one row per role-detail record of the active
        /// user, joined with the user and role master.
        /// </summary>
        public string Login(string username, string password)
        {
           
            dt = new DataTable();
            
            string dbPassword = IList_ExecuteScalerValue_String("select USERS_PASS from users where USERS_NAME=N'" + EscapeSqlText(username) + "'");
            string Json="";
            // Trim treats a stored password of only spaces as having no account.
            if (dbPassword.Trim() == string.Empty)
            {
                con.Close();
                return "";
            }
            if (!PasswordHashing.Decrypt(dbPassword).Equals(password))
            {
                return "";
            }
            else
            {
                string query = " select  * from USERS u inner join ROLEMASTER rm on u.ROLE_ID=rm.ROLE_ID  inner join RoleDetail" +
                    " rd on u.ROLE_ID=rd.Role  where u.users_name='"+EscapeSqlText(username)+"' and ISACTIVE=1";
                Json = IList_GetTable(query);
                return Json;
            }


           
        }

        /// <summary>
        /// Returns 1 when the trimmed key equals app_key, else 0; a null key is first turned into
        /// "", so it gets 0 unless app_key is itself empty.
        /// </summary>
        public int Authorization(string key)
        {
            return (key ?? "").Trim() == app_key ? 1 : 0;
        }

        /// <summary>
        /// Reads app_version from companysetup on the main connection string. Convert.ToString
        /// turns a null or DBNull scalar into "". Any exception is passed to excp and the method
        /// returns "".
        /// </summary>
        public string App_Version()
        {
            string query = " Select app_version from companysetup ";
            string version = "";
            try
            {
                using (this.con = new SqlConnection(this.cs))
                {
                    this.con.Open();
                    this.cm = new SqlCommand(query, this.con);
                    version = Convert.ToString(this.cm.ExecuteScalar());
                }
            }
            catch (Exception ex)
            {
                excp(ex.Message);
            }
            finally
            {
                if (this.con.State == ConnectionState.Open)
                    this.con.Close();
            }
            return version;
        }

        /// <summary>
        /// Advances the schema by one step. Each branch alters tables and sets app_version to the
        /// next number, and every later check compares the same unchanged version argument. So at
        /// most one branch runs per call: a database at 1.4 reaches 1.5 here and reaches 1.6 only
        /// on the next call. Nothing matches 1.11 or a later version.
        /// </summary>
        private void update(string version)
        {
            string query;
            // The first two checks use exact equality without Trim, so "1.4 " with a trailing
            // space matches no branch, while the checks from 1.6 onward trim first.
            if (version == "1.4")
            {
                query = "alter table Stock_Transfer_Detail add remarks varchar(500); ";
                query += "alter table stock add remarks varchar(500);";
                query += "update companysetup set app_version = '1.5'";
                IList_execute(query);
            }
            if (version == "1.5")
            {
                query = "alter table General_Journal alter column prtclar varchar(250); ";
                query += "alter table General_Journal alter column tnr varchar(1000);";
                query += "update companysetup set app_version = '1.6'";
                IList_execute(query);
            }
            if (version.Trim().Equals("1.6"))
            {
                query = "update companysetup set app_version = '1.7';";
                IList_execute(query);
            }
            if (version.Trim().Equals("1.7"))
            {
                query = "alter table Purchase_Detail add arrival_no int;";
                query += "alter table Purchase_Detail add arrival_key int;";
                query += "update companysetup set app_version = '1.8';";
                IList_execute(query);
            }
            if (version.Trim().Equals("1.8"))
            {
                query = "insert into module values('hoc','Head Of Customer','',null);";
                query += "insert into module values('hos','Head Of Supplier','',null);";
                query += "insert into module values('kpt_place','Kept Place For Items','',null);";
                query += "alter table ac add person nvarchar(250);";
                query += "update companysetup set app_version = '1.9';";
                IList_execute(query);
            }
            if (version.Trim().Equals("1.9"))
            {
                query = "update companysetup set app_version = '1.10';";
                IList_execute(query);
            }
            if (version.Trim().Equals("1.10"))
            {
                query = "update companysetup set app_version = '1.11';";
                IList_execute(query);
            }
        }

        /// <summary>
        /// Builds an INSERT into Log of type ac for the given entry id. It stamps the local time as
        /// yyyy-MM-dd HH:mm:ss and takes s_user, User and UserId from the request JSON. UserId must
        /// parse as an int, or the conversion throws before any SQL runs.
        /// </summary>
        private string AcLogQuery(int entry, JObject jObject, string remarks)
        {
            return " insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values (" + entry +
                ",'ac','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                "','" + EscapeSqlText(jObject["s_user"].ToString()) +
                "','" + EscapeSqlText(jObject["User"].ToString()) +
                "','" + remarks + "',''," + Convert.ToInt32(jObject["UserId"].ToString()) + ")";
        }

        /// <summary>
        /// Adds or updates an AC row from request JSON. A token other than app_key returns 404.
        /// Otherwise the result is the new identity for an add, or the affected row count for an
        /// update, and a Log row is written only when it is positive. Any exception, such as a
        /// missing JSON key or a bad date or number, goes to excp and the method returns the result
        /// reached so far, usually 0.
        /// </summary>
        public int AddAc(string json)
        {
            JObject jObject = JObject.Parse(json);
            string token = jObject["token"].ToString();
            if (token != app_key)
            {
                return 404;
            }

            int result = 0;
            try
            {
                string parent = jObject["parent"].ToString();
                // The ORDER BY reverses the code, cuts everything before the first dash of the
                // reversed text, and reverses it back, which leaves the part after the last dash.
                // Because suffixes are padded to five digits, sorting them as strings descending
                // gives the highest number first.
                string code = IList_ExecuteScalerValue_String("select top 1 code from ac where parent='" + EscapeSqlText(parent) +
                    "' order by REVERSE( LEFT(REVERSE(code), CHARINDEX('-', REVERSE(code)) - 1)) desc");
                // An empty result is treated as the parent having no children yet, so numbering
                // starts at 00001, e.g. parent 01-02 gives 01-02-00001.
                if (code == string.Empty)
                {
                    code = parent + "-00001";
                }
                else
                {
                    // Takes the suffix after the last dash, adds one and pads it to five digits;
                    // keeping the part before that dash gives the new code. For 01-02-00007 the
                    // suffix 7 becomes 8, giving 01-02-00008. A suffix of 99999 becomes 100000,
                    // six digits, which the string sort above would place below the five-digit
                    // codes.
                    string next = (Convert.ToInt32(code.Substring(code.LastIndexOf('-') + 1)) + 1).ToString().PadLeft(5, '0');
                    code = code.Remove(code.LastIndexOf("-")) + "-" + next;
                }

                string name = jObject["name"].ToString();
                string date = Convert.ToDateTime(jObject["date"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                string balance = Convert.ToDecimal(jObject["balance"].ToString()).ToString();
                string type = jObject["type"].ToString();
                string iden = jObject["iden"].ToString();
                string nat = jObject["nat"].ToString();
                // A blank limit is written as the bare SQL word null, so d_limit is stored as NULL
                // rather than 0.
                string limit = jObject["limit"].ToString().Trim() == "" ? "null" : Convert.ToDecimal(jObject["limit"].ToString()).ToString();
                string person = jObject["person"].ToString();
                bool isAdd = jObject["action"].ToString().Trim().Equals("add");
                string query;

                // OTAC accounts are stored without city_code and market; every other iden also
                // writes those two columns.
                if (iden.Trim().Equals("OTAC"))
                {
                    if (isAdd)
                    {
                        query = "Insert Into AC(code,title,parent,type,clkdate,bank_Ac,opening_balance,t_type,iden,nat,d_limit,person) values('" +
                            EscapeSqlText(code) + "','" + EscapeSqlText(name) + "','" + EscapeSqlText(parent) + "','Child','" + date +
                            "','" + EscapeSqlText(jObject["bank"].ToString()) + "'," + balance +
                            ",'" + EscapeSqlText(type) + "','" + EscapeSqlText(iden) + "','" + EscapeSqlText(nat) +
                            "'," + limit + ",'" + EscapeSqlText(person) + "');SELECT SCOPE_IDENTITY(); ";
                        // SELECT SCOPE_IDENTITY() at the end of the batch makes the scalar the new
                        // row's identity, which then serves as the Log entry id.
                        result = IList_ExecuteScalerValue(query);
                        if (result > 0)
                        {
                            IList_execute(AcLogQuery(result, jObject, "New Entry"));
                        }
                    }
                    else
                    {
                        string acCode = jObject["code"].ToString().Trim();
                        query = " Update ac set title='" + EscapeSqlText(name) + "',clkdate='" + date +
                            "',bank_ac='" + EscapeSqlText(jObject["bank"].ToString()) + "',opening_balance=" + balance +
                            ",t_type='" + EscapeSqlText(type) + "',d_limit=" + limit +
                            ",person='" + EscapeSqlText(person) + "' where rtrim(code)='" + EscapeSqlText(acCode) + "'";
                        result = IList_execute(query);
                        if (result > 0)
                        {
                            // The update reports only a row count, so the row's idno is read back
                            // by code to key the Log entry.
                            int idno = IList_ExecuteScalerValue("select idno from ac where code='" + EscapeSqlText(acCode) + "'");
                            IList_execute(AcLogQuery(idno, jObject, "Modified Entry"));
                        }
                    }
                }
                else
                {
                    if (isAdd)
                    {
                        string market = jObject["market"].ToString();
                        query = "Insert Into AC(code,title,parent,type,clkdate,bank_ac,opening_balance,t_type,iden,nat,city_code,market,d_limit,person) values('" +
                            EscapeSqlText(code) + "','" + EscapeSqlText(name) + "','" + EscapeSqlText(parent) + "','Child','" + date +
                            "','" + EscapeSqlText(jObject["bank"].ToString()) + "'," + balance +
                            ",'" + EscapeSqlText(type) + "','" + EscapeSqlText(iden) + "','" + EscapeSqlText(nat) +
                            "','" + EscapeSqlText(jObject["city"].ToString()) + "'," +
                            (market == "null" ? "null" : "'" + EscapeSqlText(market) + "'") +
                            "," + limit + ",'" + EscapeSqlText(person) + "');SELECT SCOPE_IDENTITY(); ";
                        result = IList_ExecuteScalerValue(query);
                        if (result > 0)
                        {
                            IList_execute(AcLogQuery(result, jObject, "New Entry"));
                        }
                    }
                    else
                    {
                        string acCode = jObject["code"].ToString().Trim();
                        query = " Update ac set title='" + EscapeSqlText(name) + "',clkdate='" + date +
                            "',bank_ac='" + EscapeSqlText(jObject["bank"].ToString()) + "',opening_balance=" + balance +
                            ",t_type='" + EscapeSqlText(type) + "',city_code='" + EscapeSqlText(jObject["city"].ToString()) +
                            "',market='" + EscapeSqlText(jObject["market"].ToString()) + "',d_limit=" + limit +
                            ",person='" + EscapeSqlText(person) + "' where rtrim(code)='" + EscapeSqlText(acCode) + "'";
                        result = IList_execute(query);
                        if (result > 0)
                        {
                            int idno = IList_ExecuteScalerValue("select idno from ac where code='" + EscapeSqlText(acCode) + "'");
                            IList_execute(AcLogQuery(idno, jObject, "Modified Entry"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                excp(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Brings the schema forward by at most one upgrade step, then re-reads app_version and
        /// compares it, trimmed, with the client's version. On a match it returns the user's id,
        /// name and role name as JSON; otherwise it returns "-1". For example, a database at 1.9
        /// and a client at 1.10: update moves the database to 1.10, the versions match, and the
        /// user row is returned.
        /// </summary>
        public string IsValidUser(string json)
        {
            JObject jObject= JObject.Parse(json);
            int id = Convert.ToInt32(jObject["id"].ToString());
            string version = jObject["version"].ToString();
            string dbVersion = IList_ExecuteScalerValue_String("select app_version from companysetup");
            string Json = "";
            update(dbVersion);
            // The version is read again because update may just have changed it; comparing the
            // first reading would reject a client that is current after the upgrade.
            dbVersion = IList_ExecuteScalerValue_String("select app_version from companysetup");
            if (dbVersion.Trim() == version.Trim())
            {
                var query = "select u.USERS,u.USERS_NAME,rm.ROLE_NAME from USERS u inner join ROLEMASTER rm on rm.ROLE_ID=u.ROLE_ID where u.USERS=" + id;
                Json = IList_GetTable(query);
            }
            else
            {
                Json = "-1";
            }
            return Json;

        }

        /// <summary>
        /// Checks the trimmed token, returning the string "404" on mismatch. For the given role it
        /// lists every module with its permission flags. The left join and isnull mean a module
        /// with no RoleDetail row for the role still appears, with all flags at 0 and null time and
        /// unit.
        /// </summary>
        public string RoleDetail(string json)
        {
            JObject jObject = JObject.Parse(json);
            string token = jObject["token"].ToString();
            if (token.Trim() != app_key)
            {
                return "404";
            }
            string roleId = jObject["idno"].ToString();
            string query = " select md.MODULE_TYPE,isnull(rd.Can_Access,0) as Can_Access, isnull(rd.Can_Add,0) as Can_Add, isnull(rd.Can_Edit,0) as Can_Edit, " +
                " isnull(rd.Can_Delete,0) as Can_Delete, isnull(rd.Can_Print,0) as Can_Print, isnull(rd.Can_Post,0) as Can_Post,isnull(rd.Can_Docx,0) as Can_Docx, " +
                "isnull(rd.Can_Special,0) as Can_Special,rd.time,rd.unit  from MODULE md  left join RoleDetail rd on md.MODULE_TYPE=rd.Module and rd.Role='" +
                EscapeSqlText(roleId) + "' order by md.MODULE_NAME ";
            return IList_GetTable(query);
        }

        /// <summary>
        /// Selects the column or expression given in access for the user and module, and returns 1
        /// when its value is above 0, else 0. An exception is passed to excp and gives 0.
        /// </summary>
        public int IAccess(string access, int id, string type)
        {
            
            int result = 0;
            string selectClause = "select " + access + " from USERS u ";
            string roleMasterJoin = "inner join ROLEMASTER rm on u.ROLE_ID=rm.ROLE_ID ";
            string roleDetailJoin = "inner join RoleDetail rd on u.ROLE_ID=rd.Role ";
            string whereClause = "where rd.Module='" + EscapeSqlText(type) + "' and u.USERS=" + id + "";
            int accessValue = 0;
            try
            {
                using (this.con = new SqlConnection(this.cs))
                {
                    this.con.Open();
                    this.cm = new SqlCommand(selectClause + roleMasterJoin + roleDetailJoin + whereClause, this.con);
                    object obj = this.cm.ExecuteScalar();

                    // DBNull from a NULL column leaves accessValue at 0. With no matching row,
                    // ExecuteScalar returns null, which is not DBNull, and Convert.ToInt32 of a
                    // null object yields 0, so that case also gives 0.
                    if (obj != DBNull.Value)
                    {
                        accessValue = Convert.ToInt32(cm.ExecuteScalar());
                    }

                }
            }
            catch (Exception ex)
            {
                excp(ex.Message);
            }
            finally
            {
                if (this.con.State == System.Data.ConnectionState.Open)
                    this.con.Close();
            }
            // The value is reduced to 1 or 0, so callers can only tell whether the flag is
            // positive, not its size.
            if (accessValue > 0)
            {
                result = 1;
            }
            else
            {
                result = 0;
            }
            return result;

        }
    }
}
