-- Run on the user profiles database: the previews and downloads users make (sp_LogPreview,
-- sp_LogDownload of the preview services).
CREATE TABLE dbo.UserActivity (
	Id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	DocumentUri nvarchar(2000) NOT NULL,
	UserId uniqueidentifier NOT NULL,
	Concept nvarchar(100) NULL,
	QueryHash bigint NULL,
	IsDownload bit NOT NULL,
	ActivityTime datetime NOT NULL DEFAULT GETUTCDATE())
GO
CREATE PROCEDURE dbo.sp_LogPreview @documentUri nvarchar(2000), @userid uniqueidentifier, @concept nvarchar(100), @hash bigint
AS
	INSERT INTO dbo.UserActivity (DocumentUri, UserId, Concept, QueryHash, IsDownload) VALUES (@documentUri, @userid, @concept, @hash, 0)
GO
CREATE PROCEDURE dbo.sp_LogDownload @documentUri nvarchar(2000), @userid uniqueidentifier, @concept nvarchar(100), @hash bigint
AS
	INSERT INTO dbo.UserActivity (DocumentUri, UserId, Concept, QueryHash, IsDownload) VALUES (@documentUri, @userid, @concept, @hash, 1)
