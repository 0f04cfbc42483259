CREATE TABLE AccountInfo (
    AccountNo varchar(50) NOT NULL PRIMARY KEY,
    AccountPwd varchar(50) NOT NULL,
    AccountName nvarchar(100) NULL,
    CustomerCount int NOT NULL,
    DBServer varchar(100) NULL,
    DBName varchar(100) NULL,
    DBUser varchar(100) NULL,
    DBPwd varchar(100) NULL,
    CNString varchar(1000) NULL,
    ProviderName varchar(50) NULL,
    Remark nvarchar(1000) NULL,
    BeginDate datetime NULL,
    EndDate datetime NULL
);

CREATE TABLE UseLog (
    AccountNo varchar(50) NOT NULL,
    IP varchar(50) NOT NULL,
    UseDate datetime NOT NULL,
    UserNo varchar(50) NULL,
    UserNa nvarchar(100) NULL,
    Customer_ID varchar(50) NULL,
    Abbrev nvarchar(100) NULL
);
