/*
 * NUnit tests for the setup program. They drive SetupWindow, SetupPolicy, SetupShortcuts,
 * SetupInstall and SetupDiagnostics directly in the test process, and the self-test in a child
 * mono process. Every test works in fresh GUID-named folders under HOME, so file layouts never
 * collide between tests. The per-user uninstall key is shared, so each test that reads it first
 * sets or clears it. Install tests check the app-VERSION files, Update.exe, the registered
 * InstallLocation and both shortcuts after each run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using NUnit.Framework;

/// <summary>
/// Run under a fresh temporary HOME, so the Desktop, Start Menu, local app data and Mono's HKCU
/// they touch are the test run's own.
/// </summary>
public class SetupTests {
    /// <summary>
    /// The same key the engine's CreateUninstallerRegistryEntry writes, with applicationName
    /// "showtempo"; the window and InstallLocation read it.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\showtempo";

    /// <summary>
    /// Only builds a unique path under HOME; callers create the folder themselves when they need it
    /// to exist.
    /// </summary>
    static string NewFolder() { return Path.Combine(Environment.GetEnvironmentVariable("HOME"), Guid.NewGuid().ToString("N")); }

    /// <summary>
    /// A folder laid out as an install of the given version: Update.exe and app-VERSION/ShowTempo.exe.
    /// </summary>
    static string Installed(string version) {
        // The folder ends in ShowTempo, so it matches the name that NormalizeFolder appends to a
        // parent folder.
        string folder = Path.Combine(NewFolder(), "ShowTempo");
        Directory.CreateDirectory(Path.Combine(folder, "app-" + version));
        File.WriteAllText(Path.Combine(folder, "Update.exe"), "");
        File.WriteAllText(Path.Combine(folder, "app-" + version, "ShowTempo.exe"), "");
        return folder;
    }

    /// <summary>
    /// Reads a private instance field of the window by name. If the field is renamed, GetField
    /// returns null and the test fails with a NullReferenceException rather than an assertion.
    /// </summary>
    static T Part<T>(SetupWindow window, string name) { return (T)typeof(SetupWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window); }

    /// <summary>
    /// Yields null both when the key is absent and when InstallLocation is missing or not a string.
    /// </summary>
    static string InstallLocation() { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey)) return key == null ? null : key.GetValue("InstallLocation") as string; }

    [Test]
    public void SelfTestExitsZero() {
        // The assembly path is quoted so that a temporary HOME containing spaces still reaches
        // mono as one argument.
        using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(SetupPolicy).Assembly.Location + "\" --self-test") { UseShellExecute = false })) {
            process.WaitForExit();
            Assert.AreEqual(0, process.ExitCode);
        }
    }

    [Test]
    public void WindowOpensReadyToInstall() {
        // Passing false makes the delete a no-op when the key is absent. This clears a
        // registration left by an earlier test, so the window sees a first install.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        using (SetupWindow window = new SetupWindow()) {
            Assert.AreEqual("Install ShowTempo", Part<Label>(window, "heading").Text);
            Assert.AreEqual(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "showtempo"), Part<TextBox>(window, "folder").Text);
            Assert.IsTrue(Part<Button>(window, "primary").Enabled);
        }
    }

    /// <summary>
    /// The installer ships 1.8.534 (see RunInstallsThenRepairs). An equal registered version means
    /// repair, a lower one means update, and a higher one leaves the primary button disabled.
    /// </summary>
    [TestCase("1.8.534", "Repair ShowTempo", true)]
    [TestCase("1.8.500", "Update ShowTempo", true)]
    [TestCase("9.0.0", "A newer ShowTempo is installed", false)]
    public void WindowFollowsTheRegisteredFolder(string version, string heading, bool canStart) {
        string folder = Installed(version);
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) key.SetValue("InstallLocation", folder);
        using (SetupWindow window = new SetupWindow()) {
            Assert.AreEqual(heading, Part<Label>(window, "heading").Text);
            Assert.AreEqual(folder, Part<TextBox>(window, "folder").Text);
            // A registered install pins the folder, so both typing and browsing are locked.
            Assert.IsTrue(Part<TextBox>(window, "folder").ReadOnly);
            Assert.IsFalse(Part<Button>(window, "browse").Enabled);
            Assert.AreEqual(canStart, Part<Button>(window, "primary").Enabled);
        }
    }

    [Test]
    public void FolderRulesRefuseWhatInstallCannotUse() {
        Assert.AreEqual("Choose an installation folder.", Assert.Throws<IOException>(() => SetupPolicy.NormalizeFolder(" ")).Message);
        StringAssert.StartsWith("Enter a full installation folder path", Assert.Throws<IOException>(() => SetupPolicy.NormalizeFolder("Apps/ShowTempo")).Message);
        string parent = NewFolder();
        // A parent folder, here with a trailing slash, gets ShowTempo appended rather than being
        // used as the install folder itself.
        Assert.AreEqual(Path.Combine(parent, "ShowTempo"), SetupPolicy.NormalizeFolder(parent + "/"));
        string root = Path.GetPathRoot(parent);
        // A drive root is treated the same way: the result is root/ShowTempo.
        Assert.AreEqual(Path.Combine(root, "ShowTempo"), SetupPolicy.NormalizeFolder(root));
        Directory.CreateDirectory(parent);
        File.WriteAllText(Path.Combine(parent, "notes.txt"), "");
        StringAssert.StartsWith("This folder contains other files.", Assert.Throws<IOException>(() => SetupPolicy.ValidateFolder(parent)).Message);
    }

    [Test]
    public void ShortcutsReadBackTheirTarget() {
        string root = NewFolder(), icon = Path.Combine(root, "app-1.8.534", "ShowTempo.exe");
        SetupShortcuts.CreateAndVerify(SetupShortcuts.DesktopLink(), root, icon);
        SetupShortcuts.CreateAndVerify(SetupShortcuts.StartMenuLink(), root, icon);
        SetupShortcuts.Verify(SetupShortcuts.DesktopLink(), root);
        SetupShortcuts.Verify(SetupShortcuts.StartMenuLink(), root);
        // A link that exists but points at another root fails verification, while a missing link
        // file fails with the save message.
        StringAssert.Contains("could not be verified", Assert.Throws<IOException>(() => SetupShortcuts.Verify(SetupShortcuts.DesktopLink(), NewFolder())).Message);
        StringAssert.Contains("did not save", Assert.Throws<IOException>(() => SetupShortcuts.Verify(Path.Combine(root, "missing.lnk"), root)).Message);
    }

    [Test]
    public void RunInstallsThenRepairs() {
        string folder = Path.Combine(NewFolder(), "ShowTempo");
        // The second pass runs over the first pass's install and must still succeed and leave
        // everything in place.
        for (int run = 0; run < 2; run++) {
            // Starting at -1 means the assertion on 100 also proves that progress was reported at
            // all.
            int last = -1;
            string message = null;
            SetupInstall.Run(folder, (value, text) => { last = value; message = text; });
            Assert.AreEqual(100, last);
            Assert.AreEqual("ShowTempo is installed.", message);
            Assert.IsTrue(File.Exists(Path.Combine(folder, "app-1.8.534", "ShowTempo.exe")));
            Assert.IsTrue(SetupInstall.IsPackagedEngine(Path.Combine(folder, "Update.exe")));
            Assert.AreEqual(folder, InstallLocation());
            SetupShortcuts.Verify(SetupShortcuts.DesktopLink(), folder);
            SetupShortcuts.Verify(SetupShortcuts.StartMenuLink(), folder);
        }
    }

    [Test]
    public void RunUpdatesAnOlderInstall() {
        string folder = Installed("1.8.500");
        SetupInstall.Run(folder, (value, text) => { });
        Assert.AreEqual(new Version("1.8.534"), SetupPolicy.InstalledVersion(folder));
        Assert.IsTrue(File.Exists(Path.Combine(folder, "app-1.8.534", "ShowTempo.exe")));
    }

    [Test]
    public void RunStopsOnWhatItCannotTrust() {
        string taken = NewFolder();
        Directory.CreateDirectory(taken);
        File.WriteAllText(Path.Combine(taken, "notes.txt"), "");
        // The reporter fails the test on any progress, so refusal must come before the first step,
        // and the next line checks that the folder was left untouched.
        StringAssert.StartsWith("This folder contains other files.", Assert.Throws<IOException>(() => SetupInstall.Run(taken, (value, text) => Assert.Fail("reported " + text))).Message);
        CollectionAssert.AreEqual(new[] { Path.Combine(taken, "notes.txt") }, Directory.GetFileSystemEntries(taken));

        string scratch = NewFolder();
        Directory.CreateDirectory(scratch);
        // The packaged resource does not match the digest passed here, so the copy is refused. The
        // same call with a resource name that does not exist reports an incomplete installer
        // instead.
        StringAssert.Contains("integrity check", Assert.Throws<IOException>(() => SetupInstall.CopyResource("ShowTempo.Package", Path.Combine(scratch, "package"), new string('0', 64), (done, total) => { })).Message);
        StringAssert.Contains("installer is incomplete", Assert.Throws<IOException>(() => SetupInstall.CopyResource("ShowTempo.Missing", Path.Combine(scratch, "missing"), new string('0', 64), (done, total) => { })).Message);
        // The test assembly is offered as the engine; the UpdateManager it holds lacks what setup
        // binds to.
        StringAssert.Contains("engine is incompatible", Assert.Throws<IOException>(() => SetupInstall.InstallEngine(typeof(SetupTests).Assembly.Location, scratch, Path.Combine(scratch, "ShowTempo"), (value, text) => { }, true)).Message);
    }

    [Test]
    public void FailureLogNamesTheFailedStep() {
        string parent = NewFolder(), stage = null;
        Directory.CreateDirectory(parent);
        // A file where the install folder should go lets validation pass and the install fail.
        File.WriteAllText(Path.Combine(parent, "ShowTempo"), "");
        IOException error = Assert.Throws<IOException>(() => SetupInstall.Run(Path.Combine(parent, "ShowTempo"), (value, text) => stage = text));
        // Write returns the path of the log it wrote; the log must name the last reported step on
        // its own line.
        StringAssert.Contains("Step: " + stage + "\r\n", File.ReadAllText(SetupDiagnostics.Write(error, stage, 25)));
        // The engine bindings check is the last step reported before the install fails on the file
        // blocking the install folder.
        Assert.AreEqual("Checking installation engine bindings…", stage);
    }
}

namespace Squirrel {
    /// <summary>
    /// An engine type with the constructor setup requires but without FullInstall.
    /// </summary>
    public sealed class UpdateManager : IDisposable {
        /// <summary>
        /// The last parameter is IDisposable rather than the engine's IPackageSource.
        /// </summary>
        public UpdateManager(string feed, string applicationName, string rootDirectory, IDisposable source) { }
        public void Dispose() { }
    }
}
