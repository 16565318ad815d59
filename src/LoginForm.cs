/*
 * Builds the sign-in window: an image panel on the left with the version and machine code, and a
 * right panel with name and password fields, a login button, an error label and a licence line.
 * Login goes through Auth.LoginAsync. After success the window closes with DialogResult.OK only if
 * the current month is licensed; otherwise it stays open and says so. The last user name is
 * prefilled, and focus then goes to the password.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CapNhatBC2
{
    /// Màn hình đăng nhập: ảnh bên trái, form đăng nhập bên phải.
    public class LoginForm : Form
    {
        private readonly TextBox txtUser, txtPass;
        private readonly Button btnLogin;
        private readonly Label lblErr, lblState;

        public LoginForm()
        {
            Text = "Tiện ích GPLX – solveno.vn – Đăng nhập";
            Font = new Font("Segoe UI", 10f);
            Icon = Brand.AppIcon;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(880, 590);
            BackColor = Color.White;

            // ---- trái ----
            const int LW = 441;
            var left = new PictureBox { Dock = DockStyle.Left, Width = LW, Image = Brand.Img("dang-nhap-trai"), SizeMode = PictureBoxSizeMode.StretchImage };
            left.Controls.Add(new Label { Text = "Tiện ích GPLX – solveno.vn", AutoSize = false, Bounds = new Rectangle(46, 228, 380, 30), BackColor = Color.Transparent, ForeColor = Color.White, Font = new Font("Segoe UI", 13f, FontStyle.Bold) });
            // Reading License.MachineCode here runs its registry and WMI queries during
            // construction if they have not already run.
            left.Controls.Add(new Label { Text = "Phiên bản " + AppInfo.Version + " · Mã máy " + License.MachineCode, AutoSize = false, Bounds = new Rectangle(46, 548, 380, 22), BackColor = Color.Transparent, ForeColor = Color.FromArgb(160, 190, 215), Font = new Font("Segoe UI", 8.5f) });

            // ---- phải ----
            var right = new Panel { Dock = DockStyle.Fill, BackColor = Brand.Light, Padding = new Padding(56, 60, 56, 30) };
            // W is 441 − 113 = 328 pixels, shared by every field and the button. y is a running
            // cursor moving down the panel.
            int x = 56, W = LW - 113, y = 70;
            right.Controls.Add(new Label { Text = "Đăng nhập", Location = new Point(x, y), AutoSize = true, Font = new Font("Segoe UI", 20f, FontStyle.Bold), ForeColor = Brand.Text });
            y += 46;
            right.Controls.Add(new Label { Text = "Dùng tài khoản solveno.vn của bạn", Location = new Point(x, y), AutoSize = true, ForeColor = Brand.Muted });
            y += 44;

            right.Controls.Add(new Label { Text = "Tên đăng nhập hoặc email", Location = new Point(x, y), AutoSize = true, ForeColor = Brand.Text, Font = new Font("Segoe UI", 9f, FontStyle.Bold) });
            y += 24;
            txtUser = new TextBox { Location = new Point(x, y), Width = W, Font = new Font("Segoe UI", 12f), MaxLength = 150 };
            right.Controls.Add(txtUser); y += 46;

            right.Controls.Add(new Label { Text = "Mật khẩu", Location = new Point(x, y), AutoSize = true, ForeColor = Brand.Text, Font = new Font("Segoe UI", 9f, FontStyle.Bold) });
            y += 24;
            txtPass = new TextBox { Location = new Point(x, y), Width = W, Font = new Font("Segoe UI", 12f), UseSystemPasswordChar = true, MaxLength = 200 };
            right.Controls.Add(txtPass); y += 44;

            var chkShow = new CheckBox { Text = "Hiện mật khẩu", Location = new Point(x, y), AutoSize = true, ForeColor = Brand.Muted };
            chkShow.CheckedChanged += (s, e) => txtPass.UseSystemPasswordChar = !chkShow.Checked;
            right.Controls.Add(chkShow);
            // Placed 100 pixels before the end of the field width so it sits on the checkbox row.
            var lnk = new LinkLabel { Text = "Quên mật khẩu?", AutoSize = true, Location = new Point(x + W - 100, y + 2), LinkColor = Brand.Blue };
            lnk.Click += (s, e) => MessageBox.Show(this, "Liên hệ solveno.vn để được cấp lại mật khẩu:\n0900 00 0000 – Minh (gọi / Zalo)", "Quên mật khẩu", MessageBoxButtons.OK, MessageBoxIcon.Information);
            right.Controls.Add(lnk);
            y += 38;

            btnLogin = Brand.PrimaryButton("Đăng nhập", W); btnLogin.Location = new Point(x, y); btnLogin.Height = 42;
            // Enter triggers this too, because AcceptButton is set at the end of the constructor.
            btnLogin.Click += async (s, e) => await DoLogin();
            right.Controls.Add(btnLogin);
            y += 54;

            lblErr = new Label { Location = new Point(x, y), Size = new Size(W, 92), ForeColor = Color.Firebrick, Font = new Font("Segoe UI", 9f) };
            right.Controls.Add(lblErr);
            var lnkDiag = new LinkLabel { Text = "Kiểm tra kết nối", AutoSize = true, Location = new Point(x, y + 96), LinkColor = Brand.Blue };
            lnkDiag.Click += (s, e) => { using (var d = new DiagForm()) d.ShowDialog(this); };
            right.Controls.Add(lnkDiag);

            // The licence text is read once, when the form is built, and is not refreshed after a
            // login attempt.
            lblState = new Label { AutoSize = false, Location = new Point(x, 540), Size = new Size(W, 40), ForeColor = Brand.Muted, Font = new Font("Segoe UI", 8.5f), Text = "Bản quyền đến " + License.ValidUntilText + "\nHỗ trợ: 0900 00 0000 – Minh · solveno.vn" };
            right.Controls.Add(lblState);
            // WinForms docks controls from the end of the collection backwards, so the image panel
            // added last takes its 441 pixels first and the Fill panel gets the rest.
            Controls.Add(right); Controls.Add(left);

            txtUser.Text = Auth.LastLogin;
            // Focus is moved in Shown rather than the constructor because a control can only take
            // focus once the window is visible.
            Shown += (s, e) => { if (txtUser.Text.Length > 0) txtPass.Focus(); else txtUser.Focus(); };
            AcceptButton = btnLogin;
        }

        private async System.Threading.Tasks.Task DoLogin()
        {
            lblErr.ForeColor = Color.Firebrick; lblErr.Text = "";
            // All three inputs are disabled while the request runs, which blocks a second submit.
            txtUser.Enabled = txtPass.Enabled = btnLogin.Enabled = false;
            btnLogin.Text = "Đang đăng nhập...";
            UseWaitCursor = true;
            try
            {
                var r = await Auth.LoginAsync(txtUser.Text, txtPass.Text);
                if (r.Ok)
                {
                    // The user name is remembered, trimmed, only after a successful sign-in, and
                    // the password box is cleared before the licence check.
                    Auth.LastLogin = txtUser.Text.Trim(); txtPass.Text = "";
                    // A valid sign-in without a licence for the current month leaves the form open
                    // with the message shown.
                    if (!License.IsValidNow)
                    {
                        lblErr.Text = "Bản quyền tháng " + License.MonthText(License.CurrentMonth) + " chưa được kích hoạt. Liên hệ solveno.vn để được hỗ trợ.";
                        return;
                    }
                    DialogResult = DialogResult.OK; Close(); return;
                }
                // On failure the result's error text is shown and the password is selected for
                // retyping.
                lblErr.Text = r.Error; txtPass.SelectAll(); txtPass.Focus();
            }
            finally
            {
                UseWaitCursor = false;
                // Runs on every exit path, including both early returns, so the inputs are always
                // re-enabled.
                txtUser.Enabled = txtPass.Enabled = btnLogin.Enabled = true;
                btnLogin.Text = "Đăng nhập";
            }
        }

    }
}
