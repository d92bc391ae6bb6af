/*
 * Creates and edits a vehicle inspection sent in as a JSON string. Each call first checks the
 * token against app_key and confirms that the chassis number exists in the vehicle table. It then
 * does all of its writes inside one SQL transaction. Insert numbers the new inspection from the
 * highest vno and ledger entryno, then adds the master row, the detail rows from the Child array,
 * the rows from the Ledger array and a Log row. Update rewrites the master row, deletes and
 * re-inserts its details and matching ledger rows, and logs a JSON snapshot taken before the
 * change. Both reuse the class fields con, cm, adp and cmd and the connection string cs, so each
 * call reassigns them.
 */
namespace WorkShop_Services {
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Data;
    using System.Data.SqlClient;

    public partial class Service1 : IService1 {

        #region Inspection

        /// <summary>
        /// Returns the new inspection_master id as text on commit. It returns "0" after any
        /// rollback or SqlException, "-2" when the chassis is unknown and "404" when the token does
        /// not match.
        /// </summary>
        public string Inspection_Insert(string json) {

            // Malformed JSON throws here, before any database work. A missing key makes the
            // indexer return null, so the .ToString() calls below throw for it.
            JObject data = JObject.Parse(json);
            string token = data["token"].ToString();
            // Only the incoming token is trimmed, and the comparison is case-sensitive.
            if(token.Trim() != this.app_key) {
                return "404";
            }
            // The Child and Ledger arrays become DataTables whose columns come from the JSON
            // property names. Their rows are read by column name further down, so each object must
            // carry those names.
            DataTable child = (DataTable)JsonConvert.DeserializeObject(data["Child"].ToString(), (typeof(DataTable)));
            DataTable ledger = (DataTable)JsonConvert.DeserializeObject(data["Ledger"].ToString(), (typeof(DataTable)));
            string type = data["Type"].ToString();
            // Both sides are trimmed and single quotes are doubled, so a chassis like O'1 is
            // matched as the literal text O'1.
            string check_query = "select code from vehicle where LTRIM(RTRIM(vin))='" + data["chasis_no"].ToString().Trim().Replace("'", "''") + "'";
            var count = IList_ExecuteScalerValue(check_query);
            // An unknown chassis stops the call before any connection or transaction is opened.
            if(count == 0) { // No Data 
                return "-2";
            }
            // return_value stays 0 unless the final commit is reached, so every rollback path and
            // the SqlException path return "0".
            int return_value = 0;
            int rowsAffected = 0;
            int rowsAffected2 = 0;
            int l_entry_no = 0;
            int l_vno = 0;
            int l_inspection_id = 0;
            string reason = "";

            DataSet ds = new DataSet();
            DataTable DT = new DataTable();
            ds.Tables.Add(DT);
            SqlTransaction transaction = null;
            // The trailing SELECT SCOPE_IDENTITY() makes ExecuteScalar return the identity id of
            // the row just inserted in this scope, rather than a row count.
            const string sql_insert_general_information = @" INSERT INTO [dbo].[inspection_master] " +
             " ([vno],[reg_no],[model],[mileage],[chasis_no],[colour],[make],[fuel_type],[variant],[years],[tr_type], " +
             " [eng_no],[ins_date],[charges],[paid],[balance],[customer],[contactno],[comments],[acode],[itype],[stats],[pay_date],[ent_no],[created_by]) " +
             " values (@vno,@reg_no,@model,@mileage,@chasis_no,@colour,@make,@fuel_type,@variant,@years,@tr_type, " +
             " @eng_no,@ins_date,@charges,@paid,@balance,@customer,@contactno,@comments,@acode,@itype,@stats,@pay_date,@entryno,@created_by) ;" +
             "select SCOPE_IDENTITY() as code;";

            //----------------------------------------------------------------------
            const string sql_child = " INSERT INTO [dbo].[inspection_detail] " +
                " (pidno,inspection_master,inpection_parameter,istatus,remarks) values (@pidno,@inspection_master,@inpection_parameter,@istatus,@remarks)";

            //----------------------------------------------------------------------
            const string sqlled_insert = " insert into ledger" +
                "(edate,description,details,type,ref,mrd,d_acode,d_amt,c_acode,c_amt,pidno,per,posted,entryno) " +
                " values" +
                "(@edate,@desc,@det,@type,@ref,@mrd,@d_acode,@d_amt,@c_acode,@c_amt,@pidno,@per,@posted,@entryno);";

            //----------------------------------------------------------------------

            try {
                // The connection is stored in the shared field con and disposed when this using
                // block ends. Every command below runs on it inside the same transaction.
                using(con = new SqlConnection(cs))
                {
                    con.Open();
                    // The transaction starts before the two numbering reads, so those reads and
                    // all the inserts commit or roll back together.
                    transaction = con.BeginTransaction();

                    // Takes the highest entryno plus one: if the top ledger entryno is 41,
                    // l_entry_no becomes 42. With an empty Ledger table no row comes back,
                    // ExecuteScalar yields null and Convert.ToInt32 turns that into 0.
                    using(cm = new SqlCommand("select top 1 isnull(entryno,0)+1 from Ledger order by entryno desc;", con, transaction)) {
                        l_entry_no = Convert.ToInt32(cm.ExecuteScalar());
                    }

                    // vno is cast to int so that ordering is numeric. As text "9" would sort above
                    // "10", but with the cast 10 is the top value and the next vno becomes 11.
                    using(cm = new SqlCommand("select top 1 isnull(cast( vno as int),0) from inspection_master order by cast( vno as int) desc", con, transaction)) {
                        var vno = cm.ExecuteScalar();
                        // An empty inspection_master returns no row, so numbering starts at 1. A
                        // null vno on the top row is already turned into 0 by isnull, which also
                        // gives 1.
                        if(vno == null || vno == DBNull.Value) {
                            l_vno = 1;
                        }
                        else {
                            l_vno = Convert.ToInt32(vno) + 1;
                        }
                    }

                    // CREATE Master 
                    using(cm = new SqlCommand(sql_insert_general_information, con, transaction)) {
                        // The freshly computed vno is stored on the master row. It is later used
                        // as the ledger ref and as the Log entry.
                        cm.Parameters.AddWithValue("vno", l_vno);
                        cm.Parameters.AddWithValue("reg_no", data["reg_no"].ToString());
                        cm.Parameters.AddWithValue("model", data["model"].ToString());
                        // Mileage is parsed as a decimal and written back as text. Non-numeric
                        // input throws FormatException, which is not a SqlException and so leaves
                        // the method.
                        cm.Parameters.AddWithValue("mileage", Convert.ToDecimal(data["mileage"].ToString()).ToString());
                        cm.Parameters.AddWithValue("chasis_no", data["chasis_no"].ToString());
                        cm.Parameters.AddWithValue("colour", data["colour"].ToString());
                        cm.Parameters.AddWithValue("make", data["make"].ToString());
                        cm.Parameters.AddWithValue("fuel_type", data["fuel_type"].ToString());
                        cm.Parameters.AddWithValue("variant", data["variant"].ToString());
                        cm.Parameters.AddWithValue("years", data["years"].ToString());
                        cm.Parameters.AddWithValue("tr_type", data["tr_type"].ToString());
                        cm.Parameters.AddWithValue("eng_no", data["eng_no"].ToString());
                        // Any date text that Convert.ToDateTime accepts is normalised to
                        // yyyy-MM-dd HH:mm:ss before it is sent.
                        cm.Parameters.AddWithValue("ins_date", Convert.ToDateTime(data["ins_date"].ToString()).ToString("yyyy-MM-dd HH:mm:ss"));
                        cm.Parameters.AddWithValue("charges", Convert.ToDecimal(data["charges"].ToString()).ToString());
                        cm.Parameters.AddWithValue("paid", Convert.ToDecimal(data["paid"].ToString()).ToString());
                        cm.Parameters.AddWithValue("balance", Convert.ToDecimal(data["balance"].ToString()).ToString());
                        cm.Parameters.AddWithValue("customer", data["customer"].ToString());
                        cm.Parameters.AddWithValue("contactno", data["contactno"].ToString());
                        cm.Parameters.AddWithValue("comments", data["comments"].ToString());

                        cm.Parameters.AddWithValue("acode", data["acode"].ToString().Trim());
                        cm.Parameters.AddWithValue("itype", data["itype"].ToString().Trim());
                        // stats must be integer text; "1" works, but "1.0" throws FormatException.
                        cm.Parameters.AddWithValue("stats", Convert.ToInt32(data["stats"].ToString().Trim()));
                        // A blank paydate is stored as NULL. A missing paydate key also gives NULL
                        // here, because Convert.ToString(null) returns an empty string.
                        cm.Parameters.AddWithValue("pay_date", Convert.ToString(data["paydate"]).Trim() == string.Empty ? (object)DBNull.Value : data["paydate"].ToString().Trim());
                        // created_by takes the l_user value from the request, the same value
                        // written to Log.l_user.
                        cm.Parameters.AddWithValue("created_by", data["l_user"].ToString());
                        // The master row's ent_no gets the same entry number as every ledger row
                        // inserted below. Update reads it back through this column.
                        cm.Parameters.AddWithValue("entryno", l_entry_no);

                        // SCOPE_IDENTITY comes back as a decimal, which Convert.ToInt32 turns into
                        // the new id used as pidno for the detail and ledger rows.
                        l_inspection_id = Convert.ToInt32(cm.ExecuteScalar());
                    }
                    // A non-positive id means no usable master row, so the whole transaction is
                    // rolled back.
                    if(l_inspection_id > 0) {

                        using(cm = new SqlCommand(sql_child, con, transaction)) {
                            // The parameters are created once and only their values change per
                            // row. The indexes 0 to 4 used below follow this Add order.
                            cm.Parameters.Add("pidno", SqlDbType.Int);
                            cm.Parameters.Add("inspection_master", SqlDbType.Int);
                            cm.Parameters.Add("inpection_parameter", SqlDbType.Int);
                            cm.Parameters.Add("istatus", SqlDbType.VarChar);
                            cm.Parameters.Add("remarks", SqlDbType.VarChar);
                            // Each Child row becomes one inspection_detail row under the new id,
                            // and rowsAffected adds up the inserted counts.
                            foreach(DataRow l_row in child.Rows) {
                                cm.Parameters[0].Value = l_inspection_id;
                                cm.Parameters[1].Value = Convert.ToInt32(l_row["inspection_master"]);
                                cm.Parameters[2].Value = Convert.ToInt32(l_row["inspection_parameter"]);
                                cm.Parameters[3].Value = Convert.ToString(l_row["istatus"]);
                                cm.Parameters[4].Value = Convert.ToString(l_row["remarks"]);
                                rowsAffected = rowsAffected + cm.ExecuteNonQuery();
                            }
                        }
                        // An empty Child array leaves rowsAffected at 0 and rolls everything back,
                        // so an inspection cannot be saved without detail rows.
                        if(rowsAffected > 0) {

                            // Ledger rows are optional. When there are some, the counter is reset
                            // so the next check counts only ledger inserts. When there are none,
                            // the child count carries through and the log step still runs.
                            if(ledger.Rows.Count > 0) {
                                rowsAffected = 0;
                                using(cm = new SqlCommand(sqlled_insert, con, transaction)) {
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
                                    foreach(DataRow l_row in ledger.Rows) {
                                        // The edate, description, details, type, mrd, per and
                                        // posted values are passed through from the JSON. edate is
                                        // typed DateTime, so text that cannot convert fails when
                                        // the command executes.
                                        cm.Parameters["edate"].Value = l_row["edate"];
                                        cm.Parameters["desc"].Value = l_row["description"];
                                        cm.Parameters["det"].Value = l_row["details"];
                                        cm.Parameters["type"].Value = l_row["type"];
                                        // ref holds the vno while pidno holds the identity id.
                                        // Inspection_Update deletes ledger rows by this same type,
                                        // ref and pidno combination.
                                        cm.Parameters["ref"].Value = l_vno;
                                        cm.Parameters["mrd"].Value = l_row["mrd"];
                                        cm.Parameters["d_acode"].Value = l_row["d_acode"].ToString().Trim();
                                        // Debit and credit amounts go through Convert.ToDecimal,
                                        // so a null or non-numeric cell throws before the row is
                                        // written.
                                        cm.Parameters["d_amt"].Value = Convert.ToDecimal(l_row["d_amt"]);
                                        cm.Parameters["c_acode"].Value = l_row["c_acode"].ToString().Trim();
                                        cm.Parameters["c_amt"].Value = Convert.ToDecimal(l_row["c_amt"]);
                                        cm.Parameters["pidno"].Value = l_inspection_id;
                                        cm.Parameters["per"].Value = l_row["per"];
                                        cm.Parameters["posted"].Value = l_row["posted"];
                                        // Every ledger row of this inspection shares the one entry
                                        // number reserved above.
                                        cm.Parameters["entryno"].Value = l_entry_no;
                                        rowsAffected = rowsAffected + cm.ExecuteNonQuery();
                                    }
                                }
                            }
                            // If ledger rows were supplied but none were inserted, the transaction
                            // is rolled back.
                            if(rowsAffected > 0) {

                                // The log row records the vno as Entry, with the remark 'New
                                // Entry' and an empty data column, since a new entry has no
                                // earlier state to keep.
                                using(cm = new SqlCommand(@"insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(@entry,@type,@edate,@s_user,@l_user,'New Entry','',@users_id)", con, transaction)) {
                                    cm.Parameters.AddWithValue("entry", l_vno);
                                    cm.Parameters.AddWithValue("type", type);
                                    // The log time is the server's local clock, formatted as text.
                                    cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                    cm.Parameters.AddWithValue("s_user", Convert.ToString(data["s_user"]));
                                    cm.Parameters.AddWithValue("l_user", Convert.ToString(data["l_user"]));
                                    cm.Parameters.AddWithValue("users_id", (data["UserId"]).ToString());
                                    rowsAffected2 = cm.ExecuteNonQuery();
                                }
                                // Commit happens only after the log row is written. The returned
                                // value is the identity id, not the vno.
                                if(rowsAffected2 > 0) {
                                    transaction.Commit();
                                    return_value = l_inspection_id;
                                }
                                else {
                                    // Each failed step rolls back the whole transaction, so no
                                    // master, detail or ledger row from this call remains.
                                    transaction.Rollback();
                                    return_value = 0;
                                }
                            }
                            else {
                                transaction.Rollback();
                                return_value = 0;
                            }
                        }
                        else {
                            transaction.Rollback();
                            return_value = 0;
                        }
                    }
                    else {
                        transaction.Rollback();
                        return_value = 0;
                    }
                }
            }
                   
            catch(SqlException e) {
                // Only SqlException is handled here. The message goes to excp and into reason, and
                // the method still returns "0".
                excp(e.Message);
                reason = e.Message;
                // After a commit or rollback, SqlTransaction.Connection becomes null. This check
                // therefore rolls back only a transaction that is still pending.
                if(transaction != null && transaction.Connection != null) {
                    transaction.Rollback();
                }
            }
            finally {
                // The finally block closes the shared connection if it is still open, for example
                // when the handler leaves it that way.
                if(con.State == ConnectionState.Open) {
                    con.Close();
                }
            }
            // The id, or 0, is returned as text because the service contract exchanges strings.
            return return_value.ToString();
        }       

        /// <summary>
        /// Edits the inspection_master row named by id, then replaces its details and its ledger
        /// rows for the given Type. Returns the id as text on commit, "0" on rollback or
        /// SqlException, "-2" for an unknown chassis and "404" for a bad token.
        /// </summary>
        public string Inspection_Update(string json) {
            JObject data = JObject.Parse(json);
            string token = data["token"].ToString();
            if(token.Trim() != this.app_key) {
                return "404";
            }
            // The Child and Ledger tables need the same column names as in Inspection_Insert.
            DataTable child = (DataTable)JsonConvert.DeserializeObject(data["Child"].ToString(), (typeof(DataTable)));
            DataTable ledger = (DataTable)JsonConvert.DeserializeObject(data["Ledger"].ToString(), (typeof(DataTable)));
            // The updated chassis number must still exist in the vehicle table.
            string check_query = "select code from vehicle where LTRIM(RTRIM(vin))='" + data["chasis_no"].ToString().Trim().Replace("'", "''") + "'";
            var count = IList_ExecuteScalerValue(check_query);
            if(count == 0) { // No Data 
                return "-2";
            }
            int return_value = 0;
            int rowsAffected = 0;
            int rowsAffected2 = 0;
            // id is the master identity and code is its vno. Non-numeric values throw
            // FormatException here, before any connection is opened.
            int l_inspection_id = Convert.ToInt32(data["id"].ToString());
            int l_vno = Convert.ToInt32(data["code"].ToString());
            
            string type = data["Type"].ToString();
            // p_entNo will hold the master row's existing ent_no, so re-inserted ledger rows keep
            // their original entry number.
            int p_entNo = 0;

            string reason = "";
            DataSet ds = new DataSet();
            string old_data = "";
            DataTable DT = new DataTable();
            ds.Tables.Add(DT);

            SqlTransaction transaction = null;
            const string sql_update_general_information = "Update [inspection_master] " +
             " set [reg_no]=@reg_no,[model]=@model,[mileage]=@mileage,[chasis_no]=@chasis_no, " +
             "[colour]=@colour,[make]=@make,[fuel_type]=@fuel_type,[variant]=@variant,[years]=@years,[tr_type]=@tr_type," +
             "[eng_no]=@eng_no,[ins_date]=@ins_date,[charges]=@charges,[paid]=@paid,[balance]=@balance,[customer]=@customer,[contactno]=@contactno,[comments]=@comments,[acode]=@acode,[itype]=@itype,[stats]=@stats,[pay_date]=@pay_date" +
             " where id=@id;";

            //----------------------------------------------------------------------
            string sql_Ledger_Delete = "Delete from Ledger where type=@type and ref=" + l_vno + " and pidno=" + l_inspection_id + ";";
            // Only this inspection's detail rows are deleted. The ledger delete above is narrowed
            // to rows with the request Type, ref equal to the vno and pidno equal to the id.
            string sql_child_delete = "Delete from inspection_detail where pidno=" + l_inspection_id + ";";
            // Both deletes run as one batch through a single command.
            string sql_delete = sql_Ledger_Delete + ";" + sql_child_delete;
            //----------------------------------------------------------------------
            const string sql_child = " INSERT INTO [dbo].[inspection_detail] " +
                " (pidno,inspection_master,inpection_parameter,istatus,remarks) values (@pidno,@inspection_master,@inpection_parameter,@istatus,@remarks)";

            //----------------------------------------------------------------------
            string data_bfsql = "select * from inspection_master where id=" + l_inspection_id + "; " +
                "select cat.id as mt,cat.name mt_name,ip.id as pt,ip.name as pt_name,id.istatus,id.remarks from inspection_detail id " +
                " inner join inspection_category cat on cat.id = id.inspection_master " +
                " inner join inspection_parameter ip on ip.id = id.inpection_parameter where id.pidno=" + l_inspection_id + "";

            //----------------------------------------------------------------------
            const string sqlled_insert = " insert into ledger" +
                                "(edate,description,details,type,ref,mrd,d_acode,d_amt,c_acode,c_amt,pidno,per,posted,entryno) " +
                                " values" +
                                "(@edate,@desc,@det,@type,@ref,@mrd,@d_acode,@d_amt,@c_acode,@c_amt,@pidno,@per,@posted,@entryno);";
            //-----------------------------------------------------------------------
            string ent_no = "Select key_pk from Inspection_Invoice_Master where inspection_id=" + l_inspection_id;

            // As in Insert, every statement below shares one connection and one transaction.
            try {
                using(con = new SqlConnection(cs)) {
                    con.Open();
                    transaction = con.BeginTransaction();
                    // The current master and detail data are read before anything changes, so the
                    // Log row can keep the state as it was before the edit.
                    using(adp = new SqlDataAdapter(data_bfsql, con)) {
                        // ADO.NET refuses to run a command on a connection with a pending local
                        // transaction unless the command is enlisted in it, so the adapter's
                        // select must be given the transaction.
                        adp.SelectCommand.Transaction = transaction;
                        cmd = new SqlCommandBuilder(adp);
                        adp.Fill(ds);
                        // The two result sets are named and serialised together as indented JSON
                        // into old_data.
                        ds.Tables[0].TableName = "Child";
                        ds.Tables[1].TableName = "Master";
                        old_data = JsonConvert.SerializeObject(ds, Formatting.Indented);
                    }

                    // If no master row has this id, ExecuteScalar returns null and p_entNo becomes
                    // 0. The update below then touches no row and the call rolls back.
                    using(cm = new SqlCommand("select ent_no from inspection_master where id=" + l_inspection_id + "", con, transaction)) {
                        p_entNo = Convert.ToInt32(cm.ExecuteScalar());
                    }

                    // vno and ent_no are left unchanged. Only the descriptive, payment and account
                    // columns are rewritten.
                    using(cm = new SqlCommand(sql_update_general_information, con, transaction)) {
                        cm.Parameters.AddWithValue("id", l_inspection_id);
                        cm.Parameters.AddWithValue("reg_no", data["reg_no"].ToString());
                        cm.Parameters.AddWithValue("model", data["model"].ToString());
                        cm.Parameters.AddWithValue("mileage", Convert.ToDecimal(data["mileage"].ToString()).ToString());
                        cm.Parameters.AddWithValue("chasis_no", data["chasis_no"].ToString());
                        cm.Parameters.AddWithValue("colour", data["colour"].ToString());
                        cm.Parameters.AddWithValue("make", data["make"].ToString());
                        cm.Parameters.AddWithValue("fuel_type", data["fuel_type"].ToString());
                        cm.Parameters.AddWithValue("variant", data["variant"].ToString());
                        cm.Parameters.AddWithValue("years", data["years"].ToString());
                        cm.Parameters.AddWithValue("tr_type", data["tr_type"].ToString());
                        cm.Parameters.AddWithValue("eng_no", data["eng_no"].ToString());
                        cm.Parameters.AddWithValue("ins_date", Convert.ToDateTime(data["ins_date"].ToString()).ToString("yyyy-MM-dd HH:mm:ss"));
                        cm.Parameters.AddWithValue("charges", Convert.ToDecimal(data["charges"].ToString()).ToString());
                        cm.Parameters.AddWithValue("paid", Convert.ToDecimal(data["paid"].ToString()).ToString());
                        cm.Parameters.AddWithValue("balance", Convert.ToDecimal(data["balance"].ToString()).ToString());
                        cm.Parameters.AddWithValue("customer", data["customer"].ToString());
                        cm.Parameters.AddWithValue("contactno", data["contactno"].ToString());
                        cm.Parameters.AddWithValue("comments", data["comments"].ToString());

                        cm.Parameters.AddWithValue("acode", (data["acode"]).ToString().Trim());
                        cm.Parameters.AddWithValue("itype", (data["itype"]).ToString().Trim());
                        cm.Parameters.AddWithValue("stats", Convert.ToInt32((data["stats"]).ToString().Trim()));
                        // Unlike Insert, a missing paydate key throws here, because .ToString() is
                        // called on the null token. A blank value still becomes NULL.
                        cm.Parameters.AddWithValue("pay_date", data["paydate"].ToString().Trim() == string.Empty ? (object)DBNull.Value : data["paydate"].ToString().Trim());

                        // rowsAffected is 0 when the id matches no row, which leads to a rollback.
                        rowsAffected = cm.ExecuteNonQuery();
                    }
                    if(rowsAffected > 0) {// child delete and insert
                        // The number of deleted rows is not checked, so an inspection with no
                        // existing details or ledger rows still continues.
                        using(cm = new SqlCommand(sql_delete, con, transaction)) {
                            cm.Parameters.AddWithValue("type", type);
                            cm.ExecuteNonQuery();
                        }

                        // rowsAffected keeps counting from the master update. One updated master
                        // plus 3 detail rows gives 4. With no Child rows it stays 1, so an edit
                        // can clear all details and still pass the next check.
                        using(cm = new SqlCommand(sql_child, con, transaction)) {
                            cm.Parameters.Add("pidno", SqlDbType.Int);
                            cm.Parameters.Add("inspection_master", SqlDbType.Int);
                            cm.Parameters.Add("inpection_parameter", SqlDbType.Int);
                            cm.Parameters.Add("istatus", SqlDbType.VarChar);
                            cm.Parameters.Add("remarks", SqlDbType.VarChar);
                            foreach(DataRow l_row in child.Rows) {
                                cm.Parameters[0].Value = l_inspection_id;
                                cm.Parameters[1].Value = Convert.ToInt32(l_row["inspection_master"]);
                                cm.Parameters[2].Value = Convert.ToInt32(l_row["inspection_parameter"]);
                                cm.Parameters[3].Value = Convert.ToString(l_row["istatus"]);
                                cm.Parameters[4].Value = Convert.ToString(l_row["remarks"]);
                                rowsAffected = rowsAffected + cm.ExecuteNonQuery();
                            }
                        }
                        if(rowsAffected > 0) {// ledger insert
                            // As in Insert, ledger rows are optional. When present, only their own
                            // insert count decides whether the call continues.
                            if(ledger.Rows.Count > 0) {
                                rowsAffected = 0;
                                using(cm = new SqlCommand(sqlled_insert, con, transaction)) {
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
                                    foreach(DataRow l_row in ledger.Rows) {
                                        cm.Parameters["edate"].Value = l_row["edate"];
                                        cm.Parameters["desc"].Value = l_row["description"];
                                        cm.Parameters["det"].Value = l_row["details"];
                                        cm.Parameters["type"].Value = l_row["type"];
                                        // ref and pidno use the same vno and id as the delete
                                        // above, so a later edit will find and replace these rows
                                        // again.
                                        cm.Parameters["ref"].Value = l_vno;
                                        cm.Parameters["mrd"].Value = l_row["mrd"];
                                        cm.Parameters["d_acode"].Value = l_row["d_acode"].ToString().Trim();
                                        cm.Parameters["d_amt"].Value = Convert.ToDecimal(l_row["d_amt"]);
                                        cm.Parameters["c_acode"].Value = l_row["c_acode"].ToString().Trim();
                                        cm.Parameters["c_amt"].Value = Convert.ToDecimal(l_row["c_amt"]);
                                        cm.Parameters["pidno"].Value = l_inspection_id;
                                        cm.Parameters["per"].Value = l_row["per"];
                                        cm.Parameters["posted"].Value = l_row["posted"];
                                        // The entry number read from ent_no is reused, not a new
                                        // one.
                                        cm.Parameters["entryno"].Value = p_entNo;
                                        rowsAffected = rowsAffected + cm.ExecuteNonQuery();
                                    }
                                }
                            }
                            // Zero ledger inserts, when ledger rows were supplied, roll the edit
                            // back.
                            if(rowsAffected > 0) {
                                // The remark 'Modified Entry' and the earlier snapshot in data let
                                // the log show what this edit replaced.
                                using(cm = new SqlCommand(@"insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(@entry,@type,@edate,@s_user,@l_user,'Modified Entry',@data,@users_id)", con, transaction)) {
                                    cm.Parameters.AddWithValue("entry", l_vno);
                                    cm.Parameters.AddWithValue("type", type);
                                    cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                    cm.Parameters.AddWithValue("s_user", Convert.ToString(data["s_user"]));
                                    cm.Parameters.AddWithValue("l_user", Convert.ToString(data["l_user"]));
                                    cm.Parameters.AddWithValue("data", old_data);
                                    cm.Parameters.AddWithValue("users_id", (data["UserId"]).ToString());
                                    rowsAffected2 = cm.ExecuteNonQuery();
                                }
                                if(rowsAffected2 > 0) {

                                    // code stays 0 when no Inspection_Invoice_Master row exists
                                    // for this inspection, because ExecuteScalar then returns
                                    // null.
                                    int code = 0;
                                    using(cm = new SqlCommand(ent_no, con, transaction)) {
                                        var l_ent_no = (cm.ExecuteScalar());
                                        if(l_ent_no != null) {
                                            code = Convert.ToInt32(l_ent_no);
                                        }
                                    }
                                    // For an invoiced inspection, the new account code is copied
                                    // onto the invoice and onto the debit side of its 'IS' ledger
                                    // rows, whose ref is the invoice key_pk.
                                    if(code > 0) { //update invoice account and its ledger

                                        //--------------------------------------------------------------------------------------------------------//
                                        using(cm = new SqlCommand(@"Update Inspection_Invoice_Master set acode=@acode where inspection_id=" + l_inspection_id + ";", con, transaction)) {
                                            cm.Parameters.AddWithValue("acode", data["acode"].ToString().Trim());
                                            // The counts from these two updates do not decide the
                                            // outcome. The commit follows even when neither
                                            // matches a row.
                                            rowsAffected2 = cm.ExecuteNonQuery();
                                        }

                                        //--------------------------------------------------------------------------------------------------------//
                                        using(cm = new SqlCommand(@"Update Ledger set d_acode=@acode where type='IS' and ref=" + code + "; ", con, transaction)) {
                                            cm.Parameters.AddWithValue("acode", data["acode"].ToString().Trim());
                                            rowsAffected2 = cm.ExecuteNonQuery();
                                        }
                                    }
                                    // The commit here covers the master update, the detail and
                                    // ledger replacement, the log row and any invoice updates.
                                    transaction.Commit();
                                    return_value = l_inspection_id;
                                }
                                else {
                                    // Each rollback branch discards the deletes as well, so the
                                    // earlier details and ledger rows are kept.
                                    transaction.Rollback();
                                    return_value = 0;
                                }
                            }
                            else {
                                transaction.Rollback();
                                return_value = 0;
                            }

                        }
                        else {
                            transaction.Rollback();
                            return_value = 0;
                        }
                    }
                    else {
                        transaction.Rollback();
                        return_value = 0;
                    }
                }
            }
            catch(SqlException e) {
                // The SqlException handling matches Insert: the message goes to excp, a
                // still-pending transaction is rolled back and "0" is returned.
                excp(e.Message);
                reason = e.Message;
                if(transaction != null && transaction.Connection != null) {
                    transaction.Rollback();
                }
            }
            finally {
                if(con.State == ConnectionState.Open) {
                    con.Close();
                }
            }
            // Returns the edited id as text, or "0" when nothing was committed.
            return return_value.ToString();
        }

        #endregion

    }
}
