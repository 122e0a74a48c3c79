using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FenvaVio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenvaVio.Tests
{
    /// <summary>
    /// Runs the jobs the way the README start command does: the stand-in environment comes from
    /// stubs/env.sh (test.sh), and each test gets a fresh copy of a stand-in PC.
    /// </summary>
    static class Harness
    {
        public static string Root { get { return Environment.GetEnvironmentVariable("FENVAVIO_ROOT"); } }
        public static string Exe { get { return typeof(MainForm).Assembly.Location; } }

        /// <summary>A fresh copy of stubs/machines/NAME.json becomes the stand-in PC.</summary>
        public static string Pc(string name = "sample")
        {
            string folder = Path.Combine(Path.GetTempPath(), "fenvavio-pc-" + Guid.NewGuid().ToString("N")), file = Path.Combine(folder, "machine.json");
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(Root, "stubs", "machines", name + ".json"), file);
            Environment.SetEnvironmentVariable("FENVAVIO_MACHINE", file);
            // The runner moves to the test folder; the start command runs in the profile folder.
            Environment.CurrentDirectory = Environment.GetEnvironmentVariable("FENVAVIO_PROFILE");
            Run(Path.Combine(Root, "stubs", "bin", "restart-windows"), "");
            return file;
        }

        public static string Machine() { return File.ReadAllText(Environment.GetEnvironmentVariable("FENVAVIO_MACHINE")); }

        /// <summary>
        /// Changes one WMI device of the stand-in PC, as a change outside FenvaVio would.
        /// </summary>
        public static void Device(string machine, string name, string property, object value)
        {
            var json = new System.Web.Script.Serialization.JavaScriptSerializer();
            var pc = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(machine));
            var devices = (object[])((Dictionary<string, object>)pc["Wmi"])["Win32_PnPEntity"];
            devices.Cast<Dictionary<string, object>>().Single(d => (string)d["Name"] == name)[property] = value;
            File.WriteAllText(machine, json.Serialize(pc));
        }

        public static int Run(string file, string arguments)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                p.StandardOutput.ReadToEnd(); p.WaitForExit(); return p.ExitCode;
            }
        }

        /// <summary>FenvaVio.exe in its own process, as the start command runs it.</summary>
        public static int Program(params string[] args) { return Run("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))); }

        public static string Temp(string name) { return Path.Combine(Path.GetTempPath(), "fenvavio-" + Guid.NewGuid().ToString("N") + "-" + name); }

        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(target, args);
        }
        public static T Field<T>(object target, string name) { return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target); }

        /// <summary>A left click on a grid cell, raising the mouse events that a real click raises.</summary>
        public static void Click(DataGridView grid, int column, int row)
        {
            var box = grid.GetCellDisplayRectangle(column, row, false);
            var click = new MouseEventArgs(MouseButtons.Left, 1, box.X + box.Width / 2, box.Y + box.Height / 2, 0);
            foreach (var name in new[] { "OnMouseDown", "OnMouseUp", "OnClick", "OnMouseClick" })
                typeof(Control).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(grid, new object[] { click });
        }

        public static IEnumerable<Control> All(Control root) { return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))); }

        /// <summary>
        /// Runs an action of the window and lets it work until nothing is busy. Every dialog that
        /// opens meanwhile, even in a nested message loop, is read into Dialogs and answered by
        /// answer (default: OK or Yes).
        /// </summary>
        public static void Wait(MainForm form) { Do(form, () => { }); }
        public static void Do(MainForm form, Action action, Func<Form, bool?> answer = null)
        {
            var until = DateTime.UtcNow.AddSeconds(180);
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate { Answer(form, answer); };
                timer.Start(); action();
                // Idle means half a second without work or dialogs, so that work queued by
                // BeginInvoke after an operation also runs.
                var idle = DateTime.UtcNow;
                while (DateTime.UtcNow < until && DateTime.UtcNow - idle < TimeSpan.FromMilliseconds(500))
                {
                    Application.DoEvents(); Thread.Sleep(20);
                    if (Field<bool>(form, "busy") || Application.OpenForms.Count > 1) idle = DateTime.UtcNow;
                }
            }
            Assert.False(Field<bool>(form, "busy"), "The window is still busy");
        }
        public static readonly List<string> Dialogs = new List<string>();
        static void Answer(MainForm form, Func<Form, bool?> answer)
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToList())
            {
                var message = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                Dialogs.Add(dialog.Text + ": " + (message != null ? message.GetValue(dialog) : string.Join(" | ", All(dialog).Where(c => c is Label || c is TextBox).Select(c => c.Text))));
                bool? yes = answer == null ? true : answer(dialog);
                if (yes != null) dialog.DialogResult = yes.Value ? (dialog.GetType().Name == "MessageBoxForm" || All(dialog).OfType<Button>().Any(b => b.DialogResult == DialogResult.Yes) ? DialogResult.Yes : DialogResult.OK) : DialogResult.Cancel;
            }
        }

        /// <summary>
        /// Answers a folder or file dialog with path, as a person picks it, and every other
        /// dialog with OK or Yes.
        /// </summary>
        public static Func<Form, bool?> Choose(string path)
        {
            return dialog =>
            {
                var tree = All(dialog).FirstOrDefault(c => c.GetType().Name == "FolderBrowserTreeView");
                var name = All(dialog).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                if (tree == null && name == null) return true;
                if (name != null) name.Text = path;
                All(dialog).OfType<Button>().First(b => b.Text == "OK" || b.Text == "Open" || b.Text == "Save").PerformClick();
                // Mono's folder tree only browses below the desktop folder, so the choice is set
                // on the dialog itself.
                if (tree != null) { var owner = dialog.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog); owner.GetType().GetField("selectedPath", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(owner, path); }
                return null;
            };
        }

        /// <summary>
        /// Runs a window job on the one STA thread of all window jobs, as Program.Main runs the
        /// window (Mono's Windows Forms serves one UI thread), so that Windows Forms keeps its own
        /// synchronization context for the window's awaits.
        /// </summary>
        public static void Ui(Action job)
        {
            Exception failure = null; var done = new ManualResetEvent(false);
            jobs.Add(() => { try { job(); } catch (Exception e) { failure = e; } finally { done.Set(); } });
            done.WaitOne();
            if (failure != null) throw new Exception(failure.Message, failure);
        }
        static readonly System.Collections.Concurrent.BlockingCollection<Action> jobs = Start();
        static System.Collections.Concurrent.BlockingCollection<Action> Start()
        {
            var queue = new System.Collections.Concurrent.BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (var job in queue.GetConsumingEnumerable()) job(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA); thread.Start();
            return queue;
        }

        /// <summary>A window job on a shown window of the stand-in PC after its first scan.</summary>
        public static void OnWindow(Action<MainForm> job) { Ui(() => { using (var form = Window()) job(form); }); }

        /// <summary>A shown window of the stand-in PC after its first scan.</summary>
        public static MainForm Window()
        {
            var form = new MainForm(false); form.Show(); Wait(form); return form;
        }
    }
}
