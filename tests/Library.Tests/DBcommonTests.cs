/*
 * Tests each DBcommon and AccessDB call against a TdsServer that the static constructor starts
 * once per test run, on a free port with a new SQLite file. Every test shares the static
 * AccessDB.sConn and the Items rows, procedures and function created there. Tests that change
 * sConn restore it in finally so the tests after them still reach the server. Tests that write
 * data use their own tables, Notes and Flags, so the expected Items ids stay fixed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Library
{
    // The jobs of the library, called as a caller calls them, against the SQL Server stand-in in stubs/.
    public class DBcommonTests
    {
        static DBcommonTests()
        {
            // Port 0 lets the system pick a free port, read back through server.Port; the GUID
            // file name keeps data from earlier runs out.
            TdsServer server = new TdsServer(0, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sqlite"));
            AccessDB.sConn = "Data Source=127.0.0.1," + server.Port + ";User ID=sa;Password=sa";
            // The _pro tests depend on the st_processSQL defined by this script.
            DBcommon.doSQL(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "st_processSQL.sql")));
            DBcommon.doSQL("CREATE TABLE Items (Id INT PRIMARY KEY, Name NVARCHAR(50), Hidden BIT)");
            // Id 3 is the only hidden row, and most expected id lists below follow from that:
            // st_listItems gives 1, 2, 4, 5, 6.
            DBcommon.doSQL("INSERT INTO Items VALUES (1, N'a', 0), (2, N'b', 0), (3, N'c', 1), (4, N'd', 0), (5, N'e', 0), (6, N'f', 0)");
            DBcommon.doSQL("CREATE PROCEDURE st_listItems AS SELECT Id FROM Items WHERE Hidden = 0");
            DBcommon.doSQL("CREATE PROCEDURE st_findItems @name NVARCHAR(50), @id INT, @hidden BIT AS " +
                "SELECT Id FROM Items WHERE Id >= @id AND Hidden = @hidden; SELECT @name AS Name");
            // st_echo returns each parameter unchanged, so the test can see what type each string
            // parameter was bound as.
            DBcommon.doSQL("CREATE PROCEDURE st_echo @text NVARCHAR(50), @number INT, @day DATE, @flag BIT, @other NVARCHAR(10) AS " +
                "SELECT @text, @number, @day, @flag, @other");
            DBcommon.doSQL("CREATE FUNCTION fn_multiply(@a INT, @b INT) RETURNS INT AS BEGIN RETURN @a * @b END");
        }

        /// <summary>
        /// Convert.ToInt32 is used because integer columns arrive as 8-byte integers (long).
        /// </summary>
        static int[] Ids(DataTable table) => table.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["Id"])).ToArray();

        static SqlParameter[] Find(int id, bool hidden) =>
            new[] { new SqlParameter("@name", "x"), new SqlParameter("@id", id), new SqlParameter("@hidden", hidden) };

        [Fact]
        public void TestConnect_IsTrueWhileTheServerAnswersAndFalseWhenNothingListens()
        {
            Assert.True(AccessDB.TestConnect());
            string sConn = AccessDB.sConn;
            // With a pool of one connection, the second TestConnect can only open if the first one
            // returned its connection. Otherwise it waits out the 2-second timeout.
            AccessDB.sConn = sConn + ";Max Pool Size=1;Connect Timeout=2";
            try { Assert.True(AccessDB.TestConnect() && AccessDB.TestConnect()); }
            finally { AccessDB.sConn = sConn; }
            // A port is bound just to learn that it is free, then released, so nothing listens
            // there when TestConnect tries.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            AccessDB.sConn = "Data Source=127.0.0.1," + ((IPEndPoint)free.LocalEndpoint).Port + ";User ID=sa;Password=sa;Connect Timeout=2";
            free.Stop();
            try { Assert.False(AccessDB.TestConnect()); }
            finally { AccessDB.sConn = sConn; }
        }

        [Fact]
        public void SetError_DescribesAnSqlExceptionThrownByTheServer()
        {
            AccessDB.setError(Assert.Throws<SqlException>(() => DBcommon.doSQL("SELECT * FROM NoSuchTable")));
            // DesErr is fixed user-facing text in <b> tags, while the server's own message appears
            // only in DesErr_SYS.
            Assert.Equal("<b>Xuất hiện lỗi trong quá trình lưu dữ liệu, xin vui lòng kiểm tra lại !.</b>", AccessDB.DesErr);
            Assert.Contains("no such table: NoSuchTable", AccessDB.DesErr_SYS);
        }

        [Fact]
        public void DoSQL_ReturnsTheRowsAffectedAndThrowsOnBadSQL()
        {
            DBcommon.doSQL("CREATE TABLE Notes (Id INT, Text NVARCHAR(50))");
            // One INSERT with two row values counts as 2 rows affected.
            Assert.Equal(2, DBcommon.doSQL("INSERT INTO Notes VALUES (1, N'x'), (2, N'y')"));
            Assert.Equal(1, DBcommon.doSQL("UPDATE Notes SET Text = @text WHERE Id = @id",
                new SqlParameter("@text", SqlDbType.NVarChar, 50) { Value = "z" }, new SqlParameter("@id", SqlDbType.Int) { Value = 2 }));
            Assert.Equal("z", DBcommon.GetValue_SQL("SELECT Text FROM Notes WHERE Id = 2"));
            Assert.Throws<SqlException>(() => DBcommon.doSQL("UPDATE NoSuchTable SET x = @x", new SqlParameter("@x", SqlDbType.Int) { Value = 1 }));
        }

        [Fact]
        public void DoSQL_pro_RunsTheSQLThroughSt_processSQLAndIsFalseOnBadSQL()
        {
            DBcommon.doSQL("CREATE TABLE Flags (Id INT)");
            Assert.True(DBcommon.doSQL_pro("INSERT INTO Flags VALUES (7)"));
            // GetValue_SQL returns text, so the integer 7 is compared as "7".
            Assert.Equal("7", DBcommon.GetValue_SQL("SELECT Id FROM Flags"));
            Assert.False(DBcommon.doSQL_pro("INSERT INTO NoSuchTable VALUES (1)"));
        }

        [Fact]
        public void GetDataTable_produce_ReturnsTheResultSetsOfAStoredProcedure()
        {
            Assert.Equal(new[] { 1, 2, 4, 5, 6 }, Ids(DBcommon.getDataTable_produce("st_listItems")));
            // Ids of at least 5 that are not hidden: 5 and 6.
            Assert.Equal(new[] { 5, 6 }, Ids(DBcommon.getDataTable_produce("st_findItems", Find(5, false))));
            DataSet set = DBcommon.getDataSet_produce("st_findItems", Find(1, true));
            // Ids of at least 1 that are hidden leave only 3. The second table echoes @name, "x".
            Assert.Equal(new[] { 3 }, Ids(set.Tables[0]));
            Assert.Equal("x", set.Tables[1].Rows[0]["Name"]);
        }

        [Fact]
        public void GetDataTable_produce_BindsEachTypeOfTheStringParameters()
        {
            DataTable table = DBcommon.getDataTable_produce("st_echo", new[] { "text;1;héllo", "number;2;42", "day;3;2024-05-01", "flag;4;true", "other;9;7" });
            // The values 42 and true come back as long 42 and 1, and the date comes back as text.
            // Number 9 still binds "7" as text.
            Assert.Equal(new object[] { "héllo", 42L, "2024-05-01", 1L, "7" }, table.Rows[0].ItemArray);
        }

        [Fact]
        public void GetValue_function_ReturnsTheValueOfAScalarFunction()
        {
            // 6 * 7 = 42, returned as a long.
            Assert.Equal(42L, DBcommon.getValue_function("fn_multiply", "6, 7"));
        }

        [Fact]
        public void GetDataTable_SQL_FillsATableAndFailsAsEachOverloadSays()
        {
            Assert.Equal(new[] { 6, 5 }, Ids(DBcommon.GetDataTable_SQL("SELECT TOP 2 Id FROM Items ORDER BY Id DESC")));
            Assert.Equal(new[] { 4 }, Ids(DBcommon.GetDataTable_SQL("SELECT Id FROM Items WHERE Name = @name", new SqlParameter("@name", "d"))));
            // The two overloads fail differently: without parameters a bad query gives null, with
            // parameters it throws SqlException.
            Assert.Null(DBcommon.GetDataTable_SQL("SELECT * FROM NoSuchTable"));
            Assert.Throws<SqlException>(() => DBcommon.GetDataTable_SQL("SELECT * FROM NoSuchTable WHERE Id = @id", new SqlParameter("@id", 1)));
        }

        [Fact]
        public void GetDataTable_SQL_pro_ReturnsTheResultSetsThroughSt_processSQLAndNullOnBadSQL()
        {
            Assert.Equal(new[] { 3 }, Ids(DBcommon.GetDataTable_SQL_pro("SELECT Id FROM Items WHERE Hidden = 1")));
            DataSet set = DBcommon.GetDataTable_SQL_pro_DataSet("SELECT Id FROM Items WHERE Id = 1; SELECT Id FROM Items WHERE Id = 2");
            Assert.Equal(new[] { 1 }, Ids(set.Tables[0]));
            Assert.Equal(new[] { 2 }, Ids(set.Tables[1]));
            Assert.Null(DBcommon.GetDataTable_SQL_pro("SELECT * FROM NoSuchTable"));
            Assert.Null(DBcommon.GetDataTable_SQL_pro_DataSet("SELECT * FROM NoSuchTable"));
        }

        [Fact]
        public void GetValue_SQL_ReadsOneValueAndEmptyTextWhenNoRowComesBack()
        {
            Assert.Equal("e", DBcommon.GetValue_SQL("SELECT Name FROM Items WHERE Id = 5"));
            // When no row comes back, the result is empty text, not null.
            Assert.Equal("", DBcommon.GetValue_SQL("SELECT Name FROM Items WHERE Id = 99"));
            Assert.Equal("b", DBcommon.GetValue_SQL("SELECT Name FROM Items WHERE Id = @id", new SqlParameter("@id", 2)));
            Assert.Equal("", DBcommon.GetValue_SQL("SELECT Name FROM Items WHERE Id = @id", new SqlParameter("@id", 99)));
        }

        [Fact]
        public void GetDataTable_Paging_ReturnsEachPageOfTheRowsLeftAndNullOnBadSQL()
        {
            // With a page size of 2, the expected pages skip the hidden Id 3 even though no filter
            // is passed: 1 and 2, then 4 and 5, then only 6.
            Assert.Equal(new[] { 1, 2 }, Ids(DBcommon.GetDataTable_Paging("Items", "Id", "Id", 1, 2)));
            Assert.Equal(new[] { 4, 5 }, Ids(DBcommon.GetDataTable_Paging("Items", "Id", "Id", 2, 2)));
            Assert.Equal(new[] { 6 }, Ids(DBcommon.GetDataTable_Paging("Items", "Id", "Id", 3, 2)));
            // Hidden = 0 ordered by Id DESC gives 6, 5, 4, 2, 1, so page 2 is 4, 2 and page 3 is
            // 1.
            Assert.Equal(new[] { 4, 2 }, Ids(DBcommon.GetDataTable_Paging("Items", "Id, Name", "Id", "Hidden = 0", "Id DESC", 2, 2)));
            Assert.Equal(new[] { 1 }, Ids(DBcommon.GetDataTable_Paging("Items", "Id, Name", "Id", "Hidden = 0", "Id DESC", 3, 2)));
            // A bad table name or a bad where clause gives null, not an exception.
            Assert.Null(DBcommon.GetDataTable_Paging("NoSuchTable", "Id", "Id", 1, 2));
            Assert.Null(DBcommon.GetDataTable_Paging("Items", "Id", "Id", "NoSuchColumn = 1", "Id", 1, 2));
        }

        [Fact]
        public void BackUpDB_WritesTheBackupFileIntoTheFolderAndIsFalseWhenItFails()
        {
            // A new folder named by a GUID means the size check can only pass for a file this call
            // wrote.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            Assert.True(DBcommon.BackUpDB(folder, "backend", "backend.bak"));
            Assert.True(new FileInfo(Path.Combine(folder, "backend.bak")).Length > 0);
            // The backup fails when the target folder does not exist, and BackUpDB reports that as
            // false.
            Assert.False(DBcommon.BackUpDB(Path.Combine(folder, "missing"), "backend", "backend.bak"));
        }
    }
}
