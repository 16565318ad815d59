/*
 * Provides the screen that assigns a report batch code and new processing statuses to a pasted or
 * imported list of registration codes. Every count, preview and update takes its codes from
 * ParseMaDK, so all of them see the same de-duplicated list. The preview queries matching records
 * on a worker thread through Db.Preview and paints the grid. The update first reruns that preview,
 * asks for confirmation using counts from the fresh results, then calls Db.Update, logs the run
 * and refreshes the grid. The status values and last batch code are copied into the shared
 * settings after a successful update and when the view closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CapNhatBC2
{
    public class Bc2Tool : ToolView
    {
        private readonly TextBox txtBC2, txtMaDK;
        private readonly NumericUpDown numTT, numTTOld;
        private readonly Label lblCount;
        private readonly Button btnImport, btnClear, btnPreview, btnUpdate, btnLog;
        private readonly DataGridView grid;

        public override string Title => "Cập nhật BC2";
        public override string Subtitle => "Gán MaBC2 + TT_XuLy cho danh sách hồ sơ (bảng NguoiLX_HoSo)";

        /// <summary>
        /// All settings reads and writes in this view go through Conn.Settings rather than through
        /// a field of its own.
        /// </summary>
        private AppSettings S => Conn.Settings;

        public Bc2Tool()
        {
            // The left panel is fixed in width, so resizing the window only widens the result grid
            // on the right.
            var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, Panel1MinSize = 320 };
            Ui.FixSplitter(split, 380);
            Controls.Add(split);

            // ===== Bảng điều khiển bên trái =====
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 7 };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 4; i++) table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            txtBC2 = new TextBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12, FontStyle.Bold),
                ForeColor = Brand.Blue };
            numTT = new NumericUpDown { Width = 80, Minimum = 0, Maximum = 999 };
            numTTOld = new NumericUpDown { Width = 80, Minimum = 0, Maximum = 999 };
            table.Controls.Add(Ui.Lbl("Mã BC2:", bold: true), 0, 0); table.Controls.Add(txtBC2, 1, 0);
            table.Controls.Add(Ui.Lbl("TT_XuLy mới:"), 0, 1); table.Controls.Add(numTT, 1, 1);
            table.Controls.Add(Ui.Lbl("TT_XuLy_Old:"), 0, 2); table.Controls.Add(numTTOld, 1, 2);

            var lblList = new Label
            {
                Text = "Danh sách MaDK (dán từ Excel, mỗi dòng 1 mã):",
                AutoSize = true, Margin = new Padding(3, 10, 3, 3),
                Font = new Font(Font, FontStyle.Bold)
            };
            table.Controls.Add(lblList, 0, 3); table.SetColumnSpan(lblList, 2);

            txtMaDK = new TextBox
            {
                Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                Dock = DockStyle.Fill, Font = new Font("Consolas", 10f),
                AcceptsReturn = true, MaxLength = 0
            };
            // Every edit recounts the codes, including text placed in the box by a file import.
            txtMaDK.TextChanged += (s, e) => UpdateCount();
            table.Controls.Add(txtMaDK, 0, 4); table.SetColumnSpan(txtMaDK, 2);

            lblCount = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(3, 4, 3, 4) };
            table.Controls.Add(lblCount, 0, 5); table.SetColumnSpan(lblCount, 2);

            var rowBtn = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            btnImport = Brand.SecondaryButton("Mở file Excel...", 130);
            btnImport.Click += (s, e) => ImportExcel();
            btnClear = Brand.SecondaryButton("Xóa danh sách", 120);
            // The grid is cleared together with the list so that no preview rows remain for codes
            // that are gone.
            btnClear.Click += (s, e) => { txtMaDK.Clear(); grid.Rows.Clear(); };
            rowBtn.Controls.AddRange(new Control[] { btnImport, btnClear });
            table.Controls.Add(rowBtn, 0, 6); table.SetColumnSpan(rowBtn, 2);
            split.Panel1.Controls.Add(table);

            // ===== Bên phải: lưới kết quả =====
            var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
                Padding = new Padding(6, 0, 0, 0) };
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
            btnPreview = Brand.SecondaryButton("① Kiểm tra hồ sơ", 175);
            Brand.SetIcon(btnPreview, "sang-ho-so-48");
            btnPreview.Click += async (s, e) => await PreviewAsync(true);
            btnUpdate = Brand.PrimaryButton("② Cập nhật vào CSDL", 200);
            Brand.SetIcon(btnUpdate, "toi-ky-sat-hach-48");
            btnUpdate.Click += async (s, e) => await UpdateAsync();
            btnLog = Brand.SecondaryButton("Xem nhật ký", 125);
            Brand.SetIcon(btnLog, "sang-bao-cao-48");
            btnLog.Click += (s, e) => Ui.OpenLog(FindForm());
            actions.Controls.AddRange(new Control[] { btnPreview, btnUpdate, btnLog });
            right.Controls.Add(actions, 0, 0);

            grid = Ui.Grid(
                ("STT", "STT", 30f), ("MaDK", "MaDK", 150f), ("HoTen", "Họ tên", 130f),
                ("TT", "TT_XuLy", 55f), ("TTOld", "TT_XuLy_Old", 65f),
                ("BC2", "MaBC2 hiện tại", 80f), ("GhiChu", "Ghi chú", 120f));
            right.Controls.Add(grid, 0, 1);
            split.Panel2.Controls.Add(right);

            // Stored values are clamped to the spinners' 0–999 range because NumericUpDown.Value
            // throws for out-of-range values; for example, a saved 1200 shows as 999.
            numTT.Value = Math.Max(0, Math.Min(999, S.TrangThaiMoi));
            numTTOld.Value = Math.Max(0, Math.Min(999, S.TrangThaiCu));
            txtBC2.Text = S.LastBC2;
            UpdateCount();
        }

        public override void OnClosing() => SaveExtras();

        /// <summary>
        /// Copies the current batch code and both statuses into the shared settings before asking
        /// Conn to persist them. It runs on close and after a successful update.
        /// </summary>
        private void SaveExtras()
        {
            S.TrangThaiMoi = (int)numTT.Value;
            S.TrangThaiCu = (int)numTTOld.Value;
            S.LastBC2 = txtBC2.Text.Trim();
            Conn.SaveExtras();
        }

        private void SetBusy(bool busy, string msg = null)
        {
            // The log button stays enabled, so the log can be opened while a query runs. A null
            // message leaves the status text as it was.
            foreach (var b in new[] { btnImport, btnClear, btnPreview, btnUpdate }) b.Enabled = !busy;
            UseWaitCursor = busy;
            if (msg != null) Status.Invoke(msg);
        }

        /// <summary>
        /// Splits on line breaks, tabs, commas, semicolons and spaces, strips quotes, drops the
        /// header word MaDK and removes case-insensitive duplicates, keeping the first spelling.
        /// For example, "MaDK\r\n'A1'\r\na1, B2" gives A1 and B2.
        /// </summary>
        private List<string> ParseMaDK()
        {
            return txtMaDK.Text
                .Split(new[] { '\r', '\n', '\t', ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().Trim('\'', '"'))
                .Where(x => x.Length > 0 && !x.Equals("MaDK", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void UpdateCount()
        {
            // Counts the same tokens without removing duplicates, so the difference from ParseMaDK
            // is the number of repeats. With the example above, raw is 3 and unique is 2, which
            // gives "2 mã (đã bỏ 1 mã trùng)".
            int raw = txtMaDK.Text.Split(new[] { '\r', '\n', '\t', ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().Trim('\'', '"')).Count(x => x.Length > 0 && !x.Equals("MaDK", StringComparison.OrdinalIgnoreCase));
            int unique = ParseMaDK().Count;
            lblCount.Text = unique == raw ? $"{unique} mã" : $"{unique} mã (đã bỏ {raw - unique} mã trùng)";
        }

        // ---------- Import Excel ----------
        private void ImportExcel()
        {
            using (var dlg = new OpenFileDialog
            {
                Filter = "Excel (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|Văn bản (*.txt;*.csv)|*.txt;*.csv",
                Title = "Chọn file danh sách MaDK"
            })
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
                try
                {
                    string ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
                    // Text files go straight into the box and are parsed exactly like pasted text.
                    if (ext == ".txt" || ext == ".csv")
                    {
                        txtMaDK.Text = File.ReadAllText(dlg.FileName, Encoding.UTF8);
                        grid.Rows.Clear();
                        Status.Invoke("Đã nạp " + ParseMaDK().Count + " mã từ " + Path.GetFileName(dlg.FileName));
                        return;
                    }
                    var data = ExcelImport.Read(dlg.FileName);
                    txtMaDK.Text = string.Join(Environment.NewLine, data.MaDK);
                    if (data.MaBC2 != "") txtBC2.Text = data.MaBC2;
                    // The connection offer appears only when the file names both a server and a
                    // database and at least one of server, database or user differs from the
                    // current settings. Choosing Yes opens the connection form filled from the
                    // file.
                    if (data.Server != "" && data.Database != ""
                        && (data.Server != S.Server || data.Database != S.Database || data.User != S.User)
                        && MessageBox.Show(FindForm(),
                            "File có thông tin kết nối:\n\nMáy chủ: " + data.Server + "\nDatabase: " + data.Database
                            + "\nUser: " + data.User + "\n\nDùng thông tin kết nối này?",
                            "Thông tin kết nối trong file", MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        using (var f = new ConnectionForm(data)) f.ShowDialog(FindForm());
                    }
                    // Old preview rows are cleared because they belong to the previous list.
                    grid.Rows.Clear();
                    Status.Invoke($"Đã nạp {data.MaDK.Count} MaDK" + (data.MaBC2 != "" ? ", mã BC2 = " + data.MaBC2 : "")
                        + " từ " + Path.GetFileName(dlg.FileName));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(FindForm(), "Không đọc được file:\n" + ex.Message, "Lỗi",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        // ---------- Kiểm tra hồ sơ ----------
        private async Task<List<HoSoRow>> PreviewAsync(bool showErrors)
        {
            // Returns null when the list is empty, when EnsureConn returns false, or when the
            // query fails, and UpdateAsync stops on null. With showErrors false, a failure is
            // reported only in the status text.
            var list = ParseMaDK();
            if (list.Count == 0)
            {
                MessageBox.Show(FindForm(), "Chưa có MaDK nào trong danh sách.", "Thiếu dữ liệu",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            if (!EnsureConn()) return null;
            var snap = S;
            SetBusy(true, $"Đang kiểm tra {list.Count} hồ sơ...");
            try
            {
                // The database query runs on a worker thread so the window stays responsive. After
                // the await, FillGrid runs back on the UI thread.
                var rows = await Task.Run(() => Db.Preview(snap, list));
                FillGrid(list, rows);
                return rows;
            }
            catch (Exception ex)
            {
                Status.Invoke("Lỗi khi kiểm tra hồ sơ.");
                if (showErrors) MessageBox.Show(FindForm(), ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Adds one block of rows per input code, in input order and numbered by the code's
        /// position, so a code with several records gets several rows sharing one STT. A code with
        /// no record gets a red row. Records that already carry the typed batch code and new status
        /// are green and counted; records in another batch are orange.
        /// </summary>
        private void FillGrid(List<string> list, List<HoSoRow> rows)
        {
            grid.SuspendLayout();
            grid.Rows.Clear();
            // Grouping is case-insensitive to match ParseMaDK, so a record stored as "a1" still
            // matches the typed "A1".
            var byMa = rows.GroupBy(r => r.MaDK, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            string bc2 = txtBC2.Text.Trim();
            int stt = 0, notFound = 0, alreadyDone = 0;
            foreach (string ma in list)
            {
                stt++;
                if (!byMa.TryGetValue(ma, out var recs))
                {
                    notFound++;
                    int i = grid.Rows.Add(stt, ma, "", "", "", "", "Không tìm thấy trong NguoiLX_HoSo");
                    grid.Rows[i].DefaultCellStyle.ForeColor = Color.Firebrick;
                    grid.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(255, 238, 238);
                    continue;
                }
                foreach (var r in recs)
                {
                    // The status is compared as text with the spinner value, so TT_XuLy "11"
                    // matches a spinner showing 11. When no batch code is typed, nothing counts as
                    // done.
                    bool same = bc2 != "" && r.MaBC2 == bc2 && r.TT_XuLy == numTT.Value.ToString();
                    if (same) alreadyDone++;
                    string note = same ? "Đã có mã BC2 này" : (r.MaBC2 != "" ? "Đang thuộc BC2 khác" : "");
                    int i = grid.Rows.Add(stt, r.MaDK, r.HoTen, r.TT_XuLy, r.TT_XuLy_Old, r.MaBC2, note);
                    if (same) grid.Rows[i].DefaultCellStyle.ForeColor = Color.ForestGreen;
                    else if (r.MaBC2 != "") grid.Rows[i].DefaultCellStyle.ForeColor = Color.DarkOrange;
                }
            }
            grid.ResumeLayout();
            // For example, 5 codes with 2 missing reports 3 found and 2 not found. The
            // already-done count appears only when a batch code is typed.
            Status.Invoke($"Tổng {list.Count} mã: tìm thấy {list.Count - notFound}, không tìm thấy {notFound}"
                + (bc2 != "" ? $", đã có BC2 {bc2}: {alreadyDone}" : "") + ".");
        }

        // ---------- Cập nhật ----------
        private async Task UpdateAsync()
        {
            // The batch code is checked before the list, so a missing code puts focus in its box
            // first. The preview is then rerun so the confirmation counts reflect the database at
            // this moment, not an older grid.
            var list = ParseMaDK();
            string bc2 = txtBC2.Text.Trim();
            if (bc2 == "")
            {
                MessageBox.Show(FindForm(), "Vui lòng nhập Mã BC2.", "Thiếu dữ liệu",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtBC2.Focus();
                return;
            }
            if (list.Count == 0)
            {
                MessageBox.Show(FindForm(), "Chưa có MaDK nào trong danh sách.", "Thiếu dữ liệu",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var rows = await PreviewAsync(true);
            if (rows == null) return;
            // found counts distinct codes, while reassigned counts records. For example, 10 codes
            // whose records cover 8 codes gives missing 2, and two records of one code sitting in
            // another batch add 2 to reassigned.
            int found = rows.Select(r => r.MaDK).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            int missing = list.Count - found;
            int reassigned = rows.Count(r => r.MaBC2 != "" && r.MaBC2 != bc2);
            if (found == 0)
            {
                MessageBox.Show(FindForm(), "Không có MaDK nào tồn tại trong NguoiLX_HoSo. Không có gì để cập nhật.",
                    "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int tt = (int)numTT.Value, ttOld = (int)numTTOld.Value;
            var sb = new StringBuilder();
            sb.AppendLine($"Cập nhật {found} hồ sơ trong {S.Database} ({S.Server}):");
            sb.AppendLine();
            sb.AppendLine("   MaBC2        = " + bc2);
            sb.AppendLine($"   TT_XuLy      = {tt}");
            sb.AppendLine($"   TT_XuLy_Old  = {ttOld}");
            if (missing > 0) { sb.AppendLine(); sb.AppendLine($"⚠ {missing} MaDK không tìm thấy (tô đỏ trong bảng) sẽ bị bỏ qua."); }
            if (reassigned > 0) { sb.AppendLine(); sb.AppendLine($"⚠ {reassigned} hồ sơ đang thuộc BC2 khác sẽ bị chuyển sang {bc2}."); }
            sb.AppendLine(); sb.Append("Tiếp tục?");
            // Button2 makes No the default, so pressing Enter cancels.
            if (MessageBox.Show(FindForm(), sb.ToString(), "Xác nhận cập nhật", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            var snap = S;
            SetBusy(true, "Đang cập nhật...");
            try
            {
                // The full list goes to Db.Update, including codes the preview did not find.
                int affected = await Task.Run(() => Db.Update(snap, list, bc2, tt, ttOld));
                // The log line records the target, the values, the counts and every code sent.
                Ui.WriteLog($"[BC2] BC2={bc2} | TT_XuLy={tt} | TT_XuLy_Old={ttOld} | {snap.Server}/{snap.Database} | {list.Count} mã, cập nhật {affected} dòng | {string.Join(",", list)}");
                SaveExtras();
                // Buttons are re-enabled before the refresh preview, which sets its own busy
                // state. Errors from that refresh appear only in the status text.
                SetBusy(false);
                await PreviewAsync(false);
                MessageBox.Show(FindForm(), $"Cập nhật thành công {affected} hồ sơ vào BC2 {bc2}." + (missing > 0 ? $"\n{missing} MaDK không tìm thấy." : ""),
                    "Hoàn tất", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // A failure is logged with the batch code and target before it is shown.
                Ui.WriteLog("[BC2] LỖI BC2=" + bc2 + " | " + snap.Server + "/" + snap.Database + " | " + ex.Message);
                Status.Invoke("Cập nhật thất bại – không có hồ sơ nào bị thay đổi.");
                MessageBox.Show(FindForm(), "Cập nhật thất bại, không có hồ sơ nào bị thay đổi.\n\n" + ex.Message,
                    "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { SetBusy(false); }
        }
    }
}
