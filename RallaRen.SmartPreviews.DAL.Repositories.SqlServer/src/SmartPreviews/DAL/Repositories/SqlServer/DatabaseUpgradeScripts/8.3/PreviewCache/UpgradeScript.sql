-- Upgrade of a preview cache database to 8.3, also appended by 028's DatabaseScripts to
-- CreatePreviewCacheDatabase.sql (after its USE batch): the tables and procedures the SQL preview
-- storage calls, each created only when missing or replaced. Batches are separated by lines holding
-- only the batch word.
IF OBJECT_ID(N'dbo.DocumentContainer') IS NULL
CREATE TABLE dbo.DocumentContainer (
	DocumentContainerId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	DocumentUri nvarchar(2000) NOT NULL,
	DocumentFullTextCatalog varbinary(max) NULL)

IF OBJECT_ID(N'dbo.Document') IS NULL
CREATE TABLE dbo.Document (
	DocumentId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	DocumentContainerId int NOT NULL REFERENCES dbo.DocumentContainer (DocumentContainerId),
	LuceneDocumentId int NOT NULL,
	FileName nvarchar(1000) NOT NULL,
	PageCount int NOT NULL,
	IsRootDocument bit NOT NULL,
	Stemmer tinyint NOT NULL)

IF OBJECT_ID(N'dbo.DocumentMetadata') IS NULL
CREATE TABLE dbo.DocumentMetadata (
	Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	MetadataKey nvarchar(255) NOT NULL,
	MetadataValue nvarchar(max) NOT NULL,
	DocumentId int NOT NULL REFERENCES dbo.Document (DocumentId))

-- ResourceList: the keys of the page's resources, each followed by a comma.
IF OBJECT_ID(N'dbo.DocumentPage') IS NULL
CREATE TABLE dbo.DocumentPage (
	DocumentId int NOT NULL REFERENCES dbo.Document (DocumentId),
	PageNumber int NOT NULL,
	PageXml varbinary(max) NOT NULL,
	ResourceList nvarchar(max) NULL,
	Thumbnail varbinary(max) NULL,
	PRIMARY KEY (DocumentId, PageNumber))

IF OBJECT_ID(N'dbo.Resource') IS NULL
CREATE TABLE dbo.Resource (
	ResourceKey int NOT NULL,
	DocumentId int NOT NULL REFERENCES dbo.Document (DocumentId),
	ResourceType nvarchar(50) NOT NULL,
	ResourceData varbinary(max) NOT NULL,
	PRIMARY KEY (DocumentId, ResourceKey))
GO
CREATE OR ALTER FUNCTION dbo.fn_GetDatabaseVersion() RETURNS varchar(20) AS BEGIN RETURN '8.3' END
GO
CREATE OR ALTER PROCEDURE dbo.InsertDocumentContainer @documentFullTextCatalog varbinary(max), @documentUri nvarchar(2000)
AS
	INSERT INTO dbo.DocumentContainer (DocumentUri, DocumentFullTextCatalog) VALUES (@documentUri, @documentFullTextCatalog)
	SELECT CAST(SCOPE_IDENTITY() AS int)
GO
-- Removes the container with its documents, pages, resources and metadata.
CREATE OR ALTER PROCEDURE dbo.DeleteDocumentContainer @documentContainerId int
AS
	DELETE FROM dbo.Resource WHERE DocumentId IN (SELECT DocumentId FROM dbo.Document WHERE DocumentContainerId = @documentContainerId)
	DELETE FROM dbo.DocumentPage WHERE DocumentId IN (SELECT DocumentId FROM dbo.Document WHERE DocumentContainerId = @documentContainerId)
	DELETE FROM dbo.DocumentMetadata WHERE DocumentId IN (SELECT DocumentId FROM dbo.Document WHERE DocumentContainerId = @documentContainerId)
	DELETE FROM dbo.Document WHERE DocumentContainerId = @documentContainerId
	DELETE FROM dbo.DocumentContainer WHERE DocumentContainerId = @documentContainerId
GO
-- @ids: document ids separated by commas.
CREATE OR ALTER PROCEDURE dbo.GetContainerUriByDocumentId @ids nvarchar(max)
AS
	SELECT DISTINCT c.DocumentUri FROM dbo.DocumentContainer c JOIN dbo.Document d ON d.DocumentContainerId = c.DocumentContainerId
	WHERE CHARINDEX(',' + CAST(d.DocumentId AS nvarchar(12)) + ',', ',' + @ids + ',') > 0
GO
CREATE OR ALTER PROCEDURE dbo.InsertDocument @documentContainerId int, @luceneDocumentId int, @fileName nvarchar(1000), @pageCount int, @isRootDocument bit, @stemmer tinyint
AS
	INSERT INTO dbo.Document (DocumentContainerId, LuceneDocumentId, FileName, PageCount, IsRootDocument, Stemmer)
	VALUES (@documentContainerId, @luceneDocumentId, ISNULL(@fileName, ''), @pageCount, @isRootDocument, @stemmer)
	SELECT CAST(SCOPE_IDENTITY() AS int)
GO
CREATE OR ALTER PROCEDURE dbo.InsertMetadata @MetadataKey nvarchar(255), @MetadataValue nvarchar(max), @DocumentId int
AS
	INSERT INTO dbo.DocumentMetadata (MetadataKey, MetadataValue, DocumentId) VALUES (@MetadataKey, ISNULL(@MetadataValue, ''), @DocumentId)
GO
CREATE OR ALTER PROCEDURE dbo.InsertDocumentPage @documentId int, @pageNumber int, @pageXml varbinary(max), @resourceList nvarchar(max)
AS
	INSERT INTO dbo.DocumentPage (DocumentId, PageNumber, PageXml, ResourceList) VALUES (@documentId, @pageNumber, @pageXml, @resourceList)
GO
CREATE OR ALTER PROCEDURE dbo.InsertResource @resourceKey int, @resourceType nvarchar(50), @resourceData varbinary(max), @documentId int
AS
	INSERT INTO dbo.Resource (ResourceKey, ResourceType, ResourceData, DocumentId) VALUES (@resourceKey, @resourceType, @resourceData, @documentId)
GO
-- Three result sets: the container, its documents, their metadata.
CREATE OR ALTER PROCEDURE dbo.GetDocumentContainer @documentContainerId int
AS
	SELECT DocumentUri, DocumentFullTextCatalog FROM dbo.DocumentContainer WHERE DocumentContainerId = @documentContainerId
	SELECT DocumentId, LuceneDocumentId, FileName, PageCount, IsRootDocument, Stemmer FROM dbo.Document
	WHERE DocumentContainerId = @documentContainerId ORDER BY DocumentId
	SELECT m.Id, m.MetadataKey, m.MetadataValue, m.DocumentId FROM dbo.DocumentMetadata m JOIN dbo.Document d ON d.DocumentId = m.DocumentId
	WHERE d.DocumentContainerId = @documentContainerId ORDER BY m.Id
GO
-- Three result sets: the page (DocumentId, PageXml); the keys of its resources; the data of those
-- resources not listed in @cachedResources (keys separated by commas).
CREATE OR ALTER PROCEDURE dbo.GetDocumentPage @documentContainerId int, @luceneDocumentId int, @pageNumber int, @cachedResources nvarchar(max)
AS
	DECLARE @documentId int, @resourceList nvarchar(max)
	SELECT @documentId = p.DocumentId, @resourceList = ',' + ISNULL(p.ResourceList, '') + ','
	FROM dbo.DocumentPage p JOIN dbo.Document d ON d.DocumentId = p.DocumentId
	WHERE d.DocumentContainerId = @documentContainerId AND d.LuceneDocumentId = @luceneDocumentId AND p.PageNumber = @pageNumber
	SELECT DocumentId, PageXml FROM dbo.DocumentPage WHERE DocumentId = @documentId AND PageNumber = @pageNumber
	SELECT ResourceKey FROM dbo.Resource
	WHERE DocumentId = @documentId AND CHARINDEX(',' + CAST(ResourceKey AS nvarchar(12)) + ',', @resourceList) > 0
	SELECT ResourceKey, ResourceType, ResourceData, DocumentId FROM dbo.Resource
	WHERE DocumentId = @documentId AND CHARINDEX(',' + CAST(ResourceKey AS nvarchar(12)) + ',', @resourceList) > 0
		AND CHARINDEX(',' + CAST(ResourceKey AS nvarchar(12)) + ',', ',' + ISNULL(@cachedResources, '') + ',') = 0
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetPageThumbnail @documentContainerId int, @luceneDocumentId int, @pageNumber int
AS
	SELECT p.Thumbnail FROM dbo.DocumentPage p JOIN dbo.Document d ON d.DocumentId = p.DocumentId
	WHERE d.DocumentContainerId = @documentContainerId AND d.LuceneDocumentId = @luceneDocumentId AND p.PageNumber = @pageNumber AND p.Thumbnail IS NOT NULL
GO
CREATE OR ALTER PROCEDURE dbo.sp_SetPageThumbnail @documentContainerId int, @luceneDocumentId int, @pageNumber int, @thumbnail varbinary(max)
AS
	UPDATE dbo.DocumentPage SET Thumbnail = @thumbnail
	WHERE PageNumber = @pageNumber AND DocumentId IN (SELECT DocumentId FROM dbo.Document
		WHERE DocumentContainerId = @documentContainerId AND LuceneDocumentId = @luceneDocumentId)
GO
-- @xmlIds: <ROOT><ID ContainerID="..." />...</ROOT>; deletes those containers.
CREATE OR ALTER PROCEDURE dbo.sp_DeletePreviews @xmlIds xml
AS
	DECLARE @s nvarchar(max), @p int, @e int, @id int
	SET @s = CAST(@xmlIds AS nvarchar(max))
	SET @p = CHARINDEX(' ContainerID="', @s)
	WHILE @p > 0
	BEGIN
		SET @e = CHARINDEX('"', @s, @p + 14)
		SET @id = CAST(SUBSTRING(@s, @p + 14, @e - @p - 14) AS int)
		EXEC dbo.DeleteDocumentContainer @id
		SET @p = CHARINDEX(' ContainerID="', @s, @e + 1)
	END
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetPreviewsNumber
AS
	SELECT COUNT(*) FROM dbo.DocumentContainer
