-- The online version's database (web.config SqlServer set), in MariaDB's dialect: user accounts, their
-- projects and their settings. Table prefix "rac_" (RacDefinition.OnlineTabPrefix). start.sh --online
-- loads it into an empty database.

CREATE TABLE rac_Users (
    UserId          int AUTO_INCREMENT PRIMARY KEY,
    Login           varchar(255) NOT NULL UNIQUE,
    RC              varchar(10),
    Pwd             varchar(255),
    DateCreated     datetime,
    LastAccess      datetime,
    ValidUntil      datetime,               -- null: valid for ever
    ValidationKey   varchar(100),           -- set while the password has to be changed
    PFlg_DeepLinks  bool NOT NULL DEFAULT 0
);

CREATE TABLE rac_Projects (
    PrjId           int AUTO_INCREMENT PRIMARY KEY,
    UserId          int NOT NULL REFERENCES rac_Users(UserId) ON DELETE CASCADE,
    PrjName         varchar(255) NOT NULL,
    Content         longtext,               -- the project's XML
    DateCreated     datetime,
    DateModified    datetime
);

CREATE TABLE rac_Environment (
    EnvId           int AUTO_INCREMENT PRIMARY KEY,
    UserId          int REFERENCES rac_Users(UserId) ON DELETE CASCADE,  -- null: global
    EKey            varchar(255) NOT NULL,
    EVal            longtext,
    INDEX (UserId, EKey)
);

-- Read and updated (never inserted) by User.RunUserCheck once a day.
INSERT INTO rac_Environment(UserId, EKey, EVal) VALUES (NULL, 'UserValidationDate', NULL);

-- Removes the registrations not confirmed in time.
CREATE PROCEDURE rac_sp_DeleteInvalidUsers()
    DELETE FROM rac_Users WHERE ValidUntil IS NOT NULL AND ValidUntil < CURDATE();
