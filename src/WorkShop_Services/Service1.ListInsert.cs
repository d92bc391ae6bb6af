/*
 * Saves one record of a master-data table named by the caller, taking the field values from a JSON
 * payload. The single method checks the payload's token, then branches on the table name. Each
 * branch chooses between insert and update, usually by whether an id or code field is blank,
 * builds SQL text and passes it with SqlParameters to the class's IList_execute or scalar helpers.
 * New codes come from reading the current highest code and adding one. The method returns the
 * helper's result, a negative or 404 status, or 0 when no branch matches the table name.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Data.SqlClient;
using System.Data;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using System.Data.SqlTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Security.AccessControl;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        /// <summary>
        /// The table argument picks the branch by exact, case-sensitive comparison, so
        /// "Particulars", "UserReg" and "RoleReg" must keep their capitals. The json must be a JSON
        /// object carrying the fields its branch reads.
        /// </summary>
        public int  IList_Json_Insert(string json, string table)
        {
            int count = 0;
            string sql = "";
            // JObject.Parse throws if the text is not valid JSON or is not an object, so bad input
            // surfaces as an exception rather than a status code.
            JObject o = JObject.Parse(json);
            // A missing token key becomes an empty string, so Authorization is still called and
            // decides the outcome.
            string token =(o["token"] == null) ? "" : o["token"].ToString();
            // Authorization must return a positive value for the request to go on. Zero or a
            // negative value ends the call before any SQL is built.
            if (Authorization(token) <= 0)
            {
                return 404;
            }

           
            // Most single-record branches share one pattern: a blank id or code means a new row,
            // and anything else means update the existing row.
            if (table == "state")
            {
                if (o["id"].ToString().Trim()==String.Empty) {
                    // The appended SELECT SCOPE_IDENTITY() reads back the identity of the new row
                    // in the same batch. Here the result goes through IList_execute like any other
                    // statement.
                    sql = "Insert Into state(Code,Name) values(@code,@name); SELECT SCOPE_IDENTITY() AS CODE";
                } else
                {
                    sql= " Update state set code=@code,name=@name where id=@id";
                }
                // All three parameters are passed on both paths, even though the insert SQL never
                // uses @id. Convert.ToString turns a missing key into an empty string, so absent
                // fields become blanks, not nulls.
                count = IList_execute(sql, new SqlParameter("@code", Convert.ToString(o["code"])), new SqlParameter("@name", Convert.ToString(o["name"])), new SqlParameter("@id", Convert.ToString(o["id"])));
            }
            //market
            else if (table == "market")
            {
                // For market, the JSON field "head" is stored in the city column. The city branch
                // below uses "head" the same way for its state column.
                if (o["id"].ToString().Trim() == String.Empty)
                {
                    sql = "Insert Into market(Code,Name,city) values(@code,@name,@head); SELECT SCOPE_IDENTITY() AS CODE";
                }
                else
                {
                    sql = " Update market set code=@code,name=@name,city=@head where id=@id";
                }
                count = IList_execute(sql, new SqlParameter("@code", Convert.ToString(o["code"])), new SqlParameter("@name", Convert.ToString(o["name"])), new SqlParameter("@head", Convert.ToString(o["head"])), new SqlParameter("@id", Convert.ToString(o["id"])));
            }
            //city
            else if (table == "city")
            {
                if (o["id"].ToString().Trim() == String.Empty)
                {
                    sql = "Insert Into city(Code,Name,state) values(@code,@name,@head); SELECT SCOPE_IDENTITY() AS CODE";
                }
                else
                {
                    // The city update matches on the idno column, while state and market match on
                    // id.
                    sql = " Update city set code=@code,name=@name,state=@head where idno=@id";
                }
                count = IList_execute(sql, new SqlParameter("@code", Convert.ToString(o["code"])), new SqlParameter("@name", Convert.ToString(o["name"])), new SqlParameter("@head", Convert.ToString(o["head"])), new SqlParameter("@id", Convert.ToString(o["id"])));
            }
            //subhead
            else if (table == "subhead")
            {
                // This branch is chosen by the "action" field rather than a blank id: only the
                // exact text "add" inserts, and any other value updates.
                if (o["action"].ToString().Trim() == "add")
                {
                    sql = "insert into ac(code,title,type,parent,nat)  values(@code,@name,'Parent',@head,@nat);";
                }
                else
                {
                    // The stored code is right-trimmed and compared with the trimmed input, so
                    // trailing spaces on either side don't stop a match. The insert path keeps the
                    // untrimmed @code.
                    sql = " Update ac set title=@name where rtrim(code)=@code_trim;";
                }
                // The subhead insert writes 'Parent' as a literal type, and the update changes
                // only the title.
                count = IList_execute(sql, new SqlParameter("@code", Convert.ToString(o["code"])), new SqlParameter("@code_trim", Convert.ToString(o["code"]).Trim()), new SqlParameter("@name", Convert.ToString(o["name"])),
                    new SqlParameter("@head", Convert.ToString(o["head"])), new SqlParameter("@nat", Convert.ToString(o["nat"])));
            }
            //maker,Brand,Reference,Origin
            else if (table == "maker" || table == "brand" || table == "reference" || table =="origin")
            {
                // These four tables share one shape (code, name, short_code), so a single branch
                // serves them and takes the table name straight from the argument.
                if (o["code"].ToString().Trim() == String.Empty)
                {
                    // Codes are stored as text but sorted numerically with a cast, so "010" ranks
                    // above "009"; a plain text sort would also agree here only because every code
                    // is padded to the same width.
                    sql = " select top 1 cast(code as int) from " + table+ " order by cast (code as Int)  desc ";
                    // Next code is the highest plus one, padded to three digits. For example, a
                    // top code of 41 gives 42 and then "042". Past 999 the padding no longer holds
                    // the width, since PadLeft never truncates.
                    string nsql = (IList_ExecuteScalerValue(sql) + 1).ToString().PadLeft(3, '0');
                    // The generated code is placed in the SQL text as a quoted literal, while name
                    // and short_code still go in as parameters.
                    sql = "insert into " + table + "(code,name,short_code)  values('" +nsql  + "',@name,@short_code);";
                }
                else
                {
                    // The update keeps the row's code and changes only name and short_code,
                    // finding the row by its right-trimmed code.
                    sql = " Update "+ table + " set name=@name,short_code=@short_code where rtrim(code)=@code;";
                }
                count = IList_execute(sql, new SqlParameter("@name", Convert.ToString(o["name"])), new SqlParameter("@short_code", Convert.ToString(o["short_code"])), new SqlParameter("@code", Convert.ToString(o["code"]).Trim()));
            }
            else if (table == "units")
            {
                // The "active" field must hold an integer; any positive value marks this unit as
                // the default.
                int active = Convert.ToInt32(o["active"].ToString());
                if (o["code"].ToString().Trim() == String.Empty)
                {
                    // The clearing statement runs first and on its own, so every unit loses its
                    // default flag before this row's flag is written. Run afterwards, it would
                    // clear the new default too.
                    if (active > 0)
                    {
                        IList_execute("update units set mrk_default=0");
                    }
                    // Unit codes use the same highest-plus-one scheme as maker and brand, padded
                    // to three digits.
                    sql = " select top 1 cast(code as int) from " + table + " order by cast (code as Int)  desc ";
                    string nsql = (IList_ExecuteScalerValue(sql) + 1).ToString().PadLeft(3, '0');
                    sql = "insert into " + table + "(code,name,short_code,mrk_default)  values('" + nsql + "',@name,@short_code," + Convert.ToInt32(o["active"].ToString()) + ");";
                }
                else
                {
                    if (active > 0)
                    {
                        IList_execute("update units set mrk_default=0");
                    }
                    // mrk_default is given the raw integer from "active", so a value such as 2 is
                    // stored as 2, not normalised to 1.
                    sql = " Update " + table + " set name=@name,short_code=@short_code,mrk_default=" + Convert.ToInt32(o["active"].ToString()) + " where rtrim(code)=@code;";
                }
                count = IList_execute(sql, new SqlParameter("@name", Convert.ToString(o["name"])), new SqlParameter("@short_code", Convert.ToString(o["short_code"])), new SqlParameter("@code", Convert.ToString(o["code"]).Trim()));
            }

            //prft_per
            else if (table == "prft_per")
            {
                // Profit percentages are keyed by a numeric id instead of a padded code, and as
                // with units, a positive "active" value makes the row the single default.
                int active = Convert.ToInt32(o["active"].ToString());
                if (o["id"].ToString().Trim() == String.Empty)
                {
                    if (active > 0)
                    {
                        IList_execute("update prft_per set mrk_default=0");
                    }
                    // The next id is the highest id plus one with no padding. For example, a top
                    // id of 7 gives 8.
                    sql = " select top 1 id from " + table + " order by id desc ";
                    string nsql = (IList_ExecuteScalerValue(sql) + 1).ToString();
                    // The profit value is parsed with Convert.ToDecimal and written into the SQL
                    // text as a number literal, so "profit" must be a parseable decimal or the
                    // call throws.
                    sql = "insert into prft_per(id,profit,mrk_default)  values('" + nsql + "'," + Convert.ToDecimal(o["profit"].ToString()) + "," + Convert.ToInt32(o["active"].ToString()) + ");";
                }
                else
                {
                    if (active > 0)
                    {
                        IList_execute("update prft_per set mrk_default=0");
                    }
                    sql = " Update prft_per set profit=" + Convert.ToDecimal(o["profit"].ToString()) + ",mrk_default=" + Convert.ToInt32(o["active"].ToString()) + " where id=@id;";
                }
                // Only @id is bound as a parameter. The insert text doesn't use it, and the update
                // uses it to pick the row.
                count = IList_execute(sql, new SqlParameter("@id", Convert.ToString(o["id"]).Trim()));
            }


            //labour_per
            else if (table == "labour_per")
            {
                // The table name "labour_per" maps onto the labour_estimated table. Its charges
                // column is filled from the JSON field "profit", and the steps match the prft_per
                // branch.
                int active = Convert.ToInt32(o["active"].ToString());
                if (o["id"].ToString().Trim() == String.Empty)
                {
                    if (active > 0)
                    {
                        IList_execute("update labour_estimated set mrk_default=0");
                    }
                    sql = " select top 1 id from labour_estimated order by id desc ";
                    string nsql = (IList_ExecuteScalerValue(sql) + 1).ToString();
                    // The new id is quoted as a string literal in the values list; SQL Server
                    // converts it to the id column's type on insert.
                    sql = "insert into labour_estimated(id,charges,mrk_default)  values('" + nsql + "'," + Convert.ToDecimal(o["profit"].ToString()) + "," + Convert.ToInt32(o["active"].ToString()) + ");";
                }
                else
                {
                    if (active > 0)
                    {
                        IList_execute("update labour_estimated set mrk_default=0");
                    }
                    sql = " Update labour_estimated set charges=" + Convert.ToDecimal(o["profit"].ToString()) + ",mrk_default=" + Convert.ToInt32(o["active"].ToString()) + " where id=@id;";
                }
                count = IList_execute(sql, new SqlParameter("@id", Convert.ToString(o["id"]).Trim()));
            }

            //model
            else if (table == "model")
            {
                // Model inserts write the JSON "head" value into maker and generate a three-digit
                // code.
                if (o["code"].ToString().Trim() == String.Empty)
                {
                    sql = " select top 1 cast(code as int) from model order by cast (code as Int)  desc ";
                    string nsql = (IList_ExecuteScalerValue(sql) + 1).ToString().PadLeft(3, '0');
                    sql = "insert into model(code,name,maker)  values('" + nsql + "',@name,@head);";
                }
                else
                {
                    // On update the "code" field is compared with the id column, not code, so
                    // callers must send the model's id in "code" when editing.
                    sql = " Update model set name=@name,maker=@head where id=@code";
                }
                count = IList_execute(sql, new SqlParameter("@name", Convert.ToString(o["name"])), new SqlParameter("@head", Convert.ToString(o["head"])), new SqlParameter("@code", Convert.ToString(o["code"]).Trim()));
            }


            //item
            else if (table == "item")
            {
                // Items follow the maker pattern but pad the generated code to five digits. For
                // example, a top code of 123 gives "00124". "head" goes into the reference column.
                if (o["code"].ToString().Trim() == String.Empty)
                {
                    sql = " select top 1 cast(code as int) from " + table + " order by cast (code as Int)  desc ";
                    // If the table is empty, this depends on what IList_ExecuteScalerValue returns
                    // for no row. If that is zero, the first code is "00001".
                    string nsql = (IList_ExecuteScalerValue(sql) + 1).ToString().PadLeft(5, '0');
                    sql = "insert into " + table + "(code,name,short_code,reference)  values('" + nsql + "',@name,@short_code,@head);";
                }
                else
                {
                    sql = " Update " + table + " set name=@name,short_code=@short_code,reference=@head where rtrim(code)=@code;";
                }
                count = IList_execute(sql, new SqlParameter("@name", Convert.ToString(o["name"])), new SqlParameter("@short_code", Convert.ToString(o["short_code"])), new SqlParameter("@head", Convert.ToString(o["head"])),
                    new SqlParameter("@code", Convert.ToString(o["code"]).Trim()));
            }


            //itemlinked
            else if (table == "itemlinked")
            {
                // old_data stays empty for new items and holds a snapshot of the existing row on
                // edits, which is then written to the Log table.
                string old_data = "";
                if (o["id"].ToString().Trim() == String.Empty)
                {
                    // A linkno that differs from the item's own partno must already exist as the
                    // linkno of some itemlinked row, or the call returns -2. The linkno is trimmed
                    // here but partno is not, so trailing spaces on partno force this check.
                    if (o["linkno"].ToString().Trim() != o["partno"].ToString())
                    {
                        sql = " select * from itemlinked where LTRIM(RTRIM(linkno))=@linkno ";
                        count = IList_ExecuteScalerValue(sql, new SqlParameter("@linkno", o["linkno"].ToString().Trim()));
                        if (count <= 0)
                        {
                            return -2;
                        }
                    }

                    // A partno already present (matched on its right-trimmed stored value) yields
                    // a positive idno, and the call returns -1 without writing anything.
                    sql = "Select idno from itemlinked where rtrim(partno)=@partno";
                    count = IList_ExecuteScalerValue(sql, new SqlParameter("@partno", o["partno"].ToString()));
                    if (count > 0)
                    {
                        return -1;
                    }


                    // The new idno is the highest existing idno plus one. The same number serves
                    // as the Log entry, the itemlinked key and the stock product.
                    sql = " select top 1 idno from itemlinked order by  idno  desc ";
                    int entrynew = IList_ExecuteScalerValue(sql) + 1;

                    string s_user = o["User"].ToString();
                    string sys_name = o["System"].ToString();

                    // The log row records a 'New Entry' with an empty data column. The current
                    // server time is written as a yyyy-MM-dd HH:mm:ss literal.
                    sql = "insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(" + entrynew + ",'Item','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',@sys_name,@s_user,'New Entry','');";
                    // The model_maker column gets the raw @model value, and model gets the code
                    // looked up from the model table by that id. The item is always saved with
                    // verified set to 0.
                    sql = sql + " INSERT INTO [dbo].[itemlinked]   ([idno],[origin],[maker],[model_maker],[model],[brnad],[part],[partno]   ,[linkno],[desc1],[desc2],[desc_cr],[model_cr],[op_qty],[op_cost],[op_amt]   ,[unit],[re_qty],[re_level],[kept_place],[pu_max],[pu_min],[pu_qty],[sa_max],[sa_min]   ,[sa_qty],[item_code],[model_year],[package],[wght_gross],[wght_net],[oem],[misc1],[misc2],[size],[engine_num],[verified],profit_per) values  (" + entrynew + ",@origin,@maker,@model,(select top 1 code from model where id=@model),@brand,@part,@partno   ,@linkno,@desc1,@desc2,@desc_cr,@model_cr,@op_qty,@op_cost,@op_amount   ,@unit,@re_qty,@re_level,@kept_place,@pu_max,@pu_min,@pu_qty,@sa_max,@sa_min   ,@sa_qty,@itemcode,@modelyear,@package,@weight_gross,@weight_net,@oem,@misc1,@misc2,@size,@engine,0," + Convert.ToDecimal(o["profit"].ToString()) + "); ";
                    // An opening-stock row with estatus 'OS' is created for the new item. Its
                    // quantity, rate and both amounts come from the opening values, and net_amount
                    // equals gross_amount.
                    sql = sql + " insert into stock(edate,estatus,product,description,rec,rate,gross_amount,net_amount)   values('" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','OS'," + entrynew + ",@desc_cr,@op_qty,@op_cost,@op_amount,@op_amount);";
                }
                else
                {
                    // On edit, the linkno check leaves out the item's own row, so the linked part
                    // must be a different itemlinked row.
                    if (o["linkno"].ToString().Trim() != o["partno"].ToString())
                    {
                        sql = " select idno from itemlinked where LTRIM(RTRIM(linkno))=@linkno and idno!=@id";
                        count = IList_ExecuteScalerValue(sql, new SqlParameter("@linkno", o["linkno"].ToString().Trim()), new SqlParameter("@id", o["id"].ToString()));
                        if (count <= 0)
                        {
                            return -2;
                        }
                    }

                    // The row is read before the update runs, so the log keeps the values as they
                    // were before this change.
                    old_data = IList_GetTable("Select * from itemlinked where idno=@id", new SqlParameter("@id", o["id"].ToString()));
                    string s_user = o["User"].ToString();
                    string sys_name = o["System"].ToString();

                    // The log entry reuses the item's idno as Entry and stores the earlier
                    // snapshot in data, marked 'Modified Entry'.
                    sql = "insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@id,'Item','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',@sys_name,@s_user,'Modified Entry',@old_data);";
                    sql = sql + " Update  [dbo].[itemlinked] set   origin=@origin,maker=@maker,model_maker=@model,model=(select top 1 code from model where id=@model),part=@part,brnad=@brand,partno=@partno  ,linkno=@linkno,desc1=@desc1,desc2=@desc2,desc_cr=@desc_cr,model_cr=@model_cr,op_qty=@op_qty,op_cost=@op_cost,op_amt=@op_amount  ,unit=@unit,re_qty=@re_qty,re_level=@re_level,kept_place=@kept_place,pu_max=@pu_max,pu_min=@pu_min,pu_qty=@pu_qty,sa_max=@sa_max,sa_min=@sa_min  ,sa_qty=@sa_qty,item_code=@itemcode,model_year=@modelyear,package=@package  ,wght_gross=@weight_gross,wght_net=@weight_net,oem=@oem,misc1=@misc1,misc2=@misc2,  size = @size,engine_num = @engine,profit_per=" + Convert.ToDecimal(o["profit"].ToString()) + "  where idno=@id";
                    // Only the item's 'OS' stock row is rewritten, so the opening stock stays in
                    // step with the edited opening quantity, cost and amount.
                    sql = sql + " update stock set description=@desc_cr,rec=@op_qty,rate=@op_cost,gross_amount=@op_amount,net_amount=@op_amount where product=@id and estatus='OS';";
                }
                // The parameter list is built in three groups. Text fields are passed as strings.
                // Numeric and key fields become DBNull when their trimmed text is "null" in any
                // case, and are otherwise passed as strings. The log values come last. Every
                // parameter is supplied on both paths, even those the SQL doesn't use.
                count = IList_execute(sql, new[] { "origin", "maker", "brand", "part", "partno", "linkno", "desc1", "desc2", "desc_cr", "model_cr", "unit", "kept_place", "itemcode", "modelyear", "package", "oem", "misc1", "misc2", "size", "engine" }
                    .Select(f => new SqlParameter("@" + f, Convert.ToString(o[f])))
                    .Concat(new[] { "id", "model", "op_qty", "op_cost", "op_amount", "re_qty", "re_level", "pu_max", "pu_min", "pu_qty", "sa_max", "sa_min", "sa_qty", "weight_gross", "weight_net" }
                    .Select(f => new SqlParameter("@" + f, Convert.ToString(o[f]).Trim().ToLower() == "null" ? (object)DBNull.Value : Convert.ToString(o[f]))))
                    .Concat(new[] { new SqlParameter("@sys_name", Convert.ToString(o["System"])), new SqlParameter("@s_user", Convert.ToString(o["User"])), new SqlParameter("@old_data", old_data) }).ToArray());
            }


            //warehouse
            else if (table == "warehouse")
            {
                // Warehouses are insert-only here: there is no update path, and only the "data"
                // field is read, as the name.
                sql = "Insert Into warehouse(Name) values(@data); SELECT SCOPE_IDENTITY() AS CODE";
                count = IList_execute(sql, new SqlParameter("@data", Convert.ToString(o["data"])));
            }

            //bank
             else if (table == "bank")
            {
                // Bank codes are five-digit padded text, and the next code comes from the
                // numerically highest existing code.
                string query = " select top 1 isnull(Code,0) from bank  order by CAST(Code AS INT) desc";
                string code = IList_ExecuteScalerValue_String(query);

                // An empty result is treated as an empty table, so the first bank gets "00001".
                if (code==String.Empty)
                {
                    code = "00001";
                }
                else
                {
                    // For example, a top code of "00041" converts to 41, becomes 42 and is padded
                    // back to "00042". Codes that aren't numeric make Convert.ToInt32 throw.
                    code = (Convert.ToInt32(code) + 1).ToString().PadLeft(5, '0');
                }
                sql = "Insert Into bank(Code,Name) values('" + code + "',@data);";
                count = IList_execute(sql, new SqlParameter("@data", Convert.ToString(o["data"])));          
            }

            //particulars
             else if (table == "Particulars")
            {
                // Particulars uses the same five-digit scheme as bank, with the table name taken
                // from the argument.
                string query = " select top 1 isnull(Code,0) from " + table + "  order by CAST(Code AS INT) desc";
                string code = IList_ExecuteScalerValue_String(query);

                if (code == String.Empty)
                {
                    code = "00001";
                }
                else
                {
                    code = (Convert.ToInt32(code) + 1).ToString().PadLeft(5, '0');
                }
                sql = "Insert Into Particulars(Code,Name) values('" + code + "',@data);";
                count = IList_execute(sql, new SqlParameter("@data", Convert.ToString(o["data"])));
            }

            //Users Registration
             else if (table == "UserReg")
            {
                // The password is passed through PasswordHashing.Encrypt before it is stored, and
                // the result is placed as a quoted literal in the insert.
                string enpass = PasswordHashing.Encrypt(Convert.ToString(o["pass"]));
                sql = "insert into USERS(USERS_NAME,USERS_PASS,ROLE_ID,DESIGNATION,DEPARTMENT,ISACTIVE,web_Access) values(@name,'" + enpass + "'," + Convert.ToInt32(o["role"].ToString()) + ",@desig,@depart," + Convert.ToInt32(o["active"].ToString()) + ","+Convert.ToInt32(o["access"].ToString())+"); SELECT SCOPE_IDENTITY() AS CODE";
                // This branch uses the scalar helper, so the method returns the value of SELECT
                // SCOPE_IDENTITY(), which is the new user's identity, rather than a row count.
                count = IList_ExecuteScalerValue(sql, new SqlParameter("@name", Convert.ToString(o["name"])), new SqlParameter("@desig", Convert.ToString(o["desig"])), new SqlParameter("@depart", Convert.ToString(o["depart"])));
            }


            //Role Registration
            else if (table == "RoleReg")
            {
                // The role header is inserted first so its new identity, from IList_Lastid, can be
                // written into every detail row as the role reference.
                string sqlq = "Insert into RoleMaster(Role_Name) values(@name); SELECT SCOPE_IDENTITY() AS CODE";
                int refno = IList_Lastid(sqlq, new SqlParameter("@name", Convert.ToString(o["name"])));
                // The "detail" field must be a JSON array of objects that Json.NET can load as a
                // DataTable, with module, Access, Add, Edit, Delete, Print, Post, Docx and Special
                // columns.
                DataTable DT= JsonConvert.DeserializeObject(o["detail"].ToString(), typeof(DataTable)) as DataTable;
                foreach(DataRow  dr in DT.Rows)
                {
                    // Each row becomes one insert. Its module name goes in a parameter numbered by
                    // row position, such as @module0 and @module1, and the permission flags are
                    // converted to integers and written as literals.
                    sql = sql + "insert into RoleDetail(role,Module,Can_Access,Can_Add,Can_Edit,Can_Delete,Can_Print,Can_Post,Can_Docx,Can_Special) values("+ refno +",@module"+ DT.Rows.IndexOf(dr) +","+Convert.ToInt32(dr["Access"])+","+Convert.ToInt32(dr["Add"])+","+ Convert.ToInt32(dr["Edit"]) + "," + Convert.ToInt32(dr["Delete"]) + "," + Convert.ToInt32(dr["Print"]) + "," + Convert.ToInt32(dr["Post"]) + "," + Convert.ToInt32(dr["Docx"]) + "," + Convert.ToInt32(dr["Special"]) + ")" ;
                }
                // Parameters are numbered with the same IndexOf used while building the SQL, so
                // each @moduleN matches the statement for row N. With no detail rows, sql stays
                // empty and no RoleDetail rows are written.
                count = IList_execute(sql, DT.Rows.Cast<DataRow>().Select(dr => new SqlParameter("@module" + DT.Rows.IndexOf(dr), Convert.ToString(dr["module"]))).ToArray());
            }


            //tool_category
            else if (table == "tool_category")
            {
                // Tool categories use the five-digit code scheme plus an integer "active" flag,
                // and have no update path.
                string query = " select top 1 isnull(code,0) from tool_category  order by CAST(code AS INT) desc";
                string code = IList_ExecuteScalerValue_String(query);

                if (code == String.Empty)
                {
                    code = "00001";
                }
                else
                {
                    code = (Convert.ToInt32(code) + 1).ToString().PadLeft(5, '0');
                }
                // The inserts for category-style tables are the same except for the table name.
                // The code and active flag are literals, and the name is a parameter.
                sql = "Insert Into " + table + "(code,Name,active) values('" + code + "',@name," + Convert.ToInt32(o["active"].ToString()) + ");";
                count = IList_execute(sql, new SqlParameter("@name", o["name"].ToString()));
            }

            //employee_category
            else if (table == "employee_category")
            {
                string query = " select top 1 isnull(code,0) from employee_category  order by CAST(code AS INT) desc";
                string code = IList_ExecuteScalerValue_String(query);

                if (code == String.Empty)
                {
                    code = "00001";
                }
                else
                {
                    code = (Convert.ToInt32(code) + 1).ToString().PadLeft(5, '0');
                }
                sql = "Insert Into " + table + "(code,Name,active) values('" + code + "',@name," + Convert.ToInt32(o["active"].ToString()) + ");";
                count = IList_execute(sql, new SqlParameter("@name", o["name"].ToString()));
            }


            //employees
            else if (table == "employees")
            {
                // Employees share the five-digit code generation. For example, an empty table
                // yields "00001".
                string query = " select top 1 isnull(code,0) from employees  order by CAST(code AS INT) desc";
                string code = IList_ExecuteScalerValue_String(query);

                if (code == String.Empty)
                {
                    code = "00001";
                }
                else
                {
                    code = (Convert.ToInt32(code) + 1).ToString().PadLeft(5, '0');
                }

                // o["name"].ToString() throws if the key is missing, unlike the Convert.ToString
                // calls in other branches. "active" and "cat" must be integers.
                string name = o["name"].ToString();
                int active = Convert.ToInt32(o["active"].ToString());
                int category = Convert.ToInt32(o["cat"].ToString());
                string edate= o["edate"].ToString();

                // edate is passed as a parameter string, so its format must be one the database
                // can convert to the edate column type.
                sql = "Insert Into employees(code,name,active,cat,edate) values('" + code + "',@name," + active + "," + category + ",@edate);";
                count = IList_execute(sql, new SqlParameter("@name", name), new SqlParameter("@edate", edate));
            }

            //inspection_category
            else if (table == "inspection_category")
            {
                // Inspection categories copy the employee_category logic against their own table.
                string query = " select top 1 isnull(code,0) from inspection_category  order by CAST(code AS INT) desc";
                string code = IList_ExecuteScalerValue_String(query);

                if (code == String.Empty)
                {
                    code = "00001";
                }
                else
                {
                    code = (Convert.ToInt32(code) + 1).ToString().PadLeft(5, '0');
                }
                sql = "Insert Into " + table + "(code,Name,active) values('" + code + "',@name," + Convert.ToInt32(o["active"].ToString()) + ");";
                count = IList_execute(sql, new SqlParameter("@name", o["name"].ToString()));
            }

            //inspection_parameter
            else if (table == "inspection_parameter")
            {
                // Inspection parameters mirror the employees branch: five-digit code, name, active
                // flag, category and entry date.
                string query = " select top 1 isnull(code,0) from inspection_parameter order by CAST(code AS INT) desc";
                string code = IList_ExecuteScalerValue_String(query);

                if (code == String.Empty)
                {
                    code = "00001";
                }
                else
                {
                    code = (Convert.ToInt32(code) + 1).ToString().PadLeft(5, '0');
                }

                string name = o["name"].ToString();
                int active = Convert.ToInt32(o["active"].ToString());
                int category = Convert.ToInt32(o["cat"].ToString());
                string edate = o["edate"].ToString();
                sql = "Insert Into inspection_parameter(code,name,active,cat,edate) values('" + code + "',@name," + active + "," + category + ",@edate);";
                count = IList_execute(sql, new SqlParameter("@name", name), new SqlParameter("@edate", edate));
            }


            //inspection_parameter_type
            else if (table == "inspection_parameter_type")
            {
                // Parameter types use the same five-digit code and active flag as the other
                // category tables.
                string query = " select top 1 isnull(code,0) from inspection_parameter_type  order by CAST(code AS INT) desc";
                string code = IList_ExecuteScalerValue_String(query);

                if (code == String.Empty)
                {
                    code = "00001";
                }
                else
                {
                    code = (Convert.ToInt32(code) + 1).ToString().PadLeft(5, '0');
                }
                sql = "Insert Into inspection_parameter_type(code,Name,active) values('" + code + "',@name," + Convert.ToInt32(o["active"].ToString()) + ");";
                count = IList_execute(sql, new SqlParameter("@name", o["name"].ToString()));
            }

            //inspection_parameter_op child....
            else if (table == "inspection_parameter_op")
            {
                // "Child" must be a JSON array that loads as a DataTable with integer-convertible
                // parameter and type columns.
                DataTable childdata = JsonConvert.DeserializeObject(o["Child"].ToString(), typeof(DataTable)) as DataTable;
                int parameter = 0;
                int type = 0;
                foreach (DataRow r in childdata.Rows)
                {
                    parameter = Convert.ToInt32(r["parameter"].ToString());
                    type= Convert.ToInt32(r["type"].ToString());
                    // Each child row adds one insert that links a parameter to a type, with both
                    // written as integer literals.
                    sql = sql + "Insert Into inspection_parameter_op(parameter,ptype) values(" + parameter + "," + type + ");";
                }
                // The delete is put in front of the inserts, so the old links are removed before
                // the new ones are added. It uses the parameter from the last child row, and with
                // no rows parameter stays 0.
                sql = "DELETE FROM inspection_parameter_op where parameter=" + parameter + ";" + sql;
                // The delete and all the inserts go to IList_execute as one batch.
                count = IList_execute(sql);
            }
           

            // count holds the result from the branch that ran. When no branch matched the table
            // name, it is still 0.
            return count;
        }
    }
}
