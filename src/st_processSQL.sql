-- st_processSQL: runs the SQL text it is given and hands back whatever result sets it yields.
-- Install it by running this file once on the database; running it again does no harm.
CREATE OR ALTER PROCEDURE st_processSQL
    @sSQL NVARCHAR(MAX)
AS
    EXEC sp_executesql @sSQL
