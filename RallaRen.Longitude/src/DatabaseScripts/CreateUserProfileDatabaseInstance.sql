-- Run on master: the user profiles database $(DatabaseName).
IF DB_ID(N'$(DatabaseName)') IS NULL CREATE DATABASE [$(DatabaseName)]
