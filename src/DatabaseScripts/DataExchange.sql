-- The DataExchange database: tables and procedures of the schedulers and tasks.
-- Written in the T-SQL that SQLite also reads, so that it serves SQL Server and its stand-in.
CREATE TABLE DETasks (
    ID INT NOT NULL PRIMARY KEY,
    Name NVARCHAR(100) NOT NULL,
    ProcedureName NVARCHAR(128) NOT NULL,
    IsRunOnce INT NOT NULL DEFAULT 0,
    ElapseTime INT NOT NULL DEFAULT 60,
    ElapseExceptionTime INT NOT NULL DEFAULT 60,
    StartTime DATETIME NULL,
    ExclusiveExecutionMode BIT NOT NULL DEFAULT 0,
    StatusID INT NOT NULL DEFAULT 0,
    LastRun DATETIME NULL
)
GO
CREATE TABLE DESites (
    ID INT NOT NULL PRIMARY KEY,
    Name NVARCHAR(100) NOT NULL
)
GO
CREATE TABLE DETransports (
    ID INT NOT NULL PRIMARY KEY,
    SiteID INT NOT NULL,
    Name NVARCHAR(100) NOT NULL
)
GO
CREATE TABLE DEChangesHistory (
    ID INT NOT NULL PRIMARY KEY,
    TableName NVARCHAR(128) NOT NULL,
    RowID INT NOT NULL,
    Committed BIT NOT NULL DEFAULT 0
)
GO
CREATE TABLE DEChangesHistoryArchive (
    ID INT NOT NULL PRIMARY KEY,
    TableName NVARCHAR(128) NOT NULL,
    RowID INT NOT NULL,
    Committed BIT NOT NULL
)
GO
CREATE TABLE DECrossRefs (
    SiteID INT NOT NULL,
    TableName NVARCHAR(128) NOT NULL,
    LocalID INT NOT NULL,
    RemoteID INT NOT NULL
)
GO
CREATE TABLE DEPacketsLabels (
    TableName NVARCHAR(128) NOT NULL,
    MaxID INT NOT NULL,
    MinID INT NOT NULL,
    Created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
)
GO
CREATE PROCEDURE sp_DEMoveCommittedChangesHistory
AS
INSERT INTO DEChangesHistoryArchive (ID, TableName, RowID, Committed)
    SELECT ID, TableName, RowID, Committed FROM DEChangesHistory WHERE Committed = 1;
DELETE FROM DEChangesHistory WHERE Committed = 1 AND ID IN (SELECT ID FROM DEChangesHistoryArchive);
GO
CREATE PROCEDURE sp_DECleanupCrossRefs
AS
DELETE FROM DECrossRefs WHERE SiteID NOT IN (SELECT ID FROM DESites);
GO
CREATE PROCEDURE sp_DECreatePacketsLabel @TableName NVARCHAR(128), @MaxID INT, @MinID INT
AS
INSERT INTO DEPacketsLabels (TableName, MaxID, MinID) VALUES (@TableName, @MaxID, @MinID);
GO
CREATE PROCEDURE sp_DESetTaskStatus @TaskID INT, @StatusID INT, @LastRun DATETIME
AS
UPDATE DETasks SET StatusID = @StatusID, LastRun = @LastRun WHERE ID = @TaskID;
GO
