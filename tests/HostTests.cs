/*
 * Tests the update flow against a local release feed, pad input and the fullscreen cap. Serve
 * writes a feed folder with latest.txt and a version ZIP, serves it with Python's http.server on a
 * free loopback port, points RELEASES_URL at it and waits until the port accepts connections; the
 * returned Stopper ends the server when the using block closes. Hold writes button masks into the
 * file named by XINPUT_STANDIN and waits out a few of the form's pad ticks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

// The jobs that talk to hosts outside the launcher: the release server, the pad and the window system.
public class HostTests : FormTest {
    [Fact]
    public void UpdateFindsTheNewVersionAndInstallsItFromTheReleaseServer() {
        Open();
        // FormTest's constructor deletes version.txt, so Updater.Available is false and the UPDATE
        // page says so.
        Assert.Equal("Updates are for the release ZIP; this is a source checkout", Field<Page[]>("pages")[5].Info);
        form.Close();

        File.WriteAllText(Path.Combine(Game.Root, "version.txt"), "1.0");
        // checkUpdates false keeps the form from checking on open, so only the Check row talks to
        // the feed.
        Game.SaveSettings(new Dictionary<string, object> { { "checkUpdates", false } });
        // The release ZIP carries this Launcher.exe, so extraction overwrites it in Game.Root and
        // leaves the .old copy the test deletes at its end.
        var launcher = Path.Combine(Game.Root, "Launcher.exe");
        using (Serve("2.0", launcher)) {
            Open();
            // Up to the tabs, over to UPDATE, Check.
            Key(Keys.Up, Keys.Up, Keys.Right, Keys.Right, Keys.Right, Keys.Right, Keys.Right, Keys.Down, Keys.Enter);
            Until(() => !Field<bool>("updating"));
            // Feed 2.0 against installed 1.0 gives the available notice and keeps 2.0 as pending.
            Assert.Equal("Version 2.0 is available. Choose Install", Field<string>("notice"));
            Assert.Equal("2.0", Field<string>("pending"));

            var boxes = Boxes(DialogResult.OK);
            Key(Keys.Enter);
            // Closing during the install is held off with a notice; the form disposes itself once
            // the update ends.
            form.Close();
            Assert.Equal("Wait for the update to finish", Field<string>("notice"));
            Until(() => form.IsDisposed);
            Assert.StartsWith("Updated to 2.0.", Assert.Single(boxes));
        }
        Assert.Equal("2.0", File.ReadAllText(Path.Combine(Game.Root, "version.txt")));
        Assert.True(File.Exists(Path.Combine(Game.Root, "notes", "2.0.txt")));
        // The new Launcher.exe started in place of this one.
        Until(() => Running(launcher).Length > 0);
        // The started launcher is ended so it does not outlive the test.
        foreach (var id in Running(launcher)) Process.GetProcessById(id).Kill();
        File.Delete(launcher + ".old");
    }

    [Fact]
    public void UpdateCheckSaysWhenCurrentAndShowsAServerError() {
        // Installed and served versions match, so the check reports no update.
        File.WriteAllText(Path.Combine(Game.Root, "version.txt"), "2.0");
        Game.SaveSettings(new Dictionary<string, object> { { "checkUpdates", false } });
        using (Serve("2.0", null)) {
            Open();
            Key(Keys.Up, Keys.Up, Keys.Right, Keys.Right, Keys.Right, Keys.Right, Keys.Right, Keys.Down, Keys.Enter);
            Until(() => !Field<bool>("updating"));
            Assert.Equal("You have the latest version", Field<string>("notice"));
        }
        // The server has stopped by now, so this check fails; its notice must be neither the
        // checking nor the current text, and nothing is pending.
        Key(Keys.Enter);
        Until(() => !Field<bool>("updating"));
        Assert.NotEqual("Checking for updates", Field<string>("notice"));
        Assert.NotEqual("You have the latest version", Field<string>("notice"));
        Assert.Null(Field<string>("pending"));
    }

    [Fact]
    public void PadPressesMoveAndRepeatWhileHeld() {
        var pad = Environment.GetEnvironmentVariable("XINPUT_STANDIN");
        Open();
        form.Activate();
        Until(() => Form.ActiveForm == form);
        try {
            // RB pages right; Down held moves once, then repeats; B goes back to the tabs.
            Hold(pad, 512);
            Until(() => Field<int>("menu") == 1);
            // All buttons are released between presses, so each mask starts as a new press.
            Hold(pad, 0);
            Hold(pad, 2);
            Until(() => Field<int>("row") >= 3);
            Hold(pad, 0);
            Hold(pad, 8192);
            Until(() => !Field<bool>("inPage"));
            Assert.Equal(1, Field<int>("menu"));
        } finally {
            File.Delete(pad);
        }
    }

    [Fact]
    public void FullscreenCapFillsTheMonitorAndComesBack() {
        Open();
        var windowed = form.Bounds;
        // caps[1] is the cap that switches fullscreen; the point 11, 10 inside it is clicked again
        // later in scene units.
        var cap = Field<RectangleF[]>("caps")[1];
        Click(cap.X + 11, cap.Y + 10);
        Until(() => !Field<Timer>("animTimer").Enabled && form.Bounds == Screen.PrimaryScreen.Bounds);
        // The scene is scaled and centred, and a click on its cap lands on it.
        var scale = Field<float>("sceneScale");
        // The 960 by 540 scene fits the client whole: a 2560 by 1080 client gives min(2.67, 2) =
        // 2.
        Assert.Equal(Math.Min(form.ClientSize.Width / 960f, form.ClientSize.Height / 540f), scale);
        // Scene x maps to (width - 960 * scale) / 2 + x * scale; with width 2560 and scale 2 the
        // margin is 320 and x doubles.
        Click((form.ClientSize.Width - 960 * scale) / 2 + (cap.X + 11) * scale, (form.ClientSize.Height - 540 * scale) / 2 + (cap.Y + 10) * scale);
        Until(() => !Field<Timer>("animTimer").Enabled && form.Bounds == windowed);
    }

    // The pad stand-in reads the buttons from the file; a whole file replaces it at once.
    private static void Hold(string pad, int buttons) {
        File.WriteAllText(pad + ".new", buttons.ToString());
        if (File.Exists(pad)) File.Replace(pad + ".new", pad, null);
        else File.Move(pad + ".new", pad);
        // A few of the form's 50 ms pad ticks.
        Wait(200);
    }

    // Python's own web server over a release feed whose latest.txt names version. Its ZIP holds
    // launcher as Launcher.exe, when given, and notes/<version>.txt.
    private static IDisposable Serve(string version, string launcher) {
        var feed = Path.Combine(Path.GetTempPath(), "launcher-tests", "feed");
        // The feed folder is rebuilt each time so no earlier version's files are served.
        if (Directory.Exists(feed)) Directory.Delete(feed, true);
        Directory.CreateDirectory(feed);
        File.WriteAllText(Path.Combine(feed, "latest.txt"), version + "\n");
        using (var zip = ZipFile.Open(Path.Combine(feed, version + ".zip"), ZipArchiveMode.Create)) {
            if (launcher != null) zip.CreateEntryFromFile(launcher, "Launcher.exe");
            using (var notes = new StreamWriter(zip.CreateEntry("notes/" + version + ".txt").Open())) notes.Write("Release " + version);
        }
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The listener only finds a free port; it is stopped so Python can bind that port.
        listener.Stop();
        var server = Process.Start(new ProcessStartInfo(Game.Python, "-m http.server --bind 127.0.0.1 --directory \"" + feed + "\" " + port) { UseShellExecute = false });
        Environment.SetEnvironmentVariable("RELEASES_URL", "http://127.0.0.1:" + port + "/");
        // Requests go out only once the port accepts connections, since the server takes time to
        // start.
        Until(() => {
            try {
                using (new TcpClient("127.0.0.1", port)) return true;
            } catch (SocketException) {
                return false;
            }
        });
        return new Stopper(server);
    }

    private class Stopper : IDisposable {
        private readonly Process server;

        public Stopper(Process server) {
            this.server = server;
        }

        public void Dispose() {
            // Waiting for exit frees the port before the next test.
            server.Kill();
            server.WaitForExit();
        }
    }
}
