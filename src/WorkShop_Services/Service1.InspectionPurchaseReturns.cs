/*
 * Handles JSON requests for inspection purchase return invoices and returns strings: it updates an
 * invoice with its detail lines, party totals, stock and ledger postings, deletes an invoice along
 * with those rows, and reads invoices back for editing and printing, along with lookup lists for
 * the entry screen. Each operation deserializes its request with Newtonsoft.Json and returns "404"
 * when the token differs from app_key. Update and delete use the class-level con, cm, adp and cmd
 * fields and run all their statements in one SqlTransaction. Before committing, they store a JSON
 * snapshot of the current master and detail rows in a Log row. The read operations build batched
 * SELECT text and return whatever IList_GetDataSet or IList_GetTable produces.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Web;
using System.Web;

//NuGet Package used
// Newtonsoft.Json


namespace WorkShop_Services
{
    public partial class Service1 : IService1
    {
        #region //Update
        /// <summary>
        /// Rebuilds an existing invoice inside one transaction. It updates the master header,
        /// deletes the invoice's detail, ledger, party and stock rows, then re-inserts them from
        /// the request's Child, Party and Ledger arrays and writes a "Modified Entry" log. It
        /// returns the inv value as text after a commit, "0" when a step affects no rows or a
        /// SqlException is caught (Result2 is then still 0), and "404" when the token does not
        /// match.
        /// </summary>
        public string Inspection_Invoice_Purchase_Return_Update(string json)
        {
            // All text inside Quotes is case sensative
            #region//Common Code in Every Voucher
            dynamic stuff = Newtonsoft.Json.JsonConvert.DeserializeObject(json);
            String Token = stuff["token"];
            // The comparison is by value, so a missing token (null) also returns "404" before any
            // table is read or the database is opened.
            if (Token != app_key)
            {
                return "404";
            }
            // stuff["Child"].ToString() yields the JSON array text, and Newtonsoft's DataTable
            // converter makes one column per property name; the loops below read columns by name,
            // so the request rows must use those names.
            DataTable Child = (DataTable)Newtonsoft.Json.JsonConvert.DeserializeObject(stuff["Child"].ToString(), (typeof(DataTable)));
            DataTable Ledger = (DataTable)Newtonsoft.Json.JsonConvert.DeserializeObject(stuff["Ledger"].ToString(), (typeof(DataTable)));
            #endregion
            #region//Common Declaration In Every Voucher

            DataTable Party = (DataTable)Newtonsoft.Json.JsonConvert.DeserializeObject(stuff["Party"].ToString(), (typeof(DataTable)));

            String User = stuff["User"];
            String Computer = stuff["System"];
            String UserId = stuff["UserId"];
            String Voucher_Type = stuff["Type"]; // Transaction type like PV, SV, CPV etc        
            String edate = stuff["edate"];// Current Date

            int Result = 0; int Result1 = 0; int Result2 = 0;
            // MasterKey (inv) is written as ledger ref, stock refno and Log Entry, while Key is
            // the master's key_pk and the detail tables' key_fk. For example, inv 15 with key 302
            // produces ledger rows with ref=15 and pidno=302.
            int MasterKey = Convert.ToInt32(stuff["inv"]); // Table1
            int Key = Convert.ToInt32(stuff["key"]);
            int EntryNo = 0; //Ledger                        
            String exception = "";

            DataSet dsDataSet = new DataSet();
            System.Data.SqlClient.SqlTransaction trans = null;

            #endregion
            #region//Common for Header

            string Table1 = "Inspection_Purchase_Return_Invoice_Master";
            string Table2 = " Inspection_Purchase_Return_Invoice_Detail";
            string Table2a = " Inspection_Purchase_Return_Invoice_Detail_Party ";
            string log_data = "";

            #endregion

            #region//Query Statements
            // Both snapshot queries use an inner join on the detail table, so a master with no
            // detail rows produces no rows in either result set; they run before any change, so
            // the log keeps the prior state.
            string Query1a = "select distinct  sm.*  from " + Table1 +
                " sm inner join " + Table2 + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + Key;
            string Query1b = "select distinct  sd.*  from " + Table1 +
                " sm inner join " + Table2 + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + Key;
            string remarks = stuff["remarks"].ToString().Trim();

            #region //Query 1
            string Query1 =
                " Update " + Table1 + "  set clkdate=@edate,date=@date, prtclar=@remarks,citmno=@qty,amtgrs=@gross where key_pk=@key_pk ";
            #endregion
            #region//Query 7
            // Key is an int, so only digits are concatenated into these delete statements.
            string Query7 = "Delete from " + Table2 + " where key_fk=" + Key + ";";
            #endregion
            #region//Query 2
            // Query11 is sent in the same batch right after this insert, so its SCOPE_IDENTITY()
            // subquery picks up the detail row just inserted and stores it as the stock row's
            // cidno.
            string Query2 = @" insert into " + Table2 +
                            "(key_fk,acode,c_code,acitno,prtno,bn,invdesc,qty,rate,disc,disc_rate,amount,inspection_id) " +
                            " values  (@key,@acode,@c_code,@item,@partno,@brand,@desc,@qty,@rate,@disc,@disc_rate,@amount,@inspect_id); Select Scope_identity() as code;";
            #endregion
            #region//Query 3
            // @vtype limits the delete to ledger rows of this voucher type that also match
            // ref=MasterKey and pidno=Key, which is how the inserts below stamp them.
            string Query3 = "Delete from Ledger where type=@vtype and ref=" + MasterKey + " and pidno=" + Key + ";";
            #endregion
            #region //Query 4    
            string Query4 = @" insert into ledger(edate,description,details,type,ref,mrd,d_acode,d_amt,c_acode,c_amt,pidno,per,posted,entryno) " +
                                           " values(@edate,@desc,@det,@type,@ref,@mrd,@d_acode,@d_amt,@c_acode,@c_amt,@pidno,@per,@posted,@entryno);";
            #endregion
            #region//Query 10
            string Query10 = "Delete from stock where estatus=@vtype and refno=" + MasterKey + " and pidno=" + Key + ";";
            #endregion
            #region//Query 11
            string Query11 = @"  insert into stock(pidno,cidno,edate,refno,estatus,product,partno,description,rec,iss,rate,gross_amount,disc_rate,disc,net_amount,acode,inspect_id)   
                values (@key,(select SCOPE_IDENTITY()),@edate,@refno,@type,@item,@partno,@desc,@rec,@iss,@rate,@amt,@disc_rate,@disc,@amount,@acode,@inspect_id)";
            #endregion
            #region//Query 12
            string Query12 = @" Insert into " + Table2a + "(key_fk,acode,gross,disc,disc_per,net_amount) values (@key_fk,@acode,@gross,@disc,@disc_per,@net_amount)";
            #endregion
            string Query13 = "Delete from " + Table2a + " where key_fk=" + Key + ";";

            // The four deletes run as one command sharing @vtype, before any insert, so that
            // re-inserted detail, ledger, party and stock rows do not sit beside the old ones.
            string QueryTotal = Query7 + Query3 + Query13 + Query10;

            #endregion
            #region//Execution
            try
            {
                // con is a Service1 field, not a local, so it is reassigned on every call; cs
                // holds the connection string.
                con = new System.Data.SqlClient.SqlConnection(cs);
                con.Open();
                trans = con.BeginTransaction();

                // ent_no is read before anything changes and reused as entryno on every new ledger
                // row, so the entry number survives the edit; if no master row exists,
                // ExecuteScalar gives null and Convert.ToInt32 turns it into 0.
                this.cm = new System.Data.SqlClient.SqlCommand("select ent_no from " + Table1 + " where key_pk=" + Key, con, trans);
                EntryNo = Convert.ToInt32(cm.ExecuteScalar());

                #region//Log Data
                // The two SELECTs fill Tables[0] and Tables[1], renamed Master and Child for the
                // log JSON; the SelectCommand must be given trans because SqlClient rejects
                // commands on a connection with a pending local transaction unless they carry it.
                this.adp = new System.Data.SqlClient.SqlDataAdapter(Query1a + ";" + Query1b, con);
                this.adp.SelectCommand.Transaction = trans;
                this.cmd = new System.Data.SqlClient.SqlCommandBuilder(this.adp);
                this.adp.Fill(dsDataSet);
                dsDataSet.Tables[0].TableName = "Master";
                dsDataSet.Tables[1].TableName = "Child";
                log_data = Newtonsoft.Json.JsonConvert.SerializeObject(dsDataSet, Newtonsoft.Json.Formatting.Indented);
                #endregion
                #region //Master Header

                this.cm = new System.Data.SqlClient.SqlCommand(Query1, con, trans);

                this.cm.Parameters.AddWithValue("key_pk", Key);
                // The same edate string feeds both clkdate and date; AddWithValue sends it as
                // text, and SQL Server converts it to the column type.
                this.cm.Parameters.AddWithValue("edate", stuff["edate"].ToString());                                
                this.cm.Parameters.AddWithValue("date", stuff["edate"].ToString());                                
                this.cm.Parameters.AddWithValue("remarks", stuff["remarks"].ToString());
                this.cm.Parameters.AddWithValue("qty", stuff["qty"].ToString());
                this.cm.Parameters.AddWithValue("gross", stuff["gross"].ToString());
                Result = cm.ExecuteNonQuery(); // Header Master data Update            
                #endregion

                // Result is above zero only when a master row with key_pk=Key exists; otherwise
                // the transaction is rolled back and "0" is returned.
                if (Result > 0)
                {

                    #region//Delete Child Ledger & Stock                                            
                    this.cm = new System.Data.SqlClient.SqlCommand(QueryTotal, con, trans);
                    this.cm.Parameters.AddWithValue("vtype", Voucher_Type);
                    cm.ExecuteNonQuery();
                    #endregion

                    #region//Details 
                    // Both insert statements run in each execution, with parameters typed once
                    // here and given new values per Child row; ExecuteNonQuery adds the rows
                    // affected by both inserts to Result.
                    this.cm = new System.Data.SqlClient.SqlCommand(Query2 + ";" + Query11, con, trans);
                    this.cm.Parameters.Add("key", SqlDbType.Int);
                    this.cm.Parameters.Add("acode", SqlDbType.VarChar);
                    this.cm.Parameters.Add("c_code", SqlDbType.VarChar);
                    this.cm.Parameters.Add("item", SqlDbType.Int);
                    this.cm.Parameters.Add("partno", SqlDbType.VarChar);
                    this.cm.Parameters.Add("brand", SqlDbType.VarChar);
                    this.cm.Parameters.Add("desc", SqlDbType.VarChar);
                    this.cm.Parameters.Add("qty", SqlDbType.Decimal);
                    this.cm.Parameters.Add("rate", SqlDbType.Decimal);
                    this.cm.Parameters.Add("disc", SqlDbType.Decimal);
                    this.cm.Parameters.Add("disc_rate", SqlDbType.Decimal);
                    this.cm.Parameters.Add("amount", SqlDbType.Decimal);
                    this.cm.Parameters.Add("inspect_id", SqlDbType.Int);
                    this.cm.Parameters.Add("edate", SqlDbType.DateTime);
                    this.cm.Parameters.Add("refno", SqlDbType.Int);
                    this.cm.Parameters.Add("type", SqlDbType.VarChar);
                    this.cm.Parameters.Add("rec", SqlDbType.Decimal);
                    this.cm.Parameters.Add("iss", SqlDbType.Decimal);
                    this.cm.Parameters.Add("amt", SqlDbType.Decimal);
                    foreach (DataRow dr in Child.Rows)
                    {
                        this.cm.Parameters["key"].Value = Key; // Foriegn key filed of master              
                        // An item of 0 is stored as NULL; a non-numeric item throws during
                        // conversion.
                        this.cm.Parameters["item"].Value = (Convert.ToInt32(dr["item"]) == 0 ? (object)DBNull.Value : Convert.ToInt32(dr["item"]));
                        this.cm.Parameters["acode"].Value = Convert.ToString(dr["acode"]);
                        // c_code comes from the request-level "credit" value, so every detail row
                        // gets the same one.
                        this.cm.Parameters["c_code"].Value = Convert.ToString(stuff["credit"]);
                        this.cm.Parameters["partno"].Value = Convert.ToString(dr["partno"]);
                        this.cm.Parameters["brand"].Value = Convert.ToString(dr["brand"]);
                        this.cm.Parameters["desc"].Value = Convert.ToString(dr["desc"]);
                        this.cm.Parameters["qty"].Value = Convert.ToDecimal(dr["qty"]);
                        this.cm.Parameters["rate"].Value = Convert.ToDecimal(dr["rate"]);
                        this.cm.Parameters["disc"].Value = Convert.ToDecimal(dr["disc"]);
                        this.cm.Parameters["disc_rate"].Value = Convert.ToDecimal(dr["disc_rate"]); ;
                        this.cm.Parameters["amount"].Value = Convert.ToDecimal(dr["amount"]);
                        this.cm.Parameters["inspect_id"].Value = Convert.ToInt32(stuff["inspect_id"].ToString());
                        this.cm.Parameters["edate"].Value = edate;
                        this.cm.Parameters["refno"].Value = MasterKey;
                        this.cm.Parameters["type"].Value = Voucher_Type;
                        // Each stock row is written with rec NULL and the row's quantity in iss.
                        this.cm.Parameters["rec"].Value = DBNull.Value;
                        this.cm.Parameters["iss"].Value = Convert.ToDecimal(dr["qty"]);
                        // amt is quantity times rate before discount, e.g. qty 3 at rate 250 gives
                        // 750, while net_amount in stock takes the row's own amount.
                        this.cm.Parameters["amt"].Value = Convert.ToDecimal(dr["qty"]) * Convert.ToDecimal(dr["rate"]);
                        this.cm.Parameters["acode"].Value = Convert.ToString(dr["acode"]);
                        Result += cm.ExecuteNonQuery(); // Detail table Data Insert

                    }
                    #endregion

                    #region//Detail Party
                    this.cm = new System.Data.SqlClient.SqlCommand(Query12, con, trans);

                    // Result is reset here, and each party insert overwrites it rather than
                    // adding, so after the loop Result holds only the last party insert's count;
                    // an empty Party array leaves 0 and the update is rolled back at the else
                    // below.
                    Result = 0;
                    this.cm.Parameters.Add("key_fk", SqlDbType.Int);
                    this.cm.Parameters.Add("acode", SqlDbType.VarChar);
                    this.cm.Parameters.Add("gross", SqlDbType.Decimal);
                    this.cm.Parameters.Add("disc", SqlDbType.Decimal);
                    this.cm.Parameters.Add("disc_per", SqlDbType.Decimal);
                    this.cm.Parameters.Add("net_amount", SqlDbType.Decimal);
                    foreach (DataRow dr in Party.Rows)
                    {
                        this.cm.Parameters["key_fk"].Value = Key; // Foriegn key filed of master              

                        this.cm.Parameters["acode"].Value = dr["acode"].ToString().Trim();
                        // gross, disc and net_amount are rounded to whole units and formatted with
                        // group separators in the current culture, e.g. 1234.56 becomes "1,235"
                        // under en-US; disc_per keeps its decimals.
                        this.cm.Parameters["gross"].Value = Convert.ToDecimal(dr["gross"].ToString()).ToString("N0");
                        this.cm.Parameters["disc"].Value = Convert.ToDecimal(dr["disc"].ToString()).ToString("N0");
                        this.cm.Parameters["disc_per"].Value = Convert.ToDecimal(dr["disc_per"].ToString());
                        this.cm.Parameters["net_amount"].Value = Convert.ToDecimal(dr["net_amount"].ToString()).ToString("N0");

                        Result = cm.ExecuteNonQuery(); // Detail Party table Data Insert

                    }
                    #endregion

                    if (Result > 0)
                    {
                        #region //Ledger
                        this.cm = new System.Data.SqlClient.SqlCommand(Query4, con, trans);

                        this.cm.Parameters.Add("edate", SqlDbType.DateTime);
                        this.cm.Parameters.Add("desc", SqlDbType.VarChar);
                        this.cm.Parameters.Add("det", SqlDbType.VarChar);
                        this.cm.Parameters.Add("type", SqlDbType.VarChar);
                        this.cm.Parameters.Add("ref", SqlDbType.VarChar);
                        this.cm.Parameters.Add("mrd", SqlDbType.VarChar);
                        this.cm.Parameters.Add("d_acode", SqlDbType.VarChar);
                        this.cm.Parameters.Add("d_amt", SqlDbType.Decimal);
                        this.cm.Parameters.Add("c_acode", SqlDbType.VarChar);
                        this.cm.Parameters.Add("c_amt", SqlDbType.Decimal);
                        this.cm.Parameters.Add("pidno", SqlDbType.Int);
                        this.cm.Parameters.Add("per", SqlDbType.VarChar);
                        this.cm.Parameters.Add("posted", SqlDbType.Int);
                        this.cm.Parameters.Add("entryno", SqlDbType.Int);
                        
                        // ref and pidno are taken from MasterKey and Key instead of the row, so
                        // Query3 finds these rows on the next update or delete; type, mrd, per and
                        // posted come from the request row.
                        foreach (DataRow dr in Ledger.Rows)
                        {

                            this.cm.Parameters["edate"].Value = dr["edate"];
                            // Non-empty remarks are appended in parentheses, e.g. description
                            // "Return" with remarks "damaged" becomes "Return(damaged)"; details
                            // get the same suffix.
                            this.cm.Parameters["desc"].Value = dr["description"] + (remarks == "" ? "" : "(" + remarks + ")");
                            this.cm.Parameters["det"].Value = dr["details"] + (remarks == "" ? "" : "(" + remarks + ")"); ;
                            this.cm.Parameters["type"].Value = dr["type"];
                            this.cm.Parameters["ref"].Value = MasterKey;
                            this.cm.Parameters["mrd"].Value = dr["mrd"];
                            this.cm.Parameters["d_acode"].Value = dr["d_acode"].ToString().Trim();
                            this.cm.Parameters["d_amt"].Value = Convert.ToDecimal(dr["d_amt"]);
                            this.cm.Parameters["c_acode"].Value = dr["c_acode"].ToString().Trim();
                            this.cm.Parameters["c_amt"].Value = Convert.ToDecimal(dr["c_amt"]);
                            this.cm.Parameters["pidno"].Value = Key;
                            this.cm.Parameters["per"].Value = dr["per"];
                            this.cm.Parameters["posted"].Value = dr["posted"];
                            this.cm.Parameters["entryno"].Value = EntryNo;

                            Result += cm.ExecuteNonQuery(); // Ledger Data Insert

                        }
                        #endregion
                    }
                    else
                    {
                        trans.Rollback();
                        return "0";
                    }

                    // Result here is the last party insert's count plus all ledger inserts, so an
                    // empty Ledger array still reaches the log step.
                    if (Result > 0)
                    {
                        #region//Log
                        // The logged data is the snapshot taken before the header update, so the
                        // log keeps the invoice as it was before this modification; edate is the
                        // server's current time as text.
                        this.cm = new System.Data.SqlClient.SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data) values(@entry,@vtype,@edate,@s_user,@l_user,'Modified Entry',@data)", con, trans);
                        this.cm.Parameters.AddWithValue("entry", MasterKey);
                        this.cm.Parameters.AddWithValue("vtype", Voucher_Type);
                        this.cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        this.cm.Parameters.AddWithValue("s_user", Computer);
                        this.cm.Parameters.AddWithValue("l_user", User);
                        this.cm.Parameters.AddWithValue("data", log_data);
                        Result1 = cm.ExecuteNonQuery();
                        #endregion

                        // The commit depends on the log insert too, so a failed log write rolls
                        // back the whole update.
                        if (Result1 > 0)
                        {
                            trans.Commit(); // Commit or Save all the Above Data Permanenly in Database                
                            Result2 = MasterKey;
                        }
                        else
                        {
                            trans.Rollback();
                            Result2 = 0;
                        }
                    }
                    else
                    {
                        trans.Rollback();
                        Result2 = 0;
                    }


                }
                else
                {
                    trans.Rollback();
                    Result2 = 0;
                }
            }
            catch (System.Data.SqlClient.SqlException exp)
            {
                // Result2 has not been set at this point, so the method returns "0"; the message
                // goes to excp and the exception local.
                excp(exp.Message);
                exception = exp.Message;
            }
            finally
            {
                // Closing a SqlConnection rolls back any transaction still pending on it, so work
                // that was neither committed nor rolled back above is discarded here.
                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
            }
            return Result2.ToString();
            #endregion
        }
        #endregion

        #region//Delete
        /// <summary>
        /// Deletes an invoice inside one transaction. It first logs a "Delete Entry" row with a
        /// JSON snapshot, then runs one batch that removes the detail, stock, party, ledger and
        /// master rows. It returns inv as text after a commit and "0" otherwise.
        /// </summary>
        public string Inspection_Purchase_Return_Invoice_Delete(string json)
        {
            // All text inside Quotes is case sensative
            #region//Common Code in Every Voucher
            dynamic stuff = Newtonsoft.Json.JsonConvert.DeserializeObject(json);
            String Token = stuff["token"];
            if (Token != app_key)
            {
                return "404";
            }

            #endregion
            #region//Common Declaration In Every Voucher           

            #region//Common For Header Table
            string Table1 = "Inspection_Purchase_Return_Invoice_Master";
            string Table2 = "Inspection_Purchase_Return_Invoice_Detail";

            #endregion

            String User = stuff["User"];
            String Computer = stuff["System"];
            String UserId = stuff["UserId"];
            // Key matches key_pk in the master and key_fk in the child tables, while invno matches
            // the ref and refno values the update writes to ledger and stock.
            int Key = Convert.ToInt32(stuff["key"]); // Table1           
            String Voucher_Type = stuff["Type"]; // Transaction type like PV, SV, CPV etc                               
            int Result1 = 0, Result2 = 0;
            int invno = Convert.ToInt32(stuff["inv"]);
            String exception = "";

            DataSet dsDataSet = new DataSet();
            System.Data.SqlClient.SqlTransaction trans = null;

            #endregion

            #region//Query Statements
            string Query1a = " select distinct  sm.*  from " + Table1 + " sm inner join " + Table2 + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + Key;
            string Query1b = " select distinct  sd.*  from " + Table1 + " sm inner join " + Table2 + " sd on sm.key_pk=sd.key_fk where sd.key_fk=" + Key;

            string Query2 = "Delete from " + Table1 + "  where key_pk=" + Key;
            string Query3 = " Delete from " + Table2 + " where key_fk=" + Key + ";";
            string Query5 = "Delete from stock where estatus=@vtype and refno=" + invno + " and pidno=" + Key + ";";
            string Query6 = "Delete from Ledger where type=@vtype and ref=" + invno + " and pidno=" + Key + ";";
            string Query7 = "Delete from Inspection_Purchase_Return_Invoice_Detail_Party where key_fk=" + Key + ";";

            // The child tables are cleared first and the master row last, all in one command
            // sharing @vtype.
            string QueryTotal = Query3 + ";" + Query5 + ";" + Query7 + ";" + Query6 + ";" + Query2;


            string log_data = "";

            DataTable Types = new DataTable();
            #endregion

            #region//Execution
            try
            {
                con = new System.Data.SqlClient.SqlConnection();
                con.ConnectionString = cs; // Connection String is defined in class as global   
                con.Open();
                trans = con.BeginTransaction();

                #region//Log            
                this.adp = new System.Data.SqlClient.SqlDataAdapter(Query1a + ";" + Query1b, con);
                this.adp.SelectCommand.Transaction = trans;
                this.cmd = new System.Data.SqlClient.SqlCommandBuilder(this.adp);
                this.adp.Fill(dsDataSet);
                dsDataSet.Tables[0].TableName = "Master";
                dsDataSet.Tables[1].TableName = "Child";
                log_data = Newtonsoft.Json.JsonConvert.SerializeObject(dsDataSet, Newtonsoft.Json.Formatting.Indented);
                // The log row is written before the deletes in the same transaction, so a rollback
                // removes it as well; unlike the update log, it also stores users_id.
                this.cm = new System.Data.SqlClient.SqlCommand("insert into Log(Entry,type,edate,s_user,l_user,remarks,data,users_id) values(@entry,@vtype,@edate,@s_user,@l_user,'Delete Entry',@data,@users_id)", con, trans);
                this.cm.Parameters.AddWithValue("entry", invno);
                this.cm.Parameters.AddWithValue("vtype", Voucher_Type);
                this.cm.Parameters.AddWithValue("edate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                this.cm.Parameters.AddWithValue("s_user", Computer);
                this.cm.Parameters.AddWithValue("l_user", User);
                this.cm.Parameters.AddWithValue("data", log_data);
                this.cm.Parameters.AddWithValue("users_id", UserId);
                Result2 = cm.ExecuteNonQuery();
                #endregion
                #region//Delete
                this.cm = new System.Data.SqlClient.SqlCommand(QueryTotal, con, trans);
                this.cm.Parameters.AddWithValue("vtype", Voucher_Type);
                // For a batch, ExecuteNonQuery returns the total rows affected across its
                // statements, so any deleted row, e.g. the master alone, leads to a commit; the
                // log insert count in Result2 is not checked.
                Result1 = cm.ExecuteNonQuery();

                if (Result1 > 0)
                {
                    trans.Commit(); // Commit or Save all the Above Data Permanenly in Database                
                    Result1 = invno;
                }
                else
                {
                    trans.Rollback();
                    Result1 = 0;
                }
                #endregion

            }
            catch (System.Data.SqlClient.SqlException exp)
            {
                // Result1 stays 0 here unless the exception came after it was set, and the
                // transaction is rolled back.
                excp(exp.Message);
                exception = exp.Message;
                trans.Rollback();
            }
            finally
            {
                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
            }
            return Result1.ToString();
            #endregion
        }
        #endregion

        #region//Get Records
        /// <summary>
        /// Returns five result sets for one invoice in this order: master, detail lines ordered by
        /// key_pk, inspection_invoice_labour rows ordered by id, the linked inspection_master row
        /// found through inspection_id, and party rows with their account title from ac.
        /// </summary>
        public string Get_Inspection_Purchase_Return_Invoice(string json)
        {
            #region//Common Code in Every Voucher
            dynamic stuff = Newtonsoft.Json.JsonConvert.DeserializeObject(json);
            String Token = stuff["token"];
            if (Token != app_key)
            {
                return "404";
            }
            #endregion

            #region//Common Code in Every Voucher            
            string invoice_no = stuff["invoice_no"].ToString().Trim();
            int invoice_key;
            // If invoice_no is not an integer, TryParse sets invoice_key to 0, so the filters
            // always concatenate a number.
            int.TryParse(invoice_no, out invoice_key);
            string Table1 = "Inspection_Purchase_Return_Invoice_Master";
            string Table2 = "Inspection_Purchase_Return_Invoice_Detail";
            #endregion

            string query_data = "";

            #region//Query Statements
            string Query1 = " select sm.* from " + Table1 + " sm  ";
            string Query2 = " select sd.* from " + Table2 + " sd  "; ;
            string Query3 = " select  * from inspection_invoice_labour  ";
            string Query4 = " select im.* from inspection_master im inner join Inspection_Purchase_Return_Invoice_Master inv on inv.inspection_id=im.id ";
            string Query5 = " select im.*,ac.title from Inspection_Purchase_Return_Invoice_Detail_Party im inner join ac on ac.code = im.acode ";

            #endregion
            #region//Filters

            Query1 += " where sm.key_pk=" + invoice_key + ";";
            Query2 += " where sd.key_fk=" + invoice_key + "  order by sd.key_pk ;";
            Query3 += " where key_fk=" + invoice_key + "  order by id ;";
            Query4 += " where inv.key_pk=" + invoice_key + ";";
            Query5 += " where key_fk=" + invoice_key + " order by key_pk;";
            #endregion

            query_data = Query1 + Query2 + Query3 + Query4 + Query5;

            return this.IList_GetDataSet(query_data);
        }
        #endregion

        #region//Print
        /// <summary>
        /// Returns four result sets for printing in this order: companysetup details, the l_user of
        /// the lowest-id Log row for the given type and invno, master rows joined to party totals,
        /// account and city, and detail lines joined to their party row by acode and key_fk.
        /// </summary>
        public string Inspection_Purchase_Return_Invoice_Print(string json)
        {
            #region//Common Code in Every Voucher
            dynamic stuff = Newtonsoft.Json.JsonConvert.DeserializeObject(json);
            String Token = stuff["token"];
            if (Token != app_key)
            {
                return "404";
            }
            #endregion


            // filter applies to the master query, where im is the master and ac the account;
            // filter1 applies to the detail query, where im is the detail table.
            string filter = " "; string filter1 = " ";
            if (stuff["idno"] != null)
            {
                int idno = Convert.ToInt32((string)stuff["idno"].ToString());
                if (idno > 0)
                {
                    filter += " and im.key_pk=" + idno;
                    filter1 += " and im.key_fk=" + idno;
                    // When Child is present, both filters are assigned again instead of extended,
                    // so the idno condition is replaced and only the listed account codes restrict
                    // the rows.
                    if (stuff["Child"] != null)
                    {
                        filter = " and (";
                        filter1 = " and (";
                        DataTable dt = (DataTable)Newtonsoft.Json.JsonConvert.DeserializeObject(stuff["Child"].ToString(), (typeof(DataTable)));
                        foreach (DataRow dr in dt.Rows)
                        {
                            // Account codes come from each row's first column, with quotes
                            // doubled, and the last three characters strip the trailing " or". For
                            // example, codes A1 and B2 give " and ( ac.code='A1' or ac.code='B2'
                            // )".
                            filter += " ac.code='" + dr[0].ToString().Replace("'", "''") + "' or";
                        }
                        filter = filter.Substring(0, filter.Length - 3);
                        filter += " )";


                        foreach (DataRow dr in dt.Rows)
                        {
                            filter1 += " im.acode='" + dr[0].ToString().Replace("'", "''") + "' or";
                        }
                        filter1 = filter1.Substring(0, filter1.Length - 3);
                        filter1 += " )";
                    }
                }
            }
            // insp_id applies whether or not idno was given; a non-numeric value becomes 0.
            if (stuff["insp_id"] != null)
            {
                int insp_id;
                int.TryParse((string)stuff["insp_id"].ToString(), out insp_id);
                filter += " and im.inspection_id=" + insp_id;
                filter1 += " and im.inspection_id=" + insp_id;
            }
            // Single quotes in type are doubled because it is placed inside a quoted SQL literal;
            // invno goes through TryParse, so the text gets only an integer (0 on failure).
            string log_type = ((string)stuff["type"].ToString()).Replace("'", "''");
            int log_entry;
            int.TryParse((string)stuff["invno"].ToString(), out log_entry);
            string Query1 = " Select name,address,contactno from companysetup; Select top 1 l_user from Log where type='" + log_type + "' and Entry=" + log_entry + " order by id ;";
            Query1 += " select im.key_pk as keys,im.invoice_no,im.clkdate,ac.code,ac.title,ip.gross as inv_gross,ip.disc as inv_disc, " +
            " ip.disc_per as inv_disc_per,ip.net_amount as inv_net_amount,ac.add1,c.name,ac.cell1 " +
            " from Inspection_Purchase_Return_Invoice_Master im " +
            " inner join Inspection_Purchase_Return_Invoice_Detail_Party ip on im.key_pk=ip.key_fk " +
            " inner join ac on ac.code=ip.acode left join City c on c.code=ac.city_code " +
            " where im.key_pk is not null " + filter + " order by ip.key_pk;";
            Query1 += " select im.acode,ip.gross as inv_gross,ip.disc as inv_disc,ip.disc_per as inv_disc_per,ip.net_amount as inv_net_amount,im.* " +
                " from Inspection_Purchase_Return_Invoice_Detail im" +
                " inner join Inspection_Purchase_Return_Invoice_Detail_Party ip on im.acode = ip.acode and ip.key_fk=im.key_fk " +
                " where im.key_fk is not null " + filter1;
            return IList_GetDataSet(Query1);
        }
        #endregion

        #region//Load Inventory Invoices

        /// <summary>
        /// Returns five result sets for the entry screen in this order: accounts of type Child, all
        /// tools, the highest key_pk with its invoice_no from the table named in Master, active
        /// users, and that table's row count.
        /// </summary>
        public string LoadInventoryInvoices(string json)
        {
            #region//Common Code in Every Voucher
            dynamic stuff = Newtonsoft.Json.JsonConvert.DeserializeObject(json);
            String Token = stuff["token"];
            if (Token != app_key)
            {
                return "404";
            }
            #endregion

            string databack = "";

            // The regex removes every character that is not a word character or a dot from the
            // Master table name, e.g. "dbo.Inv Master;" becomes "dbo.InvMaster".
            string query = @" select title,code,iden from ac where type='Child'  order by title; select * from tools order by part_no ; " +
                " Select distinct  top 1 key_pk,invoice_no from " + System.Text.RegularExpressions.Regex.Replace(Convert.ToString(stuff["Master"]), @"[^\w.]", "") + " Order By Key_pk desc; " +
                " select USERS,USERS_NAME from USERS where ISACTIVE=1 ORDER BY USERS_NAME; " +
                " select count(key_pk) from " + System.Text.RegularExpressions.Regex.Replace(Convert.ToString(stuff["Master"]), @"[^\w.]", "") + "";
            databack = IList_GetDataSet(query);

            return databack;


        }
        #endregion

        #region//Get Inventory_Item_Get

        /// <summary>
        /// Returns tools whose part_no contains partno. A null partno becomes an empty pattern,
        /// '%%', which matches every non-null part_no. Quotes are doubled, but % and _ typed in
        /// partno still act as LIKE wildcards.
        /// </summary>
        public string Inventory_Item_Get(string where,string token,string partno)
        {
            if (token != app_key)
            {
                return "404";
            }
            string query = " " +
                "  SELECT * FROM tools where part_no  like '%" + (partno ?? "").Replace("'", "''") + "%'";
            return IList_GetTable(query);

        }
        #endregion
    }
}
