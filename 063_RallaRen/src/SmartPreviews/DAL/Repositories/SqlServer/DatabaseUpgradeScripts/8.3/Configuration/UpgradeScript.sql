-- Upgrade of the configuration database to 8.3 (run by VersionManager after the V_8_3 step):
-- the tables and procedures that the SQL Server repositories call and the creation script lacks.
-- Batches are separated by lines holding only the batch word.
IF OBJECT_ID(N'dbo.ProcessedDocument') IS NULL
CREATE TABLE dbo.ProcessedDocument (
	ProcessedDocumentId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	DocumentUri nvarchar(2000) NOT NULL,
	Hash binary(16) NULL,
	LastModifiedTime datetime NULL,
	PreviewId int NULL,
	ContentSourceId int NULL,
	DocumentStatus smallint NOT NULL DEFAULT 2)

IF OBJECT_ID(N'dbo.ImportRule') IS NULL
CREATE TABLE dbo.ImportRule (
	RuleId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	IsActive bit NOT NULL,
	OrderNum int NOT NULL,
	RuleDescription nvarchar(255) NOT NULL,
	DocumentUri nvarchar(2000) NOT NULL,
	ComparisonType int NOT NULL,
	ActionType int NOT NULL,
	ContentSourcePreviewId int NULL,
	MaxFileSizeKb int NULL,
	FileAge datetime NULL,
	MinModifiedDate datetime NULL,
	MimeType nvarchar(255) NULL)

IF OBJECT_ID(N'dbo.ProcessedDocumentInfo') IS NULL
CREATE TABLE dbo.ProcessedDocumentInfo (
	Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ProcessedTime datetime NOT NULL DEFAULT GETUTCDATE(),
	DocumentUri nvarchar(2000) NOT NULL,
	ServerName nvarchar(32) NULL,
	FileExtension nvarchar(50) NULL,
	FileSize int NULL,
	TimeTaken int NULL,
	FailureType tinyint NOT NULL,
	OcrPerformed bit NULL,
	HasAttachments bit NULL,
	FailureMessage nvarchar(max) NULL,
	SavedInFailureStorage bit NOT NULL,
	PreviewSize int NULL,
	ProcessedOnline bit NOT NULL)

IF OBJECT_ID(N'dbo.FailureType') IS NULL
CREATE TABLE dbo.FailureType (FailureTypeId int NOT NULL PRIMARY KEY, FailureName nvarchar(100) NOT NULL)

IF OBJECT_ID(N'dbo.FilterSetting') IS NULL
CREATE TABLE dbo.FilterSetting (SettingName nvarchar(100) NOT NULL PRIMARY KEY, Exclude bit NOT NULL, ValuesList nvarchar(max) NOT NULL)
GO
CREATE OR ALTER FUNCTION dbo.fn_GetDatabaseVersion() RETURNS varchar(20) AS BEGIN RETURN '8.3' END
GO
-- 0 skip (stored copy is newer), 1 update (same hash), 2 create (no preview yet), 4 overwrite.
CREATE OR ALTER PROCEDURE dbo.CheckIfDocumentNeedToBeProcessed @DocumentURL nvarchar(2000), @hash binary(16), @lastModifiedTime datetime, @ContentSourceName nvarchar(255)
AS
SELECT CASE
	WHEN d.ProcessedDocumentId IS NULL OR d.PreviewId IS NULL THEN 2
	WHEN d.LastModifiedTime > @lastModifiedTime THEN 0
	WHEN d.Hash = @hash THEN 1
	ELSE 4 END
FROM (SELECT 1 AS One) o LEFT JOIN dbo.ProcessedDocument d ON d.DocumentUri = @DocumentURL
GO
CREATE OR ALTER PROCEDURE dbo.GetProcessedDocument @documentUri nvarchar(2000)
AS
SELECT ProcessedDocumentId, DocumentUri, PreviewId, ContentSourceId, Hash, LastModifiedTime
FROM dbo.ProcessedDocument WHERE DocumentUri = @documentUri
GO
-- One row per URL attribute of the root's children; unknown URLs come back as New.
CREATE OR ALTER PROCEDURE dbo.sp_GetProcessedDocuments @xmlIds xml
AS
SELECT u.DocumentUri, d.ProcessedDocumentId, d.PreviewId, d.ContentSourceId, d.Hash, d.LastModifiedTime,
	ISNULL(d.DocumentStatus, CAST(2 AS smallint)) AS DocumentStatus
FROM (SELECT x.value('@URL', 'nvarchar(2000)') AS DocumentUri FROM @xmlIds.nodes('/*/*') AS t(x)) u
LEFT JOIN dbo.ProcessedDocument d ON d.DocumentUri = u.DocumentUri
GO
CREATE OR ALTER PROCEDURE dbo.InsertProcessedDocument @contentSourceId int, @documentUri nvarchar(2000), @hash binary(16), @lastModifiedTime datetime,
	@previewId int, @documentStatus smallint, @OldContentSourceId int OUTPUT, @OldPreviewId int OUTPUT
AS
SELECT @OldContentSourceId = ContentSourceId, @OldPreviewId = PreviewId FROM dbo.ProcessedDocument WHERE DocumentUri = @documentUri
IF @@ROWCOUNT = 0
	INSERT INTO dbo.ProcessedDocument (DocumentUri, Hash, LastModifiedTime, PreviewId, ContentSourceId, DocumentStatus)
	VALUES (@documentUri, @hash, @lastModifiedTime, @previewId, @contentSourceId, @documentStatus)
ELSE
	UPDATE dbo.ProcessedDocument SET Hash = @hash, LastModifiedTime = @lastModifiedTime, PreviewId = @previewId,
		ContentSourceId = @contentSourceId, DocumentStatus = @documentStatus WHERE DocumentUri = @documentUri
GO
CREATE OR ALTER PROCEDURE dbo.DeleteProcessedDocument @processedDocumentId int
AS
DELETE FROM dbo.ProcessedDocument WHERE ProcessedDocumentId = @processedDocumentId
GO
CREATE OR ALTER PROCEDURE dbo.sp_MarkPreviewsAsDeleted @url nvarchar(2000), @hash binary(16)
AS
UPDATE dbo.ProcessedDocument SET DocumentStatus = 2 WHERE DocumentUri = @url AND (Hash IS NULL OR Hash <> @hash)
GO
CREATE OR ALTER PROCEDURE dbo.sp_CleanupAfterDeleting @xmlIds xml
AS
UPDATE dbo.ProcessedDocument SET ContentSourceId = NULL, PreviewId = NULL, DocumentStatus = 2
WHERE DocumentUri IN (SELECT x.value('@URL', 'nvarchar(2000)') FROM @xmlIds.nodes('/*/*') AS t(x))
GO
CREATE OR ALTER PROCEDURE dbo.GetRules
AS
SELECT RuleId, IsActive, OrderNum, RuleDescription, DocumentUri, ComparisonType, ActionType, ContentSourcePreviewId,
	MaxFileSizeKb, FileAge, MinModifiedDate, MimeType
FROM dbo.ImportRule ORDER BY OrderNum
GO
CREATE OR ALTER PROCEDURE dbo.sp_AddRule @IsActive bit, @OrderNum int, @RuleDescription nvarchar(255), @DocumentUri nvarchar(2000),
	@ComparisonType int, @ActionType int, @ContentSourcePreviewId int, @maxFileSize int, @FileAge datetime, @MinModifiedDate datetime, @MimeType nvarchar(255)
AS
INSERT INTO dbo.ImportRule (IsActive, OrderNum, RuleDescription, DocumentUri, ComparisonType, ActionType, ContentSourcePreviewId, MaxFileSizeKb, FileAge, MinModifiedDate, MimeType)
VALUES (@IsActive, @OrderNum, @RuleDescription, @DocumentUri, @ComparisonType, @ActionType, @ContentSourcePreviewId, @maxFileSize, @FileAge, @MinModifiedDate, @MimeType)
SELECT CAST(SCOPE_IDENTITY() AS int)
GO
CREATE OR ALTER PROCEDURE dbo.sp_UpdateRule @RuleId int, @IsActive bit, @OrderNum int, @RuleDescription nvarchar(255), @DocumentUri nvarchar(2000),
	@ComparisonType int, @ActionType int, @ContentSourcePreviewId int, @maxFileSize int, @FileAge datetime, @MinModifiedDate datetime, @MimeType nvarchar(255)
AS
UPDATE dbo.ImportRule SET IsActive = @IsActive, OrderNum = @OrderNum, RuleDescription = @RuleDescription, DocumentUri = @DocumentUri,
	ComparisonType = @ComparisonType, ActionType = @ActionType, ContentSourcePreviewId = @ContentSourcePreviewId, MaxFileSizeKb = @maxFileSize,
	FileAge = @FileAge, MinModifiedDate = @MinModifiedDate, MimeType = @MimeType
WHERE RuleId = @RuleId
GO
CREATE OR ALTER PROCEDURE dbo.sp_DeleteRule @RuleId int
AS
DELETE FROM dbo.ImportRule WHERE RuleId = @RuleId
GO
CREATE OR ALTER PROCEDURE dbo.sp_InsertProcessedDocumentInfoEntry @documentUri nvarchar(2000), @servername nvarchar(32), @fileextension nvarchar(50),
	@filesize int, @timetaken int, @failuretype tinyint, @ocrperformed bit, @hasattachments bit, @failuremessage nvarchar(max),
	@savedinfailurestorage bit, @previewsize int, @processedOnline bit
AS
INSERT INTO dbo.ProcessedDocumentInfo (DocumentUri, ServerName, FileExtension, FileSize, TimeTaken, FailureType, OcrPerformed, HasAttachments,
	FailureMessage, SavedInFailureStorage, PreviewSize, ProcessedOnline)
VALUES (@documentUri, @servername, @fileextension, @filesize, @timetaken, @failuretype, @ocrperformed, @hasattachments,
	@failuremessage, @savedinfailurestorage, @previewsize, @processedOnline)
GO
-- Four result sets: today's farm totals, the farm's last hour, the same two for @serverName.
-- Failure type 0 is success.
CREATE OR ALTER PROCEDURE dbo.sp_GetProcessedStatisticsForDay @serverName nvarchar(32)
AS
DECLARE @day datetime = CAST(CAST(GETUTCDATE() AS date) AS datetime), @hour datetime = DATEADD(hour, -1, GETUTCDATE())
SELECT COUNT(*) AS TotalCount, ISNULL(SUM(CASE WHEN FailureType = 0 THEN 1 ELSE 0 END), 0) AS SucceededCount,
	ISNULL(SUM(CASE WHEN FailureType <> 0 THEN 1 ELSE 0 END), 0) AS FailedCount
FROM dbo.ProcessedDocumentInfo WHERE ProcessedTime >= @day
SELECT COUNT(*) AS FilesPerHr, CAST(ISNULL(SUM(CAST(FileSize AS bigint)), 0) / 1048576 AS int) AS MbPerHr
FROM dbo.ProcessedDocumentInfo WHERE ProcessedTime >= @hour
SELECT COUNT(*) AS TotalCount, ISNULL(SUM(CASE WHEN FailureType = 0 THEN 1 ELSE 0 END), 0) AS SucceededCount,
	ISNULL(SUM(CASE WHEN FailureType <> 0 THEN 1 ELSE 0 END), 0) AS FailedCount
FROM dbo.ProcessedDocumentInfo WHERE ProcessedTime >= @day AND ServerName = @serverName
SELECT COUNT(*) AS FilesPerHr, CAST(ISNULL(SUM(CAST(FileSize AS bigint)), 0) / 1048576 AS int) AS MbPerHr
FROM dbo.ProcessedDocumentInfo WHERE ProcessedTime >= @hour AND ServerName = @serverName
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetProcessedStatistics @startDate datetime, @endDate datetime
AS
SELECT i.ProcessedTime, i.DocumentUri, i.ServerName, i.FileExtension, i.FileSize, i.TimeTaken, f.FailureName, i.OcrPerformed,
	i.HasAttachments, i.FailureMessage, i.SavedInFailureStorage, i.PreviewSize, i.ProcessedOnline
FROM dbo.ProcessedDocumentInfo i LEFT JOIN dbo.FailureType f ON f.FailureTypeId = i.FailureType
WHERE i.ProcessedTime >= @startDate AND i.ProcessedTime < @endDate ORDER BY i.ProcessedTime
GO
CREATE OR ALTER PROCEDURE dbo.sp_DeleteDocumentStatistics @documentUri nvarchar(2100)
AS
DELETE FROM dbo.ProcessedDocumentInfo WHERE DocumentUri = @documentUri
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetAllFailureTypes
AS
SELECT FailureTypeId, FailureName FROM dbo.FailureType ORDER BY FailureTypeId
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetAllFilterSettings
AS
SELECT SettingName, Exclude, ValuesList FROM dbo.FilterSetting
