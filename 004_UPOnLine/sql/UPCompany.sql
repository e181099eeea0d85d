-- Company database schema of UP_OnLine (SQL Server): the jobs, tasks, requests, notifies and locks of one company, only the
-- columns that UP_OnLine's web methods and the request service name.
CREATE TABLE [dbo].[UP_Jobs] (
    [Job] nvarchar(64) NOT NULL,
    [Description] nvarchar(256) NULL,
    CONSTRAINT [PK_UP_Jobs] PRIMARY KEY CLUSTERED ([Job] ASC)
)
GO
CREATE TABLE [dbo].[UP_Tasks] (
    [Task] nvarchar(64) NOT NULL,
    [Login] nvarchar(64) NOT NULL,
    [Description] nvarchar(256) NULL,
    [Job] nvarchar(64) NOT NULL,
    [Parameters] nvarchar(max) NULL,
    CONSTRAINT [PK_UP_Tasks] PRIMARY KEY CLUSTERED ([Task] ASC)
)
GO
-- A request is due at RunAt (at once when NULL) while its Status is 0; the request service executes it and writes
-- Status (1 executed, 2 failed) and Log.
CREATE TABLE [dbo].[UP_Requests] (
    [RequestGUID] varchar(36) NOT NULL,
    [RequestDate] datetime NOT NULL,
    [Login] nvarchar(64) NOT NULL,
    [Description] nvarchar(256) NULL,
    [Job] nvarchar(64) NOT NULL,
    [Task] nvarchar(64) NULL,
    [Flt_UseDefault] bit NOT NULL CONSTRAINT [DF_UP_Requests_Flt_UseDefault] DEFAULT ((1)),
    [Flt_ViewNameLike] nvarchar(256) NULL,
    [Flt_FromCategory] nvarchar(64) NULL,
    [Flt_ToCategory] nvarchar(64) NULL,
    [Flt_FromUniqueID] nvarchar(64) NULL,
    [Flt_ToUniqueId] nvarchar(64) NULL,
    [Flt_ReferenceLike] nvarchar(256) NULL,
    [Set_UseDefault] bit NOT NULL CONSTRAINT [DF_UP_Requests_Set_UseDefault] DEFAULT ((1)),
    [Set_HideExistingDocuments] bit NOT NULL CONSTRAINT [DF_UP_Requests_Set_HideExistingDocuments] DEFAULT ((0)),
    [Set_SkipExistingDocuments] bit NOT NULL CONSTRAINT [DF_UP_Requests_Set_SkipExistingDocuments] DEFAULT ((0)),
    [Set_UpdateExistingDocuments] bit NOT NULL CONSTRAINT [DF_UP_Requests_Set_UpdateExistingDocuments] DEFAULT ((0)),
    [Set_ShowHiddenDocuments] bit NOT NULL CONSTRAINT [DF_UP_Requests_Set_ShowHiddenDocuments] DEFAULT ((0)),
    [Set_MaxRecords] int NOT NULL CONSTRAINT [DF_UP_Requests_Set_MaxRecords] DEFAULT ((0)),
    [Set_ContinuousRun] bit NOT NULL CONSTRAINT [DF_UP_Requests_Set_ContinuousRun] DEFAULT ((0)),
    [Parameters] nvarchar(max) NULL,
    [AuxParameters] nvarchar(max) NULL,
    [RunAt] datetime NULL,
    [Status] smallint NOT NULL CONSTRAINT [DF_UP_Requests_Status] DEFAULT ((0)),
    [Log] nvarchar(max) NULL,
    CONSTRAINT [PK_UP_Requests] PRIMARY KEY CLUSTERED ([RequestGUID] ASC, [RequestDate] ASC)
)
GO
CREATE TABLE [dbo].[UP_Notifies] (
    [NotifyGUID] varchar(36) NOT NULL,
    [NotifyDate] datetime NOT NULL,
    [Login] nvarchar(64) NOT NULL,
    [Description] nvarchar(1024) NULL,
    CONSTRAINT [PK_UP_Notifies] PRIMARY KEY CLUSTERED ([Login] ASC, [NotifyDate] ASC, [NotifyGUID] ASC)
)
GO
-- A record that the request service holds while it executes it: the table and key, and the user, login, TB server,
-- application and instance of the service that hold it.
CREATE TABLE [dbo].[UP_Locks] (
    [TableName] nvarchar(64) NOT NULL,
    [LockKey] nvarchar(128) NOT NULL,
    [Login] nvarchar(64) NOT NULL,
    [LoginKey] varchar(64) NOT NULL,
    [Server] nvarchar(64) NULL,
    [Application] nvarchar(64) NULL,
    [Instance] varchar(36) NULL,
    CONSTRAINT [PK_UP_Locks] PRIMARY KEY CLUSTERED ([TableName] ASC, [LockKey] ASC)
)
GO
