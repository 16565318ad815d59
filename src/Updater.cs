/*
 * Checks for a newer version, downloads it, verifies it and replaces the running executable.
 * OfferAsync is the entry point: it compares versions with IsNewer, asks in UpdateForm, then
 * RunAsync downloads with a ProgressForm. Verify rejects the file unless its size, SHA-256,
 * signature and assembly name and version all match. Install renames the running exe to .old and
 * copies the new file in its place, Restart starts it and exits, and Cleanup deletes the .old file
 * at the next start. When the update is mandatory (batBuoc), refusing it or failing to install it
 * ends the process.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CapNhatBC2
{
    /// <summary>
    /// Cập nhật tự động: tải → kiểm tra kích thước, SHA-256 và CHỮ KÝ SỐ → thay file.
    /// </summary>
    public static class Updater
    {
        /// <summary>Phiên bản trên server có mới hơn phiên bản đang dùng hay không.</summary>
        public static bool IsNewer(Api.UpdateDto u)
        {
            if (u == null || u.phienBan == null) return false;
            Version server;
            // Compares versions field by field, not as text, so "1.10.0" counts as newer than
            // "1.9.0"; a version string that does not parse is never treated as newer.
            return Version.TryParse(u.phienBan, out server) && server > AppInfo.VersionObj;
        }

        /// <summary>
        /// Xác minh file đã tải. Trả về lý do từ chối, hoặc null nếu file hợp lệ.
        /// </summary>
        private static string Verify(Api.UpdateDto u, string file)
        {
            var fi = new FileInfo(file);
            // Checked first because it is cheapest; a length that differs rejects the file before
            // any hashing.
            if (fi.Length != u.kichThuoc) return "Kích thước file không khớp.";

            string sha = Api.Sha256File(file);
            // Only the server's value is lower-cased; the computed hash is compared exactly as
            // Sha256File returns it, with an ordinal comparison.
            if (!string.Equals(sha, (u.sha256 ?? "").ToLowerInvariant(), StringComparison.Ordinal))
                return "Mã băm SHA-256 không khớp.";

            byte[] sig;
            // A missing signature turns into an empty array; malformed Base64 throws and is
            // reported as an invalid signature.
            try { sig = Convert.FromBase64String(u.chuKy ?? ""); }
            catch { return "Chữ ký không hợp lệ."; }
            // The signed message binds version, hash and size, e.g.
            // "UPD1|CapNhatBC2|1.2.3|<sha>|2048", so a valid signature for one build cannot be
            // reused for another; a false result rejects the file.
            if (!Keys.Verify(Keys.UpdatePub,
                             "UPD1|CapNhatBC2|" + u.phienBan + "|" + sha + "|" + fi.Length.ToString(), sig))
                return "Chữ ký số của solveno.vn KHÔNG hợp lệ.";

            // Không được âm thầm thay chương trình này bằng file khác tên/phiên bản
            try
            {
                // Loads only the assembly metadata of the downloaded file; a file that is not a
                // .NET assembly throws and is rejected by the catch below.
                var an = AssemblyName.GetAssemblyName(file);
                if (an.Name != Assembly.GetExecutingAssembly().GetName().Name
                    || an.Version.ToString(3) != Version.Parse(u.phienBan).ToString(3))
                    return "Nội dung file không đúng phần mềm/phiên bản.";
            }
            catch { return "File cập nhật không phải chương trình hợp lệ."; }
            return null;
        }

        /// <summary>Tải, xác minh, rồi cài vào file đang chạy. Trả về true nếu đã cài xong.</summary>
        public static async Task<bool> RunAsync(IWin32Window owner, Api.UpdateDto u)
        {
            using (var prog = new ProgressForm("Đang tải phiên bản " + u.phienBan + "..."))
            {
                prog.Show(owner);
                string file = null;
                try
                {
                    // Progress<int> posts each report back to the UI thread, so the progress bar
                    // can be set directly from the callback.
                    file = await Api.DownloadAsync(u, new Progress<int>(p => { prog.Value = p; }),
                        System.Threading.CancellationToken.None);
                    prog.Caption = "Đang kiểm tra chữ ký số...";
                    // Hashing and signature checking run on a worker thread so the progress dialog
                    // keeps repainting.
                    string err = await Task.Run(() => Verify(u, file));
                    if (err != null)
                    {
                        prog.Close();
                        try { File.Delete(file); } catch { }
                        MessageBox.Show(owner,
                            "Bản cập nhật bị từ chối vì lý do an toàn:\n" + err
                            + "\n\nVui lòng liên hệ solveno.vn để được hỗ trợ.",
                            "Cập nhật", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                    prog.Caption = "Đang cài đặt...";
                    // Runs only after Verify has returned null, so no unverified file ever
                    // replaces the executable.
                    Install(file);
                    prog.Close();
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    prog.Close();
                    MessageBox.Show(owner,
                        "Không có quyền ghi vào thư mục cài phần mềm:\n" + Path.GetDirectoryName(Application.ExecutablePath)
                        + "\n\nHãy đóng phần mềm, nhấp phải CapNhatBC2.exe → Run as administrator rồi cập nhật lại.",
                        "Cập nhật", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                catch (Exception ex)
                {
                    prog.Close();
                    // file is still null when the download itself failed, so there is nothing to
                    // delete.
                    if (file != null) try { File.Delete(file); } catch { }
                    MessageBox.Show(owner, "Không tải được bản cập nhật: " + ex.Message,
                        "Cập nhật", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
        }

        /// <summary>Đổi tên chính nó sang .old rồi chép file mới vào → lần khởi động sau là bản mới.</summary>
        private static void Install(string newFile)
        {
            string me = Application.ExecutablePath;
            string old = me + ".old";
            // Clears a leftover .old file from an earlier update, because File.Move fails when the
            // target already exists.
            if (File.Exists(old)) File.Delete(old);
            // Windows allows renaming an executable that is running, which frees its original path
            // for the copy.
            File.Move(me, old);          // file đang chạy vẫn đổi tên được
            // Overwrite is false because the original path was just emptied by the rename above.
            try { File.Copy(newFile, me, false); }
            catch
            {
                // Puts the original executable back, then rethrows so RunAsync shows the error and
                // returns false.
                File.Move(old, me);      // ghi thất bại → lùi lại, không để máy trống file
                throw;
            }
            try { File.Delete(newFile); } catch { }
        }

        /// <summary>Mở bản mới của phần mềm rồi thoát tiến trình hiện tại.</summary>
        public static void Restart()
        {
            // Starts the new executable at the same path with a marker argument; Environment.Exit
            // then ends this process at once without going back to the caller.
            Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--da-cap-nhat") { UseShellExecute = false });
            Environment.Exit(0);
        }

        /// <summary>Dọn file .old của lần cập nhật trước (lần đổi tên không xóa được vì đang chạy).</summary>
        public static void Cleanup()
        {
            string old = Application.ExecutablePath + ".old";
            // Tries up to 10 times, 300 ms apart (about 3 s), which gives the old process time to
            // exit and release its file.
            for (int i = 0; i < 10 && File.Exists(old); i++)
            {
                try { File.Delete(old); }
                catch { System.Threading.Thread.Sleep(300); }
            }
        }

        /// <summary>Hỏi người dùng rồi cập nhật, xong thì khởi động lại.</summary>
        public static async Task OfferAsync(IWin32Window owner, Api.UpdateDto u, bool manual)
        {
            // Without a newer version, a message is shown only when the user started the check;
            // automatic checks stay silent.
            if (!IsNewer(u))
            {
                if (manual)
                    MessageBox.Show(owner, "Bạn đang dùng phiên bản mới nhất (" + AppInfo.Version + ").",
                        "Kiểm tra cập nhật", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (var f = new UpdateForm(u))
            {
                if (f.ShowDialog(owner) != DialogResult.OK)
                {
                    // For a mandatory update, closing the dialog or choosing the Exit button ends
                    // the application.
                    if (u.batBuoc) Environment.Exit(0);   // bắt buộc mà từ chối → thoát
                    return;
                }
            }
            if (await RunAsync(owner, u))
            {
                MessageBox.Show(owner, "Đã cập nhật lên phiên bản " + u.phienBan + ". Phần mềm sẽ khởi động lại.",
                    "Cập nhật", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Restart();
            }
            else if (u.batBuoc)
                Environment.Exit(0);
        }
    }

    /// <summary>
    /// Dialog that shows the release notes and returns OK when the user chooses to update now, or
    /// Cancel for "later" or "exit".
    /// </summary>
    internal class UpdateForm : Form
    {
        public UpdateForm(Api.UpdateDto u)
        {
            Text = "Có phiên bản mới – solveno.vn";
            Font = new Font("Segoe UI", 9.75f);
            Icon = Brand.AppIcon;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 420); BackColor = Color.White;
            Controls.Add(Brand.CreateHeader("Có phiên bản mới " + u.phienBan,
                "Phiên bản đang dùng: " + AppInfo.Version + (string.IsNullOrEmpty(u.ngay) ? "" : " · Phát hành " + u.ngay)));

            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, Padding = new Padding(20, 14, 20, 14),
                ColumnCount = 1, RowCount = 3,
            };
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // BringToFront makes the Fill-docked body get laid out after the header, so it takes
            // only the space the header leaves.
            Controls.Add(body); body.BringToFront();

            body.Controls.Add(new Label { Text = "Nội dung cập nhật:", AutoSize = true,
                Font = new Font(Font, FontStyle.Bold), ForeColor = Brand.Text }, 0, 0);
            var notes = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill, BackColor = Brand.Light, BorderStyle = BorderStyle.None,
                Text = string.IsNullOrWhiteSpace(u.ghiChu) ? "Cải tiến và sửa lỗi."
                       : u.ghiChu.Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
            };
            body.Controls.Add(notes, 0, 1);

            // RightToLeft flow puts the first button added (Update) at the far right, then Later,
            // then the note.
            var row = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill,
                AutoSize = true, Margin = new Padding(0, 10, 0, 0) };
            var btnUp = Brand.PrimaryButton("Cập nhật ngay", 150);
            btnUp.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            // For a mandatory update the secondary button reads "Exit", because OfferAsync exits
            // on Cancel.
            var btnLater = Brand.SecondaryButton(u.batBuoc ? "Thoát" : "Để sau", 110);
            btnLater.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            row.Controls.Add(btnUp); row.Controls.Add(btnLater);
            var note = new Label { AutoSize = true, ForeColor = Brand.Muted, Margin = new Padding(3, 10, 20, 0),
                Text = (u.batBuoc ? "⚠ Bản cập nhật bắt buộc. " : "")
                     + "Dung lượng " + (u.kichThuoc / 1024).ToString() + " KB · có chữ ký số solveno.vn" };
            row.Controls.Add(note);
            body.Controls.Add(row, 0, 2);
            // Enter triggers the update button and Esc triggers the secondary button.
            AcceptButton = btnUp; CancelButton = btnLater;
        }
    }

    /// <summary>Dialog thu gọn có thanh tiến độ, dùng khi tải và cài bản cập nhật.</summary>
    internal class ProgressForm : Form
    {
        private readonly ProgressBar bar;
        private readonly Label lbl;
        public ProgressForm(string caption)
        {
            Text = "solveno.vn";
            Font = new Font("Segoe UI", 9.75f);
            Icon = Brand.AppIcon;
            // With no control box the user cannot close the dialog; only the code in RunAsync
            // closes it.
            FormBorderStyle = FormBorderStyle.FixedDialog; ControlBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 100); BackColor = Color.White;
            lbl = new Label { Text = caption, AutoSize = false, Bounds = new Rectangle(20, 16, 380, 24), ForeColor = Brand.Text };
            bar = new ProgressBar { Bounds = new Rectangle(20, 50, 380, 22), Minimum = 0, Maximum = 100 };
            Controls.Add(lbl); Controls.Add(bar);
        }
        /// <summary>
        /// Clamped to 0–100 because ProgressBar throws when a value falls outside Minimum..Maximum;
        /// 150 shows as 100 and −5 as 0.
        /// </summary>
        public int Value { set { bar.Value = Math.Max(0, Math.Min(100, value)); } }
        public string Caption { set { lbl.Text = value; } }
    }
}
