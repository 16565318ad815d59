/*
 * The main window after sign-in. It hosts the HomeView and, one at a time, the tool views that
 * ToolInfo creates, with the header showing the open tool's title. The status bar carries the
 * tool's last status, the database connection, the signed-in user and the licence. At Shown it
 * reconnects to the saved database and offers an update that sign-in left pending.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CapNhatBC2
{
    public class MainForm : Form
    {
        const string AppTitle = "Tiện ích GPLX – solveno.vn";
        const string HomeSubtitle = "Chọn tiện ích để bắt đầu";

        readonly Panel body;
        readonly ToolStripStatusLabel lblStatus, lblConn, lblUser, lblLicense;
        Control header, view;
        ToolView current;

        public MainForm()
        {
            Text = AppTitle;
            Font = new Font("Segoe UI", 9.75f);
            Icon = Brand.AppIcon;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1200, 760);
            BackColor = Color.White;

            body = new Panel { Dock = DockStyle.Fill };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Brand.Light, Padding = new Padding(8, 4, 8, 4) };
            var btnHome = Brand.SecondaryButton("Trang chủ", 110);
            btnHome.Click += (s, e) => ShowHome();
            var btnConn = Brand.SecondaryButton("Kết nối CSDL", 130);
            btnConn.Click += (s, e) => { using (var f = new ConnectionForm(null)) f.ShowDialog(this); };
            var btnUpd = Brand.SecondaryButton("Kiểm tra cập nhật", 150);
            btnUpd.Click += async (s, e) =>
            {
                try { await Updater.OfferAsync(this, await Api.CheckVersionAsync(), true); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Kiểm tra cập nhật", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            bar.Controls.AddRange(new Control[] { btnHome, btnConn, btnUpd });

            var strip = new StatusStrip { SizingGrip = false };
            lblStatus = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            lblConn = new ToolStripStatusLabel { BorderSides = ToolStripStatusLabelBorderSides.Left };
            lblUser = new ToolStripStatusLabel { BorderSides = ToolStripStatusLabelBorderSides.Left };
            lblLicense = new ToolStripStatusLabel { BorderSides = ToolStripStatusLabelBorderSides.Left,
                Text = "Bản quyền đến " + License.ValidUntilText + " (còn " + License.DaysLeft + " ngày)" };
            lblUser.Text = "Người dùng: " + (Session.FullName ?? Session.User ?? "")
                + Auth.OfflineNote;
            strip.Items.AddRange(new ToolStripItem[] { lblStatus, lblConn, lblUser, lblLicense });

            // The Fill body is added first, so it is docked last and takes what the bars leave.
            Controls.Add(body); Controls.Add(bar); Controls.Add(strip);
            ShowHome();

            Action connChanged = () =>
            {
                if (IsDisposed) return;
                if (InvokeRequired) { BeginInvoke(ShowConn); return; }
                ShowConn();
            };
            Conn.Changed += connChanged;
            FormClosed += (s, e) => Conn.Changed -= connChanged;
            ShowConn();

            Shown += async (s, e) =>
            {
                await Conn.AutoConnectAsync();
                if (Session.PendingUpdate != null) await Updater.OfferAsync(this, Session.PendingUpdate, false);
            };
            FormClosing += (s, e) => current?.OnClosing();
        }

        void ShowConn()
        {
            lblConn.Text = "CSDL: " + Conn.Info;
            lblConn.ForeColor = Conn.Connected ? Color.ForestGreen : Brand.Muted;
        }

        /// <summary>The header's texts are fixed at creation, so a new header replaces the old one.</summary>
        void SetHeader(string title, string subtitle)
        {
            if (header != null) { Controls.Remove(header); header.Dispose(); }
            header = Brand.CreateHeader(title, subtitle);
            Controls.Add(header);
        }

        void ShowView(Control v, string title, string subtitle)
        {
            body.Controls.Clear();
            view?.Dispose();
            view = v;
            body.Controls.Add(v);
            SetHeader(title, subtitle);
        }

        void ShowHome()
        {
            current?.OnClosing();
            current = null;
            var home = new HomeView();
            home.Open += OpenTool;
            ShowView(home, AppTitle, HomeSubtitle);
            lblStatus.Text = "";
        }

        void OpenTool(ToolInfo t)
        {
            current?.OnClosing();
            var v = t.Create();
            v.Status = msg => lblStatus.Text = msg;
            current = v;
            ShowView(v, v.Title, v.Subtitle);
            lblStatus.Text = "";
        }
    }
}
