-- SQL Server: the tables of the ServiceEntities model (Model.ssdl) for login against the database.
-- Run it in the database that the ConnectionString setting names.

CREATE TABLE dbo.auth_RoleType (
    ID          int           NOT NULL,  -- the value of ServiceCore.Auth.Store.Check
    Name        nvarchar(50)  NOT NULL,  -- the name of that Check value
    HasSubtype  int           NOT NULL,  -- 1: the role has subtypes (DB.CheckSub), -1: it has none
    CONSTRAINT PK_auth_RoleType PRIMARY KEY (ID)
);

CREATE TABLE dbo.auth_Login (
    ID           int IDENTITY(1,1) NOT NULL,
    DateCreated  datetime      NOT NULL CONSTRAINT DF_auth_Login_DateCreated DEFAULT (GETDATE()),
    Login        nvarchar(50)  NOT NULL,
    PassMD5      nvarchar(32)  NOT NULL,  -- upper-case hex MD5 of the UTF-8 bytes of PassSalt + password
    PassSalt     nvarchar(50)  NOT NULL,
    Expired      datetime      NOT NULL,  -- the login is refused from this time on
    Stamp        rowversion    NOT NULL,
    CONSTRAINT PK_auth_Login PRIMARY KEY (ID),
    CONSTRAINT UQ_auth_Login_Login UNIQUE (Login)
);

CREATE TABLE dbo.auth_LoginRoles (
    ID           int IDENTITY(1,1) NOT NULL,
    DateCreated  datetime  NOT NULL CONSTRAINT DF_auth_LoginRoles_DateCreated DEFAULT (GETDATE()),
    LoginID      int       NOT NULL,
    RoleTypeID   int       NOT NULL,
    RoleSubID    int       NOT NULL CONSTRAINT DF_auth_LoginRoles_RoleSubID DEFAULT (-1),  -- -1: no subtype
    CONSTRAINT PK_auth_LoginRoles PRIMARY KEY (ID),
    CONSTRAINT FK_auth_LoginRoles_auth_Login FOREIGN KEY (LoginID) REFERENCES dbo.auth_Login (ID),
    CONSTRAINT FK_auth_LoginRoles_auth_RoleType FOREIGN KEY (RoleTypeID) REFERENCES dbo.auth_RoleType (ID)
);

-- The roles of the Check enum. DB.RolesModifyInDb keeps these rows in step with the enum
-- on the first database login, but leaves an empty table as it is.
INSERT INTO dbo.auth_RoleType (ID, Name, HasSubtype) VALUES (1, N'Admin', -1);
INSERT INTO dbo.auth_RoleType (ID, Name, HasSubtype) VALUES (2, N'User', -1);
