/*
 * Keeps one application-wide SQL Server connection state and the dialog that sets it up. Conn
 * holds the loaded settings, a Connected flag and a status text, and raises Changed on every
 * update. The form builds candidate settings from its fields and passes them to
 * ConnectAndSaveAsync, which tests the connection before saving. At start-up, AutoConnectAsync
 * retries the saved settings, and Ensure opens the dialog when nothing is connected.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CapNhatBC2
{
    /// <summary>Kết nối SQL Server dùng chung: lưu thiết lập, tự kết nối ở mỗi lần mở phần mềm.</summary>
    public static class Conn
    {
        public static AppSettings Settings = AppSettings.Load();
        public static bool Connected { get; private set; }
        public static string Info { get; private set; } = "Chưa kết nối";
        public static event Action Changed;

        public static bool HasSaved
        {
            get
            {
                // Saved settings count only once a successful connect has set DaKetNoi. Server and
                // database must also be filled, with either Windows authentication or both user
                // name and password.
                return Settings.DaKetNoi && Settings.Server != "" && Settings.Database != ""
                    && (Settings.WindowsAuth || (Settings.User != "" && Settings.Password != ""));
            }
        }

        /// <summary>
        /// Every state change passes through here, so Changed fires exactly once per update.
        /// </summary>
        static void Set(bool ok, string info) { Connected = ok; Info = info; Changed?.Invoke(); }

        /// <summary>Thử kết nối và lưu (khi thành công). Ném ngoại lệ nếu thất bại.</summary>
        public static async Task<string> ConnectAndSaveAsync(AppSettings s)
        {
            // The test runs off the UI thread and comes first. If it throws, the exception reaches
            // the caller before the shared Settings are touched, so a failed attempt never
            // overwrites what was saved. Fields are then copied into the existing Settings object
            // rather than replacing it.
            string sv = await Task.Run(() => Db.TestConnection(s));
            Settings.Server = s.Server; Settings.Database = s.Database; Settings.User = s.User;
            Settings.Password = s.Password; Settings.WindowsAuth = s.WindowsAuth;
            Settings.RememberPassword = true; Settings.DaKetNoi = true; Settings.Save();
            Set(true, sv);
            return sv;
        }

        public static async Task<bool> AutoConnectAsync()
        {
            if (!HasSaved) { Set(false, "Chưa cấu hình"); return false; }
            // Publishes the in-progress state before the slow test. Errors become a status text
            // and a false result instead of an exception.
            Set(false, "Đang kết nối...");
            try { string sv = await Task.Run(() => Db.TestConnection(Settings)); Set(true, sv); return true; }
            catch (Exception ex) { Set(false, "Lỗi: " + ex.Message); return false; }
        }

        /// <summary>Mở hộp thoại kết nối nếu chưa kết nối. Trả về true nếu (đã) kết nối.</summary>
        public static bool Ensure(IWin32Window owner)
        {
            if (Connected) return true;
            // The dialog opens with no imported values. It still yields true when a connection
            // exists, because its Close button returns OK then.
            using (ConnectionForm f = new ConnectionForm(null)) return f.ShowDialog(owner) == DialogResult.OK && Connected;
        }

        /// <summary>
        /// Persists the current settings and ignores any save failure.
        /// </summary>
        public static void SaveExtras() { try { Settings.Save(); } catch { } }
    }

    /// <summary>Hộp thoại thiết lập kết nối SQL Server.</summary>
    public class ConnectionForm : Form
    {
        readonly TextBox txtServer, txtDb, txtUser, txtPass;
        readonly CheckBox chkWin;
        readonly Label lblState;
        readonly Button btnOk;

        public ConnectionForm(ExcelData fromFile)
        {
            Text = "Kết nối SQL Server – CSDL GPLX";
            Font = new Font("Segoe UI", 9.75f);
            Icon = Brand.AppIcon; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(520, 400); BackColor = Color.White;
            Controls.Add(Brand.CreateHeader("Kết nối SQL Server", "CSDL GPLX dùng cho các tiện ích"));

            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(22, 16, 22, 10) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // BringToFront moves the Fill grid ahead of the header in the controls list. It is
            // therefore docked last and takes only the space left by the Top header and the Bottom
            // button bar.
            Controls.Add(grid); grid.BringToFront();

            AppSettings s = Conn.Settings;
            // Values from fromFile win over saved ones when not null. Its password is used only if
            // non-empty, and Windows authentication always starts unchecked when fromFile is
            // given.
            txtServer = new TextBox { Dock = DockStyle.Fill, Text = fromFile?.Server ?? s.Server };
            txtDb = new TextBox { Dock = DockStyle.Fill, Text = fromFile?.Database ?? s.Database };
            txtUser = new TextBox { Dock = DockStyle.Fill, Text = fromFile?.User ?? s.User };
            txtPass = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, Text = (fromFile != null && fromFile.Password != "") ? fromFile.Password : s.Password };
            chkWin = new CheckBox { Text = "Dùng Windows Authentication", AutoSize = true, Checked = fromFile == null && s.WindowsAuth };
            chkWin.CheckedChanged += (o, e) => { txtUser.Enabled = txtPass.Enabled = !chkWin.Checked; };
            // Synced by hand because the handler above was attached after Checked was set, so it
            // did not run for the initial value.
            txtUser.Enabled = txtPass.Enabled = !chkWin.Checked;

            Row(grid, "Máy chủ:", txtServer, 0);
            Row(grid, "Database:", txtDb, 1);
            grid.Controls.Add(chkWin, 1, 2);
            Row(grid, "Tên đăng nhập:", txtUser, 3);
            Row(grid, "Mật khẩu:", txtPass, 4);

            lblState = new Label
            {
                AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(3, 12, 3, 3),
                ForeColor = Conn.Connected ? Color.ForestGreen : Brand.Muted,
                Text = (Conn.Connected ? "✔ Đang kết nối: " : "") + Conn.Info
                     + "\nKết nối thành công sẽ được lưu (mật khẩu mã hóa trên máy này) và tự kết nối ở lần mở sau."
            };
            grid.Controls.Add(lblState, 0, 5); grid.SetColumnSpan(lblState, 2);

            FlowLayoutPanel btns = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(16, 10, 16, 8), BackColor = Brand.Light
            };
            Button btnCancel = Brand.SecondaryButton("Đóng", 90);
            // Reports OK whenever a connection exists, even one made before the dialog opened.
            btnCancel.Click += (o, e) => { DialogResult = Conn.Connected ? DialogResult.OK : DialogResult.Cancel; Close(); };
            btnOk = Brand.PrimaryButton("Kết nối và lưu", 150);
            btnOk.Click += async (o, e) => { await ConnectAsync(); };
            btns.Controls.Add(btnCancel); btns.Controls.Add(btnOk); Controls.Add(btns);
            AcceptButton = btnOk; CancelButton = btnCancel;
        }

        static void Row(TableLayoutPanel t, string label, Control c, int row)
        {
            t.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 7, 10, 3), ForeColor = Brand.Text }, 0, row);
            t.Controls.Add(c, 1, row);
        }

        async Task ConnectAsync()
        {
            AppSettings s = new AppSettings
            {
                Server = txtServer.Text.Trim(), Database = txtDb.Text.Trim(), User = txtUser.Text.Trim(),
                Password = txtPass.Text, WindowsAuth = chkWin.Checked
            };
            // A user name is required only for SQL authentication. The password is taken
            // untrimmed, while the other fields are trimmed.
            if (s.Server == "" || s.Database == "" || (!s.WindowsAuth && s.User == ""))
            { lblState.ForeColor = Color.Firebrick; lblState.Text = "Vui lòng nhập Máy chủ, Database và Tên đăng nhập."; return; }

            // Disabling the button blocks a second concurrent attempt. The finally block restores
            // it whether the attempt succeeds or throws.
            btnOk.Enabled = false; UseWaitCursor = true;
            lblState.ForeColor = Brand.Muted; lblState.Text = "Đang kết nối...";
            try
            {
                string sv = await Conn.ConnectAndSaveAsync(s);
                lblState.ForeColor = Color.ForestGreen;
                lblState.Text = "✔ Kết nối thành công: " + sv + "\nĐã lưu – lần sau phần mềm tự kết nối.";
                // A short pause lets the success message show before the dialog closes with OK.
                await Task.Delay(700); DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { lblState.ForeColor = Color.Firebrick; lblState.Text = "✘ " + ex.Message; }
            finally { btnOk.Enabled = true; UseWaitCursor = false; }
        }
    }
}
