/*
 * Shows a fixed-size dialog that asks the user to activate the current month's licence on this
 * machine. It closes with DialogResult.OK only once License reports the licence valid now. It
 * shows License.MachineCode read-only with a copy button and explains three ways to get a key.
 * There are two working paths: DoActivate checks a typed key through License.TryActivate, while
 * AutoAsync asks the server through Api.ActivateAsync and imports whatever keys come back. Both
 * paths call Clock.Touch before checking License.IsValidNow, and both finish in Done on success.
 * Two helper buttons open HelpForm and DiagForm as modal dialogs owned by this form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CapNhatBC2
{
    public class ActivationForm : Form
    {
        /// <summary>
        /// Holds the pasted key. The Multiline box is capped at 400 characters.
        /// </summary>
        readonly TextBox txtKey;
        /// <summary>
        /// Reports progress and errors, and its colour shows severity: muted while working,
        /// firebrick on failure, dark orange when keys arrived but none covers this month.
        /// </summary>
        readonly Label lblStatus;
        /// <summary>
        /// btnAuto and btnOk are fields because AutoAsync must disable both while a server request
        /// is pending.
        /// </summary>
        readonly Button btnAuto, btnOk;

        public ActivationForm()
        {
            Text = "Kích hoạt bản quyền – solveno.vn";
            Font = new Font("Segoe UI", 9.75f);
            Icon = Brand.AppIcon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(760, 580);
            BackColor = Color.White;
            // The header is added before root. Root's BringToFront puts it at the front of the
            // z-order, so it is docked last and fills only the space the header leaves.
            Controls.Add(Brand.CreateHeader("Tiện ích GPLX – solveno.vn", "Kích hoạt bản quyền tháng " + License.MonthText(License.CurrentMonth)));

            // Column 0 stretches to 100% and column 1 autosizes to fit the copy button. Rows 0 to
            // 8 are filled in order below.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22, 14, 22, 12), ColumnCount = 2 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Controls.Add(root); root.BringToFront();

            var lbl = new Label
            {
                AutoSize = true, MaximumSize = new Size(710, 0), ForeColor = Color.Firebrick,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                Text = "Phần mềm chưa được kích hoạt cho tháng " + License.MonthText(License.CurrentMonth) + " trên máy tính này."
            };
            root.Controls.Add(lbl, 0, 0); root.SetColumnSpan(lbl, 2);
            const string SupportLine = "Vui lòng liên hệ solveno.vn để được hỗ trợ: 0123 45 6789 – Minh (gọi / Zalo).";
            var lnk = new LinkLabel { AutoSize = true, MaximumSize = new Size(710, 0), Margin = new Padding(3, 6, 3, 8), LinkColor = Brand.Blue, Text = SupportLine };
            // IndexOf finds the site name inside the contact sentence, so only that span becomes
            // clickable. The name must stay in SupportLine, or the LinkArea start no longer points
            // at it.
            int spot = SupportLine.IndexOf(Brand.Domain, StringComparison.Ordinal);
            lnk.LinkArea = new LinkArea(spot, Brand.Domain.Length);
            lnk.LinkClicked += (s, e) => Brand.OpenWebsite();
            root.Controls.Add(lnk, 0, 1); root.SetColumnSpan(lnk, 2);

            root.Controls.Add(new Label { Text = "Mã máy:", AutoSize = true, Font = new Font(Font, FontStyle.Bold), ForeColor = Brand.Text }, 0, 2);
            var txtMa = new TextBox { Text = License.MachineCode, ReadOnly = true, Dock = DockStyle.Fill, BackColor = Brand.Light, Font = new Font("Consolas", 15f, FontStyle.Bold), ForeColor = Brand.Navy, TextAlign = HorizontalAlignment.Center };
            root.Controls.Add(txtMa, 0, 3);
            var btnCopy = Brand.SecondaryButton("Sao chép", 100);
            // Copies the machine code. If the clipboard call throws, the error is swallowed and
            // the button text stays unchanged, so the user simply sees no confirmation.
            btnCopy.Click += (s, e) => { try { Clipboard.SetText(License.MachineCode); btnCopy.Text = "Đã chép ✔"; } catch { } };
            root.Controls.Add(btnCopy, 1, 3);

            // Method 2 embeds License.MachineCode in the registration command, so the text the
            // user copies already carries this machine's code.
            var how = new Label
            {
                AutoSize = true, MaximumSize = new Size(710, 0), ForeColor = Brand.Text,
                Margin = new Padding(3, 10, 3, 4),
                Text =
                    "Cách 1 – Tự động (cần mạng): bấm \"Lấy mã tự động\". Máy đã được solveno.vn duyệt sẽ được kích hoạt ngay.\n" +
                    "Cách 2 – Telegram: nhắn cho bot solveno.vn lệnh  /dangky " + License.MachineCode + "\n" +
                    "      → mã mỗi tháng được gửi tự động lúc 6h sáng ngày cuối tháng; gõ /ma để nhận lại.\n" +
                    "Cách 3 – Nhập tay: dán mã kích hoạt nhận được vào ô bên dưới."
            };
            root.Controls.Add(how, 0, 4); root.SetColumnSpan(how, 2);

            root.Controls.Add(new Label { Text = "Mã kích hoạt:", AutoSize = true, Font = new Font(Font, FontStyle.Bold), ForeColor = Brand.Text, Margin = new Padding(3, 8, 3, 3) }, 0, 5);
            txtKey = new TextBox { Multiline = true, Height = 66, Dock = DockStyle.Fill, Font = new Font("Consolas", 10f), ScrollBars = ScrollBars.Vertical, MaxLength = 400 };
            root.Controls.Add(txtKey, 0, 6); root.SetColumnSpan(txtKey, 2);
            lblStatus = new Label { AutoSize = true, MaximumSize = new Size(710, 0), ForeColor = Brand.Muted, Margin = new Padding(3, 6, 3, 0) };
            root.Controls.Add(lblStatus, 0, 7); root.SetColumnSpan(lblStatus, 2);

            // RightToLeft flow places the first control added at the right edge. Exit ends up
            // rightmost, followed leftward by Activate, auto-fetch, diagnostics and help.
            var btns = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 10, 0, 0) };
            var btnExit = Brand.SecondaryButton("Thoát", 90);
            // Cancel tells the caller the user left without activating.
            btnExit.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            btnOk = Brand.PrimaryButton("Kích hoạt", 120);
            btnOk.Click += (s, e) => DoActivate();
            btnAuto = Brand.PrimaryButton("Lấy mã tự động", 150);
            btnAuto.BackColor = Brand.Navy;
            // AutoAsync catches every exception itself, so nothing escapes this async void handler
            // onto the UI thread.
            btnAuto.Click += async (s, e) => await AutoAsync();
            var btnHelp = Brand.SecondaryButton("Liên hệ hỗ trợ", 130);
            btnHelp.Click += (s, e) => { using (var f = new HelpForm()) { f.ShowDialog(this); } };
            var btnDiag = Brand.SecondaryButton("Kiểm tra kết nối", 130);
            btnDiag.Click += (s, e) => { using (var d = new DiagForm()) { d.ShowDialog(this); } };
            btns.Controls.Add(btnExit); btns.Controls.Add(btnOk); btns.Controls.Add(btnAuto); btns.Controls.Add(btnDiag); btns.Controls.Add(btnHelp);
            root.Controls.Add(btns, 0, 8); root.SetColumnSpan(btns, 2);
            // Enter runs the manual activation and Esc runs Exit.
            AcceptButton = btnOk; CancelButton = btnExit;

            // The clock warning is shown only when the dialog opens. AutoAsync later overwrites
            // lblStatus with its own messages.
            if (Clock.RolledBack)
                lblStatus.Text = "⚠ Ngày giờ của máy tính đang bị lùi so với lần dùng trước. Hãy chỉnh lại ngày giờ Windows.";
        }

        void DoActivate()
        {
            // TryActivate returns the month the key belongs to, or null when the key is rejected.
            // The warning then names both the current and the next month.
            string got = License.TryActivate(txtKey.Text);
            if (got == null)
            {
                MessageBox.Show(this, "Mã kích hoạt không đúng cho máy này hoặc không phải mã của tháng " + License.MonthText(License.CurrentMonth) + " / " + License.MonthText(License.NextMonth) + ".\nVui lòng liên hệ solveno.vn để được hỗ trợ.",
                    "Kích hoạt", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Runs only after a key is accepted, and before the validity check. AutoAsync passes
            // the server time here instead of null.
            Clock.Touch(null);
            // A key for another month, such as next month's key entered early, is kept. The dialog
            // then stays open and asks for the current month's key.
            if (License.IsValidNow) Done("Đã kích hoạt tháng " + License.MonthText(got) + ".");
            else MessageBox.Show(this, "Đã lưu mã tháng " + License.MonthText(got) + ". Hãy nhập thêm mã của tháng " + License.MonthText(License.CurrentMonth) + ".", "Kích hoạt");
        }

        /// <summary>
        /// Disabling both action buttons and showing the wait cursor stops a second request from
        /// starting. The finally block always re-enables them. An OfflineException adds a hint to
        /// use the manual methods, and any other exception, such as the rate-limit error from Api,
        /// shows its message as is.
        /// </summary>
        async System.Threading.Tasks.Task AutoAsync()
        {
            btnAuto.Enabled = btnOk.Enabled = false; UseWaitCursor = true;
            lblStatus.ForeColor = Brand.Muted; lblStatus.Text = "Đang liên hệ máy chủ solveno.vn...";
            try
            {
                var r = await Api.ActivateAsync();
                // A null response, or ok false, shows the server's loi text or a default message
                // in red. It then returns without calling Clock or License.
                if (r == null || !r.ok) { lblStatus.ForeColor = Color.Firebrick; lblStatus.Text = r?.loi ?? "Không lấy được mã."; return; }
                // Server time goes to Clock.Touch before the keys are imported.
                Clock.Touch(r.gioMayChu);
                License.Import(r.keys);
                if (License.IsValidNow) Done("Kích hoạt thành công.");
                else
                {
                    lblStatus.ForeColor = Color.DarkOrange;
                    // Shown when the imported keys don't cover the current month. It uses the
                    // server's thongBao or a default, and, when r.bot is set, the bot command with
                    // this machine's code.
                    lblStatus.Text = (string.IsNullOrEmpty(r.thongBao) ? "Chưa có mã cho máy này." : r.thongBao) +
                        (string.IsNullOrEmpty(r.bot) ? "" : "  Nhắn bot Telegram @" + r.bot + ":  /dangky " + License.MachineCode) +
                        "\nVui lòng liên hệ solveno.vn để được hỗ trợ: 0123 45 6789 – Minh.";
                }
            }
            catch (Api.OfflineException ex) { lblStatus.ForeColor = Color.Firebrick; lblStatus.Text = ex.Message + " Hãy dùng cách 2 hoặc 3."; }
            catch (Exception ex) { lblStatus.ForeColor = Color.Firebrick; lblStatus.Text = ex.Message; }
            finally { btnAuto.Enabled = btnOk.Enabled = true; UseWaitCursor = false; }
        }

        /// <summary>
        /// Called only after License.IsValidNow is true. It reports License.ValidUntilText and
        /// closes with OK.
        /// </summary>
        void Done(string msg)
        {
            MessageBox.Show(this, msg + "\nBản quyền có hiệu lực đến " + License.ValidUntilText + ".\n\nCảm ơn bạn đã sử dụng sản phẩm của solveno.vn!", "Kích hoạt", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK; Close();
        }
    }
}
