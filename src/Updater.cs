using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;

// Updates a release ZIP from the release feed: latest.txt names the newest version, and
// <version>.zip holds that release laid out as Game.Root.
internal static class Updater {
    private const string ReleasesUrl = "https://releases.example/launcher/";
    private static readonly string VersionFile = Path.Combine(Game.Root, "version.txt");

    // Only a release ZIP carries version.txt; a source checkout is built and updated by hand.
    public static bool Available {
        get { return File.Exists(VersionFile); }
    }

    /// <summary>
    /// "check" returns the feed's version when it differs from the installed one, else null.
    /// "install" puts the feed's version over Game.Root and returns it. Failures throw.
    /// </summary>
    public static string Run(string verb) {
        // RELEASES_URL, ending in a slash, points the launcher at another feed, such as a test server.
        var feed = Environment.GetEnvironmentVariable("RELEASES_URL") ?? ReleasesUrl;
        using (var web = new WebClient()) {
            var latest = web.DownloadString(feed + "latest.txt").Trim();
            if (verb == "check") return latest != File.ReadAllText(VersionFile).Trim() ? latest : null;
            var zip = Path.Combine(Path.GetTempPath(), "launcher-" + latest + ".zip");
            web.DownloadFile(feed + latest + ".zip", zip);
            var running = Assembly.GetExecutingAssembly().Location;
            using (var archive = ZipFile.OpenRead(zip)) {
                foreach (var entry in archive.Entries) {
                    var target = Path.Combine(Game.Root, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (entry.Name.Length == 0) continue;
                    // Windows refuses to overwrite the running Launcher.exe but lets it be renamed.
                    if (string.Equals(target, running, StringComparison.OrdinalIgnoreCase)) {
                        File.Delete(target + ".old");
                        File.Move(target, target + ".old");
                    }
                    entry.ExtractToFile(target, true);
                }
            }
            File.Delete(zip);
            File.WriteAllText(VersionFile, latest);
            return latest;
        }
    }
}
