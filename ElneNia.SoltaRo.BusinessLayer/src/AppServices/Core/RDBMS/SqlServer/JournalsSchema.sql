-- The journals database: the tables and columns that SqlServerMetadataWrapper and
-- SqlServerQueryBuilder read and write, with their keys. Run once on a new, empty database.
-- StatusID values are those of JournalEntryStatus (0 Unsaved ... 6 Invalid).

create table [Cubes] (
    [CubeID] int identity(1,1) not null primary key,
    [CubeName] nvarchar(255) not null unique,
    [Type] nvarchar(50) not null,
    [JournalEntrySettings] xml null,
    [IntercompanySettings] xml null,
    [OtherSettings] xml null,
    [Status] nvarchar(50) null
);

create table [Dimensions] (
    [DimensionID] int identity(1,1) not null primary key,
    [DimensionName] nvarchar(255) not null unique,
    [Type] nvarchar(50) not null,
    [Status] nvarchar(50) null
);

create table [CubeDimensions] (
    [CubeID] int not null references [Cubes] ([CubeID]),
    [DimensionID] int not null references [Dimensions] ([DimensionID]),
    [CubeOrder] tinyint not null,
    [DisplayOrder] tinyint not null,
    [JournalEntryType] nvarchar(50) not null,
    [JournalEntrySettings] xml null,
    [IntercompanySettings] xml null,
    [OtherSettings] xml null,
    primary key ([CubeID], [DimensionID])
);

create table [JournalEntrySuffixDefinitions] (
    [SuffixID] int identity(1,1) not null primary key,
    [CubeID] int not null references [Cubes] ([CubeID]),
    [SuffixStringPart] nvarchar(255) not null
);

create table [JournalEntryStatus] (
    [StatusID] int not null primary key,
    [StatusShortDescription] nvarchar(50) not null unique
);

insert into [JournalEntryStatus] ([StatusID], [StatusShortDescription]) values
    (0, 'Unsaved'), (1, 'Saved'), (2, 'Approved'), (3, 'Posted'), (4, 'Deleted'), (5, 'Unposted'), (6, 'Invalid');

create table [Groups] (
    [GroupID] int identity(1,1) not null primary key,
    [GroupName] nvarchar(255) not null unique,
    [Status] nvarchar(50) null
);

create table [CubeGroups] (
    [CubeID] int not null references [Cubes] ([CubeID]),
    [GroupID] int not null references [Groups] ([GroupID]),
    [DisplayOrder] tinyint not null,
    [Status] nvarchar(50) null,
    primary key ([CubeID], [GroupID])
);

create table [Users] (
    [UserName] nvarchar(255) not null primary key,
    [UserDisplayName] nvarchar(255) null,
    [MappedOLAPUserName] nvarchar(255) null,
    [MappedRelationalUserName] nvarchar(255) null,
    [IsAdministrator] bit not null,
    [IsActive] bit not null
);

create table [IntercompanyHierarchies] (
    [HierarchyID] int identity(1,1) not null primary key,
    [CubeID] int not null references [Cubes] ([CubeID]),
    [DisplayName] nvarchar(255) null,
    [TopMember] nvarchar(255) not null
);

create table [IntercompanyJournalBatches] (
    [IntercompanyBatchID] int identity(1,1) not null primary key,
    [StatusID] int not null,
    [HierarchyID] int not null,
    [CubeID] int not null references [Cubes] ([CubeID]),
    [GroupID] int null references [Groups] ([GroupID]),
    [Description] nvarchar(1000) null,
    [LastUpdated] datetime not null,
    [LastUpdatedBy] nvarchar(255) not null
);

create table [IntercompanyJournalBatchSessionElements] (
    [IntercompanyBatchID] int not null references [IntercompanyJournalBatches] ([IntercompanyBatchID]),
    [DimensionID] int not null references [Dimensions] ([DimensionID]),
    [ElementName] nvarchar(255) not null,
    primary key ([IntercompanyBatchID], [DimensionID])
);

create table [JournalEntries] (
    [EntryID] int identity(1,1) not null primary key,
    [EntryNumber] nvarchar(255) not null,
    [CubeID] int not null references [Cubes] ([CubeID]),
    [StatusID] int not null references [JournalEntryStatus] ([StatusID]),
    [Description] nvarchar(1000) not null,
    [GroupID] int null references [Groups] ([GroupID]),
    [IntercompanyBatchID] int null references [IntercompanyJournalBatches] ([IntercompanyBatchID]),
    [LastUpdated] datetime not null,
    [LastUpdatedBy] nvarchar(255) not null,
    unique ([CubeID], [EntryNumber])
);

create table [JournalEntryHeaderElements] (
    [EntryID] int not null references [JournalEntries] ([EntryID]),
    [DimensionID] int not null references [Dimensions] ([DimensionID]),
    [ElementName] nvarchar(255) not null,
    primary key ([EntryID], [DimensionID])
);

create table [JournalEntryLines] (
    [EntryID] int not null references [JournalEntries] ([EntryID]),
    [LineNumber] smallint not null,
    [PreValue] float not null,
    [Credit] float not null,
    [Debit] float not null,
    [PostValue] float not null,
    [Comment] nvarchar(1000) null,
    primary key ([EntryID], [LineNumber])
);

create table [JournalEntryLineElements] (
    [EntryID] int not null,
    [LineNumber] smallint not null,
    [DimensionID] int not null references [Dimensions] ([DimensionID]),
    [ElementName] nvarchar(255) not null,
    primary key ([EntryID], [LineNumber], [DimensionID]),
    foreign key ([EntryID], [LineNumber]) references [JournalEntryLines] ([EntryID], [LineNumber])
);

-- Audit copies: the rows as they stood before each save or delete.
create table [JournalEntries_Audit] (
    [AuditID] int identity(1,1) not null primary key,
    [EntryID] int not null,
    [StatusID] int not null,
    [Description] nvarchar(1000) null,
    [GroupID] int null,
    [IntercompanyBatchID] int null,
    [LastUpdated] datetime not null,
    [LastUpdatedBy] nvarchar(255) not null
);

create table [JournalEntryLines_Audit] (
    [AuditID] int identity(1,1) not null primary key,
    [EntryID] int not null,
    [LineNumber] smallint not null,
    [PreValue] float not null,
    [Credit] float not null,
    [Debit] float not null,
    [PostValue] float not null,
    [Comment] nvarchar(1000) null,
    [LastUpdated] datetime not null,
    [LastUpdatedBy] nvarchar(255) not null
);

create table [JournalEntryHeaderElements_Audit] (
    [AuditID] int identity(1,1) not null primary key,
    [EntryID] int not null,
    [DimensionID] int not null,
    [ElementName] nvarchar(255) not null,
    [LastUpdated] datetime not null,
    [LastUpdatedBy] nvarchar(255) not null
);

create table [JournalEntryLineElements_Audit] (
    [AuditID] int identity(1,1) not null primary key,
    [EntryID] int not null,
    [LineNumber] smallint not null,
    [DimensionID] int not null,
    [ElementName] nvarchar(255) not null,
    [LastUpdated] datetime not null,
    [LastUpdatedBy] nvarchar(255) not null
);
