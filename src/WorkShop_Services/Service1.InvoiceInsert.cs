/*
 * Records an invoice in a single SQL transaction. It first checks the request token and, for type
 * "SI", the debit account's credit limit. It then reads the next ledger entry number, invoice
 * number and master key, and writes one master row, a detail-plus-stock pair per Child row, one
 * ledger row per Ledger row and a log row, in that order. Each stage runs only while the running
 * affected-row count is positive, and the transaction commits only after the log row is written.
 * It relies on class members app_key, cs, con, cm, adp, cmd, getBalance and excp.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;
using System.Security.Cryptography;

namespace WorkShop_Services
{
public partial class Service1 : IService1
{
     /// <summary>
     /// Returns the new master key as text on commit, "0" on rollback or on an unacceptable table
     /// name, "In-Valid" for a wrong token and "402" when the credit limit would be exceeded.
     /// </summary>
     public string Invoice_Insert(string json)
     {
         
         // Parsing happens outside the try block, so malformed JSON throws to the caller, as does
         // a missing token key, because ToString is called on a null token.
         JObject jdat = JObject.Parse(json);

         String token = jdat["token"].ToString();
         // The check is an exact, case-sensitive string comparison, and it runs before any other
         // input is read.
         if (token != app_key)
         {
             json = "In-Valid";
             return json;
         }


         // Child becomes one detail and stock pair per row, and Ledger becomes one ledger row per
         // row. Their column names must match the names read in the loops below.
         DataTable dt = (DataTable)JsonConvert.DeserializeObject(jdat["Child"].ToString(), typeof(DataTable));
         DataTable dtledger = (DataTable)JsonConvert.DeserializeObject(jdat["Ledger"].ToString(), typeof(DataTable));

         String user = jdat["User"].ToString();
         String system = jdat["System"].ToString();
         String type = jdat["Type"].ToString();
         String edate = jdat["edate"].ToString();
         String userno = jdat["UserId"].ToString();

         // iRet is the return value. It stays 0 on every path except a commit, which sets it to
         // the new key.
         int iRet = 0;
         int uAffected = 0;
         int logAffected = 0;
         int key = 0;
         int refno = 0;
         int entryno = 0;
         string error = "";
         DataSet ds = new DataSet();
         SqlTransaction V_Trans = null;

         // The Master and Detail names are concatenated into SQL text, so they are limited to
         // letters, digits, underscore and dot, which allows a schema-qualified name. A missing
         // key converts to an empty string, fails the pattern and returns "0".
         if (!Regex.IsMatch(Convert.ToString(jdat["Master"]), @"^[A-Za-z0-9_.]+$") || !Regex.IsMatch(Convert.ToString(jdat["Detail"]), @"^[A-Za-z0-9_.]+$"))
         {
             return "0";
         }

         String detail_insert = " insert into " + jdat["Detail"] + "(key_fk,citmno,acitno,prtno,bn,invdesc,subdesc,qty,rate,amt,dscrate,dscr_p,disc,ntamt) values " +
            " (@key,@sno,@item,@partno,@brand,@desc,@sub,@qty,@rate,@amt,@disc_rate,@disc_p,@disc,@amount)";

         // SCOPE_IDENTITY() gives cidno the last identity value produced in this batch's scope.
         // When the detail table has an identity column, that is the value from the detail insert
         // run just before it in the same command.
         String stock_insert = "insert into stock(pidno,cidno,edate,refno,estatus,product,description,subdesc,rec,loose_rec,iss,loose_iss,rate,gross_amount,disc_rate,disc_p,disc,net_amount,acode,inv_disc)" +
             "   values (@key,(select SCOPE_IDENTITY()),@edate,@refno,@type,@item,@desc,@sub,@rec,@loose_rec,@iss,@loose_iss,@rate,@amt,@disc_rate,@disc_p,@disc,@amount,@acode,@inv_disc)";

         String sql = " insert into " + jdat["Master"] + "(key_pk,usrno__,invtype,clkdate,date,invoice_no,mrdminv_no,acode,c_code,duedate,days,prtclar,amtgrs,disc,dscr_p,expmnininv,courier,amtnet,gstp,gsta,amtnetwgst,itp,ita,na_w_itax,ttlamtnet,citmno,closed,users,collection,balance) values ";
         String master_values = " (@key_pk,@userno,@invtype,@edate,@date,@invoice,@vno,@debit,@credit,@duedate,@days,@remarks,@gross,@disc,@dscr_p,@expense,@courier,@net,@gstp,@gsta,@gst_amt,@itp,@itpa,@itp_amt,@total,@qty,@closed,@users,@collection,@balance); ";
         String ledger_insert = " insert into ledger(edate,description,details,type,ref,mrd,d_acode,d_amt,c_acode,c_amt,pidno,per,posted,entryno) "+
		" values(@edate,@desc,@det,@type,@ref,@mrd,@d_acode,@d_amt,@c_acode,@c_amt,@pidno,@per,@posted,@entryno);";
         sql = sql + master_values;
         // Both selects end at "where sd.key_fk=" and are completed later by appending refno.
         String master_select = "select distinct  sm.*  from " + jdat["Master"] + " sm inner join " + jdat["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=";
         String detail_select = "select distinct  sd.*  from " + jdat["Master"] + " sm inner join " + jdat["Detail"] + " sd on sm.key_pk=sd.key_fk where sd.key_fk=";
         // The trimmed remarks are reused as a parenthesised suffix on every ledger description
         // and detail.
         String remarks=jdat["remarks"].ToString().Trim();
         try
         {
            
	
              // Only type "SI" is checked, and before any connection opens. For example, with
              // d_limit 50000, balance 48000 and total 3000, the sum 51000 exceeds the limit, so
              // "402" is returned. If getBalance returns no row, the check is skipped.
              if(type=="SI"){
             DataTable br=getBalance(jdat["debit"].ToString());
		if(br.Rows.Count>0){
			decimal credit=Convert.ToDecimal(br.Rows[0]["d_limit"]);
			decimal rbalance=(Convert.ToDecimal(br.Rows[0]["balance"]) + Convert.ToDecimal(jdat["total"].ToString()));
			if(rbalance>credit){
			return "402";
			}
		}
	   }
             
             // con and cm are class fields, so each using block reassigns and disposes the shared
             // instance.
             using (con = new SqlConnection(cs))
             {
                 con.Open();

                 // From here on every command must carry V_Trans, so that all rows are committed
                 // or rolled back together.
                 V_Trans = con.BeginTransaction();
                 // Takes the highest entryno plus one; a highest value of 120 gives 121. On an
                 // empty Ledger, ExecuteScalar returns null, which converts to 0. Every ledger row
                 // of this invoice shares this number.
                 using (cm = new SqlCommand("select top 1 isnull(entryno,0)+1 from Ledger order by entryno desc;", con, V_Trans))
                 {
                     entryno = Convert.ToInt32(cm.ExecuteScalar());
                 }
                 // The next invoice number is the highest invoice_no plus one. An empty table
                 // gives null, then 0, then 1.
                 using (cm = new SqlCommand(" select top 1 invoice_no from " + jdat["Master"] + " order by invoice_no desc;", con, V_Trans))
                 {
                     refno = Convert.ToInt32(cm.ExecuteScalar()) + 1;
                 }

                 // The master key is computed here and inserted explicitly rather than generated
                 // by the database. It is reused as key_fk, pidno and the return value.
                 using (cm = new SqlCommand(" select top 1 key_pk from " + jdat["Master"] + " order by key_pk desc;", con, V_Trans))
                 {
                     key = Convert.ToInt32(cm.ExecuteScalar()) + 1;
                 }

                 using (cm = new SqlCommand(sql, con, V_Trans))
                 {
                     cm.Parameters.AddWithValue("key_pk", key);
                     cm.Parameters.AddWithValue("userno", jdat["UserId"].ToString());
                     cm.Parameters.AddWithValue("invtype", jdat["invtype"].ToString());
                     cm.Parameters.AddWithValue("edate", jdat["edate"].ToString());
                     cm.Parameters.AddWithValue("date", jdat["edate"].ToString());
                     cm.Parameters.AddWithValue("invoice", refno);
                     cm.Parameters.AddWithValue("vno", jdat["vno"].ToString());
                     cm.Parameters.AddWithValue("debit", jdat["debit"].ToString());
                     cm.Parameters.AddWithValue("credit", jdat["credit"].ToString());
                     // duedate is sent only when days is non-empty; otherwise both duedate and
                     // days are stored as NULL.
                     cm.Parameters.AddWithValue("duedate", jdat["days"].ToString()==string.Empty ? DBNull.Value :(object)jdat["duedate"].ToString());
                     // A non-numeric days value throws FormatException, which the SqlException
                     // handler does not catch.
                     cm.Parameters.AddWithValue("days", jdat["days"].ToString()==string.Empty ? DBNull.Value :(object)Convert.ToInt32(jdat["days"].ToString()));
                     cm.Parameters.AddWithValue("remarks", jdat["remarks"].ToString());
                     cm.Parameters.AddWithValue("gross", jdat["gross"].ToString());
                     cm.Parameters.AddWithValue("disc", jdat["disc_amt"].ToString());
                     // disc_per is also copied into inv_disc on every stock row below.
                     cm.Parameters.AddWithValue("dscr_p", Convert.ToDecimal(jdat["disc_per"].ToString()));
                     cm.Parameters.AddWithValue("expense", jdat["freight"].ToString());
                     cm.Parameters.AddWithValue("courier", jdat["courier"].ToString());
                     cm.Parameters.AddWithValue("net", jdat["net_amt"].ToString());
                     cm.Parameters.AddWithValue("gstp", jdat["gst_per"].ToString());
                     cm.Parameters.AddWithValue("gsta", jdat["gst_val"].ToString());
                     cm.Parameters.AddWithValue("gst_amt", jdat["gstnet"].ToString());
                     cm.Parameters.AddWithValue("itp", jdat["it_per"].ToString());
                     cm.Parameters.AddWithValue("itpa", jdat["it_val"].ToString());
                     cm.Parameters.AddWithValue("itp_amt", jdat["itnet"].ToString());
                     cm.Parameters.AddWithValue("total", jdat["total"].ToString());
                     cm.Parameters.AddWithValue("qty", jdat["qty"].ToString());
                     // These four keys may be absent, and an absent key is stored as NULL. A key
                     // sent as JSON null is a non-null token with empty text, so converting it
                     // throws. All other keys read with ToString must be present.
                     cm.Parameters.AddWithValue("closed", jdat["closed"] == null ? DBNull.Value :(object)Convert.ToInt32(jdat["closed"].ToString()));
                     cm.Parameters.AddWithValue("users", jdat["UserId"] == null ? DBNull.Value :(object)Convert.ToInt32(jdat["UserId"].ToString()));
                     cm.Parameters.AddWithValue("collection", jdat["collection"] == null ? DBNull.Value :(object)Convert.ToDecimal(jdat["collection"].ToString()));
                     cm.Parameters.AddWithValue("balance", jdat["balance"] == null ? DBNull.Value :(object)Convert.ToDecimal(jdat["balance"].ToString()));
                     
                     // A successful master insert sets the count to 1, which the later stages add
                     // to.
                     uAffected = cm.ExecuteNonQuery();
                 }
                 if (uAffected > 0)
                 {
                     // The detail and stock inserts run as one batch with one shared parameter
                     // set. Parameters are declared once with fixed types, and only their values
                     // change per row.
                     using (cm = new SqlCommand(detail_insert + ";" + stock_insert, con, V_Trans))
                     {
                     cm.Parameters.Add("key", SqlDbType.Int);
                     cm.Parameters.Add("sno", SqlDbType.Int);
                     cm.Parameters.Add("item", SqlDbType.Int);
                     cm.Parameters.Add("partno", SqlDbType.VarChar);
                     cm.Parameters.Add("brand", SqlDbType.VarChar);
                     cm.Parameters.Add("desc", SqlDbType.VarChar);
                     cm.Parameters.Add("sub", SqlDbType.VarChar);
                     cm.Parameters.Add("qty", SqlDbType.Decimal);
                     cm.Parameters.Add("rate", SqlDbType.Decimal);
                     cm.Parameters.Add("amt", SqlDbType.Decimal);
                     cm.Parameters.Add("disc_rate", SqlDbType.Decimal);
                     cm.Parameters.Add("disc_p", SqlDbType.Decimal);
                     cm.Parameters.Add("disc", SqlDbType.Decimal);
                     cm.Parameters.Add("amount", SqlDbType.Decimal);
                     // edate is assigned as a string and converted to DateTime when the command
                     // executes, so it must be parseable as a date.
                     cm.Parameters.Add("edate", SqlDbType.DateTime);
                     cm.Parameters.Add("refno", SqlDbType.Int);
                     cm.Parameters.Add("type", SqlDbType.VarChar);
                     cm.Parameters.Add("rec", SqlDbType.Decimal);
                     cm.Parameters.Add("loose_rec", SqlDbType.Decimal);
                     cm.Parameters.Add("iss", SqlDbType.Decimal);
                     cm.Parameters.Add("loose_iss", SqlDbType.Decimal);
                     cm.Parameters.Add("acode", SqlDbType.VarChar);
                     cm.Parameters.Add("inv_disc", SqlDbType.Decimal);
                     // ExecuteNonQuery returns the rows affected by both statements, so each child
                     // row normally adds 2. With three child rows the count becomes 1 + 6 = 7. An
                     // empty Child table leaves the count at 1, and the ledger stage still runs.
                     foreach (DataRow drow in dt.Rows)
                     {
                         cm.Parameters["key"].Value = key;
                         cm.Parameters["sno"].Value = Convert.ToInt32(drow["sno"]);
                         cm.Parameters["item"].Value =Convert.ToInt32(drow["item"]);
                         cm.Parameters["partno"].Value = Convert.ToString(drow["partno"]);
                         cm.Parameters["brand"].Value = Convert.ToString(drow["brand"]);
                         cm.Parameters["desc"].Value = Convert.ToString(drow["desc"]);
                         cm.Parameters["sub"].Value = Convert.ToString(drow["sub"]);
                         cm.Parameters["qty"].Value = Convert.ToDecimal(drow["qty"]);
                         cm.Parameters["rate"].Value = Convert.ToDecimal( drow["rate"]);
                         cm.Parameters["amt"].Value = Convert.ToDecimal(drow["amount"]);
                         cm.Parameters["disc_rate"].Value = Convert.ToDecimal(drow["disc_rate"]);
                         cm.Parameters["disc_p"].Value = Convert.ToDecimal(drow["disc_per"]); 
                         cm.Parameters["disc"].Value = Convert.ToDecimal(drow["disc_amt"]);
                         cm.Parameters["amount"].Value = Convert.ToDecimal(drow["net_amt"]);
                         cm.Parameters["edate"].Value = edate;
                         cm.Parameters["refno"].Value = refno;
                         cm.Parameters["type"].Value = type;
                         cm.Parameters["rec"].Value = Convert.ToDecimal(drow["rec"]);
                         cm.Parameters["loose_rec"].Value = Convert.ToDecimal(drow["loose_rec"]);
                         cm.Parameters["iss"].Value = Convert.ToDecimal(drow["iss"]);
                         cm.Parameters["loose_iss"].Value = Convert.ToDecimal(drow["loose_iss"]);
                         cm.Parameters["acode"].Value = Convert.ToString(drow["acode"]); 
			 cm.Parameters["inv_disc"].Value = Convert.ToDecimal(jdat["disc_per"].ToString()); 
                         uAffected +=cm.ExecuteNonQuery();
                     }
                     }
                     // The count is cumulative, so this check and the later ones test the total
                     // from all stages so far.
                     if(uAffected>0)
                     {
                     using (cm = new SqlCommand(ledger_insert, con, V_Trans))
                     {

                        cm.Parameters.Add("edate", SqlDbType.DateTime);
                    cm.Parameters.Add("desc", SqlDbType.VarChar);
                    cm.Parameters.Add("det", SqlDbType.VarChar);
                    cm.Parameters.Add("type", SqlDbType.VarChar);
                    cm.Parameters.Add("ref", SqlDbType.VarChar);
                    cm.Parameters.Add("mrd", SqlDbType.VarChar);
                    cm.Parameters.Add("d_acode", SqlDbType.VarChar);
                    cm.Parameters.Add("d_amt", SqlDbType.Decimal);
                    cm.Parameters.Add("c_acode", SqlDbType.VarChar);
                    cm.Parameters.Add("c_amt", SqlDbType.Decimal);
                    cm.Parameters.Add("pidno", SqlDbType.Int);
                    cm.Parameters.Add("per", SqlDbType.VarChar);
                    cm.Parameters.Add("posted", SqlDbType.Int);
			 cm.Parameters.Add("entryno", SqlDbType.Int);
                    // Every ledger row gets the same ref (refno), pidno (key) and entryno. The
                    // remaining columns come from the Ledger row.
                    foreach (DataRow drow in dtledger.Rows)
                    {
                        cm.Parameters["edate"].Value = drow["edate"];
                        // With description "Sale" and remarks "urgent", the stored text is
                        // "Sale(urgent)". With empty remarks, it is stored unchanged.
                        cm.Parameters["desc"].Value = drow["description"]+(remarks=="" ? "":"("+remarks+")");
                        cm.Parameters["det"].Value = drow["details"]+(remarks=="" ? "":"("+remarks+")");
                        cm.Parameters["type"].Value = drow["type"];
                        cm.Parameters["ref"].Value = refno;
                        cm.Parameters["mrd"].Value = drow["mrd"];
                        // Account codes are trimmed so that padded codes from the client are
                        // stored without surrounding spaces.
                        cm.Parameters["d_acode"].Value = drow["d_acode"].ToString().Trim();
                        cm.Parameters["d_amt"].Value = Convert.ToDecimal(drow["d_amt"]);
                        cm.Parameters["c_acode"].Value = drow["c_acode"].ToString().Trim();
                        cm.Parameters["c_amt"].Value = Convert.ToDecimal(drow["c_amt"]);
                        cm.Parameters["pidno"].Value = key;
                        cm.Parameters["per"].Value = drow["per"];
                        cm.Parameters["posted"].Value = drow["posted"];
			  cm.Parameters["entryno"].Value = entryno;
                        uAffected += cm.ExecuteNonQuery();
                    }
                     }
                    if (uAffected > 0)
                    {
                     // Both selects are completed with refno, making them filter key_fk by the
                     // invoice number.
                     master_select += refno; detail_select += refno;

                     using (adp = new SqlDataAdapter(master_select+ ";" + detail_select  , con))
                     {
                    // SqlClient rejects a command on a connection with a pending local transaction
                    // unless the command is enlisted. The adapter's select therefore needs
                    // V_Trans, which also lets it see the uncommitted rows.
                    adp.SelectCommand.Transaction = V_Trans;

                     cmd = new SqlCommandBuilder(adp);

                     // The two-statement batch fills two tables, named Table and Table1 by
                     // default; they are renamed Master and Child.
                     adp.Fill(ds);
                     ds.Tables[0].TableName = "Master";
                     ds.Tables[1].TableName = "Child";
                     }
                    
                     String result = JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
                     // The log row records the invoice number and type, and has the fixed remark
                     // "New Entry" and empty data.
                     using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(@entry,@type,@edate,@s_user,@l_user,'New Entry','',@users_id)", con, V_Trans))
                     {
                         cm.Parameters.AddWithValue("entry", refno);
                         cm.Parameters.AddWithValue("type", type);
                         // The timestamp is the server's local time, formatted as text.
                         cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                         cm.Parameters.AddWithValue("s_user", system);
                         cm.Parameters.AddWithValue("l_user", user);
                         cm.Parameters.AddWithValue("users_id", userno);

                         logAffected = cm.ExecuteNonQuery();
                     }
                     // The log insert is the last gate; nothing is committed unless it writes a
                     // row.
                     if (logAffected > 0)
                     {
                         V_Trans.Commit();
                         iRet = key;

                     }
                     else
                     {
                         V_Trans.Rollback();
                         iRet = 0;
                     }


                 }
                     else
                     {
                         // The ledger stage added nothing to a zero count; this branch undoes
                         // everything written so far.
                         V_Trans.Rollback();
                         iRet = 0;
                     }
                     
                     }
                     else
                     {
                         // Reached when the detail stage leaves the count at zero; the master
                         // insert is undone.
                         V_Trans.Rollback();
                         iRet = 0;
                     }
                }
                 else
                 {
                     // The master insert affected no rows, so the empty transaction is rolled
                     // back.
                     V_Trans.Rollback();
                     iRet = 0;
                 }
             }

            
         }
         catch (SqlException ex)
         {
             // Only SQL errors are handled here. The message is passed to excp, and iRet stays 0,
             // so "0" is returned.
             excp(ex.Message);
             error = ex.Message;
             // A committed or rolled-back transaction has a null Connection, so the rollback runs
             // only while the transaction is still pending.
             if (V_Trans != null && V_Trans.Connection != null)
             {
                 V_Trans.Rollback();
             }

         }
         finally
         {
             if (con.State == System.Data.ConnectionState.Open)
             {
                 con.Close();
             }
         }
         // Returns the key set on commit, or "0" on any rollback or handled SQL error.
         return iRet.ToString(); ;
         
     }
}
}
