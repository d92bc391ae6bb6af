/*
 * Creates and edits general journal vouchers and returns document and product lookup lists.
 * InsertVoucher and UpdateVoucher each open a connection and transaction, then write in order a
 * General_Journal row, its matching Ledger row of type 'GJ' and a Log row. They commit only when
 * all three writes report success and roll back otherwise. The Ledger row points back to its
 * journal row through pidno, which holds the journal key_pk, and UpdateVoucher finds it by that
 * key. Both use the class members con, cm, adp and cmd rather than locals, so those members hold
 * the objects of whichever call ran last. InvoiceReload and filter_product only build query text
 * and pass it to IList_GetDataSet.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        /// <summary>
        /// Returns "-2" without writing anything when the entry date already has a cash_book row.
        /// It returns the new gjno as text after a commit, "0" after a rollback, and the SQL error
        /// message when a SqlException is caught.
        /// </summary>
        public string InsertVoucher(string json)
        {
            // The request must carry every key read below (edate, amount, bopr, chq_no, chq_date,
            // particular, narration, debit, credit, e_type, t_type, insp_id, insp_inv_id,
            // voucherno, posted). A missing key makes jObj[...] null, and ToString on it throws.
            // Only system and user are joined with "", so a missing one becomes an empty string.
            JObject jObj = JObject.Parse(json);
            int result = 0, journalId = 0, res = 0, voucherNo = 0, gjno = 0;
            string lastVoucherNo = "", res3 = "";
            DataSet ds = new DataSet();
            DataTable dt = new DataTable();
            ds.Tables.Add(dt);
            SqlTransaction tran = null;
            string q1 = "select top 1 gjno from General_Journal order by gjno desc ";
            string q2 = "insert into General_Journal(entrynat,clkdate,date,gjno,vchr_no,dramt,cramt,bopr,type_no,type_dt,prtclar,d_acode,c_acode,op_type,transaction_type,tnr,insp_id,insp_inv) values";
            string q2_1 = " (@entrynat,@clkdate,@date,@gjno,@vchr_no,@dramt,@cramt,@bopr,@type_no,@type_dt,@prtclar,@d_acode,@c_acode,@op_type,@t_type,@narration,@insp_id,@insp_inv); SELECT SCOPE_IDENTITY() AS CODE";
            string q3 = q2 + q2_1;
            string q5 = " select top 1 vchr_no from General_Journal order by key_pk desc ";
            string q6 = " Insert Into Ledger(edate,description,details,type,ref,mrd,d_acode,d_amt,c_acode,c_amt,pidno,posted) values(@edate,@desc,@details,@type,@ref,@mrd,@d_acode,@d_amt,@c_acode,@c_amt,@pidno,@posted) ; SELECT SCOPE_IDENTITY() AS CODE";
            // The cast to date makes the check match any cash_book time on the same day. Single
            // quotes in edate are doubled so the value stays inside the SQL literal.
            string q7 = "select id from cash_book where cast(edate as date)='"+jObj["edate"].ToString().Replace("'", "''")+"'";
            int cashBookId = IList_ExecuteScalerValue(q7);
            if(cashBookId>0)
            {
                return "-2";
            }
            else
            {
                try
                {
                    using (con = new SqlConnection(cs))
                    {
                        con.Open();
                        // Every command below is created with tran because a command on a
                        // connection with a pending local transaction must be enlisted in it or it
                        // throws.
                        tran = con.BeginTransaction();
                        using (cm = new SqlCommand(q1, con, tran))
                        {
                            // The next gjno is the highest existing one plus one. On an empty
                            // table ExecuteScalar returns null, Convert.ToInt32(null) gives 0, and
                            // the first journal number is 1.
                            gjno = Convert.ToInt32(cm.ExecuteScalar()) + 1;
                        }
                        using (cm = new SqlCommand(q5, con, tran))
                        {
                            // q5 takes vchr_no from the row with the highest key_pk, which is the
                            // last inserted row and not necessarily the highest voucher number. On
                            // an empty table Convert.ToString(null) gives "", so voucherNo stays 0
                            // and the first voucher is "VN 0".
                            lastVoucherNo = Convert.ToString(cm.ExecuteScalar());
                        }
                        if (lastVoucherNo != string.Empty)
                        {
                            // Letters and spaces are stripped and the rest is parsed as a 16-bit
                            // integer. For example "VN 41" becomes "41", giving 42, which is
                            // stored below as "VN 42". Leftover characters or a value above 32767
                            // make the parse throw an exception that the SqlException handler does
                            // not catch.
                            voucherNo = Convert.ToInt16(System.Text.RegularExpressions.Regex.Replace(lastVoucherNo, "[A-Za-z ]", "")) + 1;
                        }
                        // q3 ends with SELECT SCOPE_IDENTITY(), so ExecuteScalar returns the
                        // key_pk of the row just inserted in this scope.
                        using (cm = new SqlCommand(q3, con, tran))
                        {
                            cm.Parameters.AddWithValue("entrynat", "DG");
                            cm.Parameters.AddWithValue("clkdate", jObj["edate"].ToString());
                            cm.Parameters.AddWithValue("date", jObj["edate"].ToString());
                            cm.Parameters.AddWithValue("gjno", gjno);
                            cm.Parameters.AddWithValue("vchr_no", "VN " + voucherNo);
                            // Amount goes through decimal and back to text, so a non-numeric
                            // amount throws before the insert. The same value fills both the debit
                            // and the credit amount.
                            cm.Parameters.AddWithValue("dramt", Convert.ToDecimal(jObj["amount"].ToString()).ToString());
                            cm.Parameters.AddWithValue("cramt", Convert.ToDecimal(jObj["amount"].ToString()).ToString());
                            cm.Parameters.AddWithValue("bopr", jObj["bopr"].ToString());
                            cm.Parameters.AddWithValue("type_no", jObj["chq_no"].ToString());
                            // A blank cheque date is stored as NULL rather than as an empty
                            // string. insp_id and insp_inv follow the same rule below.
                            cm.Parameters.AddWithValue("type_dt", jObj["chq_date"].ToString().Trim() == string.Empty ? (object)DBNull.Value : jObj["chq_date"].ToString().Trim());
                            cm.Parameters.AddWithValue("prtclar", jObj["particular"].ToString());
                            // The @narration parameter is written to the tnr column, as mapped in
                            // q2_1.
                            cm.Parameters.AddWithValue("narration", jObj["narration"].ToString());
                            cm.Parameters.AddWithValue("d_acode", jObj["debit"].ToString());
                            cm.Parameters.AddWithValue("c_acode", jObj["credit"].ToString());
                            cm.Parameters.AddWithValue("op_type", jObj["e_type"].ToString());
                            cm.Parameters.AddWithValue("t_type", jObj["t_type"].ToString());
                            cm.Parameters.AddWithValue("insp_id", jObj["insp_id"].ToString().Trim()=="" ? (object)DBNull.Value : jObj["insp_id"].ToString().Trim());
                            cm.Parameters.AddWithValue("insp_inv", jObj["insp_inv_id"].ToString().Trim()=="" ? (object)DBNull.Value : jObj["insp_inv_id"].ToString().Trim());
                            journalId = Convert.ToInt32(cm.ExecuteScalar());
                        }
                        // A ledger row is written only when the journal insert returned a key.
                        // Otherwise result stays 0 and the transaction is rolled back below.
                        if (journalId > 0)
                        {
                            using (cm = new SqlCommand(q6, con, tran))
                            {
                                cm.Parameters.AddWithValue("edate", jObj["edate"].ToString());
                                cm.Parameters.AddWithValue("desc", jObj["particular"].ToString());
                                cm.Parameters.AddWithValue("details", jObj["particular"].ToString());
                                cm.Parameters.AddWithValue("type", "GJ");
                                // ref receives gjno and pidno receives the journal key_pk. mrd
                                // takes the client's voucherno, not the "VN n" number generated
                                // above.
                                cm.Parameters.AddWithValue("ref", gjno);
                                cm.Parameters.AddWithValue("mrd", jObj["voucherno"].ToString());
                                cm.Parameters.AddWithValue("d_acode", jObj["debit"].ToString());
                                cm.Parameters.AddWithValue("c_acode", jObj["credit"].ToString());
                                cm.Parameters.AddWithValue("d_amt", Convert.ToDecimal(jObj["amount"].ToString()).ToString());
                                cm.Parameters.AddWithValue("c_amt", Convert.ToDecimal(jObj["amount"].ToString()).ToString());
                                cm.Parameters.AddWithValue("pidno", journalId);
                                cm.Parameters.AddWithValue("posted", jObj["posted"].ToString());
                                result = Convert.ToInt32(cm.ExecuteScalar());
                            }
                        }
                        if (result > 0)
                        {
                            DataTable da = new DataTable();

                            da.TableName = "Master";
 
                            // The row is read back inside the same transaction, because the
                            // adapter's select must also be enlisted in tran. The log then stores
                            // the journal row as the database holds it.
                            using (adp = new SqlDataAdapter("Select * from General_Journal where key_pk=" + journalId, con))
                            {
                                adp.SelectCommand.Transaction = tran;
                                cmd = new SqlCommandBuilder(adp);
                                adp.Fill(da);
                            }

                            string journalJson = JsonConvert.SerializeObject(da);
                            // Entry holds gjno, type is 'GJ' and edate is the server's local time
                            // formatted into the SQL text. remarks is fixed to 'New Entry'.
                            using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(" + gjno + ",'GJ','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',@s_user,@l_user,'New Entry',@data)", con, tran))
                            {
                                cm.Parameters.AddWithValue("s_user", "" + jObj["system"]);
                                cm.Parameters.AddWithValue("l_user", "" + jObj["user"]);
                                cm.Parameters.AddWithValue("data", journalJson);
                                res = cm.ExecuteNonQuery();
                            }
                            // The commit happens only after the log row is written. The caller
                            // receives gjno, not the journal key_pk.
                            if (res > 0)
                            {
                                tran.Commit();
                                res3 = gjno.ToString();
                            }
                            else
                            {
                                tran.Rollback();
                                res3 = "0";
                            }
                        }
                        else
                        {
                            tran.Rollback();
                            res3 = "0";
                        }

                    }
                }
                catch (SqlException ex)
                {
                    excp(ex.Message);
                    res3 = ex.Message;
                    // After a commit or rollback the transaction's Connection becomes null. This
                    // check therefore skips a second rollback when the error came after the
                    // transaction had ended.
                    if (tran != null && tran.Connection != null)
                    {
                        tran.Rollback();
                    }
                }
                finally
                {
                    if (con.State == ConnectionState.Open)
                    {
                       con.Close();
                    }
                }
                return res3;
            }
            
        }

        /// <summary>
        /// Rewrites journal row key_pk = id and its 'GJ' ledger row in one transaction, then logs
        /// the change. It returns id as text on commit, "0" after a rollback and the SQL error
        /// message on a SqlException. The id and invno values are parsed before the try block, so
        /// non-numeric values throw before any connection opens.
        /// </summary>
        public string UpdateVoucher(string json)
        {
            JObject jObj = JObject.Parse(json);
            int result = 0, result1 = 0;
            int id = Convert.ToInt32(jObj["id"].ToString());
            string res = "";
            DataSet ds = new DataSet();
            // invno is used only as the Entry value of the Log row.
            int invno = Convert.ToInt32(jObj["invno"].ToString());
            DataTable dt = new DataTable();
            ds.Tables.Add(dt);
            SqlTransaction tran = null;
            // gjno and entrynat are not in the SET list, so the journal number assigned at insert
            // time is kept.
            string q1 = "  Update General_Journal set clkdate=@clkdate,date=@edate,vchr_no=@vchr_no,dramt=@dramt,cramt=@cramt,bopr=@bopr " +
                " ,type_no=@type_no,type_dt=@type_dt,prtclar=@prtclar,d_acode=@d_acode,c_acode=@c_acode,tnr=@narration,transaction_type=@t_type, "+
                " op_type=@op_type,insp_id=@insp_id,insp_inv=@insp_inv   where key_pk=@idno";
             // The ledger row is located by pidno, which InsertVoucher set to the journal key_pk.
             // Its ref column keeps the original gjno.
             string q2 = "  Update  Ledger set edate=@edate,description=@desc,details=@details,mrd=@mrd,d_acode=@d_acode,d_amt=@d_amt,c_acode=@c_acode,c_amt=@c_amt,posted=@posted   where type='GJ' and pidno=@idno";


            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    tran = con.BeginTransaction();
                    using (cm = new SqlCommand(q1, con, tran))
                    {
                        cm.Parameters.AddWithValue("clkdate", jObj["edate"].ToString());
                        cm.Parameters.AddWithValue("edate", jObj["edate"].ToString());
                        // Unlike the insert, the voucher number here is taken as sent by the
                        // client.
                        cm.Parameters.AddWithValue("vchr_no", jObj["voucherno"].ToString());
                        cm.Parameters.AddWithValue("dramt", Convert.ToDecimal(jObj["amount"].ToString()).ToString());
                        cm.Parameters.AddWithValue("cramt", Convert.ToDecimal(jObj["amount"].ToString()).ToString());
                        cm.Parameters.AddWithValue("bopr", jObj["bopr"].ToString());
                        cm.Parameters.AddWithValue("type_no", jObj["chq_no"].ToString());
                        cm.Parameters.AddWithValue("type_dt", jObj["chq_date"].ToString().Trim()==string.Empty?(object)DBNull.Value:jObj["chq_date"].ToString().Trim());
                        cm.Parameters.AddWithValue("prtclar", jObj["particular"].ToString());
                        cm.Parameters.AddWithValue("t_type", jObj["t_type"].ToString());
                        cm.Parameters.AddWithValue("narration", jObj["narration"].ToString());
                        cm.Parameters.AddWithValue("d_acode", jObj["debit"].ToString());
                        cm.Parameters.AddWithValue("c_acode", jObj["credit"].ToString());
                        cm.Parameters.AddWithValue("idno", id);
                        cm.Parameters.AddWithValue("op_type", jObj["e_type"].ToString());
                        cm.Parameters.AddWithValue("insp_id", jObj["insp_id"].ToString().Trim() == "" ? (object)DBNull.Value : jObj["insp_id"].ToString().Trim());
                        cm.Parameters.AddWithValue("insp_inv", jObj["insp_inv_id"].ToString().Trim() == "" ? (object)DBNull.Value : jObj["insp_inv_id"].ToString().Trim());
                        result1 = cm.ExecuteNonQuery();
                    }
                    // Zero affected rows means no journal row has this key, so nothing is changed
                    // and "0" is returned.
                    if (result1 > 0)
                    {
                        result = 0;
                        using (cm = new SqlCommand(q2, con, tran))
                        {
                            cm.Parameters.AddWithValue("edate", jObj["edate"].ToString());
                            cm.Parameters.AddWithValue("desc", jObj["particular"].ToString());
                            cm.Parameters.AddWithValue("details", jObj["particular"].ToString());
                            cm.Parameters.AddWithValue("mrd", jObj["voucherno"].ToString());                            
                            cm.Parameters.AddWithValue("d_acode", jObj["debit"].ToString());
                            cm.Parameters.AddWithValue("c_acode", jObj["credit"].ToString());
                            cm.Parameters.AddWithValue("d_amt", Convert.ToDecimal(jObj["amount"].ToString()).ToString());
                            cm.Parameters.AddWithValue("c_amt", Convert.ToDecimal(jObj["amount"].ToString()).ToString());
                            // The id is passed as the JSON text rather than the parsed integer,
                            // and SQL Server converts it when comparing with pidno.
                            cm.Parameters.AddWithValue("idno", jObj["id"].ToString());
                            cm.Parameters.AddWithValue("posted", jObj["posted"].ToString());
                            result = cm.ExecuteNonQuery();
                        }
                        // If the journal row was updated but no ledger row matched, the journal
                        // change is rolled back too.
                        if (result > 0)
                        {

                            DataTable da = new DataTable();

                            da.TableName = "Master";

                            using (adp = new SqlDataAdapter("Select * from General_Journal where key_pk=" + id, con))
                            {
                                adp.SelectCommand.Transaction = tran;
                                cmd = new SqlCommandBuilder(adp);
                                adp.Fill(da);
                            }

                            string journalJson = JsonConvert.SerializeObject(da);
                            // Entry holds invno rather than gjno, and remarks is fixed to 'Modifed
                            // Entry'.
                            using (cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(" + invno + ",'GJ'," +
                               "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',@s_user,@l_user,'Modifed Entry',@data)", con, tran))
                            {
                                cm.Parameters.AddWithValue("s_user", "" + jObj["system"]);
                                cm.Parameters.AddWithValue("l_user", "" + jObj["user"]);
                                // The data column stores the incoming request JSON as received.
                                cm.Parameters.AddWithValue("data", json);
                                result1 = cm.ExecuteNonQuery();
                            }
                            if (result1 > 0)
                            {
                                // On commit the caller gets back the same id it sent.
                                tran.Commit();
                                res = id.ToString();
                            }
                            else
                            {
                                tran.Rollback();
                                res = "0";
                            }
                        }
                        else
                        {
                            tran.Rollback();
                            res = "0";
                        }
                    }
                    else
                    {
                        tran.Rollback();
                        res = "0";
                    }

                }
            }
            catch (SqlException ex)
            {
                excp(ex.Message);
                res = ex.Message;
                if (tran != null && tran.Connection != null)
                {
                    tran.Rollback();
                }
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                   con.Close();
                }
            }
            return res;
        }

        /// <summary>
        /// Maps a document type code to its master table and lists key_pk and invoice_no ordered by
        /// invoice_no. The codes SI, SR, PI, PR, PO, SO and QO are exact, case-sensitive matches.
        /// Any other value leaves query as an empty string.
        /// </summary>
        public string InvoiceReload(string type)
        {
            string query = "";
            if (type == "SI")
            {
                query = "select distinct key_pk,invoice_no from Sales_Master order by invoice_no";
            }
            else if (type == "SR")
            {
                query = "select distinct key_pk,invoice_no from Sales_Return_Master order by invoice_no";
            }
            else if (type == "PI")
            {
                query = "select distinct key_pk,invoice_no from Purchase_Master order by invoice_no";
            }
            else if (type == "PR")
            {
                query = "select distinct key_pk,invoice_no from Purchase_Return_Master order by invoice_no";
            }
            else if (type=="PO")
            {
                query = "select distinct key_pk,invoice_no from Purchase_Order order by invoice_no";
            }
            else if (type == "SO")
            {
                query = "select distinct key_pk,invoice_no from Order_Master order by invoice_no";
            }
            else if (type == "QO")
            {
                query = "select distinct key_pk,invoice_no from Quotation_Master order by invoice_no";
            }
            
            return IList_GetDataSet(query);
        }

        /// <summary>
        /// Builds one batch of SELECTs separated by semicolons, so each yields its own result set.
        /// The first is a single itemlinked row joined to origin, brand, item, model and maker;
        /// maker is reached through model.maker. The rest are full lookup lists of maker, brand,
        /// item, origin, reference and model. The first result set uses the alias Brand twice, once
        /// for brand.name and once for brand.code.
        /// </summary>
        public string filter_product(string where)
        {
            string query = "select top 1  iteml.idno as [Itemno],iteml.partno as Partno,brand.name as Brand,iteml.desc1 as Description,iteml.model_cr as Models,iteml.vcode as [VendorCode],item.code as Part, maker.code as Maker,brand.code as Brand,origin.code as Origin,iteml.linkno as [LinkNo] from itemlinked iteml   left join origin on origin.code=iteml.origin  left join brand on brand.code=iteml.brnad  left join item on item.code=iteml.partno  left join model on model.id=iteml.model_maker  left join maker on maker.code=model.maker;";
            query +=" Select code as Code,name as Name,short_code as Short_Code from maker order by Name;  select code as Code,name as Name from brand order by Name;  Select item.code as Code,item.name as Name  from Item  order by name; Select code as Code,name as Name,short_code as Short_Code from origin ; select Code,Name from reference; Select * from Model;"; 
            return IList_GetDataSet(query);
        }
    }
}
