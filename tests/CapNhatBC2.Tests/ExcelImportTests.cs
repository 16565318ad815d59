/*
 * Checks ExcelImport.Read against .xlsx files built inside the test from raw XML, so no
 * spreadsheet program or sample file is needed. Xlsx writes a package of five parts (content
 * types, package relationships, workbook, workbook relationships and one sheet) and returns its
 * path. The tests then read that path and compare the codes and connection values found.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace CapNhatBC2.Tests
{
    public class ExcelImportTests
    {
        /// <summary>Writes a one-sheet .xlsx whose cells are inline strings; null leaves a cell out.</summary>
        static string Xlsx(params string[][] rows)
        {
            // A new GUID per file keeps files from separate calls and runs apart in the temp
            // folder.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            var sheet = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            for (int y = 0; y < rows.Length; y++)
            {
                // Rows and cells carry explicit references, rows from 1 and columns as 'A' + x, so
                // a skipped null cell leaves a gap instead of shifting later cells left; this way
                // only columns A to Z can be written.
                sheet.Append("<row r=\"" + (y + 1) + "\">");
                for (int x = 0; x < rows[y].Length; x++)
                    if (rows[y][x] != null)
                        sheet.Append("<c r=\"" + (char)('A' + x) + (y + 1) + "\" t=\"inlineStr\"><is><t>" + System.Security.SecurityElement.Escape(rows[y][x]) + "</t></is></c>");
                sheet.Append("</row>");
            }
            sheet.Append("</sheetData></worksheet>");
            const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            const string P = "http://schemas.openxmlformats.org/package/2006/relationships";
            // The root relationship leads to the workbook, whose one sheet's rId1 the workbook
            // relationships resolve to worksheets/sheet1.xml; the content types name the type of
            // each part.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Each entry's writer is disposed before the next entry is created, since a
                // ZipArchive in Create mode allows only one open entry at a time.
                void Add(string name, string text) { using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text); }
                Add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
                Add("_rels/.rels", "<Relationships xmlns=\"" + P + "\"><Relationship Id=\"rId1\" Type=\"" + R + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Add("xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"" + R + "\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Add("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"" + P + "\"><Relationship Id=\"rId1\" Type=\"" + R + "/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                Add("xl/worksheets/sheet1.xml", sheet.ToString());
            }
            return path;
        }

        [Fact]
        public void Reads_the_codes_the_BC2_code_and_the_connection_values()
        {
            // Covers a trailing colon, an all-caps label, a label in the third column taking the
            // fourth, an empty row, a padded "madk" header, a padded code and a missing cell below
            // the header.
            var d = ExcelImport.Read(Xlsx(
                new[] { "Máy chủ:", "10.0.0.5,1433" },
                new[] { "DATABASE", "GPLX_TINH" },
                new[] { "User", "nv01", "Password:", "mk 01" },
                new[] { "MaBC2", "BC2-2026-07" },
                new string[0],
                new[] { "STT", " madk " },
                new[] { "1", " 79001-2026-0001 " },
                new[] { "2", null },
                new[] { "3", "79001-2026-0003" }));
            // The padded code comes back trimmed, the missing cell is skipped, and the STT numbers
            // beside the codes are ignored.
            Assert.Equal(new[] { "79001-2026-0001", "79001-2026-0003" }, d.MaDK);
            Assert.Equal("BC2-2026-07", d.MaBC2);
            Assert.Equal("10.0.0.5,1433", d.Server);
            Assert.Equal("GPLX_TINH", d.Database);
            Assert.Equal("nv01", d.User);
            // A space inside a value is kept; only the ends of a cell are trimmed.
            Assert.Equal("mk 01", d.Password);
        }

        [Fact]
        public void A_sheet_without_a_MaDK_column_throws_a_clear_message()
        {
            // "Ma" is no MaDK label, so Read throws; ThrowsAny also accepts the
            // InvalidDataException that Read raises.
            var ex = Assert.ThrowsAny<Exception>(() => ExcelImport.Read(Xlsx(new[] { "Server", "x" }, new[] { "Ma", "1" })));
            Assert.Contains("MaDK", ex.Message);
            // A MaDK header with nothing below is not an error: the list comes back empty and
            // every connection value stays "".
            var empty = ExcelImport.Read(Xlsx(new[] { "MaDK" }));
            Assert.Empty(empty.MaDK);
            Assert.Equal("", empty.Server + empty.Database + empty.User + empty.Password + empty.MaBC2);
        }
    }
}
