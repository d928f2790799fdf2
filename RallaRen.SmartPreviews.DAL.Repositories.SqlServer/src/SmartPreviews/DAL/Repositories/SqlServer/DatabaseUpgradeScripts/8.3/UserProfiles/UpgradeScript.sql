-- Upgrade of the user profiles database to 8.3, also appended by 028's DatabaseScripts to
-- CreateUserProfileDatabase.sql: the reviews and research notebook tables and the procedures
-- DocumentReviewRepository and ResearchNotebookRepository call, each created only when missing or
-- replaced. Batches are separated by lines holding only the batch word.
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

-- One row per tag of a research note (the note's Tags split at commas).
IF OBJECT_ID(N'dbo.ResearchNoteTag') IS NULL
CREATE TABLE dbo.ResearchNoteTag (
	UserId uniqueidentifier NOT NULL,
	ProcessedDocumentId int NOT NULL,
	LuceneDocumentId int NOT NULL,
	PageNumber int NOT NULL,
	SnippetDocumentId int NOT NULL,
	Tag nvarchar(200) NOT NULL,
	PRIMARY KEY (UserId, ProcessedDocumentId, LuceneDocumentId, PageNumber, SnippetDocumentId, Tag))

IF OBJECT_ID(N'dbo.UserLogin') IS NULL
CREATE TABLE dbo.UserLogin (LoginName nvarchar(255) NOT NULL PRIMARY KEY, UserId uniqueidentifier NOT NULL)

IF OBJECT_ID(N'dbo.DbSettings') IS NULL
CREATE TABLE dbo.DbSettings (EnableUserProfileFallbackMode bit NOT NULL)
GO
CREATE OR ALTER FUNCTION dbo.fn_GetDatabaseVersion() RETURNS varchar(20) AS BEGIN RETURN '8.3' END
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetDocumentReviews @documentUri nvarchar(2100)
AS
	SELECT ProcessedDocumentId, UserId, DocumentUri, Author, Rating, ReviewTitle, ReviewText, CreatedTime, LastModifiedTime
	FROM dbo.DocumentReview WHERE DocumentUri = @documentUri ORDER BY LastModifiedTime DESC
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetDocumentRatingStats @documentUri nvarchar(2100)
AS
	SELECT AVG(CAST(Rating AS float)) AS Rating, COUNT(*) AS ReviewCount FROM dbo.DocumentReview WHERE DocumentUri = @documentUri HAVING COUNT(*) > 0
GO
-- @xml lists the documents as elements carrying a URL attribute; one row per reviewed document.
CREATE OR ALTER PROCEDURE dbo.sp_GetDocumentsRatingStats @xml xml
AS
	DECLARE @s nvarchar(max), @p int, @e int
	SET @s = CAST(@xml AS nvarchar(max))
	CREATE TABLE #Urls (DocumentUri nvarchar(2100) NOT NULL)
	SET @p = CHARINDEX(' URL="', @s)
	WHILE @p > 0
	BEGIN
		SET @e = CHARINDEX('"', @s, @p + 6)
		INSERT INTO #Urls (DocumentUri) VALUES (REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(SUBSTRING(@s, @p + 6, @e - @p - 6),
			'&quot;', '"'), '&apos;', ''''), '&lt;', '<'), '&gt;', '>'), '&amp;', '&'))
		SET @p = CHARINDEX(' URL="', @s, @e + 1)
	END
	SELECT r.DocumentUri, AVG(CAST(r.Rating AS float)) AS Rating, COUNT(*) AS ReviewCount
	FROM dbo.DocumentReview r
	WHERE r.DocumentUri IN (SELECT DocumentUri FROM #Urls)
	GROUP BY r.DocumentUri
	DROP TABLE #Urls
GO
-- One review per user and document: publishing again replaces it and keeps its creation time.
CREATE OR ALTER PROCEDURE dbo.sp_PublishReview @processedDocumentId int, @userId uniqueidentifier, @documentUri nvarchar(2100), @author nvarchar(255),
	@rating tinyint, @reviewTitle nvarchar(64), @reviewText nvarchar(500), @Created datetime OUTPUT, @LastModified datetime OUTPUT
AS
	SET @LastModified = GETUTCDATE()
	SET @Created = NULL
	SELECT @Created = CreatedTime FROM dbo.DocumentReview WHERE ProcessedDocumentId = @processedDocumentId AND UserId = @userId
	IF @Created IS NULL
	BEGIN
		SET @Created = @LastModified
		INSERT INTO dbo.DocumentReview (ProcessedDocumentId, UserId, DocumentUri, Author, Rating, ReviewTitle, ReviewText, CreatedTime, LastModifiedTime)
		VALUES (@processedDocumentId, @userId, @documentUri, ISNULL(@author, ''), @rating, @reviewTitle, @reviewText, @Created, @LastModified)
	END
	ELSE
		UPDATE dbo.DocumentReview SET DocumentUri = @documentUri, Author = ISNULL(@author, ''), Rating = @rating, ReviewTitle = @reviewTitle,
			ReviewText = @reviewText, LastModifiedTime = @LastModified
		WHERE ProcessedDocumentId = @processedDocumentId AND UserId = @userId
GO
-- Returns the matching reviews from @positionNumber (0-based) on; the return value is the number of matches.
CREATE OR ALTER PROCEDURE dbo.sp_SearchReviews @query nvarchar(300), @docUri nvarchar(2100), @positionNumber int, @positionCount int
AS
	DECLARE @total int
	SELECT @total = COUNT(*) FROM dbo.DocumentReview
	WHERE (@docUri IS NULL OR DocumentUri = @docUri)
		AND (@query IS NULL OR ReviewTitle LIKE '%' + @query + '%' OR ReviewText LIKE '%' + @query + '%' OR Author LIKE '%' + @query + '%')
	SELECT ProcessedDocumentId, UserId, DocumentUri, Author, Rating, ReviewTitle, ReviewText, CreatedTime, LastModifiedTime
	FROM dbo.DocumentReview
	WHERE (@docUri IS NULL OR DocumentUri = @docUri)
		AND (@query IS NULL OR ReviewTitle LIKE '%' + @query + '%' OR ReviewText LIKE '%' + @query + '%' OR Author LIKE '%' + @query + '%')
	ORDER BY LastModifiedTime DESC OFFSET @positionNumber ROWS FETCH NEXT @positionCount ROWS ONLY
	RETURN @total
GO
-- @xml: <Reviews><Review ID="processed document id" UserID="user id" />...</Reviews>
CREATE OR ALTER PROCEDURE dbo.sp_DeleteReviews @xml xml, @userName nvarchar(100) = NULL
AS
	DECLARE @s nvarchar(max), @p int, @e int, @id int, @userId uniqueidentifier
	SET @s = CAST(@xml AS nvarchar(max))
	SET @p = CHARINDEX(' ID="', @s)
	WHILE @p > 0
	BEGIN
		SET @e = CHARINDEX('"', @s, @p + 5)
		SET @id = CAST(SUBSTRING(@s, @p + 5, @e - @p - 5) AS int)
		SET @p = CHARINDEX(' UserID="', @s, @e + 1)
		SET @e = CHARINDEX('"', @s, @p + 9)
		SET @userId = CAST(SUBSTRING(@s, @p + 9, @e - @p - 9) AS uniqueidentifier)
		DELETE FROM dbo.DocumentReview WHERE ProcessedDocumentId = @id AND UserId = @userId
		SET @p = CHARINDEX(' ID="', @s, @e + 1)
	END
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetUserNotebook @userID uniqueidentifier
AS
	SELECT UserId, ProcessedDocumentId, LuceneDocumentId, PageNumber, SnippetDocumentId, DocumentUri, DocumentTitle, Preview,
		SnippetDocumentUri, Tags, Created, [Order]
	FROM dbo.ResearchNote WHERE UserId = @userID ORDER BY [Order], Created
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetUserNotebookFilterByTags @userID uniqueidentifier, @searchTag nvarchar(200)
AS
	SELECT n.UserId, n.ProcessedDocumentId, n.LuceneDocumentId, n.PageNumber, n.SnippetDocumentId, n.DocumentUri, n.DocumentTitle, n.Preview,
		n.SnippetDocumentUri, n.Tags, n.Created, n.[Order]
	FROM dbo.ResearchNote n
	WHERE n.UserId = @userID AND EXISTS (SELECT 1 FROM dbo.ResearchNoteTag t
		WHERE t.UserId = n.UserId AND t.ProcessedDocumentId = n.ProcessedDocumentId AND t.LuceneDocumentId = n.LuceneDocumentId
			AND t.PageNumber = n.PageNumber AND t.SnippetDocumentId = n.SnippetDocumentId AND t.Tag = LTRIM(RTRIM(@searchTag)))
	ORDER BY n.[Order], n.Created
GO
-- A page already in the notebook is kept; @created is its creation time. A new page goes last.
CREATE OR ALTER PROCEDURE dbo.sp_AddResearchNote @userId uniqueidentifier, @documentUri nvarchar(2100), @documentTitle nvarchar(300),
	@processedDocumentId int, @luceneDocumentId int, @pageNumber int, @snippetDocumentId int, @preview varbinary(max),
	@snippetDocumentUri nvarchar(100), @created datetime OUTPUT
AS
	DECLARE @order int
	SET @created = NULL
	SELECT @created = Created FROM dbo.ResearchNote
	WHERE UserId = @userId AND ProcessedDocumentId = @processedDocumentId AND LuceneDocumentId = @luceneDocumentId
		AND PageNumber = @pageNumber AND SnippetDocumentId = @snippetDocumentId
	IF @created IS NULL
	BEGIN
		SET @created = GETUTCDATE()
		SELECT @order = ISNULL(MAX([Order]) + 1, 0) FROM dbo.ResearchNote WHERE UserId = @userId
		INSERT INTO dbo.ResearchNote (UserId, ProcessedDocumentId, LuceneDocumentId, PageNumber, SnippetDocumentId, DocumentUri, DocumentTitle,
			Preview, SnippetDocumentUri, Created, [Order])
		VALUES (@userId, @processedDocumentId, @luceneDocumentId, @pageNumber, @snippetDocumentId, @documentUri, ISNULL(@documentTitle, ''),
			@preview, @snippetDocumentUri, @created, @order)
	END
GO
-- @tags: the note's tags separated by commas; replaces the note's tags.
CREATE OR ALTER PROCEDURE dbo.sp_AddTagsToResearchNote @userId uniqueidentifier, @documentTitle nvarchar(300), @processedDocumentId int,
	@luceneDocumentId int, @pageNumber int, @snippetDocumentId int, @tags nvarchar(4000)
AS
	DECLARE @rest nvarchar(4000), @p int, @tag nvarchar(200)
	UPDATE dbo.ResearchNote SET Tags = @tags
	WHERE UserId = @userId AND ProcessedDocumentId = @processedDocumentId AND LuceneDocumentId = @luceneDocumentId
		AND PageNumber = @pageNumber AND SnippetDocumentId = @snippetDocumentId
	IF @@ROWCOUNT = 0 RETURN
	DELETE FROM dbo.ResearchNoteTag
	WHERE UserId = @userId AND ProcessedDocumentId = @processedDocumentId AND LuceneDocumentId = @luceneDocumentId
		AND PageNumber = @pageNumber AND SnippetDocumentId = @snippetDocumentId
	SET @rest = ISNULL(@tags, '') + ','
	SET @p = CHARINDEX(',', @rest)
	WHILE @p > 0
	BEGIN
		SET @tag = LTRIM(RTRIM(SUBSTRING(@rest, 1, @p - 1)))
		SET @rest = SUBSTRING(@rest, @p + 1, 4000)
		IF @tag <> '' AND NOT EXISTS (SELECT 1 FROM dbo.ResearchNoteTag
			WHERE UserId = @userId AND ProcessedDocumentId = @processedDocumentId AND LuceneDocumentId = @luceneDocumentId
				AND PageNumber = @pageNumber AND SnippetDocumentId = @snippetDocumentId AND Tag = @tag)
			INSERT INTO dbo.ResearchNoteTag (UserId, ProcessedDocumentId, LuceneDocumentId, PageNumber, SnippetDocumentId, Tag)
			VALUES (@userId, @processedDocumentId, @luceneDocumentId, @pageNumber, @snippetDocumentId, @tag)
		SET @p = CHARINDEX(',', @rest)
	END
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
	SELECT Tag, COUNT(*) AS RefCount FROM dbo.ResearchNoteTag WHERE UserId = @userID GROUP BY Tag ORDER BY Tag
GO
CREATE OR ALTER PROCEDURE dbo.sp_DeleteNotebookPage @userId uniqueidentifier, @processedDocumentId int, @luceneDocumentId int, @pageNumber int, @snippetDocumentId int
AS
	DELETE FROM dbo.ResearchNoteTag
	WHERE UserId = @userId AND ProcessedDocumentId = @processedDocumentId AND LuceneDocumentId = @luceneDocumentId
		AND PageNumber = @pageNumber AND SnippetDocumentId = @snippetDocumentId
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
	DELETE FROM dbo.ResearchNoteTag WHERE UserId = @userId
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
		INSERT INTO dbo.UserLogin (LoginName, UserId) VALUES (@loginName, NEWID())
	SELECT UserId FROM dbo.UserLogin WHERE LoginName = @loginName
GO
CREATE OR ALTER PROCEDURE dbo.sp_GetDbSettings
AS
	SELECT TOP 1 EnableUserProfileFallbackMode FROM dbo.DbSettings
