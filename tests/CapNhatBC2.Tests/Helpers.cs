// Test helpers: run a body on one UI thread, and answer the dialogs it opens.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CapNhatBC2.Tests
{
    static class UiTest
    {
        static SynchronizationContext ui;

        /// <summary>
        /// Runs body on the one UI thread of the test run (Mono's Windows Forms keeps to one),
        /// closes the windows it left open, and rethrows what it threw.
        /// </summary>
        public static void Run(Func<Task> body)
        {
            if (ui == null)
            {
                var ready = new ManualResetEventSlim();
                var t = new Thread(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    ui = SynchronizationContext.Current;
                    ready.Set();
                    Application.Run();
                }) { IsBackground = true };
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                ready.Wait();
            }
            var done = new TaskCompletionSource<bool>();
            ui.Post(async _ =>
            {
                try { await body(); done.SetResult(true); } catch (Exception ex) { done.SetException(ex); }
                foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
            }, null);
            if (!done.Task.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("UI test did not finish");
        }

        /// <summary>
        /// While it lives, answers every modal window other than the ones named in keep: records
        /// its text (the message of a MessageBox) and closes it with answer.
        /// </summary>
        public static IDisposable Answer(List<string> seen, DialogResult answer = DialogResult.OK, params Type[] keep)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!f.Modal || f.IsDisposed || keep.Contains(f.GetType())) continue;
                    seen.Add(f.GetType().Name + ": " + string.Join(" ", Texts(f)));
                    f.DialogResult = answer;
                }
            };
            timer.Start();
            return timer;
        }

        public static IEnumerable<string> Texts(Control c)
        {
            yield return c.Text;
            // Mono's MessageBox draws its message itself and keeps it in a field.
            var msg = c.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (msg != null) yield return (string)msg.GetValue(c);
            foreach (Control k in c.Controls) foreach (var t in Texts(k)) yield return t;
        }

        public static IEnumerable<T> All<T>(Control c) where T : Control
        {
            foreach (Control k in c.Controls)
            {
                if (k is T t) yield return t;
                foreach (var x in All<T>(k)) yield return x;
            }
        }

        public static Button Button(Control c, string text) => All<Button>(c).First(b => b.Text == text);

        public static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        /// <summary>Waits, pumping the loop, until cond holds.</summary>
        public static async Task Until(Func<bool> cond, int ms = 15000)
        {
            for (int i = 0; i < ms / 20 && !cond(); i++) await Task.Delay(20);
            if (!cond()) throw new TimeoutException("condition not met");
        }

        /// <summary>Calls a private async method of the program and returns its task.</summary>
        public static Task Call(object o, string name, params object[] args) =>
            (Task)o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);

        public static void Click(Control c) =>
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
    }
}
