-- Run on master by DatabaseCreationHelper; #DATABASENAME# is the configuration database's name.
IF DB_ID(N'#DATABASENAME#') IS NULL CREATE DATABASE [#DATABASENAME#]
