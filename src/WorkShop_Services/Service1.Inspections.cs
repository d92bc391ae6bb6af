/*
 * Serves the workshop's vehicle inspection requests. Each method first compares a caller-supplied
 * token with app_key and returns 404 (as text or as a number) if they differ. Most methods then
 * build SQL and pass it to the shared helpers IList_GetTable, IList_GetDataSet, IList_execute or
 * IList_ExecuteScalerValue. Inspection_Delete and Inspection_Orders_Insert instead open their own
 * connection and transaction through the shared fields con, cm and adp. That lets a Log row and
 * the data change commit or roll back together. UploadImage stores images as PNG files under
 * images\Inspection\<inspection id> and records their relative paths for GetInspectionById to read
 * back.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Data.SqlClient;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using Accounts;
using System.Security.Cryptography;
using System.Web.Configuration;
using System.Web.Hosting;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        /// <summary>
        /// Returns the inspection id as text when the batch of deletes removed at least one row,
        /// and "0" when nothing matched or a SqlException occurred. Before deleting, it stores a
        /// JSON snapshot of the inspection in Log.
        /// </summary>
        public string Inspection_Delete(string json)
        {
            JObject jargs = JObject.Parse(json);
            string token = (jargs["token"]).ToString();
            // Only the incoming token is trimmed before the comparison; app_key is compared as it
            // stands.
            if (token.Trim() != app_key)
            {
                return "404";
            }

            int code = 0;
            int rows = 0;
            string UserId = (jargs["UserId"]).ToString();
            string User = (jargs["User"]).ToString();
            string System = (jargs["System"]).ToString();

            // "id" selects the inspection_master row and its children, while "code" is used as the
            // Ledger ref and the Log Entry. A non-numeric value throws FormatException here, which
            // the SqlException handler below does not catch.
            int Leid = Convert.ToInt32((jargs["id"]).ToString());
            int Refno = Convert.ToInt32((jargs["code"]).ToString());
            string Type= (jargs["Type"]).ToString();

            string result = "";

            DataSet ds = new DataSet();

            SqlTransaction tr = null;
            // Detail and image rows are deleted before inspection_master, and Ledger rows are
            // matched on type, ref and pidno. Only the type value is sent as a parameter (@type).
            string query = " Delete from inspection_detail where pidno=" + Leid + "; Delete from inspection_images where inspection_id=" + Leid + "; Delete from inspection_master where id=" 
                + Leid +";Delete from Ledger where type=@type and ref="+Refno+" and pidno="+Leid+";";
            // Gives two result sets: the master row, and the detail rows joined to their category
            // and parameter names. Together they form the snapshot written to Log.
            string que = "select * from inspection_master where id=" + Leid + "; select cat.id as mt,cat.name mt_name,ip.id as pt,ip.name as pt_name,id.istatus,id.remarks from inspection_detail id " +

                    " inner join inspection_category cat on cat.id = id.inspection_master " +
                    " inner join inspection_parameter ip on ip.id = id.inpection_parameter" +
                    " where id.pidno=" + Leid;
            try
            {
                using (this.con = new SqlConnection(cs))
                {
                    this.con.Open();
                    tr = this.con.BeginTransaction();
                    // SqlClient requires every command on a connection with a pending transaction
                    // to be enlisted in it, so the adapter's select command is given tr before
                    // Fill runs. Without this, Fill throws InvalidOperationException.
                    using (this.adp = new SqlDataAdapter(que, this.con))
                    {
                        this.adp.SelectCommand.Transaction = tr;
                        this.cmd = new SqlCommandBuilder(adp);
                        this.adp.Fill(ds);
                        // Fill names the tables Table and Table1. Renaming them makes the
                        // serialized snapshot read as {"Master":[...],"Child":[...]}.
                        ds.Tables[0].TableName = "Master";
                        ds.Tables[1].TableName = "Child";
                    }

                    string jsonString = JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);


                    // The Log insert runs inside the same transaction, so the snapshot survives
                    // only if the deletes are committed. A rollback below discards it together
                    // with them.
                    this.cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(" + Refno + ",@type,'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',@s_user,@l_user,'Delete Entry',@data,@users_id)", con, tr);
                    this.cm.Parameters.AddWithValue("type", Type);
                    this.cm.Parameters.AddWithValue("s_user", System);
                    this.cm.Parameters.AddWithValue("l_user", User);
                    this.cm.Parameters.AddWithValue("data", jsonString);
                    this.cm.Parameters.AddWithValue("users_id", UserId);
                    this.cm.ExecuteNonQuery();


                    // cm and this.cm are the same field, so rows holds the affected count of the
                    // delete batch, not of the Log insert.
                    cm = new SqlCommand(query, con, tr);
                    cm.Parameters.AddWithValue("type", Type);
                    rows = this.cm.ExecuteNonQuery();
                    // ExecuteNonQuery totals the rows across all four statements. For example, 3
                    // detail rows, 2 images, 1 master and 0 ledger rows give 6, so the transaction
                    // commits and Leid is returned. A total of 0 rolls back, which also undoes the
                    // Log insert.
                    if (rows > 0)
                    {
                        tr.Commit();
                        code = Leid;
                    }
                    else
                    {
                        tr.Rollback();
                        code = 0;
                    }
                }
            }
            catch (SqlException ex)
            {
                excp(ex.Message);
                result = ex.Message;
                // After Commit or Rollback, tr.Connection becomes null. This check therefore skips
                // a second rollback on a transaction that has already finished.
                if (tr != null && tr.Connection != null)
                {
                    tr.Rollback();
                }
            }
            finally
            {
                // con is the shared field. When the using block has already disposed it, its State
                // is Closed and nothing more happens here.
                if (this.con.State == ConnectionState.Open)
                {
                    this.con.Close();
                }
            }
            return code.ToString();
        }
        /// <summary>
        /// When "vin" is non-empty, returns the vehicle rows whose trimmed vin matches. Otherwise
        /// it returns the newest inspection_master row (highest id) for the trimmed chassis number.
        /// The request must contain a "vin" key, even if it is empty, because ToString is called on
        /// it directly.
        /// </summary>
        public string GetInspectionByVnNumber(string json)
        {
            JObject jargs = JObject.Parse(json);
            string token = (jargs["token"]).ToString();
            if (token.Trim() != app_key)
            {
                return "404";
            }
            string jsonString = "";
            string cst = "";
            if (((jargs["vin"]).ToString()) != "")
            {
                // Doubling single quotes keeps the value inside the SQL string literal. For
                // example, O'Neil becomes O''Neil.
                cst = " select * from vehicle " +
                " where LTRIM(RTRIM(vin))='" + (jargs["vin"]).ToString().Replace("'", "''") + "' ";
            }
            else
            {
                cst = " select top 1 * from inspection_master " +
                " where LTRIM(RTRIM(chasis_no))='" + (jargs["chasisno"]).ToString().Replace("'", "''") + "' order by id desc";
            }
            jsonString = IList_GetTable(cst);
            return jsonString;
        }
        /// <summary>
        /// Returns five result sets through IList_GetDataSet: the master row, the distinct
        /// categories used by its details, the detail lines in entry order, its images, and the
        /// count of orders raised against it.
        /// </summary>
        public string GetInspectionById(string json)
        {
            JObject jargs = JObject.Parse(json);
            string token = (jargs["token"]).ToString();
            if (token.Trim() != app_key)
            {
                return "404";
            }
            int id = Convert.ToInt32((jargs["id"]).ToString());

            string jsonString = "";

            // This physical folder path is concatenated in SQL in front of the relative path that
            // UploadImage stored. The returned url is therefore a full file-system path.
            string url = System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath;

            string cst = " Select * from inspection_master where id=" + id + "; " +
                "select distinct im.inspection_master,ic.name from inspection_detail im inner join inspection_category ic on im.inspection_master=ic.id where im.pidno=" + id + " ; " +
                " select im.inspection_master,im.inpection_parameter,ic.name,im.istatus,im.remarks from inspection_detail im inner join inspection_parameter ic on im.inpection_parameter=ic.id where im.pidno=" + id +" order by im.id; "+

                "Select id,inspection_id,('"+url+"' +url) as url,name from inspection_images where inspection_id="+id+" order by id ; "+
                "select COUNT(*) as total from Inspection_Orders_Master where inspection_id="+id;
            jsonString = IList_GetDataSet(cst);

            return jsonString;
        }
        /// <summary>
        /// Builds two queries that share the same joins and id filter: the distinct master columns,
        /// and each category/parameter line with its status, remarks and the master comments.
        /// Because both use inner joins, an inspection with no detail rows returns empty sets for
        /// both.
        /// </summary>
        public string Inspection_Print(string json)
        {
            JObject jargs = JObject.Parse(json);
            string token = (jargs["token"]).ToString();
            if (token.Trim() != app_key)
            {
                return "404";
            }
            int Refno = Convert.ToInt32((jargs["id"]).ToString());
            
            string jsonString = "";
          
            
            string master_select = " select distinct im.* from inspection_master im ";
            string child_select = " select distinct cat.id,cat.name as Cat,ip.id,ip.name as Child,id.istatus,id.remarks,im.comments  from inspection_master im ";
            string joins = " inner join inspection_detail id on im.id=id.pidno " +

                " inner join inspection_category cat on cat.id = id.inspection_master " +
                " inner join inspection_parameter ip on ip.id = id.inpection_parameter" +

                "" +
                " where im.id=" + Refno + "" + ""; 
            
            // The result is "select distinct im.* from inspection_master im inner join ... where
            // im.id=N;" followed by the child select using the same joins. The where clause ends
            // the shared joins text, so both statements filter on the same id.
            string querycst = master_select + joins + ";" + child_select + joins;

            jsonString = IList_GetDataSet(querycst);

            return jsonString;
        }
        /// <summary>
        /// Takes the bare token rather than a JSON request. It returns the categories ordered by
        /// id, all parameters and all charges rows as three tables.
        /// </summary>
        public string GetInspectionList(string Token)
        {
            if (Token.Trim() != app_key)
            {
                return "404";
            }
            string jsonString = "";
            string cst = " select * from inspection_category order by id; select * from inspection_parameter; select * from inspection_charges;";
            jsonString = IList_GetDataSet(cst);
            return jsonString;
        }
        /// <summary>
        /// Returns 1 when the PNG file exists after the save and database write, and 0 on any
        /// exception or when the file is absent. It returns 404 when order.token differs from
        /// app_key; this token is compared without trimming.
        /// </summary>
        public int UploadImage(Inspection_Obj order)
        {
            if (order.token!=app_key)
            {
                return 404;
            }
            int Status=0;
            try
            {
                // Turning backslashes into slashes and taking Path.GetFileName keeps only the last
                // segment of insp_id. For example, "a/b\12" becomes "12", so the folder is always
                // a direct child of images\Inspection.
                string folderPath = (System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath + "images" + "\\Inspection\\" + Path.GetFileName(order.insp_id.Trim().Replace('\\', '/'))).Replace('\\', Path.DirectorySeparatorChar);
                excp(folderPath);
                // The file name comes from order.name, with null treated as empty, plus ".png".
                // For example, name "front" with insp_id "12" gives
                // ...\images\Inspection\12\front.png.
                string filePath = (folderPath.Trim() + "\\" + Path.GetFileName((order.name ?? "").Replace('\\', '/')) + ".png").Replace('\\', Path.DirectorySeparatorChar);
                // The relative path keeps Windows backslashes and is the value written to
                // inspection_images.url. GetInspectionById later prepends the application path to
                // it.
                string relativePath = "images" + "\\Inspection\\" + Path.GetFileName(order.insp_id.Trim().Replace('\\', '/')) + "\\" + Path.GetFileName((order.name ?? "").Replace('\\', '/')) + ".png";
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                excp(relativePath);

                // GDI+ needs the source stream to stay open for the life of an Image, so the save
                // happens inside this using block. Any image format GDI+ can decode is re-encoded
                // as PNG, and an existing file with the same name is overwritten.
                using (var ms = new MemoryStream(order.images))
                {
                    Image imag = Image.FromStream(ms);
                   
                    imag.Save(filePath, System.Drawing.Imaging.ImageFormat.Png);
                }
                // An empty id inserts a new image row for the inspection. Any other value updates
                // the name and url of the image row with that id.
                if (order.id == "")
                {
                    IList_ExecuteScalerValue("insert into inspection_images(inspection_id,url,name) " +
                    " values(@insp_id,'" + relativePath.Replace("'", "''") + "','" + (order.name ?? "").Replace("'", "''") + "');select SCOPE_IDENTITY() as code;", new SqlParameter("@insp_id", order.insp_id));
                }
                else
                {
                    IList_execute("Update inspection_images set name='"+(order.name ?? "").Replace("'", "''")+"',url='"+relativePath.Replace("'", "''")+"' where id=@id", new SqlParameter("@id", order.id));
                }
                // Status reflects only whether the file is on disk. The result of the insert or
                // update call does not affect it.
                if (File.Exists(filePath))
                {
                    Status = 1;
                }
                else
                {
                    Status = 0;
                }
            }
            catch (Exception ex)
            {
                excp(ex.Message);
                Status = 0;
            }
            return Status;
        }
        /// <summary>
        /// The comma join with companysetup has no join condition, so each image row is repeated
        /// once per companysetup row, each copy carrying that row's image_base_url.
        /// </summary>
        public string GetInspectionIamgesList(string json)
        {
            JObject jargs = JObject.Parse(json);
            string token = (jargs["token"]).ToString();
            if (token.Trim() != app_key)
            {
                return "404";
            }
            string jsonString = "";
            int id = Convert.ToInt32((jargs["inspect_id"]).ToString());
            string cst = "select img.*,c.image_base_url from inspection_images img,companysetup c where img.inspection_id=" + id;
            jsonString = IList_GetTable(cst);
            return jsonString;
        }
        /// <summary>
        /// A blank id inserts a new vehicle; otherwise the vehicle whose code equals id is updated.
        /// Returns -2 when another vehicle already has the same trimmed VIN, the IList_execute
        /// result otherwise, and 404 on a token mismatch.
        /// </summary>
        public int Vehicle_Add(string json)
        {
            JObject jargs = JObject.Parse(json);
            string token = (jargs["token"]).ToString();
            if (token.Trim() != app_key)
            {
                return 404;
            }
            // An id that is blank or only whitespace becomes 0, which selects the insert branch
            // below.
            int vcode = (jargs["id"]).ToString().Trim() == "" ? 0 : Convert.ToInt32((jargs["id"]).ToString());
            string vin = jargs["vin"].ToString().Replace("'", "''");
            string maker = jargs["maker"].ToString().Replace("'", "''");
            string model = jargs["model"].ToString().Replace("'", "''");
            string colour = jargs["colour"].ToString().Replace("'", "''");
            // mileage and year are not quote-escaped because they are sent as the parameters
            // @mileage and @year.
            string mileage = jargs["mileage"].ToString();
            string fuel_type = jargs["fuel_type"].ToString().Replace("'", "''");
            string year = jargs["year"].ToString();
            string engno = jargs["engno"].ToString().Replace("'", "''");
            string regno = jargs["regno"].ToString().Replace("'", "''");
            string customer = jargs["customer"].ToString().Replace("'", "''");
            string phone = jargs["phone"].ToString().Replace("'", "''");
            string mobile = jargs["mobile"].ToString().Replace("'", "''");
            string address = jargs["address"].ToString().Replace("'", "''");
            string trans = jargs["trans"].ToString().Replace("'", "''");
            string edate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            int num = 0;
            if (vcode == 0)
            {
                string que = "select code from vehicle where LTRIM(RTRIM(vin))='" + vin + "'";
                // A positive code returned here means a vehicle with this VIN already exists, so
                // the insert is refused with -2.
                int status = IList_ExecuteScalerValue(que);
                if (status > 0)
                {
                    num = -2;
                }
                else
                {
                    // The new code is the highest existing code plus one. For example, if the
                    // highest code is 41, the new vehicle gets 42.
                    int maxcode = IList_ExecuteScalerValue("Select top 1 code from vehicle order by code desc ");
                    string query = " insert into vehicle(code,vin,maker,model,colour,mileage,fuel_type,years,engno,regno,edate,name,phone,mobile,addres,transmission) values (" + (maxcode + 1) + ",'" + vin + "','" + maker + "','" + model + "','" + colour + "',@mileage,'" + fuel_type + "',@year,'" + engno + "','" + regno + "','" + edate + "','" + customer + "','" + phone + "','" + mobile + "','" + address + "','" + trans + "')";
                    num = IList_execute(query, new SqlParameter("@mileage", mileage), new SqlParameter("@year", year));
                }
            }
            else
            {
                // The vehicle being edited is excluded, so saving it with its own unchanged VIN
                // does not count as a duplicate.
                string que = "select code from vehicle where LTRIM(RTRIM(vin))='" + vin + "' and code!=" + vcode;
                int status = IList_ExecuteScalerValue(que);
                if (status > 0)
                {
                    num = -2;
                }
                else
                {
                    string query = " Update vehicle set vin='" + vin + "',maker='" + maker + "',model='" + model + "',colour='" + colour + "',mileage=@mileage,fuel_type='" + fuel_type + "', years=@year" +
                      ",engno='" + engno + "',regno='" + regno + "',name='" + customer + "',phone='" + phone + "',mobile='" + mobile + "',addres='" + address + "',transmission='" + trans + "' where code=" + vcode;
                    num = IList_execute(query, new SqlParameter("@mileage", mileage), new SqlParameter("@year", year));
                }
            }
            return num;
        }
        public string GetInspectionCharges(string json)
        {
            JObject jargs = JObject.Parse(json);
            string token = (jargs["token"]).ToString();
            if (token.Trim() != app_key)
            {
                return "404";
            }
            string jsonString = "";
            
            string que = "";
            que = " select * from inspection_charges;";
            jsonString = IList_GetTable(que);
            return jsonString;
        }
        /// <summary>
        /// Treats inspection_charges as holding a single value. It updates every row, and inserts
        /// one row only when no row was updated. Returns the affected row count as text.
        /// </summary>
        public string UpdateInspectionCharges(string json)
        {
            JObject jargs = JObject.Parse(json);
            string token = (jargs["token"]).ToString();
            if (token.Trim() != app_key)
            {
                return "404";
            }
            string query = "";
            // With no where clause, every row in inspection_charges receives the new charges
            // value.
            query = "Update inspection_charges set charges=" + Convert.ToDecimal(jargs["charges"].ToString());
            int Status = IList_execute(query);
            if (Status <= 0)
            {
                query = "Insert into inspection_charges(charges) values(" + Convert.ToDecimal(jargs["charges"].ToString()) + ")";
                Status = IList_execute(query);
            }
            return Status.ToString();
        }
        /// <summary>
        /// Returns six result sets for the order screen: the inspection's existing invoice numbers
        /// in key order, categories by name, units, non-blank detail remarks in entry order,
        /// default labour estimates, and profit percentages.
        /// </summary>
        public string LoadInspectionOrders(string json)
        {
            JObject jargs = JObject.Parse(json);
            string token = (jargs["token"]).ToString().Trim();
            if (token != app_key)
            {
                return "404";
            }
            int id = Convert.ToInt32((jargs["id"]).ToString());
            string jsonString = "";
            // In the last select, descr is the profit value as text, with "->Default" appended for
            // the row whose mrk_default is 1.
            string que = " Select invoice_no from Inspection_Orders_Master " +
                " where inspection_id=" + id + 
                " Order By Key_pk; select id,name from inspection_category order by name; select name,mrk_default from units order by name; select ins.Remarks from inspection_detail ins " +
                " inner join inspection_category ic on ic.id = ins.inspection_master " +
                " where LTRIM(RTRIM(remarks))!= '' and ins.pidno=" + id+" order by ins.id;" +
                " select * from labour_estimated where mrk_default=1; select *,cast(profit as varchar(10))+(case when mrk_default=1 then '->Default' else '' end)  as descr from prft_per order by profit;";
            jsonString = IList_GetDataSet(que);
            return jsonString;
        }
        /// <summary>
        /// In one transaction, works out the next invoice number and key, inserts the master row
        /// from the top-level fields, inserts one detail row per Child row, then writes a Log
        /// entry. Returns the new invoice number as text, or "0" after a rollback or SqlException.
        /// </summary>
        public string Inspection_Orders_Insert(string json)
        {
            JObject jargs = JObject.Parse(json);
            string token = (jargs["token"]).ToString().Trim();
            if (token != app_key)
            {
                return "404";
            }
            string tableData = (jargs["Child"]).ToString();
            string System = (jargs["System"]).ToString();
            string User = (jargs["User"]).ToString();
            string UserId = (jargs["UserId"]).ToString();
            string Type = (jargs["Type"]).ToString();
            string edate = (jargs["edate"]).ToString();
            // "Child" must be a JSON array of objects. Their property names become the DataTable
            // columns read in the loop below, such as sno, item, qty, category and req_date.
            DataTable dt = JsonConvert.DeserializeObject<DataTable>(tableData);

            int ID = 0;
            int Status = 0;
            int log_rows = 0;
            int Invoice = 0;
            int key_fk = 0;
            int inspect_id = Convert.ToInt32((jargs["inspec_id"]).ToString());
            string result = "";

            DataSet ds = new DataSet();

            SqlTransaction tr = null;
            string detail_query = " insert into Inspection_Order_Detail(key_fk,acitno,prtno,bn,invdesc,unit,qty,pu_rate,pu_amount,sa_rate,sa_amount,labour_per,labour_amount,profit_per,profit,line_total,inspection_id,itype,cat_id,approved_by,approved_date,req_by,req_date) values  (@key,@item,@partno,@brand,@desc,@unit,@qty,@pu_rate,@pu_amount,@sa_rate,@sa_amount,@labour_per,@labour_amount,@profit_per,@profit,@line_total,@inspect_id,@itype,@cat_id,@approved_by,@approved_date,@req_by,@req_date); Select Scope_identity() as code;";

            string master_insert = " insert into Inspection_Orders_Master(key_pk,clkdate,date,invoice_no,prtclar,citmno,users,total_pu,total_profit_per,total_profit,amtgrs,disc,dscr_p,expmnininv,courier,amtnet,gstp,gsta,amtnetwgst,itp,ita,na_w_itax,ttlamtnet,total_labour_per,total_labour,inspection_id) values ";
            string master_values = " (@key_pk,@edate,@date,@invoice,@remarks,@qty,@users,@total_pu,@total_profit_per,@total_profit,@gross,@disc,@dscr_p,@expense,@courier,@net,@gstp,@gsta,@gst_amt,@itp,@itpa,@itp_amt,@total,@total_labour_per,@total_labour,@inspect_id); ";

            string master_query = master_insert + master_values;
            try
            {
                using (this.con = new SqlConnection(cs))
                {
                    this.con.Open();
                    tr = this.con.BeginTransaction();
                    cm = new SqlCommand(" select top 1 invoice_no from Inspection_Orders_Master order by invoice_no desc;", con, tr);
                    // The next invoice is the highest invoice_no plus one. On an empty table
                    // ExecuteScalar returns null, which Convert.ToInt32 turns into 0, so the first
                    // invoice is 1.
                    Invoice =(Convert.ToInt32(cm.ExecuteScalar())) + 1;
                    cm = new SqlCommand(" select top 1 key_pk from Inspection_Orders_Master order by invoice_no desc;", con, tr);
                    // The key is the key_pk of the row with the highest invoice_no, plus one. It
                    // becomes the master key_pk and every detail row's key_fk.
                    key_fk=(Convert.ToInt32(cm.ExecuteScalar())) + 1;
                    cm = new SqlCommand(master_query, con, tr);
                    cm.Parameters.AddWithValue("inspect_id", inspect_id);
                    cm.Parameters.AddWithValue("key_pk", key_fk);
                    // The same edate string fills both clkdate and date.
                    cm.Parameters.AddWithValue("edate", (jargs["edate"]).ToString());
                    cm.Parameters.AddWithValue("date", (jargs["edate"]).ToString());
                    cm.Parameters.AddWithValue("invoice", Invoice);
                    cm.Parameters.AddWithValue("remarks", (jargs["remarks"]).ToString());
                    cm.Parameters.AddWithValue("qty", Convert.ToDecimal((jargs["qty"]).ToString()));
                    cm.Parameters.AddWithValue("users", Convert.ToDecimal((jargs["UserId"]).ToString()));
                    cm.Parameters.AddWithValue("total_pu", Convert.ToDecimal((jargs["purchase"]).ToString()));
                    cm.Parameters.AddWithValue("total_profit_per", Convert.ToDecimal((jargs["profit_per"]).ToString()));
                    cm.Parameters.AddWithValue("total_profit", Convert.ToDecimal((jargs["profit"]).ToString()));
                    cm.Parameters.AddWithValue("gross", Convert.ToDecimal((jargs["gross"]).ToString()));
                    cm.Parameters.AddWithValue("disc", Convert.ToDecimal((jargs["disc_amt"]).ToString()));
                    cm.Parameters.AddWithValue("dscr_p", Convert.ToDecimal(jargs["disc_per"].ToString()));
                    cm.Parameters.AddWithValue("expense", Convert.ToDecimal((jargs["freight"]).ToString()));
                    cm.Parameters.AddWithValue("courier", Convert.ToDecimal((jargs["courier"]).ToString()));
                    cm.Parameters.AddWithValue("net", Convert.ToDecimal((jargs["net_amt"]).ToString()));
                    cm.Parameters.AddWithValue("gstp", Convert.ToDecimal((jargs["gst_per"]).ToString()));
                    cm.Parameters.AddWithValue("gsta", Convert.ToDecimal((jargs["gst_val"]).ToString()));
                    cm.Parameters.AddWithValue("gst_amt", Convert.ToDecimal((jargs["gstnet"]).ToString()));
                    cm.Parameters.AddWithValue("itp", Convert.ToDecimal((jargs["it_per"]).ToString()));
                    cm.Parameters.AddWithValue("itpa", Convert.ToDecimal((jargs["it_val"]).ToString()));
                    cm.Parameters.AddWithValue("itp_amt", Convert.ToDecimal((jargs["itnet"]).ToString()));
                    cm.Parameters.AddWithValue("total", Convert.ToDecimal((jargs["total"]).ToString()));

                    cm.Parameters.AddWithValue("total_labour_per", Convert.ToDecimal((jargs["labour_per"]).ToString()));
                    cm.Parameters.AddWithValue("total_labour", Convert.ToDecimal((jargs["labour"]).ToString()));

                    Status = cm.ExecuteNonQuery();
                    if (Status > 0)
                    {
                        // The detail command is built once with typed parameters, and only their
                        // values change on each pass of the loop. Every row is therefore inserted
                        // with the same key and inspection id.
                        cm = new SqlCommand(detail_query, con, tr);
                        cm.Parameters.Add("key", SqlDbType.Int);
                        cm.Parameters.Add("sno", SqlDbType.Int);
                        cm.Parameters.Add("item", SqlDbType.Int);
                        cm.Parameters.Add("partno", SqlDbType.VarChar);
                        cm.Parameters.Add("brand", SqlDbType.VarChar);
                        cm.Parameters.Add("desc", SqlDbType.VarChar);
                        cm.Parameters.Add("qty", SqlDbType.Decimal);
                        cm.Parameters.Add("unit", SqlDbType.VarChar);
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

                        foreach (DataRow dr in dt.Rows)
                        {
                            cm.Parameters["key"].Value = key_fk;
                            cm.Parameters["sno"].Value = Convert.ToInt32(dr["sno"]);
                            // A zero item, category, approved_by or req_by is stored as NULL.
                            // Blank approved_date and req_date strings are stored as NULL too.
                            cm.Parameters["item"].Value = Convert.ToInt32(dr["item"]) == 0 ? DBNull.Value : (object)Convert.ToInt32(dr["item"]);
                            cm.Parameters["partno"].Value = Convert.ToString(dr["partno"]);
                            cm.Parameters["brand"].Value = Convert.ToString(dr["brand"]);
                            cm.Parameters["unit"].Value = Convert.ToString(dr["unit"]);
                            cm.Parameters["desc"].Value = Convert.ToString(dr["desc"]);
                            cm.Parameters["qty"].Value = Convert.ToDecimal(dr["qty"]);
                            cm.Parameters["pu_rate"].Value = Convert.ToDecimal(dr["pu_rate"]);
                            cm.Parameters["pu_amount"].Value = Convert.ToDecimal(dr["pu_amount"]);
                            cm.Parameters["sa_rate"].Value = Convert.ToDecimal(dr["sa_rate"]);
                            cm.Parameters["sa_amount"].Value = Convert.ToDecimal(dr["sa_amount"]);
                            cm.Parameters["labour_per"].Value = Convert.ToDecimal(dr["labour_per"]);
                            cm.Parameters["labour_amount"].Value = Convert.ToDecimal(dr["labour_amount"]);
                            cm.Parameters["profit"].Value = Convert.ToDecimal(dr["profit"]);
                            cm.Parameters["profit_per"].Value = Convert.ToDecimal(dr["profit_per"]);
                            cm.Parameters["line_total"].Value = Convert.ToDecimal(dr["line_total"].ToString());
                            cm.Parameters["inspect_id"].Value = inspect_id;
                            cm.Parameters["itype"].Value = Convert.ToString(dr["itype"]);
                            cm.Parameters["cat_id"].Value = (Convert.ToInt32(dr["category"].ToString())) == 0 ? DBNull.Value : (object)Convert.ToInt32(dr["category"].ToString());
                            cm.Parameters["approved_by"].Value = (Convert.ToInt32(dr["approved_by"].ToString())) == 0 ? DBNull.Value : (object)Convert.ToInt32(dr["approved_by"].ToString());
                            cm.Parameters["approved_date"].Value = dr["approved_date"].ToString().Trim() == "" ? (object)DBNull.Value : dr["approved_date"].ToString();
                            cm.Parameters["req_by"].Value = (Convert.ToInt32(dr["req_by"].ToString())) == 0 ? DBNull.Value : (object)Convert.ToInt32(dr["req_by"].ToString());
                            cm.Parameters["req_date"].Value = dr["req_date"].ToString() == "" ? (object)DBNull.Value : dr["req_date"].ToString();
                            // Status keeps only the last row's count. With an empty Child table
                            // the loop never runs, Status keeps the master insert's value, and the
                            // order is still logged and committed.
                            Status = cm.ExecuteNonQuery();
                        }
                        if (Status > 0)
                        {
                            // The Log row records the invoice number as Entry with remarks 'New
                            // Entry' and empty data, in the same transaction as the inserts.
                            string cst = "insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(" + Invoice + ",@type,'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',@s_user,@l_user,'New Entry','',@users_id)";
                            cm = new SqlCommand(cst, con, tr);
                            cm.Parameters.AddWithValue("type", Type);
                            cm.Parameters.AddWithValue("s_user", System);
                            cm.Parameters.AddWithValue("l_user", User);
                            cm.Parameters.AddWithValue("users_id", UserId);
                            log_rows = cm.ExecuteNonQuery();
                            // The transaction commits only after the Log insert succeeds. At that
                            // point ID takes the new invoice number; otherwise everything is
                            // rolled back and "0" is returned.
                            if (log_rows > 0)
                            {
                                tr.Commit();
                                ID = Invoice;
                            }
                            else
                            {
                                tr.Rollback();
                                ID = 0;
                            }
                        }
                        else
                        {
                            tr.Rollback();
                            ID = 0;
                        }
                    }
                    else
                    {
                        tr.Rollback();
                        ID = 0;
                    }


                }
            }
            catch (SqlException ex)
            {
                excp(ex.Message);
                result = ex.Message;
                // The Connection check skips a rollback when the transaction has already been
                // committed or rolled back, since tr.Connection is null by then.
                if (tr != null && tr.Connection != null)
                {
                    tr.Rollback();
                }
            }
            finally
            {
                // This checks the shared con field, which the using block has normally disposed
                // and closed by this point.
                if (this.con.State == ConnectionState.Open)
                {
                    this.con.Close();
                }
            }
            return ID.ToString();
        }
    }
}
