/*
 * Runs the library's DBcommon and AccessDB helpers once each against the database whose connection
 * string is the first argument, printing each result. The helpers all read the static
 * AccessDB.sConn, so it is set before anything else. Setup comes next and must run before the
 * calls that use it: st_processSQL.sql, then a fresh Items table with five rows, two procedures
 * and fn_multiply. Show prints a DataTable's rows, and Find builds the parameters shared by two
 * st_findItems calls. The run ends by backing up database "backend" to a temp file and printing
 * that file's size.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace Library
{
    // Example: calls every helper of the library once on its own small table.
    // Usage: dotnet run --project example -- "CONNECTION STRING"
    class Example
    {
        static void Main(string[] args)
        {
            // With no argument, args[0] throws IndexOutOfRangeException before anything connects.
            AccessDB.sConn = args[0];
            Console.WriteLine("TestConnect: " + AccessDB.TestConnect());
            // The script is read from the build output folder, so it must be copied there;
            // doSQL_pro and the _pro readers go through the st_processSQL it defines.
            DBcommon.doSQL(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "st_processSQL.sql")));
            // Dropping first lets the example run again, since the inserts reuse primary keys 1 to
            // 5 and would otherwise collide.
            DBcommon.doSQL("DROP TABLE IF EXISTS Items");
            DBcommon.doSQL("CREATE TABLE Items (Id INT PRIMARY KEY, Name NVARCHAR(50), Hidden BIT)");
            // Only i == 3 sets Hidden, so st_listItems later gives Ids 1, 2, 4, 5 and the Hidden =
            // 1 query gives only Id 3.
            for (int i = 1; i <= 5; i++)
                Console.WriteLine("doSQL insert " + i + ": " + DBcommon.doSQL("INSERT INTO Items VALUES (@id, @name, @hidden)",
                    new SqlParameter("@id", SqlDbType.Int) { Value = i },
                    new SqlParameter("@name", SqlDbType.NVarChar, 50) { Value = "item " + i },
                    new SqlParameter("@hidden", SqlDbType.Bit) { Value = i == 3 }));
            DBcommon.doSQL("CREATE OR ALTER PROCEDURE st_listItems AS SELECT Id, Name FROM Items WHERE Hidden = 0");
            // Two result sets: the matching rows, then one row echoing @name and @day.
            DBcommon.doSQL("CREATE OR ALTER PROCEDURE st_findItems @name NVARCHAR(50), @id INT, @day DATE, @hidden BIT AS " +
                "SELECT Id, Name FROM Items WHERE Id >= @id AND Hidden = @hidden; SELECT @name AS Name, @day AS Day");
            DBcommon.doSQL("CREATE OR ALTER FUNCTION fn_multiply(@a INT, @b INT) RETURNS INT AS BEGIN RETURN @a * @b END");

            // This query is meant to fail, so that setError can be shown filling DesErr and
            // DesErr_SYS; only the first line of DesErr_SYS is printed.
            try { DBcommon.doSQL("SELECT * FROM NoSuchTable"); }
            catch (SqlException ex)
            {
                AccessDB.setError(ex);
                Console.WriteLine("setError: " + AccessDB.DesErr + " / " + AccessDB.DesErr_SYS.Split('\n')[0]);
            }
            // The tests expect True for the update and False for the bad table.
            Console.WriteLine("doSQL_pro: " + DBcommon.doSQL_pro("UPDATE Items SET Name = N'first' WHERE Id = 1") + ", bad SQL: " + DBcommon.doSQL_pro("UPDATE NoSuchTable SET x = 1"));
            Show("getDataTable_produce(name)", DBcommon.getDataTable_produce("st_listItems"));
            // Each string is name;number;value, and the leading @ of the name is left off.
            Show("getDataTable_produce(name, string[])", DBcommon.getDataTable_produce("st_findItems", new[] { "name;1;text", "id;2;2", "day;3;2024-05-01", "hidden;4;false" }));
            // With @id 4 and @hidden false, the first set is Ids 4 and 5.
            Show("getDataTable_produce(name, SqlParameter[])", DBcommon.getDataTable_produce("st_findItems", Find()));
            foreach (DataTable table in DBcommon.getDataSet_produce("st_findItems", Find()).Tables) Show("getDataSet_produce", table);
            // The arguments go as one comma-separated string, and 6 * 7 prints 42.
            Console.WriteLine("getValue_function: " + DBcommon.getValue_function("fn_multiply", "6, 7"));
            // TOP 2 with the descending order gives Ids 5 and 4.
            Show("GetDataTable_SQL(sql)", DBcommon.GetDataTable_SQL("SELECT TOP 2 Id, Name FROM Items ORDER BY Id DESC"));
            Show("GetDataTable_SQL(sql, params)", DBcommon.GetDataTable_SQL("SELECT Id, Name FROM Items WHERE Id = @id", new SqlParameter("@id", 2)));
            Show("GetDataTable_SQL_pro", DBcommon.GetDataTable_SQL_pro("SELECT COUNT(*) AS Total FROM Items"));
            foreach (DataTable table in DBcommon.GetDataTable_SQL_pro_DataSet("SELECT Id FROM Items WHERE Hidden = 1; SELECT MAX(Id) AS MaxId FROM Items").Tables) Show("GetDataTable_SQL_pro_DataSet", table);
            // This prints "first" only if the doSQL_pro update at 36 succeeded.
            Console.WriteLine("GetValue_SQL(sql): " + DBcommon.GetValue_SQL("SELECT Name FROM Items WHERE Id = 1"));
            Console.WriteLine("GetValue_SQL(sql, params): " + DBcommon.GetValue_SQL("SELECT Name FROM Items WHERE Id = @id", new SqlParameter("@id", 4)));
            Show("GetDataTable_Paging page 2", DBcommon.GetDataTable_Paging("Items", "Id", "Id", 2, 2));
            // The arguments are table, columns, key, where clause, order, page and page size, with
            // pages counted from 1.
            Show("GetDataTable_Paging(columns, where) page 2", DBcommon.GetDataTable_Paging("Items", "Id, Name", "Id", "Id > 1", "Id DESC", 2, 2));
            string file = Path.Combine(Path.GetTempPath(), "backend-example.bak");
            // File.Delete does not throw when the file is absent, and clearing the file first
            // means the size printed comes from this backup.
            File.Delete(file);
            // The folder and file name are passed separately. If no backup file was written,
            // FileInfo.Length throws FileNotFoundException.
            Console.WriteLine("BackUpDB: " + DBcommon.BackUpDB(Path.GetTempPath().TrimEnd('/'), "backend", "backend-example.bak") + ", " + new FileInfo(file).Length + " bytes in " + file);
        }

        static SqlParameter[] Find()
        {
            // @day is typed as SqlDbType.Date so that a date, not a datetime, is sent.
            return new[] { new SqlParameter("@name", "params"), new SqlParameter("@id", 4), new SqlParameter("@day", SqlDbType.Date) { Value = new DateTime(2024, 12, 31) }, new SqlParameter("@hidden", false) };
        }

        static void Show(string title, DataTable table)
        {
            Console.WriteLine(title + ":");
            // ItemArray holds the column values in order; a DBNull prints as an empty string.
            foreach (DataRow row in table.Rows) Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
        }
    }
}
