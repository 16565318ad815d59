/*
 * Tests the database connection and the BC2 and course tools end to end against the GPLX_MOINHAT
 * test database, checking the rows they write, the saved settings file and the log. Each tool test
 * runs inside UiTest.Run on a shown host form, starts from Gplx.ResetAndConnect, and reaches the
 * tool's private controls and methods by their names as strings, so renaming one in a tool breaks
 * these tests at run time rather than at compile time. Confirmation dialogs are answered through
 * UiTest.Answer, and the texts it collects are checked afterwards. Results are copied out of the
 * UI run into locals and asserted once UiTest.Run has returned.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CapNhatBC2.Tests
{
    public class ConnTests
    {
        /// <summary>
        /// Reads the file fresh on every use, so each check sees what the latest save wrote.
        /// </summary>
        static string Ini => File.ReadAllText(Path.Combine(AppSettings.Folder, "settings.ini"));

        [Fact]
        public async Task Connect_saves_the_settings_and_the_next_start_reconnects_from_them()
        {
            // The server is given with a space after the comma, and the check below expects it
            // saved exactly as given.
            var s = Gplx.Settings(); s.Server = "127.0.0.1, 1433";
            string info = await Conn.ConnectAndSaveAsync(s);
            Assert.Contains("GPLX_MOINHAT", info);
            Assert.Contains("16.00", info);
            Assert.True(Conn.Connected);
            Assert.Contains("Server=127.0.0.1, 1433", Ini);
            // The password never appears as plain text in the file, yet AppSettings.Load gives it
            // back, so it is written in some other form.
            Assert.DoesNotContain(Gplx.Password, Ini);

            // Replacing Conn.Settings with a fresh load of the file stands in for the next start
            // of the program.
            Conn.Settings = AppSettings.Load();
            Assert.Equal(Gplx.Password, Conn.Settings.Password);
            Assert.True(await Conn.AutoConnectAsync());
            Assert.True(Conn.Connected);
            Assert.Equal(info, Conn.Info);
        }

        [Fact]
        public async Task A_wrong_password_or_database_throws_and_leaves_the_saved_settings_alone()
        {
            // A good connect first, so the file holds known-good settings to compare against after
            // the failures.
            await Conn.ConnectAndSaveAsync(Gplx.Settings());
            string before = Ini;
            var ex = await Assert.ThrowsAsync<SqlException>(() => Conn.ConnectAndSaveAsync(Gplx.Settings("sai-mat-khau")));
            Assert.Contains("Login failed for user 'appuser'", ex.Message);
            var other = Gplx.Settings(); other.Database = "KHONG_CO";
            ex = await Assert.ThrowsAsync<SqlException>(() => Conn.ConnectAndSaveAsync(other));
            Assert.Contains("Cannot open database \"KHONG_CO\"", ex.Message);
            // Neither failure touches the file, and Conn.Settings still holds the good password.
            Assert.Equal(before, Ini);
            Assert.Equal(Gplx.Password, Conn.Settings.Password);

            // Only the in-memory password changes; AutoConnectAsync then returns false instead of
            // throwing and puts the error into Info. The reload at the end restores the good
            // settings for the tests that follow.
            Conn.Settings.Password = "doi-mat-khau";
            Assert.False(await Conn.AutoConnectAsync());
            Assert.StartsWith("Lỗi: Login failed", Conn.Info);
            Conn.Settings = AppSettings.Load();
        }
    }

    public class Bc2ToolTests
    {
        /// <summary>
        /// Flattens each grid row into its cell values joined by '|', giving strings such as
        /// "4|HS007|Đỗ Văn Giang|11|17|BC2-CU|Đã có mã BC2 này".
        /// </summary>
        static List<string> Grid(Bc2Tool t) => UiTest.Field<DataGridView>(t, "grid").Rows.Cast<DataGridViewRow>()
            .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)))).ToList();

        /// <summary>
        /// Fills the tool's inputs: the BC2 code, the new status 11, the old status 17 and the
        /// pasted code list; the tool is added to the host so it lives on a shown form.
        /// </summary>
        static Bc2Tool Tool(Form host, string bc2, string list, List<string> status)
        {
            var t = new Bc2Tool();
            host.Controls.Add(t);
            t.Status = status.Add;
            UiTest.Field<TextBox>(t, "txtBC2").Text = bc2;
            UiTest.Field<NumericUpDown>(t, "numTT").Value = 11;
            UiTest.Field<NumericUpDown>(t, "numTTOld").Value = 17;
            UiTest.Field<TextBox>(t, "txtMaDK").Text = list;
            return t;
        }

        [Fact]
        public void Check_marks_found_missing_duplicate_and_differently_cased_codes()
        {
            var status = new List<string>();
            List<string> rows = null;
            UiTest.Run(async () =>
            {
                await Gplx.ResetAndConnect();
                var host = new Form(); host.Show();
                // The list has a "MaDK" header line, a lower-case repeat of HS001, a quoted code
                // and a tab-separated pair; the count of 4 with 1 duplicate dropped shows the
                // header is skipped, quotes removed, tabs split and codes compared without regard
                // to case.
                var t = Tool(host, "BC2-CU", "MaDK\r\nHS001\r\nhs001\r\n'HS404'\r\nHS006\tHS007", status);
                Assert.Equal("4 mã (đã bỏ 1 mã trùng)", UiTest.Field<Label>(t, "lblCount").Text);
                // Row 3 shows hs006 for the typed HS006, so the grid carries the code as found,
                // not as typed; the notes mark one code in another BC2, one not found and one
                // already on this BC2.
                await UiTest.Call(t, "PreviewAsync", true);
                rows = Grid(t);
            });
            Assert.Equal(new[]
            {
                "1|HS001|Nguyễn Văn An|17|5|BC2-A|Đang thuộc BC2 khác",
                "2|HS404|||||Không tìm thấy trong NguoiLX_HoSo",
                "3|hs006|Vũ Thị Phương|17|5|BC2-A|Đang thuộc BC2 khác",
                "4|HS007|Đỗ Văn Giang|11|17|BC2-CU|Đã có mã BC2 này",
            }, rows);
            // Found 3 is the 4 codes less the 1 not found; only HS007 already carries BC2-CU.
            Assert.Equal("Tổng 4 mã: tìm thấy 3, không tìm thấy 1, đã có BC2 BC2-CU: 1.", status.Last());
        }

        [Fact]
        public void Update_writes_the_BC2_code_and_both_statuses_and_logs_it()
        {
            var seen = new List<string>();
            UiTest.Run(async () =>
            {
                await Gplx.ResetAndConnect();
                var host = new Form(); host.Show();
                // hs008 in lower case still matches HS008, as the count query below shows, while
                // HS404 matches nothing.
                var t = Tool(host, "BC2-MOI", "HS001\r\nhs008\r\nHS404", new List<string>());
                using (UiTest.Answer(seen, DialogResult.Yes)) await UiTest.Call(t, "UpdateAsync");
            });
            Assert.Contains("Cập nhật 2 hồ sơ trong GPLX_MOINHAT", seen[0]);
            Assert.Contains("1 MaDK không tìm thấy", seen[0]);
            Assert.Contains("Cập nhật thành công 2 hồ sơ vào BC2 BC2-MOI", seen[1]);
            // Both matched rows carry the code and the statuses 11 and 17; the next count shows
            // that no other row received BC2-MOI.
            Assert.Equal(2L, Gplx.Scalar("SELECT COUNT(*) FROM NguoiLX_HoSo WHERE MaBC2 = 'BC2-MOI' AND TT_XuLy = 11 AND TT_XuLy_Old = 17 AND MaDK IN ('HS001', 'HS008')"));
            Assert.Equal(2L, Gplx.Scalar("SELECT COUNT(*) FROM NguoiLX_HoSo WHERE MaBC2 = 'BC2-MOI'"));
            // The log keeps the codes as typed and gives both the number of codes (3) and the rows
            // changed (2).
            Assert.Contains("[BC2] BC2=BC2-MOI | TT_XuLy=11 | TT_XuLy_Old=17 | 127.0.0.1,1433/GPLX_MOINHAT | 3 mã, cập nhật 2 dòng | HS001,hs008,HS404", File.ReadAllText(Ui.LogPath));
            // A successful update remembers its BC2 code in the settings.
            Assert.Equal("BC2-MOI", Conn.Settings.LastBC2);
        }

        [Fact]
        public void A_failing_update_changes_nothing()
        {
            // Codes beyond the first 1,000 go in a second statement; that one fails, after the
            // first has changed HS001 inside the same transaction.
            string list = "HS001\r\n" + string.Join("\r\n", Enumerable.Range(0, 999).Select(i => "KHONG" + i)) + "\r\nHS002";
            var seen = new List<string>();
            var status = new List<string>();
            UiTest.Run(async () =>
            {
                await Gplx.ResetAndConnect();
                // The trigger aborts any update of the HS002 row, so the second statement fails;
                // it is dropped in finally so later tests see the table without it.
                Gplx.Exec("CREATE TRIGGER chan_hs002 BEFORE UPDATE ON NguoiLX_HoSo WHEN NEW.MaDK = 'HS002' BEGIN SELECT RAISE(ABORT, 'HS002 bị khóa'); END");
                try
                {
                    var host = new Form(); host.Show();
                    var t = Tool(host, "BC2-LOI", list, status);
                    using (UiTest.Answer(seen, DialogResult.Yes)) await UiTest.Call(t, "UpdateAsync");
                }
                finally { Gplx.Exec("DROP TRIGGER chan_hs002"); }
            });
            // Of the 1,001 codes only HS001 and HS002 exist, leaving 999 not found.
            Assert.Contains("Cập nhật 2 hồ sơ", seen[0]);
            Assert.Contains("999 MaDK không tìm thấy", seen[0]);
            Assert.Contains("HS002 bị khóa", seen[1]);
            Assert.Contains("Cập nhật thất bại – không có hồ sơ nào bị thay đổi.", status);
            // No row has BC2-LOI and HS001 keeps status 17, so the change the first statement made
            // was undone together with the failed one.
            Assert.Equal(0L, Gplx.Scalar("SELECT COUNT(*) FROM NguoiLX_HoSo WHERE MaBC2 = 'BC2-LOI'"));
            Assert.Equal(17L, Gplx.Scalar("SELECT TT_XuLy FROM NguoiLX_HoSo WHERE MaDK = 'HS001'"));
            // A failed update is still logged, marked LỖI.
            Assert.Contains("[BC2] LỖI BC2=BC2-LOI", File.ReadAllText(Ui.LogPath));
        }
    }

    public class KhoaHocToolTests
    {
        /// <summary>
        /// Points the course tool at BC2-A, whose six trainees the tests below work with.
        /// </summary>
        static KhoaHocTool Tool(Form host, List<string> status)
        {
            var t = new KhoaHocTool();
            host.Controls.Add(t);
            t.Status = status.Add;
            UiTest.Field<TextBox>(t, "txtBC2").Text = "BC2-A";
            return t;
        }

        /// <summary>
        /// Like Grid in the BC2 tests, but drops the first cell of each row.
        /// </summary>
        static List<string> Rows(DataGridView g) => g.Rows.Cast<DataGridViewRow>()
            .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Skip(1).Select(c => Convert.ToString(c.Value)))).ToList();

        [Fact]
        public void Lists_the_courses_most_trainees_first_and_checks_against_a_course_KhoaHoc_lacks()
        {
            List<string> courses = null, trainees = null;
            string kh = null, ten = null, summary = null;
            var seen = new List<string>();
            UiTest.Run(async () =>
            {
                await Gplx.ResetAndConnect();
                var host = new Form(); host.Show();
                var t = Tool(host, new List<string>());
                // LayKhoaAsync lists the courses of BC2-A's trainees in gridKhoa and puts the
                // first, K01, into txtKH.
                await UiTest.Call(t, "LayKhoaAsync");
                courses = Rows(UiTest.Field<DataGridView>(t, "gridKhoa"));
                kh = UiTest.Field<TextBox>(t, "txtKH").Text;
                UiTest.Field<TextBox>(t, "txtKH").Text = "K99";
                // K99 has no KhoaHoc row, yet the check shows no dialog: it warns in lblTenKH and
                // lists all six trainees as to be moved.
                using (UiTest.Answer(seen)) await UiTest.Call(t, "CheckAsync", true);
                ten = UiTest.Field<Label>(t, "lblTenKH").Text;
                summary = UiTest.Field<Label>(t, "lblSummary").Text;
                trainees = UiTest.Field<DataGridView>(t, "grid").Rows.Cast<DataGridViewRow>().Select(r => r.Cells["KHOld"].Value + ">" + r.Cells["GhiChu"].Value).ToList();
            });
            // Ordered by trainee count 3, 2, 1 (six in all); trainees without a course form their
            // own row, and K02 is listed although KhoaHoc lacks it.
            Assert.Equal(new[] { "K01|Khóa B2 tháng 7|3", "(chưa có mã)|(không có trong bảng KhoaHoc)|2", "K02|(không có trong bảng KhoaHoc)|1" }, courses);
            Assert.Equal("K01", kh);
            Assert.Empty(seen);
            Assert.Equal("⚠ Mã khóa học không có trong bảng KhoaHoc", ten);
            Assert.StartsWith("BC2 BC2-A: 6 học viên  →  khóa K99", summary);
            Assert.EndsWith("cần chuyển 6, đã thuộc khóa 0", summary);
            // Each entry is old course > note; the two trainees without a course have an empty
            // KHOld.
            Assert.Equal(new[] { "K01>Sẽ chuyển sang khóa này", "K01>Sẽ chuyển sang khóa này", "K01>Sẽ chuyển sang khóa này", "K02>Sẽ chuyển sang khóa này", ">Sẽ chuyển sang khóa này", ">Sẽ chuyển sang khóa này" }, trainees);
        }

        [Fact]
        public void Moves_every_trainee_to_the_target_course_and_logs_it()
        {
            var seen = new List<string>();
            string summary = null;
            UiTest.Run(async () =>
            {
                await Gplx.ResetAndConnect();
                var host = new Form(); host.Show();
                var t = Tool(host, new List<string>());
                UiTest.Field<TextBox>(t, "txtKH").Text = "K01";
                // With K01 as the target, 3 of the 6 already belong to it, so the prompt offers to
                // move 3/6.
                using (UiTest.Answer(seen, DialogResult.Yes)) await UiTest.Call(t, "UpdateAsync");
                summary = UiTest.Field<Label>(t, "lblSummary").Text;
            });
            Assert.Contains("Chuyển 3/6 học viên của BC2 BC2-A sang khóa học:", seen[0]);
            Assert.Contains("K01  –  Khóa B2 tháng 7", seen[0]);
            Assert.Contains("• từ (trống): 2 học viên", seen[0]);
            Assert.Contains("Đã chuyển 3 học viên của BC2 BC2-A sang khóa K01.", seen[1]);
            Assert.EndsWith("đã chuyển 3, đã thuộc khóa từ trước 3", summary);
            // All six end in K01, while HS008, whose K03 is not among BC2-A's courses, keeps it:
            // rows of other BC2s stay as they were.
            Assert.Equal(6L, Gplx.Scalar("SELECT COUNT(*) FROM NguoiLX_HoSo WHERE MaBC2 = 'BC2-A' AND MaKhoaHoc = 'K01'"));
            Assert.Equal("K03", Gplx.Scalar("SELECT MaKhoaHoc FROM NguoiLX_HoSo WHERE MaDK = 'HS008'"));
            string log = File.ReadAllText(Ui.LogPath);
            Assert.Contains("[KHOA] BC2=BC2-A | MaKhoaHoc -> K01 | 127.0.0.1,1433/GPLX_MOINHAT | cập nhật 3 dòng | ", log);
            // The log records each moved code with its former course, such as HS004 from K02.
            Assert.Contains("HS004:K02", log);
        }
    }
}
