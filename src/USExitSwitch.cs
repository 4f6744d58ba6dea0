/*
 * Entry point. It reads the first command-line flag, allows one running copy per session, and
 * checks the license and the remote block before opening the main window. A second launch finds
 * the named mutex already held, signals one of two named events, and exits. A background thread in
 * the first copy waits on those events and calls the hooks that the main window registers.
 * PromptForm is a small modal dialog for entering a single line of text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace USExitSwitch
{
    static class Program
    {
        /// <summary>
        /// StartTab and StartFilter are set from --tab and --filter before the main window is
        /// created.
        /// </summary>
        public static int StartTab = 0;
        public static string StartFilter = "";
        /// <summary>Open the browser window as soon as the main window starts.</summary>
        public static bool OpenBrowserOnStart = false;
        /// <summary>True when this process was launched with --browser.</summary>
        public static bool BrowserOnly = false;
        // Set by the main window once it exists so a second launch can talk to it.
        public static Action ShowRequested;
        public static Action BrowserRequested;
        /// <summary>
        /// These are static so the mutex stays owned, and the events stay open, for the life of the
        /// process.
        /// </summary>
        static System.Threading.Mutex _instance;
        static System.Threading.EventWaitHandle _showEvent;
        static System.Threading.EventWaitHandle _browserEvent;

        // Only one copy per session. A second launch signals the running copy
        // instead of starting its own window.
        static bool ClaimSingleInstance(bool browser)
        {
            try
            {
                // The names start with "Local\", which limits them to the current logon session.
                // Because they are auto-reset, each Set wakes one wait and then resets.
                _showEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "Local\\MellaVel-1.1-Show");
                _browserEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "Local\\MellaVel-1.1-Browser");
                bool created;
                // Passing true asks to own the mutex at once. created is false when another
                // process in this session already holds it.
                _instance = new System.Threading.Mutex(true, "Local\\MellaVel-1.1-Instance", out created);
                if (!created)
                {
                    // Don't just exit — a second launch should bring OUR window
                    // to the front.
                    if (browser) _browserEvent.Set();
                    else _showEvent.Set();
                    return false;
                }
            }
            catch { /* if we cannot set up the mutex, just run rather than refuse to start */ }
            // The listener is a background thread, so it does not keep the process alive after the
            // main window closes.
            new System.Threading.Thread(delegate()
            {
                System.Threading.WaitHandle[] handles = new System.Threading.WaitHandle[] { _showEvent, _browserEvent };
                while (true)
                {
                    int which;
                    // WaitAny returns the index into handles: 0 means show, 1 means browser. If
                    // setup failed and an event is null, WaitAny throws and the thread ends.
                    try { which = System.Threading.WaitHandle.WaitAny(handles); }
                    catch { return; }
                    // The hook is read when the signal arrives. A signal that comes before the
                    // form sets its hooks finds null and is dropped. The hook runs on this
                    // listener thread.
                    Action act = which == 0 ? ShowRequested : BrowserRequested;
                    if (act != null)
                    {
                        try { act(); }
                        catch { }
                    }
                }
            }) { IsBackground = true }.Start();
            return true;
        }

        static bool BlockedByVendor()
        {
            string why;
            // A true result from Remote.Check means this copy is blocked, and why then holds the
            // message to show.
            if (!Remote.Check(out why)) return false;
            MessageBox.Show(why + "\r\n\r\nContact the vendor for a new license.", "License deactivated", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return true;
        }

        // --watch <pid> <dir>: wait until that process goes away, then erase
        // its profile directory.
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 2 && args[0] == "--watch")
            {
                // A pid that cannot be parsed, or a failed wait, is ignored, and the directory is
                // still cleaned up.
                try { MKBrowser.WaitForExit(int.Parse(args[1])); }
                catch { }
                MKBrowser.CleanupDirectory(args[2]);
                return;
            }

            if (args.Length > 0 && args[0] == "--browser")
            {
                // A browser launch also claims the instance. If a copy is already running, it
                // signals that copy's browser event instead.
                if (!ClaimSingleInstance(true)) return;
                BrowserOnly = true;
                AppState st = Store.Load();
                if (!License.IsActive(st))
                {
                    using (ActivationForm act = new ActivationForm(st))
                    {
                        if (act.ShowDialog() != DialogResult.OK) return;
                    }
                    // After activation succeeds, the state is loaded again from disk.
                    st = Store.Load();
                }
                if (BlockedByVendor()) return;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                OpenBrowserOnStart = true;
                MainForm bform = new MainForm();
                ShowRequested = bform.ShowFromSecondLaunch;
                BrowserRequested = bform.OpenBrowserFromSecondLaunch;
                Application.Run(bform);
                return;
            }

            if (args.Length > 1 && args[0] == "--tab")
            {
                // A value that is not a number leaves tab at 0.
                int tab; int.TryParse(args[1], out tab);
                StartTab = tab;
            }
            else if (args.Length > 1 && args[0] == "--filter")
            {
                StartFilter = args[1];
            }
            else if (args.Length > 0 && args[0].StartsWith("--"))
            {
                // Every other flag is a command-line action and returns before any window.
                Cli.Run(args);
                return;
            }

            // --tab and --filter only take effect in the first copy. A second launch with them
            // just brings the existing window forward.
            if (!ClaimSingleInstance(false)) return;

            AppState st0 = Store.Load();
            // Unlike the browser path, the state is not reloaded after activation.
            if (!License.IsActive(st0))
            {
                using (ActivationForm act = new ActivationForm(st0))
                {
                    if (act.ShowDialog() != DialogResult.OK) return;
                }
            }
            if (BlockedByVendor()) return;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm form = new MainForm();
            // The hooks are set after the form is built and before the message loop starts.
            // Signals from a second launch that arrive earlier are lost.
            ShowRequested = form.ShowFromSecondLaunch;
            BrowserRequested = form.OpenBrowserFromSecondLaunch;
            Application.Run(form);
        }
    }

    /// <summary>
    /// A modal prompt for one line of text. It returns the trimmed entry, or null when cancelled.
    /// </summary>
    public static class PromptForm
    {
        public static string Show(IWin32Window owner, string title, string label, string initial, bool secret)
        {
            using (Form f = new Form())
            {
                f.Text = title;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = false; f.MaximizeBox = false;
                f.ClientSize = new Size(520, 150);
                f.BackColor = Color.FromArgb(16, 18, 23);
                f.ForeColor = Color.FromArgb(232, 236, 244);
                f.Font = new Font("Segoe UI", 9.5f);

                Label lb = new Label();
                lb.Text = label;
                lb.SetBounds(16, 16, 488, 40);
                lb.ForeColor = Color.FromArgb(180, 190, 205);
                f.Controls.Add(lb);

                TextBox tb = new TextBox();
                tb.SetBounds(16, 60, 488, 26);
                // A null initial value shows an empty box.
                tb.Text = initial ?? "";
                // When secret is true, the typed characters are masked.
                tb.UseSystemPasswordChar = secret;
                tb.BackColor = Color.FromArgb(26, 30, 38);
                tb.ForeColor = Color.FromArgb(232, 236, 244);
                tb.BorderStyle = BorderStyle.FixedSingle;
                f.Controls.Add(tb);

                Button ok = new Button();
                ok.Text = "Save";
                ok.SetBounds(328, 104, 84, 30);
                ok.DialogResult = DialogResult.OK;
                ok.FlatStyle = FlatStyle.Flat;
                ok.BackColor = Color.FromArgb(46, 204, 113);
                ok.ForeColor = Color.FromArgb(12, 32, 20);
                ok.FlatAppearance.BorderSize = 0;
                f.Controls.Add(ok);

                Button cancel = new Button();
                cancel.Text = "Cancel";
                cancel.SetBounds(420, 104, 84, 30);
                cancel.DialogResult = DialogResult.Cancel;
                cancel.FlatStyle = FlatStyle.Flat;
                cancel.BackColor = Color.FromArgb(30, 35, 45);
                cancel.ForeColor = Color.FromArgb(232, 236, 244);
                cancel.FlatAppearance.BorderColor = Color.FromArgb(48, 56, 70);
                f.Controls.Add(cancel);

                // Enter presses Save and Esc presses Cancel.
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                // The caret is placed at the end of the initial text.
                tb.Select(tb.TextLength, 0);

                DialogResult r = f.ShowDialog(owner);
                // Closing the window also returns null, so callers can tell a cancel from a saved
                // empty string.
                return r == DialogResult.OK ? tb.Text.Trim() : null;
            }
        }
    }
}
