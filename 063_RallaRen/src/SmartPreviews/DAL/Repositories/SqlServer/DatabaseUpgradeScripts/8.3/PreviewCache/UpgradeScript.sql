-- Upgrade of a preview cache database to 8.3: its procedures come with the creation script, so
-- only the version is recorded.
CREATE OR ALTER FUNCTION dbo.fn_GetDatabaseVersion() RETURNS varchar(20) AS BEGIN RETURN '8.3' END
