-- Schema of the Jobs database (BackgroundServiceDbContext) for SQL Server.
CREATE SCHEMA [Jobs];
GO

CREATE TABLE [Jobs].[JobType] (
    [Id] uniqueidentifier NOT NULL DEFAULT (newsequentialid()) PRIMARY KEY,
    [Name] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL,
    [Parameters] nvarchar(max) NULL,
    [Revision] rowversion
);

CREATE TABLE [Jobs].[ServiceProvider] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL,
    [Revision] varbinary(max) NULL
);

CREATE TABLE [Jobs].[TaskInfo] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar(max) NOT NULL,
    [FullName] nvarchar(max) NOT NULL,
    [Disabled] bit NOT NULL
);

CREATE TABLE [Jobs].[JobTemplate] (
    [Id] uniqueidentifier NOT NULL DEFAULT (newsequentialid()) PRIMARY KEY,
    [Name] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL,
    [JobTypeId] uniqueidentifier NOT NULL REFERENCES [Jobs].[JobType] ([Id]) ON DELETE CASCADE,
    [Parameters] nvarchar(max) NULL,
    [SerializedData] nvarchar(max) NULL,
    [Revision] rowversion,
    [Disabled] bit NOT NULL DEFAULT (0),
    [ManualEnabled] bit NOT NULL DEFAULT (0),
    [ManualOperationRequirement] nvarchar(max) NULL
);

CREATE TABLE [Jobs].[Service] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL,
    [EndPoint] nvarchar(max) NULL,
    [Disabled] bit NOT NULL DEFAULT (0),
    [Powerful] int NOT NULL DEFAULT (1),
    [ServiceProviderId] uniqueidentifier NULL REFERENCES [Jobs].[ServiceProvider] ([Id]),
    [Revision] rowversion,
    [LastOnline] datetimeoffset NULL,
    -- A service is available while it is enabled and has reported online in the last 3 minutes.
    [IsAvailable] AS (CAST(CASE WHEN [Disabled] = 0 AND [LastOnline] > DATEADD(minute, -3, SYSDATETIMEOFFSET()) THEN 1 ELSE 0 END AS bit))
);

CREATE TABLE [Jobs].[ServiceJobTemplate] (
    [ServiceId] uniqueidentifier NOT NULL REFERENCES [Jobs].[Service] ([Id]) ON DELETE CASCADE,
    [JobTemplateId] uniqueidentifier NOT NULL REFERENCES [Jobs].[JobTemplate] ([Id]) ON DELETE CASCADE,
    [Options] nvarchar(max) NULL,
    [Disabled] bit NOT NULL DEFAULT (0),
    PRIMARY KEY ([JobTemplateId], [ServiceId])
);

CREATE TABLE [Jobs].[Job] (
    [Id] uniqueidentifier NOT NULL DEFAULT (newsequentialid()) PRIMARY KEY,
    [Name] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL,
    [JobTemplateId] uniqueidentifier NULL REFERENCES [Jobs].[JobTemplate] ([Id]),
    [Parameters] nvarchar(max) NULL,
    [ServiceId] uniqueidentifier NULL REFERENCES [Jobs].[Service] ([Id]),
    [JobStatus] int NOT NULL DEFAULT (0),
    [JobState] int NOT NULL DEFAULT (0),
    [ParentId] uniqueidentifier NULL REFERENCES [Jobs].[Job] ([Id]),
    [Priority] int NOT NULL DEFAULT (0),
    [CreatedUser] nvarchar(max) NULL,
    [StatesLog] nvarchar(max) NULL DEFAULT ('{}'),
    [AssetId] uniqueidentifier NULL,
    [CreatedDate] datetimeoffset NOT NULL DEFAULT (SYSDATETIMEOFFSET()),
    [StartedDate] datetimeoffset NULL,
    [ProcessedDate] datetimeoffset NULL,
    [TriedCount] int NOT NULL DEFAULT (0)
);

CREATE TABLE [Jobs].[JobLog] (
    [Id] uniqueidentifier NOT NULL DEFAULT (newsequentialid()) PRIMARY KEY,
    [JobId] uniqueidentifier NOT NULL REFERENCES [Jobs].[Job] ([Id]) ON DELETE CASCADE,
    [Log] nvarchar(max) NULL,
    [CreatedDate] datetimeoffset NOT NULL DEFAULT (SYSDATETIMEOFFSET())
);

CREATE TABLE [Jobs].[ServiceEventLog] (
    [Id] uniqueidentifier NOT NULL DEFAULT (newid()) PRIMARY KEY,
    [EventName] nvarchar(max) NULL,
    [ServiceId] uniqueidentifier NOT NULL REFERENCES [Jobs].[Service] ([Id]) ON DELETE CASCADE,
    [DisplayName] nvarchar(max) NULL,
    [Data] nvarchar(max) NULL,
    [Message] nvarchar(max) NULL,
    [DateTime] datetimeoffset NOT NULL DEFAULT (SYSDATETIMEOFFSET()),
    [CreatedUser] nvarchar(max) NULL
);
GO
