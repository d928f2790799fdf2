-- Run on master: the preview cache database #DATABASENAME# at version 8.3. DatabaseScripts appends
-- 063's 8.3 preview cache upgrade script (tables and stored procedures the SQL preview storage calls),
-- which runs in the database this part switches to. Batches are separated by lines holding only the batch word.
IF DB_ID(N'#DATABASENAME#') IS NULL CREATE DATABASE [#DATABASENAME#]
GO
USE [#DATABASENAME#]
