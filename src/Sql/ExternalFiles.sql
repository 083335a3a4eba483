-- The external-files register that ExternalFilesDb calls, and the procedure behind
-- GetTableSchemaDetails.GetColumnDetails.
CREATE TABLE ExternalFiles (
    FileNamePath varchar(260) NOT NULL,
    MonitoredLocation varchar(260) NOT NULL,
    Token char(32) NOT NULL
)
GO
CREATE PROCEDURE IsFileKnown @FileNamePath varchar(260)
AS
SELECT COUNT(*) FROM ExternalFiles WHERE FileNamePath = @FileNamePath
GO
CREATE PROCEDURE HasFileChanged @FileNamePath varchar(260), @Token char(32)
AS
SELECT COUNT(*) FROM ExternalFiles WHERE FileNamePath = @FileNamePath AND Token = @Token
GO
CREATE PROCEDURE AddExternalFile @FileNamePath varchar(260), @MonitoredLocation varchar(260), @Token char(32)
AS
INSERT INTO ExternalFiles (FileNamePath, MonitoredLocation, Token) VALUES (@FileNamePath, @MonitoredLocation, @Token)
GO
CREATE PROCEDURE UpdateExternalFile @FileNamePath varchar(260), @Token char(32)
AS
UPDATE ExternalFiles SET Token = @Token WHERE FileNamePath = @FileNamePath
GO
CREATE PROCEDURE DeleteExternalFilesEntry @FileNamePath varchar(260)
AS
DELETE FROM ExternalFiles WHERE FileNamePath = @FileNamePath
GO
CREATE PROCEDURE GetColumnDetails @TableName varchar(128)
AS
SELECT column_name, is_nullable, data_type, character_maximum_length FROM INFORMATION_SCHEMA.COLUMNS WHERE table_name = @TableName ORDER BY ordinal_position
GO
