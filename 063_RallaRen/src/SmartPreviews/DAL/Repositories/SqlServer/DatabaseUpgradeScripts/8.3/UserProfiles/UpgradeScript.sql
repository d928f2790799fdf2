-- Upgrade of the user profiles database to 8.3: the reviews and research notebook tables and the
-- procedures DocumentReviewRepository and ResearchNotebookRepository call.
-- Batches are separated by lines holding only the batch word.
IF OBJECT_ID(N'dbo.DocumentReview') IS NULL
CREATE TABLE dbo.DocumentReview (
	ProcessedDocumentId int NOT NULL,
	UserId uniqueidentifier NOT NULL,
	DocumentUri nvarchar(2100) NOT NULL,
	Author nvarchar(255) NOT NULL,
	Rating int NOT NULL,
	ReviewTitle nvarchar(64) NOT NULL,
	ReviewText nvarchar(500) NOT NULL,
	CreatedTime datetime NOT NULL,
	LastModifiedTime datetime NOT NULL,
	PRIMARY KEY (ProcessedDocumentId, UserId))

IF OBJECT_ID(N'dbo.ResearchNote') IS NULL
CREATE TABLE dbo.ResearchNote (
	UserId uniqueidentifier NOT NULL,
	ProcessedDocumentId int NOT NULL,
	LuceneDocumentId int NOT NULL,
	PageNumber int NOT NULL,
	SnippetDocumentId int NOT NULL,
	DocumentUri nvarchar(2100) NOT NULL,
	DocumentTitle nvarchar(300) NOT NULL,
	Preview varbinary(max) NULL,
	SnippetDocumentUri nvarchar(100) NULL,
	Tags nvarchar(4000) NULL,
	Created datetime NOT NULL DEFAULT GETUTCDATE(),
	[Order] int NOT NULL DEFAULT 0,
	PRIMARY KEY (UserId, ProcessedDocumentId, LuceneDocumentId, PageNumber, SnippetDocumentId))

IF OBJECT_ID(N'dbo.UserLogin') IS NULL
CREATE TABLE dbo.UserLogin (LoginName nvarchar(255) NOT NULL PRIMARY KEY, UserId uniqueidentifier NOT NULL DEFAULT NEWID())

IF OBJECT_ID(N'dbo.DbSettings') IS NULL
CREATE TABLE dbo.DbSettings (EnableUserProfileFallbackMode bit NOT NULL)
GO
CREATE OR ALTER FUNCTION dbo.fn_GetDatabaseVersion() RETURNS varchar(20) AS BEGIN RETURN '8.3' END
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetDocumentReviews @documentUri nvarchar(2100)
AS
SELECT * FROM dbo.DocumentReview WHERE DocumentUri = @documentUri ORDER BY LastModifiedTime DESC
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetDocumentRatingStats @documentUri nvarchar(2100)
AS
SELECT AVG(CAST(Rating AS float)) AS Rating, COUNT(*) AS ReviewCount FROM dbo.DocumentReview WHERE DocumentUri = @documentUri HAVING COUNT(*) > 0
GO
-- @xml lists the documents as children of the root carrying a URL attribute.
CREATE OR ALTER PROCEDURE dbo.sp_GetDocumentsRatingStats @xml xml
AS
SELECT r.DocumentUri, AVG(CAST(r.Rating AS float)) AS Rating, COUNT(*) AS ReviewCount
FROM dbo.DocumentReview r
WHERE r.DocumentUri IN (SELECT x.value('@URL', 'nvarchar(2100)') FROM @xml.nodes('/*/*') AS t(x))
GROUP BY r.DocumentUri
GO
-- One review per user and document: publishing again replaces it and keeps its creation time.
CREATE OR ALTER PROCEDURE dbo.sp_PublishReview @processedDocumentId int, @userId uniqueidentifier, @documentUri nvarchar(2100), @author nvarchar(255),
	@rating tinyint, @reviewTitle nvarchar(64), @reviewText nvarchar(500), @Created datetime OUTPUT, @LastModified datetime OUTPUT
AS
SET @LastModified = GETUTCDATE()
UPDATE dbo.DocumentReview SET DocumentUri = @documentUri, Author = @author, Rating = @rating, ReviewTitle = @reviewTitle,
	ReviewText = @reviewText, LastModifiedTime = @LastModified, @Created = CreatedTime
WHERE ProcessedDocumentId = @processedDocumentId AND UserId = @userId
IF @@ROWCOUNT = 0
BEGIN
	SET @Created = @LastModified
	INSERT INTO dbo.DocumentReview VALUES (@processedDocumentId, @userId, @documentUri, @author, @rating, @reviewTitle, @reviewText, @Created, @LastModified)
END
GO
-- Returns the rows from @positionNumber (0-based) on; the return value is the number of matches.
CREATE OR ALTER PROCEDURE dbo.sp_SearchReviews @query nvarchar(300), @docUri nvarchar(2100), @positionNumber int, @positionCount int
AS
DECLARE @total int
SELECT @total = COUNT(*) FROM dbo.DocumentReview
WHERE (@docUri IS NULL OR DocumentUri = @docUri)
	AND (@query IS NULL OR ReviewTitle LIKE '%' + @query + '%' OR ReviewText LIKE '%' + @query + '%' OR Author LIKE '%' + @query + '%')
SELECT * FROM dbo.DocumentReview
WHERE (@docUri IS NULL OR DocumentUri = @docUri)
	AND (@query IS NULL OR ReviewTitle LIKE '%' + @query + '%' OR ReviewText LIKE '%' + @query + '%' OR Author LIKE '%' + @query + '%')
ORDER BY LastModifiedTime DESC OFFSET @positionNumber ROWS FETCH NEXT @positionCount ROWS ONLY
RETURN @total
GO
-- @xml: <Reviews><Review ID="processed document id" UserID="user id"/></Reviews>
CREATE OR ALTER PROCEDURE dbo.sp_DeleteReviews @xml xml, @userName nvarchar(100)
AS
DELETE r FROM dbo.DocumentReview r
JOIN (SELECT x.value('@ID', 'int') AS Id, x.value('@UserID', 'uniqueidentifier') AS UserId FROM @xml.nodes('/Reviews/Review') AS t(x)) d
	ON d.Id = r.ProcessedDocumentId AND d.UserId = r.UserId
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetUserNotebook @userID uniqueidentifier
AS
SELECT * FROM dbo.ResearchNote WHERE UserId = @userID ORDER BY [Order], Created
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetUserNotebookFilterByTags @userID uniqueidentifier, @searchTag nvarchar(200)
AS
SELECT n.* FROM dbo.ResearchNote n
WHERE n.UserId = @userID AND EXISTS (SELECT 1 FROM STRING_SPLIT(n.Tags, ',') s WHERE LTRIM(RTRIM(s.value)) = @searchTag)
ORDER BY n.[Order], n.Created
GO
CREATE OR ALTER PROCEDURE dbo.sp_AddResearchNote @userId uniqueidentifier, @documentUri nvarchar(2100), @documentTitle nvarchar(300),
	@processedDocumentId int, @luceneDocumentId int, @pageNumber int, @snippetDocumentId int, @preview varbinary(max),
	@snippetDocumentUri nvarchar(100), @created datetime OUTPUT
AS
SET @created = GETUTCDATE()
INSERT INTO dbo.ResearchNote (UserId, ProcessedDocumentId, LuceneDocumentId, PageNumber, SnippetDocumentId, DocumentUri, DocumentTitle,
	Preview, SnippetDocumentUri, Created, [Order])
SELECT @userId, @processedDocumentId, @luceneDocumentId, @pageNumber, @snippetDocumentId, @documentUri, @documentTitle,
	@preview, @snippetDocumentUri, @created, ISNULL(MAX([Order]) + 1, 0)
FROM dbo.ResearchNote WHERE UserId = @userId
GO
CREATE OR ALTER PROCEDURE dbo.sp_AddTagsToResearchNote @userId uniqueidentifier, @documentTitle nvarchar(300), @processedDocumentId int,
	@luceneDocumentId int, @pageNumber int, @snippetDocumentId int, @tags nvarchar(4000)
AS
UPDATE dbo.ResearchNote SET Tags = @tags
WHERE UserId = @userId AND ProcessedDocumentId = @processedDocumentId AND LuceneDocumentId = @luceneDocumentId
	AND PageNumber = @pageNumber AND SnippetDocumentId = @snippetDocumentId
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetTagsFromResearchNote @userId uniqueidentifier, @documentTitle nvarchar(300), @processedDocumentId int,
	@luceneDocumentId int, @pageNumber int, @snippetDocumentId int
AS
SELECT Tags FROM dbo.ResearchNote
WHERE UserId = @userId AND ProcessedDocumentId = @processedDocumentId AND LuceneDocumentId = @luceneDocumentId
	AND PageNumber = @pageNumber AND SnippetDocumentId = @snippetDocumentId
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetAvailableTags @userID uniqueidentifier
AS
SELECT LTRIM(RTRIM(s.value)) AS Tag, COUNT(*) AS RefCount
FROM dbo.ResearchNote n CROSS APPLY STRING_SPLIT(n.Tags, ',') s
WHERE n.UserId = @userID AND LTRIM(RTRIM(s.value)) <> ''
GROUP BY LTRIM(RTRIM(s.value)) ORDER BY Tag
GO
CREATE OR ALTER PROCEDURE dbo.sp_DeleteNotebookPage @userId uniqueidentifier, @processedDocumentId int, @luceneDocumentId int, @pageNumber int, @snippetDocumentId int
AS
DELETE FROM dbo.ResearchNote
WHERE UserId = @userId AND ProcessedDocumentId = @processedDocumentId AND LuceneDocumentId = @luceneDocumentId
	AND PageNumber = @pageNumber AND SnippetDocumentId = @snippetDocumentId
GO
CREATE OR ALTER PROCEDURE dbo.sp_UpdateResearchNoteOrder @userId uniqueidentifier, @processedDocumentId int, @luceneDocumentId int, @pageNumber int,
	@snippetDocumentId int, @order int
AS
UPDATE dbo.ResearchNote SET [Order] = @order
WHERE UserId = @userId AND ProcessedDocumentId = @processedDocumentId AND LuceneDocumentId = @luceneDocumentId
	AND PageNumber = @pageNumber AND SnippetDocumentId = @snippetDocumentId
GO
CREATE OR ALTER PROCEDURE dbo.sp_CleanResearchNotebook @userId uniqueidentifier
AS
DELETE FROM dbo.ResearchNote WHERE UserId = @userId
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetDataForExportToExcel @userID uniqueidentifier
AS
SELECT UserId, ProcessedDocumentId, LuceneDocumentId, PageNumber, Created, DocumentUri, DocumentTitle, [Order]
FROM dbo.ResearchNote WHERE UserId = @userID ORDER BY [Order], Created
GO
-- A login seen for the first time is given a new user id.
CREATE OR ALTER PROCEDURE dbo.sp_GetUserId @loginName nvarchar(255)
AS
IF NOT EXISTS (SELECT 1 FROM dbo.UserLogin WHERE LoginName = @loginName)
	INSERT INTO dbo.UserLogin (LoginName) VALUES (@loginName)
SELECT UserId FROM dbo.UserLogin WHERE LoginName = @loginName
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetDbSettings
AS
SELECT TOP 1 EnableUserProfileFallbackMode FROM dbo.DbSettings
