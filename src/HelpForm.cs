/*
 * The support dialog: the contact lines from Brand with their links, and a read-only block of
 * diagnostics (program, version, machine code, licence, user, machine, OS, .NET, database) that
 * the user can copy and send to support.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace CapNhatBC2
{
    /// <summary>
    /// Everything is built in the constructor and no field holds state, so each instance shows the
    /// values current when it was opened.
    /// </summary>
    public class HelpForm : Form
    {
        public HelpForm()
        {
            Text = "Liên hệ hỗ trợ";
            Font = new Font("Segoe UI", 9.75f);
            Icon = Brand.AppIcon;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 460); BackColor = Color.White;
            // The header is added before the root panel; the root is then brought to the front so
            // it is docked after the header and the button bar and fills only the space they
            // leave.
            Controls.Add(Brand.CreateHeader("Liên hệ hỗ trợ", Brand.Company));

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(20, 12, 20, 10) };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Controls.Add(root); root.BringToFront();

            var links = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            links.Controls.Add(new Label { AutoSize = true, ForeColor = Brand.Text, Font = new Font(Font, FontStyle.Bold), Text = Brand.Company });
            links.Controls.Add(new Label { AutoSize = true, ForeColor = Brand.Text, Text = "Liên hệ: " + Brand.Contact + " – " + Brand.Phone + " (gọi / Zalo)" });
            links.Controls.Add(Link("Website: " + Brand.Domain, Brand.OpenWebsite));
            links.Controls.Add(Link("Zalo: " + Brand.Phone, () => Brand.Open(Brand.ZaloUrl)));
            // The Telegram link appears only while Session.Bot holds a bot name, which only the
            // online sign-in sets.
            if (!string.IsNullOrEmpty(Session.Bot))
                links.Controls.Add(Link("Telegram: @" + Session.Bot, () => Brand.Open("https://t.me/" + Session.Bot)));
            root.Controls.Add(links, 0, 0);

            root.Controls.Add(new Label { AutoSize = true, ForeColor = Brand.Muted, Margin = new Padding(3, 10, 3, 3), Text = "Thông tin gửi kèm khi cần hỗ trợ:" }, 0, 1);
            var txt = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
                Font = new Font("Consolas", 9.5f), BackColor = Brand.Light,
                Text = Diagnostics().Replace("\n", Environment.NewLine)
            };
            root.Controls.Add(txt, 0, 2);

            var btns = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10, 8, 10, 6) };
            var close = Brand.PrimaryButton("Đóng", 90); close.Click += (s, e) => Close();
            var copy = Brand.SecondaryButton("Sao chép thông tin", 160);
            // Diagnostics is called again at click time, and the copied text keeps its '\n'
            // breaks; a clipboard failure, such as the clipboard being held by another program, is
            // swallowed and leaves the button text unchanged.
            copy.Click += (s, e) => { try { Clipboard.SetText(Diagnostics()); copy.Text = "Đã chép ✔"; } catch { } };
            btns.Controls.Add(close); btns.Controls.Add(copy);
            Controls.Add(btns);
            // Esc closes the dialog through the Close button.
            CancelButton = close;
        }

        /// <summary>
        /// Each link gets its own action, so the website, Zalo and Telegram entries share one click
        /// handler shape.
        /// </summary>
        static LinkLabel Link(string text, Action open)
        {
            var l = new LinkLabel { AutoSize = true, Text = text, LinkColor = Brand.Blue };
            l.LinkClicked += (s, e) => open();
            return l;
        }

        /// <summary>Thông tin chẩn đoán dạng văn bản (gửi cho bộ phận hỗ trợ).</summary>
        public static string Diagnostics()
        {
            // Reads every value when called; the user line falls back to "(chưa đăng nhập)" when
            // no one is signed in, and OfflineNote adds the offline end time only after an offline
            // sign-in.
            var sb = new StringBuilder();
            sb.Append("Phần mềm: CapNhatBC2 ").Append(AppInfo.Version).Append('\n');
            sb.Append("Mã máy: ").Append(License.MachineCode).Append('\n');
            sb.Append("Bản quyền đến: ").Append(License.ValidUntilText).Append('\n');
            sb.Append("Người dùng: ").Append(Session.User ?? "(chưa đăng nhập)")
              .Append(Auth.OfflineNote).Append('\n');
            sb.Append("Máy tính: ").Append(Environment.MachineName).Append('\n');
            sb.Append("Hệ điều hành: ").Append(Environment.OSVersion.VersionString).Append('\n');
            sb.Append(".NET: ").Append(Environment.Version).Append('\n');
            sb.Append("CSDL: ").Append(Conn.Info).Append('\n');
            return sb.ToString();
        }
    }
}
