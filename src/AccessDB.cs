using System;
using System.Data.SqlClient;

namespace Library
{
    public class AccessDB
    {

        public static string DesErr;
        public static string DesErr_SYS;
        public static string sConn;
        
        //! Lấy ra SqlConnection từ Chuỗi kết nối
        /*! Phương thức lấy ra Kết nối Sql từ chuỗi kết nối xác định sConn. */
        public SqlConnection get_Conn()
        {
            try
            {
                // Returns an unopened connection built from the static sConn, which must be set
                // first; each caller opens and closes it.
                return new SqlConnection(AccessDB.sConn);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        //! Kiểm tra kết nối tới máy chủ Sql
        /*! kiểm trả kết nối tới máy chủ nay có đang hoạt động hay không. */
        public static bool TestConnect()
        {
            SqlConnection conn = new AccessDB().get_Conn();
            // A new connection is never open, so the result is true only if Open succeeds.
            if (conn.State == System.Data.ConnectionState.Open)
                conn.Close();
            try
            {
                conn.Open();
                conn.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void setError(SqlException ex)
        {
            switch (ex.ErrorCode)
            {
                // Only this one error code gets the save-failure text; every other code gets the
                // generic one.
                case -2146232060:
                    AccessDB.DesErr = "<b>Xuất hiện lỗi trong quá trình lưu dữ liệu, xin vui lòng kiểm tra lại !.</b>";
                    break;
                default:
                    AccessDB.DesErr = "Chưa tìm ra nguyên nhân";
                    break;

            }
            // The fields are static, so they hold the last exception recorded by any caller.
            AccessDB.DesErr_SYS = ex.ToString();
        }
    }
}
