/*
 * Serves the cash book and parts book vouchers. Each public method takes a JSON string (or a bare
 * token) and returns "404" when the token differs from app_key. Read methods build SQL text and
 * pass it to a shared query helper that returns the serialized rows. The write methods (cash book
 * delete, parts book insert, update and delete) open their own connection and transaction, first
 * snapshotting the existing master and detail rows as indented JSON, then changing the tables,
 * then adding a Log row through NewLogCommand in that same transaction. They commit only when both
 * steps affect rows, returning the voucher number, and otherwise return "0".
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        //// Voucher: Cash Book Delete
        public string Voucher_CashBook_Delete(string json)
        {
            // A missing key makes the indexer return null, so ToString throws before the token is
            // compared. Only a token equal to app_key gets past this line.
            JObject json_Parse = JObject.Parse(json); var token = json_Parse["token"].ToString(); if (token != app_key) { return "404"; }
            // type is written to the Log row's type column; the parts book methods write "PB"
            // there instead.
            string users_nm = json_Parse["User"].ToString(), system_nm = json_Parse["System"].ToString(), users = json_Parse["UserId"].ToString(), type = "CB";
            // id chooses the rows to delete. vno is never checked against those rows and is used
            // only as the Log entry number and the return value. A non-numeric value throws
            // FormatException, which the SqlException handler below does not catch.
            int RowEffected = 0, valid = 0, RowEffectedLog = 0, vno = Convert.ToInt32(json_Parse["vno"].ToString()), id = Convert.ToInt32(json_Parse["id"].ToString()); string msg = "";
            DataSet ds = new DataSet(); SqlTransaction tran = null;

            // The detail rows are deleted before the master in one batch. ExecuteNonQuery returns
            // the batch's summed count, so a master with no details still counts 1. An unknown id
            // counts 0.
            string t_delete_master = " delete from cash_book  where id=" + id + ";";
            string t_delete_child = "  delete from cash_book_detail where pid=" + id + ";";
            string t_delete = t_delete_child + t_delete_master;
            // Both selects run before the delete, so the rows they capture become the Log data.
            string sql = "select distinct  *  from cash_book  where id=" + id;
            string child_sql = "select distinct  *  from cash_book_detail where pid=" + id;
            string LogData = "";

            try
            {
                // con is a class member rather than a local, so NewLogCommand, which builds its
                // command on con, uses this same connection.
                using (con = new SqlConnection(cs))
                {
                    // The transaction begins before the snapshot read, so the read, the delete and
                    // the log insert all happen in one unit.
                    con.Open(); tran = con.BeginTransaction();
                    // Two statements in one adapter produce two tables in statement order: master
                    // first, then details.
                    using (adp = new SqlDataAdapter(sql + ";" + child_sql, con))
                    {
                        // SqlClient refuses to run a command on a connection with a pending local
                        // transaction unless the command is enlisted in it, so the select must be
                        // given tran.
                        adp.SelectCommand.Transaction = tran;
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(ds);
                        // These table names become the property names in the JSON, giving an
                        // object with "Master" and "Child" arrays.
                        ds.Tables[0].TableName = "Master";
                        ds.Tables[1].TableName = "Child";
                        LogData = JsonConvert.SerializeObject(ds, Formatting.Indented);//--------------For Log Updated Data 2019.10.27
                    }
                    cm = new SqlCommand(t_delete, con, tran);
                    // Zero rows means no voucher with this id existed. The transaction is rolled
                    // back and the caller gets "0".
                    if ((RowEffected = cm.ExecuteNonQuery()) > 0)
                    {
                        // The Log row carries the snapshot taken before the delete, so the removed
                        // voucher can still be read from the log.
                        cm = NewLogCommand(vno, type, system_nm, users_nm, "Delete Entry", LogData, users, tran);
                        // The delete is committed only if the log insert also writes a row. valid
                        // becomes vno, which is what the caller receives.
                        if ((RowEffectedLog = cm.ExecuteNonQuery()) > 0)
                        { tran.Commit(); valid = vno; }
                        else { tran.Rollback(); valid = 0; }
                    }
                    else { tran.Rollback(); valid = 0; }
                }
            }
            catch (SqlException ex)
            {
                // The message goes to excp and the work is rolled back. valid is still 0, so the
                // method returns "0".
                excp(ex.Message); msg = ex.Message; tran.Rollback();
            }
            finally
            {
                // The connection is closed here whether the try block finished or threw.
                if (con.State == ConnectionState.Open) { con.Close(); }
            }
            // Returns the voucher number on success and "0" on every failure path.
            return valid.ToString();
        }
        //// Voucher: Cash Book Load
        public string Voucher_CashBook_Load(string token)
        {
            // This load takes the token directly instead of a JSON body.
            if (token != app_key) { return "404"; }
            string data = ""; 
            // Two result sets: child accounts ordered by title, then all cash book masters ordered
            // by id. Both go to IList_GetDataSet together.
            string sql = " select * from ac where type='Child' order by ac.title;  select * from cash_book order by id; ";
            data = IList_GetDataSet(sql);
            return data;
        }

        //// Voucher: Cash Book ByEntry
        public string Voucher_CashBook_ByEntry(string json)
        {
            JObject json_Parse = JObject.Parse(json); var token = json_Parse["token"].ToString(); if (token != app_key) { return "404"; }
            // id is parsed as an integer before it is concatenated. edate goes inside a quoted
            // literal, so its quotes are doubled first.
            int id = Convert.ToInt32(json_Parse["id"].ToString()); string edate = EscapeSqlLiteral(json_Parse["edate"].ToString()), data = "", sql = "";
            // A positive id loads one voucher. Zero or a negative id loads every voucher dated
            // edate instead.
            if (id > 0)
            {
                // Three sets: the master, its details with the journal's gjno as invoice_no, and
                // the next higher id, which is empty for the last voucher. The inner join and the
                // non-null gjno filter leave out detail rows with no journal link.
                sql = " select * from cash_book where id=" + id + "; select cb.*,gj.gjno as invoice_no from  cash_book_detail cb  inner join General_Journal gj on gj.key_pk= cb.gjno  where pid=" + id + " and cb.gjno is not null order by sno;  select top 1 id from cash_book where id > " + id;
            }
            else { sql = " select * from cash_book where cast(edate as date)='" + edate + "'; select cd.*,gj.gjno as invoice_no from cash_book cb inner join cash_book_detail cd on cd.pid=cb.id  inner join General_Journal gj on gj.key_pk= cd.gjno   where cast(cb.edate as date)='" + edate + "' order by sno; "; }
            data = IList_GetDataSet(sql);
            return data;
        }
        //// Voucher: Cash Book ByDate
        public string Voucher_CashBook_ByDate(string json)
        {
            JObject json_Parse = JObject.Parse(json); var token = json_Parse["token"].ToString(); if (token != app_key) { return "404"; }
            string edate = EscapeSqlLiteral(json_Parse["edate"].ToString()), data = "", sql;
            // Lists journal lines dated edate that touch the company's cash-in-hand account. When
            // cash is the debit account, the other account becomes code and dramt becomes debit;
            // when cash is the credit account, cramt becomes credit. For example, d_acode = cash,
            // c_acode = X, dramt 500 yields code X, debit 500, credit 0. Lines whose key_pk
            // already appears in cash_book_detail are excluded. The subquery drops null gjno
            // values because NOT IN against a list containing NULL matches nothing.
            sql = " select c.cash_in_hnd,gj.c_acode as code,gj.gjno,gj.key_pk,gj.prtclar,gj.dramt as debit,0 as credit from companysetup c  inner join General_Journal gj on c.cash_in_hnd=gj.d_acode  where cast(gj.date as date)='" + edate + "' and gj.key_pk not in(select gjno from cash_book_detail where gjno is not null) union all select c.cash_in_hnd,gj.d_acode,gj.gjno,gj.key_pk,gj.prtclar,0,gj.cramt from companysetup c  inner join General_Journal gj on c.cash_in_hnd=gj.c_acode  where cast(gj.date as date)='" + edate + "' and gj.key_pk not in(select gjno from cash_book_detail where gjno is not null) ";
            // A single result table, so IList_GetTable is used rather than the data-set helper.
            data = IList_GetTable(sql);
            return data;
        }

        //// Voucher: Cash Book Opening
        public string Voucher_CashBook_Opening(string json)
        {
            JObject json_Parse = JObject.Parse(json); var token = json_Parse["token"].ToString(); if (token != app_key) { return "404"; }
            string data = "";
            // Takes the closing value of the highest-id cash book row. With an empty table the
            // query returns no row.
            string sql = "select top 1 closing from cash_book order by id desc; ";
            data = IList_GetTable(sql);
            return data;
        }

        //// Voucher: Cash Book Valid
        public string Voucher_CashBook_Valid(string json)
        {
            JObject json_Parse = JObject.Parse(json); var token = json_Parse["token"].ToString(); if (token != app_key) { return "404"; }
            // id is left as text and compared as a quoted literal, so SQL Server converts it to
            // the column's type. A non-numeric value fails there and not in C#.
            string id = EscapeSqlLiteral(json_Parse["id"].ToString()), data = "", sql = "";
            // A non-empty result means at least one voucher with a greater id exists.
            sql = "select top 1 id  from cash_book where id>'" + id + "'";
            data = IList_ExecuteScalerValue_String(sql);
            return data;
        }

        //// Voucher: Cash Book Print
        public string Voucher_CashBook_Print(string json)
        {
            JObject json_Parse = JObject.Parse(json); var token = json_Parse["token"].ToString(); if (token != app_key) { return "404"; }
            // id is an integer, so it is concatenated without quoting.
            int id = Convert.ToInt32(json_Parse["id"].ToString());
            string data = "", sql;
            // Master columns repeat on every detail row. The inner join to ac drops detail rows
            // whose acode has no account. The left joins keep rows that lack a journal link or a
            // matching user, leaving those columns null. The second set is the whole companysetup
            // table.
            sql = "select cb.id,cb.vno,cb.edate,cb.opening,cb.shortage,cb.closing,cb.users,cb.tally,cd.*,ac.title,u.USERS_NAME,gj.gjno as invoice_no from cash_book cb  inner join cash_book_detail cd on cb.id=cd.pid  inner join ac on ac.code=cd.acode  left join General_Journal gj on gj.key_pk=cd.gjno  left join USERS u on u.USERS=cb.users  where cb.id=" + id + " order by sno;  select * from companysetup;";
            data = IList_GetDataSet(sql);
            return data;
        }

        //// Voucher: Cash Book Report
        public string Voucher_CashBook_Report(string json)
        {
            JObject json_Parse = JObject.Parse(json); var token = json_Parse["token"].ToString(); if (token != app_key) { return "404"; }
            // index 0 gives one row per voucher and index 1 one row per detail line. Any other
            // value leaves sql empty.
            int index = Convert.ToInt32(json_Parse["index"].ToString());
            string from = EscapeSqlLiteral(json_Parse["from"].ToString()), to = EscapeSqlLiteral(json_Parse["to"].ToString()), data = "", sql = "";
             // The four assignments overwrite one another, so the last matching one wins. With
             // both from and to, only the final statement runs.
             if (index == 0)
            {
                sql = " select id,vno,edate,opening,debit,credit,closing from cash_book where  tally=1 order by id";
                // The first row is synthetic: edate is from and Closing is the net of tallied
                // debits minus credits before from. For example, earlier debits of 1000 and
                // credits of 400 give an opening row of 600, followed by every tallied voucher on
                // or after from.
                if (from != "") { sql = " select null as id,null as vno,'" + from + "' as edate,null as opening,null as debit,null as credit,(SUM(isnull(debit,0))-SUM(isnull(credit,0))) as Closing from cash_book  where cast(edate as date)<'" + from + "' and tally=1 union all select id,vno,edate,opening,debit,credit,closing from cash_book where tally=1 and cast(edate as date)>='" + from + "'"; }
                // With only to there is no brought-forward row; vouchers up to and including to
                // are listed.
                if (to != "") { sql = " select id,vno,edate,opening,debit,credit,closing from cash_book where  tally=1 and cast(edate as date)<='" + to + "'"; }
                if (from != "" && to != "") { sql = " select null as id,null as vno,'" + from + "' as edate,null as opening,null as debit,null as credit,(SUM(isnull(debit,0))-SUM(isnull(credit,0))) as Closing from cash_book  where cast(edate as date)<'" + from + "' and tally=1 union all select id,vno,edate,opening,debit,credit,closing from cash_book where  tally=1 and cast(edate as date)>='" + from + "' and cast(edate as date)<='" + to + "'"; }
            }
            if (index == 1)
            {
                // The inner join to General_Journal leaves out detail lines without a matching
                // gjno.
                sql = " select cb.id,cb.vno,cb.edate,ac.title,cd.dscr,cd.debit,cd.credit,gj.gjno,cd.pid from cash_book cb  inner join cash_book_detail cd on cd.pid=cb.id  inner join  ac on ac.code=cd.acode inner join General_Journal gj on gj.key_pk=cd.gjno  where tally=1 ";
                // The "Balance B/F" row puts a positive net into debit. A negative net goes into
                // credit with its sign kept, so a net of -300 gives debit 0 and credit -300. The
                // sums use the master table's debit and credit columns.
                if (from != "") { sql = "select null as id,null as vno,'" + from + "' as edate,null as title,'Balance B/F' as dscr,case when (SUM(isnull(debit,0))-SUM(isnull(credit,0)))>0 then (SUM(isnull(debit,0))-SUM(isnull(credit,0)))  else 0 end as debit,  case when (SUM(isnull(debit,0))-SUM(isnull(credit,0)))<0 then (SUM(isnull(debit,0))-SUM(isnull(credit,0)))  else 0 end  as credit,null as gjno,null as id from cash_book where cast(edate as date)<'" + from + "' and tally=1 union all  select cb.id,cb.vno,cb.edate,ac.title,cd.dscr,cd.debit,cd.credit,gj.gjno,cd.pid from cash_book cb  inner join cash_book_detail cd on cd.pid=cb.id  inner join  ac on ac.code=cd.acode inner join General_Journal gj on gj.key_pk=cd.gjno  where tally=1 and cast(cb.edate as date)>='" + from + "'"; }
                if (to != "") { sql = " select cb.id,cb.vno,cb.edate,ac.title,cd.dscr,cd.debit,cd.credit,gj.gjno,cd.pid from cash_book cb  inner join cash_book_detail cd on cd.pid=cb.id  inner join  ac on ac.code=cd.acode inner join General_Journal gj on gj.key_pk=cd.gjno  where tally=1 and cast(cb.edate as date)<='" + to + "'"; }
                if (from != "" && to != "") { sql = "select null as id,null as vno,'" + from + "' as edate,null as title,'Balance B/F' as dscr,case when (SUM(isnull(debit,0))-SUM(isnull(credit,0)))>0 then (SUM(isnull(debit,0))-SUM(isnull(credit,0)))  else 0 end as debit,  case when (SUM(isnull(debit,0))-SUM(isnull(credit,0)))<0 then (SUM(isnull(debit,0))-SUM(isnull(credit,0))) else 0 end  as credit,null as gjno,null as id from cash_book where cast(edate as date)<'" + from + "' and tally=1 union all  select cb.id,cb.vno,cb.edate,ac.title,cd.dscr,cd.debit,cd.credit,gj.gjno,cd.pid from cash_book cb  inner join cash_book_detail cd on cd.pid=cb.id  inner join  ac on ac.code=cd.acode inner join General_Journal gj on gj.key_pk=cd.gjno  where tally=1 and cast(cb.edate as date)>='" + from + "' and cast(cb.edate as date)<='" + to + "'"; }
            }
            // Whichever statement survived the branches above runs here.
            data = IList_GetTable(sql);
            return data;
        }
        //// Vouchers:Parts_Book Load
        public string Voucher_PartsBook_Load(string token)
        {
            if (token != app_key) { return "404"; }
            // Parts book masters only, ordered by id.
            string data = ""; string sql = " select * from partsbook order by id; ";
            data = IList_GetDataSet(sql);
            return data;
        }
        //// Vouchers:Parts_Book Insert
        public string Voucher_PartsBook_Insert(string json)
        {
            JObject json_Parse = JObject.Parse(json); var token = json_Parse["token"].ToString(); if (token != app_key) { return "404"; }
            // Child is a JSON array turned into a DataTable. Its keys become columns, and the loop
            // below reads sno, partno, dscr, qty, rate, v_name, v_inv_no, v_sales_return and
            // remarks, so each of these must exist.
            string chield_nm = json_Parse["Child"].ToString(); DataTable dt_chield = (DataTable)JsonConvert.DeserializeObject(chield_nm, (typeof(DataTable)));
            string users_nm = json_Parse["User"].ToString(), system_nm = json_Parse["System"].ToString(), users = json_Parse["UserId"].ToString(), type = "PB", edate = json_Parse["edate"].ToString();
            int valid = 0, RowEffectedChild = 0, RowEffectedLog = 0, vno = 0, master_id = 0; string msg = "";
            DataSet ds = new DataSet(); SqlTransaction tran = null;
            // SCOPE_IDENTITY in the same batch returns the id just generated for this insert.
            // ExecuteScalar reads it as master_id.
            string t_insert = " insert into partsbook(vno,edate,users,tally) values ", t_insert_value = " (@vno,@edate,@users,@tally);select SCOPE_IDENTITY() as code; ";
            string insert = t_insert + t_insert_value;
            string t_insert_child = " insert into partsbook_detail(pid,sno,partno,descrp,qty,rate,v_name,v_inv,v_return,remarks) values  (@key,@sno,@partno,@dscr,@qty,@rate,@v_name,@v_inv,@v_return,@remarks)";
            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open(); tran = con.BeginTransaction();
                    // The next number is read inside the transaction, just before the insert that
                    // uses it.
                    cm = new SqlCommand(" select top 1 vno from partsbook order by vno desc;", con, tran);
                    // On an empty table ExecuteScalar returns null and Convert.ToInt32(null) is 0,
                    // so the first voucher gets 1. Otherwise the number is the highest vno plus 1.
                    vno = (Convert.ToInt32(cm.ExecuteScalar())) + 1;
                    cm = new SqlCommand(insert, con, tran);
                    cm.Parameters.AddWithValue("vno", vno);
                    // edate is passed as a string and converted by SQL Server to the column type.
                    cm.Parameters.AddWithValue("edate", json_Parse["edate"].ToString());
                    cm.Parameters.AddWithValue("users", json_Parse["UserId"].ToString());
                    cm.Parameters.AddWithValue("tally", Convert.ToInt32(json_Parse["tally"].ToString()));
                    master_id = Convert.ToInt32(cm.ExecuteScalar());
                    // A non-positive id means the master insert produced no key. Nothing is kept.
                    if (master_id > 0)
                    {
                        cm = new SqlCommand(t_insert_child, con, tran);
                        // Parameters are declared once with fixed types, and only their values
                        // change per row, so one command serves every detail line.
                        cm.Parameters.Add("key", SqlDbType.Int);
                        cm.Parameters.Add("sno", SqlDbType.Int);
                        cm.Parameters.Add("partno", SqlDbType.VarChar);
                        cm.Parameters.Add("dscr", SqlDbType.VarChar);
                        cm.Parameters.Add("qty", SqlDbType.Decimal);
                        cm.Parameters.Add("rate", SqlDbType.Decimal);
                        cm.Parameters.Add("v_name", SqlDbType.VarChar);
                        cm.Parameters.Add("v_inv", SqlDbType.VarChar);
                        cm.Parameters.Add("v_return", SqlDbType.VarChar);
                        cm.Parameters.Add("remarks", SqlDbType.VarChar);
                        foreach (DataRow dr_ch in dt_chield.Rows)
                        {
                            // Every detail row is tied to the master created above through pid.
                            cm.Parameters["key"].Value = master_id; cm.Parameters["sno"].Value = Convert.ToInt32(dr_ch["sno"]);
                            cm.Parameters["partno"].Value = Convert.ToString(dr_ch["partno"]); cm.Parameters["dscr"].Value = Convert.ToString(dr_ch["dscr"]);
                            cm.Parameters["qty"].Value = Convert.ToDecimal(dr_ch["qty"]); cm.Parameters["rate"].Value =Convert.ToDecimal(dr_ch["rate"]);
                            cm.Parameters["v_name"].Value =Convert.ToString(dr_ch["v_name"]);
                            // The JSON keys v_inv_no and v_sales_return feed the columns v_inv and
                            // v_return.
                            cm.Parameters["v_inv"].Value =Convert.ToString(dr_ch["v_inv_no"]);
                            cm.Parameters["v_return"].Value =Convert.ToString(dr_ch["v_sales_return"]);
                            cm.Parameters["remarks"].Value = Convert.ToString(dr_ch["remarks"]);
                            // Counts are summed over the rows. An empty Child array leaves 0, so
                            // the whole voucher is rolled back, which means a new voucher needs at
                            // least one detail line.
                            RowEffectedChild += cm.ExecuteNonQuery();
                        }
                        if (RowEffectedChild > 0)
                        {
                            // Nothing existed before a new entry, so the log data is empty.
                            cm = NewLogCommand(vno, type, system_nm, users_nm, "New Entry", "", users, tran);
                            if ((RowEffectedLog = cm.ExecuteNonQuery()) > 0)
                            { tran.Commit(); valid = vno; }
                            else { tran.Rollback(); valid = 0; }
                        }
                        else { tran.Rollback(); valid = 0; }
                    }
                    else { tran.Rollback(); valid = 0; }
                }
            }
            catch (SqlException ex)
            {
                excp(ex.Message); msg = ex.Message; tran.Rollback();
            }
            finally
            {
                if (con.State == ConnectionState.Open) { con.Close(); }
            }
            return valid.ToString();
        }
        //// Vouchers:Parts_Book Update
        public string Voucher_PartsBook_Update(string json)
        {
            JObject json_Parse = JObject.Parse(json); var token = json_Parse["token"].ToString(); if (token != app_key) { return "404"; }
            string chield_nm = json_Parse["Child"].ToString(); DataTable dt_chield = (DataTable)JsonConvert.DeserializeObject(chield_nm, (typeof(DataTable)));
            string users_nm = json_Parse["User"].ToString(), system_nm = json_Parse["System"].ToString(), users = json_Parse["UserId"].ToString(), type = "PB", edate = json_Parse["edate"].ToString();
            // vno comes from the request and is used only for the Log row and the return value. id
            // picks the voucher to change.
            int RowEffected = 0, valid = 0, RowEffectedLog = 0, vno = Convert.ToInt32(json_Parse["vno"].ToString()), id = Convert.ToInt32(json_Parse["id"].ToString()); string msg = "";
            DataSet ds = new DataSet(); SqlTransaction tran = null;

            // Only edate and tally change on the master; vno and users stay as stored.
            string t_update_master = " update partsbook set edate=@edate,tally=@tally where id=@id";
            string t_insert_child = " insert into partsbook_detail(pid,sno,partno,descrp,qty,rate,v_name,v_inv,v_return,remarks) values  (@key,@sno,@partno,@dscr,@qty,@rate,@v_name,@v_inv,@v_return,@remarks)";
            // Details are replaced rather than edited: every row for this pid is deleted, and the
            // Child array is inserted again.
            string child_delete = " delete from partsbook_detail where pid=" + id;
            string sql = "select distinct  *  from partsbook  where id=" + id;
            string child_sql = "select distinct  *  from partsbook_detail where pid=" + id;
            string LogData="";
            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open(); tran = con.BeginTransaction();
                    // The snapshot is read before the update, so the Log holds the voucher as it
                    // was before this change.
                    using (adp = new SqlDataAdapter(sql+";"+child_sql, con))
                    {
                        adp.SelectCommand.Transaction = tran;
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(ds);
                        ds.Tables[0].TableName = "Master";
                        ds.Tables[1].TableName = "Child";
                        LogData = JsonConvert.SerializeObject(ds, Formatting.Indented);//--------------For Log Updated Data 2019.10.27
                    }
                    cm = new SqlCommand(t_update_master, con, tran);
                    cm.Parameters.AddWithValue("id", id);
                    cm.Parameters.AddWithValue("edate", json_Parse["edate"].ToString());
                    cm.Parameters.AddWithValue("tally", Convert.ToInt32(json_Parse["tally"].ToString())); 
                    RowEffected = cm.ExecuteNonQuery();
                    // Zero rows means no master with this id. Nothing is deleted or inserted.
                    if (RowEffected > 0)
                    {
                        cm = new SqlCommand(child_delete, con, tran);
                        // The delete count is not checked, so a voucher with no existing details
                        // still proceeds.
                        cm.ExecuteNonQuery();
                        cm = new SqlCommand(t_insert_child, con, tran);
                        cm.Parameters.Add("key", SqlDbType.Int);
                        cm.Parameters.Add("sno", SqlDbType.Int);
                        cm.Parameters.Add("partno", SqlDbType.VarChar);
                        cm.Parameters.Add("dscr", SqlDbType.VarChar);
                        cm.Parameters.Add("qty", SqlDbType.Decimal);
                        cm.Parameters.Add("rate", SqlDbType.Decimal);
                        cm.Parameters.Add("v_name", SqlDbType.VarChar);
                        cm.Parameters.Add("v_inv", SqlDbType.VarChar);
                        cm.Parameters.Add("v_return", SqlDbType.VarChar);
                        cm.Parameters.Add("remarks", SqlDbType.VarChar);
                        foreach (DataRow dr_ch in dt_chield.Rows)
                        {
                            cm.Parameters["key"].Value = id; cm.Parameters["sno"].Value = Convert.ToInt32(dr_ch["sno"]);
                            cm.Parameters["partno"].Value = Convert.ToString(dr_ch["partno"]); cm.Parameters["dscr"].Value = Convert.ToString(dr_ch["dscr"]);
                            cm.Parameters["qty"].Value = Convert.ToDecimal(dr_ch["qty"]); cm.Parameters["rate"].Value =Convert.ToDecimal(dr_ch["rate"]);
                            cm.Parameters["v_name"].Value =Convert.ToString(dr_ch["v_name"]);
                            cm.Parameters["v_inv"].Value =Convert.ToString(dr_ch["v_inv_no"]);
                            cm.Parameters["v_return"].Value =Convert.ToString(dr_ch["v_sales_return"]);
                            cm.Parameters["remarks"].Value = Convert.ToString(dr_ch["remarks"]);
                            // RowEffected already holds 1 from the master update, so the test
                            // below passes even when Child is empty. In that case the voucher
                            // commits with all of its details removed.
                            RowEffected += cm.ExecuteNonQuery();
                        }
                        if (RowEffected > 0)
                        {
                            // Logged as a modification, with the pre-update snapshot as its data.
                            cm = NewLogCommand(vno, type, system_nm, users_nm, "Modified Entry", LogData, users, tran);
                            if ((RowEffectedLog = cm.ExecuteNonQuery()) > 0)
                            { tran.Commit(); valid = vno; }
                            else { tran.Rollback(); valid = 0; }
                        }
                        else { tran.Rollback(); valid = 0; }
                    }
                    else { tran.Rollback(); valid = 0; }
                }
            }
            catch (SqlException ex)
            {
                excp(ex.Message); msg = ex.Message; tran.Rollback();
            }
            finally
            {
                if (con.State == ConnectionState.Open) { con.Close(); }
            }
            return valid.ToString();
        }
        //// Voucher: Parts Book ByEntry
        public string Voucher_PartsBook_ByEntry(string json)
        {
            JObject json_Parse = JObject.Parse(json); var token = json_Parse["token"].ToString(); if (token != app_key) { return "404"; }
            // Convert.ToString turns a missing edate into an empty string instead of throwing.
            // Unlike the cash book lookup, a request with only an id works here.
            int id = Convert.ToInt32(json_Parse["id"].ToString()); string edate = EscapeSqlLiteral(Convert.ToString(json_Parse["edate"])), data = "", sql = "";
            if (id > 0)
            {
                // The third set is the next higher id, which is empty when this voucher is the
                // last.
                sql = " select * from partsbook where id=" + id + "; select * from partsbook_detail where pid=" + id + " order by sno;  select top 1 id from partsbook where id > " + id;
            }
            else { sql = " select * from partsbook where cast(edate as date)='" + edate + "'; select pd.* from partsbook pb inner join partsbook_detail pd on pd.pid=pb.id where cast(pb.edate as date)='" + edate + "' order by sno; "; }
            data = IList_GetDataSet(sql);
            return data;
        }

        //// Voucher: Parts Book Print
        public string Voucher_PartsBook_Print(string json)
        {
            JObject json_Parse = JObject.Parse(json); var token = json_Parse["token"].ToString(); if (token != app_key) { return "404"; }
            int id = Convert.ToInt32(json_Parse["id"].ToString());
            string data = "", sql;
            // Master columns repeat on every detail line. The left join keeps lines whose user has
            // no USERS row. The second set is companysetup.
            sql = "select pb.id,pb.vno,pb.edate,pb.users,pb.tally,pd.*,u.USERS_NAME from partsbook pb  inner join partsbook_detail pd on pb.id=pd.pid  left join USERS u on u.USERS=pb.users  where pb.id=" + id + " order by sno;  select * from companysetup;";
            data = IList_GetDataSet(sql);
            return data;
        }

        //// Voucher: Parts Book Report
        public string Voucher_PartsBook_Report(string json)
        {
            JObject json_Parse = JObject.Parse(json); var token = json_Parse["token"].ToString(); if (token != app_key) { return "404"; }
            int index = Convert.ToInt32(json_Parse["index"].ToString());
            // The filter starts with tallied vouchers only, and each non-empty bound adds one
            // clause. With both bounds the result is tally=1 plus the >= from and <= to tests.
            string from = EscapeSqlLiteral(json_Parse["from"].ToString()), to = EscapeSqlLiteral(json_Parse["to"].ToString()), data = "", sql = "", where = " where pb.tally=1";
            if (from != "") { where += " and cast(pb.edate as date)>='" + from + "'"; }
            if (to != "") { where += " and cast(pb.edate as date)<='" + to + "'"; }
            if (index == 0)
            {
                // One row per voucher: qty is the sum of line quantities and amount is the sum of
                // qty×rate. Lines of 2×50 and 3×10 give qty 5 and amount 130.
                sql = " select pb.id,pb.vno,pb.edate,SUM(pd.qty) as qty,SUM(pd.qty*pd.rate) as amount from partsbook pb  inner join partsbook_detail pd on pd.pid=pb.id " + where + " group by pb.id,pb.vno,pb.edate order by pb.id";
            }
            if (index == 1)
            {
                // One row per detail line, with amount computed as qty×rate, ordered by voucher
                // and then by line number.
                sql = " select pb.id,pb.vno,pb.edate,pd.sno,pd.partno,pd.descrp,pd.qty,pd.rate,pd.qty*pd.rate as amount,pd.v_name,pd.v_inv,pd.v_return,pd.remarks from partsbook pb  inner join partsbook_detail pd on pd.pid=pb.id " + where + " order by pb.id,pd.sno";
            }
            // If index is neither 0 nor 1, sql is still empty at this point.
            data = IList_GetTable(sql);
            return data;
        }
        //// Voucher: Parts Book Delete
        public string Voucher_PartsBook_Delete(string json)
        {
            JObject json_Parse = JObject.Parse(json); var token = json_Parse["token"].ToString(); if (token != app_key) { return "404"; }
            string users_nm = json_Parse["User"].ToString(), system_nm = json_Parse["System"].ToString(), users = json_Parse["UserId"].ToString(), type = "PB";
            // As in the cash book delete, id selects the rows and vno is used only for the log and
            // the return value.
            int RowEffected = 0, valid = 0, RowEffectedLog = 0, vno = Convert.ToInt32(json_Parse["vno"].ToString()), id = Convert.ToInt32(json_Parse["id"].ToString()); string msg = "";
            DataSet ds = new DataSet(); SqlTransaction tran = null;

            string t_delete_master = " delete from partsbook  where id=" + id + ";";
            string t_delete_child = "  delete from partsbook_detail where pid=" + id + ";";
            // Details are removed before the master in one batch, and the summed count decides
            // whether to continue.
            string t_delete = t_delete_child + t_delete_master;
            string sql = "select distinct  *  from partsbook  where id=" + id;
            string child_sql = "select distinct  *  from partsbook_detail where pid=" + id;
            string LogData = "";
            try
            {
                using (con = new SqlConnection(cs))
                {
                    con.Open(); tran = con.BeginTransaction();
                    // The master and detail rows are read into the snapshot before anything is
                    // deleted.
                    using (adp = new SqlDataAdapter(sql + ";" + child_sql, con))
                    {
                        adp.SelectCommand.Transaction = tran;
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(ds);
                        ds.Tables[0].TableName = "Master";
                        ds.Tables[1].TableName = "Child";
                        LogData = JsonConvert.SerializeObject(ds, Formatting.Indented);//--------------For Log Updated Data 2019.10.27
                    }
                    cm = new SqlCommand(t_delete, con, tran);
                    // An unknown id deletes nothing, so the transaction is rolled back and "0" is
                    // returned.
                    if ((RowEffected = cm.ExecuteNonQuery()) > 0)
                    {
                        cm = NewLogCommand(vno, type, system_nm, users_nm, "Delete Entry", LogData, users, tran);
                        // Commits only when the log row with the deleted snapshot is written too.
                        if ((RowEffectedLog = cm.ExecuteNonQuery()) > 0)
                        { tran.Commit(); valid = vno; }
                        else { tran.Rollback(); valid = 0; }
                    }
                    else { tran.Rollback(); valid = 0; }
                }
            }
            catch (SqlException ex)
            {
                // Any SqlException undoes the delete, and the method returns "0".
                excp(ex.Message); msg = ex.Message; tran.Rollback();
            }
            finally
            {
                if (con.State == ConnectionState.Open) { con.Close(); }
            }
            return valid.ToString();
        }

        //// Log entry command with parameters
        private SqlCommand NewLogCommand(int vno, string type, string system_nm, string users_nm, string remarks, string logData, string users, SqlTransaction tran)
        {
            // The command is built on the class's con, so it must be called while con is the open
            // connection that owns tran. The caller executes it, and the result decides the
            // commit.
            SqlCommand command = new SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(@entry,@type,@edate,@s_user,@l_user,@remarks,@data,@users_id)", con, tran);
            command.Parameters.AddWithValue("entry", vno);
            command.Parameters.AddWithValue("type", type);
            // The timestamp is the server's local time as formatted text, not a database-generated
            // value.
            command.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            command.Parameters.AddWithValue("s_user", system_nm);
            command.Parameters.AddWithValue("l_user", users_nm);
            command.Parameters.AddWithValue("remarks", remarks);
            // logData holds the JSON snapshot, or an empty string for a new entry.
            command.Parameters.AddWithValue("data", logData);
            command.Parameters.AddWithValue("users_id", users);
            return command;
        }

        //// Doubles quotes in a value placed inside a SQL string literal
        private static string EscapeSqlLiteral(string value)
        {
            // Doubling each single quote keeps the value inside one T-SQL string literal, so ab'c
            // becomes ab''c. Null is passed back as null, and concatenating it adds nothing.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
