/*
 * Checks start-up and the activation window while no licence is present. Program.Main is invoked
 * by reflection on the UI thread with every dialog cancelled, and it must stop at the activation
 * window. A typed key is refused both by License.TryActivate and through the form's button. The
 * copy button puts the machine code on the clipboard, and the support button opens a help window
 * that shows the machine code and Brand.Phone.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CapNhatBC2.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_stops_at_the_activation_window_without_a_licence()
        {
            var seen = new List<string>();
            UiTest.Run(async () =>
            {
                await Task.Yield();
                // Main is private and static, so it is looked up by name in the program's assembly
                // and invoked with no arguments.
                var main = typeof(ActivationForm).Assembly.GetType("CapNhatBC2.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                // Cancel closes the activation window; the Single assert below shows that Main
                // opened no other modal window.
                using (UiTest.Answer(seen, DialogResult.Cancel))
                    main.Invoke(null, null);
            });
            Assert.False(License.IsValidNow);
            Assert.Single(seen);
            Assert.StartsWith("ActivationForm: Kích hoạt bản quyền", seen[0]);
        }

        [Fact]
        public void A_wrong_typed_key_is_refused_and_the_licence_stays_invalid()
        {
            // A three-group key is rejected outright; the form test below types a four-group key.
            Assert.Null(License.TryActivate("ABCDE-FGHJK-LMNPQ"));
            var seen = new List<string>();
            UiTest.Run(async () =>
            {
                using (var f = new ActivationForm())
                {
                    f.Show();
                    UiTest.Field<TextBox>(f, "txtKey").Text = "ABCDE-FGHJK-LMNPQ-RSTUV";
                    using (UiTest.Answer(seen))
                    {
                        UiTest.Button(f, "Kích hoạt").PerformClick();
                        await UiTest.Until(() => seen.Count > 0);
                    }
                    // The refusal must not close the form with OK.
                    Assert.False(f.DialogResult == DialogResult.OK);
                }
            });
            Assert.Contains("không đúng cho máy này", seen[0]);
            Assert.False(License.IsValidNow);
        }

        [Fact]
        public void The_machine_code_is_copied()
        {
            string copied = null;
            UiTest.Run(async () =>
            {
                using (var f = new ActivationForm())
                {
                    f.Show();
                    var b = UiTest.Button(f, "Sao chép");
                    b.PerformClick();
                    // Gives the click handler 50 ms to change the button text.
                    await Task.Delay(50);
                    Assert.Equal("Đã chép ✔", b.Text);
                    copied = Clipboard.GetText();
                }
            });
            Assert.Equal(License.MachineCode, copied);
            // The machine code is five groups of four upper-case hex digits joined by hyphens.
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){4}$", License.MachineCode);
        }

        [Fact]
        public void The_support_window_opens_from_activation_with_the_diagnostics()
        {
            var seen = new List<string>();
            UiTest.Run(async () =>
            {
                using (var f = new ActivationForm())
                {
                    f.Show();
                    using (UiTest.Answer(seen, DialogResult.Cancel))
                    {
                        UiTest.Button(f, "Liên hệ hỗ trợ").PerformClick();
                        await UiTest.Until(() => seen.Count > 0);
                    }
                }
            });
            Assert.StartsWith("HelpForm: Liên hệ hỗ trợ", seen[0]);
            Assert.Contains(License.MachineCode, seen[0]);
            Assert.Contains(Brand.Phone, seen[0]);
            // Diagnostics is called directly and must carry the machine code and the program name
            // with its version.
            string d = HelpForm.Diagnostics();
            Assert.Contains("Mã máy: " + License.MachineCode, d);
            Assert.Contains("CapNhatBC2 1.0.0", d);
        }
    }
}
