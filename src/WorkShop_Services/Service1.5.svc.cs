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
        public int  IList_Json_Insert(string json, string table)
        {
            int count = 0;
            string sql = "";
            JObject o = JObject.Parse(json);
            string token =(o["token"] == null) ? "" : o["token"].ToString();
            if (Authorization(token) <= 0)
            {
                return 404;
            }

           
            if (table == "state")
            {
                if (o["id"].ToString().Trim()==String.Empty) {
                    sql = "Insert Into state(Code,Name) values('" + o["code"].ToString() + "','" + o["name"].ToString() + "'); SELECT SCOPE_IDENTITY() AS CODE";
                } else
                {
                    sql= " Update state set code='"+o["code"].ToString()+"',name='"+o["name"].ToString()+"' where id="+o["id"].ToString();
                }
                count = IList_execute(sql);
            }
            //market
            else if (table == "market")
            {
                if (o["id"].ToString().Trim() == String.Empty)
                {
                    sql = "Insert Into market(Code,Name,city) values('" + o["code"].ToString() + "','" + o["name"].ToString() + "','" + o["head"].ToString() + "'); SELECT SCOPE_IDENTITY() AS CODE";
                }
                else
                {
                    sql = " Update market set code='" + o["code"].ToString() + "',name='" + o["name"].ToString() + "',city='" + o["head"].ToString() + "' where id=" + o["id"].ToString();
                }
                count = IList_execute(sql);
            }
            //city
            else if (table == "city")
            {
                if (o["id"].ToString().Trim() == String.Empty)
                {
                    sql = "Insert Into city(Code,Name,state) values('" + o["code"].ToString() + "','" + o["name"].ToString() + "','" + o["head"].ToString() + "'); SELECT SCOPE_IDENTITY() AS CODE";
                }
                else
                {
                    sql = " Update city set code='" + o["code"].ToString() + "',name='" + o["name"].ToString() + "',state='" + o["head"].ToString() + "' where idno=" + o["id"].ToString();
                }
                count = IList_execute(sql);
            }
            //subhead
            else if (table == "subhead")
            {
                if (o["action"].ToString().Trim() == "add")
                {
                    sql = "insert into ac(code,title,type,parent,nat)  values('" + o["code"].ToString() + "','" + o["name"].ToString() + "','Parent','" + o["head"].ToString() + "','"+ o["nat"].ToString() + "');";
                }
                else
                {
                    sql = " Update ac set title='" + o["name"].ToString() + "' where rtrim(code)='" + o["code"].ToString().Trim() + "';";
                }
                count = IList_execute(sql);
            }
            //maker,Brand,Reference,Origin
            else if (table == "maker" || table == "brand" || table == "reference" || table =="origin")
            {
                if (o["code"].ToString().Trim() == String.Empty)
                {
                    sql = " select top 1 cast(code as int) from " + table+ " order by cast (code as Int)  desc ";
                    string nsql = (Convert.ToInt32(IList_ExecuteScalerValue(sql)) + 1).ToString().PadLeft(3, '0').ToString();
                    sql = "insert into " + table + "(code,name,short_code)  values('" +nsql  + "','" + o["name"].ToString() + "','" + o["short_code"].ToString() + "');";
                }
                else
                {
                    sql = " Update "+ table + " set name='" + o["name"].ToString() + "',short_code='" + o["short_code"].ToString() + "' where rtrim(code)='" + o["code"].ToString().Trim() + "';";
                }
                count = IList_execute(sql);
            }
            else if (table == "units")
            {
                int att = Convert.ToInt32(o["active"].ToString());
                if (o["code"].ToString().Trim() == String.Empty)
                {
                    if (att > 0)
                    {
                        IList_execute("update units set mrk_default=0");
                    }
                    sql = " select top 1 cast(code as int) from " + table + " order by cast (code as Int)  desc ";
                    string nsql = (Convert.ToInt32(IList_ExecuteScalerValue(sql)) + 1).ToString().PadLeft(3, '0').ToString();
                    sql = "insert into " + table + "(code,name,short_code,mrk_default)  values('" + nsql + "','" + o["name"].ToString() + "','" + o["short_code"].ToString() + "'," + Convert.ToInt32(o["active"].ToString()) + ");";
                }
                else
                {
                    if (att > 0)
                    {
                        IList_execute("update units set mrk_default=0");
                    }
                    sql = " Update " + table + " set name='" + o["name"].ToString() + "',short_code='" + o["short_code"].ToString() + "',mrk_default=" + Convert.ToInt32(o["active"].ToString()) + " where rtrim(code)='" + o["code"].ToString().Trim() + "';";
                }
                count = IList_execute(sql);
            }

            //prft_per
            else if (table == "prft_per")
            {
                int att = Convert.ToInt32(o["active"].ToString());
                if (o["id"].ToString().Trim() == String.Empty)
                {
                    if (att > 0)
                    {
                        IList_execute("update prft_per set mrk_default=0");
                    }
                    sql = " select top 1 id from " + table + " order by id desc ";
                    string nsql = (Convert.ToInt32(IList_ExecuteScalerValue(sql)) + 1).ToString();
                    sql = "insert into prft_per(id,profit,mrk_default)  values('" + nsql + "'," + Convert.ToDecimal(o["profit"].ToString()) + "," + Convert.ToInt32(o["active"].ToString()) + ");";
                }
                else
                {
                    if (att > 0)
                    {
                        IList_execute("update prft_per set mrk_default=0");
                    }
                    sql = " Update prft_per set profit=" + Convert.ToDecimal(o["profit"].ToString()) + ",mrk_default=" + Convert.ToInt32(o["active"].ToString()) + " where id=" + o["id"].ToString().Trim() + ";";
                }
                count = IList_execute(sql);
            }


            //labour_per
            else if (table == "labour_per")
            {
                int att = Convert.ToInt32(o["active"].ToString());
                if (o["id"].ToString().Trim() == String.Empty)
                {
                    if (att > 0)
                    {
                        IList_execute("update labour_estimated set mrk_default=0");
                    }
                    sql = " select top 1 id from labour_estimated order by id desc ";
                    string nsql = (Convert.ToInt32(IList_ExecuteScalerValue(sql)) + 1).ToString();
                    sql = "insert into labour_estimated(id,charges,mrk_default)  values('" + nsql + "'," + Convert.ToDecimal(o["profit"].ToString()) + "," + Convert.ToInt32(o["active"].ToString()) + ");";
                }
                else
                {
                    if (att > 0)
                    {
                        IList_execute("update labour_estimated set mrk_default=0");
                    }
                    sql = " Update labour_estimated set charges=" + Convert.ToDecimal(o["profit"].ToString()) + ",mrk_default=" + Convert.ToInt32(o["active"].ToString()) + " where id=" + o["id"].ToString().Trim() + ";";
                }
                count = IList_execute(sql);
            }

            //model
            else if (table == "model")
            {
                if (o["code"].ToString().Trim() == String.Empty)
                {
                    sql = " select top 1 cast(code as int) from model order by cast (code as Int)  desc ";
                    string nsql = (Convert.ToInt32(IList_ExecuteScalerValue(sql)) + 1).ToString().PadLeft(3, '0').ToString();
                    sql = "insert into model(code,name,maker)  values('" + nsql + "','" + o["name"].ToString() + "','" + o["head"].ToString() + "');";
                }
                else
                {
                    sql = " Update model set name='" + o["name"].ToString() + "',maker='" + o["head"].ToString() + "' where id=" + o["code"].ToString().Trim() + "";
                }
                count = IList_execute(sql);
            }


            //item
            else if (table == "item")
            {
                if (o["code"].ToString().Trim() == String.Empty)
                {
                    sql = " select top 1 cast(code as int) from " + table + " order by cast (code as Int)  desc ";
                    string nsql = (Convert.ToInt32(IList_ExecuteScalerValue(sql)) + 1).ToString().PadLeft(5, '0').ToString();
                    sql = "insert into " + table + "(code,name,short_code,reference)  values('" + nsql + "','" + o["name"].ToString() + "','" + o["short_code"].ToString() + "','" + o["head"].ToString() + "');";
                }
                else
                {
                    sql = " Update " + table + " set name='" + o["name"].ToString() + "',short_code='" + o["short_code"].ToString() + "',reference='" + o["head"].ToString() + "' where rtrim(code)='" + o["code"].ToString().Trim() + "';";
                }
                count = IList_execute(sql);
            }


            //itemlinked
            else if (table == "itemlinked")
            {

                if (o["id"].ToString().Trim() == String.Empty)
                {
                    if (o["linkno"].ToString().Trim() != o["partno"].ToString())
                    {
                        sql = " select * from itemlinked where LTRIM(RTRIM(linkno))='" + o["linkno"].ToString().Trim() + "' ";
                        count = IList_ExecuteScalerValue(sql);
                        if (count <= 0)
                        {
                            return -2;
                        }
                    }

                    sql = "Select idno from itemlinked where rtrim(partno)='" + o["partno"].ToString() + "'";
                    count = IList_ExecuteScalerValue(sql);
                    if (count > 0)
                    {
                        return -1;
                    }


                    sql = " select top 1 idno from itemlinked order by  idno  desc ";
                    int entrynew = Convert.ToInt32(IList_ExecuteScalerValue(sql)) + 1;

                    string s_user = o["User"].ToString();
                    string sys_name = o["System"].ToString();

                    sql = "insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(" + entrynew + ",'Item','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + sys_name + "','" + s_user + "','New Entry','');";
                    sql = sql + " INSERT INTO [dbo].[itemlinked]   ([idno],[origin],[maker],[model_maker],[model],[brnad],[part],[partno]   ,[linkno],[desc1],[desc2],[desc_cr],[model_cr],[op_qty],[op_cost],[op_amt]   ,[unit],[re_qty],[re_level],[kept_place],[pu_max],[pu_min],[pu_qty],[sa_max],[sa_min]   ,[sa_qty],[item_code],[model_year],[package],[wght_gross],[wght_net],[oem],[misc1],[misc2],[size],[engine_num],[verified],profit_per) values  (" + entrynew + ",'" + o["origin"] + "','" + o["maker"] + "'," + o["model"] + ",(select top 1 code from model where id=" + o["model"] + "),'" + o["brand"] + "','" + o["part"] + "','" + o["partno"] + "'   ,'" + o["linkno"] + "','" + o["desc1"] + "','" + o["desc2"] + "','" + o["desc_cr"] + "','" + o["model_cr"] + "'," + o["op_qty"] + "," + o["op_cost"] + "," + o["op_amount"] + "   ,'" + o["unit"] + "'," + o["re_qty"] + "," + o["re_level"] + ",'" + o["kept_place"] + "'," + o["pu_max"] + "," + o["pu_min"] + "," + o["pu_qty"] + "," + o["sa_max"] + "," + o["sa_min"] + "   ," + o["sa_qty"] + ",'" + o["itemcode"] + "','" + o["modelyear"] + "','" + o["package"] + "'," + o["weight_gross"] + "," + o["weight_net"] + ",'" + o["oem"] + "','" + o["misc1"] + "','" + o["misc2"] + "','" + o["size"] + "','" + o["engine"] + "',0," + Convert.ToDecimal(o["profit"].ToString()) + "); ";
                    sql = sql + " insert into stock(edate,estatus,product,description,rec,rate,gross_amount,net_amount)   values('" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','OS'," + entrynew + ",'" + o["desc_cr"] + "'," + o["op_qty"] + "," + o["op_cost"] + "," + o["op_amount"] + "," + o["op_amount"] + ");";
                }
                else
                {
                    if (o["linkno"].ToString().Trim() != o["partno"].ToString())
                    {
                        sql = " select idno from itemlinked where LTRIM(RTRIM(linkno))='" + o["linkno"].ToString().Trim() + "' and idno!=" + o["id"].ToString();
                        count = IList_ExecuteScalerValue(sql);
                        if (count <= 0)
                        {
                            return -2;
                        }
                    }

                    string old_data = IList_GetTable("Select * from itemlinked where idno="+o["id"].ToString());
                    string s_user = o["User"].ToString();
                    string sys_name = o["System"].ToString();

                    sql = "insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(" + o["id"] + ",'Item','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + sys_name + "','" + s_user + "','Modified Entry','"+ old_data + "');";
                    sql = sql + " Update  [dbo].[itemlinked] set   origin='" + o["origin"] + "',maker='" + o["maker"] + "',model_maker=" + o["model"] + ",model=(select top 1 code from model where id=" + o["model"] + "),part='" + o["part"].ToString() + "',brnad='" + o["brand"].ToString() + "',partno='" + o["partno"].ToString() + "'  ,linkno='" + o["linkno"] + "',desc1='" + o["desc1"] + "',desc2='" + o["desc2"] + "',desc_cr='" + o["desc_cr"] + "',model_cr='" + o["model_cr"] + "',op_qty=" + o["op_qty"] + ",op_cost=" + o["op_cost"] + ",op_amt=" + o["op_amount"] + "  ,unit='" + o["unit"] + "',re_qty=" + o["re_qty"] + ",re_level=" + o["re_level"] + ",kept_place='" + o["kept_place"] + "',pu_max=" + o["pu_max"] + ",pu_min=" + o["pu_min"] + ",pu_qty=" + o["pu_qty"] + ",sa_max=" + o["sa_max"] + ",sa_min=" + o["sa_min"] + "  ,sa_qty=" + o["sa_qty"] + ",item_code='" + o["itemcode"] + "',model_year='" + o["modelyear"] + "',package='" + o["package"] + "'  ,wght_gross=" + o["weight_gross"] + ",wght_net=" + o["weight_net"] + ",oem='" + o["oem"] + "',misc1='" + o["misc1"] + "',misc2='" + o["misc2"] + "',  size = '" + o["size"] + "',engine_num = '" + o["engine"] + "',profit_per=" + Convert.ToDecimal(o["profit"].ToString()) + "  where idno=" + o["id"] + "";
                    sql = sql + " update stock set description='" + o["desc_cr"] + "',rec=" + o["op_qty"] + ",rate=" + o["op_cost"] + ",gross_amount=" + o["op_amount"] + ",net_amount=" + o["op_amount"] + " where product=" + o["id"] + " and estatus='OS';";
                }
                count = IList_execute(sql);
            }


            //warehouse
            else if (table == "warehouse")
            {
                sql = "Insert Into warehouse(Name) values('" + o["data"] + "'); SELECT SCOPE_IDENTITY() AS CODE";
                count = IList_execute(sql);
            }

            //bank
             else if (table == "bank")
            {
                string query = " select top 1 isnull(Code,0) from bank  order by CAST(Code AS INT) desc";
                string code = IList_ExecuteScalerValue_String(query);

                if (code==String.Empty)
                {
                    code = "00001";
                }
                else
                {
                    code = (Convert.ToInt32(code) + 1).ToString().PadLeft(5, '0');
                }
                sql = "Insert Into bank(Code,Name) values('" + code + "','" + o["data"] + "');";
                count = IList_execute(sql);          
            }

            //particulars
             else if (table == "Particulars")
            {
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
                sql = "Insert Into Particulars(Code,Name) values('" + code + "','" + o["data"] + "');";
                count = IList_execute(sql);
            }

            //Users Registration
             else if (table == "UserReg")
            {
                int insetresult = 0;
                string enpass = PasswordHashing.Encrypt(Convert.ToString(o["pass"]));
                sql = "insert into USERS(USERS_NAME,USERS_PASS,ROLE_ID,DESIGNATION,DEPARTMENT,ISACTIVE,web_Access) values('" + o["name"] + "','" + enpass + "'," + Convert.ToInt32(o["role"].ToString()) + ",'" + o["desig"] + "','" + o["depart"] + "'," + Convert.ToInt32(o["active"].ToString()) + ","+Convert.ToInt32(o["access"].ToString())+"); SELECT SCOPE_IDENTITY() AS CODE";
                insetresult = IList_ExecuteScalerValue(sql);
                count = insetresult;
            }


            //Role Registration
            else if (table == "RoleReg")
            {
                string sqlq = "Insert into RoleMaster(Role_Name) values('" + o["name"] + "'); SELECT SCOPE_IDENTITY() AS CODE";
                int refno = IList_Lastid(sqlq);
                DataTable DT= JsonConvert.DeserializeObject(o["detail"].ToString(), typeof(DataTable)) as DataTable;
                foreach(DataRow  dr in DT.Rows)
                {
                    sql = sql + "insert into RoleDetail(role,Module,Can_Access,Can_Add,Can_Edit,Can_Delete,Can_Print,Can_Post,Can_Docx,Can_Special) values("+ refno +",'"+ dr["module"]+"',"+Convert.ToInt32(dr["Access"])+","+Convert.ToInt32(dr["Add"])+","+ Convert.ToInt32(dr["Edit"]) + "," + Convert.ToInt32(dr["Delete"]) + "," + Convert.ToInt32(dr["Print"]) + "," + Convert.ToInt32(dr["Post"]) + "," + Convert.ToInt32(dr["Docx"]) + "," + Convert.ToInt32(dr["Special"]) + ")" ;
                }
                count = IList_execute(sql);
            }


            //tool_category
            else if (table == "tool_category")
            {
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
                sql = "Insert Into " + table + "(code,Name,active) values('" + code + "','" + o["name"].ToString() + "'," + Convert.ToInt32(o["active"].ToString()) + ");";
                count = IList_execute(sql);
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
                sql = "Insert Into " + table + "(code,Name,active) values('" + code + "','" + o["name"].ToString() + "'," + Convert.ToInt32(o["active"].ToString()) + ");";
                count = IList_execute(sql);
            }


            //employees
            else if (table == "employees")
            {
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

                string name = o["name"].ToString();
                int acttt = Convert.ToInt32(o["active"].ToString());
                int categorydetails = Convert.ToInt32(o["cat"].ToString());
                string edate= o["edate"].ToString();

                sql = "Insert Into employees(code,name,active,cat,edate) values('" + code + "','" + name + "'," + acttt + "," + categorydetails + ",'" + edate + "');";
                count = IList_execute(sql);
            }

            //inspection_category
            else if (table == "inspection_category")
            {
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
                sql = "Insert Into " + table + "(code,Name,active) values('" + code + "','" + o["name"].ToString() + "'," + Convert.ToInt32(o["active"].ToString()) + ");";
                count = IList_execute(sql);
            }

            //inspection_parameter
            else if (table == "inspection_parameter")
            {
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
                int acttt = Convert.ToInt32(o["active"].ToString());
                int categorydetails = Convert.ToInt32(o["cat"].ToString());
                string edate = o["edate"].ToString();
                sql = "Insert Into inspection_parameter(code,name,active,cat,edate) values('" + code + "','" + name + "'," + acttt + "," + categorydetails + ",'" + edate + "');";
                count = IList_execute(sql);
            }


            //inspection_parameter_type
            else if (table == "inspection_parameter_type")
            {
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
                sql = "Insert Into inspection_parameter_type(code,Name,active) values('" + code + "','" + o["name"].ToString() + "'," + Convert.ToInt32(o["active"].ToString()) + ");";
                count = IList_execute(sql);
            }

            //inspection_parameter_op child....
            else if (table == "inspection_parameter_op")
            {
                string logdata = o["Child"].ToString();
                DataTable childdata = JsonConvert.DeserializeObject(logdata, typeof(DataTable)) as DataTable;
                int parameter = 0;
                int type = 0;
                foreach (DataRow r in childdata.Rows)
                {
                    parameter = Convert.ToInt32(r["parameter"].ToString());
                    type= Convert.ToInt32(r["type"].ToString());
                    sql = sql + "Insert Into inspection_parameter_op(parameter,ptype) values(" + parameter + "," + type + ");";
                }
                sql = "DELETE FROM inspection_parameter_op where parameter=" + parameter + ";" + sql;
                count = IList_execute(sql);
            }
           

            return count;
        }
    }
}
