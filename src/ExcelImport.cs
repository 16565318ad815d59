/*
 * Reads a MaDK list and the connection details from the first worksheet of an .xlsx/.xlsm file
 * with ExcelDataReader (no Excel or COM needed). A label cell (Server or Máy chủ, Database, User,
 * Password, MaBC2; case and a trailing ':' ignored) gives the value of the cell to its right; the
 * column headed MaDK gives the codes below it, trimmed and without empty cells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ExcelDataReader;

namespace CapNhatBC2
{
    /// <summary>Dữ liệu đọc từ file Excel: danh sách MaDK, mã BC2 và thông tin kết nối.</summary>
    public class ExcelData
    {
        public List<string> MaDK = new List<string>();
        public string MaBC2 = "", Server = "", Database = "", User = "", Password = "";
    }

    public static class ExcelImport
    {
        public static ExcelData Read(string path)
        {
            var cells = new List<string[]>();
            using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = ExcelReaderFactory.CreateReader(fs))
                while (r.Read())
                {
                    var row = new string[r.FieldCount];
                    for (int i = 0; i < row.Length; i++) row[i] = Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture)?.Trim() ?? "";
                    cells.Add(row);
                }

            var d = new ExcelData();
            int maRow = -1, maCol = -1;
            for (int y = 0; y < cells.Count; y++)
                for (int x = 0; x < cells[y].Length; x++)
                {
                    string label = cells[y][x].TrimEnd(':').Trim().ToLowerInvariant();
                    string right = x + 1 < cells[y].Length ? cells[y][x + 1] : "";
                    switch (label)
                    {
                        case "server": case "máy chủ": d.Server = right; break;
                        case "database": d.Database = right; break;
                        case "user": d.User = right; break;
                        case "password": d.Password = right; break;
                        case "mabc2": d.MaBC2 = right; break;
                        case "madk": if (maCol < 0) { maRow = y; maCol = x; } break;
                    }
                }
            if (maCol < 0) throw new InvalidDataException("Không tìm thấy cột MaDK trong sheet đầu tiên của file.");
            for (int y = maRow + 1; y < cells.Count; y++)
                if (maCol < cells[y].Length && cells[y][maCol] != "") d.MaDK.Add(cells[y][maCol]);
            return d;
        }
    }
}
