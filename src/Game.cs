using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// The installation beside Launcher.exe: its folders, the settings file it shares with the tools and
// the game, and the Python tools that build the game and import discs.
internal static class Game {
    // The assembly's own folder, not the working folder, so a launcher started from a shortcut or
    // by a dropped ISO still finds its files.
    public static readonly string Root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    public static readonly string Runner = Path.Combine(Root, "Game.exe");

    public static string Private(string name) {
        var folder = Path.Combine(Root, "private");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }

    public static Dictionary<string, object> LoadSettings() {
        // A missing, unreadable or damaged file starts from the defaults.
        try {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Private("settings.json")))
                ?? new Dictionary<string, object>();
        } catch (Exception) {
            return new Dictionary<string, object>();
        }
    }

    public static void SaveSettings(Dictionary<string, object> settings) {
        File.WriteAllText(Private("settings.json"), new JavaScriptSerializer().Serialize(settings));
    }

    // A value saved with another type, by hand or by an older version, counts as not saved.
    public static int Int(Dictionary<string, object> s, string key, int fallback) {
        object v;
        return s.TryGetValue(key, out v) && v is int ? (int)v : fallback;
    }

    public static bool Bool(Dictionary<string, object> s, string key, bool fallback) {
        object v;
        return s.TryGetValue(key, out v) && v is bool ? (bool)v : fallback;
    }

    public static string Str(Dictionary<string, object> s, string key, string fallback) {
        object v;
        return s.TryGetValue(key, out v) && v is string ? (string)v : fallback;
    }

    public static string ScreenShape(Dictionary<string, object> s) {
        // Settings from before the screen row saved only the widescreen flag.
        return Str(s, "screen", Bool(s, "widescreen", true) ? "16:9" : "4:3");
    }

    public static string UltrawideShape() {
        // The monitor's own shape, in lowest terms, when it lies between 16:9 and 32:9.
        var b = Screen.PrimaryScreen.Bounds;
        if (b.Width * 9 <= b.Height * 16 || b.Width * 9 >= b.Height * 32) return "21:9";
        int a = b.Width, c = b.Height;
        while (c != 0) { var t = a % c; a = c; c = t; }
        return b.Width / a + ":" + b.Height / a;
    }

    public static bool IsIso(string path) {
        var ext = Path.GetExtension(path ?? "").ToLowerInvariant();
        return (ext == ".iso" || ext == ".xiso") && File.Exists(path);
    }

    public static string Jukebox() {
        return Path.Combine(Root, "jukebox");
    }

    public static string Python {
        get {
            var folders = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
            // Windows allows quoted PATH entries, which Path.Combine refuses.
            return folders.SelectMany(f => new[] { "python.exe", "python3", "python" }.Select(n => Path.Combine(f.Trim('"'), n))).FirstOrDefault(File.Exists);
        }
    }

    public static Process StartPython(string script, string args, Action<string> onLine) {
        // -u keeps Python from buffering, so each progress line arrives as it is printed.
        var process = new Process {
            StartInfo = new ProcessStartInfo(Python, "-u \"" + Path.Combine(Root, script.Replace('\\', Path.DirectorySeparatorChar)) + "\" " + args) {
                WorkingDirectory = Root, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            }
        };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public static string RedactPrivate(string path) {
        // A log's path is often pasted into a bug report; the profile folder carries the user's name.
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd(Path.DirectorySeparatorChar);
        return profile.Length > 0 && path.StartsWith(profile + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? "%USERPROFILE%" + path.Substring(profile.Length) : path;
    }
}
