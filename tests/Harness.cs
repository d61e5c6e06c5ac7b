using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FolderLaunch;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FolderLaunch.Tests {
    /// <summary>
    /// A temp directory with real folders and a folders.json that points at them. Nothing is
    /// written outside it.
    /// </summary>
    sealed class Sandbox : IDisposable {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "fl-test-" + Guid.NewGuid().ToString("N"));
        public string Config => Path.Combine(Root, "folders.json");
        public Sandbox(string[] categories, params (string name, string group)[] entries) {
            Directory.CreateDirectory(Root);
            Store.Save(Config, entries.Select(e => new Entry { name = e.name, path = Folder(e.name), group = e.group }).ToList(), categories.ToList());
            Theme.Apply(0);
        }
        public string Folder(string name) { string p = Path.Combine(Root, "dirs", name); Directory.CreateDirectory(p); return p; }
        public void Dispose() { try { Directory.Delete(Root, true); } catch { } }
    }

    static class UI {
        public static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        public static T Get<T>(object target, string field) =>
            (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        public static IEnumerable<T> All<T>(Control root) where T : Control =>
            root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c)));
        public static void Pump(Func<bool> until, int ms = 5000) {
            var sw = Stopwatch.StartNew();
            while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(5); }
        }
        /// <summary>
        /// A MainForm started the way Program starts it: constructed with deferred boot, shown,
        /// and pumped until the boot is done.
        /// </summary>
        public static MainForm Boot(string config, bool preview = false) {
            var form = new MainForm(config, preview, true);
            form.Show();
            Pump(() => form.BootReady);
            Assert.True(form.BootReady, "boot");
            return form;
        }
        public static Row RowOf(MainForm form, string name) => All<Row>(form).Single(r => r.Item.name == name);
        public static void Click(Control c) => Call(c, "OnClick", EventArgs.Empty);
        public static void Key(MainForm form, Keys key) => Call(form, "KeysDown", form, new KeyEventArgs(key));

        /// <summary>
        /// Runs action while a timer answers each modal dialog that opens: answer gets the dialog
        /// and its text and closes it. Returns the texts of the dialogs seen, in order.
        /// </summary>
        public static List<string> Dialogs(Action action, Func<Form, string, DialogResult?> answer) {
            var seen = new List<string>(); var handled = new HashSet<Form>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 60 }) {
                timer.Tick += (s, e) => {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) {
                        if (!f.Modal || handled.Contains(f) || !f.Visible) continue;
                        string text = Text(f); var r = answer(f, text);
                        if (r == null) continue;
                        handled.Add(f); seen.Add(text); f.DialogResult = r.Value;
                    }
                };
                timer.Start(); action(); Pump(() => false, 300);
            }
            return seen;
        }
        /// <summary>
        /// The text a dialog shows: its title, its labels, and the message of a message box,
        /// which Mono keeps in a field rather than a control.
        /// </summary>
        static string Text(Form f) {
            var parts = new List<string> { f.Text };
            parts.AddRange(All<Control>(f).Select(c => c.Text));
            foreach (var field in f.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                if (field.FieldType == typeof(string)) parts.Add((string)field.GetValue(f));
            return string.Join("\n", parts.Where(p => !string.IsNullOrEmpty(p)));
        }
        public static string Status(MainForm form) => Get<FooterArt>(form, "status").Text;
    }
}
