-- Copies the data of an older portal database into the new one (SQL Server). Setup's ImportDatabase
-- fills in the two names. Every table of the new database's model that the old database also holds
-- is copied column by column, with foreign keys held off during the copy.
DECLARE @copy nvarchar(max) = N'';
SELECT @copy = @copy
    + N'IF OBJECT_ID(N''[{OldDatabase}].[dbo].' + QUOTENAME(t.name) + N''') IS NOT NULL BEGIN '
    + CASE WHEN EXISTS (SELECT 1 FROM [{NewDatabase}].sys.identity_columns i WHERE i.object_id = t.object_id)
        THEN N'SET IDENTITY_INSERT [{NewDatabase}].[dbo].' + QUOTENAME(t.name) + N' ON; ' ELSE N'' END
    + N'INSERT INTO [{NewDatabase}].[dbo].' + QUOTENAME(t.name) + N' (' + c.names + N') SELECT ' + c.names
    + N' FROM [{OldDatabase}].[dbo].' + QUOTENAME(t.name) + N'; '
    + CASE WHEN EXISTS (SELECT 1 FROM [{NewDatabase}].sys.identity_columns i WHERE i.object_id = t.object_id)
        THEN N'SET IDENTITY_INSERT [{NewDatabase}].[dbo].' + QUOTENAME(t.name) + N' OFF; ' ELSE N'' END
    + N'END '
FROM [{NewDatabase}].sys.tables t
CROSS APPLY (SELECT STRING_AGG(QUOTENAME(col.name), N', ') AS names FROM [{NewDatabase}].sys.columns col
    WHERE col.object_id = t.object_id AND col.is_computed = 0) c;

DECLARE @constraints nvarchar(max) = N'';
SELECT @constraints = @constraints + N'ALTER TABLE [{NewDatabase}].[dbo].' + QUOTENAME(name) + N' NOCHECK CONSTRAINT ALL; '
FROM [{NewDatabase}].sys.tables;
EXEC sp_executesql @constraints;

EXEC sp_executesql @copy;

SET @constraints = REPLACE(@constraints, N'NOCHECK', N'WITH CHECK CHECK');
EXEC sp_executesql @constraints;
