/*
 * Shows a read-only report from a connection check that runs when the window first appears and
 * again on request. The copy button puts the report text plus HelpForm.Diagnostics() on the
 * clipboard, while the retry button reruns the same local Run function.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CapNhatBC2
{
    /// <summary>Hiển thị kết quả kiểm tra kết nối (chẩn đoán) cho người dùng/kỹ thuật.</summary>
    public class DiagForm : Form
    {
        public DiagForm()
        {
            Text = "Kiểm tra kết nối – support.example";
            Font = new Font("Segoe UI", 9.75f);
            Icon = Brand.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 360);

            var txt = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill, Font = new Font("Consolas", 9.5f), BackColor = Brand.Light,
                Text = "Đang kiểm tra...",
            };

            // RightToLeft flow puts the first-added button, close, at the far right.
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10, 8, 10, 6) };
            var close = Brand.PrimaryButton("Đóng", 90); close.Click += (s, e) => Close();
            var copy = Brand.SecondaryButton("Sao chép kết quả", 150);
            // Any clipboard failure is swallowed, so the label only changes after a successful
            // copy.
            copy.Click += (s, e) => { try { Clipboard.SetText(txt.Text + Environment.NewLine + HelpForm.Diagnostics()); copy.Text = "Đã chép ✔"; } catch { } };
            var again = Brand.SecondaryButton("Kiểm tra lại", 120);
            bottom.Controls.Add(close); bottom.Controls.Add(copy); bottom.Controls.Add(again);

            Controls.Add(txt); Controls.Add(bottom);

            async Task Run()
            {
                txt.Text = "Đang kiểm tra kết nối tới support.example...";
                again.Enabled = false;
                // The report's bare line feeds become CRLF because a multiline TextBox needs
                // Environment.NewLine to break lines.
                try { txt.Text = (await Api.DiagnoseAsync()).Replace("\n", Environment.NewLine) + Environment.NewLine + "Gửi kết quả này cho support.example (0900 000 000 – Hỗ trợ) nếu cần hỗ trợ."; }
                catch (Exception ex) { txt.Text = "Lỗi: " + ex; }
                // Retry was disabled above so runs cannot overlap, and it comes back after either
                // outcome because the catch handles every exception.
                again.Enabled = true;
            }
            again.Click += async (s, e) => await Run();
            Shown += async (s, e) => await Run();
            CancelButton = close;
        }
    }
}
