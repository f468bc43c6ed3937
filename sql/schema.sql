-- The central database's two tables, in T-SQL that SQLite's sqlite3 also runs.

-- One row per classification type (ContentType) found in a file.
CREATE TABLE [tblOneDriveSensitiveData] (
    [ProfileId] INT NOT NULL,
    [CentralAdminURL] NVARCHAR(2000),
    [SiteCollectionURL] NVARCHAR(2000),
    [WebURL] NVARCHAR(2000),
    [ListName] NVARCHAR(255),
    [ListItemId] INT,
    [ListItemName] NVARCHAR(400),
    [AbsolutePath] NVARCHAR(2000) NOT NULL,
    [ObjectType] NVARCHAR(50),
    [ObjectName] NVARCHAR(400),
    [ContentType] NVARCHAR(255),
    [ClassificationType] NVARCHAR(4000),
    [RiskLevel] BIGINT,
    [MonetaryValue] BIGINT,
    [Count] BIGINT,
    [Compliance] NVARCHAR(4000)
);

-- One row per item that could not be reclassified (RCOD) or declassified (DCOD).
CREATE TABLE [tblODErrorInfo] (
    [ProfileId] INT,
    [CentralAdminURL] NVARCHAR(2000),
    [ClassifierType] NVARCHAR(10),
    [AgentServer] NVARCHAR(255),
    [AbsolutePath] NVARCHAR(2000),
    [ListItemName] NVARCHAR(400),
    [ListItemId] INT,
    [SiteCollectionURL] NVARCHAR(2000),
    [WebURL] NVARCHAR(2000),
    [ListName] NVARCHAR(255),
    [ObjectType] NVARCHAR(50),
    [ObjectName] NVARCHAR(400),
    [ErrorMessage] NVARCHAR(4000),
    [ErrorTime] NVARCHAR(19),
    [Criticality] NVARCHAR(10)
);
