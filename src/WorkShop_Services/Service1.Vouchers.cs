/*
 * Edits, deletes and reads vouchers, cheque reports, general journal entries and inspection data,
 * returning query results as JSON strings built by IList_GetTable or IList_GetDataSet.
 * voucher_update and voucher_delete run all their statements on one connection inside one
 * SqlTransaction. They change the VoucherMaster, VoucherDetail and ledger rows, write a JSON
 * snapshot of the voucher into the Log table, and roll back and return 0 when a checked step
 * affects no rows. Both of them reuse the class's shared con, cm, adp and cmd fields rather than
 * locals. Cheque rows are linked through VoucherDetail.issued, which holds the Id of another
 * detail row, and the update, the reports and voucher_entry all follow that link.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
using System.Web.SessionState;


namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        /// <summary>
        /// Rewrites an existing voucher in one transaction: it updates the master row, replaces the
        /// detail and ledger rows, then logs a JSON snapshot of the result. It returns voucher_no
        /// on commit and 0 when a step affects no rows. One details table feeds both inserts, so
        /// each row must carry the detail columns (acode, desc, debit, credit, chequeno,
        /// chequedate, issued, Bank, Chequetitle) and the ledger columns (date, det, type, mrd,
        /// d_code, amount, c_code, Posted).
        /// </summary>
        public int voucher_update(string json)
        {
            JObject parse = JObject.Parse(json);
            // details is a JSON array read into a DataTable whose column names must match the
            // names read in both insert loops.
            DataTable dt = (DataTable)JsonConvert.DeserializeObject(Convert.ToString(parse["details"]), (typeof(DataTable)));
            string type = Convert.ToString(parse["type"]);
            // The JSON "person" value goes to the person column and the JSON "maincode" value to
            // the maincode column, through the locals maincode and senderMaincode.
            string maincode = Convert.ToString(parse["person"]);
            string edate = Convert.ToString(parse["edate"]);
            string senderMaincode = Convert.ToString(parse["maincode"]);
            string UserName = Convert.ToString(parse["UserName"]);
            string System_Name = Convert.ToString(parse["System_Name"]);
            int post = Convert.ToInt32(parse["posted"]);

            int result = 0;
            int logRs = 0;
            int rs = 0;
            string logUserName = UserName;
            DataSet js = new DataSet();
            DataTable dtt = new DataTable();
            js.Tables.Add(dtt);
            SqlTransaction trans = null;

            // Mentry is the VoucherMaster.idno key that VoucherDetail.MEntry and ledger.pidno
            // point to, while voucher_no is the Entry number stored in ledger.ref and Log.Entry.
            int entryno = Convert.ToInt32(parse["entryno"]);
            int voucher_no = Convert.ToInt32(parse["voucher_no"]);
            int Mentry = Convert.ToInt32(parse["idno"]);
            string period = parse["period"].ToString();

            // Both selects join master to detail, so the logged Master table repeats the master
            // row once per detail row; a voucher with 3 detail rows logs 3 identical master rows.
            string select_master = "SELECT vm.* FROM VoucherMaster VM INNER JOIN VoucherDetail VD ON VM.idno=VD.MEntry WHERE VM.type=@type and vm.idno=" + Mentry;
            string select_detail = "SELECT vd.* FROM VoucherMaster VM INNER JOIN VoucherDetail VD ON VM.idno=VD.MEntry WHERE VM.type=@type and vm.idno=" + Mentry;

            string update_main = "update VoucherMaster set maincode=@mcode,person=@person,edate=@edate,posted=@posted where idno=@idno and  Entry=@entry and type=@type";
            // A detail row whose Id appears in some other row's issued column is kept, so that
            // link keeps pointing at an existing Id. ExecuteNonQuery returns the rows removed by
            // both statements added together.
            string delet_dt = " delete  from VoucherDetail  where id not in(select distinct issued from VoucherDetail where issued is not null) and Mentry=" + Mentry + "; delete from ledger where type=@type and ref="+voucher_no+" and pidno="+Mentry;

            

            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    // Every command below is given this transaction, because SqlClient refuses to
                    // run a command on a connection with an open transaction unless the command is
                    // enlisted in it.
                    trans = con.BeginTransaction();
                    using (cm = new SqlCommand(update_main, con, trans))
                    {
                        cm.Parameters.AddWithValue("idno", Mentry);
                        cm.Parameters.AddWithValue("Entry", voucher_no);
                        cm.Parameters.AddWithValue("type", type);
                        cm.Parameters.AddWithValue("person", maincode);
                        cm.Parameters.AddWithValue("mcode", senderMaincode);
                        cm.Parameters.AddWithValue("edate", edate);
                        cm.Parameters.AddWithValue("entryno", entryno);
                        cm.Parameters.AddWithValue("posted", post);
                        // rs counts master rows that matched idno, Entry and type together.
                        rs = cm.ExecuteNonQuery();
                    }
                    // Zero means no voucher matched all three keys, so the transaction is ended
                    // and 0 returned before anything else runs.
                    if (rs > 0)
                    {
                        rs = 0;
                    }
                    else
                    {
                        trans.Rollback();
                        return 0;
                    }

                    using (cm = new SqlCommand(delet_dt, con, trans))
                    {
                        cm.Parameters.AddWithValue("type", type);
                        rs = cm.ExecuteNonQuery();
                    }
                    // The inserts run only when the delete removed at least one detail or ledger
                    // row; otherwise the whole update is rolled back.
                    if (rs > 0)
                    {
                        using (cm = new SqlCommand("insert into VoucherDetail(Mentry,acode,description,debit,credit,chequeno,cheqdate,issued,Bank,Chequetitle) values(@Mentry,@acode,@desc,@debit,@credit,@chequeno,@chequedate,@issued,@bank,@chequetitle);", con, trans))
                        {
                            // Parameters are declared once with their SQL types, and every value
                            // is overwritten on each pass, so nothing carries over from one row to
                            // the next.
                            cm.Parameters.Add("Mentry", SqlDbType.Int);
                            cm.Parameters.Add("acode", SqlDbType.VarChar);
                            cm.Parameters.Add("desc", SqlDbType.VarChar);
                            cm.Parameters.Add("debit", SqlDbType.Money);
                            cm.Parameters.Add("credit", SqlDbType.Money);
                            cm.Parameters.Add("chequeno", SqlDbType.VarChar);
                            cm.Parameters.Add("chequedate", SqlDbType.Date);
                            cm.Parameters.Add("issued", SqlDbType.Int);
                            cm.Parameters.Add("Bank", SqlDbType.VarChar);
                            cm.Parameters.Add("Chequetitle", SqlDbType.VarChar);
                            // After the loop rs holds only the last row's count. With an empty
                            // details table it still holds the delete count.
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                cm.Parameters["Mentry"].Value =Mentry;
                                cm.Parameters["acode"].Value = dt.Rows[i]["acode"];
                                cm.Parameters["desc"].Value = dt.Rows[i]["desc"];
                                cm.Parameters["debit"].Value = dt.Rows[i]["debit"];
                                cm.Parameters["credit"].Value = dt.Rows[i]["credit"];
                                cm.Parameters["chequeno"].Value = dt.Rows[i]["chequeno"];
                                cm.Parameters["chequedate"].Value = dt.Rows[i]["chequedate"];
                                cm.Parameters["issued"].Value = dt.Rows[i]["issued"];
                                cm.Parameters["Bank"].Value = dt.Rows[i]["Bank"];
                                cm.Parameters["Chequetitle"].Value = dt.Rows[i]["Chequetitle"];

                                rs = cm.ExecuteNonQuery();
                            }
                        }
                    }
                    else
                    {
                        trans.Rollback();
                        return 0;
                    }

                    if (rs > 0)
                    {
                        rs = 0;
                        // @amount fills both d_amt and c_amt, so each ledger row debits d_code and
                        // credits c_code by the same sum; an amount of 500 writes 500 to both.
                        using (cm = new SqlCommand("insert into ledger(edate,description,details,type,ref,mrd,d_acode,d_amt,c_acode,c_amt,pidno,per,posted,entryno) values(@date,@desc,@det,@type,@ref,@mrd,@d_code,@amount,@c_code,@amount,@pidno,@period,@posted,@entryno);", con, trans))
                        {
                            cm.Parameters.Add("date", SqlDbType.DateTime);
                            cm.Parameters.Add("desc", SqlDbType.VarChar);
                            cm.Parameters.Add("det", SqlDbType.VarChar);
                            // With Size 2 the parameter keeps at most two characters of the row's
                            // type value, enough for codes such as BR, BP and RT.
                            cm.Parameters.Add("type", SqlDbType.NVarChar, 2);
                            cm.Parameters.Add("ref", SqlDbType.Int);
                            cm.Parameters.Add("mrd", SqlDbType.VarChar);
                            cm.Parameters.Add("d_code", SqlDbType.VarChar);
                            cm.Parameters.Add("amount", SqlDbType.Money);
                            cm.Parameters.Add("c_code", SqlDbType.VarChar);
                            cm.Parameters.Add("pidno", SqlDbType.Int);
                            cm.Parameters.Add("period", SqlDbType.VarChar);
                            cm.Parameters.Add("Posted", SqlDbType.Int);
                            cm.Parameters.Add("entryno", SqlDbType.Int);
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                // Date, type and Posted come from each detail row, while ref,
                                // pidno, period and entryno come from the request, so every ledger
                                // row links back to this voucher.
                                cm.Parameters["date"].Value = dt.Rows[i]["date"];
                                cm.Parameters["desc"].Value = dt.Rows[i]["desc"];
                                cm.Parameters["det"].Value = dt.Rows[i]["det"];
                                cm.Parameters["type"].Value = dt.Rows[i]["type"];
                                cm.Parameters["mrd"].Value = dt.Rows[i]["mrd"];
                                cm.Parameters["ref"].Value = voucher_no;
                                cm.Parameters["d_code"].Value = dt.Rows[i]["d_code"];
                                cm.Parameters["amount"].Value = dt.Rows[i]["amount"];
                                cm.Parameters["c_code"].Value = dt.Rows[i]["c_code"];
                                cm.Parameters["pidno"].Value = Mentry;
                                cm.Parameters["period"].Value = period;
                                cm.Parameters["Posted"].Value = dt.Rows[i]["Posted"];
                                cm.Parameters["entryno"].Value = entryno;
                                rs = cm.ExecuteNonQuery();
                            }
                        }
                        // rs here is the insert count of the last ledger row.
                        if (rs > 0)
                        {
                            // For Log Purpose of Modifing the Record

                            DataSet sp = new DataSet();
                            // The snapshot reads the rows just written inside the same
                            // transaction, so the log holds the voucher's new state.
                            using (adp = new SqlDataAdapter(select_master+";"+select_detail, con))
                            {
                                // The adapter's select command must join the open transaction for
                                // the same reason as the other commands.
                                adp.SelectCommand.Transaction = trans;
                                adp.SelectCommand.Parameters.AddWithValue("type", type);
                                cmd = new SqlCommandBuilder(adp);
                                adp.Fill(sp);
                                // The batch yields two result sets, renamed so the serialized JSON
                                // has Master and Child keys.
                                sp.Tables[0].TableName = "Master";
                                sp.Tables[1].TableName = "Child";
                            }
                            string jsonn = JsonConvert.SerializeObject(sp, Newtonsoft.Json.Formatting.Indented);
                            using (this.cm = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,@type,@edate,@s_user,@l_user,'Modified Entry',@data)", con, trans))
                            {
                                this.cm.Parameters.AddWithValue("entry", voucher_no);
                                this.cm.Parameters.AddWithValue("type", type);
                                // The log timestamp is the server's local time as text, while
                                // s_user and l_user come from the request.
                                this.cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                this.cm.Parameters.AddWithValue("s_user", System_Name);
                                this.cm.Parameters.AddWithValue("l_user", UserName);
                                this.cm.Parameters.AddWithValue("data", jsonn);
                                logRs = this.cm.ExecuteNonQuery();
                            }
                            if (logRs > 0)
                            {
                                // The commit comes only after the log row is inserted, so a
                                // modification is saved only together with its log entry.
                                trans.Commit();
                                result = voucher_no;
                            }
                            else
                            {
                                trans.Rollback();
                                result = 0;
                                return 0;
                            }
                        }
                        else
                        {
                            trans.Rollback();
                            result = 0;
                            return 0;
                        }
                    }
                    else
                    {
                        trans.Rollback();
                        result = 0;
                        return 0;
                    }
                }
            }

            catch (SqlException ex)
            {
                
            }
            finally
            {
                // con is the shared field, so its state is checked before closing it.
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }

            return result;
        }
        /// <summary>
        /// Logs a JSON snapshot of a voucher, then deletes its detail, master and ledger rows in
        /// one transaction, returning the voucher number on commit and 0 otherwise. idno is the
        /// master key used by the deletes, while voucher is the Entry number used for the snapshot
        /// and for matching ledger.ref.
        /// </summary>
        public int voucher_delete(string json)
        {
            JObject parse = JObject.Parse(json);
            int mentry = Convert.ToInt32(parse["idno"]);
            int mainEntry = Convert.ToInt32(parse["voucher"]);
            string type = parse["type"].ToString();
            string name = parse["UserName"].ToString();
            string system = parse["System"].ToString();
            int rs = 0;
            string published_status = "";
            // The snapshot selects by Entry and type rather than idno, and the inner join leaves
            // out a master that has no detail rows.
            string select_master = "SELECT vm.* FROM VoucherMaster VM INNER JOIN VoucherDetail VD ON VM.idno=VD.MEntry WHERE VM.type=@type and vm.Entry=" + mainEntry;
            string select_detail = "SELECT vd.* FROM VoucherMaster VM INNER JOIN VoucherDetail VD ON VM.idno=VD.MEntry WHERE VM.type=@type and vm.Entry=" + mainEntry;
            string All = select_master + ";" + select_detail;
            // ExecuteNonQuery returns the sum over all three deletes; 2 detail, 1 master and 4
            // ledger rows give 7.
            string delet_dt = "DELETE  FROM VoucherDetail WHERE Mentry=" + mentry + "; delete from VoucherMaster where idno=" + mentry + ";delete from ledger where type=@type and ref=" + mainEntry + " and pidno=" + mentry;
           
            SqlTransaction trans = null;
            DataSet ds = new DataSet();
            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open();
                    trans = con.BeginTransaction();
                    cm = new SqlCommand(All, con, trans);
                    using (adp = new SqlDataAdapter(select_master + ";" + select_detail, con))
                    {
                        adp.SelectCommand.Transaction = trans;
                        adp.SelectCommand.Parameters.AddWithValue("type", type);
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(ds);
                        ds.Tables[0].TableName = "Master";
                        ds.Tables[1].TableName = "Child";
                    }
                    string json1 = JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
                    // The log row is written before the deletes and its count is not checked. If
                    // the deletes affect nothing, the rollback removes this log row as well.
                    using (cm = new SqlCommand("Insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,@type,@edate,@s_user,@l_user,'Delete Entry',@data)", con, trans))
                    {
                        cm.Parameters.AddWithValue("entry", mainEntry);
                        cm.Parameters.AddWithValue("type", type);
                        cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cm.Parameters.AddWithValue("s_user", system);
                        cm.Parameters.AddWithValue("l_user", name);
                        cm.Parameters.AddWithValue("data", json1);
                        cm.ExecuteNonQuery();

                    }
                    using (cm = new SqlCommand(delet_dt, con, trans))
                    {
                        cm.Parameters.AddWithValue("type", type);
                        int deleted_rows = cm.ExecuteNonQuery();
                        // A voucher whose rows are already gone gives 0 here, so the call returns
                        // 0 and leaves no log behind.
                        if (deleted_rows > 0)
                        {
                            trans.Commit();
                            rs = mainEntry;
                        }
                        else
                        {
                            trans.Rollback();
                            rs = 0;
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                                           
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
            return rs;
        }
        /// <summary>
        /// Builds one of three cheque reports, chosen by index, and returns its rows as JSON, or
        /// "In-Valid" when Authorization gives 0 or less for the token. Index 0 lists BR cheque
        /// rows that no other detail row has issued. Index 1 joins each BP row to the BR row it
        /// issued and to any RT row that issued it. Index 2 lists RT rows.
        /// </summary>
        public string report_chq(string json)
        {
            JObject parse = JObject.Parse(json);
            string token = parse["token"].ToString();
            if (Authorization(token) <= 0) { json = "In-Valid"; return json; }



            string query = "";
            int index = Convert.ToInt32(parse["index"].ToString());

            string from = parse["from"].ToString();
            string to = parse["to"].ToString();
            string chq_from = parse["chq_from"].ToString();
            string chq_to = parse["chq_to"].ToString();
            string bank = parse["bank"].ToString();
            string debit_ac = parse["debit_ac"].ToString();
            string credit_ac = parse["credit_ac"].ToString();
            string chq = parse["chq"].ToString();
            string amount = Convert.ToDecimal(parse["amount"].ToString()).ToString();
            
            // Each non-empty field adds an "and" clause, with its single quotes doubled, which is
            // how SQL writes a quote inside a string literal. The filters are used by index 0 and
            // 2 only.
            string filters = "";

            // Casting to Date drops the time of day. from and to bound vm.edate inclusively, and
            // chq_from and chq_to bound vd.cheqdate.
            if (from != string.Empty) { filters = filters + " and cast(vm.edate as Date)>='" + from.Replace("'", "''") + "'"; }
            if (to != string.Empty) { filters = filters + " and cast(vm.edate as Date)<='" + to.Replace("'", "''") + "'"; }
            if (chq_from != string.Empty) { filters = filters + " and cast(vd.cheqdate as Date)>='" + chq_from.Replace("'", "''") + "'"; }
            if (chq_to != string.Empty) { filters = filters + " and cast(vd.cheqdate as Date)<='" + chq_to.Replace("'", "''") + "'"; }
            if (bank != string.Empty) { filters = filters + " and vd.bank='" + bank.Replace("'", "''") + "'"; }
            // debit_ac matches the master's maincode and credit_ac the detail's acode, the same
            // codes the Debit and Credit columns are titled from.
            if (debit_ac != string.Empty) { filters = filters + " and vm.maincode='" + debit_ac.Trim().Replace("'", "''") + "'"; }
            if (credit_ac != string.Empty) { filters = filters + " and vd.acode='" + credit_ac.Trim().Replace("'", "''") + "'"; }
            if (chq != string.Empty) { filters = filters + "and vd.chequeno='" + chq.Replace("'", "''") + "'"; }
            // The amount is compared with debit plus credit, counting null as 0; a row with a null
            // debit and a credit of 2500 matches an amount of 2500.
            if (Convert.ToDecimal(amount) != -1) { filters = filters + "and (isnull(vd.debit,0)+isnull(vd.credit,0))=" +Convert.ToDecimal(amount) ; }

            if (index == 0)
            {
                // Style 105 formats dates as dd-mm-yyyy. The inner joins leave out rows without a
                // matching account or bank.
                query = " select Convert(varchar(11) ,vm.edate,105) as Date,vm.Entry,vd.Description,Convert(varchar(11) ,vd.cheqdate,105) as ChqDate, "
           + "b.name as Bank,vd.chequeno as Chqno,vd.Chequetitle as ChqTitle,ac2.title as Debit,ac.title as Credit,ISNULL(vd.debit,0)+ISNULL(vd.credit,0) as Amount "
            + " from VoucherMaster vm inner join VoucherDetail vd on vm.idno=vd.MEntry "
            + " inner join ac on ac.code=vd.acode "
            + " inner join ac ac2 on ac2.code=vm.maincode "
            + " inner join Bank b on b.Code=vd.Bank "
            + " where vm.type='BR' and "
            + "  vd.Id not in(select issued from VoucherDetail where issued is not null) " + filters;
            }

            if (index == 1)
            {
                // Rec_From takes the linked BR row's credit title, or BP's own credit title when
                // no BR row is linked. The left joins keep BP rows that have no BR or RT partner.
                query = " select BP.Date,BP.Entry,BP.ChqDate,BP.Bank, BP.Chqno,BP.ChqTitle,case when BR.Credit is null then BP.Credit else BR.Credit end as Rec_From,BP.Debit as Paid_To,RT.Credit as Return_From,BP.Amount"
           + " from ( select vd.Id,vd.issued,Convert(varchar(11) ,vm.edate,105) as Date,vm.Entry,vd.Description,Convert(varchar(11) ,vd.cheqdate,105) as ChqDate,b.name as Bank,vd.chequeno as Chqno,vd.Chequetitle as ChqTitle,ac2.title as Debit,ac.title as Credit,ISNULL(vd.debit,0)+ISNULL(vd.credit,0) as Amount"
            + " from VoucherMaster vm inner join VoucherDetail vd on vm.idno=vd.MEntry "
            + " inner join ac on ac.code=vd.acode"
            + " inner join ac ac2 on ac2.code=vm.maincode"
            + " inner join Bank b on b.Code=vd.Bank"
            + " where vm.type='BP')BP"
            + " left join("
            + "   select vd.Id,vd.issued,Convert(varchar(11) ,vm.edate,105) as Date,vm.Entry,vd.Description,Convert(varchar(11) ,vd.cheqdate,105) as ChqDate,b.name as Bank,vd.chequeno as Chqno,vd.Chequetitle as ChqTitle,ac2.title as Debit,ac.title as Credit,ISNULL(vd.debit,0)+ISNULL(vd.credit,0) as Amount "
            + "   from VoucherMaster vm inner join VoucherDetail vd on vm.idno=vd.MEntry "
            + "   inner join ac on ac.code=vd.acode"
            + "   inner join ac ac2 on ac2.code=vm.maincode"
            + "   inner join Bank b on b.Code=vd.Bank"
            + "   where vm.type='BR' )BR on BP.issued=BR.Id"
            + " left join("
            + "   select vd.Id,vd.issued,Convert(varchar(11) ,vm.edate,105) as Date,vm.Entry,vd.Description,Convert(varchar(11) ,vd.cheqdate,105) as ChqDate,b.name as Bank,vd.chequeno as Chqno,vd.Chequetitle as ChqTitle,ac2.title as Debit,ac.title as Credit,ISNULL(vd.debit,0)+ISNULL(vd.credit,0) as Amount "
            + "   from VoucherMaster vm inner join VoucherDetail vd on vm.idno=vd.MEntry "
            + "   inner join ac on ac.code=vd.acode"
            + "   inner join ac ac2 on ac2.code=vm.maincode"
            + "   inner join Bank b on b.Code=vd.Bank"
            + "   where vm.type='RT')RT on RT.issued=BP.Id ";
            }
            if (index == 2)
            {

                // This is the index 0 column list restricted to RT vouchers, with the same filters
                // appended.
                query = " select Convert(varchar(11) ,vm.edate,105) as Date,vm.Entry,vd.Description,Convert(varchar(11) ,vd.cheqdate,105) as ChqDate, b.name as Bank,vd.chequeno as Chqno,vd.Chequetitle as ChqTitle,ac2.title as Debit,ac.title as Credit,ISNULL(vd.debit,0)+ISNULL(vd.credit,0) as Amount "
            + " from VoucherMaster vm inner join VoucherDetail vd on vm.idno=vd.MEntry "
            + " inner join ac on ac.code=vd.acode "
            + " inner join ac ac2 on ac2.code=vm.maincode "
            + " inner join Bank b on b.Code=vd.Bank "
            + " where vm.type='RT' " + filters;
            }


            // For an index other than 0, 1 or 2, query is still an empty string here.
            json = IList_GetTable(query);
            return json;
        }

        /// <summary>
        /// Returns one voucher's joined master and detail rows as JSON, looked up by idno (not
        /// Entry). The column set depends on type, and any type other than BR, RT or BP leaves sql
        /// empty.
        /// </summary>
        public string voucher_entry(int entry, string type)
        {
            string Data = "";
            string sql = "";

            if (type == "BR" || type=="RT")
            {
                // Issued comes back as vd.Id when some detail row's issued points at this row and
                // null otherwise, while issudb is this row's own issued link.
                sql = "select vm.Entry,vm.maincode,vm.person,vm.edate,Convert(varchar(105) ,vd.cheqdate,105) as cheqdate,vd.acode,vd.description,vd.debit,vd.credit,vd.chequeno,vd.debit,vd.bank,vd.chequetitle,vd.id,"
                  + "vm.entry2,vm.posted,vm.warehouse ,(select issued from VoucherDetail where issued=vd.Id) as Issued,vd.issued as issudb "
                  + " from VoucherMaster vm,VoucherDetail vd"
                  + " where vm.idno=vd.MEntry and vm.type='" + type + "' and vm.idno=" + entry + "";
            }
            else if (type =="BP")
            {
                // rt.Paid holds the BP detail Id when an RT detail row's issued points at it, and
                // null otherwise.
                sql = "select vm.*,vd.*,rt.Paid from VoucherMaster vm inner join VoucherDetail vd on vm.idno=vd.MEntry " +
                    "left join" +
                    "(Select vd.issued as Paid from VoucherMaster vm inner join VoucherDetail vd on vm.idno=vd.MEntry" +
                    " where vm.type='RT')rt on rt.Paid=vd.Id " +
                    " Where vm.type='BP' and vm.idno=" + entry + "";
            }
            Data = IList_GetTable(sql);
           
            return Data;
        }

        /// <summary>
        /// Returns four result sets for voucher forms, in this order: child accounts sorted by
        /// title, the idno and Entry of every voucher of the given type, banks, and warehouses.
        /// </summary>
        public string voucher_list(string type)
        {
            string Data = "";
            string sql = "SELECT code as acode,ac.Title FROM AC   where   ac.type='Child'  order by title;";
            string sql1 = "select idno,Entry from VoucherMaster where type='"+type.Trim().Replace("'", "''")+"'; Select   b.code,b.name from Bank b;";
            string sql2 = "Select id as code,name from warehouse;";

            string All = sql + sql1 + sql2;
           
            Data = IList_GetDataSet(All);

            return Data;
        }

        /// <summary>
        /// Returns "404" unless the token equals app_key exactly, and otherwise returns four result
        /// sets for the General_Journal row whose key_pk is id.
        /// </summary>
        public string GetVouchers(string json)
        {
            JObject parse = JObject.Parse(json);
            string Token = parse["token"].ToString();
            if (Token != app_key)
            {
                return "404";
            }
            string query = "";
            string result = "";
           
            int id = Convert.ToInt32(parse["id"].ToString());
           

            query = " select *,convert(varchar,cast(date as date), 105) as edate from General_Journal  where key_pk=" + id + " Order by key_pk desc;";
            query = query + " select * from cash_book_detail where gjno=" + id + "";
            // The inspection sets are filled only when that journal row's op_type is 'IP', and
            // come back empty otherwise; top 1 takes a single insp_id or insp_inv.
            query = query + " select * from inspection_master where id in (  select top 1 insp_id from General_Journal where op_type='IP' and key_pk="+ id + "); ";
            query = query + " select * from Inspection_Invoice_Master where key_pk in (  select top 1 insp_inv from General_Journal where op_type='IP' and key_pk=" + id + ") ;";

            result = IList_GetDataSet(query);

            return result;
        }

        /// <summary>
        /// Trims the token before comparing it with app_key and returns "404" on mismatch.
        /// Otherwise it returns six result sets: categories, parameters, master ids, distinct
        /// chasis_no values, charges and distinct contact numbers.
        /// </summary>
        public string LoadInspection(string Token)
        {
            if (Token.Trim() != app_key)
            {
                return "404";
            }
            string json = "";

            String sql = " select * from inspection_category order by id; select * from inspection_parameter; select id from inspection_master order by id; select distinct chasis_no from inspection_master; select * from inspection_charges; select distinct contactno from inspection_master;";

            json = IList_GetDataSet(sql);

            return json;
        }
    }
}
