-- Run on the configuration database: maps the content source to the encrypted preview cache connection string.
INSERT INTO [#CONFIGURATIONDATABASENAME#].dbo.ContentSourcePreviewMapping (ContentSourceName, ConnectionString) VALUES (N'#CONTENTSOURCENAME#', N'#PREVIEWDATABASECONNECTIONSTRING#')
