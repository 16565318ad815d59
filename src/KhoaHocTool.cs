/*
 * Lets the user enter a BC2 batch code and list the course codes its trainees have, with counts.
 * The user picks a target code by clicking a row or typing it, previews each trainee's current
 * code against it, then, after a Yes confirmation, moves them all and reloads to show the result.
 * LayKhoaAsync fills khoaList and the left grid, while ChonKhoa and the txtKH typing handler keep
 * selected, txtKH and lblTenKH in step, with fillingRadio keeping them from triggering each other.
 * CheckAsync loads rows and records the BC2 and code they were loaded for, and UpdateAsync reruns
 * it whenever that snapshot is stale or already shows a finished move. After a move, oldMap holds
 * the earlier codes so FillGrid can mark trainees as moved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CapNhatBC2
{
    // Công cụ chuyển mã khóa học của TOÀN BỘ học viên trong một BC2 về cùng một mã khóa học
    // (NguoiLX_HoSo.MaKhoaHoc).
    //
    // Giao diện:
    //   Cột trái : chọn BC2 + mã khóa học (có nút "Lấy thông tin khóa" để LIỆT KÊ các khóa học đang có
    //              trong BC2 kèm SỐ học viên, dòng nào nhiều HV nhất thì chọn trước; hoặc chọn bằng radio
    //              khi không nhớ mã khóa học) → Kiểm tra hồ sơ → Chuyển mã khóa học.
    //              Mã khóa học không có trong bảng KhoaHoc thì có cảnh báo rõ ràng.
    //   Cột phải : bảng học viên. Đã thuộc khóa đích thì báo xám, sẽ chuyển thì báo cam,
    //              đã chuyển xong thì xanh lá; tooltip hiển thị tên khóa học.
    public class KhoaHocTool : ToolView
    {
        readonly TextBox txtBC2, txtKH;
        readonly Label lblTenKH, lblKhoaInfo, lblSummary;
        readonly DataGridView gridKhoa, grid;
        readonly Button btnLayKhoa, btnCheck, btnUpdate, btnLog;

        public override string Title { get { return "Chuyển mã khóa học về khóa chính"; } }
        public override string Subtitle { get { return "Đưa toàn bộ học viên trong một BC2 về cùng một mã khóa học (bảng NguoiLX_HoSo)"; } }
        /// <summary>
        /// Read on every use, so it returns whatever Conn.Settings is at that moment; the async
        /// methods copy it to a local before starting background work.
        /// </summary>
        AppSettings S { get { return Conn.Settings; } }

        // dữ liệu đang hiển thị (phục vụ cột "Cũ")
        List<HocVienRow> rows;
        /// <summary>
        /// The BC2 and course code that the current rows were loaded with; UpdateAsync compares
        /// them with the text boxes to decide whether the preview must be reloaded first. ChonKhoa
        /// and the txtKH typing handler clear rowsKH, since they overwrite the checked course name.
        /// </summary>
        string rowsBC2, rowsKH;
        /// <summary>
        /// Null while the grid shows a plain preview; after a move it maps MaDK to the course code
        /// each trainee had before, ignoring case, and FillGrid uses it for the old-code column and
        /// the moved status.
        /// </summary>
        Dictionary<string, string> oldMap;
        /// <summary>
        /// True only while ChonKhoa writes txtKH, so the typing handler leaves selected and the
        /// name label alone.
        /// </summary>
        bool fillingRadio;
        List<KhoaRow> khoaList;           // các khóa học đang có trong BC2 (từ "Lấy thông tin khóa")
        /// <summary>
        /// Index into khoaList of the row whose radio PaintRadio draws as checked; -1 means none is
        /// checked.
        /// </summary>
        int selected = -1;

        public KhoaHocTool()
        {
            var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, Panel1MinSize = 380 };
            Ui.FixSplitter(split, 430);
            Controls.Add(split);

            // ===== Cột trái : tham số + các khóa trong BC2 =====
            var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 7 };
            left.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 5; i++) left.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // 0..4: tham số + tiêu đề grid
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));                         // 5: grid các khóa
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));                              // 6: dòng thông tin khóa

            // Starts with the BC2 code that OnClosing saved last time.
            txtBC2 = new TextBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Brand.Blue, Text = Conn.Settings.LastKhoaBC2 };
            left.Controls.Add(Ui.Lbl("Mã BC2:", true), 0, 0); left.Controls.Add(txtBC2, 1, 0);

            // "Lấy thông tin khóa" đặt ngay dưới Mã BC2 – đúng chỗ người dùng cần bấm sau khi nhập BC2
            btnLayKhoa = Brand.PrimaryButton("Lấy thông tin khóa", 200);
            Brand.SetIcon(btnLayKhoa, "toi-khoa-hoc-48");
            btnLayKhoa.Dock = DockStyle.Fill; btnLayKhoa.Margin = new Padding(3, 4, 3, 6);
            btnLayKhoa.Click += async (s, e) => await LayKhoaAsync();
            left.Controls.Add(btnLayKhoa, 1, 1);

            // Typed codes are forced to upper case; all comparisons with listed codes ignore case
            // anyway.
            txtKH = new TextBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Brand.Navy, CharacterCasing = CharacterCasing.Upper };
            left.Controls.Add(Ui.Lbl("Mã khóa học:", true), 0, 2); left.Controls.Add(txtKH, 1, 2);
            lblTenKH = new Label { AutoSize = true, ForeColor = Brand.Muted, Margin = new Padding(3, 2, 3, 6), UseMnemonic = false };
            left.Controls.Add(lblTenKH, 1, 3);

            // grid liệt kê các khóa học đang có trong BC2 kèm số học viên
            var lblGrid = new Label { Text = "Các khóa học trong BC2 (nhiều học viên nhất ở trên):", AutoSize = true, Margin = new Padding(3, 8, 3, 3), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), UseMnemonic = false };
            left.Controls.Add(lblGrid, 0, 4); left.SetColumnSpan(lblGrid, 2);
            // Column 0 (Chon) only ever holds an empty string; PaintRadio draws a radio glyph over
            // it.
            gridKhoa = Ui.Grid(new[] { ("Chon", "", 14f), ("MaKH", "Mã khóa", 46f), ("TenKH", "Tên khóa", 52f), ("SoHV", "Số HV", 22f) });
            gridKhoa.Columns["SoHV"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            gridKhoa.MultiSelect = false;
            gridKhoa.CellPainting += PaintRadio;                               // tự vẽ radio ở cột Chon
            gridKhoa.CellClick += (s, e) => { if (e.RowIndex >= 0) ChonKhoa(e.RowIndex); };
            // Key presses that move the current row, such as arrow keys, also choose that row's
            // course.
            gridKhoa.KeyUp += (s, e) => { if (gridKhoa.CurrentRow != null) ChonKhoa(gridKhoa.CurrentRow.Index); };
            left.Controls.Add(gridKhoa, 0, 5); left.SetColumnSpan(gridKhoa, 2);

            lblKhoaInfo = new Label
            {
                AutoSize = true, MaximumSize = new Size(400, 0), ForeColor = Brand.Muted, Margin = new Padding(3, 4, 3, 4), UseMnemonic = false,
                Text = "Không nhớ mã khóa: nhập Mã BC2 rồi bấm \"Lấy thông tin khóa\" và chọn một khóa."
            };
            left.Controls.Add(lblKhoaInfo, 0, 6); left.SetColumnSpan(lblKhoaInfo, 2);
            split.Panel1.Controls.Add(left);

            // Enter ở Mã BC2 → lấy thông tin khóa; sửa Mã BC2 → xóa danh sách khóa cũ
            txtBC2.KeyDown += async (s, e) => { if (e.KeyCode == System.Windows.Forms.Keys.Return) { e.SuppressKeyPress = true; await LayKhoaAsync(); } };
            // The listed courses belong to one batch, so any edit of the BC2 code clears them and
            // ChonKhoa then ignores clicks until the list is fetched again.
            txtBC2.TextChanged += (s, e) => { gridKhoa.Rows.Clear(); khoaList = null; lblKhoaInfo.Text = "Bấm \"Lấy thông tin khóa\" để xem các khóa trong BC2."; };
            // gõ tay mã khóa học (bỏ qua khi chọn bằng radio)
            txtKH.TextChanged += (s, e) =>
            {
                // Skipped when ChonKhoa set the text, because it has already set selected and the
                // course name.
                if (fillingRadio) return;
                lblTenKH.Text = ""; lblTenKH.ForeColor = Brand.Muted;
                selected = -1; rowsKH = null;
                // A typed code that matches a listed row checks that row and shows its name; with
                // no match no radio is checked and the name stays blank until CheckAsync looks it
                // up.
                if (khoaList != null)
                    for (int i = 0; i < khoaList.Count; i++)
                        if (khoaList[i].MaKH != "" && string.Equals(khoaList[i].MaKH, KH, StringComparison.OrdinalIgnoreCase)) { selected = i; lblTenKH.Text = khoaList[i].TenKH; }
                // Repaint so every radio is redrawn against the new value of selected.
                gridKhoa.Invalidate();
            };

            // ===== Cột phải : kiểm tra & kết quả =====
            var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(6, 0, 0, 0) };
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize)); right.RowStyles.Add(new RowStyle(SizeType.AutoSize)); right.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            var fl = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
            // Passing true makes CheckAsync show load errors in a message box as well as the
            // status line.
            btnCheck = Brand.SecondaryButton("① Kiểm tra hồ sơ", 175); Brand.SetIcon(btnCheck, "sang-ho-so-48"); btnCheck.Click += async (s, e) => await CheckAsync(true);
            btnUpdate = Brand.PrimaryButton("② Chuyển mã khóa học", 210); Brand.SetIcon(btnUpdate, "toi-ky-sat-hach-48"); btnUpdate.Click += async (s, e) => await UpdateAsync();
            btnLog = Brand.SecondaryButton("Xem nhật ký", 125); Brand.SetIcon(btnLog, "sang-bao-cao-48"); btnLog.Click += (s, e) => Ui.OpenLog(FindForm());
            fl.Controls.AddRange(new Control[] { btnCheck, btnUpdate, btnLog });
            right.Controls.Add(fl, 0, 0);
            lblSummary = new Label { AutoSize = true, ForeColor = Brand.Text, Margin = new Padding(3, 6, 3, 6), UseMnemonic = false };
            right.Controls.Add(lblSummary, 0, 1);

            // The KH column always shows the target code; KHOld shows the trainee's current code,
            // or after a move the code it had before (see FillGrid).
            grid = Ui.Grid(new[] { ("STT", "STT", 30f), ("MaDK", "MaDK", 150f), ("HoTen", "Họ tên", 140f), ("KH", "Mã Khóa Học", 110f), ("KHOld", "Mã Khóa Học OLD", 110f), ("GhiChu", "Ghi chú", 150f) });
            right.Controls.Add(grid, 0, 2);
            split.Panel2.Controls.Add(right);
        }

        // ===== radio tự vẽ ở cột Chon; chọn dòng = chọn khóa (chống ngược bằng fillingRadio) =====
        void PaintRadio(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // Only data cells in column 0 are drawn by hand; headers and other columns keep the
            // grid's default painting.
            if (e.RowIndex < 0 || e.ColumnIndex != 0) return;
            e.PaintBackground(e.CellBounds, true);
            Size gs = RadioButtonRenderer.GetGlyphSize(e.Graphics, System.Windows.Forms.VisualStyles.RadioButtonState.CheckedNormal);
            // Centres the glyph in the cell; for example a 30-pixel-wide cell and a 13-pixel glyph
            // give an x offset of (30 - 13) / 2 = 8.
            var pt = new Point(e.CellBounds.X + (e.CellBounds.Width - gs.Width) / 2, e.CellBounds.Y + (e.CellBounds.Height - gs.Height) / 2);
            RadioButtonRenderer.DrawRadioButton(e.Graphics, pt, e.RowIndex == selected
                ? System.Windows.Forms.VisualStyles.RadioButtonState.CheckedNormal
                : System.Windows.Forms.VisualStyles.RadioButtonState.UncheckedNormal);
            // Handled stops the grid from painting the cell's own content over the radio.
            e.Handled = true;
        }

        void ChonKhoa(int i)
        {
            // Ignores indexes outside the current list, including any click after a BC2 edit set
            // khoaList to null.
            if (khoaList == null || i < 0 || i >= khoaList.Count) return;
            KhoaRow k = khoaList[i];
            // The row with an empty MaKH stands for trainees without a code and can't be a target;
            // selected stays as it was.
            if (k.MaKH == "") { Status.Invoke("Dòng này là các hồ sơ chưa có mã khóa – hãy chọn một khóa khác."); return; }
            selected = i;
            // fillingRadio wraps the assignment so the txtKH handler returns at once instead of
            // clearing the name and recomputing selected.
            fillingRadio = true; txtKH.Text = k.MaKH; fillingRadio = false;   // bỏ qua xử lý gõ tay của txtKH
            lblTenKH.Text = k.TenKH; lblTenKH.ForeColor = Brand.Muted;
            rowsKH = null;
            gridKhoa.Invalidate();
        }

        public override void OnClosing()
        {
            // Saved so the constructor can put this BC2 code back into txtBC2 on the next start.
            S.LastKhoaBC2 = txtBC2.Text.Trim();
            Conn.SaveExtras();
        }

        // ===== xử lý =====
        void SetBusy(bool busy, string msg = null)
        {
            // btnLog is not in this list, so the log can still be opened while work is running.
            foreach (var b in new[] { btnLayKhoa, btnCheck, btnUpdate }) b.Enabled = !busy;
            UseWaitCursor = busy;
            if (msg != null) Status.Invoke(msg);
        }

        /// <summary>
        /// Trimmed text; every check, query and comparison uses these two properties rather than
        /// the raw box text.
        /// </summary>
        string BC2 { get { return txtBC2.Text.Trim(); } }
        string KH { get { return txtKH.Text.Trim(); } }

        // needKH = false khi chỉ cần lấy danh sách khóa (chưa biết khóa chính)
        bool Need(bool needKH)
        {
            // An empty BC2 always blocks; the course code is required only when needKH is true,
            // and EnsureConn's result decides everything else.
            if (BC2 == "")
            {
                MessageBox.Show(FindForm(), "Vui lòng nhập Mã BC2.", "Thiếu dữ liệu", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtBC2.Focus(); return false;
            }
            if (needKH && KH == "")
            {
                MessageBox.Show(FindForm(), "Vui lòng nhập Mã khóa học, hoặc bấm \"Lấy thông tin khóa\" rồi chọn một khóa.", "Thiếu dữ liệu", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtKH.Focus(); return false;
            }
            return EnsureConn();
        }

        // "Lấy thông tin khóa": liệt kê các khóa học đang có trong BC2 kèm số học viên; khóa nhiều HV nhất được chọn sẵn
        async Task LayKhoaAsync()
        {
            if (!Need(false)) return;
            // Copied to locals before Task.Run so the background query does not read controls.
            AppSettings s = S; string bc2 = BC2;
            SetBusy(true, "Đang lấy các khóa học trong BC2 " + bc2 + "...");
            try
            {
                // Only the query runs off the UI thread; the code after the await updates
                // controls, so it relies on resuming on the UI thread.
                List<KhoaRow> lst = await Task.Run(() => Db.KhoaTrongBC2(s, bc2));
                gridKhoa.Rows.Clear();
                // An empty result leaves khoaList as an empty list rather than null, with nothing
                // selected.
                khoaList = lst; selected = -1;
                if (lst.Count == 0)
                {
                    lblKhoaInfo.Text = "Không có học viên nào trong BC2 " + bc2 + ".";
                    Status.Invoke(lblKhoaInfo.Text);
                    return;
                }
                // Example: rows with 30, 12 and 3 trainees give a total of 45 across 3 courses.
                lblKhoaInfo.Text = string.Format("BC2 {0}: {1} học viên thuộc {2} khóa học. Bấm vào một dòng để chọn khóa chính.",
                    bc2, lst.Sum(k => k.SoHV), lst.Count);
                foreach (KhoaRow k in lst)
                {
                    // Empty codes and names get placeholder text; the row for trainees without a
                    // code is greyed out, and ChonKhoa refuses it.
                    int r = gridKhoa.Rows.Add("", k.MaKH == "" ? "(chưa có mã)" : k.MaKH,
                        k.TenKH == "" ? "(không có trong bảng KhoaHoc)" : k.TenKH, k.SoHV);
                    if (k.MaKH == "") gridKhoa.Rows[r].DefaultCellStyle.ForeColor = Color.Gray;
                }
                // Keeps the code already in txtKH checked if it is listed; otherwise it takes the
                // first row that has a code, relying on the list's order to make that the largest
                // course.
                int pick = lst.FindIndex(k => k.MaKH != "" && string.Equals(k.MaKH, KH, StringComparison.OrdinalIgnoreCase));
                if (pick < 0) pick = lst.FindIndex(k => k.MaKH != "");   // khóa nhiều HV nhất
                // ChonKhoa also writes txtKH; setting CurrentCell moves the grid's highlight to
                // the same row.
                if (pick >= 0) { ChonKhoa(pick); gridKhoa.CurrentCell = gridKhoa.Rows[pick].Cells[1]; }
                Status.Invoke(string.Format("Đã lấy {0} khóa học của BC2 {1}. Khóa nhiều học viên nhất được chọn sẵn.", lst.Count, bc2));
            }
            catch (Exception ex)
            {
                Status.Invoke("Lỗi khi lấy thông tin khóa.");
                MessageBox.Show(FindForm(), ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Returns true only when the trainees were loaded; UpdateAsync stops when it gets false.
        /// </summary>
        async Task<bool> CheckAsync(bool showErrors)
        {
            if (!Need(true)) return false;
            AppSettings s = S; string bc2 = BC2, kh = KH;
            SetBusy(true, "Đang tải học viên BC2 " + bc2 + "...");
            try
            {
                // A null name means the code is not in KhoaHoc; the Firebrick colour set here is
                // what UpdateAsync later tests to detect that case.
                string ten = await Task.Run(() => Db.TenKhoa(s, kh));
                lblTenKH.Text = ten == null ? "⚠ Mã khóa học không có trong bảng KhoaHoc" : ten;
                lblTenKH.ForeColor = ten == null ? Color.Firebrick : Brand.Muted;

                // Loads the whole batch and records which BC2 and code this preview is for;
                // clearing oldMap makes FillGrid show a plain preview.
                rows = await Task.Run(() => Db.HocVienTheoBC2(s, bc2));
                rowsBC2 = bc2; rowsKH = kh; oldMap = null;
                FillGrid(kh, ten);
                return true;
            }
            catch (Exception ex)
            {
                Status.Invoke("Lỗi khi kiểm tra hồ sơ.");
                if (showErrors) MessageBox.Show(FindForm(), ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Puts each trainee in exactly one status: moved (only when oldMap exists), already in the
        /// target course, or still to move, and counts each.
        /// </summary>
        void FillGrid(string kh, string tenKH)
        {
            grid.SuspendLayout();
            grid.Rows.Clear();
            int cDung = 0, cCan = 0, cXong = 0;
            foreach (HocVienRow r in rows)
            {
                string moi = r.MaKhoaHoc;
                // co is the code from oldMap when the trainee is in it, otherwise the current
                // code.
                string cu; string co = (oldMap != null && oldMap.TryGetValue(r.MaDK, out cu)) ? cu : moi;
                string note; Color color;
                // Example after a move to K01: before K02 and now K01 counts as moved; K01 before
                // and after counts as already in the course; still K02 afterwards falls to the
                // will-move case.
                if (oldMap != null && !string.Equals(co, kh, StringComparison.OrdinalIgnoreCase) && string.Equals(moi, kh, StringComparison.OrdinalIgnoreCase))
                { note = "Đã chuyển sang mã khóa học này"; color = Color.ForestGreen; cXong++; }
                else if (string.Equals(moi, kh, StringComparison.OrdinalIgnoreCase))
                { note = "Đã thuộc khóa này"; color = Color.DimGray; cDung++; }
                else
                { note = "Sẽ chuyển sang khóa này"; color = Color.DarkOrange; cCan++; }

                int i = grid.Rows.Add(r.STT, r.MaDK, r.HoVaTen, kh, co, note);
                grid.Rows[i].DefaultCellStyle.ForeColor = color;
                // The tooltip comes from the loaded row's TenKhoaHoc; null or empty gives no
                // tooltip.
                grid.Rows[i].Cells["KHOld"].ToolTipText = string.IsNullOrEmpty(r.TenKhoaHoc) ? "" : r.TenKhoaHoc;
            }
            grid.ResumeLayout();

            // The wording follows oldMap: moved and already-in counts after a move, to-move and
            // already-in counts in a preview; for example 40 trainees with 35 on other codes reads
            // cần chuyển 35, đã thuộc khóa 5.
            lblSummary.Text = rows.Count == 0
                ? "Không có học viên nào trong BC2 " + rowsBC2 + "."
                : string.Format("BC2 {0}: {1} học viên  →  khóa {2}{3}   ·   ", rowsBC2, rows.Count, kh, string.IsNullOrEmpty(tenKH) ? "" : " (" + tenKH + ")")
                  + (oldMap != null ? string.Format("đã chuyển {0}, đã thuộc khóa từ trước {1}", cXong, cDung)
                                    : string.Format("cần chuyển {0}, đã thuộc khóa {1}", cCan, cDung));
            Status.Invoke(lblSummary.Text);
        }

        async Task UpdateAsync()
        {
            if (!Need(true)) return;
            // Re-checks when nothing is loaded, when the BC2 or code changed since the last check,
            // or when the grid shows a finished move, so the counts and confirmation always come
            // from a fresh preview.
            if (rows == null || rowsBC2 != BC2 || rowsKH != KH || oldMap != null)
                if (!await CheckAsync(true)) return;

            // The BC2 and code the rows were loaded for, which may differ from the boxes when they
            // were edited during the re-check.
            string bc2 = rowsBC2, kh = rowsKH;
            // can counts trainees whose code differs from the target, ignoring case; an empty code
            // counts as different.
            int can = rows.Count(r => !string.Equals(r.MaKhoaHoc, kh, StringComparison.OrdinalIgnoreCase));
            if (rows.Count == 0) { MessageBox.Show(FindForm(), "BC2 " + bc2 + " không có học viên nào.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (can == 0) { MessageBox.Show(FindForm(), "Tất cả " + rows.Count + " học viên đã thuộc khóa " + kh + ". Không có gì để chuyển.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            var sb = new StringBuilder();
            sb.AppendLine(string.Format("Chuyển {0}/{1} học viên của BC2 {2} sang khóa học:", can, rows.Count, bc2));
            sb.AppendLine();
            // The course name is added only when lblTenKH holds a real name, which the code
            // detects by its colour not being Firebrick.
            sb.AppendLine("   " + kh + (lblTenKH.Text != "" && lblTenKH.ForeColor != Color.Firebrick ? "  –  " + lblTenKH.Text : ""));
            sb.AppendLine();
            // Lists source codes with the largest group first, for example 20 from K02, then 5
            // with an empty code shown as (trống).
            foreach (var g in rows.Where(r => !string.Equals(r.MaKhoaHoc, kh, StringComparison.OrdinalIgnoreCase)).GroupBy(r => r.MaKhoaHoc).OrderByDescending(g => g.Count()))
                sb.AppendLine(string.Format("   • từ {0}: {1} học viên", g.Key == "" ? "(trống)" : g.Key, g.Count()));
            if (lblTenKH.ForeColor == Color.Firebrick) { sb.AppendLine(); sb.AppendLine("⚠ Mã khóa học này KHÔNG có trong bảng KhoaHoc!"); }
            sb.AppendLine(); sb.Append("CSDL: " + S.Database + " (" + S.Server + "). Tiếp tục?");
            // The default button is No, so pressing Enter cancels the move.
            if (MessageBox.Show(FindForm(), sb.ToString(), "Xác nhận chuyển mã khóa học", MessageBoxButtons.YesNo,
                lblTenKH.ForeColor == Color.Firebrick ? MessageBoxIcon.Warning : MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            // Snapshot taken before the update, keyed by MaDK ignoring case; it feeds the log line
            // and then becomes oldMap. ToDictionary throws on a duplicate MaDK, before the update
            // runs.
            var before = rows.ToDictionary(r => r.MaDK, r => r.MaKhoaHoc, StringComparer.OrdinalIgnoreCase);
            AppSettings s = S;
            SetBusy(true, "Đang chuyển mã khóa học...");
            try
            {
                // affected is the count Db.ChuyenKhoa returns; it is logged and shown to the user
                // unchanged.
                int affected = await Task.Run(() => Db.ChuyenKhoa(s, bc2, kh));
                // The log line holds the target, server and database, the row count, and each
                // MaDK:oldCode pair that differed from the target.
                Ui.WriteLog(string.Format("[KHOA] BC2={0} | MaKhoaHoc -> {1} | {2}/{3} | cập nhật {4} dòng | ",
                    bc2, kh, s.Server, s.Database, affected) + string.Join(",", before.Where(x => !string.Equals(x.Value, kh, StringComparison.OrdinalIgnoreCase)).Select(x => x.Key + ":" + x.Value)));

                // đọc lại xác nhận
                rows = await Task.Run(() => Db.HocVienTheoBC2(s, bc2));
                // Set after the reload so FillGrid marks moved trainees; it also forces the next
                // Update to re-check before acting.
                oldMap = before;
                FillGrid(kh, lblTenKH.ForeColor == Color.Firebrick ? null : lblTenKH.Text);

                // Releases the busy state before the modal message and before LayKhoaAsync, which
                // sets it again itself; the finally block then calls it once more.
                SetBusy(false);
                MessageBox.Show(FindForm(), string.Format("Đã chuyển {0} học viên của BC2 {1} sang khóa {2}.", affected, bc2, kh),
                    "Hoàn tất", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The target code is now listed, so LayKhoaAsync keeps it selected; it catches and
                // reports its own errors.
                await LayKhoaAsync();   // làm mới số học viên theo từng khóa trong BC2
            }
            catch (Exception ex)
            {
                // Failures are logged with the BC2, the target code, the database and the error
                // message.
                Ui.WriteLog("[KHOA] LỖI BC2=" + bc2 + " -> " + kh + " | " + s.Server + "/" + s.Database + " | " + ex.Message);
                Status.Invoke("Chuyển mã khóa thất bại – không có hồ sơ nào bị thay đổi.");
                MessageBox.Show(FindForm(), "Chuyển mã khóa thất bại, không có hồ sơ nào bị thay đổi.\n\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { SetBusy(false); }
        }
    }
}
