-- Configuration database: tables and the stored procedures the administration, import and
-- configuration storage code calls. Batches are separated by lines holding only the batch word.
CREATE TABLE dbo.LongitudeConfigurations (
	ParameterName varchar(100) NOT NULL PRIMARY KEY,
	ParameterValue nvarchar(1000) NULL)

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

CREATE TABLE dbo.TransferFolder (TransferFolder nvarchar(450) NOT NULL PRIMARY KEY)

CREATE TABLE dbo.ImportServer (
	ServerName nvarchar(32) NOT NULL PRIMARY KEY,
	[Order] int NOT NULL,
	AdminUrl nvarchar(255) NULL,
	ServiceId int NOT NULL DEFAULT 0,
	CpuUsage float NOT NULL,
	ServerMode int NOT NULL)

CREATE TABLE dbo.License (LicenseKey nvarchar(max) NOT NULL)

CREATE TABLE dbo.ContentSourcePreviewMapping (
	ContentSourceId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ContentSourceName nvarchar(255) NOT NULL,
	ConnectionString nvarchar(max) NOT NULL)

CREATE TABLE dbo.AlternateMapping (
	ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	SearchUrl nvarchar(300) NULL,
	IndexUrl nvarchar(300) NULL,
	Ordering int NULL)

CREATE TABLE dbo.ExportFile (
	FileId uniqueidentifier NOT NULL PRIMARY KEY,
	Status int NOT NULL,
	Data varbinary(max) NULL,
	ErrorMessage nvarchar(max) NULL)

CREATE TABLE dbo.OCRSupportedType (FileExtension varchar(30) NOT NULL PRIMARY KEY)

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

INSERT INTO dbo.SearchServiceConfiguration (Id, ServiceType) VALUES (1, 0)
GO
CREATE PROCEDURE dbo.sp_GetLongitudeConfigurationValue @ParameterName varchar(100), @ParameterValue nvarchar(1000) OUTPUT
AS
	SELECT @ParameterValue = ParameterValue FROM dbo.LongitudeConfigurations WHERE ParameterName = @ParameterName
GO
CREATE PROCEDURE dbo.sp_SetLongitudeConfigurationValue @ParameterName varchar(100), @ParameterValue nvarchar(1000)
AS
	UPDATE dbo.LongitudeConfigurations SET ParameterValue = @ParameterValue WHERE ParameterName = @ParameterName
	IF @@ROWCOUNT = 0
		INSERT INTO dbo.LongitudeConfigurations (ParameterName, ParameterValue) VALUES (@ParameterName, @ParameterValue)
GO
CREATE PROCEDURE dbo.sp_GetSearchServiceConfiguration
AS
	SELECT ServiceType FROM dbo.SearchServiceConfiguration WHERE Id = 1
GO
CREATE PROCEDURE dbo.sp_SaveTransferFolders @TransferFolders nvarchar(max)
AS
	DELETE FROM dbo.TransferFolder
	INSERT INTO dbo.TransferFolder (TransferFolder)
		SELECT DISTINCT T.c.value('@Folder', 'nvarchar(450)') FROM (SELECT CAST(@TransferFolders AS xml) AS x) AS X CROSS APPLY X.x.nodes('/ROOT/Server') AS T(c)
GO
CREATE PROCEDURE dbo.sp_GetSsaProfile
AS
	SELECT ServiceType, AdminDbName, AdminDbconnectionString, PropertyStoreDBName, PropertyStoreDbConnectionString,
		AdministrationGroup, LinkedServerAlias, ImportRules
	FROM dbo.SearchServiceConfiguration WHERE Id = 1
	SELECT TransferFolder FROM dbo.TransferFolder
GO
CREATE PROCEDURE dbo.sp_SetSsaProfile @adminGroup nvarchar(64), @TransferFolders nvarchar(max), @ssaAdminDbConnectionString nvarchar(255),
	@ssaAdminDbName nvarchar(255), @ssaPropertyStoreDbName nvarchar(255), @ssaPropertyStoreDbConnectionString nvarchar(255), @LinkedServerAlias nvarchar(255)
AS
	UPDATE dbo.SearchServiceConfiguration SET ServiceType = 1, AdministrationGroup = @adminGroup,
		AdminDbconnectionString = @ssaAdminDbConnectionString, AdminDbName = @ssaAdminDbName,
		PropertyStoreDBName = @ssaPropertyStoreDbName, PropertyStoreDbConnectionString = @ssaPropertyStoreDbConnectionString,
		LinkedServerAlias = @LinkedServerAlias
	WHERE Id = 1
	EXEC dbo.sp_SaveTransferFolders @TransferFolders
GO
CREATE PROCEDURE dbo.GetFastProfile
AS
	SELECT ServiceType, AdministrationGroup FROM dbo.SearchServiceConfiguration WHERE Id = 1
	SELECT TransferFolder FROM dbo.TransferFolder
GO
CREATE PROCEDURE dbo.sp_SetFastProfile @adminGroup nvarchar(64), @TransferFolders nvarchar(max), @SearchServiceType int
AS
	UPDATE dbo.SearchServiceConfiguration SET ServiceType = @SearchServiceType, AdministrationGroup = @adminGroup WHERE Id = 1
	EXEC dbo.sp_SaveTransferFolders @TransferFolders
GO
CREATE PROCEDURE dbo.GetImportServers
AS
	SELECT ServerName, [Order], AdminUrl, ServiceId, CpuUsage, ServerMode FROM dbo.ImportServer ORDER BY [Order]
GO
CREATE PROCEDURE dbo.sp_SaveImportServer @name nvarchar(32), @order int, @adminUrl nvarchar(255), @cpuUsage float, @mode int
AS
	IF @order < 0
		SELECT @order = ISNULL(MAX([Order]), 0) + 1 FROM dbo.ImportServer
	UPDATE dbo.ImportServer SET [Order] = @order, AdminUrl = @adminUrl, CpuUsage = @cpuUsage, ServerMode = @mode WHERE ServerName = @name
	IF @@ROWCOUNT = 0
		INSERT INTO dbo.ImportServer (ServerName, [Order], AdminUrl, CpuUsage, ServerMode) VALUES (@name, @order, @adminUrl, @cpuUsage, @mode)
GO
CREATE PROCEDURE dbo.sp_RemoveImportServer @name nvarchar(32)
AS
	DELETE FROM dbo.ImportServer WHERE ServerName = @name
GO
CREATE PROCEDURE dbo.GetLicense
AS
	SELECT TOP 1 LicenseKey FROM dbo.License
GO
CREATE PROCEDURE dbo.SaveLicense @lKey nvarchar(max)
AS
	DELETE FROM dbo.License
	INSERT INTO dbo.License (LicenseKey) VALUES (@lKey)
GO
CREATE PROCEDURE dbo.GetContentSourcePreviewMappingByID @contentSourceId int
AS
	SELECT ContentSourceId, ContentSourceName, ConnectionString FROM dbo.ContentSourcePreviewMapping WHERE ContentSourceId = @contentSourceId
GO
CREATE PROCEDURE dbo.GetContentSourcePreviewMappingByDocumentUri @DocumentUri nvarchar(2000)
AS
	SELECT TOP 1 m.ContentSourceId, m.ContentSourceName, m.ConnectionString
	FROM dbo.ContentSourcePreviewMapping m JOIN dbo.CrawledDocument d ON d.ContentSource = m.ContentSourceName
	WHERE d.Path = @DocumentUri
GO
CREATE PROCEDURE dbo.sp_GetAllPreviewDatabases
AS
	SELECT ContentSourceId, ContentSourceName, ConnectionString FROM dbo.ContentSourcePreviewMapping ORDER BY ContentSourceId
GO
CREATE PROCEDURE dbo.sp_DeletePreviewDatabase @id int
AS
	DELETE FROM dbo.ContentSourcePreviewMapping WHERE ContentSourceId = @id
GO
CREATE PROCEDURE dbo.GetDocumentsPropertiesByLongitudeID @LongitudeID nvarchar(1000), @OutPutValue nvarchar(4000) OUTPUT
AS
	SET @OutPutValue = (SELECT LongitudeIdentifier, SessionId, Path, Size, ContentSource, ContentType, ContentClass, LastModifiedTime
		FROM dbo.CrawledDocument WHERE LongitudeIdentifier = @LongitudeID FOR XML RAW('Document'))
GO
CREATE PROCEDURE dbo.GetFastCrawledDocuments @sessionId int
AS
	SELECT LongitudeIdentifier, SessionId, Path, Size, ContentSource, ContentType, ContentClass, LastModifiedTime, Hash
	FROM dbo.CrawledDocument WHERE SessionId = @sessionId
GO
CREATE PROCEDURE dbo.sp_DeleteCrawledDocument @documentUri nvarchar(2000)
AS
	DELETE FROM dbo.CrawledDocument WHERE Path = @documentUri
GO
CREATE PROCEDURE dbo.GetAllAlternateMapping
AS
	SELECT ID, SearchUrl, IndexUrl, Ordering FROM dbo.AlternateMapping ORDER BY Ordering
GO
CREATE PROCEDURE dbo.UpdateAlternateMapping @ID int, @SearchUrl nvarchar(300), @IndexUrl nvarchar(300), @Ordering int
AS
	UPDATE dbo.AlternateMapping SET SearchUrl = @SearchUrl, IndexUrl = @IndexUrl, Ordering = @Ordering WHERE ID = @ID
GO
CREATE PROCEDURE dbo.InsertAlternateMapping @SearchUrl nvarchar(300), @IndexUrl nvarchar(300), @Ordering int
AS
	INSERT INTO dbo.AlternateMapping (SearchUrl, IndexUrl, Ordering) VALUES (@SearchUrl, @IndexUrl, @Ordering)
GO
CREATE PROCEDURE dbo.DeleteAlternateMapping @ID int
AS
	DELETE FROM dbo.AlternateMapping WHERE ID = @ID
GO
CREATE PROCEDURE dbo.sp_AddFileProcessingRecord @fileId uniqueidentifier
AS
	INSERT INTO dbo.ExportFile (FileId, Status) VALUES (@fileId, 0)
GO
CREATE PROCEDURE dbo.sp_SaveFile @fileId uniqueidentifier, @data varbinary(max)
AS
	UPDATE dbo.ExportFile SET Status = 1, Data = @data WHERE FileId = @fileId
GO
CREATE PROCEDURE dbo.sp_ReportFileProcessingError @fileId uniqueidentifier, @errorMessage nvarchar(max)
AS
	UPDATE dbo.ExportFile SET Status = 2, ErrorMessage = @errorMessage WHERE FileId = @fileId
GO
CREATE PROCEDURE dbo.sp_GetFile @fileId uniqueidentifier
AS
	SELECT Status, Data, ErrorMessage FROM dbo.ExportFile WHERE FileId = @fileId
GO
CREATE PROCEDURE dbo.sp_DeleteFile @fileId uniqueidentifier
AS
	DELETE FROM dbo.ExportFile WHERE FileId = @fileId
GO
CREATE PROCEDURE dbo.sp_GetAllOCRSupportedTypes
AS
	SELECT FileExtension FROM dbo.OCRSupportedType ORDER BY FileExtension
GO
CREATE PROCEDURE dbo.sp_InsertOCRSupportedType @FileExtension varchar(30)
AS
	IF NOT EXISTS (SELECT 1 FROM dbo.OCRSupportedType WHERE FileExtension = @FileExtension)
		INSERT INTO dbo.OCRSupportedType (FileExtension) VALUES (@FileExtension)
GO
CREATE PROCEDURE dbo.sp_DeleteOCRSupportedType @FileExtension varchar(30)
AS
	DELETE FROM dbo.OCRSupportedType WHERE FileExtension = @FileExtension
