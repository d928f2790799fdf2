-- Run on the configuration database: records the encrypted user profiles connection string.
UPDATE [#CONFIGURATIONDATABASENAME#].dbo.LongitudeConfigurations SET ParameterValue = N'#USERPROFILESDATABASECONNECTIONSTRING#' WHERE ParameterName = 'UserProfilesDatabaseConnectionString'
IF @@ROWCOUNT = 0
	INSERT INTO [#CONFIGURATIONDATABASENAME#].dbo.LongitudeConfigurations (ParameterName, ParameterValue) VALUES ('UserProfilesDatabaseConnectionString', N'#USERPROFILESDATABASECONNECTIONSTRING#')
