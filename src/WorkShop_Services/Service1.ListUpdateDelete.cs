/*
 * Implements the service's update, delete and list operations. Each public method parses its
 * inputs and checks a token. It then picks an SQL statement through a chain of string compares on
 * the table argument and hands it to IList_execute, IList_ExecuteScalerValue(_String),
 * IList_GetTable or IList_GetDataSet. Values from the JSON body are spliced into the SQL text,
 * with strings passed through SqlText and numbers through Convert.ToInt32 or SqlNumber.
 * IList_Json_Update checks the token with Authorization, while the other public methods compare it
 * with app_key; a failed check returns 404 from the int methods and "In-Valid" from IList_Data.
 * Some deletes first read the row and write a Log entry, either through InsertLog or an inline
 * insert.
 */
using System;
using System.Data;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        /// <summary>
        /// Returns 404 when the token is rejected, 0 when table matches no branch, and -1 when the
        /// password branch finds no row; otherwise it returns whatever IList_execute gives for the
        /// branch's statement. Keys read with .ToString() must be present in the JSON, because
        /// indexing a missing key yields null and the call throws. Numeric fields go through
        /// Convert.ToInt32, which throws FormatException on text such as "abc".
        /// </summary>
        public int IList_Json_Update(string json, string table)
        {
            string sql = "";
            int result = 0;
            JObject jsonData = JObject.Parse(json);
            // A missing token key becomes an empty string rather than throwing, so the request
            // still reaches Authorization and is judged there.
            string tok = jsonData["token"] == null ? "" : jsonData["token"].ToString();

            // Any result of zero or below counts as rejection, and the method returns before any
            // SQL is built.
            if (Authorization(tok) <= 0)
            {
                return 404;
            }
            if (table == "COA info")
            {
                // Only city goes through Convert.ToString, which turns a missing key into an empty
                // string; every other field uses .ToString() and throws if absent. The JSON names
                // differ from the column names: cnic fills irn, strn fills stn, c_code fills
                // n_code, and the row is matched by the id key against code.
                sql = "update ac set add1='" + SqlText(jsonData["address"].ToString()) + "',city='" + SqlText(Convert.ToString(jsonData["city"])) + "',ph1='" + SqlText(jsonData["phone1"].ToString()) + "',ph2='" + SqlText(jsonData["phone2"].ToString())
                    + "',ph3='" + SqlText(jsonData["phone3"].ToString()) + "',fax='" + SqlText(jsonData["fax"].ToString()) + "',cell1='" + SqlText(jsonData["cell1"].ToString())
                     + "',cell2='" + SqlText(jsonData["cell2"].ToString()) + "',irn='" + SqlText(jsonData["cnic"].ToString()) + "',ntn='" + SqlText(jsonData["ntn"].ToString())
                     + "',stn='" + SqlText(jsonData["strn"].ToString()) + "',rmarks1='" + SqlText(jsonData["remarks1"].ToString()) + "',rmarks2='" + SqlText(jsonData["remarks2"].ToString())
                     + "',rmarks3='" + SqlText(jsonData["remarks3"].ToString()) + "',email='" + SqlText(jsonData["emails"].ToString()) + "',deals='" + SqlText(jsonData["deals"].ToString())
                     + "',contactperson='" + SqlText(jsonData["contactperson"].ToString()) + "',n_code='" + SqlText(jsonData["c_code"].ToString())
                    + "' where code='" + SqlText(jsonData["id"].ToString()) + "';";
                result = IList_execute(sql);

            }
            else if (table == "CompanySetup")
            {
                // The statement has no WHERE clause, so it writes these values into every row of
                // companysetup. Most JTokens go to SqlText directly, but cash_in_hnd is converted
                // to a string and trimmed first.
                sql = "Update companysetup Set name='" + SqlText(jsonData["name"]) + "',address='" + SqlText(jsonData["address"]) + "',stregno='" + SqlText(jsonData["stno"]) + "',ntnno='" + SqlText(jsonData["ntno"])
                       + "', yearstart='" + SqlText(jsonData["ystart"]) + "',yearend='" + SqlText(jsonData["yend"]) + "', contactno='" + SqlText(jsonData["contactno"]) + "',"
                       + "  image_saving='" + SqlText(jsonData["logo"]) + "',doc_db='" + SqlText(jsonData["doc_db"])
                       + "',cash_in_hnd='" + SqlText((jsonData["cash_in_hnd"]).ToString().Trim()) + "'"
                       + "";
                result = IList_execute(sql);
            }
            else if (table == "warehouse")
            {
                // The row key arrives in code and the new name in data. code must parse as an
                // integer; for example "00042" gives id=42, which matches the zero-padded CODE
                // that IList_Data returns for warehouse.
                sql = "Update warehouse set name='" + SqlText(jsonData["data"]) + "' where id=" + Convert.ToInt32((jsonData["code"]).ToString());
                result = IList_execute(sql);
            }
            else if (table == "password")
            {
                int id = Convert.ToInt32((jsonData["id"]).ToString());
                // The submitted pass is encrypted once, and the same encrypted value is used both
                // for the lookup and for the update.
                string pass = PasswordHashing.Encrypt((jsonData["pass"]).ToString());
                sql = " SELECT u.USERS FROM USERS u where u.USERS=" + id + " and u.USERS_PASS='" + SqlText(pass) + "' ";
                // The update runs only when the lookup finds a USERS row with this id whose stored
                // USERS_PASS equals the encrypted value. An empty scalar result leads to -1
                // instead.
                string str_id = IList_ExecuteScalerValue_String(sql);
                if (str_id != string.Empty)
                {
                    sql = "Update USERS set USERS_PASS='" + SqlText(pass) + "' where USERS=" + id;
                    result = IList_execute(sql);
                }
                else
                {
                    result = -1;
                }
            }
            else if (table == "bank")
            {
                // bank and Particulars share the same statement shape, with the table name taken
                // from the table argument itself.
                sql = "Update " + table + " set name='" + SqlText(jsonData["data"]) + "' where code='" + SqlText(jsonData["code"]) + "'";
                result = IList_execute(sql);
            }
            else if (table == "Particulars")
            {
                sql = "Update " + table + " set name='" + SqlText(jsonData["data"]) + "' where code='" + SqlText(jsonData["code"]) + "'";
                result = IList_execute(sql);
            }
            else if (table == "UserReg")
            {
                string pass = PasswordHashing.Encrypt((jsonData["pass"]).ToString());
                // The same active value is written to both ISACTIVE and web_Access, and USERS_PASS
                // is replaced with the newly encrypted pass on every call.
                sql = "Update USERS set USERS_NAME='" + SqlText(jsonData["name"]) + "',USERS_PASS='" + SqlText(pass) + "',ROLE_ID=" + Convert.ToInt32((jsonData["role"]).ToString())
                      + ",DESIGNATION='" + SqlText(jsonData["desig"]) + "',DEPARTMENT='" + SqlText(jsonData["depart"]) + "',ISACTIVE=" + Convert.ToInt32(jsonData["active"].ToString())
                      + ",web_Access= " + Convert.ToInt32(jsonData["active"].ToString())
                      + " where users=" + Convert.ToInt32((jsonData["id"]).ToString());
                result = IList_execute(sql);
            }
            else if (table == "RoleReg")
            {
                // The role is renamed first, in its own execution, before its permission rows are
                // rewritten.
                string roleno1 = "Update  RoleMaster set Role_Name='" + SqlText(jsonData["name"]) + "' where role_id=" + Convert.ToInt32((jsonData["role"]).ToString());
                int role = IList_execute(roleno1);
                // This overwrites the RoleMaster update's return value, so role now holds the role
                // id used in every inserted row. The method's result comes only from the later
                // batch.
                role = Convert.ToInt32((jsonData["role"]).ToString());
                // detail is a JSON array of permission rows. Each row must carry module plus the
                // eight flag columns read below, and every flag must convert to an integer.
                DataTable dt = (DataTable)JsonConvert.DeserializeObject((jsonData["detail"]).ToString(), (typeof(DataTable)));
                // The delete and all inserts are concatenated into one SQL string and sent in a
                // single IList_execute call. With an empty detail array only the delete runs,
                // which leaves the role with no RoleDetail rows.
                sql = "Delete from RoleDetail where role=" + Convert.ToInt32((jsonData["role"]).ToString());
                foreach (DataRow dr in dt.Rows)
                {
                    sql += "insert into RoleDetail(role,Module,Can_Access,Can_Add,Can_Edit,Can_Delete,Can_Print,Can_Post,Can_Docx,Can_Special)" +
                           " values(" + role + ",'" + SqlText(dr["module"]) + "'," + Convert.ToInt32(dr["Access"]) + "," + Convert.ToInt32(dr["Add"]) + "," + Convert.ToInt32(dr["Edit"]) + "," + Convert.ToInt32(dr["Delete"]) + "," +
                           Convert.ToInt32(dr["Print"]) + "," + Convert.ToInt32(dr["Post"]) + "," + Convert.ToInt32(dr["Docx"]) + "," + Convert.ToInt32(dr["Special"]) + ")";
                }
                result = IList_execute(sql);
            }
            else if (table == "ReOrder Closed")
            {
                // key_pk goes through SqlNumber, so a non-numeric idno becomes key_pk=NULL, which
                // matches no row under standard NULL comparison. closed must be an integer or
                // Convert.ToInt32 throws.
                sql = " update Purchase_Order set closed=" + Convert.ToInt32((jsonData["closed"]).ToString()) + "  where key_pk=" + SqlNumber(jsonData["idno"]);
                result = IList_execute(sql);
            }
            else if (table == "Marked Aging")
            {
                sql = "Update Sales_Master set marked=" + Convert.ToInt32((jsonData["marked"]).ToString()) + "  where key_pk=" + SqlNumber(jsonData["idno"]);
                result = IList_execute(sql);
            }
            else if (table == "tool_category")
            {
                // The tool, employee and inspection category tables and inspection_parameter_type
                // follow one pattern: the stored code is trimmed on both sides before comparing.
                // For example, a stored ' T01 ' matches code T01.
                string code = SqlText((jsonData["code"]).ToString());
                string name = SqlText((jsonData["name"]).ToString());
                int active = Convert.ToInt32((jsonData["active"]).ToString());
                sql = "Update tool_category set Name='" + name + "',active=" + active + " where LTRIM(RTRIM(code))='" + code + "';";
                result = IList_execute(sql);
            }
            else if (table == "employee_category")
            {
                string code = SqlText((jsonData["code"]).ToString());
                string name = SqlText((jsonData["name"]).ToString());
                int active = Convert.ToInt32((jsonData["active"]).ToString());
                sql = "Update employee_category set Name='" + name + "',active=" + active + " where LTRIM(RTRIM(code))='" + code + "';";
                result = IList_execute(sql);
            }
            else if (table == "employees")
            {
                // employees and inspection_parameter are keyed by a numeric id through SqlNumber
                // and also carry a category number cat. edate is inserted as quoted text, so its
                // format must be one the column accepts.
                string id = SqlNumber((jsonData["id"]).ToString());
                string name = SqlText((jsonData["name"]).ToString());
                int active = Convert.ToInt32((jsonData["active"]).ToString());
                string edate = SqlText((jsonData["edate"]).ToString());
                int cat = Convert.ToInt32((jsonData["cat"]).ToString());
                sql = "Update employees set Name='" + name + "',active=" + active + ",cat=" + cat + ", edate='" + edate + "' where id=" + id + ";";
                result = IList_execute(sql);
            }
            else if (table == "inspection_category")
            {
                string code = SqlText((jsonData["code"]).ToString());
                string name = SqlText((jsonData["name"]).ToString());
                int active = Convert.ToInt32((jsonData["active"]).ToString());
                sql = "Update inspection_category set Name='" + name + "',active=" + active + " where LTRIM(RTRIM(code))='" + code + "';";
                result = IList_execute(sql);
            }
            else if (table == "inspection_parameter")
            {
                string id = SqlNumber((jsonData["id"]).ToString());
                string name = SqlText((jsonData["name"]).ToString());
                int active = Convert.ToInt32((jsonData["active"]).ToString());
                string edate = SqlText((jsonData["edate"]).ToString());
                int cat = Convert.ToInt32((jsonData["cat"]).ToString());
                sql = "Update inspection_parameter set Name='" + name + "',active=" + active + ",cat=" + cat + ", edate='" + edate + "' where id=" + id + ";";
                result = IList_execute(sql);
            }
            else if (table == "inspection_parameter_type")
            {
                string code = SqlText((jsonData["code"]).ToString());
                string name = SqlText((jsonData["name"]).ToString());
                int active = Convert.ToInt32((jsonData["active"]).ToString());
                sql = "Update inspection_parameter_type set Name='" + name + "',active=" + active + " where LTRIM(RTRIM(code))='" + code + "';";
                result = IList_execute(sql);
            }
            // Stays 0 when table matched none of the branches.
            return result;
        }
        /// <summary>
        /// Deletes one record chosen by table and a key from the JSON body, after comparing the
        /// token with app_key. Here the token key must be present, because .ToString() is called on
        /// it directly.
        /// </summary>
        public int Ilist_Json_Delete(string json, string table)
        {
            int result = 0;
            JObject jsonData = JObject.Parse(json);
            string tok = (jsonData["token"]).ToString();

            if (tok != app_key)
            {
                return 404;
            }
            string sql = "";

            if (table == "ac")
            {
                // The trimmed code is used twice: to find the account's idno, and, through rtrim
                // on the stored value, to match the row in the delete.
                string code = SqlText((jsonData["code"]).ToString().Trim());
                sql = "select idno from ac where code='" + code + "'";
                // The numeric idno is read before the delete because it is needed afterwards as
                // the Entry value in the Log row.
                int idno = IList_ExecuteScalerValue(sql);
                sql = "  delete from ac where idno=" + idno + " and rtrim(code)='" + code + "';";
                result = IList_execute(sql);
                // Ledger cleanup and logging run only when the account delete returns a positive
                // value, so a code that matched nothing leaves the ledger untouched.
                if (result > 0)
                {
                    // Removes ledger rows of type OP that reference the account on either the
                    // d_acode or c_acode side. Ledger rows of other types are left as they are.
                    sql = " delete from ledger where type='OP' and (d_acode='" + code + "'  or c_acode='" + code + "')";
                    IList_execute(sql);
                    // The timestamp is local time formatted as yyyy-MM-dd HH:mm:ss. UserId passes
                    // through SqlNumber, so a non-numeric value is stored as NULL.
                    string log_sql = " insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values (" + idno + ",'ac','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" +
                       SqlText((jsonData["s_user"]).ToString()) + "','" + SqlText((jsonData["User"]).ToString()) + "','Deleted Entry',''," + SqlNumber(jsonData["UserId"]) + ")";
                    IList_execute(log_sql);
                }
            }
            else if (table == "maker" || table == "brand" || table == "origin" || table == "reference" || table == "part")
            {
                // The five lookup tables named in the condition share one statement built from the
                // table argument, and only those names reach it.
                sql = " delete from  " + table + "  where rtrim(code)='" + SqlText((jsonData["code"]).ToString().Trim()) + "';";
                result = IList_execute(sql);
            }
            else if (table == "prft_per")
            {
                // prft_per and labour_per are both keyed by an integer id; labour_per maps to the
                // labour_estimated table.
                sql = "delete from prft_per where id=" + Convert.ToInt32((jsonData["id"]).ToString().Trim()) + ";";
                result = IList_execute(sql);
            }
            else if (table == "labour_per")
            {
                sql = "delete from labour_estimated where id=" + Convert.ToInt32((jsonData["id"]).ToString().Trim()) + ";";
                result = IList_execute(sql);
            }
            else if (table == "item")
            {
                // item, bank and Particulars compare the trimmed input with the stored code as it
                // is, with no rtrim on the column.
                sql = "delete from item where code='" + SqlText((jsonData["code"]).ToString().Trim()) + "'";
                result = IList_execute(sql);
            }
            else if (table == "bank")
            {
                sql = "delete from bank where code='" + SqlText((jsonData["code"]).ToString().Trim()) + "'";
                result = IList_execute(sql);
            }
            else if (table == "Particulars")
            {
                sql = "delete from Particulars where code='" + SqlText((jsonData["code"]).ToString().Trim()) + "'";
                result = IList_execute(sql);
            }
            else if (table == "warehouse")
            {
                // For warehouse the integer id arrives in the code key, so "00042" deletes id 42.
                sql = "delete from warehouse where id=" + Convert.ToInt32((jsonData["code"]).ToString().Trim());
                result = IList_execute(sql);
            }
            else if (table == "model")
            {
                sql = "delete from model where id=" + Convert.ToInt32((jsonData["id"]).ToString().Trim());
                result = IList_execute(sql);
            }
            else if (table == "itemlinked")
            {
                // The row is read as table text and logged with type item before the delete runs,
                // so the log entry exists even if the delete then removes nothing.
                string data = IList_GetTable("select * from itemlinked where idno=" + Convert.ToInt32((jsonData["code"]).ToString().Trim()));
                InsertLog(Convert.ToInt32((jsonData["code"]).ToString().Trim()), "item", (jsonData["System"]).ToString(), (jsonData["User"].ToString()), "Delete Entry", data);

                sql = "delete from itemlinked where idno=" + Convert.ToInt32((jsonData["code"]).ToString().Trim());
                // Stock rows with estatus OS for this product are deleted in the same batch. SET
                // NOCOUNT ON suppresses their row-count message, and it is switched off again at
                // the end.
                sql += ";set nocount on; delete from stock where estatus='OS' and product=" + Convert.ToInt32((jsonData["code"]).ToString().Trim()) + "; set nocount off;";
                result = IList_execute(sql);
            }
            else if (table == "tool_category")
            {
                // The input code is not trimmed here; only the stored column is trimmed before
                // comparing.
                string code = SqlText((jsonData["code"]).ToString());
                sql = "delete from  tool_category  where LTRIM(RTRIM(code))='" + code + "';";
                result = IList_execute(sql);
            }
            else if (table == "tools")
            {
                string id = SqlNumber((jsonData["id"]).ToString());
                // The tool row is captured as text before deleting, so the log can keep its
                // contents.
                sql = "select * from tools where id=" + id;
                string data = IList_GetTable(sql);
                // inventory_stock rows with estatus OP for the tool are removed before the tool
                // itself, in one batch.
                sql = "delete from inventory_stock where estatus='OP' and product=" + id + ";";
                sql += "delete from tools  where id=" + id + ";";
                result = IList_execute(sql);
                if (result > 0)
                {
                    // The Entry column receives the value returned by IList_execute, not the tool
                    // id. The row captured before the delete goes into data.
                    string log_sql = "Insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(" + result + ",'TL','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','"
                         + SqlText((jsonData["System"]).ToString()) + "','" + SqlText((jsonData["User"]).ToString()) + "','Delete Entry','" + SqlText(data) + "'," + SqlNumber(jsonData["UserId"]) + ")";
                    IList_execute(log_sql);
                }
            }
            else if (table == "employee_category")
            {
                string code = SqlText((jsonData["code"]).ToString());
                sql = "delete from employee_category  where LTRIM(RTRIM(code))='" + code + "';";
                result = IList_execute(sql);
            }
            else if (table == "employees")
            {
                // A non-numeric id becomes id=NULL through SqlNumber, so the statement deletes
                // nothing.
                string id = SqlNumber((jsonData["id"]).ToString());
                sql = "delete from  employees  where id=" + id;
                result = IList_execute(sql);
            }
            else if (table == "inspection_category")
            {
                string code = SqlText((jsonData["code"]).ToString());
                sql = "delete from  inspection_category  where LTRIM(RTRIM(code))='" + code + "';";
                result = IList_execute(sql);
            }
            else if (table == "inspection_parameter")
            {
                string id = SqlNumber((jsonData["id"]).ToString());
                // sql is still empty at this point, so the prefix adds nothing.
                sql = sql + "delete from inspection_parameter  where id=" + id + ";";
                result = IList_execute(sql);
            }
            else if (table == "inspection_parameter_type")
            {
                string code = SqlText((jsonData["code"]).ToString());
                // Unlike the other code-keyed category branches, the stored code is compared
                // without LTRIM/RTRIM, so any padding in the stored value must match exactly.
                sql = sql + "delete from inspection_parameter_type  where code='" + code + "';";
                result = IList_execute(sql);
            }

            // Stays 0 when table matched no branch.
            return result;
        }
        /// <summary>
        /// Writes one Log row stamped with local time as yyyy-MM-dd HH:mm:ss, passing every text
        /// argument through SqlText. Unlike the inline log inserts, it leaves users_id out of the
        /// column list.
        /// </summary>
        private void InsertLog(int entryno, string vtype, string system, string user, string status, string data)
        {
            string sql = "insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(" + entryno + ",'" + SqlText(vtype) + "','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + SqlText(system) + "','" + SqlText(user) + "','" + SqlText(status) + "','" + SqlText(data) + "')";
            IList_execute(sql);
        }
        /// <summary>
        /// Deletes by an integer id the caller has already typed, so no value parsing happens here.
        /// The token must equal app_key or 404 is returned.
        /// </summary>
        public int IList_Delete(string table, int id, string token)
        {
            int result = 0;
            string sql = "";

            if (token != app_key)
            {
                return 404;
            }

            // The first chain covers the simple lookup tables: city is keyed by idno, while market
            // and state are keyed by id.
            if (table == "city")
            {
                sql = "Delete from " + table + " where idno=" + id;
            }
            else if (table == "market")
            {
                sql = "Delete from " + table + " where id=" + id;
            }
            else if (table == "state")
            {
                sql = "Delete from " + table + " where id=" + id;
            }
            // This is a second, separate chain. Since table holds a single name, at most one
            // branch across both chains sets sql.
            if (table == "RoleReg")
            {
                // Dependent rows are deleted before their parent in the same batch, RoleDetail
                // before ROLEMASTER and User_Warehouse before Users. This way no child row is left
                // referencing a removed parent.
                sql = "Delete from RoleDetail where Role=" + id + ";Delete from ROLEMASTER where Role_Id=" + id;
            }
            else if (table == "Users")
            {
                sql = "Delete from User_Warehouse where Users=" + id + ";Delete from Users where Users=" + id;
            }
            else if (table == "COA")
            {
                // For COA the same id is used both as the ADDRES id and as the AC acode.
                sql = "DELETE FROM ADDRES where id=" + id + "; DELETE  FROM AC WHERE acode=" + id;
            }
            result = IList_execute(sql);
            return result;
        }
        /// <summary>
        /// Returns a list's data as a string, built by IList_GetTable for single queries or
        /// IList_GetDataSet for every multi-statement query and some single ones. The order of the
        /// SELECTs fixes the order of the result sets.
        /// </summary>
        public string IList_Data(string table, string token)
        {
            string sql = "";
            string data = "";
            // table is trimmed first, so ' city ' and 'city' select the same branch.
            table = table.Trim();
            if (token != app_key)
            {
                // A wrong token yields the literal string In-Valid instead of data.
                data = "In-Valid";
                return data;
            }
            // notify stands alone, and the groups below are separate if/else chains. Because table
            // holds one name, only one branch assigns data, and an unknown name returns the empty
            // string.
            if (table == "notify")
            {
                sql = " select notify from companysetup ";
                data = IList_ExecuteScalerValue_String(sql);
            }
            if (table == "Vehicle")
            {
                sql = " Select * from Vehicle";
                data = IList_GetTable(sql);
            }
            else if (table == "city")
            {
                // Returns two result sets: cities joined to their state, with a missing state
                // shown as an empty State Code, followed by the full state list ordered by name.
                sql = "select City.code,City.name,state.name as State," +
                        "isnull(state.code,'') as [State Code],City.idno as id from City " +
                        "left join state on City.state=state.code order By name;" +
                        "  select * from state order by name;";
                data = IList_GetDataSet(sql);
            }
            else if (table == "market")
            {
                // Returns the market list plus the same city query used by the city branch, so
                // both lists come back in one call.
                sql = " select market.code,market.name,city.name as City,city.code as [City Code],market.id from market left join city on city.code=market.city " +
                       "order by market.name;select City.code,City.name,state.name as State,isnull(state.code,'') as [State Code],City.idno as id from City " +
                      "left join state on City.state=state.code order By name;";
                data = IList_GetDataSet(sql);
            }
            else if (table == "state")
            {
                sql = " select * from state;";
                data = IList_GetDataSet(sql);
            }
            else if (table == "subhead")
            {
                // The first set holds Parent accounts that no Child account names as its parent,
                // with the parent's title as Type. The second set holds all Parent accounts.
                sql = "select Code,Title as Name,isnull(Parent,'') as Parent,(select title from ac ac1 where ac1.code=ac.parent)" +
                        " as Type from ac where type='Parent' and code not in(select distinct parent from ac where type='Child');" +
                        "select Code,Title,Parent,(select title from ac ac1 where ac1.code=ac.parent) as Type from ac where type='Parent';";
                data = IList_GetDataSet(sql);
            }
            else if (table == "maker" || table == "brand" || table == "reference" || table == "origin")
            {
                // These four lookup tables share one column layout, so the table name is spliced
                // in directly; only the listed names reach this query.
                sql = " Select code as Code,name as Name,short_code as Short_Code from " + table + " order by Name;";
                data = IList_GetDataSet(sql);
            }
            else if (table == "units")
            {
                // mrk_default is wrapped in isnull, so rows without a value report 0 in the
                // Default column; prft_per and labour_per do the same.
                sql = " Select code as Code,name as Name,short_code as Short_Code,isnull(mrk_default,0) as [Default] from " + table + " order by Name;";
                data = IList_GetDataSet(sql);
            }
            else if (table == "prft_per")
            {
                sql = " Select id as Id,profit as [Profit(%)],isnull(mrk_default,0) as [Default] from " + table + " order by profit;";
                data = IList_GetDataSet(sql);
            }
            else if (table == "labour_per")
            {
                sql = " Select id as Id,charges as [Labour(%)],isnull(mrk_default,0) as [Default] from labour_estimated order by charges;";
                data = IList_GetDataSet(sql);
            }
            else if (table == "model")
            {
                sql = " Select id,model.code as Code,model.name as Name,maker.name as Maker,isnull(maker.code,'') as maker_code  from model left join maker on maker.code=model.maker" +
                    " order by model.name; Select code as Code,name as Name,short_code as Short_Code from maker order by Name;";
                data = IList_GetDataSet(sql);
            }
            else if (table == "item")
            {
                sql = " Select item.code as Code,item.name as Name,isnull(item.short_code,'') as Short_Code,rf.name as Reference,isnull(rf.code,'') as Ref_code " +
                       " from Item left join reference rf on rf.code=item.reference order by name;" +
                      "  Select code as Code,name as Name from reference order by name;";
                data = IList_GetDataSet(sql);
            }
            else if (table == "COA")
            {
                // Returns four sets in this order: all accounts with a missing parent shown as
                // '0-', then cities, then markets, then selected Parent accounts ordered by code.
                // That last set holds Parents with no children at all plus Parents with at least
                // one Child; Parents whose only children are other Parents are left out.
                sql = "select Code,Title as Name,Type,isnull(parent,'0-') as Parent,ISNULL(iden,'') as iden from ac ; "
                + "select * from city order by name;select * from market order by name; " +
                        "select code,title as name from (  " +
                        " select * from ac where type='Parent' and code not in(select distinct parent from ac where parent is not null ) " +
                        "    union all  " +
                        " select * from ac where type='Parent' and code in (select distinct parent from ac where type='Child') " +
                        "    )a order by a.code;";
                data = IList_GetDataSet(sql);
            }
            else if (table == "COA Add")
            {
                // Returns Parent accounts with a missing parent defaulted to 0, as a DataSet with
                // a single table.
                sql = "select acode,TITLE,Type,ac_no,name_urdu,isnull(parent,0) as Parent from ac where Type='Parent';";
                data = IList_GetDataSet(sql);
            }
            else if (table == "Ledger Ac")
            {
                sql = " select * from ac order by title;";
                data = IList_GetTable(sql);
            }
            else if (table == "CompanySetup")
            {
                // Returns two sets: the company setup rows, then Child accounts ordered by title.
                sql = " Select * from CompanySetup;select code,title from ac where type='Child'order by title;";
                data = IList_GetDataSet(sql);
            }

            if (table == "warehouse")
            {
                // Pads the id to five digits. For example, id 42 becomes '0000042' after CONCAT
                // and '00042' after RIGHT, while id 123456 becomes '23456'.
                sql = "SELECT RIGHT(CONCAT('00000', ISNULL(id,'')), 5) as CODE,NAME FROM " + table;
                data = IList_GetTable(sql);
            }
            if (table == "bank")
            {
                sql = "SELECT  CODE,NAME FROM " + table + "";
                data = IList_GetTable(sql);
            }
            if (table == "Particulars")
            {
                sql = "SELECT  CODE,NAME FROM " + table + "";
                data = IList_GetTable(sql);
            }
            if (table == "Log")
            {
                // The Log branch returns user ids and names, not log rows.
                sql = "select USERS,USERS_NAME from USERS order by USERS_NAME;";
                data = IList_GetTable(sql);
            }
            else if (table == "Pending Cheque")
            {
                // Lists BR voucher detail lines whose id has not been used as the issued value of
                // any BP voucher line. Cheque dates use style 105, dd-mm-yyyy.
                sql = "select  v.id,vm.Entry,Convert(varchar(11) ,v.cheqdate,105) as Date,v.chequeno,v.credit,v.bank,v.chequetitle " +
                " from VoucherMaster vm " +
                " inner join VoucherDetail v on vm.idno=v.MEntry ";
                sql += "   where  vm.type='BR' and v.Id not in(select distinct issued " +
                  "from VoucherMaster vm inner join VoucherDetail vd on vm.idno=vd.MEntry where vm.type='BP'" +
                  " and issued is not null)   ";
                data = IList_GetTable(sql);
            }
            else if (table == "Pending Authorization")
            {
                // Unions sales orders, purchase orders and quotations whose auth_by is null, each
                // labeled with its type, ordered by the date part of clkdate, then invoice_no,
                // then type. UNION ALL needs the om.* columns of the three tables to line up in
                // count and type.
                sql = "select * from (  select om.*,ac.title,'Sales Order' as type from Order_Master om" +
                    " inner join ac on ac.code=om.acode" +
                    " where om.auth_by is null" +
                    "  union all " +
                    " select om.*,ac.title,'Purchase Order' from Purchase_Order om" +
                    " inner join ac on ac.code=om.acode" +
                    " where om.auth_by is null" +
                    "  union all " +
                    " select om.*,ac.title,'Quotation' from Quotation_Master om" +
                    " inner join ac on ac.code=om.acode" +
                    " where om.auth_by is null" +
                    "  )a order by cast(a.clkdate as Date),a.invoice_no,a.type";
                data = IList_GetTable(sql);
            }
            else if (table == "UserManagament")
            {
                // Builds six result sets in concatenation order: warehouses, users, user-warehouse
                // links, roles that have at least one RoleDetail row, modules by name, and all
                // RoleDetail rows.
                string sql1 = " Select id,Code,Name from Warehouse; ";
                string sql2 = @"Select * from users;";
                string sql3 = "Select * from user_warehouse;";
                string sql5 = @"select * from ROLEMASTER rm where rm.ROLE_ID in( select rd.Role from RoleDetail rd where rd.Role=rm.ROLE_ID);";
                string sql6 = " select * from MODULE Order By Module_Name;";
                string sql7 = " select * from RoleDetail;";
                sql = sql1 + sql2 + sql3 + sql5 + sql6 + sql7;
                data = IList_GetDataSet(sql);
            }
            else if (table == "Get Product")
            {
                // Returns each linked item's idno with its partno and linkno as a single table.
                sql = " select idno,partno,linkno from itemlinked;";
                data = IList_GetTable(sql);
            }
            else if (table == "Get Customer")
            {
                // Returns only Child accounts, with city and market names joined in when present,
                // ordered by title.
                sql = " select ac.Code,Title,iden,city_code,market,City.name as City,market.name as [Market Name] from ac " +
                        " left join City on City.code=ac.city_code " +
                        " left join market on market.code=ac.market " +
                        " where type='Child' order By Title;";
                data = IList_GetTable(sql);
            }
            else if (table == "Find Quotation Load")
            {
                // Returns three sets of distinct values from Quotation_Master, one per column,
                // each sorted.
                sql = "Select distinct vn_number from Quotation_Master order by vn_number;";
                sql += "Select distinct reg_number from Quotation_Master order by reg_number;";
                sql += "Select distinct contactno from Quotation_Master order by contactno;";
                data = IList_GetDataSet(sql);
            }
            else if (table == "tool_category")
            {
                sql = " select Code,Name,Active from tool_category order by id desc;";
                data = IList_GetTable(sql);
            }
            else if (table == "tools")
            {
                sql = " Select * from tools order by id desc;" +
                    "select * from tool_category order by name;";
                data = IList_GetDataSet(sql);
            }
            else if (table == "employee_category")
            {
                sql = " select Code,Name,Active from employee_category order by id desc;";
                data = IList_GetTable(sql);
            }
            else if (table == "employees")
            {
                sql = " select * from employee_category order by name;" +
                      "Select * from employees order by id desc";
                data = IList_GetDataSet(sql);
            }
            else if (table == "inspection_category")
            {
                sql = " select Code,Name,Active from inspection_category order by id desc;";
                data = IList_GetTable(sql);
            }
            else if (table == "inspection_parameter")
            {
                // The first set comes from inspection_category, including its id, and is followed
                // by the parameter list, newest first.
                sql = " select id,Code,Name,Active from inspection_category order by name;" +
                    "Select * from inspection_parameter order by id desc;";
                data = IList_GetDataSet(sql);
            }
            else if (table == "inspection_parameter_type")
            {
                sql = " select Code,Name,Active from inspection_parameter_type order by id desc;";
                data = IList_GetTable(sql);
            }
            return data;
        }
        /// <summary>
        /// Turns a value into SQL number text or the literal NULL. The trimmed text is returned
        /// when it parses as a decimal with an optional sign and decimal point under invariant
        /// culture. For example ' -12.5 ' gives '-12.5', while '1,000', '1e5', '' and null all give
        /// NULL because thousands separators and exponents are not allowed.
        /// </summary>
        private static string SqlNumber(object value)
        {
            string text = value == null ? "" : value.ToString().Trim();
            decimal number;
            if (decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number))
            {
                // The trimmed original text is returned rather than a reformatted decimal, so
                // '007' stays '007'.
                return text;
            }
            return "NULL";
        }
    }
}
