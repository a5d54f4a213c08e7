/*
 * Runs a single-instance Windows Forms setup window, or with --self-test checks the setup policy
 * and returns an exit code instead. Main holds a per-user mutex while SetupWindow runs. The window
 * reads the existing install folder and version to choose install, repair, update or blocked. The
 * main button validates and confirms the folder, then runs the installer on a background thread
 * that hands progress, completion or failure back to the UI thread through BeginInvoke. The busy
 * flag blocks closing until the worker reports back, after which the button becomes Finish or
 * Retry.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// COM shell-link interface declared as IUnknown-based, so calls go through vtable slots in
/// declaration order; reordering, adding or removing methods here would make calls land on the
/// wrong native function.
/// </summary>
[ComImport]
[Guid("000214F9-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IShellLinkW {
    void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int count, IntPtr data, uint flags);
    void GetIDList(out IntPtr id);
    void SetIDList(IntPtr id);
    void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int count);
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string text);
    void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int count);
    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string text);
    void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int count);
    void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string text);
    void GetHotkey(out short value); void SetHotkey(short value);
    void GetShowCmd(out int value); void SetShowCmd(int value);
    void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int count, out int index);
    void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string text, int index);
    void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
    void Resolve(IntPtr window, uint flags);
    void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
}

/// <summary>
/// The shell's link coclass; creating it asks COM for a new shortcut object, which is cast to
/// IShellLinkW and IPersistFile.
/// </summary>
[ComImport]
[Guid("00021401-0000-0000-C000-000000000046")]
class ShellLinkObject {
}

static class ShowTempoSetup {
    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

    /// <summary>
    /// Each failing check returns its own nonzero code, so the exit code identifies which
    /// expectation broke; 0 means all passed.
    /// </summary>
    static int SelfTest() {
        var current = new Version("1.8.8");
        // Expected mapping: no installed version gives install, equal gives repair, older gives
        // update, newer gives blocked.
        if (SetupPolicy.Decide(null, current) != "install" || SetupPolicy.Decide(current, current) != "repair" || SetupPolicy.Decide(new Version("1.8.7"), current) != "update" || SetupPolicy.Decide(new Version("1.8.9"), current) != "blocked") return 1;
        // Work progress is expected to stop at 99 for 100 and clamp negatives to 0, leaving 100%
        // to the completion screen.
        if (SetupPolicy.WorkProgress(100) != 99 || SetupPolicy.WorkProgress(-5) != 0) return 2;
        if (!SetupPolicy.NormalizeFolder(Path.Combine(Path.GetTempPath(), "ExampleApps")).EndsWith(Path.DirectorySeparatorChar + "ShowTempo", StringComparison.Ordinal)) return 3;
        // Unrelated errors must not get the close-the-app advice, while the app-running error
        // below must get it.
        if (SetupDiagnostics.Advice(new ArgumentException("Object type cannot be converted to target type.")).Contains("Close ShowTempo")) return 4;
        if (!SetupDiagnostics.Advice(new SetupAppRunningException()).Contains("Close ShowTempo")) return 5;
        // Reflection check that the worker's Install method takes only string and bool parameters.
        if (typeof(SetupEngineWorker).GetMethod("Install").GetParameters().Any(p => p.ParameterType != typeof(string) && p.ParameterType != typeof(bool))) return 6;
        return 0;
    }

    [STAThread]
    static int Main(string[] args) {
        // Only an exact single --self-test argument skips the UI; any other arguments start the
        // normal window.
        if (args.Length == 1 && args[0] == "--self-test") return SelfTest();
        // Requests a DPI awareness context first; if that call throws, such as when user32 lacks
        // the export, it falls back to the older system-wide DPI call, and any failure there is
        // ignored.
        try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { try { SetProcessDPIAware(); } catch {} }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool owns;
        // The mutex is named per user in the session-local namespace, so a second setup for the
        // same user in the same session finds it already owned and exits with 1.
        using (var mutex = new Mutex(true, @"Local\ShowTempo.Setup." + Environment.UserName, out owns)) {
            if (!owns) {
                MessageBox.Show("ShowTempo Setup is already open.", "ShowTempo Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 1;
            }
            // Exceptions escaping the message loop are unwrapped to their inner message and
            // reported, and the process returns 1; the mutex is released in finally because this
            // process created it as owner.
            try { Application.Run(new SetupWindow()); return 0; }
            catch (Exception error) { MessageBox.Show(SetupPolicy.Unwrap(error).Message, "ShowTempo setup could not finish", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
            finally { mutex.ReleaseMutex(); }
        }
    }
}

sealed class SetupWindow : Form {
    readonly TextBox folder = new TextBox();
    readonly Label heading = new Label(), copy = new Label(), phase = new Label(), percentage = new Label();
    readonly ProgressBar progress = new ProgressBar();
    readonly Button primary = new Button(), cancel = new Button(), browse = new Button(), log = new Button();
    readonly CheckBox open = new CheckBox();
    readonly TableLayoutPanel content = new TableLayoutPanel();
    /// <summary>
    /// True while the worker thread runs; FormClosing uses it to refuse closing mid-install.
    /// </summary>
    bool busy;
    /// <summary>
    /// Set only by ShowComplete; it switches the main button from starting the install to
    /// finishing.
    /// </summary>
    bool complete;
    /// <summary>
    /// workStage is written from the worker thread by the progress callback and read there when an
    /// error is logged.
    /// </summary>
    string selected, action, diagnosticFile, workStage = "Starting setup";
    /// <summary>
    /// Highest percentage shown so far, so the bar never moves backwards.
    /// </summary>
    int lastProgress;

    internal SetupWindow() {
        Text = "ShowTempo Setup";
        Font = new Font("Segoe UI", 10F);
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(780, 600);
        MinimumSize = new Size(500, 350);
        AutoScroll = true;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(14, 26, 37);
        ForeColor = Color.FromArgb(231, 244, 251);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        // The content table is docked to the top and auto-sized, and the form's AutoScroll lets it
        // scroll when it is taller than the window.
        content.Dock = DockStyle.Top;
        content.AutoSize = true;
        content.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        content.Padding = new Padding(30);
        content.ColumnCount = 1;
        content.RowCount = 10;
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        var brand = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        brand.Controls.Add(new ShowTempoMark { Size = new Size(76, 76) });
        brand.Controls.Add(new Label { Text = "ShowTempo", Font = new Font("Segoe UI", 22F, FontStyle.Bold), AutoSize = true, Margin = new Padding(14, 15, 0, 0) });
        content.Controls.Add(brand);

        heading.AutoSize = true;
        heading.Font = new Font("Segoe UI", 18F, FontStyle.Bold);
        heading.Margin = new Padding(0, 16, 0, 8);
        content.Controls.Add(heading);
        copy.AutoSize = true;
        copy.MaximumSize = new Size(680, 0);
        copy.ForeColor = Color.FromArgb(171, 198, 214);
        copy.Margin = new Padding(0, 0, 0, 14);
        content.Controls.Add(copy);

        var folderRow = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
        folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        folder.AccessibleName = "Install location";
        browse.AccessibleName = "Choose installation folder";
        folder.Dock = DockStyle.Fill;
        folder.BackColor = Color.FromArgb(25, 43, 57);
        folder.ForeColor = ForeColor;
        folder.BorderStyle = BorderStyle.FixedSingle;
        browse.Text = "Browse…";
        browse.AutoSize = true;
        browse.Margin = new Padding(10, 0, 0, 0);
        folderRow.Controls.Add(folder, 0, 0);
        folderRow.Controls.Add(browse, 1, 0);
        content.Controls.Add(folderRow);
        content.Controls.Add(new Label { Text = "Creates a Desktop icon and a Start Menu shortcut for your Windows account.", AutoSize = true, MaximumSize = new Size(680, 0), Margin = new Padding(0, 12, 0, 12) });

        var status = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
        status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        status.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        phase.AutoSize = true;
        phase.MaximumSize = new Size(600, 0);
        percentage.AutoSize = true;
        percentage.Text = "0%";
        percentage.ForeColor = Color.FromArgb(49, 221, 243);
        status.Controls.Add(phase, 0, 0);
        status.Controls.Add(percentage, 1, 0);
        content.Controls.Add(status);
        progress.Dock = DockStyle.Top;
        progress.Style = ProgressBarStyle.Continuous;
        progress.Height = 18;
        progress.Margin = new Padding(0, 8, 0, 12);
        content.Controls.Add(progress);

        log.Text = "Open setup log";
        log.AutoSize = true;
        log.Visible = false;
        // Opens the diagnostic log in Notepad with the path quoted so spaces survive, and does
        // nothing when no log was written.
        log.Click += (s, e) => { if (!string.IsNullOrEmpty(diagnosticFile)) Process.Start(new ProcessStartInfo("notepad.exe", "\"" + diagnosticFile + "\"") { UseShellExecute = false }); };
        content.Controls.Add(log);
        open.Text = "Open ShowTempo after finishing";
        open.AutoSize = true;
        open.Checked = true;
        open.Visible = false;
        content.Controls.Add(open);

        var actions = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true };
        primary.AutoSize = true; primary.MinimumSize = new Size(140, 38); primary.BackColor = Color.FromArgb(34, 211, 238); primary.ForeColor = Color.FromArgb(7, 27, 36); primary.FlatStyle = FlatStyle.Flat;
        cancel.Text = "Cancel"; cancel.AutoSize = true; cancel.MinimumSize = new Size(100, 38);
        actions.Controls.Add(primary); actions.Controls.Add(cancel);
        content.Controls.Add(actions);
        Controls.Add(content);

        // If the folder already contains Update.exe it is treated as an existing installation: the
        // text box is locked and Browse disabled so setup targets that folder.
        selected = SetupPolicy.ExistingFolder();
        folder.Text = selected;
        bool existingInstall = File.Exists(Path.Combine(selected, "Update.exe"));
        folder.ReadOnly = existingInstall;
        browse.Enabled = !existingInstall;
        browse.Click += (s, e) => {
            using (var chooser = new FolderBrowserDialog()) {
                chooser.Description = "Choose the folder for ShowTempo. A ShowTempo folder will be created inside it.";
                string current = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Starts the dialog at the parent of the normalized folder, because normalizing
                // appends the ShowTempo folder; if the text is not a valid path or the parent is
                // missing, it stays on LocalApplicationData.
                try { string parent = Path.GetDirectoryName(SetupPolicy.NormalizeFolder(folder.Text)); if (Directory.Exists(parent)) current = parent; } catch {}
                chooser.SelectedPath = current;
                if (chooser.ShowDialog(this) == DialogResult.OK) folder.Text = SetupPolicy.NormalizeFolder(chooser.SelectedPath);
            }
        };
        primary.Click += (s, e) => {
            if (complete) {
                if (open.Checked) {
                    // Launches the app through Update.exe in the install folder; on failure the
                    // error is shown and the window stays open so the user can uncheck the box or
                    // retry.
                    try { Process.Start(new ProcessStartInfo(Path.Combine(selected, "Update.exe"), "--processStart ShowTempo.exe") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = selected }); }
                    catch (Exception error) { MessageBox.Show(this, error.Message, "ShowTempo could not open", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                }
                Close();
            } else StartInstall();
        };
        cancel.Click += (s, e) => Close();
        // The Cancel button is also disabled while busy, but this still blocks the title bar close
        // and Alt+F4.
        FormClosing += (s, e) => { if (busy) e.Cancel = true; };
        AcceptButton = primary;
        CancelButton = cancel;
        action = SetupPolicy.Decide(SetupPolicy.InstalledVersion(selected), new Version(SetupInstall.VersionText));
        ShowReady();
    }

    /// <summary>
    /// Sets texts for the chosen action and resets progress; blocked disables the main button, so
    /// nothing can start.
    /// </summary>
    void ShowReady() {
        heading.Text = action == "blocked" ? "A newer ShowTempo is installed" : action == "repair" ? "Repair ShowTempo" : action == "update" ? "Update ShowTempo" : "Install ShowTempo";
        copy.Text = "Version " + SetupInstall.VersionText + " · " + (folder.ReadOnly ? "Your existing installation folder is shown below. " : "Choose where ShowTempo will be installed. ") + "Your account, settings and saved workspace are kept.";
        phase.Text = action == "blocked" ? "A newer version is already installed. Download the current installer to repair it." : "Ready. Installation starts only when you select the button below.";
        primary.Text = action == "repair" ? "Repair" : action == "update" ? "Update" : "Install";
        primary.Enabled = action != "blocked";
        progress.Value = 0;
        percentage.Text = "0%";
    }

    void StartInstall() {
        try {
            // A locked folder is only made absolute, while a user-chosen one is normalized so a
            // ShowTempo subfolder is appended.
            selected = folder.ReadOnly ? Path.GetFullPath(folder.Text) : SetupPolicy.NormalizeFolder(folder.Text);
            folder.Text = selected;
            // Validation, the running-app check and the version decision all happen before any UI
            // state changes; any exception shows a message and returns with the window still
            // usable.
            SetupPolicy.ValidateFolder(selected);
            SetupPolicy.RequireAppClosed(selected);
            // The action is decided again because the folder may differ from the one checked at
            // startup.
            action = SetupPolicy.Decide(SetupPolicy.InstalledVersion(selected), new Version(SetupInstall.VersionText));
            if (action == "blocked") throw new IOException("A newer ShowTempo version is installed. Download the current installer.");
            if (action == "repair" || action == "update") {
                DialogResult choice = MessageBox.Show(this, "ShowTempo is already installed in:\n" + selected + "\n\n" + (action == "repair" ? "Repair this installation?" : "Update this installation to " + SetupInstall.VersionText + "?") + " Your saved account and workspace will be kept.", "ShowTempo Setup", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                // Declining the confirmation returns before busy is set, so nothing has been
                // changed.
                if (choice != DialogResult.OK) return;
            }
        } catch (Exception error) {
            MessageBox.Show(this, error.Message, "Check the installation folder", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        busy = true;
        lastProgress = 0;
        log.Visible = false;
        workStage = "Starting setup";
        primary.Enabled = false;
        cancel.Enabled = false;
        browse.Enabled = false;
        folder.ReadOnly = true;
        heading.Text = "Installing ShowTempo";
        copy.Text = "Keep this window open while Windows installs and verifies the application. ShowTempo opens only after you finish setup.";
        var thread = new Thread(() => {
            int measured = 0;
            try {
                // Runs on the worker thread: it records the stage and value for diagnostics, then
                // queues the UI update, because controls must only be touched on the UI thread.
                Action<int, string> progressHandler = (value, message) => {
                    workStage = message;
                    measured = value;
                    BeginInvoke(new Action(() => UpdateProgress(value, message)));
                };
                SetupInstall.Run(selected, progressHandler);
                BeginInvoke(new Action(ShowComplete));
            } catch (Exception error) {
                // The log is written on the worker thread with the last reported stage and value,
                // for example stage Starting setup and 0 if it failed before any progress.
                string file = SetupDiagnostics.Write(error, workStage, measured);
                BeginInvoke(new Action(() => ShowError(error, file)));
            }
        });
        // Background, so an unfinished worker does not keep the process alive; it runs in a
        // single-threaded apartment like the UI thread.
        thread.IsBackground = true;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Example: reported values 40 then 30 leave the bar at 40, and a reported 100 maps to 99, so
    /// only ShowComplete shows 100%.
    /// </summary>
    void UpdateProgress(int value, string message) {
        lastProgress = Math.Max(lastProgress, SetupPolicy.WorkProgress(value));
        progress.Value = lastProgress;
        percentage.Text = lastProgress + "%";
        phase.Text = message;
    }

    /// <summary>
    /// Sets complete, so the next main-button click takes the Finish path instead of starting
    /// another install.
    /// </summary>
    void ShowComplete() {
        busy = false;
        complete = true;
        progress.Value = 100; percentage.Text = "100%";
        heading.Text = "ShowTempo is installed";
        copy.Text = "Installation complete. Your Desktop icon and Start Menu shortcut are ready. Select Finish to open ShowTempo. Sign in if prompted.";
        phase.Text = "Installed in " + selected;
        open.Visible = true;
        primary.Text = "Finish";
        primary.Enabled = true;
        cancel.Visible = false;
    }

    /// <summary>
    /// Leaves complete false, so clicking Retry runs StartInstall again; the log button appears
    /// only when a log file path came back.
    /// </summary>
    void ShowError(Exception error, string file) {
        busy = false;
        diagnosticFile = file;
        heading.Text = "Setup could not finish";
        copy.Text = SetupPolicy.Unwrap(error).Message + " Your account and saved workspace are kept.";
        phase.Text = SetupDiagnostics.Advice(error);
        log.Visible = !string.IsNullOrEmpty(file);
        primary.Text = "Retry";
        primary.Enabled = true;
        cancel.Enabled = true;
    }
}
