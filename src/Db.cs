/*
 * Plain data holders for rows read from the database, with public fields and no behaviour of their
 * own.
 * Db reads and writes them in the GPLX database on SQL Server.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace CapNhatBC2
{
    public class HoSoRow
    {
        public string MaDK, HoTen, TT_XuLy, TT_XuLy_Old, MaBC2;
    }

    public class KhoaRow
    {
        public string MaKH, TenKH;
        public int SoHV;
    }

    public class HocVienRow
    {
        public long STT;
        public string MaDK, HoVaTen, NgaySinh, CCCD, MaKhoaHoc, TenKhoaHoc, HangGPLX, MaBC2, TT_XuLy;
    }

    /// <summary>
    /// Truy cập CSDL GPLX: mỗi lệnh một kết nối, mọi giá trị là tham số, NULL đọc thành "".
    /// </summary>
    public static class Db
    {
        /// <summary>
        /// SQL Server takes at most 2,100 parameters in one command; lists go in chunks below that.
        /// </summary>
        const int Chunk = 1000;

        static SqlConnection Open(AppSettings s)
        {
            var b = new SqlConnectionStringBuilder { DataSource = s.Server, InitialCatalog = s.Database, ConnectTimeout = 8 };
            if (s.WindowsAuth) b.IntegratedSecurity = true;
            else { b.UserID = s.User; b.Password = s.Password; }
            var c = new SqlConnection(b.ConnectionString);
            c.Open();
            return c;
        }

        static string Str(object v)
        {
            return v == null || v is DBNull ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>Adds one parameter per code, @p0..@pN, and returns the list for an IN clause.</summary>
        static string InList(SqlCommand cmd, List<string> codes)
        {
            for (int i = 0; i < codes.Count; i++) cmd.Parameters.AddWithValue("@p" + i, codes[i]);
            return string.Join(",", codes.Select((x, i) => "@p" + i));
        }

        static IEnumerable<List<string>> Chunks(List<string> list)
        {
            for (int i = 0; i < list.Count; i += Chunk) yield return list.GetRange(i, Math.Min(Chunk, list.Count - i));
        }

        public static string TestConnection(AppSettings s)
        {
            using (var c = Open(s))
                return s.Server + " / " + s.Database + " (SQL Server " + c.ServerVersion + ")";
        }

        public static List<HoSoRow> Preview(AppSettings s, List<string> maDK)
        {
            var rows = new List<HoSoRow>();
            using (var c = Open(s))
                foreach (var part in Chunks(maDK))
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT MaDK, HoVaTen, TT_XuLy, TT_XuLy_Old, MaBC2 FROM NguoiLX_HoSo WHERE MaDK IN (" + InList(cmd, part) + ")";
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                                rows.Add(new HoSoRow { MaDK = Str(r["MaDK"]), HoTen = Str(r["HoVaTen"]), TT_XuLy = Str(r["TT_XuLy"]), TT_XuLy_Old = Str(r["TT_XuLy_Old"]), MaBC2 = Str(r["MaBC2"]) });
                    }
            return rows;
        }

        public static int Update(AppSettings s, List<string> maDK, string bc2, int tt, int ttOld)
        {
            int n = 0;
            using (var c = Open(s))
            using (var tx = c.BeginTransaction())
            {
                foreach (var part in Chunks(maDK))
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "UPDATE NguoiLX_HoSo SET MaBC2 = @bc2, TT_XuLy = @tt, TT_XuLy_Old = @ttOld WHERE MaDK IN (" + InList(cmd, part) + ")";
                        cmd.Parameters.AddWithValue("@bc2", bc2);
                        cmd.Parameters.AddWithValue("@tt", tt);
                        cmd.Parameters.AddWithValue("@ttOld", ttOld);
                        n += cmd.ExecuteNonQuery();
                    }
                tx.Commit();
            }
            return n;
        }

        public static List<KhoaRow> KhoaTrongBC2(AppSettings s, string bc2)
        {
            var list = new List<KhoaRow>();
            using (var c = Open(s))
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT COALESCE(h.MaKhoaHoc, '') AS Ma, MAX(k.TenKH) AS Ten, COUNT(*) AS SoHV"
                    + " FROM NguoiLX_HoSo h LEFT JOIN KhoaHoc k ON k.MaKH = h.MaKhoaHoc"
                    + " WHERE h.MaBC2 = @bc2 GROUP BY COALESCE(h.MaKhoaHoc, '') ORDER BY SoHV DESC, Ma";
                cmd.Parameters.AddWithValue("@bc2", bc2);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new KhoaRow { MaKH = Str(r["Ma"]), TenKH = Str(r["Ten"]), SoHV = Convert.ToInt32(r["SoHV"]) });
            }
            return list;
        }

        public static string TenKhoa(AppSettings s, string kh)
        {
            using (var c = Open(s))
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT TenKH FROM KhoaHoc WHERE MaKH = @kh";
                cmd.Parameters.AddWithValue("@kh", kh);
                object v = cmd.ExecuteScalar();
                return v == null ? null : Str(v);
            }
        }

        public static List<HocVienRow> HocVienTheoBC2(AppSettings s, string bc2)
        {
            var list = new List<HocVienRow>();
            using (var c = Open(s))
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT h.MaDK, h.HoVaTen, h.NgaySinh, h.CCCD, h.MaKhoaHoc, k.TenKH, h.HangGPLX, h.MaBC2, h.TT_XuLy"
                    + " FROM NguoiLX_HoSo h LEFT JOIN KhoaHoc k ON k.MaKH = h.MaKhoaHoc WHERE h.MaBC2 = @bc2 ORDER BY h.MaDK";
                cmd.Parameters.AddWithValue("@bc2", bc2);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new HocVienRow
                        {
                            STT = list.Count + 1, MaDK = Str(r["MaDK"]), HoVaTen = Str(r["HoVaTen"]), NgaySinh = Str(r["NgaySinh"]),
                            CCCD = Str(r["CCCD"]), MaKhoaHoc = Str(r["MaKhoaHoc"]), TenKhoaHoc = Str(r["TenKH"]),
                            HangGPLX = Str(r["HangGPLX"]), MaBC2 = Str(r["MaBC2"]), TT_XuLy = Str(r["TT_XuLy"])
                        });
            }
            return list;
        }

        public static int ChuyenKhoa(AppSettings s, string bc2, string kh)
        {
            using (var c = Open(s))
            using (var tx = c.BeginTransaction())
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE NguoiLX_HoSo SET MaKhoaHoc = @kh WHERE MaBC2 = @bc2 AND (MaKhoaHoc IS NULL OR MaKhoaHoc <> @kh)";
                cmd.Parameters.AddWithValue("@kh", kh);
                cmd.Parameters.AddWithValue("@bc2", bc2);
                int n = cmd.ExecuteNonQuery();
                tx.Commit();
                return n;
            }
        }
    }
}
