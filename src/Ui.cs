/*
 * Shared Windows Forms helpers: setting a splitter position once, building labels and read-only
 * grids with a common style, and an append-only activity log stored in the settings folder.
 * Failures while writing the log are swallowed so that logging never breaks the action being
 * logged, and OpenLog shows the log in Notepad.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace CapNhatBC2
{
    public static class Ui
    {
        /// <summary>Đặt SplitterDistance = left một lần, ngay khi SplitContainer đủ rộng
        /// (left + Panel2MinSize + 50). Thử lại mỗi khi đổi kích thước, tạo handle
        /// hoặc hiện ra, cho tới khi đặt được.</summary>
        public static void FixSplitter(SplitContainer split, int left)
        {
            // The done flag is shared by the three event handlers, so after one successful set,
            // later resizes leave the user's splitter position alone.
            bool done = false;
            Action apply = () =>
            {
                // Example: left = 300 with Panel2MinSize = 25 waits until the container is at
                // least 375 px wide.
                if (done || split.Width < left + split.Panel2MinSize + 50) return;
                try
                {
                    split.SplitterDistance = left;
                    done = true;
                }
                catch { }   // bố cục chưa ổn — thử lại ở lần sau
            };
            // The handlers stay attached after success; apply simply returns at once because done
            // is true.
            split.SizeChanged += (o, e) => apply();
            split.HandleCreated += (o, e) => apply();
            split.VisibleChanged += (o, e) => apply();
        }

        public static Label Lbl(string text, bool bold = false)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 7, 6, 3),
                UseMnemonic = false,
                Font = bold ? new Font("Segoe UI", 9.5f, FontStyle.Bold) : null,
            };
        }

        public static DataGridView Grid(params (string Name, string Header, float Fill)[] cols)
        {
            var g = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText,
                EnableHeadersVisualStyles = false,
            };
            g.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(230, 240, 246);
            g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 251, 253);
            foreach (var c in cols)
            {
                g.Columns.Add(c.Name, c.Header);
                // FillWeight is looked up by the column Name, so each name in cols must be unique.
                g.Columns[c.Name].FillWeight = c.Fill;
            }
            return g;
        }

        // ============================================================
        // Nhật ký thao tác — ai cập nhật cái gì, khi nào (kiếm chứng)
        // ============================================================
        public static string LogPath
        {
            get { return Path.Combine(AppSettings.Folder, "nhatky.log"); }
        }

        /// <summary>Ghi một dòng nhật ký. Không bao giờ ném lỗi ra ngoài.</summary>
        public static void WriteLog(string line)
        {
            try
            {
                Directory.CreateDirectory(AppSettings.Folder);
                // Each line has the form "dd/MM/yyyy HH:mm:ss | user | text"; the Windows account
                // name is used when no one is logged in.
                File.AppendAllText(LogPath,
                    DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " | " + (Session.User ?? Environment.UserName)
                    + " | " + line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        public static void OpenLog(IWin32Window owner)
        {
            if (!File.Exists(LogPath))
            {
                MessageBox.Show(owner, "Chưa có lần cập nhật nào được ghi nhật ký.", "Nhật ký",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The path is quoted so that folders with spaces in their names reach Notepad as a
            // single argument.
            try { Process.Start("notepad.exe", "\"" + LogPath + "\""); }
            catch (Exception ex) { MessageBox.Show(owner, ex.Message); }
        }
    }
}
