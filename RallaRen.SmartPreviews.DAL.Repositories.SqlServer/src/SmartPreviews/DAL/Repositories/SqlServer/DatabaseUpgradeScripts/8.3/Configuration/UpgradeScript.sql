-- Upgrade of the configuration database to 8.3 (run by VersionManager after the V_8_3 step), also
-- appended by 028's DatabaseScripts to CreateConfigurationDatabase.sql: the tables and procedures, each
-- created only when missing or replaced. Batches are separated by lines holding only the batch word.
-- XML parameters are read with CHARINDEX/SUBSTRING loops; URIs are matched on UriHash = HASHBYTES('MD5', uri).
IF OBJECT_ID(N'dbo.LongitudeConfigurations') IS NULL
CREATE TABLE dbo.LongitudeConfigurations (
	ParameterName varchar(100) NOT NULL PRIMARY KEY,
	ParameterValue nvarchar(1000) NULL)

IF OBJECT_ID(N'dbo.SearchServiceConfiguration') IS NULL
CREATE TABLE dbo.SearchServiceConfiguration (
	Id int NOT NULL PRIMARY KEY DEFAULT 1,
	ServiceType int NOT NULL DEFAULT 0,
	AdministrationGroup nvarchar(64) NULL,
	AdminDbName nvarchar(255) NULL,
	AdminDbconnectionString nvarchar(255) NULL,
	PropertyStoreDBName nvarchar(255) NULL,
	PropertyStoreDbConnectionString nvarchar(255) NULL,
	LinkedServerAlias nvarchar(255) NULL,
	ImportRules nvarchar(max) NULL)

IF OBJECT_ID(N'dbo.TransferFolder') IS NULL
CREATE TABLE dbo.TransferFolder (TransferFolder nvarchar(450) NOT NULL PRIMARY KEY)

IF OBJECT_ID(N'dbo.ImportServer') IS NULL
CREATE TABLE dbo.ImportServer (
	ServerName nvarchar(32) NOT NULL PRIMARY KEY,
	[Order] int NOT NULL,
	AdminUrl nvarchar(255) NOT NULL DEFAULT '',
	ServiceId int NOT NULL DEFAULT 0,
	CpuUsage float NOT NULL,
	ServerMode int NOT NULL)

IF OBJECT_ID(N'dbo.License') IS NULL
CREATE TABLE dbo.License (LicenseKey nvarchar(max) NOT NULL)

IF OBJECT_ID(N'dbo.ContentSourcePreviewMapping') IS NULL
CREATE TABLE dbo.ContentSourcePreviewMapping (
	ContentSourceId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ContentSourceName nvarchar(255) NOT NULL,
	ConnectionString nvarchar(max) NOT NULL)

IF OBJECT_ID(N'dbo.AlternateMapping') IS NULL
CREATE TABLE dbo.AlternateMapping (
	ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	SearchUrl nvarchar(300) NOT NULL,
	IndexUrl nvarchar(300) NOT NULL,
	Ordering int NOT NULL)

IF OBJECT_ID(N'dbo.ExportFile') IS NULL
CREATE TABLE dbo.ExportFile (
	FileId uniqueidentifier NOT NULL PRIMARY KEY,
	Status int NOT NULL,
	Data varbinary(max) NULL,
	ErrorMessage nvarchar(max) NULL)

IF OBJECT_ID(N'dbo.OCRSupportedType') IS NULL
CREATE TABLE dbo.OCRSupportedType (FileExtension varchar(30) NOT NULL PRIMARY KEY)

-- Documents the FAST pipeline crawled, read by FastIndexReader per collection session.
IF OBJECT_ID(N'dbo.CrawledDocument') IS NULL
CREATE TABLE dbo.CrawledDocument (
	LongitudeIdentifier nvarchar(38) NOT NULL PRIMARY KEY,
	SessionId int NOT NULL,
	Path nvarchar(2000) NOT NULL,
	Size bigint NOT NULL,
	ContentSource nvarchar(255) NULL,
	ContentType nvarchar(255) NULL,
	ContentClass nvarchar(255) NULL,
	LastModifiedTime datetime NULL,
	Hash varbinary(16) NULL)

-- One row per document URI (UriHash is the MD5 of the nvarchar URI); PreviewId is the document
-- container in the preview database ContentSourceId. DocumentStatus: 0 completed, 1 failed, 2 new.
IF OBJECT_ID(N'dbo.ProcessedDocuments') IS NULL
CREATE TABLE dbo.ProcessedDocuments (
	ProcessedDocumentId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	DocumentUri nvarchar(2000) NOT NULL,
	UriHash binary(16) NOT NULL CONSTRAINT UQ_ProcessedDocuments_UriHash UNIQUE,
	Hash binary(16) NULL,
	LastModifiedTime datetime NULL,
	PreviewId int NULL,
	ContentSourceId int NULL,
	DocumentStatus smallint NOT NULL DEFAULT 2)

-- One row per processing of a document; LastModified is when it was processed (UTC), FailureType a
-- ProcessedFileStatus value.
IF OBJECT_ID(N'dbo.ProcessedDocumentsStatistics') IS NULL
CREATE TABLE dbo.ProcessedDocumentsStatistics (
	Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ProcessedDocumentId int NULL,
	DocumentUri nvarchar(2000) NOT NULL,
	UriHash binary(16) NOT NULL,
	LastModified datetime NOT NULL DEFAULT GETUTCDATE(),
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

IF OBJECT_ID(N'dbo.FailureType') IS NULL
CREATE TABLE dbo.FailureType (FailureTypeId int NOT NULL PRIMARY KEY, FailureName nvarchar(100) NOT NULL)

IF OBJECT_ID(N'dbo.FilterSetting') IS NULL
CREATE TABLE dbo.FilterSetting (SettingName nvarchar(100) NOT NULL PRIMARY KEY, Exclude bit NOT NULL, ValuesList nvarchar(max) NOT NULL)

-- Workflow rule sets (ExternalRuleSetService): one row per name and version.
IF OBJECT_ID(N'dbo.RuleSet') IS NULL
CREATE TABLE dbo.RuleSet (
	Name nvarchar(128) NOT NULL,
	MajorVersion int NOT NULL,
	MinorVersion int NOT NULL,
	RuleSet nvarchar(max) NOT NULL,
	Status smallint NOT NULL DEFAULT 0,
	AssemblyPath nvarchar(256) NOT NULL DEFAULT '',
	ActivityName nvarchar(128) NOT NULL DEFAULT '',
	ModifiedDate datetime NOT NULL DEFAULT GETUTCDATE(),
	PRIMARY KEY (Name, MajorVersion, MinorVersion))

-- Previews and downloads per processed document and search concept (sp_LogPreview, sp_LogDownload);
-- ZaltatecRank is PreviewCount + 2 * DownloadCount.
IF OBJECT_ID(N'dbo.KeyConcept') IS NULL
CREATE TABLE dbo.KeyConcept (
	ProcessedDocumentId int NOT NULL,
	Concept nvarchar(100) NOT NULL,
	PreviewCount int NOT NULL DEFAULT 0,
	DownloadCount int NOT NULL DEFAULT 0,
	ZaltatecRank int NOT NULL DEFAULT 0,
	PRIMARY KEY (ProcessedDocumentId, Concept))

IF NOT EXISTS (SELECT 1 FROM dbo.SearchServiceConfiguration)
	INSERT INTO dbo.SearchServiceConfiguration (Id, ServiceType) VALUES (1, 0)

-- The ProcessedFileStatus values.
IF NOT EXISTS (SELECT 1 FROM dbo.FailureType)
	INSERT INTO dbo.FailureType (FailureTypeId, FailureName) VALUES (0, N'Success'), (1, N'Imported'), (2, N'Imported with issues'),
		(3, N'Not processed'), (4, N'Processing'), (5, N'Resumed'), (6, N'Ignored'), (7, N'Excluded'), (8, N'Failure'),
		(9, N'Processing failure'), (10, N'Processing exception'), (11, N'Conversion failed'), (12, N'Converter failure'),
		(13, N'Content missing'), (14, N'Corrupted data'), (15, N'Database error'), (16, N'Export finish'), (17, N'File too large'),
		(18, N'File too old'), (19, N'Filter rule failed'), (20, N'Idle timeout'), (21, N'Timeout'), (22, N'Process timed out'),
		(23, N'Process freed'), (24, N'Initialization error'), (25, N'Memory limit exceeded'), (26, N'Out of memory'),
		(27, N'Page count limit hit'), (28, N'Read failed'), (29, N'Unexpected error'), (30, N'Unsupported format'),
		(31, N'Background'), (32, N'Background priority')
GO
CREATE OR ALTER FUNCTION dbo.fn_GetDatabaseVersion() RETURNS varchar(20) AS BEGIN RETURN '8.3' END
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetLongitudeConfigurationValue @ParameterName varchar(100), @ParameterValue nvarchar(1000) OUTPUT
AS
	SET @ParameterValue = NULL
	SELECT @ParameterValue = ParameterValue FROM dbo.LongitudeConfigurations WHERE ParameterName = @ParameterName
GO
CREATE OR ALTER PROCEDURE dbo.sp_SetLongitudeConfigurationValue @ParameterName varchar(100), @ParameterValue nvarchar(1000)
AS
	UPDATE dbo.LongitudeConfigurations SET ParameterValue = @ParameterValue WHERE ParameterName = @ParameterName
	IF @@ROWCOUNT = 0
		INSERT INTO dbo.LongitudeConfigurations (ParameterName, ParameterValue) VALUES (@ParameterName, @ParameterValue)
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetSearchServiceConfiguration
AS
	SELECT ServiceType FROM dbo.SearchServiceConfiguration WHERE Id = 1
GO
-- @TransferFolders: <ROOT><Server Folder="..." />...</ROOT>; replaces the stored folder list.
CREATE OR ALTER PROCEDURE dbo.sp_SaveTransferFolders @TransferFolders nvarchar(max)
AS
	DECLARE @p int, @e int, @folder nvarchar(450)
	DELETE FROM dbo.TransferFolder
	SET @p = CHARINDEX(' Folder="', @TransferFolders)
	WHILE @p > 0
	BEGIN
		SET @e = CHARINDEX('"', @TransferFolders, @p + 9)
		SET @folder = REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(SUBSTRING(@TransferFolders, @p + 9, @e - @p - 9),
			'&quot;', '"'), '&apos;', ''''), '&lt;', '<'), '&gt;', '>'), '&amp;', '&')
		IF NOT EXISTS (SELECT 1 FROM dbo.TransferFolder WHERE TransferFolder = @folder)
			INSERT INTO dbo.TransferFolder (TransferFolder) VALUES (@folder)
		SET @p = CHARINDEX(' Folder="', @TransferFolders, @e + 1)
	END
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetSsaProfile
AS
	SELECT ServiceType, AdminDbName, AdminDbconnectionString, PropertyStoreDBName, PropertyStoreDbConnectionString,
		AdministrationGroup, LinkedServerAlias, ImportRules
	FROM dbo.SearchServiceConfiguration WHERE Id = 1
	SELECT TransferFolder FROM dbo.TransferFolder
GO
CREATE OR ALTER PROCEDURE dbo.sp_SetSsaProfile @adminGroup nvarchar(64) = NULL, @TransferFolders nvarchar(max) = NULL,
	@ssaAdminDbConnectionString nvarchar(255) = NULL, @ssaAdminDbName nvarchar(255) = NULL, @ssaPropertyStoreDbName nvarchar(255) = NULL,
	@ssaPropertyStoreDbConnectionString nvarchar(255) = NULL, @LinkedServerAlias nvarchar(255) = NULL
AS
	UPDATE dbo.SearchServiceConfiguration SET ServiceType = 1, AdministrationGroup = @adminGroup,
		AdminDbconnectionString = @ssaAdminDbConnectionString, AdminDbName = @ssaAdminDbName,
		PropertyStoreDBName = @ssaPropertyStoreDbName, PropertyStoreDbConnectionString = @ssaPropertyStoreDbConnectionString,
		LinkedServerAlias = @LinkedServerAlias
	WHERE Id = 1
	EXEC dbo.sp_SaveTransferFolders @TransferFolders
GO
CREATE OR ALTER PROCEDURE dbo.GetFastProfile
AS
	SELECT ServiceType, AdministrationGroup FROM dbo.SearchServiceConfiguration WHERE Id = 1
	SELECT TransferFolder FROM dbo.TransferFolder
GO
CREATE OR ALTER PROCEDURE dbo.sp_SetFastProfile @adminGroup nvarchar(64) = NULL, @TransferFolders nvarchar(max) = NULL, @SearchServiceType int
AS
	UPDATE dbo.SearchServiceConfiguration SET ServiceType = @SearchServiceType, AdministrationGroup = @adminGroup WHERE Id = 1
	EXEC dbo.sp_SaveTransferFolders @TransferFolders
GO
CREATE OR ALTER PROCEDURE dbo.GetImportServers
AS
	SELECT ServerName, [Order], AdminUrl, ServiceId, CpuUsage, ServerMode FROM dbo.ImportServer ORDER BY [Order]
GO
-- A negative @order puts the server last. Returns the order number stored.
CREATE OR ALTER PROCEDURE dbo.sp_SaveImportServer @name nvarchar(32), @order int, @adminUrl nvarchar(255) = NULL, @cpuUsage float, @mode int
AS
	IF @order < 0
		SELECT @order = ISNULL(MAX([Order]), 0) + 1 FROM dbo.ImportServer WHERE ServerName <> @name
	UPDATE dbo.ImportServer SET [Order] = @order, AdminUrl = ISNULL(@adminUrl, ''), CpuUsage = @cpuUsage, ServerMode = @mode WHERE ServerName = @name
	IF @@ROWCOUNT = 0
		INSERT INTO dbo.ImportServer (ServerName, [Order], AdminUrl, CpuUsage, ServerMode) VALUES (@name, @order, ISNULL(@adminUrl, ''), @cpuUsage, @mode)
	SELECT @order
GO
CREATE OR ALTER PROCEDURE dbo.sp_RemoveImportServer @name nvarchar(32)
AS
	DELETE FROM dbo.ImportServer WHERE ServerName = @name
GO
CREATE OR ALTER PROCEDURE dbo.GetLicense
AS
	SELECT TOP 1 LicenseKey FROM dbo.License
GO
CREATE OR ALTER PROCEDURE dbo.SaveLicense @lKey nvarchar(max)
AS
	DELETE FROM dbo.License
	INSERT INTO dbo.License (LicenseKey) VALUES (@lKey)
GO
CREATE OR ALTER PROCEDURE dbo.GetContentSourcePreviewMappingByID @contentSourceId int
AS
	SELECT ContentSourceId, ContentSourceName, ConnectionString FROM dbo.ContentSourcePreviewMapping WHERE ContentSourceId = @contentSourceId
GO
-- The preview database holding the document's preview; for a document not processed yet, the one
-- mapped to the content source the document was crawled from.
CREATE OR ALTER PROCEDURE dbo.GetContentSourcePreviewMappingByDocumentUri @DocumentUri nvarchar(2000)
AS
	DECLARE @contentSourceId int
	SELECT @contentSourceId = ContentSourceId FROM dbo.ProcessedDocuments WHERE UriHash = HASHBYTES('MD5', @DocumentUri)
	IF @contentSourceId IS NOT NULL
		SELECT ContentSourceId, ContentSourceName, ConnectionString FROM dbo.ContentSourcePreviewMapping WHERE ContentSourceId = @contentSourceId
	ELSE
		SELECT TOP 1 m.ContentSourceId, m.ContentSourceName, m.ConnectionString
		FROM dbo.ContentSourcePreviewMapping m JOIN dbo.CrawledDocument d ON d.ContentSource = m.ContentSourceName
		WHERE d.Path = @DocumentUri
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetAllPreviewDatabases
AS
	SELECT ContentSourceId, ContentSourceName, ConnectionString FROM dbo.ContentSourcePreviewMapping ORDER BY ContentSourceId
GO
CREATE OR ALTER PROCEDURE dbo.sp_DeletePreviewDatabase @id int
AS
	DELETE FROM dbo.ContentSourcePreviewMapping WHERE ContentSourceId = @id
GO
-- The crawled document's properties as one Document element, NULL when there is none.
CREATE OR ALTER PROCEDURE dbo.GetDocumentsPropertiesByLongitudeID @LongitudeID nvarchar(1000), @OutPutValue nvarchar(4000) OUTPUT
AS
	SET @OutPutValue = NULL
	SELECT @OutPutValue = N'<Document LongitudeIdentifier="' + LongitudeIdentifier + N'" SessionId="' + CAST(SessionId AS nvarchar(12))
		+ N'" Path="' + REPLACE(REPLACE(REPLACE(Path, '&', '&amp;'), '<', '&lt;'), '"', '&quot;') + N'" Size="' + CAST(Size AS nvarchar(20))
		+ N'" ContentSource="' + REPLACE(REPLACE(ISNULL(ContentSource, ''), '&', '&amp;'), '"', '&quot;')
		+ N'" ContentType="' + REPLACE(REPLACE(ISNULL(ContentType, ''), '&', '&amp;'), '"', '&quot;')
		+ N'" ContentClass="' + REPLACE(REPLACE(ISNULL(ContentClass, ''), '&', '&amp;'), '"', '&quot;')
		+ N'" LastModifiedTime="' + ISNULL(CAST(LastModifiedTime AS nvarchar(30)), '') + N'"/>'
	FROM dbo.CrawledDocument WHERE LongitudeIdentifier = @LongitudeID
GO
CREATE OR ALTER PROCEDURE dbo.GetFastCrawledDocuments @sessionId int
AS
	SELECT LongitudeIdentifier, SessionId, Path, Size, ContentSource, ContentType, ContentClass, LastModifiedTime, Hash
	FROM dbo.CrawledDocument WHERE SessionId = @sessionId
GO
CREATE OR ALTER PROCEDURE dbo.sp_DeleteCrawledDocument @documentUri nvarchar(2000)
AS
	DELETE FROM dbo.CrawledDocument WHERE Path = @documentUri
GO
CREATE OR ALTER PROCEDURE dbo.GetAllAlternateMapping
AS
	SELECT ID, SearchUrl, IndexUrl, Ordering FROM dbo.AlternateMapping ORDER BY Ordering
GO
-- The configuration storage sends @Ordering, AlternateMappingRepository @OrderNum.
CREATE OR ALTER PROCEDURE dbo.UpdateAlternateMapping @ID int, @SearchUrl nvarchar(300), @IndexUrl nvarchar(300), @Ordering int = NULL, @OrderNum int = NULL
AS
	UPDATE dbo.AlternateMapping SET SearchUrl = ISNULL(@SearchUrl, ''), IndexUrl = ISNULL(@IndexUrl, ''),
		Ordering = COALESCE(@Ordering, @OrderNum, Ordering) WHERE ID = @ID
GO
CREATE OR ALTER PROCEDURE dbo.InsertAlternateMapping @SearchUrl nvarchar(300), @IndexUrl nvarchar(300), @Ordering int = NULL, @OrderNum int = NULL
AS
	INSERT INTO dbo.AlternateMapping (SearchUrl, IndexUrl, Ordering) VALUES (ISNULL(@SearchUrl, ''), ISNULL(@IndexUrl, ''), COALESCE(@Ordering, @OrderNum, 0))
GO
CREATE OR ALTER PROCEDURE dbo.DeleteAlternateMapping @ID int
AS
	DELETE FROM dbo.AlternateMapping WHERE ID = @ID
GO
CREATE OR ALTER PROCEDURE dbo.sp_AddFileProcessingRecord @fileId uniqueidentifier
AS
	INSERT INTO dbo.ExportFile (FileId, Status) VALUES (@fileId, 0)
GO
CREATE OR ALTER PROCEDURE dbo.sp_SaveFile @fileId uniqueidentifier, @data varbinary(max)
AS
	UPDATE dbo.ExportFile SET Status = 1, Data = @data WHERE FileId = @fileId
GO
CREATE OR ALTER PROCEDURE dbo.sp_ReportFileProcessingError @fileId uniqueidentifier, @errorMessage nvarchar(max)
AS
	UPDATE dbo.ExportFile SET Status = 2, ErrorMessage = @errorMessage WHERE FileId = @fileId
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetFile @fileId uniqueidentifier
AS
	SELECT Status, Data, ErrorMessage FROM dbo.ExportFile WHERE FileId = @fileId
GO
CREATE OR ALTER PROCEDURE dbo.sp_DeleteFile @fileId uniqueidentifier
AS
	DELETE FROM dbo.ExportFile WHERE FileId = @fileId
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetAllOCRSupportedTypes
AS
	SELECT FileExtension FROM dbo.OCRSupportedType ORDER BY FileExtension
GO
CREATE OR ALTER PROCEDURE dbo.sp_InsertOCRSupportedType @FileExtension varchar(30)
AS
	IF NOT EXISTS (SELECT 1 FROM dbo.OCRSupportedType WHERE FileExtension = @FileExtension)
		INSERT INTO dbo.OCRSupportedType (FileExtension) VALUES (@FileExtension)
GO
CREATE OR ALTER PROCEDURE dbo.sp_DeleteOCRSupportedType @FileExtension varchar(30)
AS
	DELETE FROM dbo.OCRSupportedType WHERE FileExtension = @FileExtension
GO
-- 0 skip (the stored copy is newer), 1 not modified (same hash), 2 create (no preview yet), 4 overwrite.
CREATE OR ALTER PROCEDURE dbo.CheckIfDocumentNeedToBeProcessed @DocumentURL nvarchar(2000), @hash binary(16), @lastModifiedTime datetime,
	@ContentSourceName nvarchar(255) = NULL
AS
	DECLARE @id int, @previewId int, @storedHash binary(16), @storedTime datetime
	SELECT @id = ProcessedDocumentId, @previewId = PreviewId, @storedHash = Hash, @storedTime = LastModifiedTime
	FROM dbo.ProcessedDocuments WHERE UriHash = HASHBYTES('MD5', @DocumentURL)
	IF @id IS NULL OR @previewId IS NULL
		SELECT 2
	ELSE IF @storedTime > @lastModifiedTime
		SELECT 0
	ELSE IF @storedHash = @hash
		SELECT 1
	ELSE
		SELECT 4
GO
CREATE OR ALTER PROCEDURE dbo.GetProcessedDocument @documentUri nvarchar(2000)
AS
	SELECT ProcessedDocumentId, DocumentUri, PreviewId, ContentSourceId, Hash, LastModifiedTime
	FROM dbo.ProcessedDocuments WHERE UriHash = HASHBYTES('MD5', @documentUri)
GO
-- @xmlIds: <ROOT><ID URL="..." />...</ROOT>. One row per URL in list order; an unknown URL comes back
-- with status 2 (new) and no id.
CREATE OR ALTER PROCEDURE dbo.sp_GetProcessedDocuments @xmlIds xml
AS
	DECLARE @s nvarchar(max), @p int, @e int, @n int
	SET @s = CAST(@xmlIds AS nvarchar(max))
	CREATE TABLE #Urls (Position int NOT NULL, DocumentUri nvarchar(2000) NOT NULL)
	SET @n = 0
	SET @p = CHARINDEX(' URL="', @s)
	WHILE @p > 0
	BEGIN
		SET @e = CHARINDEX('"', @s, @p + 6)
		SET @n = @n + 1
		INSERT INTO #Urls (Position, DocumentUri) VALUES (@n, REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(SUBSTRING(@s, @p + 6, @e - @p - 6),
			'&quot;', '"'), '&apos;', ''''), '&lt;', '<'), '&gt;', '>'), '&amp;', '&'))
		SET @p = CHARINDEX(' URL="', @s, @e + 1)
	END
	SELECT u.DocumentUri, d.ProcessedDocumentId, d.PreviewId, d.ContentSourceId, d.Hash, d.LastModifiedTime,
		ISNULL(d.DocumentStatus, CAST(2 AS smallint)) AS DocumentStatus
	FROM #Urls u LEFT JOIN dbo.ProcessedDocuments d ON d.UriHash = HASHBYTES('MD5', u.DocumentUri)
	ORDER BY u.Position
	DROP TABLE #Urls
GO
-- Records the document's new preview; the outputs name the preview it had before (NULL when none).
CREATE OR ALTER PROCEDURE dbo.InsertProcessedDocument @contentSourceId int, @documentUri nvarchar(2000), @hash binary(16), @lastModifiedTime datetime,
	@previewId int, @documentStatus smallint, @OldContentSourceId int OUTPUT, @OldPreviewId int OUTPUT
AS
	DECLARE @id int
	SET @OldContentSourceId = NULL
	SET @OldPreviewId = NULL
	SELECT @id = ProcessedDocumentId, @OldContentSourceId = ContentSourceId, @OldPreviewId = PreviewId
	FROM dbo.ProcessedDocuments WHERE UriHash = HASHBYTES('MD5', @documentUri)
	IF @id IS NULL
		INSERT INTO dbo.ProcessedDocuments (DocumentUri, UriHash, Hash, LastModifiedTime, PreviewId, ContentSourceId, DocumentStatus)
		VALUES (@documentUri, HASHBYTES('MD5', @documentUri), @hash, @lastModifiedTime, @previewId, @contentSourceId, @documentStatus)
	ELSE
		UPDATE dbo.ProcessedDocuments SET DocumentUri = @documentUri, Hash = @hash, LastModifiedTime = @lastModifiedTime, PreviewId = @previewId,
			ContentSourceId = @contentSourceId, DocumentStatus = @documentStatus
		WHERE ProcessedDocumentId = @id
GO
CREATE OR ALTER PROCEDURE dbo.DeleteProcessedDocument @processedDocumentId int
AS
	DELETE FROM dbo.KeyConcept WHERE ProcessedDocumentId = @processedDocumentId
	DELETE FROM dbo.ProcessedDocuments WHERE ProcessedDocumentId = @processedDocumentId
GO
-- Marks the document's preview as to be made again when its content changed; returns the rows changed.
CREATE OR ALTER PROCEDURE dbo.sp_MarkPreviewsAsDeleted @url nvarchar(2000), @hash binary(16)
AS
	UPDATE dbo.ProcessedDocuments SET DocumentStatus = 2
	WHERE UriHash = HASHBYTES('MD5', @url) AND (Hash IS NULL OR @hash IS NULL OR Hash <> @hash)
GO
-- @xmlIds: <ROOT><ID URL="..." />...</ROOT>; the listed documents lose their preview and become new.
CREATE OR ALTER PROCEDURE dbo.sp_CleanupAfterDeleting @xmlIds xml
AS
	DECLARE @s nvarchar(max), @p int, @e int, @url nvarchar(2000)
	SET @s = CAST(@xmlIds AS nvarchar(max))
	SET @p = CHARINDEX(' URL="', @s)
	WHILE @p > 0
	BEGIN
		SET @e = CHARINDEX('"', @s, @p + 6)
		SET @url = REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(SUBSTRING(@s, @p + 6, @e - @p - 6),
			'&quot;', '"'), '&apos;', ''''), '&lt;', '<'), '&gt;', '>'), '&amp;', '&')
		UPDATE dbo.ProcessedDocuments SET ContentSourceId = NULL, PreviewId = NULL, DocumentStatus = 2
		WHERE UriHash = HASHBYTES('MD5', @url)
		SET @p = CHARINDEX(' URL="', @s, @e + 1)
	END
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
	VALUES (@IsActive, @OrderNum, ISNULL(@RuleDescription, ''), ISNULL(@DocumentUri, ''), @ComparisonType, @ActionType, @ContentSourcePreviewId, @maxFileSize, @FileAge, @MinModifiedDate, @MimeType)
	SELECT CAST(SCOPE_IDENTITY() AS int)
GO
CREATE OR ALTER PROCEDURE dbo.sp_UpdateRule @RuleId int, @IsActive bit, @OrderNum int, @RuleDescription nvarchar(255), @DocumentUri nvarchar(2000),
	@ComparisonType int, @ActionType int, @ContentSourcePreviewId int, @maxFileSize int, @FileAge datetime, @MinModifiedDate datetime, @MimeType nvarchar(255)
AS
	UPDATE dbo.ImportRule SET IsActive = @IsActive, OrderNum = @OrderNum, RuleDescription = ISNULL(@RuleDescription, ''), DocumentUri = ISNULL(@DocumentUri, ''),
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
	DECLARE @id int
	SELECT @id = ProcessedDocumentId FROM dbo.ProcessedDocuments WHERE UriHash = HASHBYTES('MD5', @documentUri)
	INSERT INTO dbo.ProcessedDocumentsStatistics (ProcessedDocumentId, DocumentUri, UriHash, LastModified, ServerName, FileExtension, FileSize,
		TimeTaken, FailureType, OcrPerformed, HasAttachments, FailureMessage, SavedInFailureStorage, PreviewSize, ProcessedOnline)
	VALUES (@id, @documentUri, HASHBYTES('MD5', @documentUri), GETUTCDATE(), @servername, @fileextension, @filesize,
		@timetaken, @failuretype, @ocrperformed, @hasattachments, @failuremessage, ISNULL(@savedinfailurestorage, 0), @previewsize, ISNULL(@processedOnline, 0))
GO
-- Four result sets: today's farm totals, the farm's last hour, the same two for @serverName.
-- Succeeded: Success, Imported, Imported with issues (0-2); Ignored and Excluded (6, 7) are neither.
CREATE OR ALTER PROCEDURE dbo.sp_GetProcessedStatisticsForDay @serverName nvarchar(32)
AS
	DECLARE @day datetime, @hour datetime
	SET @day = CAST(CAST(GETUTCDATE() AS date) AS datetime)
	SET @hour = DATEADD(hour, -1, GETUTCDATE())
	SELECT COUNT(*) AS TotalCount, ISNULL(SUM(CASE WHEN FailureType IN (0, 1, 2) THEN 1 ELSE 0 END), 0) AS SucceededCount,
		ISNULL(SUM(CASE WHEN FailureType NOT IN (0, 1, 2, 6, 7) THEN 1 ELSE 0 END), 0) AS FailedCount
	FROM dbo.ProcessedDocumentsStatistics WHERE LastModified >= @day
	SELECT COUNT(*) AS FilesPerHr, CAST(ISNULL(SUM(CAST(FileSize AS bigint)), 0) / 1048576 AS int) AS MbPerHr
	FROM dbo.ProcessedDocumentsStatistics WHERE LastModified >= @hour
	SELECT COUNT(*) AS TotalCount, ISNULL(SUM(CASE WHEN FailureType IN (0, 1, 2) THEN 1 ELSE 0 END), 0) AS SucceededCount,
		ISNULL(SUM(CASE WHEN FailureType NOT IN (0, 1, 2, 6, 7) THEN 1 ELSE 0 END), 0) AS FailedCount
	FROM dbo.ProcessedDocumentsStatistics WHERE LastModified >= @day AND ServerName = @serverName
	SELECT COUNT(*) AS FilesPerHr, CAST(ISNULL(SUM(CAST(FileSize AS bigint)), 0) / 1048576 AS int) AS MbPerHr
	FROM dbo.ProcessedDocumentsStatistics WHERE LastModified >= @hour AND ServerName = @serverName
GO
-- The statistics report (StatisticsReportGenerator), six result sets in this order: failure types;
-- per file type (type, Number, size Mb, time s, OCR share, average time s, failure rate, failed);
-- failed files and files with attachments in the same columns; per server (name, docs per hour, Mb
-- per hour); per day, hour, server and type; the failed files.
CREATE OR ALTER PROCEDURE dbo.sp_GetProcessedStatistics @startDate datetime, @endDate datetime
AS
	DECLARE @hours float
	SET @hours = DATEDIFF(hour, @startDate, @endDate)
	IF @hours < 1 SET @hours = 1
	SELECT CAST(FailureTypeId AS tinyint) AS FailureTypeId, FailureName FROM dbo.FailureType ORDER BY FailureTypeId
	SELECT ISNULL(FileExtension, '') AS [Type], COUNT(*) AS Number, ISNULL(SUM(CAST(FileSize AS float)), 0) / 1048576 AS SizeMb,
		ISNULL(SUM(CAST(TimeTaken AS float)), 0) / 1000 AS TimeSec, AVG(CASE WHEN OcrPerformed = 1 THEN 1.0 ELSE 0.0 END) AS OcrShare,
		ISNULL(AVG(CAST(TimeTaken AS float)), 0) / 1000 AS AverageTimeSec,
		AVG(CASE WHEN FailureType NOT IN (0, 1, 2, 6, 7) THEN 1.0 ELSE 0.0 END) AS FailureRate,
		SUM(CASE WHEN FailureType NOT IN (0, 1, 2, 6, 7) THEN 1 ELSE 0 END) AS Failed
	FROM dbo.ProcessedDocumentsStatistics WHERE LastModified >= @startDate AND LastModified < @endDate
	GROUP BY ISNULL(FileExtension, '') ORDER BY Number DESC
	SELECT N'Failed files' AS [Type], COUNT(*) AS Number, ISNULL(SUM(CAST(FileSize AS float)), 0) / 1048576 AS SizeMb,
		ISNULL(SUM(CAST(TimeTaken AS float)), 0) / 1000 AS TimeSec, AVG(CASE WHEN OcrPerformed = 1 THEN 1.0 ELSE 0.0 END) AS OcrShare,
		ISNULL(AVG(CAST(TimeTaken AS float)), 0) / 1000 AS AverageTimeSec, 1.0 AS FailureRate, COUNT(*) AS Failed
	FROM dbo.ProcessedDocumentsStatistics
	WHERE LastModified >= @startDate AND LastModified < @endDate AND FailureType NOT IN (0, 1, 2, 6, 7)
	HAVING COUNT(*) > 0
	UNION ALL
	SELECT N'Files with attachments', COUNT(*), ISNULL(SUM(CAST(FileSize AS float)), 0) / 1048576,
		ISNULL(SUM(CAST(TimeTaken AS float)), 0) / 1000, AVG(CASE WHEN OcrPerformed = 1 THEN 1.0 ELSE 0.0 END),
		ISNULL(AVG(CAST(TimeTaken AS float)), 0) / 1000, AVG(CASE WHEN FailureType NOT IN (0, 1, 2, 6, 7) THEN 1.0 ELSE 0.0 END),
		SUM(CASE WHEN FailureType NOT IN (0, 1, 2, 6, 7) THEN 1 ELSE 0 END)
	FROM dbo.ProcessedDocumentsStatistics
	WHERE LastModified >= @startDate AND LastModified < @endDate AND HasAttachments = 1
	HAVING COUNT(*) > 0
	SELECT ISNULL(ServerName, '') AS ServerName, COUNT(*) / @hours AS DocsPerHour,
		ISNULL(SUM(CAST(FileSize AS float)), 0) / 1048576 / @hours AS MbsPerHour
	FROM dbo.ProcessedDocumentsStatistics WHERE LastModified >= @startDate AND LastModified < @endDate
	GROUP BY ISNULL(ServerName, '') ORDER BY ISNULL(ServerName, '')
	SELECT CAST(CAST(LastModified AS date) AS datetime) AS [Day], DATEPART(hour, LastModified) AS [Hour], ISNULL(ServerName, '') AS [Server],
		ISNULL(FileExtension, '') AS Extension, COUNT(*) AS [Count], ISNULL(SUM(CAST(FileSize AS float)), 0) / 1048576 AS SizeMb,
		SUM(CASE WHEN FailureType NOT IN (0, 1, 2, 6, 7) THEN 1 ELSE 0 END) AS Failed
	FROM dbo.ProcessedDocumentsStatistics WHERE LastModified >= @startDate AND LastModified < @endDate
	GROUP BY CAST(CAST(LastModified AS date) AS datetime), DATEPART(hour, LastModified), ISNULL(ServerName, ''), ISNULL(FileExtension, '')
	ORDER BY [Day], [Hour], [Server], Extension
	SELECT DocumentUri AS URI, ISNULL(FileExtension, '') AS Extension, LastModified AS [Timestamp], CAST(FailureType AS int) AS FailureType,
		ISNULL(FailureMessage, '') AS Error, ISNULL(CAST(FileSize AS float), 0) / 1024 AS FileSize, OcrPerformed, HasAttachments
	FROM dbo.ProcessedDocumentsStatistics
	WHERE LastModified >= @startDate AND LastModified < @endDate AND FailureType NOT IN (0, 1, 2, 6, 7)
	ORDER BY LastModified
GO
CREATE OR ALTER PROCEDURE dbo.sp_DeleteDocumentStatistics @documentUri nvarchar(2100)
AS
	DELETE FROM dbo.ProcessedDocumentsStatistics WHERE UriHash = HASHBYTES('MD5', @documentUri)
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetAllFailureTypes
AS
	SELECT FailureTypeId, FailureName FROM dbo.FailureType ORDER BY FailureTypeId
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetAllFilterSettings
AS
	SELECT SettingName, Exclude, ValuesList FROM dbo.FilterSetting
GO
-- The named rule set at the given version, or its latest version when no version is given.
CREATE OR ALTER PROCEDURE dbo.sp_GetRuleSetData @name nvarchar(128), @majorversion int = NULL, @minorversion int = NULL
AS
	SELECT TOP 1 Name, MajorVersion, MinorVersion, RuleSet, Status, AssemblyPath, ActivityName, ModifiedDate
	FROM dbo.RuleSet
	WHERE Name = @name AND (@majorversion IS NULL OR (MajorVersion = @majorversion AND MinorVersion = ISNULL(@minorversion, 0)))
	ORDER BY MajorVersion DESC, MinorVersion DESC
GO
-- A preview (or download) of a processed document found for a search concept.
CREATE OR ALTER PROCEDURE dbo.sp_LogPreview @documentUri nvarchar(2000), @userid uniqueidentifier = NULL, @concept nvarchar(100) = NULL, @hash bigint = NULL
AS
	DECLARE @id int
	SELECT @id = ProcessedDocumentId FROM dbo.ProcessedDocuments WHERE UriHash = HASHBYTES('MD5', @documentUri)
	IF @id IS NOT NULL
	BEGIN
		UPDATE dbo.KeyConcept SET PreviewCount = PreviewCount + 1, ZaltatecRank = PreviewCount + 1 + 2 * DownloadCount
		WHERE ProcessedDocumentId = @id AND Concept = ISNULL(@concept, '')
		IF @@ROWCOUNT = 0
			INSERT INTO dbo.KeyConcept (ProcessedDocumentId, Concept, PreviewCount, DownloadCount, ZaltatecRank) VALUES (@id, ISNULL(@concept, ''), 1, 0, 1)
	END
GO
CREATE OR ALTER PROCEDURE dbo.sp_LogDownload @documentUri nvarchar(2000), @userid uniqueidentifier = NULL, @concept nvarchar(100) = NULL, @hash bigint = NULL
AS
	DECLARE @id int
	SELECT @id = ProcessedDocumentId FROM dbo.ProcessedDocuments WHERE UriHash = HASHBYTES('MD5', @documentUri)
	IF @id IS NOT NULL
	BEGIN
		UPDATE dbo.KeyConcept SET DownloadCount = DownloadCount + 1, ZaltatecRank = PreviewCount + 2 * (DownloadCount + 1)
		WHERE ProcessedDocumentId = @id AND Concept = ISNULL(@concept, '')
		IF @@ROWCOUNT = 0
			INSERT INTO dbo.KeyConcept (ProcessedDocumentId, Concept, PreviewCount, DownloadCount, ZaltatecRank) VALUES (@id, ISNULL(@concept, ''), 0, 1, 2)
	END
GO
-- ZaltatecRank link pages: the first processed document id of every 50 documents with ranked concepts.
CREATE OR ALTER PROCEDURE dbo.sp_GetLinkPageStartEndIds
AS
	SELECT k.ProcessedDocumentId
	FROM (SELECT DISTINCT ProcessedDocumentId FROM dbo.KeyConcept WHERE ZaltatecRank > 0) k
	WHERE (SELECT COUNT(DISTINCT k2.ProcessedDocumentId) FROM dbo.KeyConcept k2
		WHERE k2.ZaltatecRank > 0 AND k2.ProcessedDocumentId < k.ProcessedDocumentId) % 50 = 0
	ORDER BY k.ProcessedDocumentId
GO
-- The ranked concepts of the documents from @startProcessedDocumentID up to (not including) @endProcessedDocumentID.
CREATE OR ALTER PROCEDURE dbo.sp_GetKeyConceptDocumentUrls @startProcessedDocumentID int, @endProcessedDocumentID int = NULL
AS
	SELECT k.ProcessedDocumentId, k.Concept, k.DownloadCount, k.PreviewCount, k.ZaltatecRank, d.DocumentUri AS DisplayUrl
	FROM dbo.KeyConcept k JOIN dbo.ProcessedDocuments d ON d.ProcessedDocumentId = k.ProcessedDocumentId
	WHERE k.ZaltatecRank > 0 AND k.ProcessedDocumentId >= @startProcessedDocumentID
		AND (@endProcessedDocumentID IS NULL OR k.ProcessedDocumentId < @endProcessedDocumentID)
	ORDER BY k.ProcessedDocumentId, k.ZaltatecRank DESC
