CREATE TABLE Settings
(
    settingKey NVARCHAR(200) COLLATE SQL_Latin1_General_CP1_CI_AS NOT NULL,
    settingValue NVARCHAR(4000) NULL,
    userIdentifier NVARCHAR(200) COLLATE SQL_Latin1_General_CP1_CI_AS NOT NULL
);
