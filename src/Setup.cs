/*
 * Installs a packaged app for the current user. Run first checks the target folder and that no
 * copy of the app runs from it. It then extracts two embedded resources into a fresh temp folder
 * while hashing them, writes a one-line RELEASES feed, and hands off to InstallEngine.
 * InstallEngine creates a worker in a separate AppDomain, has it confirm the update engine's
 * reflected contract, copies the engine in as Update.exe, and runs the install on a background
 * thread while polling the worker's locked progress every 80 ms. Run then checks the versioned
 * executable and creates and re-reads both shortcuts. Progress reaches 100 only after the temp
 * folder's removal is attempted.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Thrown by RequireAppClosed; Advice recognizes it after unwrapping, and deriving from IOException
/// lets it pass through handlers written for IOException.
/// </summary>
internal sealed class SetupAppRunningException : IOException
{
    internal SetupAppRunningException() : base("Close ShowTempo, then retry the update. Your work will stay saved.") { }
}

internal static class SetupPolicy
{
    /// <summary>
    /// Picks the action from the version comparison: a null installed version means a fresh
    /// install, and a newer installed version blocks a downgrade. For example, 1.8.500 installed
    /// against 1.8.534 incoming gives "update", and 1.8.534 against 1.8.534 gives "repair".
    /// </summary>
    internal static string Decide(Version installed, Version incoming)
    {
        if (installed == null) return "install";
        if (installed > incoming) return "blocked";
        return installed == incoming ? "repair" : "update";
    }

    /// <summary>
    /// Clamps a reported value to 0..99, so 100 stays free for a finished state; 120 becomes 99 and
    /// -5 becomes 0.
    /// </summary>
    internal static int WorkProgress(int reported)
    {
        return Math.Max(0, Math.Min(99, reported));
    }

    /// <summary>
    /// Turns user input into a local absolute folder whose last segment is the fixed app name.
    /// Environment variables are expanded before the rooted check, so "%LOCALAPPDATA%" passes.
    /// "C:\Apps\" becomes "C:\Apps" and then gets the app name appended, while a path already
    /// ending in that name in any casing is kept as is.
    /// </summary>
    internal static string NormalizeFolder(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new IOException("Choose an installation folder.");
        string candidate = Environment.ExpandEnvironmentVariables(value.Trim());
        if (!Path.IsPathRooted(candidate)) throw new IOException("Enter a full installation folder path, or select Browse.");
        // Stripping the trailing separator lets GetFileName see the last segment and keeps Within
        // comparisons exact; a drive root keeps it, so the app name is not appended drive-relative.
        string full = Path.GetFullPath(candidate);
        if (full.Length > Path.GetPathRoot(full).Length) full = full.TrimEnd(Path.DirectorySeparatorChar);
        // A leading double backslash marks a UNC network path, which is rejected.
        if (full.StartsWith(@"\\", StringComparison.Ordinal)) throw new IOException("Choose a local folder for ShowTempo.");
        if (!string.Equals(Path.GetFileName(full), "ShowTempo", StringComparison.OrdinalIgnoreCase)) return Path.Combine(full, "ShowTempo");
        return full;
    }

    /// <summary>
    /// Case-insensitive string containment: true for the same path or any path below parent. The
    /// appended backslash keeps "C:\AB" from counting as inside "C:\A". No normalization happens
    /// here, so callers pass full paths.
    /// </summary>
    internal static bool Within(string value, string parent)
    {
        if (string.Equals(value, parent, StringComparison.OrdinalIgnoreCase)) return true;
        return value.StartsWith(parent.TrimEnd('\\') + @"\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Throws IOException unless the folder is acceptable. It must not overlap the saved profile,
    /// must not sit under the Windows folder, and must not be a linked folder. If it exists and is
    /// non-empty, it must look like an earlier install of this app.
    /// </summary>
    internal static void ValidateFolder(string folder)
    {
        string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "APA Tag Tracker");
        // The overlap is checked in both directions, so the install folder can neither sit inside
        // the profile nor contain it.
        if (Within(folder, profile) || Within(profile, folder)) throw new IOException("Choose an application folder outside your saved ShowTempo profile.");
        if (Within(folder, Environment.GetFolderPath(Environment.SpecialFolder.Windows))) throw new IOException("Choose a folder outside Windows system files.");
        if (Directory.Exists(folder))
        {
            // A reparse point (junction or symlink) would redirect the install elsewhere, so only
            // plain directories are accepted.
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) throw new IOException("Choose a regular application folder instead of a linked folder.");
            if (Directory.EnumerateFileSystemEntries(folder).Any())
            {
                string packaged = Path.Combine(folder, "packages", "RELEASES");
                // An earlier install needs Update.exe plus either an app-* folder holding the
                // executable or a packages\RELEASES file. That file is read only when under 100000
                // bytes and must have a line of 40 hex characters, a full-package name and a byte
                // count. The \r? accepts CRLF line endings.
                bool ours = File.Exists(Path.Combine(folder, "Update.exe")) && (Directory.GetDirectories(folder, "app-*").Any(dir => File.Exists(Path.Combine(dir, "ShowTempo.exe"))) || (File.Exists(packaged) && new FileInfo(packaged).Length < 100000 && System.Text.RegularExpressions.Regex.IsMatch(File.ReadAllText(packaged), @"(?im)^[a-f0-9]{40}\s+showtempo-[0-9.]+-full\.nupkg\s+[0-9]+\r?$")));
                // Also accepts a folder whose single entry is an Update.exe matching the embedded
                // engine hash, such as one left holding only the copied engine.
                if (!ours) ours = Directory.GetFileSystemEntries(folder).Length == 1 && SetupInstall.IsPackagedEngine(Path.Combine(folder, "Update.exe"));
                if (!ours) throw new IOException("This folder contains other files. Choose an empty ShowTempo folder.");
            }
        }
    }

    /// <summary>
    /// Returns the highest version parsed from app-* folder names after the four-character "app-"
    /// prefix. Given app-1.8.500 and app-1.8.534 it returns 1.8.534; names like "app-current" fail
    /// to parse and are skipped. It returns null if the folder is missing or no name parses.
    /// </summary>
    internal static Version InstalledVersion(string folder)
    {
        if (!Directory.Exists(folder)) return null;
        Version version = null;
        foreach (string directory in Directory.GetDirectories(folder, "app-*"))
        {
            Version parsed;
            if (Version.TryParse(Path.GetFileName(directory).Substring(4), out parsed) && (version == null || parsed > version)) version = parsed;
        }
        return version;
    }

    /// <summary>
    /// Prefers the InstallLocation from the per-user uninstall key, but only when Update.exe is
    /// still there. Otherwise it falls back to a default folder under local app data.
    /// </summary>
    internal static string ExistingFolder()
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\showtempo"))
        {
            string location = key == null ? null : key.GetValue("InstallLocation") as string;
            if (!string.IsNullOrWhiteSpace(location) && File.Exists(Path.Combine(location, "Update.exe"))) return Path.GetFullPath(location);
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "showtempo");
    }

    /// <summary>
    /// Throws SetupAppRunningException if any process with the app's name runs an executable inside
    /// the folder. Instances running from other folders are ignored.
    /// </summary>
    internal static void RequireAppClosed(string folder)
    {
        foreach (Process process in Process.GetProcessesByName("ShowTempo"))
        {
            using (process)
            {
                string path;
                // MainModule can throw for processes that have exited or deny access; those are
                // skipped rather than blocking setup.
                try { path = process.MainModule.FileName; } catch { continue; }
                if (Within(path, folder)) throw new SetupAppRunningException();
            }
        }
    }

    /// <summary>
    /// Peels TargetInvocationException and AggregateException layers, as produced by reflection and
    /// task waits. AggregateException(TargetInvocationException(X)) yields X, and other types are
    /// returned unchanged.
    /// </summary>
    internal static Exception Unwrap(Exception error)
    {
        while (error.InnerException != null && (error is TargetInvocationException || error is AggregateException)) error = error.InnerException;
        return error;
    }
}

/// <summary>
/// Binds to the engine's UpdateManager through reflection and turns its members into typed
/// delegates. This object owns the manager and disposes it.
/// </summary>
internal sealed class SquirrelEngine : IDisposable
{
    private readonly IDisposable manager;
    private readonly Func<bool, Action<int>, Task> fullInstall;
    private readonly Func<Task<RegistryKey>> register;

    /// <summary>
    /// Loads the engine executable and requires the type, a single matching constructor,
    /// FullInstall(bool, Action&lt;int&gt;), CreateUninstallerRegistryEntry() and RootAppDirectory.
    /// Any mismatch ends in an exception before the engine is used.
    /// </summary>
    internal static Type Contract(string executable)
    {
        Type type = Assembly.LoadFrom(executable).GetType("Squirrel.UpdateManager", true);
        Constructor(type);
        if (type.GetMethod("FullInstall", new Type[] { typeof(bool), typeof(Action<int>) }) == null || type.GetMethod("CreateUninstallerRegistryEntry", Type.EmptyTypes) == null || type.GetProperty("RootAppDirectory") == null) throw new IOException("The packaged Windows update engine is incompatible.");
        return type;
    }

    /// <summary>
    /// Accepts only constructors taking three strings and then an interface; zero or several
    /// matches are rejected.
    /// </summary>
    private static ConstructorInfo Constructor(Type type)
    {
        ConstructorInfo[] candidates = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
            .Where(c => { ParameterInfo[] p = c.GetParameters(); return p.Length == 4 && p[0].ParameterType == typeof(string) && p[1].ParameterType == typeof(string) && p[2].ParameterType == typeof(string) && p[3].ParameterType.IsInterface; }).ToArray();
        if (candidates.Length != 1) throw new IOException("The packaged Windows update engine constructor is incompatible.");
        return candidates[0];
    }

    internal SquirrelEngine(string executable, string feed, string folder)
    {
        Type type = Contract(executable);
        ConstructorInfo constructor = Constructor(type);
        // The folder is split into its last segment as the app id and its parent as the root, so
        // "C:\Apps\X" gives id "X" under "C:\Apps". The interface argument is passed as null.
        manager = (IDisposable)constructor.Invoke(new object[] { feed, Path.GetFileName(folder), Path.GetDirectoryName(folder), null });
        try
        {
            fullInstall = (Func<bool, Action<int>, Task>)Delegate.CreateDelegate(typeof(Func<bool, Action<int>, Task>), manager, type.GetMethod("FullInstall", new Type[] { typeof(bool), typeof(Action<int>) }));
            register = (Func<Task<RegistryKey>>)Delegate.CreateDelegate(typeof(Func<Task<RegistryKey>>), manager, type.GetMethod("CreateUninstallerRegistryEntry", Type.EmptyTypes));
            Func<string> root = (Func<string>)Delegate.CreateDelegate(typeof(Func<string>), manager, type.GetProperty("RootAppDirectory").GetGetMethod());
            // Confirms that the manager's own combination of root and id lands exactly on the
            // validated folder.
            if (!string.Equals(Path.GetFullPath(root()), Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase)) throw new IOException("Windows setup selected an unexpected folder.");
        }
        catch { manager.Dispose(); throw; }
    }

    internal void Install(Action<int> progress)
    {
        // Blocks until the task finishes; GetAwaiter().GetResult() rethrows the task's exception
        // directly instead of an AggregateException.
        fullInstall(true, progress).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Only the registry side effect is needed, so the returned key is disposed at once.
    /// </summary>
    internal void Register() { using (RegistryKey ignored = register().GetAwaiter().GetResult()) { } }
    public void Dispose() { manager.Dispose(); }
}

internal static class SetupDiagnostics
{
    /// <summary>
    /// Writes the version, failed step, progress and full exception text as UTF-8 without a BOM. It
    /// returns the log path, or null when logging itself fails. The GUID in the name keeps two
    /// failures within the same second apart.
    /// </summary>
    internal static string Write(Exception error, string stage, int progress)
    {
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ShowTempo Setup Logs");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "setup-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".log");
            File.WriteAllText(file, "ShowTempo setup " + SetupInstall.VersionText + "\r\n" + "UTC: " + DateTime.UtcNow.ToString("o") + "\r\n" + "Step: " + stage + "\r\n" + "Progress: " + progress + "%\r\n\r\n" + error.ToString(), new UTF8Encoding(false));
            return file;
        }
        catch { return null; }
    }

    internal static string Advice(Exception error)
    {
        return SetupPolicy.Unwrap(error) is SetupAppRunningException ? "Close ShowTempo, then select Retry." : "Select Retry, or open the setup log to review the failed step.";
    }
}

/// <summary>
/// Runs inside the isolated AppDomain; deriving from MarshalByRefObject makes the caller hold a
/// proxy. Percent and phase are written by the install thread through Report and read by the poller
/// through ReadProgress under the same lock.
/// </summary>
public sealed class SetupEngineWorker : MarshalByRefObject
{
    private readonly object progressLock = new object();
    private int percent = 25;
    private string phase = "Starting the Windows installation engine…";
    private void Report(int value, string message) { lock (progressLock) { percent = value; phase = message; } }
    /// <summary>
    /// Progress crosses the domain boundary as a plain string pair, with the percent in invariant
    /// culture.
    /// </summary>
    public string[] ReadProgress() { lock (progressLock) { return new string[] { percent.ToString(System.Globalization.CultureInfo.InvariantCulture), phase }; } }
    /// <summary>
    /// Building and disposing an engine runs the contract and root checks inside this domain. The
    /// worker's assembly identity and path are returned so the caller can confirm which file it
    /// loaded.
    /// </summary>
    public string[] Validate(string executable, string feed, string folder) { using (new SquirrelEngine(executable, feed, folder)) { } return new string[] { Assembly.GetExecutingAssembly().FullName, Path.GetFullPath(Assembly.GetExecutingAssembly().Location) }; }

    public void Install(string executable, string feed, string folder, bool register)
    {
        Report(25, "Starting the Windows installation engine…");
        using (SquirrelEngine engine = new SquirrelEngine(executable, feed, folder))
        {
            // Engine progress is clamped to 0..100 and scaled into 25..88; for example, 50 gives
            // 25 + 3150/100 = 56.
            engine.Install(value => Report(25 + Math.Max(0, Math.Min(100, value)) * 63 / 100, "Installing application files…"));
            if (register) { Report(89, "Registering ShowTempo with Windows…"); engine.Register(); }
        }
    }

    /// <summary>
    /// A null lease keeps the proxy alive until the domain unloads, so a long install cannot
    /// outlast its remoting lifetime.
    /// </summary>
    public override object InitializeLifetimeService() { return null; }
}

internal static class SetupShortcuts
{
    /// <summary>
    /// Builds a shortcut that starts the app through Update.exe with a fixed argument, using the
    /// installed executable as the icon. The COM object is released before Verify reopens the saved
    /// file from disk.
    /// </summary>
    internal static void CreateAndVerify(string destination, string root, string icon)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        object shortcut = new ShellLinkObject();
        try
        {
            IShellLinkW link = (IShellLinkW)shortcut;
            link.SetPath(Path.Combine(root, "Update.exe"));
            link.SetArguments("--processStart ShowTempo.exe");
            link.SetWorkingDirectory(root);
            link.SetDescription("Open ShowTempo");
            link.SetIconLocation(icon, 0);
            link.SetShowCmd(1);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)shortcut).Save(destination, true);
        }
        finally { Marshal.FinalReleaseComObject(shortcut); }
        Verify(destination, root);
    }

    internal static void Verify(string destination, string root)
    {
        // Reloads the shortcut and checks that its target resolves to Update.exe under root and
        // its arguments match exactly. Root is compared as given, so it must be the same full
        // folder used when creating the shortcut.
        if (!File.Exists(destination)) throw new IOException("Windows did not save the ShowTempo shortcut. Retry setup.");
        object shortcut = new ShellLinkObject();
        try
        {
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)shortcut).Load(destination, 0);
            IShellLinkW link = (IShellLinkW)shortcut;
            // The 32768-character buffer leaves room for long paths.
            StringBuilder path = new StringBuilder(32768), arguments = new StringBuilder(1024);
            link.GetPath(path, path.Capacity, IntPtr.Zero, 4);
            link.GetArguments(arguments, arguments.Capacity);
            if (!string.Equals(Path.GetFullPath(path.ToString()), Path.Combine(root, "Update.exe"), StringComparison.OrdinalIgnoreCase) || arguments.ToString() != "--processStart ShowTempo.exe")
                throw new IOException("The ShowTempo shortcut could not be verified. Retry setup.");
        }
        finally { Marshal.FinalReleaseComObject(shortcut); }
    }

    /// <summary>
    /// Both shortcuts use the current user's Desktop and Start Menu Programs folders, not all
    /// users'.
    /// </summary>
    internal static string DesktopLink() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ShowTempo.lnk"); }
    internal static string StartMenuLink() { string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs); return Path.Combine(programs.Length == 0 ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs") : programs, "ShowTempo.lnk"); }
}

internal static class SetupInstall
{
    /// <summary>
    /// Also names the app-&lt;version&gt; folder that Run expects the engine to create.
    /// </summary>
    internal const string VersionText = "1.8.534";
    /// <summary>
    /// The package and engine are checked after extraction against these lowercase hex SHA-256
    /// values, those of the stand-ins that the build embeds from stubs/.
    /// </summary>
    private const string PackageHash = "3b0dc29fb9954524dcf829171d5dc4764c9866d9384ddfa12c913131976a6ac4";
    private const string UpdaterHash = "bbeb34044be38a4acfd646debf4ec6a986cbcccda8fabef3851a28559cd6ae45";
    /// <summary>
    /// The SHA-1, name and byte count go into the RELEASES line for the engine; setup does not
    /// check them itself.
    /// </summary>
    private const string PackageSHA1 = "D1BD29BA2B2AF3F3632D8B90AC8C4F316272C8A2";
    private const string PackageName = "showtempo-" + VersionText + "-full.nupkg";
    private const long PackageBytes = 164499413;

    /// <summary>
    /// Reports whether a file is the embedded engine by hashing it. Missing files and reparse
    /// points return false without being opened.
    /// </summary>
    internal static bool IsPackagedEngine(string file)
    {
        if (!File.Exists(file) || (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) return false;
        using (SHA256 hash = SHA256.Create())
        using (FileStream stream = File.OpenRead(file))
        return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() == UpdaterHash;
    }

    /// <summary>
    /// Copies in 1 MB chunks, writing and hashing each chunk in one pass and reporting cumulative
    /// bytes against the stream length. CreateNew makes an existing destination fail. On a hash
    /// mismatch the written file is left behind for the caller's temp cleanup.
    /// </summary>
    internal static void CopyResource(string name, string destination, string expected, Action<long, long> progress)
    {
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            // A resource name the assembly lacks yields a null stream.
            if (input == null) throw new IOException("The installer is incomplete. Download ShowTempo_Install.exe again.");
            using (SHA256 hash = SHA256.Create())
            using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[1048576];
                long total = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    hash.TransformBlock(buffer, 0, read, buffer, 0);
                    total += read;
                    progress(total, input.Length);
                }
                // The hash is finalized with an empty block before Hash can be read.
                hash.TransformFinalBlock(new byte[0], 0, 0);
                if (BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant() != expected) throw new IOException("The installer failed its integrity check. Download it again.");
            }
        }
    }

    internal static void InstallEngine(string updater, string feed, string folder, Action<int, string> report, bool register)
    {
        AppDomain domain = AppDomain.CreateDomain("ShowTempo.Setup.Engine." + Guid.NewGuid().ToString("N"));
        try
        {
            // The worker is created from this setup executable inside the new domain, and the
            // returned object is a proxy.
            SetupEngineWorker worker = (SetupEngineWorker)domain.CreateInstanceFromAndUnwrap(Assembly.GetExecutingAssembly().Location, typeof(SetupEngineWorker).FullName);
            report(25, "Checking installation engine bindings…");
            string[] inspection = worker.Validate(updater, feed, folder);
            string expectedName = Assembly.GetExecutingAssembly().FullName;
            string expectedPath = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            // The check fails if the new domain resolved the worker to a different assembly
            // identity or file than the running setup.
            if (inspection.Length != 2 || inspection[0] != expectedName || !string.Equals(inspection[1], expectedPath, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Setup could not isolate its installation engine.", new InvalidDataException("Expected worker: " + expectedName + " at " + expectedPath + "; loaded: " + string.Join(" | ", inspection)));
            Directory.CreateDirectory(folder);
            // The engine is copied in, overwriting any existing Update.exe, before the worker runs
            // the install.
            File.Copy(updater, Path.Combine(folder, "Update.exe"), true);
            report(25, "Installing ShowTempo in " + folder);
            Exception failure = null;
            int last = -1;
            string lastMessage = null;
            using (ManualResetEvent completed = new ManualResetEvent(false))
            {
                // Any worker exception is captured for rethrow on this thread, and completion is
                // signaled whether or not the install succeeds.
                Thread thread = new Thread(() => { try { worker.Install(updater, feed, folder, register); } catch (Exception error) { failure = error; } finally { completed.Set(); } });
                thread.IsBackground = true;
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                Action reportFromWorker = () =>
                {
                    string[] status = worker.ReadProgress();
                    int value;
                    // Values at or above 100 are rejected because 100 is reserved for Run's final
                    // report. Only changed values or messages are forwarded.
                    if (status.Length != 2 || !int.TryParse(status[0], out value) || value < 0 || value >= 100) throw new IOException("Windows setup returned invalid progress.");
                    if (value != last || status[1] != lastMessage)
                    {
                        last = value;
                        lastMessage = status[1];
                        report(value, status[1]);
                    }
                };
                // Polls every 80 ms. Even if a poll throws, the finally waits for the worker
                // thread to finish before the domain unload below.
                try { while (!completed.WaitOne(80)) reportFromWorker(); }
                finally { completed.WaitOne(); thread.Join(); }
                // One last read picks up a state set between the final poll and completion, such
                // as the 89 registration step.
                reportFromWorker();
                // Rethrows the worker's exception while keeping its original stack trace.
                if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }
        finally { AppDomain.Unload(domain); }
    }

    internal static void Run(string folder, Action<int, string> report)
    {
        // Both checks run before anything is extracted or written.
        SetupPolicy.ValidateFolder(folder);
        SetupPolicy.RequireAppClosed(folder);
        string root = Path.Combine(Path.GetTempPath(), "ShowTempoSetup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            string feed = Path.Combine(root, "feed");
            string engine = Path.Combine(root, "engine");
            Directory.CreateDirectory(feed);
            Directory.CreateDirectory(engine);
            report(0, "Preparing the verified installation files…");
            // The package fills 0..22; halfway through gives 11. Math.Max(1, total) avoids
            // dividing by zero for an empty stream.
            CopyResource("ShowTempo.Package", Path.Combine(feed, PackageName), PackageHash, (done, total) => report((int)(done * 22 / Math.Max(1, total)), "Preparing installation files · " + (done / 1048576) + " MB"));
            string updater = Path.Combine(engine, "Squirrel.exe");
            // The engine fills 22..25.
            CopyResource("ShowTempo.Updater", updater, UpdaterHash, (done, total) => report(22 + (int)(done * 3 / Math.Max(1, total)), "Checking the Windows update engine…"));
            // Writes the single RELEASES line of uppercase SHA-1, package name and byte count,
            // ending with LF.
            File.WriteAllText(Path.Combine(feed, "RELEASES"), PackageSHA1.ToUpperInvariant() + " " + PackageName + " " + PackageBytes + "\n", new UTF8Encoding(false));
            InstallEngine(updater, feed, folder, report, true);
            string executable = Path.Combine(folder, "app-" + VersionText, "ShowTempo.exe");
            // Success is judged by files on disk: the executable for this exact version and
            // Update.exe.
            if (!File.Exists(executable) || !File.Exists(Path.Combine(folder, "Update.exe"))) throw new IOException("Windows could not verify the installed application. Retry setup.");
            report(92, "Creating your Desktop shortcut…");
            SetupShortcuts.CreateAndVerify(SetupShortcuts.DesktopLink(), folder, executable);
            report(96, "Creating your Start Menu shortcut…");
            SetupShortcuts.CreateAndVerify(SetupShortcuts.StartMenuLink(), folder, executable);
            report(99, "Checking the completed installation…");
            // Both shortcuts are checked again after both exist.
            SetupShortcuts.Verify(SetupShortcuts.DesktopLink(), folder);
            SetupShortcuts.Verify(SetupShortcuts.StartMenuLink(), folder);
        }
        finally { try { Directory.Delete(root, true); } catch { } }
        // Reached only without an exception; failures while deleting the temp folder are ignored.
        report(100, "ShowTempo is installed.");
    }
}

/// <summary>
/// Draws a logo on a 100-unit square grid: a faint ring, three rounded bars of rising height, and a
/// filled triangle.
/// </summary>
internal sealed class ShowTempoMark : Control
{
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The unit comes from the shorter side, so the mark stays square; a 64×48 control gives a
        // unit of 0.48, anchored at the top-left.
        float size = Math.Min(Width, Height), unit = size / 100f;
        using (Pen faint = new Pen(Color.FromArgb(77, 104, 112), unit * 1.2f)) g.DrawEllipse(faint, 3 * unit, 3 * unit, 94 * unit, 94 * unit);
        using (Pen line = new Pen(Color.FromArgb(31, 207, 231), 7 * unit))
        {
            line.StartCap = LineCap.Round;
            line.EndCap = LineCap.Round;
            g.DrawLine(line, 23 * unit, 44 * unit, 23 * unit, 57 * unit);
            g.DrawLine(line, 36 * unit, 35 * unit, 36 * unit, 65 * unit);
            g.DrawLine(line, 49 * unit, 27 * unit, 49 * unit, 74 * unit);
        }
        using (SolidBrush brush = new SolidBrush(Color.FromArgb(31, 207, 231))) g.FillPolygon(brush, new[] { new PointF(61 * unit, 31 * unit), new PointF(85 * unit, 50 * unit), new PointF(61 * unit, 70 * unit) });
    }
}
