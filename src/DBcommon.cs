/*
 * Static helpers that run SQL text, stored procedures and scalar functions against the database
 * named by the connection string in AccessDB.sConn, so that value must be set before any call.
 * Each method builds its own connection through AccessDB.get_Conn, opens it for one command and
 * closes it in a finally block, so no connection or command is shared between calls. Many methods
 * do not run the SQL text directly: they hand it to the stored procedure st_processSQL as the
 * NVarChar parameter @sSQL, and that procedure decides how it runs. Failure handling differs per
 * method: some rethrow, while others return false or null. The paging helpers and BackUpDB build
 * their statements by string concatenation and then run them through the same execution paths.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;

namespace Library
{
    /// <summary>
    /// Holds no state of its own; every member is static, and the only shared value is the
    /// connection string read through AccessDB.
    /// </summary>
    public class DBcommon
    {
        #region spDoSQL

        /// <summary>
        /// Thực thi câu lệnh SQL
        /// </summary>
        /// <param name="SQL"></param>
        /// <returns></returns>
        public static int doSQL(string SQL)
        {
            // A new connection per call means each statement runs in its own session, so temporary
            // tables or SET options from one call are not seen by the next.
            SqlConnection connect = new AccessDB().get_Conn();
            SqlCommand command = new SqlCommand(SQL, connect);

            try
            {
                command.Prepare();
                connect.Open();
                // The value is the row count reported by ExecuteNonQuery, which ADO.NET gives as
                // -1 for statements other than INSERT, UPDATE and DELETE. The finally block still
                // closes the connection after this value has been taken.
                return command.ExecuteNonQuery();
            }
            catch (Exception te)
            {
                throw te;
            }
            finally
            {
                if (connect != null) connect.Close();
                if (command != null) command.Dispose();
            }

        }

        public static int doSQL(string SQL, params SqlParameter[] pr)
        {
            SqlConnection connect = new AccessDB().get_Conn();
            SqlCommand command = new SqlCommand(SQL, connect);
            // Each SqlParameter instance can be passed only once, because Add rejects a parameter
            // already held by another command's collection, and that collection is never cleared
            // here.
            for (int i = 0; i < pr.Length; i++)
            {
                command.Parameters.Add(pr[i]);
            }

            try
            {
                connect.Open();
                command.Prepare();
                return command.ExecuteNonQuery();
            }
            catch (Exception te)
            {
                throw te;
            }
            finally
            {
                if (connect != null) connect.Close();
                if (command != null) command.Dispose();
            }

        }
        #endregion

        /// <summary>
        /// Thực thi 1 thủ tục hệ thống quy định : st_processSQL 
        /// làm việc vơi thủ tục này để xử lý cơ sở dữ liệu nhanh hơn với kích cỡ dữ liệu lớn
        /// </summary>
        /// <param name="sSQL"></param>
        public static bool doSQL_pro(string sSQL)
        {
            SqlConnection conn = new AccessDB().get_Conn();
            // The SQL text is not executed as given; it is passed to st_processSQL, and what
            // actually runs depends on that procedure.
            SqlCommand comm = new SqlCommand("st_processSQL", conn);
            comm.CommandType = CommandType.StoredProcedure;
            comm.Parameters.Add("@sSQL", SqlDbType.NVarChar).Value = sSQL;
            try
            {
                comm.Prepare();
                conn.Open();
                comm.ExecuteNonQuery();
                return true;
            }
            catch { return false; }
            finally
            {
                if (conn != null) conn.Close();
                if (comm != null) comm.Dispose();
            }
        }

        #region getDataTable_produce
        /// <summary>
        /// Lấy dữ liệu từ 1 thủ tục cụ thể
        /// </summary>
        /// <param name="Name_Produce"></param>
        /// <returns></returns>
        public static DataTable getDataTable_produce(string Name_Produce)
        {
            SqlConnection connect = new AccessDB().get_Conn();
            SqlCommand command = new SqlCommand(Name_Produce, connect);
            command.CommandType = CommandType.StoredProcedure;

            try
            {
                SqlDataAdapter ad = new SqlDataAdapter(command);
                DataTable tb = new DataTable();
                // Opening the connection before Fill means Fill leaves it open afterwards, so the
                // Close in finally is what releases it.
                connect.Open();

                // Filling a DataTable loads only the first result set the procedure returns.
                ad.Fill(tb);
                return tb;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (command != null) command.Dispose();
                if (connect != null) connect.Close();
            }

        }

        /// <summary>
        /// Maps a one-byte type code to a SqlDbType: 1 gives NVarChar, 2 Int, 3 Date and 4 Bit. Any
        /// other value, including 0, falls back to NVarChar, so getTypeDB(2) is Int and
        /// getTypeDB(9) is NVarChar.
        /// </summary>
        protected static SqlDbType getTypeDB(byte _type)
        {
            switch (_type)
            {
                case 1://Varchar
                    return SqlDbType.NVarChar;
                case 2://Int
                    return SqlDbType.Int;
                case 3://date
                    return SqlDbType.Date;
                case 4://bit
                    return SqlDbType.Bit;
                default://khong ta biet kieu gi thi la varchar
                    return SqlDbType.NVarChar;
            }
        }
        /// <summary>
        /// Lấy dữ liệu từ 1 thủ tục cụ thể có Tham Số
        /// </summary>
        /// <param name="Name_Produce"></param>
        /// <param name="pr"> cau truc se la "id;1;4" ten_thamso_bien;1;4 , 1 la varchar 2 la int 3 la datetime , bit</param>
        /// <returns></returns>
        public static DataTable getDataTable_produce(string Name_Produce, string[] pr)
        {
            SqlConnection connect = new AccessDB().get_Conn();
            SqlCommand command = new SqlCommand(Name_Produce, connect);
            command.CommandType = CommandType.StoredProcedure;
            for (int i = 0; i < pr.Length; i++)
            {
                // Each entry is split on ';' into name, type code and value. For example, "id;2;4"
                // adds @id typed Int with the string value "4", which the provider converts when
                // the command executes. An entry with fewer than three parts throws
                // IndexOutOfRangeException, a type code that is not a number from 0 to 255 makes
                // byte.Parse throw, and anything after a third ';' is dropped from the value.
                command.Parameters.Add("@" + pr[i].Split(';')[0], getTypeDB(byte.Parse(pr[i].Split(';')[1]))).Value =
                    pr[i].Split(';')[2];
            }

            try
            {
                SqlDataAdapter ad = new SqlDataAdapter(command);
                DataTable tb = new DataTable();
                connect.Open();

                ad.Fill(tb);
                return tb;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (command != null) command.Dispose();
                if (connect != null) connect.Close();
            }

        }

        /// <summary>
        /// Filling a DataSet creates one table per result set the procedure returns, named Table,
        /// Table1 and so on, so multi-result procedures keep all their results here.
        /// </summary>
        public static DataSet getDataSet_produce(string Name_Produce, params SqlParameter[] pr)
        {
            SqlConnection connect = new AccessDB().get_Conn();
            SqlCommand command = new SqlCommand(Name_Produce, connect);
            command.CommandType = CommandType.StoredProcedure;
            for (int i = 0; i < pr.Length; i++)
            {
                command.Parameters.Add(pr[i]);
            }

            try
            {
                SqlDataAdapter ad = new SqlDataAdapter(command);
                DataSet dSet = new DataSet();
                connect.Open();

                ad.Fill(dSet);
                return dSet;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (command != null) command.Dispose();
                if (connect != null) connect.Close();
            }

        }

        /// <summary>
        /// Same flow as the string[] overload, but it takes ready-made SqlParameter objects; only
        /// the first result set is kept.
        /// </summary>
        public static DataTable getDataTable_produce(string Name_Produce, params SqlParameter[] pr)
        {
            SqlConnection connect = new AccessDB().get_Conn();
            SqlCommand command = new SqlCommand(Name_Produce, connect);
            command.CommandType = CommandType.StoredProcedure;
            for (int i = 0; i < pr.Length; i++)
            {
                command.Parameters.Add(pr[i]);
            }

            try
            {
                SqlDataAdapter ad = new SqlDataAdapter(command);
                DataTable tb = new DataTable();
                connect.Open();

                ad.Fill(tb);
                return tb;
            }
            catch (Exception e)
            { throw e; }
            finally
            {
                if (command != null) command.Dispose();
                if (connect != null) connect.Close();
            }

        }
        #endregion

        public static object getValue_function(string Name_function, string Para_Value)
        {
            SqlConnection conn = new AccessDB().get_Conn();
            // Builds "select [dbo].[name](args)". Any ']' in the name is doubled so the name stays
            // inside the bracketed identifier, and a null name becomes an empty identifier.
            // Para_Value is inserted verbatim as the argument list, so it must already be valid
            // SQL literal text; for example, name fn_X with Para_Value "1, N'a'" gives select
            // [dbo].[fn_X](1, N'a').
            SqlCommand comm = new SqlCommand("select [dbo].[" + (Name_function ?? "").Replace("]", "]]") + "](" + Para_Value + ")", conn);
            comm.CommandType = CommandType.Text;

            try
            {
                conn.Open();
                // A SQL NULL result comes back as DBNull.Value rather than null.
                return comm.ExecuteScalar();
            }
            catch (Exception e)
            { throw e; }
            finally
            {
                if (comm != null) comm.Dispose();
                if (conn != null) conn.Close();
            }
        }

        public static DataTable GetDataTable_SQL(string sSQL)
        {
            SqlConnection conn = new AccessDB().get_Conn();
            SqlCommand cmd = new SqlCommand(sSQL, conn);
            SqlDataAdapter dapter = new SqlDataAdapter();
            try
            {
                DataSet dSet = new DataSet();
                dapter.SelectCommand = cmd;
                conn.Open();
                // The adapter names the first table TABLEVIEW and any further result sets
                // TABLEVIEW1 and so on, and only Tables[0] is returned. A statement that returns
                // no result set leaves Tables empty, so the index throws and the catch turns that
                // into null.
                dapter.Fill(dSet, "TABLEVIEW");
                return dSet.Tables[0];
            }
            catch { return null; }
            finally
            {
                if (dapter != null) dapter.Dispose();
                if (cmd != null) cmd.Dispose();
                if (conn != null) conn.Close();
            }

        }

        /// <summary>
        /// Cau List tham so : Arr
        /// 
        /// </summary>
        /// <param name="sSQL"></param>
        /// <returns></returns>
        public static DataTable GetDataTable_SQL(string sSQL, params SqlParameter[] pr)
        {
            SqlConnection conn = new AccessDB().get_Conn();
            SqlCommand cmd = new SqlCommand(sSQL, conn);
            SqlDataAdapter dapter = new SqlDataAdapter();
            try
            {

                // Unlike the overload above, failures here, including a rejected parameter, are
                // rethrown rather than turned into null.
                for (int i = 0; i < pr.Length; i++)
                {
                    cmd.Parameters.Add(pr[i]);
                }
                DataSet dSet = new DataSet();
                dapter.SelectCommand = cmd;
                conn.Open();
                dapter.Fill(dSet, "TABLEVIEW");
                return dSet.Tables[0];
            }
            catch (Exception e)
            { throw e; }
            finally
            {
                if (dapter != null) dapter.Dispose();
                if (cmd != null) cmd.Dispose();
                if (conn != null) conn.Close();
            }

        }
        /// <summary>
        /// Lấy dữ liệu nhanh từ câu lệnh 
        /// phương thức này sẽ trả về không throw ra cho hàm gọi cần phải xủ lý trong nó
        /// </summary>
        /// <param name="sSQL"></param>
        /// <returns></returns>
        public static DataTable GetDataTable_SQL_pro(string sSQL)
        {
            SqlConnection conn = new AccessDB().get_Conn();
            SqlCommand cmd = new SqlCommand("st_processSQL", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            // The text goes through st_processSQL; on any failure the method returns null, so
            // callers must check for it.
            cmd.Parameters.Add("@sSQL", SqlDbType.NVarChar).Value = sSQL;
            try
            {
                SqlDataAdapter dapter = new SqlDataAdapter(cmd);
                DataTable table = new DataTable();
                conn.Open();
                dapter.Fill(table);
                return table;
            }
            catch { return null; }
            finally
            {
                if (cmd != null) cmd.Dispose();
                if (conn != null) conn.Close();
            }

        }

        public static DataSet GetDataTable_SQL_pro_DataSet(string sSQL)
        {
            SqlConnection conn = new AccessDB().get_Conn();
            SqlCommand cmd = new SqlCommand("st_processSQL", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            // Same as GetDataTable_SQL_pro, but it returns every result set the procedure produces
            // as separate tables.
            cmd.Parameters.Add("@sSQL", SqlDbType.NVarChar).Value = sSQL;
            SqlDataAdapter dapter = new SqlDataAdapter(cmd);
            try
            {
                conn.Open();

                DataSet dSet = new DataSet();
                dapter.Fill(dSet);
                return dSet;
            }
            catch { return null; }
            finally
            {
                if (dapter != null) dapter.Dispose();
                if (cmd != null) cmd.Dispose();
                if (conn != null) conn.Close();
            }

        }
        /// <summary>
        /// Lấy giá trị một Ô cụ thể
        /// </summary>
        /// <param name="sSQL"></param>
        /// <returns></returns>
        public static string GetValue_SQL(string sSQL)
        {
            SqlConnection conn = new AccessDB().get_Conn();
            SqlCommand cmd = new SqlCommand("st_processSQL", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@sSQL", SqlDbType.NVarChar).Value = sSQL;
            try
            {
                conn.Open();
                // A missing row makes ExecuteScalar return null, which becomes "", and a SQL NULL
                // becomes DBNull.Value, whose ToString is also "". A caller therefore cannot tell
                // an empty string from no value.
                return (cmd.ExecuteScalar() ?? "").ToString();
            }
            catch (Exception ex)
            { throw ex; }
            finally
            {
                if (cmd != null) cmd.Dispose();
                if (conn != null) conn.Close();
            }
        }

        public static string GetValue_SQL(string sSQL, params SqlParameter[] pr)
        {
            SqlConnection conn = new AccessDB().get_Conn();
            // This overload runs the text directly as CommandType.Text instead of going through
            // st_processSQL.
            SqlCommand cmd = new SqlCommand(sSQL, conn);
            cmd.CommandType = CommandType.Text;

            for (int i = 0; i < pr.Length; i++)
            {
                cmd.Parameters.Add(pr[i]);
            }
            try
            {
                conn.Open();
                object result = cmd.ExecuteScalar();
                if (result == null) return "";
                return result.ToString();
            }
            catch (Exception ex)
            { throw ex; }
            finally
            {
                if (cmd != null) cmd.Dispose();
                if (conn != null) conn.Close();
            }
        }

        /// <summary>
        /// Lấy dữ liệu qua câu Lệnh SQL và pt paging
        /// </summary>
        /// <param name="nameTable">Tên table</param>
        /// <param name="nameKey">ID key</param>
        /// <param name="nameSort">Sắp xếp</param>
        /// <param name="index">trang</param>
        /// <param name="sum">tổng số</param>
        /// <returns></returns>
        public static DataTable GetDataTable_Paging(string nameTable, string nameKey, string nameSort, int index, int sum)
        {
            // Pages are 1-based. With index 3 and sum 10, the inner query takes the first 30 rows
            // with Hidden=0 ordered by nameSort, then drops the keys among the first 20, leaving
            // rows 21 to 30. Index 1 makes the second TOP 0, so nothing is excluded. An index
            // below 1 makes that TOP negative, which SQL rejects, and the catch returns null.
            // nameKey must be unique, or keys shared with earlier pages remove rows from this page
            // as well.
            string sSQL = " SELECT *" +
                    " FROM (  SELECT TOP " + (index * sum).ToString() + " *  FROM " + nameTable + " WHERE Hidden=0 ORDER BY " + nameSort + " ASC" +
                    " ) a " +
                    " WHERE (" + nameKey + " NOT IN  (SELECT TOP " + ((index - 1) * sum).ToString() + " " + nameKey + "   FROM " + nameTable + " WHERE Hidden=0 ORDER BY " + nameSort + " ASC ))";

            SqlConnection conn = new AccessDB().get_Conn();
            SqlCommand cmd = new SqlCommand("st_processSQL", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            try
            {

                cmd.Parameters.Add("@sSQL", SqlDbType.NVarChar).Value = sSQL;
                SqlDataAdapter dapter = new SqlDataAdapter(cmd);
                DataTable table = new DataTable();
                conn.Open();
                dapter.Fill(table);
                // Closing here and again in finally is harmless, since Close and Dispose may be
                // called repeatedly.
                cmd.Dispose();
                conn.Close();
                return table;
            }
            catch { return null; }
            finally
            {
                sSQL = null;
                if (cmd != null) cmd.Dispose();
                if (conn != null) conn.Close();
            }

        }

        public static DataTable GetDataTable_Paging(string nameTable, string ListColumn, string nameKey, string where, string nameSort, int index, int sum)
        {
            // The caller supplies the column list, a complete WHERE condition (for example "1=1"
            // for no filter) and the full ORDER BY, including direction; there is no Hidden
            // filter. The outer NOT IN test reads nameKey from the derived table a, so ListColumn
            // must include nameKey or be "*".
            string sSQL = " SELECT " + ListColumn + " FROM " +
                    " (  SELECT TOP " + (index * sum).ToString() + " " + ListColumn + "  FROM  " + nameTable + "  WHERE " + where + " ORDER BY  " + nameSort +
                    " ) a " +
                    " WHERE (" + nameKey + " NOT IN  (SELECT  TOP " + ((index - 1) * sum).ToString() + " " + nameKey + "   FROM  " + nameTable + " WHERE " + where + " ORDER BY  " + nameSort +
                    " ))";

            SqlConnection conn = new AccessDB().get_Conn();
            SqlCommand cmd = new SqlCommand("st_processSQL", conn);
            cmd.CommandType = CommandType.StoredProcedure;
            SqlDataAdapter dapter = new SqlDataAdapter(cmd);
            try
            {

                cmd.Parameters.Add("@sSQL", SqlDbType.NVarChar).Value = sSQL;

                conn.Open();

                DataTable table = new DataTable();
                dapter.Fill(table);
                return table;
            }
            catch { return null; }
            finally
            {
                sSQL = null;
                if (dapter != null) dapter.Dispose();
                if (cmd != null) cmd.Dispose();
                if (conn != null) conn.Close();
            }

        }


        /// <summary>
        /// sao lưu đầy đủ CSDL
        /// </summary>
        /// <param name="path">C:\data , D:\GOODGATH </param>
        /// <param name="nameFile">aaaa.bak</param>
        /// <returns></returns>
        public static bool BackUpDB(string path, string DBName, string nameFile)
        {
            try
            {
                // A path of C:\data and the file x.bak give C:\data\x.bak. Single quotes are
                // doubled so the path stays inside the N'...' literal, while DBName is inserted
                // unchanged. BACKUP DATABASE writes the file on the database server's disk, not
                // the caller's, and runs through doSQL directly rather than st_processSQL.
                path = path + "\\" + nameFile;
                string str = @"Backup Database " + DBName + " to disk=N'" + path.Replace("'", "''") + "'";
                doSQL(str);

                return true;
            }
            catch { return false; }
        }
    }
}
