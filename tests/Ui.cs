/*
 * Lets tests drive real WinForms windows as a user would: calling the protected input handlers by
 * reflection, walking the control tree to find controls, and answering modal dialogs from a timer.
 * Every input helper pumps the message loop afterwards so handlers finish before asserts run.
 * WindowTest builds the shown main window each test class shares and tears it down afterwards.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Calnetro.Tests
{
    /// <summary>Drives the real windows: protected input handlers, modal dialogs step by step.</summary>
    static class Ui
    {
        /// <summary>
        /// Calls the protected handler by name, so the control's own event logic runs without real
        /// input.
        /// </summary>
        static void Call(Control c, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
        }

        public static void Click(Control c) { Call(c, "OnClick", EventArgs.Empty); Pump(); }

        public static void Key(Control c, Keys k) { Call(c, "OnKeyDown", new KeyEventArgs(k)); Pump(); }

        public static void Mouse(Control c, string what, int x)
        {
            // The pointer is placed at half the control's height, so only x matters.
            Call(c, "OnMouse" + what, new MouseEventArgs(MouseButtons.Left, 1, x, c.Height / 2, 0));
            Pump();
        }

        public static void Pump()
        {
            // Several passes let messages posted by earlier handlers be handled too.
            for (int i = 0; i < 5; i++) Application.DoEvents();
        }

        public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
        {
            // Returns the first match in depth-first order, or null if none matches.
            return All(root).OfType<T>().FirstOrDefault(c => match == null || match(c));
        }

        public static System.Collections.Generic.IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        public static T Open<T>() where T : Form { return Application.OpenForms.OfType<T>().LastOrDefault(); }

        /// <summary>
        /// The newest open modal form that is visible, which is the dialog now waiting for input.
        /// </summary>
        static Form Dialog() { return Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible); }

        /// <summary>A step for Mono's file dialog: types the path and presses Save or Open.</summary>
        public static Func<bool> PickFile(string path)
        {
            return () =>
            {
                Form d = Dialog();
                // Returns false until the dialog is open, so WhileModal tries again on the next
                // tick.
                ComboBox name = d == null ? null : Find<ComboBox>(d, c => c.DropDownStyle == ComboBoxStyle.DropDown);
                if (name == null) return false;
                name.Text = path;
                Find<Button>(d, b => b.Text == "Save" || b.Text == "Open").PerformClick();
                return true;
            };
        }

        /// <summary>A step for Mono's folder dialog: sets the dialog's path and presses OK.</summary>
        public static Func<bool> PickFolder(string path)
        {
            return () =>
            {
                Form d = Dialog();
                if (d == null || Find<TreeView>(d) == null) return false;
                // The dialog form keeps its FolderBrowserDialog in a non-public field, read here
                // to set the path directly.
                var owner = (FolderBrowserDialog)d.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(d);
                owner.SelectedPath = path;
                Find<Button>(d, b => b.Text == "OK").PerformClick();
                return true;
            };
        }

        /// <summary>
        /// Runs each step on a timer while a modal dialog runs, moving on when a step returns
        /// true. After 30 s every open dialog is closed and the test fails.
        /// </summary>
        public static void WhileModal(Action open, params Func<bool>[] steps)
        {
            int n = 0;
            DateTime end = DateTime.Now.AddSeconds(30);
            bool timedOut = false;
            // A forms timer ticks on the UI thread, so steps still run while the dialog's modal
            // loop blocks open().
            var t = new Timer { Interval = 100 };
            t.Tick += delegate
            {
                if (DateTime.Now > end)
                {
                    timedOut = true;
                    t.Stop();
                    // Closing the modal forms lets open() return, so the failure below can be
                    // reported.
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) f.Close();
                    return;
                }
                if (n < steps.Length && steps[n]()) n++;
                if (n == steps.Length) t.Stop();
            };
            t.Start();
            try { open(); }
            finally { t.Stop(); t.Dispose(); }
            Assert.False(timedOut, "step " + n + " of " + steps.Length + " never finished");
        }
    }

    /// <summary>The main window as Program.Main opens it past the licence gate, with pop-ups logged.</summary>
    public abstract class WindowTest : IDisposable
    {
        protected readonly MainForm f;

        protected WindowTest()
        {
            // Quiet mode sends pop-ups to Program.Log, cleared so each test sees only its own
            // messages.
            Program.Quiet = true;
            Program.Log.Clear();
            f = new MainForm();
            f.Show();
            Ui.Pump();
        }

        public virtual void Dispose() { f.Close(); f.Dispose(); Ui.Pump(); }

        protected FlatButton Btn(string text, Control root = null) { return Ui.Find<FlatButton>(root ?? f, b => b.Text == text); }
        /// <summary>
        /// Tab headers are the labels with a hand cursor, which tells them apart from plain labels
        /// with the same text.
        /// </summary>
        protected void Tab(string name) { Ui.Click(Ui.Find<Label>(f, l => l.Text == name && l.Cursor == Cursors.Hand)); }
    }
}
