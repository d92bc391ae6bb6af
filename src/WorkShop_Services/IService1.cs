/*
 * Declares the WCF service contract through which an HTTP client reaches every operation of the
 * workshop service: lookups, vouchers, invoices, orders, quotations, stock, tools, inspections,
 * payroll and the cash book. Most operations are WebGet, so the client passes arguments as
 * query-string values named after the C# parameters and gets the return value serialized as JSON.
 * Most take one string called json, so structured input travels as URL-encoded JSON text that the
 * implementing class has to parse itself. Three operations use POST through WebInvoke (IAccess,
 * UploadImage and PostImage), and GetData has no web attribute at all. The contract declares no
 * state and enforces no call order; parameters named token are only passed through, and this
 * contract does not check them.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using Accounts;
namespace WorkShop_Services
{
    /// <summary>
    /// Only methods marked OperationContract become callable; a method added here without that
    /// attribute is not exposed, and one added with it must also be implemented by the service
    /// class.
    /// </summary>
    [ServiceContract]
    public interface IService1
    {

        /// <summary>
        /// GetData has no WebGet or WebInvoke attribute, unlike its neighbours. On a webHttp
        /// endpoint such an operation falls back to the POST default with the operation name as its
        /// address, so a plain browser GET does not reach it.
        /// </summary>
        [OperationContract]
        string GetData();
        /// <summary>
        /// With a WrappedRequest body the POST body is a single wrapper object whose members are
        /// named access, id and type, matching the parameter names. No ResponseFormat is set, so
        /// the reply uses the endpoint's default format rather than the explicit JSON of the other
        /// operations.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "IAccess", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        int IAccess(string access, int id, string type);

       
        /// <summary>
        /// The default WebGet template is the operation name with each parameter as a query key, so
        /// this parameterless call is simply GET App_Version with no query string.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string App_Version();

        /// <summary>
        /// Both credentials arrive as query-string values keyed userno and password. A missing key
        /// binds as null, so the implementation sees null rather than an empty string.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Login(string userno, string password);

        /// <summary>
        /// A string return with JSON response format is written as one JSON string value. If the
        /// implementation puts JSON text in that string, the client receives it escaped inside
        /// quotes and must parse it a second time.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string IsValidUser(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string RoleDetail(string json);

        /// <summary>
        /// An int return is written as a bare JSON number, so callers of AddAc get something like 1
        /// rather than a quoted string.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int AddAc(string json);

        /// <summary>
        /// The int parameter id is converted from the query string before the operation runs. If
        /// the key is left out, the default 0 is passed, so a call such as
        /// IList_Delete?table=x&amp;token=y reaches the implementation with id equal to 0.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int IList_Delete(string table, int id, string token);

        /// <summary>
        /// The table name is a free string chosen by the caller. The contract does not limit it to
        /// any set of values, so any check on it lives in the implementation.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string IList_Data(string table, string token);

        /// <summary>
        /// Here table comes before json, while IList_Json_Insert, IList_Json_Update and
        /// Ilist_Json_Delete take json first. Query binding goes by name, so URLs are unaffected,
        /// but direct C# callers must follow each signature's order.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string IList_Data_Json(string table, string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string List_Accounts();

        /// <summary>
        /// from and to are plain strings, not dates, so no date format is checked at binding time.
        /// Whatever text the client sends reaches the implementation unchanged.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Ledger(int code, string from, string to);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Order_Load(string type);

        /// <summary>
        /// All six filters are ints taken from the query string. Any that the client omits arrive
        /// as 0; for example IList_Supervisor?zone=3 passes zone 3 and 0 for supervisor, saleman,
        /// town, customer and transport.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string IList_Supervisor(int zone, int supervisor, int saleman, int town, int customer, int transport);

        /// <summary>
        /// entry is an int key read from the query string, while type is free text. Together they
        /// pick a single order entry in the implementation.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Order_Entry(int entry, string type);

        /// <summary>
        /// The JSON record travels inside the URL, so it has to be percent-encoded: braces, quotes
        /// and spaces in {"a":1} become escape sequences. Very large records are bounded by the
        /// server's URL length limits.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int IList_Json_Insert(string json, string table);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int IList_Json_Update(string json, string table);

        /// <summary>
        /// The route is the operation name exactly as spelled, Ilist_Json_Delete with a lowercase
        /// l. Renaming the method changes the URL and breaks existing clients.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int Ilist_Json_Delete(string json, string table);

        /// <summary>
        /// voucher_insert, voucher_update and voucher_delete return a bare int, while InsertVoucher
        /// and UpdateVoucher further down return a string. A client must handle a JSON number from
        /// this group and a JSON string from the other.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int voucher_insert(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int voucher_update(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int voucher_delete(string json);
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string voucher_entry(int entry, string type);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string voucher_list(string type);

        /// <summary>
        /// Like most operations here, report_chq takes all of its input as one json query value and
        /// returns one string. The shape of both is defined only by the implementation.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string report_chq(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string IInventory_GetEntry(string type, string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int IInventory_Delete(string type, string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int IInventory_Order_Update(string type, string json);

        /// <summary>
        /// Within the IInventory group, insert returns a string while IInventory_Delete and
        /// IInventory_Order_Update return int. A change to one return type must be matched in the
        /// implementation and in every client of that call.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string IInventory_Order_Insert(string type, string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string GetInvoice(string type, string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string LoadInvoices(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string GetLinkedItem();

        /// <summary>
        /// The address is GeItemByCode exactly as spelled. idno binds as an int and falls back to 0
        /// when absent.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string GeItemByCode(int idno, string token);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string GetGeneralEntries(string json);
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string LoadGeneral(string token);

        /// <summary>
        /// key is an int here, so a non-numeric value fails during query conversion and never
        /// reaches the implementation. Ledger also takes its code as an int, but GetLedger below
        /// takes code as a string.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string GetGeneralEntriesByCode(int key);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Aging(string json);


        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string LoadAging();

        /// <summary>
        /// Because code is a string, any text passes binding and is handed to the implementation.
        /// It is never converted to a number at the contract level.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string GetLedger(string code);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string GetLinkedItemByRecords(string records);

      

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string WeeklySheet(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Transaction_Detail(string json);

        /// <summary>
        /// InsertVoucher and UpdateVoucher sit alongside the lowercase voucher_* operations under
        /// different routes and return a string instead of an int.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string InsertVoucher(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string UpdateVoucher(string json);
        /// <summary>
        /// filter_product receives a raw text value named where from the query string. The contract
        /// applies no shaping or escaping to it before the implementation uses it.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string filter_product(string where);
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Invoice_Insert(string json);
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Invoice_Update(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Invoice_Print1(string json);

        /// <summary>
        /// The parameter is named jsondata, so the query key must be jsondata, not json. The same
        /// holds for the other deletes declared with jsondata: GeneralVoucher_Delete, Order_Delete,
        /// Invoice_OnSales_Delete, Arrival_Orders_Quotation_Delete, Inventory_Issued_Delete and
        /// Inventory_Invoice_Delete.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int Invoice_Delete(string jsondata);



        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Rectification_Stocks_Load();

        /// <summary>
        /// Three independent string filters, where, token and partno, bind by name. Any of them may
        /// be absent and then arrives as null.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Rectification_Stocks_Get(string where, string token, string partno);

        /// <summary>
        /// Invoice_Item_Get has the same three-string signature as Rectification_Stocks_Get and
        /// Inventory_Item_Get, so clients send the same three query keys to each.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Invoice_Item_Get(string where, string token, string partno);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string GetQuotationLedger(string json);
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string InvoiceReload(string type);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Report_Sales(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Report_Load(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int GeneralVoucher_Delete(string jsondata);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Order_Insert(string json);
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Order_Update(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int Order_Delete(string jsondata);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string LoadStockInvoices(string json);


        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Stock_Transfer_Insert(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Stock_Transfer_Update(string json);

        /// <summary>
        /// The PayRoll_IList_* operations mirror the general IList_Data, IList_Data_Json and
        /// IList_Json_* set, with the same json/table argument orders. Unlike IList_Data,
        /// PayRoll_IList_Data takes no token.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string PayRoll_IList_Data(string table);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string PayRoll_IList_Data_Json(string table, string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int PayRoll_IList_Json_Delete(string json, string table);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int PayRoll_IList_Json_Insert(string json, string table);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int PayRoll_IList_Json_Update(string json, string table);


        /// <summary>
        /// Quotation_Insert and Quotation_Update return a string, like most insert and update
        /// operations in this contract. Only a few, such as Insert_Tools, Update_Tools and
        /// Vehicle_Add, return int.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Quotation_Insert(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string LoadQuotation(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Quotation_Update(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Report_Load_Quotation(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Report_Quotation(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string ReOrder_Load(string json);
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Report_ReOrder(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Invoice_OnSales_Insert(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Invoice_OnSales_Update(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int Invoice_OnSales_Delete(string jsondata);



        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Report_Aging(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Report_HotSellingProducts(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Report_AdvancePayment(string json);

        /// <summary>
        /// PendingQuotation takes its filter as a single query value named acode rather than a json
        /// payload. PendingQuotationByKey below takes a json value instead.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string PendingQuotation(string acode);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string PendingQuotationByKey(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Arrivals_Insert(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Arrivals_Update(string json);
        /// <summary>
        /// Arrival_Orders_Quotation_Delete returns an int and reads its input from the jsondata
        /// key.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int Arrival_Orders_Quotation_Delete(string jsondata);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Invoice_Print_Batch(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Pending_Authorization(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Pending_ReOrder_Authorization(string json);

        /// <summary>
        /// AuthorizedQuotation returns an int, so the client receives a JSON number rather than a
        /// text payload.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int AuthorizedQuotation(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Report_Arrival(string json);

        /// <summary>
        /// GetAccount takes the token as its own query key, next to the json payload, instead of
        /// inside it.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string GetAccount(string token, string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string GetBalance(string token, string code);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string GetProduct(string token);

        /// <summary>
        /// The route begins with a lowercase g, getVerifyStock. product is an int key, so it is 0
        /// when omitted and the request fails if the value is not numeric.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string getVerifyStock(int product, string token);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string VerifyStock_Insert(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Stock_In_Hand(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string LedgerInvoice(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string LedgerDropDown(string token);

        /// <summary>
        /// VerifyStock_Reset and VerifyStock_Update are reached by GET like every operation in the
        /// VerifyStock group. Any change they make depends only on the implementation.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string VerifyStock_Reset(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string VerifyStock_Update(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Account_Transfer(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Purchase_Invoice_Insert(string json);
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Purchase_Invoice_Update(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string PendingArrival();

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Get_Purchase_Invoice(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Report_ReOrder2(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Quotation_Print1(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Account_Info2(string json);

        /// <summary>
        /// Insert_Tools and Update_Tools return int, while Tools_Invoice_Print, Tools_Issued_Print
        /// and Tools_Stock return string.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int Insert_Tools(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int Update_Tools(string json);


        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Tools_Invoice_Print(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Tools_Issued_Print(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int Inventory_Issued_Delete(string jsondata);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Tools_Stock(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string LoadInventoryInvoices(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inventory_Item_Get(string where, string token, string partno);

        /// <summary>
        /// The table name comes first and is given as a separate query key, next to the json
        /// payload. Inventory_Issued_Invoice_By_Id uses the same shape.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inventory_Get_Invoice_By_Id(string table, string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inventory_Invoice_Insert(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inventory_Invoice_Update(string json);
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int Inventory_Invoice_Delete(string jsondata);
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Report_Tools(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Report_Tools_Load(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string LoadInventoryIssued(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inventory_Issued_Invoice_By_Id(string table, string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inventory_Issued_Insert(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inventory_Issued_Update(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Report_Inventory_Load(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Report_Inventory(string json);


        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string LoadInspection(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string GetInspectionCharges(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string UpdateInspectionCharges(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Insert(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Update(string json);

        /// <summary>
        /// Inspection_Delete returns a string, while Invoice_Delete, Order_Delete and
        /// Inventory_Invoice_Delete return int. A client shared across these deletes must handle
        /// both result types.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Delete(string json);
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Print(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Find_Inspection_Invoice(string json);

        /// <summary>
        /// GetInspectionList spells its parameter Token with a capital T, unlike the lowercase
        /// token used elsewhere.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string GetInspectionList(string Token);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Find_Inspection(string json);
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Voucher_PartsBook_Load(string token);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Voucher_PartsBook_Insert(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Voucher_PartsBook_Update(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Voucher_PartsBook_ByEntry(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Voucher_PartsBook_Delete(string json);
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Voucher_PartsBook_Print(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Voucher_PartsBook_Report(string json);
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string GetInspectionById(string json);
        /// <summary>
        /// The route is GetInspectionIamgesList exactly as spelled.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string GetInspectionIamgesList(string json);

 

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Report_Load(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Report_Inspection(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Report_Inspection_Profit(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Vehicle_Report_Load(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Report_Vehicle_Inspection(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Report_Vehicle_Payments_Popup(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Ledger(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Invoice_Purchase_Insert(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Invoice_Purchase_Update(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Load_Inspection_Return_Purchase(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Invoice_Purchase_Return_Insert(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Invoice_Purchase_Return_Update(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Purchase_Return_Invoice_Delete(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Get_Inspection_Purchase_Return_Invoice(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Purchase_Return_Invoice_Print(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Get_Inspection_Purchase_Invoice(string json);

        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Purchase_Invoice_Delete(string json);

        /// <summary>
        /// UploadImage uses the default Bare body style, so the POST body is the serialized
        /// Inspection_Obj itself, with no wrapper keyed by order. The reply is JSON, and the int
        /// result arrives as a number.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "UploadImage", Method = "POST")]
        int UploadImage(Inspection_Obj order);

        /// <summary>
        /// A lone Stream parameter takes the raw request body with no deserialization, so any bytes
        /// the client posts reach the implementation as is. The stream is forward-only and can be
        /// read just once.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, UriTemplate = "PostImage", Method = "POST")]
        string PostImage(Stream sm);

        /// <summary>
        /// DeleteImage is a GET that carries its input in the json query value, unlike the two
        /// image operations above, which post a body.
        /// </summary>
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string DeleteImage(string json);
       
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string LoadInspectionOrders(string json);
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Orders_Insert(string json);
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Orders_Update(string json);


       [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Get_Inspection_Orders_Invoice(string json);
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Orders_Delete(string json);
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string LoadPendingInspection(string json);
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string LoadInspectionInvoice(string json);
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Get_Inspection_Pending_Orders(string json);
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Get_Inspection_Pending_Refresh(string json);
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Get_Inspection_Labour(string json);
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Load_Inspection_Purchase(string json);
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Get_Inspection_Pending_PartNo(string json);
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Invoice_Insert(string json);
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Purchase_Invoice_Print(string json);

       [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Invoice_Update(string json);
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Invoice_Delete(string json);
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Get_Inspection_Invoice(string json);
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Print1(string json);
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string GetInspectionByVnNumber(string json);


       [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string Inspection_Orders_Print1(string json);
       /// <summary>
       /// Vehicle_Add returns an int, unlike the inspection operations around it, which return
       /// strings.
       /// </summary>
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        int Vehicle_Add(string json);

       /// <summary>
       /// The Voucher_CashBook_* group follows the Voucher_PartsBook_* pattern: insert, update,
       /// delete, fetch by entry, load by token, print and report. It adds ByDate, Opening and
       /// Valid.
       /// </summary>
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
       [OperationContract]
       string Voucher_CashBook_Insert(string json);
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
       [OperationContract]
       string Voucher_CashBook_Update(string json);

       [WebGet(ResponseFormat = WebMessageFormat.Json)]
       [OperationContract]
       string Voucher_CashBook_Delete(string json);

       [WebGet(ResponseFormat = WebMessageFormat.Json)]
       [OperationContract]
       string Voucher_CashBook_ByEntry(string json);
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
       [OperationContract]
       string Voucher_CashBook_Load(string token);

       [WebGet(ResponseFormat = WebMessageFormat.Json)]
       [OperationContract]
       string Voucher_CashBook_ByDate(string json);
       /// <summary>
       /// Voucher_CashBook_Opening and Voucher_CashBook_Valid each take one json value and return a
       /// string whose shape only the implementation defines.
       /// </summary>
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
       [OperationContract]
       string Voucher_CashBook_Opening(string json);
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
       [OperationContract]
       string Voucher_CashBook_Valid(string json);
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
       [OperationContract]
       string GetVouchers(string json);
       [WebGet(ResponseFormat = WebMessageFormat.Json)]
       [OperationContract]
       string Voucher_CashBook_Print(string json);

       [WebGet(ResponseFormat = WebMessageFormat.Json)]
       [OperationContract]
       string Voucher_CashBook_Report(string json);
       /// <summary>
       /// Test is the only WebGet with an explicit UriTemplate. Its template equals the operation
       /// name, so its address is the same as the default would be.
       /// </summary>
       [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "Test")]
       [OperationContract]
       string Test();
    }
}
