// The GPLX database the tests use: the SQL Server stand-in that tests/run.sh starts on
// 127.0.0.1,1433 with the login below, reset to known rows before each test.
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace CapNhatBC2.Tests
{
    /// <summary>
    /// Test-side access to the database: one-shot SQL helpers, plus a reset that restores fixed
    /// rows and then connects the program through Conn.
    /// </summary>
    static class Gplx
    {
        public const string Password = "Gplx#2026";

        /// <summary>
        /// Only Password is set, so every other setting keeps its AppSettings default; a caller may
        /// pass a different password.
        /// </summary>
        public static AppSettings Settings(string password = Password) => new AppSettings { Password = password };

        public static void Exec(string sql) => Scalar(sql);

        /// <summary>
        /// Each call opens and disposes its own connection and returns the first column of the
        /// first row, or null when no rows come back; Exec throws that result away.
        /// </summary>
        public static object Scalar(string sql)
        {
            using (var c = new SqlConnection("Data Source=127.0.0.1,1433;Initial Catalog=GPLX_MOINHAT;User ID=appuser;Password=" + Password))
            {
                c.Open();
                using (var cmd = new SqlCommand(sql, c)) return cmd.ExecuteScalar();
            }
        }

        /// <summary>Known rows, and the program connected to them as after "Kết nối và lưu".</summary>
        public static async Task ResetAndConnect()
        {
            // Both tables are emptied before the inserts, so a reset leaves exactly the rows
            // below, however many times it runs.
            Exec("DELETE FROM NguoiLX_HoSo; DELETE FROM KhoaHoc;");
            Exec("INSERT INTO KhoaHoc (MaKH, TenKH) VALUES ('K01', N'Khóa B2 tháng 7'), ('K03', N'Khóa C tháng 8')");
            // The rows cover edge cases: a course code K02 with no KhoaHoc row, NULL and empty
            // course codes, a lower-case MaDK, a row with another MaBC2 and status pair, and a row
            // with NULL MaBC2 and statuses.
            Exec("INSERT INTO NguoiLX_HoSo (MaDK, HoVaTen, NgaySinh, CCCD, HangGPLX, MaKhoaHoc, MaBC2, TT_XuLy, TT_XuLy_Old) VALUES "
                + "('HS001', N'Nguyễn Văn An', '01/02/1990', '079090000001', 'B2', 'K01', 'BC2-A', 17, 5),"
                + "('HS002', N'Trần Thị Bình', '03/04/1991', '079091000002', 'B2', 'K01', 'BC2-A', 17, 5),"
                + "('HS003', N'Lê Văn Cường', '05/06/1992', '079092000003', 'B2', 'K01', 'BC2-A', 17, 5),"
                + "('HS004', N'Phạm Thị Dung', '07/08/1993', '079093000004', 'B2', 'K02', 'BC2-A', 17, 5),"
                + "('HS005', N'Hoàng Văn Em', '09/10/1994', '079094000005', 'B2', NULL, 'BC2-A', 17, 5),"
                + "('hs006', N'Vũ Thị Phương', '11/12/1995', '079095000006', 'C', '', 'BC2-A', 17, 5),"
                + "('HS007', N'Đỗ Văn Giang', '13/01/1996', '079096000007', 'C', 'K03', 'BC2-CU', 11, 17),"
                + "('HS008', N'Bùi Thị Hoa', '15/02/1997', '079097000008', 'C', 'K03', NULL, NULL, NULL)");
            // Connects only after the rows are in place, using the same default password as
            // Scalar.
            await Conn.ConnectAndSaveAsync(Settings());
        }
    }
}
