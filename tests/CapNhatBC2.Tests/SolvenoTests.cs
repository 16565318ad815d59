/*
 * Tests the program's network-facing code against a local server process. Solveno launches that
 * process from a bash script on port 443 and kills it again. Each test starts the server in the
 * state it needs, with or without a release file, and drives activation, sign-in, diagnostics or
 * updates on the UI thread through UiTest. Where a test covers the offline path, it stops the
 * server partway through. Dispose stops any server a test left running. The last test needs no
 * server and reads the log viewer's output from the file named by NOTEPAD_OUT.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CapNhatBC2.Tests
{
    /// <summary>The solveno.vn stand-in (stubs/solveno/start.sh) on 127.0.0.1:443, started and stopped by the tests.</summary>
    static class Solveno
    {
        static Process server;
        public static string Root { get; } = FindRoot();
        /// <summary>
        /// Walks up from the test assembly's folder to the first folder holding CapNhatBC2.csproj;
        /// the script path in Start is relative to that folder.
        /// </summary>
        static string FindRoot()
        {
            var d = new DirectoryInfo(Path.GetDirectoryName(typeof(Solveno).Assembly.Location));
            while (!File.Exists(Path.Combine(d.FullName, "CapNhatBC2.csproj"))) d = d.Parent;
            return d.FullName;
        }

        /// <summary>Starts it with the account an / matkhau and, given a version, a release file.</summary>
        public static void Start(string version = null)
        {
            // Any earlier server is killed first, so the new one does not find port 443 already
            // taken.
            Stop();
            // The account argument gives the user name, password and full name that the sign-in
            // tests expect.
            string args = "stubs/solveno/start.sh --account \"an:matkhau:Nguyễn An\"";
            if (version != null)
            {
                string file = Path.Combine(Path.GetTempPath(), "CapNhatBC2-" + version + ".exe");
                // Writes 5000 bytes counting 0 to 255 over and over; the update test checks that
                // the downloaded file has this size and the hash the server reports.
                File.WriteAllBytes(file, Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
                args += " --release " + file + " --version " + version + " --notes \"Sửa lỗi\"";
            }
            server = Process.Start(new ProcessStartInfo("bash", args) { WorkingDirectory = Root, UseShellExecute = false });
            // Polls up to 100 times at 100 ms, about ten seconds, until a TCP connect to port 443
            // succeeds; the probe connection is closed at once.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", 443)) return; } catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("the solveno.vn stand-in did not start");
        }

        public static void Stop()
        {
            if (server == null) return;
            // Kill throws InvalidOperationException if the process has already exited; that is
            // ignored, and the field is cleared either way.
            try { server.Kill(); server.WaitForExit(); } catch (InvalidOperationException) { }
            server = null;
        }
    }

    public class SolvenoTests : IDisposable
    {
        public void Dispose() => Solveno.Stop();

        [Fact]
        public void Automatic_activation_shows_the_refusal_and_with_the_server_down_the_offline_hint()
        {
            // Captured inside the UI run and asserted after it returns.
            string refused = null, down = null;
            UiTest.Run(async () =>
            {
                Solveno.Start();
                var f = new ActivationForm(); f.Show();
                var lbl = UiTest.Field<Label>(f, "lblStatus");
                // The first call runs with the server up and leaves its refusal text; the second,
                // after Stop, leaves the unreachable-server text.
                await UiTest.Call(f, "AutoAsync");
                refused = lbl.Text;
                Solveno.Stop();
                await UiTest.Call(f, "AutoAsync");
                down = lbl.Text;
            });
            Assert.StartsWith("Máy này chưa được solveno.vn duyệt", refused);
            Assert.StartsWith("Không kết nối được máy chủ solveno.vn.", down);
            Assert.EndsWith("Hãy dùng cách 2 hoặc 3.", down);
            // Neither outcome may activate the licence.
            Assert.False(License.IsValidNow);
        }

        [Fact]
        public void Sign_in_online_then_offline_until_the_saved_end_time()
        {
            UiTest.Run(async () =>
            {
                Solveno.Start();
                // An empty password gets its own message, distinct from the wrong-password message
                // checked next.
                Assert.Equal("Vui lòng nhập tên đăng nhập và mật khẩu.", (await Auth.LoginAsync("an", "")).Error);
                Assert.Equal("Sai tên đăng nhập hoặc mật khẩu.", (await Auth.LoginAsync("an", "sai")).Error);
                var f = new LoginForm(); f.Show();
                // Mixed case and a trailing space: the asserts below show that LastLogin keeps the
                // trimmed form as typed while Session.User is lower case.
                UiTest.Field<TextBox>(f, "txtUser").Text = "An ";
                UiTest.Field<TextBox>(f, "txtPass").Text = "matkhau";
                await UiTest.Call(f, "DoLogin");
                Assert.StartsWith("Bản quyền tháng", UiTest.Field<Label>(f, "lblErr").Text);
                Assert.Equal("An", Auth.LastLogin);
                Assert.Equal("an", Session.User);
                Assert.Equal("Nguyễn An", Session.FullName);
                Assert.Equal("solveno_bot", Session.Bot);
                Assert.False(Session.Offline);
                // The offline record kept in SecureStore must not contain the password as plain
                // text.
                Assert.DoesNotContain("matkhau", SecureStore.ReadUser("offline"));

                Solveno.Stop();
                // The names are cleared so that the offline sign-in has to restore FullName from
                // the saved record.
                Session.User = Session.FullName = null;
                // With the server stopped, the upper-case name still signs in from the offline
                // record, which grants about seven days.
                var r = await Auth.LoginAsync("AN", "matkhau");
                Assert.True(r.Ok, r.Error);
                Assert.True(Session.Offline);
                Assert.Equal("Nguyễn An", Session.FullName);
                Assert.InRange((Session.OfflineUntilUtc - DateTime.UtcNow).TotalDays, 6.9, 7.1);
                // Offline, a wrong password reports the unreachable-server message, not the
                // wrong-password one.
                Assert.StartsWith("Không kết nối được máy chủ solveno.vn.", (await Auth.LoginAsync("an", "sai")).Error);

                // The record is split on newlines; field 3 is set to one minute ago in Unix
                // seconds, and the sign-in that follows must then fail.
                var rec = SecureStore.ReadUser("offline").Split('\n');
                rec[3] = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds().ToString();
                SecureStore.WriteUser("offline", string.Join("\n", rec));
                Assert.False((await Auth.LoginAsync("an", "matkhau")).Ok);
            });
        }

        [Fact]
        public void The_connection_report_reaches_the_API_step_with_the_servers_version()
        {
            string report = null, copied = null;
            UiTest.Run(async () =>
            {
                Solveno.Start("1.0.1");
                var f = new DiagForm(); f.Show();
                var txt = UiTest.All<TextBox>(f).Single();
                // The report grows as each step finishes; waiting for step 5, for up to 15
                // seconds, means all five steps have run.
                await UiTest.Until(() => txt.Text.Contains("5. API"));
                report = txt.Text;
                UiTest.Button(f, "Sao chép kết quả").PerformClick();
                copied = Clipboard.GetText();
            });
            // The copied text is the report, then a newline, then the help window's diagnostics
            // block.
            Assert.Equal(report + Environment.NewLine + HelpForm.Diagnostics(), copied);
            Assert.Contains("Phần mềm đánh giá (kèm 4 chứng chỉ gốc nhúng sẵn): HỢP LỆ", report);
            Assert.Contains("4. HTTPS /healthz: 200", report);
            Assert.Contains("5. API phần mềm: OK (phiên bản mới nhất 1.0.1)", report);
        }

        [Fact]
        public void An_update_is_downloaded_and_refused_at_its_signature_and_without_one_the_version_is_the_newest()
        {
            var seen = new List<string>();
            UiTest.Run(async () =>
            {
                Solveno.Start("1.0.1");
                // The version info is fetched and the release downloaded; the file must match the
                // server's sha256 and the 5000 bytes written by Start.
                var u = await Api.CheckVersionAsync();
                Assert.Equal("1.0.1", u.phienBan);
                string file = await Api.DownloadAsync(u, null, CancellationToken.None);
                Assert.Equal(u.sha256, Api.Sha256File(file));
                Assert.Equal(5000, new FileInfo(file).Length);
                var host = new Form(); host.Show();
                // Updater refuses the release at its signature, its message box is answered, and
                // the downloaded file is deleted.
                using (UiTest.Answer(seen)) Assert.False(await Updater.RunAsync(host, u));
                Assert.False(File.Exists(file));

                // After a restart without a release, the button's check must report the current
                // version as the newest; waiting for a second message keeps both messages in order
                // in seen.
                Solveno.Start();
                var main = new MainForm(); main.Show();
                using (UiTest.Answer(seen))
                {
                    UiTest.Button(main, "Kiểm tra cập nhật").PerformClick();
                    await UiTest.Until(() => seen.Count > 1);
                }
            });
            Assert.Contains("Chữ ký số của solveno.vn KHÔNG hợp lệ.", seen[0]);
            Assert.Contains("Bạn đang dùng phiên bản mới nhất (1.0.0).", seen[1]);
        }

        [Fact]
        public void The_update_left_by_sign_in_is_offered_when_the_main_window_is_shown()
        {
            var seen = new List<string>();
            UiTest.Run(async () =>
            {
                Solveno.Start("1.0.1");
                // Signing in while a release is published leaves that release in
                // Session.PendingUpdate.
                Assert.True((await Auth.LoginAsync("an", "matkhau")).Ok);
                Assert.Equal("1.0.1", Session.PendingUpdate.phienBan);
                // Cancel declines the update window that appears when MainForm is shown.
                using (UiTest.Answer(seen, DialogResult.Cancel))
                {
                    new MainForm().Show();
                    await UiTest.Until(() => seen.Count > 0);
                }
                // Cleared so that later tests start with no pending update.
                Session.PendingUpdate = null;
            });
            Assert.StartsWith("UpdateForm: Có phiên bản mới – solveno.vn", seen[0]);
            Assert.Contains("Sửa lỗi", seen[0]);
        }

        [Fact]
        public void The_log_opens_in_the_Notepad_stand_in()
        {
            // The log viewer launched by OpenLog writes what it showed to this file.
            string shown = Environment.GetEnvironmentVariable("NOTEPAD_OUT");
            Ui.WriteLog("[BC2] dòng thử nhật ký");
            Ui.OpenLog(null);
            // Polls up to 100 times at 50 ms, about five seconds, until the logged line appears in
            // that file.
            for (int i = 0; i < 100 && !(File.Exists(shown) && File.ReadAllText(shown).Contains("dòng thử nhật ký")); i++) Thread.Sleep(50);
            // The output starts a section with == and the log path, and puts | before each log
            // line.
            Assert.Contains("== " + Ui.LogPath, File.ReadAllText(shown));
            Assert.Contains("| [BC2] dòng thử nhật ký", File.ReadAllText(shown));
        }
    }
}
