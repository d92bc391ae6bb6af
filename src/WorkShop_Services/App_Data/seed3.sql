-- seed3: the main database of WorkShop_Services (catalog of the connection string `cs`).
-- Plain T-SQL, batches separated by GO, run once on a new empty database.
-- The schema is the one that IsValidUser's update() ends with (app_version 1.11): its ALTERs
-- (Stock_Transfer_Detail.remarks, stock.remarks, General_Journal.prtclar/tnr, Purchase_Detail.arrival_no/
-- arrival_key, ac.person) are in the CREATE TABLEs below and its MODULE rows are seeded at the end.
-- Conventions: account codes char(34) (the code compares them with rtrim), amounts and quantities
-- decimal(18,2), dates datetime, flags bit, texts varchar. Columns are NULLable unless the code needs
-- otherwise; document keys that the code computes itself (max+1) are plain int, keys that the code
-- leaves out of its INSERT and reads back (SCOPE_IDENTITY or a later select) are IDENTITY(1,1).

-- ---------------------------------------------------------------------------------------------
-- Company, users, roles, logs
-- ---------------------------------------------------------------------------------------------

-- one row (seeded below); UPDATE without WHERE, cross-joined, select *
CREATE TABLE companysetup (
    name varchar(200) NULL,
    address varchar(500) NULL,
    contactno varchar(100) NULL,
    stregno varchar(50) NULL,
    ntnno varchar(50) NULL,
    yearstart datetime NULL,
    yearend datetime NULL,
    image_saving varchar(500) NULL,
    doc_db varchar(200) NULL,
    cash_in_hnd char(34) NULL,
    image_base_url varchar(500) NULL,
    notify varchar(max) NULL,
    app_version varchar(10) NULL
)
GO

-- UserReg inserts without USERS and reads SCOPE_IDENTITY()
CREATE TABLE USERS (
    USERS int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    USERS_NAME nvarchar(100) NULL,
    USERS_PASS varchar(500) NULL,
    ROLE_ID int NULL,
    DESIGNATION varchar(100) NULL,
    DEPARTMENT varchar(100) NULL,
    ISACTIVE bit NULL,
    web_Access bit NULL
)
GO

-- RoleReg inserts Role_Name and reads SCOPE_IDENTITY()
CREATE TABLE ROLEMASTER (
    ROLE_ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Role_Name varchar(100) NULL
)
GO

CREATE TABLE RoleDetail (
    Role int NULL,
    Module varchar(50) NULL,
    Can_Access bit NULL,
    Can_Add bit NULL,
    Can_Edit bit NULL,
    Can_Delete bit NULL,
    Can_Print bit NULL,
    Can_Post bit NULL,
    Can_Docx bit NULL,
    Can_Special bit NULL,
    time varchar(50) NULL,
    unit varchar(50) NULL
)
GO

-- update() inserts `insert into module values('hoc','Head Of Customer','',null)`: four columns,
-- the last two are never named by the code
CREATE TABLE MODULE (
    MODULE_TYPE varchar(50) NOT NULL PRIMARY KEY,
    MODULE_NAME varchar(100) NULL,
    MODULE_DESC varchar(200) NULL,
    PARENT_MODULE varchar(50) NULL
)
GO

CREATE TABLE User_Warehouse (
    Users int NULL,
    Warehouse int NULL
)
GO

CREATE TABLE Log (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Entry int NULL,
    type varchar(20) NULL,
    edate datetime NULL,
    s_user varchar(100) NULL,
    l_user varchar(100) NULL,
    remarks varchar(100) NULL,
    data nvarchar(max) NULL,
    users_id int NULL
)
GO

-- excp() logs every caught exception here
CREATE TABLE Excep (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    msg nvarchar(max) NULL,
    edate datetime NULL
)
GO

-- ---------------------------------------------------------------------------------------------
-- Accounts, ledger, vouchers, journal, cash and parts books
-- ---------------------------------------------------------------------------------------------

-- chart of accounts; AddAc inserts without idno and reads SCOPE_IDENTITY(); code = parent + '-00001'...
-- acode, TOWN, SO, RATELIST, SOUL, COM, ACTIVE: the order-booking columns (List_Accounts, Order_Load)
CREATE TABLE ac (
    idno int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    code char(34) NULL,
    title varchar(300) NULL,
    parent char(34) NULL,
    type varchar(10) NULL,
    clkdate datetime NULL,
    bank_ac varchar(100) NULL,
    opening_balance decimal(18,2) NULL,
    t_type varchar(20) NULL,
    iden varchar(10) NULL,
    nat varchar(20) NULL,
    d_limit decimal(18,2) NULL,
    person nvarchar(250) NULL,
    city_code varchar(20) NULL,
    market varchar(20) NULL,
    due_days int NULL,
    over_due_days int NULL,
    add1 varchar(300) NULL,
    city varchar(50) NULL,
    ph1 varchar(50) NULL,
    ph2 varchar(50) NULL,
    ph3 varchar(50) NULL,
    fax varchar(50) NULL,
    cell1 varchar(50) NULL,
    cell2 varchar(50) NULL,
    contactno varchar(50) NULL,
    irn varchar(50) NULL,
    ntn varchar(50) NULL,
    stn varchar(50) NULL,
    rmarks1 varchar(300) NULL,
    rmarks2 varchar(300) NULL,
    rmarks3 varchar(300) NULL,
    email varchar(200) NULL,
    deals varchar(300) NULL,
    contactperson varchar(100) NULL,
    n_code varchar(50) NULL,
    ac_no varchar(50) NULL,
    name_urdu nvarchar(200) NULL,
    acode int NULL,
    TOWN int NULL,
    SO int NULL,
    RATELIST int NULL,
    SOUL int NULL,
    COM decimal(18,2) NULL,
    ACTIVE bit NULL DEFAULT 1
)
GO

-- entryno is computed by the code as max+1; id orders rows of the same date
CREATE TABLE Ledger (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    edate datetime NULL,
    description varchar(500) NULL,
    details varchar(500) NULL,
    type varchar(10) NULL,
    ref int NULL,
    mrd varchar(100) NULL,
    d_acode char(34) NULL,
    d_amt decimal(18,2) NULL,
    c_acode char(34) NULL,
    c_amt decimal(18,2) NULL,
    pidno int NULL,
    per varchar(20) NULL,
    posted int NULL,
    entryno int NULL
)
GO

-- left-joined to AC_LEDGER by the Ledger operation (l.type=estatus and l.Ref=n.refno);
-- no edate column here: the operation's WHERE names edate unqualified
CREATE TABLE Notes (
    refno int NULL,
    estatus varchar(10) NULL
)
GO

CREATE TABLE VoucherMaster (
    idno int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Entry int NULL,
    type varchar(10) NULL,
    person varchar(200) NULL,
    edate datetime NULL,
    sysdate datetime NULL,
    maincode char(34) NULL,
    entry2 int NULL,
    posted int NULL,
    warehouse int NULL
)
GO

-- issued = the Id of the received cheque line (BR) that a payment (BP) issues
CREATE TABLE VoucherDetail (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    MEntry int NULL,
    acode char(34) NULL,
    description varchar(500) NULL,
    debit decimal(18,2) NULL,
    credit decimal(18,2) NULL,
    chequeno varchar(50) NULL,
    cheqdate date NULL,
    issued int NULL,
    Bank varchar(50) NULL,
    Chequetitle varchar(200) NULL
)
GO

-- key_pk and voucher_no are computed by the code as max+1
CREATE TABLE voucher_cash (
    key_pk int NOT NULL PRIMARY KEY,
    userno int NULL,
    userno_edit int NULL,
    clkdate datetime NULL,
    date datetime NULL,
    voucher_no int NULL,
    invoice_pk_key int NULL,
    d_code char(34) NULL,
    c_code char(34) NULL,
    description varchar(250) NULL,
    amount decimal(18,2) NULL
)
GO

-- GeneralVoucher inserts without key_pk and reads SCOPE_IDENTITY(); gjno is max+1
CREATE TABLE General_Journal (
    key_pk int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    gjno int NULL,
    entrynat varchar(10) NULL,
    clkdate datetime NULL,
    date datetime NULL,
    vchr_no varchar(50) NULL,
    dramt decimal(18,2) NULL,
    cramt decimal(18,2) NULL,
    bopr varchar(50) NULL,
    type_no varchar(50) NULL,
    type_dt datetime NULL,
    prtclar varchar(250) NULL,
    d_acode char(34) NULL,
    c_acode char(34) NULL,
    op_type varchar(10) NULL,
    transaction_type varchar(10) NULL,
    tnr varchar(1000) NULL,
    insp_id int NULL,
    insp_inv int NULL
)
GO

-- id and vno are computed by the code as max+1
CREATE TABLE cash_book (
    id int NOT NULL PRIMARY KEY,
    vno int NULL,
    edate datetime NULL,
    opening decimal(18,2) NULL,
    debit decimal(18,2) NULL,
    credit decimal(18,2) NULL,
    closing decimal(18,2) NULL,
    shortage decimal(18,2) NULL,
    users int NULL,
    tally bit NULL
)
GO

CREATE TABLE cash_book_detail (
    pid int NULL,
    sno int NULL,
    acode char(34) NULL,
    dscr varchar(500) NULL,
    debit decimal(18,2) NULL,
    credit decimal(18,2) NULL,
    gjno int NULL
)
GO

CREATE TABLE partsbook (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    vno int NULL,
    edate datetime NULL,
    users int NULL,
    tally bit NULL
)
GO

CREATE TABLE partsbook_detail (
    pid int NULL,
    sno int NULL,
    partno varchar(50) NULL,
    descrp varchar(500) NULL,
    qty decimal(18,2) NULL,
    rate decimal(18,2) NULL,
    v_name varchar(200) NULL,
    v_inv varchar(50) NULL,
    v_return varchar(50) NULL,
    remarks varchar(500) NULL
)
GO

-- ---------------------------------------------------------------------------------------------
-- Setup lists (IList_Data / IList_Json_Insert / IList_Json_Update / Ilist_Json_Delete)
-- ---------------------------------------------------------------------------------------------

CREATE TABLE state (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    code varchar(20) NULL,
    name varchar(100) NULL
)
GO

CREATE TABLE city (
    idno int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    code varchar(20) NULL,
    name varchar(100) NULL,
    state varchar(20) NULL
)
GO

CREATE TABLE market (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    code varchar(20) NULL,
    name varchar(100) NULL,
    city varchar(20) NULL
)
GO

CREATE TABLE warehouse (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    code varchar(20) NULL,
    name varchar(100) NULL
)
GO

-- code is max(cast(code as int))+1
CREATE TABLE bank (
    code varchar(20) NULL,
    name varchar(200) NULL
)
GO

CREATE TABLE Particulars (
    code varchar(20) NULL,
    name varchar(200) NULL
)
GO

-- code is max(cast(code as int))+1, zero-padded
CREATE TABLE maker (
    code varchar(20) NULL,
    name varchar(100) NULL,
    short_code varchar(10) NULL
)
GO

CREATE TABLE brand (
    code varchar(20) NULL,
    name varchar(100) NULL,
    short_code varchar(10) NULL
)
GO

CREATE TABLE origin (
    code varchar(20) NULL,
    name varchar(100) NULL,
    short_code varchar(10) NULL
)
GO

CREATE TABLE reference (
    code varchar(20) NULL,
    name varchar(100) NULL,
    short_code varchar(10) NULL
)
GO

-- only Ilist_Json_Delete names it (with maker, brand, origin, reference)
CREATE TABLE part (
    code varchar(20) NULL,
    name varchar(100) NULL,
    short_code varchar(10) NULL
)
GO

CREATE TABLE item (
    code varchar(20) NULL,
    name varchar(100) NULL,
    short_code varchar(10) NULL,
    reference varchar(20) NULL
)
GO

CREATE TABLE model (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    code varchar(20) NULL,
    name varchar(100) NULL,
    maker varchar(20) NULL
)
GO

-- qty, bag: read by the order-booking queries (Units u ... u.Qty, u.bag)
CREATE TABLE units (
    code varchar(20) NULL,
    name varchar(50) NULL,
    short_code varchar(10) NULL,
    mrk_default bit NULL,
    qty int NULL,
    bag int NULL
)
GO

-- id is max+1
CREATE TABLE prft_per (
    id int NOT NULL PRIMARY KEY,
    profit decimal(18,2) NULL,
    mrk_default bit NULL
)
GO

-- id is max+1
CREATE TABLE labour_estimated (
    id int NOT NULL PRIMARY KEY,
    charges decimal(18,2) NULL,
    mrk_default bit NULL
)
GO

-- ---------------------------------------------------------------------------------------------
-- Items and stock
-- ---------------------------------------------------------------------------------------------

-- idno is inserted by the code (max+1); brnad is spelled so in the code; inhnd/last_pu/stock_value
-- are set by Update_Stock
CREATE TABLE itemlinked (
    idno int NOT NULL PRIMARY KEY,
    origin varchar(20) NULL,
    maker varchar(20) NULL,
    model_maker int NULL,
    model varchar(20) NULL,
    brnad varchar(20) NULL,
    part varchar(20) NULL,
    partno varchar(50) NULL,
    linkno varchar(50) NULL,
    desc1 varchar(500) NULL,
    desc2 varchar(500) NULL,
    desc_cr varchar(500) NULL,
    model_cr varchar(500) NULL,
    op_qty decimal(18,2) NULL,
    op_cost decimal(18,2) NULL,
    op_amt decimal(18,2) NULL,
    unit varchar(20) NULL,
    re_qty decimal(18,2) NULL,
    re_level decimal(18,2) NULL,
    kept_place varchar(100) NULL,
    pu_max decimal(18,2) NULL,
    pu_min decimal(18,2) NULL,
    pu_qty decimal(18,2) NULL,
    sa_max decimal(18,2) NULL,
    sa_min decimal(18,2) NULL,
    sa_qty decimal(18,2) NULL,
    item_code varchar(50) NULL,
    model_year varchar(50) NULL,
    package varchar(50) NULL,
    wght_gross decimal(18,2) NULL,
    wght_net decimal(18,2) NULL,
    oem varchar(100) NULL,
    misc1 varchar(200) NULL,
    misc2 varchar(200) NULL,
    size varchar(50) NULL,
    engine_num varchar(50) NULL,
    reference varchar(20) NULL,
    verified bit NULL,
    profit_per decimal(18,2) NULL,
    vcode varchar(50) NULL,
    inhnd decimal(18,2) NULL,
    last_pu decimal(18,2) NULL,
    stock_value decimal(18,2) NULL
)
GO

-- cidno = SCOPE_IDENTITY() of the document line just inserted
CREATE TABLE stock (
    idno int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    pidno int NULL,
    cidno int NULL,
    edate datetime NULL,
    refno int NULL,
    estatus varchar(10) NULL,
    product int NULL,
    partno varchar(50) NULL,
    description varchar(500) NULL,
    subdesc varchar(500) NULL,
    rec decimal(18,2) NULL,
    loose_rec decimal(18,2) NULL,
    iss decimal(18,2) NULL,
    loose_iss decimal(18,2) NULL,
    rate decimal(18,2) NULL,
    gross_amount decimal(18,2) NULL,
    disc_rate decimal(18,2) NULL,
    disc_p decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    net_amount decimal(18,2) NULL,
    acode char(34) NULL,
    inv_disc decimal(18,2) NULL,
    warehouse int NULL,
    remarks varchar(500) NULL,
    inspect_id int NULL
)
GO

CREATE TABLE godown_verify (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    product int NULL,
    edate datetime NULL
)
GO

-- its SCOPE_IDENTITY() goes to stock.cidno (VerifyStock_Insert)
CREATE TABLE godown_verify_detail (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    pid int NULL,
    warehouse int NULL,
    stock_qty decimal(18,2) NULL,
    adjust_qty decimal(18,2) NULL,
    op_qty decimal(18,2) NULL,
    rate decimal(18,2) NULL,
    amount decimal(18,2) NULL,
    remarks varchar(500) NULL
)
GO

-- ---------------------------------------------------------------------------------------------
-- Documents. The client names the master/detail tables in its JSON (Master, Detail, Child):
--   sales invoice         Sales_Master / Sales_Detail
--   sales return          Sales_Return_Master / Sales_Return_Detail
--   purchase invoice      Purchase_Master / Purchase_Detail
--   purchase return       Purchase_Return_Master / Purchase_Return_Detail
--   quotation             Quotation_Master / Quotation_Detail
--   sales order           Order_Master / Order_Detail (= order_detail, see below)
--   purchase (re)order    Purchase_Order / Purchase_Order_Detail
--   arrival               Arrivals_Master / Arrival_Detail
-- All these masters have the same columns in the same order: "Pending Authorization" unions
-- `om.*` of Order_Master, Purchase_Order and Quotation_Master. Their key_pk and invoice_no are
-- computed by the code (max+1), so no IDENTITY; the detail key_pk is IDENTITY (SCOPE_IDENTITY() goes
-- to stock.cidno, prints read sd.key_pk as sn). No detail has acode, closed, gsta, clkdate or
-- invoice_no: queries over master+detail name those unqualified.
-- ---------------------------------------------------------------------------------------------

CREATE TABLE Sales_Master (
    key_pk int NOT NULL PRIMARY KEY,
    usrno__ int NULL,
    invtype varchar(20) NULL,
    clkdate datetime NULL,
    date datetime NULL,
    invoice_no int NULL,
    mrdminv_no varchar(50) NULL,
    acode char(34) NULL,
    c_code char(34) NULL,
    duedate datetime NULL,
    days int NULL,
    prtclar varchar(500) NULL,
    warehouse int NULL,
    amtgrs decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    dscr_p decimal(18,2) NULL,
    expmnininv decimal(18,2) NULL,
    courier decimal(18,2) NULL,
    o_chgs decimal(18,2) NULL,
    amtnet decimal(18,2) NULL,
    gstp decimal(18,2) NULL,
    gsta decimal(18,2) NULL,
    amtnetwgst decimal(18,2) NULL,
    itp decimal(18,2) NULL,
    ita decimal(18,2) NULL,
    na_w_itax decimal(18,2) NULL,
    ttlamtnet decimal(18,2) NULL,
    sglc varchar(50) NULL,
    citmno decimal(18,2) NULL,
    quotation_no int NULL,
    closed bit NULL,
    users int NULL,
    auth_by int NULL,
    collection decimal(18,2) NULL,
    balance decimal(18,2) NULL,
    marked bit NULL,
    vn_number varchar(50) NULL,
    reg_number varchar(50) NULL,
    name varchar(200) NULL,
    contactno varchar(50) NULL,
    email varchar(200) NULL
)
GO

CREATE TABLE Sales_Detail (
    key_pk int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    key_fk int NULL,
    citmno int NULL,
    acitno int NULL,
    prtno varchar(50) NULL,
    bn varchar(100) NULL,
    maker varchar(100) NULL,
    model varchar(100) NULL,
    invdesc varchar(500) NULL,
    subdesc varchar(500) NULL,
    vndrcd varchar(50) NULL,
    qty decimal(18,2) NULL,
    rate decimal(18,2) NULL,
    amt decimal(18,2) NULL,
    amount decimal(18,2) NULL,
    dscrate decimal(18,2) NULL,
    dscr_p decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    ntamt decimal(18,2) NULL,
    line_warehouse int NULL,
    arrival_no int NULL,
    arrival_key int NULL
)
GO

CREATE TABLE Sales_Return_Master (
    key_pk int NOT NULL PRIMARY KEY,
    usrno__ int NULL,
    invtype varchar(20) NULL,
    clkdate datetime NULL,
    date datetime NULL,
    invoice_no int NULL,
    mrdminv_no varchar(50) NULL,
    acode char(34) NULL,
    c_code char(34) NULL,
    duedate datetime NULL,
    days int NULL,
    prtclar varchar(500) NULL,
    warehouse int NULL,
    amtgrs decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    dscr_p decimal(18,2) NULL,
    expmnininv decimal(18,2) NULL,
    courier decimal(18,2) NULL,
    o_chgs decimal(18,2) NULL,
    amtnet decimal(18,2) NULL,
    gstp decimal(18,2) NULL,
    gsta decimal(18,2) NULL,
    amtnetwgst decimal(18,2) NULL,
    itp decimal(18,2) NULL,
    ita decimal(18,2) NULL,
    na_w_itax decimal(18,2) NULL,
    ttlamtnet decimal(18,2) NULL,
    sglc varchar(50) NULL,
    citmno decimal(18,2) NULL,
    quotation_no int NULL,
    closed bit NULL,
    users int NULL,
    auth_by int NULL,
    collection decimal(18,2) NULL,
    balance decimal(18,2) NULL,
    marked bit NULL,
    vn_number varchar(50) NULL,
    reg_number varchar(50) NULL,
    name varchar(200) NULL,
    contactno varchar(50) NULL,
    email varchar(200) NULL
)
GO

CREATE TABLE Sales_Return_Detail (
    key_pk int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    key_fk int NULL,
    citmno int NULL,
    acitno int NULL,
    prtno varchar(50) NULL,
    bn varchar(100) NULL,
    maker varchar(100) NULL,
    model varchar(100) NULL,
    invdesc varchar(500) NULL,
    subdesc varchar(500) NULL,
    vndrcd varchar(50) NULL,
    qty decimal(18,2) NULL,
    rate decimal(18,2) NULL,
    amt decimal(18,2) NULL,
    amount decimal(18,2) NULL,
    dscrate decimal(18,2) NULL,
    dscr_p decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    ntamt decimal(18,2) NULL,
    line_warehouse int NULL,
    arrival_no int NULL,
    arrival_key int NULL
)
GO

CREATE TABLE Purchase_Master (
    key_pk int NOT NULL PRIMARY KEY,
    usrno__ int NULL,
    invtype varchar(20) NULL,
    clkdate datetime NULL,
    date datetime NULL,
    invoice_no int NULL,
    mrdminv_no varchar(50) NULL,
    acode char(34) NULL,
    c_code char(34) NULL,
    duedate datetime NULL,
    days int NULL,
    prtclar varchar(500) NULL,
    warehouse int NULL,
    amtgrs decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    dscr_p decimal(18,2) NULL,
    expmnininv decimal(18,2) NULL,
    courier decimal(18,2) NULL,
    o_chgs decimal(18,2) NULL,
    amtnet decimal(18,2) NULL,
    gstp decimal(18,2) NULL,
    gsta decimal(18,2) NULL,
    amtnetwgst decimal(18,2) NULL,
    itp decimal(18,2) NULL,
    ita decimal(18,2) NULL,
    na_w_itax decimal(18,2) NULL,
    ttlamtnet decimal(18,2) NULL,
    sglc varchar(50) NULL,
    citmno decimal(18,2) NULL,
    quotation_no int NULL,
    closed bit NULL,
    users int NULL,
    auth_by int NULL,
    collection decimal(18,2) NULL,
    balance decimal(18,2) NULL,
    marked bit NULL,
    vn_number varchar(50) NULL,
    reg_number varchar(50) NULL,
    name varchar(200) NULL,
    contactno varchar(50) NULL,
    email varchar(200) NULL
)
GO

CREATE TABLE Purchase_Detail (
    key_pk int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    key_fk int NULL,
    citmno int NULL,
    acitno int NULL,
    prtno varchar(50) NULL,
    bn varchar(100) NULL,
    maker varchar(100) NULL,
    model varchar(100) NULL,
    invdesc varchar(500) NULL,
    subdesc varchar(500) NULL,
    vndrcd varchar(50) NULL,
    qty decimal(18,2) NULL,
    rate decimal(18,2) NULL,
    amt decimal(18,2) NULL,
    amount decimal(18,2) NULL,
    dscrate decimal(18,2) NULL,
    dscr_p decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    ntamt decimal(18,2) NULL,
    line_warehouse int NULL,
    arrival_no int NULL,
    arrival_key int NULL
)
GO

CREATE TABLE Purchase_Return_Master (
    key_pk int NOT NULL PRIMARY KEY,
    usrno__ int NULL,
    invtype varchar(20) NULL,
    clkdate datetime NULL,
    date datetime NULL,
    invoice_no int NULL,
    mrdminv_no varchar(50) NULL,
    acode char(34) NULL,
    c_code char(34) NULL,
    duedate datetime NULL,
    days int NULL,
    prtclar varchar(500) NULL,
    warehouse int NULL,
    amtgrs decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    dscr_p decimal(18,2) NULL,
    expmnininv decimal(18,2) NULL,
    courier decimal(18,2) NULL,
    o_chgs decimal(18,2) NULL,
    amtnet decimal(18,2) NULL,
    gstp decimal(18,2) NULL,
    gsta decimal(18,2) NULL,
    amtnetwgst decimal(18,2) NULL,
    itp decimal(18,2) NULL,
    ita decimal(18,2) NULL,
    na_w_itax decimal(18,2) NULL,
    ttlamtnet decimal(18,2) NULL,
    sglc varchar(50) NULL,
    citmno decimal(18,2) NULL,
    quotation_no int NULL,
    closed bit NULL,
    users int NULL,
    auth_by int NULL,
    collection decimal(18,2) NULL,
    balance decimal(18,2) NULL,
    marked bit NULL,
    vn_number varchar(50) NULL,
    reg_number varchar(50) NULL,
    name varchar(200) NULL,
    contactno varchar(50) NULL,
    email varchar(200) NULL
)
GO

CREATE TABLE Purchase_Return_Detail (
    key_pk int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    key_fk int NULL,
    citmno int NULL,
    acitno int NULL,
    prtno varchar(50) NULL,
    bn varchar(100) NULL,
    maker varchar(100) NULL,
    model varchar(100) NULL,
    invdesc varchar(500) NULL,
    subdesc varchar(500) NULL,
    vndrcd varchar(50) NULL,
    qty decimal(18,2) NULL,
    rate decimal(18,2) NULL,
    amt decimal(18,2) NULL,
    amount decimal(18,2) NULL,
    dscrate decimal(18,2) NULL,
    dscr_p decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    ntamt decimal(18,2) NULL,
    line_warehouse int NULL,
    arrival_no int NULL,
    arrival_key int NULL
)
GO

CREATE TABLE Quotation_Master (
    key_pk int NOT NULL PRIMARY KEY,
    usrno__ int NULL,
    invtype varchar(20) NULL,
    clkdate datetime NULL,
    date datetime NULL,
    invoice_no int NULL,
    mrdminv_no varchar(50) NULL,
    acode char(34) NULL,
    c_code char(34) NULL,
    duedate datetime NULL,
    days int NULL,
    prtclar varchar(500) NULL,
    warehouse int NULL,
    amtgrs decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    dscr_p decimal(18,2) NULL,
    expmnininv decimal(18,2) NULL,
    courier decimal(18,2) NULL,
    o_chgs decimal(18,2) NULL,
    amtnet decimal(18,2) NULL,
    gstp decimal(18,2) NULL,
    gsta decimal(18,2) NULL,
    amtnetwgst decimal(18,2) NULL,
    itp decimal(18,2) NULL,
    ita decimal(18,2) NULL,
    na_w_itax decimal(18,2) NULL,
    ttlamtnet decimal(18,2) NULL,
    sglc varchar(50) NULL,
    citmno decimal(18,2) NULL,
    quotation_no int NULL,
    closed bit NULL,
    users int NULL,
    auth_by int NULL,
    collection decimal(18,2) NULL,
    balance decimal(18,2) NULL,
    marked bit NULL,
    vn_number varchar(50) NULL,
    reg_number varchar(50) NULL,
    name varchar(200) NULL,
    contactno varchar(50) NULL,
    email varchar(200) NULL
)
GO

CREATE TABLE Quotation_Detail (
    key_pk int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    key_fk int NULL,
    citmno int NULL,
    acitno int NULL,
    prtno varchar(50) NULL,
    bn varchar(100) NULL,
    maker varchar(100) NULL,
    model varchar(100) NULL,
    invdesc varchar(500) NULL,
    subdesc varchar(500) NULL,
    vndrcd varchar(50) NULL,
    qty decimal(18,2) NULL,
    rate decimal(18,2) NULL,
    amt decimal(18,2) NULL,
    amount decimal(18,2) NULL,
    dscrate decimal(18,2) NULL,
    dscr_p decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    ntamt decimal(18,2) NULL,
    line_warehouse int NULL,
    arrival_no int NULL,
    arrival_key int NULL
)
GO

CREATE TABLE Order_Master (
    key_pk int NOT NULL PRIMARY KEY,
    usrno__ int NULL,
    invtype varchar(20) NULL,
    clkdate datetime NULL,
    date datetime NULL,
    invoice_no int NULL,
    mrdminv_no varchar(50) NULL,
    acode char(34) NULL,
    c_code char(34) NULL,
    duedate datetime NULL,
    days int NULL,
    prtclar varchar(500) NULL,
    warehouse int NULL,
    amtgrs decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    dscr_p decimal(18,2) NULL,
    expmnininv decimal(18,2) NULL,
    courier decimal(18,2) NULL,
    o_chgs decimal(18,2) NULL,
    amtnet decimal(18,2) NULL,
    gstp decimal(18,2) NULL,
    gsta decimal(18,2) NULL,
    amtnetwgst decimal(18,2) NULL,
    itp decimal(18,2) NULL,
    ita decimal(18,2) NULL,
    na_w_itax decimal(18,2) NULL,
    ttlamtnet decimal(18,2) NULL,
    sglc varchar(50) NULL,
    citmno decimal(18,2) NULL,
    quotation_no int NULL,
    closed bit NULL,
    users int NULL,
    auth_by int NULL,
    collection decimal(18,2) NULL,
    balance decimal(18,2) NULL,
    marked bit NULL,
    vn_number varchar(50) NULL,
    reg_number varchar(50) NULL,
    name varchar(200) NULL,
    contactno varchar(50) NULL,
    email varchar(200) NULL
)
GO

CREATE TABLE Purchase_Order (
    key_pk int NOT NULL PRIMARY KEY,
    usrno__ int NULL,
    invtype varchar(20) NULL,
    clkdate datetime NULL,
    date datetime NULL,
    invoice_no int NULL,
    mrdminv_no varchar(50) NULL,
    acode char(34) NULL,
    c_code char(34) NULL,
    duedate datetime NULL,
    days int NULL,
    prtclar varchar(500) NULL,
    warehouse int NULL,
    amtgrs decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    dscr_p decimal(18,2) NULL,
    expmnininv decimal(18,2) NULL,
    courier decimal(18,2) NULL,
    o_chgs decimal(18,2) NULL,
    amtnet decimal(18,2) NULL,
    gstp decimal(18,2) NULL,
    gsta decimal(18,2) NULL,
    amtnetwgst decimal(18,2) NULL,
    itp decimal(18,2) NULL,
    ita decimal(18,2) NULL,
    na_w_itax decimal(18,2) NULL,
    ttlamtnet decimal(18,2) NULL,
    sglc varchar(50) NULL,
    citmno decimal(18,2) NULL,
    quotation_no int NULL,
    closed bit NULL,
    users int NULL,
    auth_by int NULL,
    collection decimal(18,2) NULL,
    balance decimal(18,2) NULL,
    marked bit NULL,
    vn_number varchar(50) NULL,
    reg_number varchar(50) NULL,
    name varchar(200) NULL,
    contactno varchar(50) NULL,
    email varchar(200) NULL
)
GO

CREATE TABLE Purchase_Order_Detail (
    key_pk int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    key_fk int NULL,
    citmno int NULL,
    acitno int NULL,
    prtno varchar(50) NULL,
    bn varchar(100) NULL,
    maker varchar(100) NULL,
    model varchar(100) NULL,
    invdesc varchar(500) NULL,
    subdesc varchar(500) NULL,
    vndrcd varchar(50) NULL,
    qty decimal(18,2) NULL,
    rate decimal(18,2) NULL,
    amt decimal(18,2) NULL,
    amount decimal(18,2) NULL,
    dscrate decimal(18,2) NULL,
    dscr_p decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    ntamt decimal(18,2) NULL,
    line_warehouse int NULL,
    arrival_no int NULL,
    arrival_key int NULL
)
GO

CREATE TABLE Arrivals_Master (
    key_pk int NOT NULL PRIMARY KEY,
    usrno__ int NULL,
    invtype varchar(20) NULL,
    clkdate datetime NULL,
    date datetime NULL,
    invoice_no int NULL,
    mrdminv_no varchar(50) NULL,
    acode char(34) NULL,
    c_code char(34) NULL,
    duedate datetime NULL,
    days int NULL,
    prtclar varchar(500) NULL,
    warehouse int NULL,
    amtgrs decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    dscr_p decimal(18,2) NULL,
    expmnininv decimal(18,2) NULL,
    courier decimal(18,2) NULL,
    o_chgs decimal(18,2) NULL,
    amtnet decimal(18,2) NULL,
    gstp decimal(18,2) NULL,
    gsta decimal(18,2) NULL,
    amtnetwgst decimal(18,2) NULL,
    itp decimal(18,2) NULL,
    ita decimal(18,2) NULL,
    na_w_itax decimal(18,2) NULL,
    ttlamtnet decimal(18,2) NULL,
    sglc varchar(50) NULL,
    citmno decimal(18,2) NULL,
    quotation_no int NULL,
    closed bit NULL,
    users int NULL,
    auth_by int NULL,
    collection decimal(18,2) NULL,
    balance decimal(18,2) NULL,
    marked bit NULL,
    vn_number varchar(50) NULL,
    reg_number varchar(50) NULL,
    name varchar(200) NULL,
    contactno varchar(50) NULL,
    email varchar(200) NULL
)
GO

CREATE TABLE Arrival_Detail (
    key_pk int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    key_fk int NULL,
    citmno int NULL,
    acitno int NULL,
    prtno varchar(50) NULL,
    bn varchar(100) NULL,
    maker varchar(100) NULL,
    model varchar(100) NULL,
    invdesc varchar(500) NULL,
    subdesc varchar(500) NULL,
    vndrcd varchar(50) NULL,
    qty decimal(18,2) NULL,
    rate decimal(18,2) NULL,
    amt decimal(18,2) NULL,
    amount decimal(18,2) NULL,
    dscrate decimal(18,2) NULL,
    dscr_p decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    ntamt decimal(18,2) NULL,
    line_warehouse int NULL,
    arrival_no int NULL,
    arrival_key int NULL
)
GO

-- order booking (IInventory_Order_*): inserted without Entry, read back with SCOPE_IDENTITY()
CREATE TABLE OrderMaster (
    Entry int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    zone int NULL,
    supervisor int NULL,
    saleman int NULL,
    town int NULL,
    customer int NULL,
    transport int NULL,
    warehouse int NULL,
    com decimal(18,2) NULL,
    amount decimal(18,2) NULL,
    remarks varchar(500) NULL,
    estatus varchar(10) NULL,
    edate datetime NULL,
    sysdate datetime NULL,
    freight decimal(18,2) NULL,
    extfreight decimal(18,2) NULL,
    bilty varchar(50) NULL,
    comamount decimal(18,2) NULL,
    posted int NULL,
    refno int NULL,
    entry2 int NULL,
    driver varchar(100) NULL,
    vehicle varchar(100) NULL,
    round decimal(18,2) NULL
)
GO

-- two uses under one (case-insensitive) name: the order-booking lines of OrderMaster (Mentry...)
-- and Order_Detail, the detail of the sales order Order_Master (key_fk...); qty and disc are shared
CREATE TABLE order_detail (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Mentry int NULL,
    pcode int NULL,
    bag int NULL,
    ucode int NULL,
    dozen int NULL,
    pcs_rate decimal(18,2) NULL,
    pcs_box decimal(18,2) NULL,
    unit varchar(20) NULL,
    scheme int NULL,
    targ int NULL,
    to_pcs decimal(18,2) NULL,
    urate decimal(18,2) NULL,
    sch_pcs int NULL,
    total_pcs int NULL,
    less decimal(18,2) NULL,
    com decimal(18,2) NULL,
    to_target decimal(18,2) NULL,
    key_fk int NULL,
    citmno int NULL,
    acitno int NULL,
    prtno varchar(50) NULL,
    bn varchar(100) NULL,
    maker varchar(100) NULL,
    model varchar(100) NULL,
    invdesc varchar(500) NULL,
    subdesc varchar(500) NULL,
    vndrcd varchar(50) NULL,
    qty decimal(18,2) NULL,
    rate decimal(18,2) NULL,
    amt decimal(18,2) NULL,
    amount decimal(18,2) NULL,
    dscrate decimal(18,2) NULL,
    dscr_p decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    ntamt decimal(18,2) NULL,
    line_warehouse int NULL,
    arrival_no int NULL,
    arrival_key int NULL
)
GO

-- stock transfer: the client names Stock_Transfer_Master / Stock_Transfer_Detail
CREATE TABLE Stock_Transfer_Master (
    key_pk int NOT NULL PRIMARY KEY,
    clkdate datetime NULL,
    date datetime NULL,
    invoice_no int NULL,
    mrdminv_no varchar(50) NULL,
    citmno decimal(18,2) NULL,
    remarks varchar(500) NULL
)
GO

CREATE TABLE Stock_Transfer_Detail (
    key_pk int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    key_fk int NULL,
    citmno int NULL,
    acitno int NULL,
    prtno varchar(50) NULL,
    bn varchar(100) NULL,
    invdesc varchar(500) NULL,
    tfq decimal(18,2) NULL,
    tflctncd int NULL,
    ttq decimal(18,2) NULL,
    ttlctncd int NULL,
    remarks varchar(500) NULL
)
GO

-- ---------------------------------------------------------------------------------------------
-- Tools (inventory): tools purchase Inventory_Master / Inventory_Detail, tools issue
-- Inventory_Issued / Inventory_Issued_Detail (both pairs named by the client), stock in inventory_stock
-- ---------------------------------------------------------------------------------------------

CREATE TABLE tool_category (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    code varchar(20) NULL,
    name varchar(100) NULL,
    active bit NULL
)
GO

CREATE TABLE tools (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    code varchar(20) NULL,
    part_no varchar(50) NULL,
    name varchar(200) NULL,
    op_qty decimal(18,2) NULL,
    cat int NULL,
    active bit NULL,
    rate decimal(18,2) NULL,
    amount decimal(18,2) NULL,
    edate datetime NULL
)
GO

CREATE TABLE employee_category (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    code varchar(20) NULL,
    Name varchar(100) NULL,
    active bit NULL
)
GO

CREATE TABLE employees (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    code varchar(20) NULL,
    name varchar(100) NULL,
    active bit NULL,
    cat int NULL,
    edate datetime NULL
)
GO

CREATE TABLE Inventory_Master (
    key_pk int NOT NULL PRIMARY KEY,
    usrno__ int NULL,
    invtype varchar(20) NULL,
    clkdate datetime NULL,
    date datetime NULL,
    invoice_no int NULL,
    mrdminv_no varchar(50) NULL,
    acode char(34) NULL,
    d_code char(34) NULL,
    c_code char(34) NULL,
    duedate datetime NULL,
    days int NULL,
    prtclar varchar(500) NULL,
    amtgrs decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    dscr_p decimal(18,2) NULL,
    expmnininv decimal(18,2) NULL,
    courier decimal(18,2) NULL,
    amtnet decimal(18,2) NULL,
    gstp decimal(18,2) NULL,
    gsta decimal(18,2) NULL,
    amtnetwgst decimal(18,2) NULL,
    itp decimal(18,2) NULL,
    ita decimal(18,2) NULL,
    na_w_itax decimal(18,2) NULL,
    ttlamtnet decimal(18,2) NULL,
    citmno decimal(18,2) NULL,
    users int NULL
)
GO

CREATE TABLE Inventory_Detail (
    key_pk int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    key_fk int NULL,
    citmno int NULL,
    acitno int NULL,
    prtno varchar(50) NULL,
    invdesc varchar(500) NULL,
    vndrcd varchar(50) NULL,
    qty decimal(18,2) NULL,
    rate decimal(18,2) NULL,
    amt decimal(18,2) NULL,
    dscrate decimal(18,2) NULL,
    dscr_p decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    ntamt decimal(18,2) NULL
)
GO

CREATE TABLE Inventory_Issued (
    key_pk int NOT NULL PRIMARY KEY,
    invoice_no int NULL,
    usrno__ int NULL,
    invtype varchar(20) NULL,
    clkdate datetime NULL,
    date datetime NULL,
    employee int NULL,
    prtclar varchar(500) NULL
)
GO

CREATE TABLE Inventory_Issued_Detail (
    key_pk int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    key_fk int NULL,
    citmno int NULL,
    acitno int NULL,
    prtno varchar(50) NULL,
    invdesc varchar(500) NULL,
    issued_qty decimal(18,2) NULL,
    return_qty decimal(18,2) NULL,
    loss_qty decimal(18,2) NULL,
    balance_qty decimal(18,2) NULL
)
GO

CREATE TABLE inventory_stock (
    pidno int NULL,
    cidno int NULL,
    edate datetime NULL,
    refno int NULL,
    estatus varchar(10) NULL,
    product int NULL,
    description varchar(500) NULL,
    rec decimal(18,2) NULL,
    iss decimal(18,2) NULL,
    damage decimal(18,2) NULL,
    employees int NULL,
    rate decimal(18,2) NULL,
    gross_amount decimal(18,2) NULL,
    disc_rate decimal(18,2) NULL,
    disc_p decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    net_amount decimal(18,2) NULL,
    acode char(34) NULL
)
GO

-- ---------------------------------------------------------------------------------------------
-- Vehicles and inspections. Named by the client: inspection sales invoice Inspection_Invoice_Master /
-- Inspection_Invoice_Detail; inspection purchase Inspection_Purchase_Invoice_Master / _Detail;
-- inspection purchase return Inspection_Purchase_Return_Invoice_Master / _Detail (with their
-- _Detail_Party tables); inspection orders Inspection_Orders_Master / Inspection_Order_Detail.
-- ---------------------------------------------------------------------------------------------

-- code is computed by the code (max+1)
CREATE TABLE vehicle (
    code int NOT NULL PRIMARY KEY,
    vin varchar(50) NULL,
    maker varchar(50) NULL,
    model varchar(50) NULL,
    colour varchar(30) NULL,
    mileage decimal(18,2) NULL,
    fuel_type varchar(20) NULL,
    years int NULL,
    engno varchar(50) NULL,
    regno varchar(30) NULL,
    edate datetime NULL,
    name varchar(200) NULL,
    phone varchar(50) NULL,
    mobile varchar(50) NULL,
    addres varchar(300) NULL,
    transmission varchar(20) NULL
)
GO

CREATE TABLE inspection_category (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    code varchar(20) NULL,
    name varchar(100) NULL,
    active bit NULL
)
GO

CREATE TABLE inspection_parameter (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    code varchar(20) NULL,
    name varchar(100) NULL,
    active bit NULL,
    cat int NULL,
    edate datetime NULL
)
GO

CREATE TABLE inspection_parameter_type (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    code varchar(20) NULL,
    Name varchar(100) NULL,
    active bit NULL
)
GO

CREATE TABLE inspection_parameter_op (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    parameter int NULL,
    ptype int NULL
)
GO

-- single row: UPDATE without WHERE, inserted when empty
CREATE TABLE inspection_charges (
    charges decimal(18,2) NULL
)
GO

-- Inspection_Insert reads SCOPE_IDENTITY(); vno is max+1
CREATE TABLE inspection_master (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    vno int NULL,
    reg_no varchar(30) NULL,
    model varchar(50) NULL,
    mileage decimal(18,2) NULL,
    chasis_no varchar(50) NULL,
    colour varchar(30) NULL,
    make varchar(50) NULL,
    fuel_type varchar(20) NULL,
    variant varchar(50) NULL,
    years int NULL,
    tr_type varchar(20) NULL,
    eng_no varchar(50) NULL,
    ins_date datetime NULL,
    charges decimal(18,2) NULL,
    paid decimal(18,2) NULL,
    balance decimal(18,2) NULL,
    customer varchar(200) NULL,
    contactno varchar(50) NULL,
    comments varchar(max) NULL,
    acode char(34) NULL,
    itype varchar(20) NULL,
    stats int NULL,
    pay_date datetime NULL,
    ent_no int NULL,
    created_by varchar(100) NULL
)
GO

-- inpection_parameter is spelled so everywhere in the code
CREATE TABLE inspection_detail (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    pidno int NULL,
    inspection_master int NULL,
    inpection_parameter int NULL,
    istatus varchar(50) NULL,
    remarks varchar(500) NULL
)
GO

CREATE TABLE inspection_images (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    inspection_id int NULL,
    url varchar(500) NULL,
    name varchar(200) NULL
)
GO

CREATE TABLE Inspection_Invoice_Master (
    key_pk int NOT NULL PRIMARY KEY,
    userno int NULL,
    inv_type varchar(20) NULL,
    clkdate datetime NULL,
    date datetime NULL,
    invoice_no int NULL,
    acode char(34) NULL,
    c_code char(34) NULL,
    duedate datetime NULL,
    days int NULL,
    prtclar varchar(500) NULL,
    total_pu decimal(18,2) NULL,
    total_profit_per decimal(18,2) NULL,
    total_profit decimal(18,2) NULL,
    amtgrs decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    dscr_p decimal(18,2) NULL,
    expmnininv decimal(18,2) NULL,
    courier decimal(18,2) NULL,
    total_labour_per decimal(18,2) NULL,
    total_labour decimal(18,2) NULL,
    amtnet decimal(18,2) NULL,
    gstp decimal(18,2) NULL,
    gsta decimal(18,2) NULL,
    amtnetwgst decimal(18,2) NULL,
    itp decimal(18,2) NULL,
    ita decimal(18,2) NULL,
    na_w_itax decimal(18,2) NULL,
    ttlamtnet decimal(18,2) NULL,
    citmno decimal(18,2) NULL,
    users int NULL,
    inspection_id int NULL,
    ent_no int NULL
)
GO

CREATE TABLE Inspection_Invoice_Detail (
    key_pk int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    key_fk int NULL,
    acitno int NULL,
    prtno varchar(50) NULL,
    bn varchar(100) NULL,
    invdesc varchar(500) NULL,
    unit varchar(20) NULL,
    purchase_rate decimal(18,2) NULL,
    qty decimal(18,2) NULL,
    rate decimal(18,2) NULL,
    amount decimal(18,2) NULL,
    profit_per decimal(18,2) NULL,
    profit decimal(18,2) NULL,
    labour_per decimal(18,2) NULL,
    labour decimal(18,2) NULL,
    line_total decimal(18,2) NULL,
    return_qty decimal(18,2) NULL,
    inspection_id int NULL
)
GO

CREATE TABLE inspection_invoice_labour (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    key_fk int NULL,
    descr varchar(500) NULL,
    amount decimal(18,2) NULL,
    insp_id int NULL
)
GO

CREATE TABLE Inspection_Purchase_Invoice_Master (
    key_pk int NOT NULL PRIMARY KEY,
    clkdate datetime NULL,
    date datetime NULL,
    invoice_no int NULL,
    prtclar varchar(500) NULL,
    citmno decimal(18,2) NULL,
    userno int NULL,
    amtgrs decimal(18,2) NULL,
    inspection_id int NULL,
    ent_no int NULL
)
GO

CREATE TABLE Inspection_Purchase_Invoice_Detail (
    key_pk int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    key_fk int NULL,
    acode char(34) NULL,
    c_code char(34) NULL,
    acitno int NULL,
    prtno varchar(50) NULL,
    bn varchar(100) NULL,
    invdesc varchar(500) NULL,
    qty decimal(18,2) NULL,
    rate decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    disc_rate decimal(18,2) NULL,
    amount decimal(18,2) NULL,
    inspection_id int NULL
)
GO

CREATE TABLE Inspection_Purchase_Invoice_Detail_Party (
    key_pk int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    key_fk int NULL,
    acode char(34) NULL,
    gross decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    disc_per decimal(18,2) NULL,
    net_amount decimal(18,2) NULL
)
GO

CREATE TABLE Inspection_Purchase_Return_Invoice_Master (
    key_pk int NOT NULL PRIMARY KEY,
    clkdate datetime NULL,
    date datetime NULL,
    invoice_no int NULL,
    prtclar varchar(500) NULL,
    citmno decimal(18,2) NULL,
    userno int NULL,
    amtgrs decimal(18,2) NULL,
    inspection_id int NULL,
    ent_no int NULL
)
GO

CREATE TABLE Inspection_Purchase_Return_Invoice_Detail (
    key_pk int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    key_fk int NULL,
    acode char(34) NULL,
    c_code char(34) NULL,
    acitno int NULL,
    prtno varchar(50) NULL,
    bn varchar(100) NULL,
    invdesc varchar(500) NULL,
    qty decimal(18,2) NULL,
    rate decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    disc_rate decimal(18,2) NULL,
    amount decimal(18,2) NULL,
    inspection_id int NULL
)
GO

CREATE TABLE Inspection_Purchase_Return_Invoice_Detail_Party (
    key_pk int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    key_fk int NULL,
    acode char(34) NULL,
    gross decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    disc_per decimal(18,2) NULL,
    net_amount decimal(18,2) NULL
)
GO

CREATE TABLE Inspection_Orders_Master (
    key_pk int NOT NULL PRIMARY KEY,
    clkdate datetime NULL,
    date datetime NULL,
    invoice_no int NULL,
    prtclar varchar(500) NULL,
    citmno decimal(18,2) NULL,
    users int NULL,
    total_pu decimal(18,2) NULL,
    total_profit_per decimal(18,2) NULL,
    total_profit decimal(18,2) NULL,
    amtgrs decimal(18,2) NULL,
    disc decimal(18,2) NULL,
    dscr_p decimal(18,2) NULL,
    expmnininv decimal(18,2) NULL,
    courier decimal(18,2) NULL,
    amtnet decimal(18,2) NULL,
    gstp decimal(18,2) NULL,
    gsta decimal(18,2) NULL,
    amtnetwgst decimal(18,2) NULL,
    itp decimal(18,2) NULL,
    ita decimal(18,2) NULL,
    na_w_itax decimal(18,2) NULL,
    ttlamtnet decimal(18,2) NULL,
    total_labour_per decimal(18,2) NULL,
    total_labour decimal(18,2) NULL,
    inspection_id int NULL,
    closed bit NULL
)
GO

-- no return_qty column: the SI query adds a computed return_qty
CREATE TABLE Inspection_Order_Detail (
    key_pk int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    key_fk int NULL,
    acitno int NULL,
    prtno varchar(50) NULL,
    bn varchar(100) NULL,
    invdesc varchar(500) NULL,
    unit varchar(20) NULL,
    qty decimal(18,2) NULL,
    pu_rate decimal(18,2) NULL,
    pu_amount decimal(18,2) NULL,
    sa_rate decimal(18,2) NULL,
    sa_amount decimal(18,2) NULL,
    labour_per decimal(18,2) NULL,
    labour_amount decimal(18,2) NULL,
    profit_per decimal(18,2) NULL,
    profit decimal(18,2) NULL,
    line_total decimal(18,2) NULL,
    inspection_id int NULL,
    itype varchar(20) NULL,
    cat_id int NULL,
    approved_by int NULL,
    approved_date datetime NULL,
    req_by int NULL,
    req_date date NULL
)
GO

-- ---------------------------------------------------------------------------------------------
-- Order booking (distribution): towns, salesmen, rate lists, products, transport
-- ---------------------------------------------------------------------------------------------

CREATE TABLE SUPERVISOR (
    CODE int NOT NULL PRIMARY KEY,
    NAME varchar(100) NULL,
    City int NULL,
    active bit NULL
)
GO

CREATE TABLE SO (
    CODE int NOT NULL PRIMARY KEY,
    NAME varchar(100) NULL,
    SUPERVISOR int NULL,
    active bit NULL
)
GO

CREATE TABLE TOWN (
    CODE int NOT NULL PRIMARY KEY,
    NAME varchar(100) NULL,
    ACTIVE bit NULL
)
GO

CREATE TABLE TRANSPORT (
    CODE int NOT NULL PRIMARY KEY,
    NAME varchar(100) NULL
)
GO

CREATE TABLE TRANS_PROFILE (
    TRANS_CODE int NULL,
    TOWN_CODE int NULL,
    SIZE int NULL,
    RATE decimal(18,2) NULL
)
GO

CREATE TABLE RATELIST (
    CODE int NOT NULL PRIMARY KEY
)
GO

CREATE TABLE RATEDETAIL (
    RateList int NULL,
    PCODE int NULL,
    Units int NULL,
    Pcs int NULL,
    rate decimal(18,2) NULL,
    TO_RATE decimal(18,2) NULL,
    TARG int NULL,
    Discount decimal(18,2) NULL,
    SCHEME int NULL,
    com decimal(18,2) NULL,
    to_target decimal(18,2) NULL
)
GO

CREATE TABLE PRODUCT (
    CODE int NOT NULL PRIMARY KEY,
    NAME varchar(100) NULL,
    UNIT varchar(20) NULL,
    QTY int NULL,
    TYPE int NULL
)
GO

-- only `DELETE FROM ADDRES where id=` (COA delete of the order-booking accounts)
CREATE TABLE ADDRES (
    id int NULL
)
GO
-- ---------------------------------------------------------------------------------------------
-- Functions
-- ---------------------------------------------------------------------------------------------

-- AC_LEDGER(code): the ledger lines of one account, for the Ledger operation:
--   select l.* from AC_LEDGER(<int>) as l left join Notes n on l.type=estatus and l.Ref=n.refno
--   where CAST(edate AS DATE) between @from and @to
-- The operation takes an int: the account's acode (List_Accounts returns it), or, for accounts
-- without acode, its idno (what AddAc returns). balance runs over all the account's lines, so that
-- a filtered period still shows the true balance.
CREATE FUNCTION dbo.AC_LEDGER(@code int)
RETURNS TABLE
AS
RETURN (
    SELECT l.id,
           l.edate,
           l.entryno,
           l.type,
           l.ref AS Ref,
           l.mrd,
           l.description,
           l.details,
           CASE WHEN l.d_acode = a.code THEN l.d_amt END AS debit,
           CASE WHEN l.c_acode = a.code THEN l.c_amt END AS credit,
           SUM(CASE WHEN l.d_acode = a.code THEN ISNULL(l.d_amt, 0) ELSE 0 END
             - CASE WHEN l.c_acode = a.code THEN ISNULL(l.c_amt, 0) ELSE 0 END)
               OVER (PARTITION BY a.code ORDER BY l.edate, l.id) AS balance,
           l.pidno,
           a.code AS acode,
           a.title
    FROM Ledger l
    INNER JOIN ac a ON (l.d_acode = a.code OR l.c_acode = a.code)
    WHERE a.acode = @code OR (a.acode IS NULL AND a.idno = @code)
)
GO

-- NameOfMonth(from, to): one row per month from the month of @from to the month of @to, Name being
-- the period 'YYYYMM' (Transaction_Detail joins it to YEAR(edate)*100+MONTH(edate) kept in char(6)).
-- Covers up to 1000 months.
CREATE FUNCTION dbo.NameOfMonth(@from datetime, @to datetime)
RETURNS TABLE
AS
RETURN (
    SELECT CAST((m.k / 12) * 100 + (m.k % 12) + 1 AS char(6)) AS Name,
           m.k / 12 AS YearNo,
           (m.k % 12) + 1 AS MonthNo
    FROM (SELECT YEAR(@from) * 12 + MONTH(@from) - 1 + d0.n + 10 * d1.n + 100 * d2.n AS k
          FROM (VALUES (0), (1), (2), (3), (4), (5), (6), (7), (8), (9)) AS d0(n)
          CROSS JOIN (VALUES (0), (1), (2), (3), (4), (5), (6), (7), (8), (9)) AS d1(n)
          CROSS JOIN (VALUES (0), (1), (2), (3), (4), (5), (6), (7), (8), (9)) AS d2(n)) AS m
    WHERE m.k <= YEAR(@to) * 12 + MONTH(@to) - 1
)
GO

-- ---------------------------------------------------------------------------------------------
-- Rows the code expects and has no operation to create
-- ---------------------------------------------------------------------------------------------

-- The one company row, at the version that update() ends with, so that no migration runs.
INSERT INTO companysetup (name, address, contactno, stregno, ntnno, yearstart, yearend,
                          image_saving, doc_db, cash_in_hnd, image_base_url, notify, app_version)
VALUES ('Auto Workshop', 'Main Road', '0000-0000000', '', '', '2026-07-01', '2027-06-30',
        '', '', NULL, '', '', '1.11')
GO

-- The module rows that update() adds on its way to 1.9.
INSERT INTO MODULE (MODULE_TYPE, MODULE_NAME, MODULE_DESC, PARENT_MODULE) VALUES ('hoc', 'Head Of Customer', '', NULL)
GO
INSERT INTO MODULE (MODULE_TYPE, MODULE_NAME, MODULE_DESC, PARENT_MODULE) VALUES ('hos', 'Head Of Supplier', '', NULL)
GO
INSERT INTO MODULE (MODULE_TYPE, MODULE_NAME, MODULE_DESC, PARENT_MODULE) VALUES ('kpt_place', 'Kept Place For Items', '', NULL)
GO
