-- The table Import_Accounts fills (TableName), in SQL that both SQL Server and SQLite take.
CREATE TABLE Accounts (
    AccountId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    AccountCode NVARCHAR(50),
    Description NVARCHAR(255),
    Detail NVARCHAR(255),
    PortalId UNIQUEIDENTIFIER
);
