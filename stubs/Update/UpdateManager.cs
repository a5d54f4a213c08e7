/*
 * Stand-in for the update engine that setup embeds and installs as Update.exe; the real engine
 * can't be had here. It holds only what setup's SquirrelEngine binds to by reflection, and the
 * --processStart command that the shortcuts and the Finish button run. FullInstall extracts the
 * package named in the feed's RELEASES into RootAppDirectory/app-<version>;
 * CreateUninstallerRegistryEntry writes the per-user uninstall key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Squirrel
{
    /// <summary>
    /// Where packages come from; setup passes null, and the feed folder is read directly.
    /// </summary>
    public interface IPackageSource { }

    public sealed class UpdateManager : IDisposable
    {
        private readonly string feed, applicationName;

        public UpdateManager(string feed, string applicationName, string rootDirectory, IPackageSource source)
        {
            this.feed = feed;
            this.applicationName = applicationName;
            RootAppDirectory = Path.Combine(rootDirectory, applicationName);
        }

        public string RootAppDirectory { get; private set; }

        /// <summary>
        /// Extracts the lib/&lt;framework&gt;/ files of the package that RELEASES names into
        /// app-&lt;version&gt;, taking the version from the package name, and reports 0..100.
        /// </summary>
        public Task FullInstall(bool silentInstall, Action<int> progress)
        {
            return Task.Run(() =>
            {
                progress(0);
                string package = File.ReadAllText(Path.Combine(feed, "RELEASES")).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[1];
                string version = Regex.Match(package, @"-([0-9.]+)-full\.nupkg$").Groups[1].Value;
                string target = Path.Combine(RootAppDirectory, "app-" + version);
                using (ZipArchive archive = ZipFile.OpenRead(Path.Combine(feed, package)))
                {
                    ZipArchiveEntry[] files = archive.Entries.Where(e => Regex.IsMatch(e.FullName, @"^lib/[^/]+/.+[^/]$")).ToArray();
                    for (int i = 0; i < files.Length; i++)
                    {
                        string file = Path.Combine(target, Regex.Replace(files[i].FullName, @"^lib/[^/]+/", ""));
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        files[i].ExtractToFile(file, true);
                        progress((i + 1) * 100 / files.Length);
                    }
                }
            });
        }

        public Task<RegistryKey> CreateUninstallerRegistryEntry()
        {
            return Task.Run(() =>
            {
                RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + applicationName);
                key.SetValue("DisplayName", "ShowTempo");
                key.SetValue("DisplayVersion", LatestApp(RootAppDirectory).Substring(4));
                key.SetValue("InstallLocation", RootAppDirectory);
                return key;
            });
        }

        public void Dispose() { }

        /// <summary>
        /// The name of the app-* folder with the highest version.
        /// </summary>
        private static string LatestApp(string root)
        {
            return Directory.GetDirectories(root, "app-*").Select(Path.GetFileName).OrderByDescending(name => { Version parsed; return Version.TryParse(name.Substring(4), out parsed) ? parsed : new Version(); }).First();
        }

        /// <summary>
        /// --processStart NAME starts NAME from the highest app-* folder beside this engine, with
        /// that folder as its working directory.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length != 2 || args[0] != "--processStart") return 1;
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string folder = Path.Combine(root, LatestApp(root));
            Process.Start(new ProcessStartInfo(Path.Combine(folder, args[1])) { UseShellExecute = false, WorkingDirectory = folder });
            return 0;
        }
    }
}
