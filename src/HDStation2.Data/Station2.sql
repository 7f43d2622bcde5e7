-- Schema of the Station2 database (Station2DbContext) for SQL Server.
CREATE TABLE [Sector] (
    [Id] int IDENTITY NOT NULL PRIMARY KEY,
    [SyncId] uniqueidentifier NOT NULL DEFAULT (newid()),
    [ExternalCode] nvarchar(max) NULL,
    [Name] nvarchar(max) NULL
);

CREATE TABLE [ClipType] (
    [Id] int IDENTITY NOT NULL PRIMARY KEY,
    [SyncId] uniqueidentifier NOT NULL DEFAULT (newid()),
    [ShortName] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL,
    [SectorId] int NOT NULL
);

CREATE TABLE [MasterClip] (
    [Id] int IDENTITY NOT NULL PRIMARY KEY,
    [SyncId] uniqueidentifier NOT NULL DEFAULT (newid()),
    [ShortName] nvarchar(max) NULL,
    [Name] nvarchar(max) NULL,
    [ExternalCode] nvarchar(max) NULL,
    [SectorId] int NULL REFERENCES [Sector] ([Id]),
    [TypeId] int NOT NULL REFERENCES [ClipType] ([Id])
);

CREATE TABLE [INFORTAPE] (
    [ID_CLIP] bigint IDENTITY NOT NULL PRIMARY KEY,
    [SyncId] uniqueidentifier NOT NULL DEFAULT (newid()),
    [Code] nvarchar(max) NULL,
    [Name] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL,
    [Section] int NOT NULL,
    [TypeId] int NOT NULL,
    [MasterClipId] int NULL REFERENCES [MasterClip] ([Id]),
    [WorkflowId] int NULL,
    [FileName] nvarchar(max) NULL,
    [NasId] int NULL,
    [HdClip] nvarchar(max) NULL,
    [NasIdPreview] int NULL,
    [Thumbnail] nvarchar(max) NULL,
    [FileSize] bigint NULL,
    [TcIn] nvarchar(20) NULL,
    [TcOut] nvarchar(20) NULL,
    [RealTcIn] nvarchar(20) NULL,
    [RealTcOut] nvarchar(20) NULL,
    [DateToBroadcast] datetime2 NULL,
    [CreateDate] datetime2 NULL,
    [IsServer] int NOT NULL DEFAULT (0),
    [IsVtr] int NOT NULL DEFAULT (0),
    [ApprovedChecksum] nvarchar(max) NULL,
    [Comment] nvarchar(max) NULL,
    [ApproveSx] int NULL,
    [ApproveVtv] int NULL,
    [ApproveVstv] int NULL
);

CREATE TABLE [InfortapeFileType] (
    [Id] int NOT NULL PRIMARY KEY,
    [Name] nvarchar(max) NULL,
    [DataPath] nvarchar(max) NULL
);

CREATE TABLE [InfortapeFile] (
    [Id] bigint IDENTITY NOT NULL PRIMARY KEY,
    [IdClip] bigint NOT NULL,
    [FileType] int NULL REFERENCES [InfortapeFileType] ([Id]),
    [FileName] nvarchar(max) NULL,
    [NasId] int NULL
);

CREATE TABLE [InfortapeLog] (
    [Id] bigint IDENTITY NOT NULL PRIMARY KEY,
    [InfortapeId] bigint NOT NULL,
    [Action] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL,
    [LogTime] datetime2 NOT NULL
);

CREATE TABLE [Nas] (
    [NasId] int NOT NULL PRIMARY KEY,
    [Name] nvarchar(max) NULL,
    [HomeDir] nvarchar(max) NULL,
    [UncHome] nvarchar(max) NULL,
    [LowresDir] nvarchar(max) NULL,
    [HighresDir] nvarchar(max) NULL
);

CREATE TABLE [Story] (
    [Id] bigint IDENTITY NOT NULL PRIMARY KEY,
    [Title] nvarchar(max) NULL,
    [Content] nvarchar(max) NULL,
    [MediaId] bigint NULL
);

CREATE TABLE [Checker] (
    [Id] int IDENTITY NOT NULL PRIMARY KEY,
    [UserName] nvarchar(max) NULL
);

CREATE TABLE [NodeWork] (
    [Id] int IDENTITY NOT NULL PRIMARY KEY,
    [NodeKey] nvarchar(max) NULL,
    [NodeWorkName] nvarchar(max) NULL,
    [ConditionsWait] int NULL,
    [ConditionsDoing] int NULL,
    [ConditionsDone] int NULL,
    [ConditionsError] int NULL
);

CREATE TABLE [NodeWorkCheck] (
    [Id] bigint IDENTITY NOT NULL PRIMARY KEY,
    [PostId] bigint NOT NULL,
    [NodeWorkId] int NOT NULL REFERENCES [NodeWork] ([Id]) ON DELETE CASCADE,
    [CheckStatus] int NULL,
    [Comment] nvarchar(max) NULL,
    [CheckDate] datetime2 NULL,
    [CheckerId] int NULL REFERENCES [Checker] ([Id])
);
GO

CREATE SCHEMA [Sync];
GO

CREATE TABLE [Sync].[SyncData] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Table] nvarchar(max) NULL,
    [SyncTarget] nvarchar(max) NULL,
    [SyncId] uniqueidentifier NULL,
    [SyncStatus] int NOT NULL DEFAULT (0),
    [RequestTime] datetimeoffset NOT NULL DEFAULT (SYSDATETIMEOFFSET()),
    [SyncTime] datetimeoffset NULL,
    [TriedCount] int NULL
);
GO
