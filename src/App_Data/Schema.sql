-- The obviLor database: every table and column that the managers' SQL and the Identity model use,
-- and the roles the app needs to start. Plain T-SQL for SQL Server; the SQL Server stand-in in
-- stubs/SqlServer applies it to a new database file.

-- Settings (ConfigManager)
CREATE TABLE ConfigStore (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    property nvarchar(256) NOT NULL,
    value nvarchar(max) NULL
);

-- Sign-in, users and roles (the Identity model; UserMgr, GroupMgr and MemberMgr read AspNetUsers too)
CREATE TABLE AspNetUsers (
    Id nvarchar(128) NOT NULL PRIMARY KEY,
    UserName nvarchar(256) NOT NULL UNIQUE,
    Email nvarchar(256) NULL,
    PasswordHash nvarchar(max) NULL,
    SecurityStamp nvarchar(max) NULL,
    FirstName nvarchar(max) NULL,
    LastName nvarchar(max) NULL,
    Activated bit NOT NULL DEFAULT 1
);

CREATE TABLE AspNetRoles (
    Id nvarchar(128) NOT NULL PRIMARY KEY,
    Name nvarchar(256) NOT NULL UNIQUE
);

CREATE TABLE AspNetUserRoles (
    UserId nvarchar(128) NOT NULL,
    RoleId nvarchar(128) NOT NULL,
    PRIMARY KEY (UserId, RoleId)
);

CREATE TABLE RoleCapabilities (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    RoleId nvarchar(128) NOT NULL,
    Capability nvarchar(256) NOT NULL
);

-- Groups and their members (GroupMgr, MemberMgr); ids are GUID strings or directory SIDs
CREATE TABLE Groups (
    Id nvarchar(128) NOT NULL PRIMARY KEY,
    Name nvarchar(256) NOT NULL,
    Description nvarchar(max) NULL
);

CREATE TABLE GroupMembership (
    Id nvarchar(128) NOT NULL PRIMARY KEY,
    PARENT_ID nvarchar(128) NOT NULL,
    CHILD_GROUP_ID nvarchar(128) NOT NULL
);

CREATE TABLE UserMembership (
    Id nvarchar(128) NOT NULL PRIMARY KEY,
    PARENT_ID nvarchar(128) NOT NULL,
    CHILD_USER_ID nvarchar(128) NOT NULL
);

-- POD files and folders (PodMgr); isPrivate and isSeparate are set only by permission updates
CREATE TABLE Rdlxs (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    path nvarchar(max) NOT NULL,
    name nvarchar(max) NULL,
    created datetime NOT NULL,
    modified datetime NOT NULL,
    ownerId nvarchar(256) NULL,
    modifiedBy nvarchar(256) NULL,
    isDirectory bit NOT NULL DEFAULT 0,
    hasLocalRefs bit NOT NULL DEFAULT 0,
    isPrivate bit NOT NULL DEFAULT 0,
    isSeparate bit NOT NULL DEFAULT 0
);

-- Templates and folders (TemplateMgr); their privacy lives in WrappedPermissions
CREATE TABLE Templates (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    path nvarchar(max) NOT NULL,
    name nvarchar(max) NOT NULL,
    created datetime NOT NULL,
    modified datetime NOT NULL,
    ownerId nvarchar(256) NULL,
    modifiedBy nvarchar(256) NULL,
    isDirectory bit NOT NULL DEFAULT 0,
    hasLocalRefs bit NOT NULL DEFAULT 0
);

-- Data sources and variables of a POD file (podItemParent) or of a template (templateParent)
CREATE TABLE Datasources (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    name nvarchar(max) NULL,
    connectionString nvarchar(max) NULL,
    type nvarchar(max) NULL,
    className nvarchar(max) NULL,
    podItemParent int NULL,
    templateParent int NULL,
    reference nvarchar(max) NULL,
    SchemaUri nvarchar(max) NULL,
    Username nvarchar(max) NULL,
    Password nvarchar(max) NULL,
    Domain nvarchar(max) NULL,
    ODataVersion nvarchar(max) NULL,
    ODataProtocol nvarchar(max) NULL,
    salesforceToken nvarchar(max) NULL
);

CREATE TABLE Variables (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    name nvarchar(max) NOT NULL,
    type int NOT NULL,
    value nvarchar(max) NULL,
    podItemParent int NULL,
    templateParent int NULL,
    required bit NOT NULL DEFAULT 0,
    description nvarchar(max) NULL
);

-- Body items (doclets) of a POD file, and what each uses
CREATE TABLE Pod (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    name nvarchar(max) NOT NULL,
    type nvarchar(max) NOT NULL,
    parent int NOT NULL,
    guid nvarchar(max) NOT NULL
);

CREATE TABLE BodyItemDatasource (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    BodyItemId int NOT NULL,
    DataSourceId int NOT NULL
);

CREATE TABLE BodyItemVariable (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    BodyItemId int NOT NULL,
    VariableId int NOT NULL
);

-- The doclets (by guid) that a template uses
CREATE TABLE TemplatePod (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TemplateId int NOT NULL,
    Guid nvarchar(max) NOT NULL
);

-- Permissions: one row per user (UserId) or group (GroupId)
CREATE TABLE TemplatePermissions (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TemplateId int NOT NULL,
    UserId nvarchar(128) NULL,
    GroupId nvarchar(128) NULL,
    isRead bit NOT NULL DEFAULT 0,
    isWrite bit NOT NULL DEFAULT 0,
    isRun bit NOT NULL DEFAULT 0,
    isSchedule bit NOT NULL DEFAULT 0,
    isReadGenReport bit NOT NULL DEFAULT 0
);

CREATE TABLE PodPermissions (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PodId int NOT NULL,
    UserId nvarchar(128) NULL,
    GroupId nvarchar(128) NULL,
    isRead bit NOT NULL DEFAULT 0,
    isWrite bit NOT NULL DEFAULT 0
);

CREATE TABLE WrappedPermissions (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TemplateId int NOT NULL,
    isPrivate bit NOT NULL DEFAULT 0,
    isSeparate bit NOT NULL DEFAULT 0
);

-- Report runs (ReportMgr) and schedules (SchedulerMgr)
CREATE TABLE RunReport (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(max) NOT NULL,
    Guid nvarchar(128) NOT NULL,
    TemplateId int NOT NULL,
    Created datetime NOT NULL,
    Owner nvarchar(256) NULL,
    OutputFormat nvarchar(50) NULL,
    Scheduled bit NULL,
    Error nvarchar(max) NULL
);

CREATE TABLE ScheduledReport (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ReportOptions nvarchar(max) NOT NULL,
    Owner nvarchar(256) NOT NULL,
    Name nvarchar(max) NULL,
    TemplateId int NOT NULL
);

-- The roles: Admin (the first registered account) has every capability the code names; Normal has
-- the self-service ones.
INSERT INTO AspNetRoles (Id, Name) VALUES
    (N'94195151-e3af-4e35-a79f-32cedc0c56c6', N'Admin'),
    (N'0558d51b-87fc-45c5-b195-e8e0d69dd953', N'Normal');

INSERT INTO RoleCapabilities (RoleId, Capability) VALUES
    (N'94195151-e3af-4e35-a79f-32cedc0c56c6', N'ConfigAdmin'),
    (N'94195151-e3af-4e35-a79f-32cedc0c56c6', N'Lout'),
    (N'94195151-e3af-4e35-a79f-32cedc0c56c6', N'ChangePassword'),
    (N'94195151-e3af-4e35-a79f-32cedc0c56c6', N'GetUserInfo'),
    (N'94195151-e3af-4e35-a79f-32cedc0c56c6', N'UpdateUserInfo'),
    (N'94195151-e3af-4e35-a79f-32cedc0c56c6', N'GetAllUsers'),
    (N'94195151-e3af-4e35-a79f-32cedc0c56c6', N'CreateUsers'),
    (N'94195151-e3af-4e35-a79f-32cedc0c56c6', N'UpdateUsers'),
    (N'94195151-e3af-4e35-a79f-32cedc0c56c6', N'DeactivateUsers'),
    (N'94195151-e3af-4e35-a79f-32cedc0c56c6', N'ReactivateUsers'),
    (N'94195151-e3af-4e35-a79f-32cedc0c56c6', N'AssignUserRoles'),
    (N'94195151-e3af-4e35-a79f-32cedc0c56c6', N'RemoveUserRoles'),
    (N'94195151-e3af-4e35-a79f-32cedc0c56c6', N'GetAllGroups'),
    (N'94195151-e3af-4e35-a79f-32cedc0c56c6', N'CreateGroups'),
    (N'94195151-e3af-4e35-a79f-32cedc0c56c6', N'DeleteGroups'),
    (N'0558d51b-87fc-45c5-b195-e8e0d69dd953', N'Lout'),
    (N'0558d51b-87fc-45c5-b195-e8e0d69dd953', N'ChangePassword'),
    (N'0558d51b-87fc-45c5-b195-e8e0d69dd953', N'GetUserInfo'),
    (N'0558d51b-87fc-45c5-b195-e8e0d69dd953', N'UpdateUserInfo');
