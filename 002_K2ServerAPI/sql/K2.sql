-- K2 database schema (SQL Server): only the tables and columns that K2_ServerAPI's SQL reads or writes.
CREATE TABLE [dbo].[EB_Configurations] (
    [ConfigurationGUID] varchar(36) NOT NULL,
    [NFS] char(1) NOT NULL CONSTRAINT [DF_EB_Configurations_NFS] DEFAULT ('0'),
    [MaxHosts] smallint NOT NULL CONSTRAINT [DF_EB_Configurations_MaxHosts] DEFAULT ((0)),
    [MaxCompanies] smallint NOT NULL CONSTRAINT [DF_EB_Configurations_MaxCompanies] DEFAULT ((0)),
    [MaxUsers] smallint NOT NULL CONSTRAINT [DF_EB_Configurations_MaxUsers] DEFAULT ((0)),
    [ConfigurationValidityMinH] smallint NOT NULL CONSTRAINT [DF_EB_Configurations_ValidityMinH] DEFAULT ((150)),
    [ConfigurationValidityMaxH] smallint NOT NULL CONSTRAINT [DF_EB_Configurations_ValidityMaxH] DEFAULT ((350)),
    [IsDisabled] char(1) NOT NULL CONSTRAINT [DF_EB_Configurations_IsDisabled] DEFAULT ('0'),
    [DisableReason] nvarchar(256) NULL,
    [WebInstance] varchar(64) NULL,
    [WebSubscription] varchar(64) NULL,
    [WebCustomer] varchar(12) NULL,
    [WebDealer] varchar(12) NULL,
    [PingService] varchar(32) NULL,
    [TBCreated] datetime NOT NULL CONSTRAINT [DF_EB_Configurations_TBCreated] DEFAULT (getdate()),
    [TBModified] datetime NOT NULL CONSTRAINT [DF_EB_Configurations_TBModified] DEFAULT (getdate()),
    [TBCreatedID] int NOT NULL CONSTRAINT [DF_EB_Configurations_TBCreatedID] DEFAULT ((0)),
    [TBModifiedID] int NOT NULL CONSTRAINT [DF_EB_Configurations_TBModifiedID] DEFAULT ((0)),
    CONSTRAINT [PK_EB_Configurations] PRIMARY KEY CLUSTERED ([ConfigurationGUID] ASC)
)
GO
CREATE TABLE [dbo].[EB_Serials] (
    [Serial] varchar(64) NOT NULL,
    [ConfigurationGUID] varchar(36) NULL,
    [PingDate] datetime NULL,
    [TBModified] datetime NOT NULL CONSTRAINT [DF_EB_Serials_TBModified] DEFAULT (getdate()),
    [TBModifiedID] int NOT NULL CONSTRAINT [DF_EB_Serials_TBModifiedID] DEFAULT ((0)),
    CONSTRAINT [PK_EB_Serials] PRIMARY KEY CLUSTERED ([Serial] ASC)
)
GO
CREATE TABLE [dbo].[EB_ConfigurationsInformations] (
    [ConfigurationGUID] varchar(36) NOT NULL,
    [EnableDate] datetime NOT NULL,
    [Name] varchar(64) NOT NULL,
    [Value] nvarchar(1024) NULL,
    [DisableDate] datetime NULL,
    [PingDate] datetime NULL,
    [TBCreated] datetime NOT NULL CONSTRAINT [DF_EB_ConfigurationsInformations_TBCreated] DEFAULT (getdate()),
    [TBModified] datetime NOT NULL CONSTRAINT [DF_EB_ConfigurationsInformations_TBModified] DEFAULT (getdate()),
    [TBCreatedID] int NOT NULL CONSTRAINT [DF_EB_ConfigurationsInformations_TBCreatedID] DEFAULT ((0)),
    [TBModifiedID] int NOT NULL CONSTRAINT [DF_EB_ConfigurationsInformations_TBModifiedID] DEFAULT ((0))
)
GO
CREATE TABLE [dbo].[EB_ConfigurationsWebFragments] (
    [ConfigurationGUID] varchar(36) NOT NULL,
    [WebFragment] varchar(128) NOT NULL,
    [DisableDate] datetime NULL,
    [PingDate] datetime NULL,
    [TBModified] datetime NOT NULL CONSTRAINT [DF_EB_ConfigurationsWebFragments_TBModified] DEFAULT (getdate()),
    [TBModifiedID] int NOT NULL CONSTRAINT [DF_EB_ConfigurationsWebFragments_TBModifiedID] DEFAULT ((0))
)
GO
CREATE TABLE [dbo].[EB_ConfigurationsHosts] (
    [ConfigurationGUID] varchar(36) NOT NULL,
    [EnableDate] datetime NOT NULL,
    [HostName] nvarchar(128) NOT NULL,
    [MACAddress] varchar(64) NOT NULL,
    [M4GOHost] nvarchar(128) NULL,
    [M4GOInstance] nvarchar(128) NULL,
    [IPAddress] varchar(64) NULL,
    [DNSSuffix] nvarchar(128) NULL,
    [DisableDate] datetime NULL,
    [PingDate] datetime NULL,
    [HostGUID] varchar(36) NULL,
    [TBCreated] datetime NOT NULL CONSTRAINT [DF_EB_ConfigurationsHosts_TBCreated] DEFAULT (getdate()),
    [TBModified] datetime NOT NULL CONSTRAINT [DF_EB_ConfigurationsHosts_TBModified] DEFAULT (getdate()),
    [TBCreatedID] int NOT NULL CONSTRAINT [DF_EB_ConfigurationsHosts_TBCreatedID] DEFAULT ((0)),
    [TBModifiedID] int NOT NULL CONSTRAINT [DF_EB_ConfigurationsHosts_TBModifiedID] DEFAULT ((0))
)
GO
CREATE TABLE [dbo].[EB_ConfigurationsCompanies] (
    [ConfigurationGUID] varchar(36) NOT NULL,
    [EnableDate] datetime NOT NULL,
    [DBServer] nvarchar(128) NOT NULL,
    [Name] nvarchar(128) NOT NULL,
    [DBName] nvarchar(128) NULL,
    [CompanyName] nvarchar(128) NULL,
    [TaxIdNumber] varchar(32) NULL,
    [FiscalCode] varchar(32) NULL,
    [DisableDate] datetime NULL,
    [PingDate] datetime NULL,
    [CompanyGUID] varchar(36) NULL,
    [TBCreated] datetime NOT NULL CONSTRAINT [DF_EB_ConfigurationsCompanies_TBCreated] DEFAULT (getdate()),
    [TBModified] datetime NOT NULL CONSTRAINT [DF_EB_ConfigurationsCompanies_TBModified] DEFAULT (getdate()),
    [TBCreatedID] int NOT NULL CONSTRAINT [DF_EB_ConfigurationsCompanies_TBCreatedID] DEFAULT ((0)),
    [TBModifiedID] int NOT NULL CONSTRAINT [DF_EB_ConfigurationsCompanies_TBModifiedID] DEFAULT ((0))
)
GO
CREATE TABLE [dbo].[MA_CustSupp] (
    [CustSuppType] int NOT NULL,
    [CustSupp] varchar(12) NOT NULL,
    [CompanyName] nvarchar(128) NULL,
    [ContactPerson] nvarchar(64) NULL,
    [EMail] nvarchar(128) NULL,
    CONSTRAINT [PK_MA_CustSupp] PRIMARY KEY CLUSTERED ([CustSuppType] ASC, [CustSupp] ASC)
)
GO
