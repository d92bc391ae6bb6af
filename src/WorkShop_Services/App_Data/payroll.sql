-- payroll: the payroll database (catalog of the connection string `payroll_cs`), opened by the
-- PayRoll_* operations. Plain T-SQL, batches separated by GO, run once on a new empty database.
-- No seed rows: every list is filled through PayRoll_IList_Json_Insert.

-- The five code/name lists. code is '0001', '0002'... computed by the code as
-- max(cast(code as int))+1 and zero-padded, so it must hold numeric text.
CREATE TABLE designation_list (
    code varchar(4) NOT NULL PRIMARY KEY,
    name varchar(100) NULL
)
GO

CREATE TABLE department (
    code varchar(4) NOT NULL PRIMARY KEY,
    name varchar(100) NULL
)
GO

CREATE TABLE qualification_list (
    code varchar(4) NOT NULL PRIMARY KEY,
    name varchar(100) NULL
)
GO

CREATE TABLE employee_type_list (
    code varchar(4) NOT NULL PRIMARY KEY,
    name varchar(100) NULL
)
GO

CREATE TABLE fsettle (
    code varchar(4) NOT NULL PRIMARY KEY,
    name varchar(100) NULL
)
GO

-- Shifts. The times are text ('09:00'): the code concatenates them with + in SQL.
CREATE TABLE shifts_list (
    code varchar(4) NOT NULL PRIMARY KEY,
    name varchar(100) NULL,
    shift_start_time varchar(10) NULL,
    shift_end_time varchar(10) NULL,
    latetime_start varchar(10) NULL,
    overtime_start varchar(10) NULL,
    early_go_time varchar(10) NULL,
    duty_working_hrs decimal(18,2) NULL,
    half_day_start varchar(10) NULL,
    half_day_end varchar(10) NULL
)
GO

-- Employees. ecode is '14-001', '14-002'... computed by the code; department, designation, etype,
-- shift and qualification hold the codes of the lists above.
CREATE TABLE employee (
    ecode varchar(10) NOT NULL PRIMARY KEY,
    name varchar(200) NULL,
    department varchar(4) NULL,
    designation varchar(4) NULL,
    etype varchar(4) NULL,
    gender varchar(10) NULL,
    shift varchar(4) NULL,
    app_date datetime NULL,
    date_of_birth datetime NULL,
    disch_date datetime NULL,
    address varchar(500) NULL,
    cnic varchar(20) NULL,
    qualification varchar(4) NULL,
    contact_no varchar(50) NULL,
    mobile_no varchar(50) NULL,
    marital_status varchar(20) NULL,
    language varchar(50) NULL,
    age varchar(10) NULL,
    blood_group varchar(10) NULL,
    eobino varchar(50) NULL,
    ntnno varchar(50) NULL,
    religion varchar(50) NULL,
    nationality varchar(50) NULL,
    vname varchar(200) NULL,
    replacement_of varchar(200) NULL,
    bank_name varchar(100) NULL,
    bank_ac_no varchar(50) NULL,
    bank_branch varchar(100) NULL,
    permanent_date datetime NULL,
    pcard_mno varchar(50) NULL,
    emp_category varchar(50) NULL,
    sbasic decimal(18,2) NULL,
    shr decimal(18,2) NULL,
    sconvey decimal(18,2) NULL,
    smedical decimal(18,2) NULL,
    sutility decimal(18,2) NULL,
    sothers decimal(18,2) NULL,
    salary decimal(18,2) NULL,
    pay_mode varchar(20) NULL,
    allow_overtime bit NULL,
    overtime_perhour decimal(18,2) NULL,
    allow_late bit NULL,
    allow_90_min_late decimal(18,2) NULL,
    late_deduct bit NULL,
    late_deduct_days decimal(18,2) NULL,
    employee_not_active bit NULL
)
GO

-- Attendance: read by "getatt" (latest row of an employee on a date, by idno) and deleted with the
-- employee; no operation writes it.
CREATE TABLE Attendance (
    idno int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ecode varchar(10) NULL,
    attdate datetime NULL
)
GO

-- Accounts as the payroll operations see them: PayRoll_IList_Json_Update "COA" renames by ac_no.
CREATE TABLE AC (
    ac_no varchar(50) NULL,
    Title varchar(300) NULL,
    name_urdu nvarchar(200) NULL
)
GO

-- Cities: PayRoll_IList_Delete("city", id) deletes by idno.
CREATE TABLE city (
    idno int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    code varchar(20) NULL,
    name varchar(100) NULL
)
GO
