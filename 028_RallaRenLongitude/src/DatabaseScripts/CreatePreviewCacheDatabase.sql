-- Run on master: the preview cache database #DATABASENAME# with the tables and stored procedures
-- the SQL preview storage calls. Batches are separated by lines holding only the batch word.
IF DB_ID(N'#DATABASENAME#') IS NULL CREATE DATABASE [#DATABASENAME#]
GO
USE [#DATABASENAME#]
GO
CREATE TABLE dbo.DocumentContainer (
	DocumentContainerId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	DocumentUri nvarchar(2000) NOT NULL,
	DocumentFullTextCatalog varbinary(max) NULL)

CREATE TABLE dbo.Document (
	DocumentId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	DocumentContainerId int NOT NULL REFERENCES dbo.DocumentContainer (DocumentContainerId) ON DELETE CASCADE,
	LuceneDocumentId int NOT NULL,
	FileName nvarchar(1000) NOT NULL,
	PageCount int NOT NULL,
	IsRootDocument bit NOT NULL,
	Stemmer tinyint NOT NULL)

CREATE TABLE dbo.DocumentMetadata (
	Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	MetadataKey nvarchar(255) NOT NULL,
	MetadataValue nvarchar(max) NOT NULL,
	DocumentId int NOT NULL REFERENCES dbo.Document (DocumentId) ON DELETE CASCADE)

CREATE TABLE dbo.DocumentPage (
	DocumentId int NOT NULL REFERENCES dbo.Document (DocumentId) ON DELETE CASCADE,
	PageNumber int NOT NULL,
	PageXml varbinary(max) NOT NULL,
	ResourceList nvarchar(max) NULL,
	Thumbnail varbinary(max) NULL,
	PRIMARY KEY (DocumentId, PageNumber))

CREATE TABLE dbo.Resource (
	ResourceKey int NOT NULL,
	DocumentId int NOT NULL REFERENCES dbo.Document (DocumentId) ON DELETE CASCADE,
	ResourceType nvarchar(50) NOT NULL,
	ResourceData varbinary(max) NOT NULL,
	PRIMARY KEY (DocumentId, ResourceKey))
GO
CREATE PROCEDURE dbo.InsertDocumentContainer @documentFullTextCatalog varbinary(max), @documentUri nvarchar(2000)
AS
	INSERT INTO dbo.DocumentContainer (DocumentUri, DocumentFullTextCatalog) VALUES (@documentUri, @documentFullTextCatalog)
	SELECT CAST(SCOPE_IDENTITY() AS int)
GO
CREATE PROCEDURE dbo.DeleteDocumentContainer @documentContainerId int
AS
	DELETE FROM dbo.DocumentContainer WHERE DocumentContainerId = @documentContainerId
GO
CREATE PROCEDURE dbo.GetContainerUriByDocumentId @ids nvarchar(max)
AS
	SELECT DISTINCT c.DocumentUri FROM dbo.DocumentContainer c JOIN dbo.Document d ON d.DocumentContainerId = c.DocumentContainerId
	WHERE ',' + @ids + ',' LIKE '%,' + CAST(d.DocumentId AS nvarchar(12)) + ',%'
GO
CREATE PROCEDURE dbo.InsertDocument @documentContainerId int, @luceneDocumentId int, @fileName nvarchar(1000), @pageCount int, @isRootDocument bit, @stemmer tinyint
AS
	INSERT INTO dbo.Document (DocumentContainerId, LuceneDocumentId, FileName, PageCount, IsRootDocument, Stemmer)
	VALUES (@documentContainerId, @luceneDocumentId, @fileName, @pageCount, @isRootDocument, @stemmer)
	SELECT CAST(SCOPE_IDENTITY() AS int)
GO
CREATE PROCEDURE dbo.InsertMetadata @MetadataKey nvarchar(255), @MetadataValue nvarchar(max), @DocumentId int
AS
	INSERT INTO dbo.DocumentMetadata (MetadataKey, MetadataValue, DocumentId) VALUES (@MetadataKey, @MetadataValue, @DocumentId)
GO
CREATE PROCEDURE dbo.InsertDocumentPage @documentId int, @pageNumber int, @pageXml varbinary(max), @resourceList nvarchar(max)
AS
	INSERT INTO dbo.DocumentPage (DocumentId, PageNumber, PageXml, ResourceList) VALUES (@documentId, @pageNumber, @pageXml, @resourceList)
GO
CREATE PROCEDURE dbo.InsertResource @resourceKey int, @resourceType nvarchar(50), @resourceData varbinary(max), @documentId int
AS
	INSERT INTO dbo.Resource (ResourceKey, ResourceType, ResourceData, DocumentId) VALUES (@resourceKey, @resourceType, @resourceData, @documentId)
GO
CREATE PROCEDURE dbo.GetDocumentContainer @documentContainerId int
AS
	SELECT DocumentUri, DocumentFullTextCatalog FROM dbo.DocumentContainer WHERE DocumentContainerId = @documentContainerId
	SELECT DocumentId, LuceneDocumentId, FileName, PageCount, IsRootDocument, Stemmer FROM dbo.Document WHERE DocumentContainerId = @documentContainerId
	SELECT m.Id, m.MetadataKey, m.MetadataValue, m.DocumentId FROM dbo.DocumentMetadata m JOIN dbo.Document d ON d.DocumentId = m.DocumentId
	WHERE d.DocumentContainerId = @documentContainerId
GO
CREATE PROCEDURE dbo.GetDocumentPage @documentContainerId int, @luceneDocumentId int, @pageNumber int, @cachedResources nvarchar(max)
AS
	DECLARE @documentId int, @resourceList nvarchar(max)
	SELECT @documentId = p.DocumentId, @resourceList = ',' + ISNULL(p.ResourceList, '') + ','
	FROM dbo.DocumentPage p JOIN dbo.Document d ON d.DocumentId = p.DocumentId
	WHERE d.DocumentContainerId = @documentContainerId AND d.LuceneDocumentId = @luceneDocumentId AND p.PageNumber = @pageNumber
	SELECT DocumentId, PageXml FROM dbo.DocumentPage WHERE DocumentId = @documentId AND PageNumber = @pageNumber
	SELECT DISTINCT r.ResourceKey FROM dbo.Resource r JOIN dbo.Document d ON d.DocumentId = r.DocumentId
	WHERE d.DocumentContainerId = @documentContainerId AND @resourceList LIKE '%,' + CAST(r.ResourceKey AS nvarchar(12)) + ',%'
	SELECT r.ResourceKey, r.ResourceType, r.ResourceData, r.DocumentId FROM dbo.Resource r JOIN dbo.Document d ON d.DocumentId = r.DocumentId
	WHERE d.DocumentContainerId = @documentContainerId AND @resourceList LIKE '%,' + CAST(r.ResourceKey AS nvarchar(12)) + ',%'
		AND ',' + ISNULL(@cachedResources, '') + ',' NOT LIKE '%,' + CAST(r.ResourceKey AS nvarchar(12)) + ',%'
GO
CREATE PROCEDURE dbo.sp_GetPageThumbnail @documentContainerId int, @luceneDocumentId int, @pageNumber int
AS
	SELECT p.Thumbnail FROM dbo.DocumentPage p JOIN dbo.Document d ON d.DocumentId = p.DocumentId
	WHERE d.DocumentContainerId = @documentContainerId AND d.LuceneDocumentId = @luceneDocumentId AND p.PageNumber = @pageNumber AND p.Thumbnail IS NOT NULL
GO
CREATE PROCEDURE dbo.sp_SetPageThumbnail @documentContainerId int, @luceneDocumentId int, @pageNumber int, @thumbnail varbinary(max)
AS
	UPDATE p SET Thumbnail = @thumbnail FROM dbo.DocumentPage p JOIN dbo.Document d ON d.DocumentId = p.DocumentId
	WHERE d.DocumentContainerId = @documentContainerId AND d.LuceneDocumentId = @luceneDocumentId AND p.PageNumber = @pageNumber
GO
CREATE PROCEDURE dbo.sp_DeletePreviews @xmlIds xml
AS
	DELETE FROM dbo.DocumentContainer WHERE DocumentContainerId IN (SELECT T.c.value('@ContainerID', 'int') FROM @xmlIds.nodes('/ROOT/ID') AS T(c))
GO
CREATE PROCEDURE dbo.sp_GetPreviewsNumber
AS
	SELECT COUNT(*) FROM dbo.DocumentContainer
