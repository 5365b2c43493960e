/*
 * Checks the launcher's base rules on a real LauncherForm: value rows survive a close and reopen,
 * the Defaults row resets only its own page, keys and clicks move between tabs, rows and values,
 * Game's typed reads fall back on wrong types, and a failed startup update check stays silent. The
 * form tests call the private key and mouse handlers and read private fields such as menu, row and
 * inPage through FormTest's reflection helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

// The rules every job rests on: saved settings, the Defaults row, moving about, Game's reads.
public class FormRulesTests : FormTest {
    [Fact]
    public void EveryChangedRowIsSavedOnCloseAndReadBackByTheNextLauncher() {
        Open();
        // Each value row goes one step past its default, wrapping, so every one differs from it:
        // Default 2 of 3 names gives Index (2 + 1) % 3 = 0.
        foreach (var row in Field<Page[]>("pages").SelectMany(p => p.Rows).Where(r => r.Names != null))
            row.Index = (row.Default + 1) % row.Names.Length;
        var saved = form.Settings();
        form.Close();

        // A second form must report the same settings, so every changed value was written on close
        // and read back.
        Open();
        Assert.Equal(saved, form.Settings());
    }

    [Fact]
    public void DefaultsRestoresOnlyItsOwnPage() {
        Open();
        // From the Disc 2 ISO row: up to the tabs, over to VIDEO, into its first row.
        Key(Keys.Up, Keys.Up, Keys.Right, Keys.Down, Keys.Right);
        var video = Field<Page[]>("pages")[1].Rows;
        // The last Right of the sequence stepped VIDEO's first row off its default.
        Assert.NotEqual(video[0].Default, video[0].Index);
        // E E pages right from VIDEO to GAMEPLAY, Right changes that page's first row, and Q Q
        // pages back, leaving a change on another page for the last assert.
        Key(Keys.E, Keys.E, Keys.Right, Keys.Q, Keys.Q);
        var gameplay = Field<Page[]>("pages")[3].Rows;
        Assert.Equal(1, gameplay[0].Index);

        // Twelve Downs bring the cursor to the row whose Action the next assert checks is default.
        for (int i = 0; i < 12; i++) Key(Keys.Down);
        Key(Keys.Enter);
        Assert.Equal("default", video[Field<int>("row")].Action);
        Assert.All(video.Where(r => r.Names != null), r => Assert.Equal(r.Default, r.Index));
        // GAMEPLAY keeps its changed value, so Defaults touched only VIDEO.
        Assert.Equal(1, gameplay[0].Index);
    }

    [Fact]
    public void KeysMoveBetweenTabsPagesRowsAndValues() {
        Open();
        Assert.Equal(1, Field<int>("row"));
        Key(Keys.Up, Keys.Up);
        Assert.False(Field<bool>("inPage"));
        // On the tab strip Left and Right change page; inside a page they change the value.
        Key(Keys.Right, Keys.Right);
        Assert.Equal(2, Field<int>("menu"));
        Key(Keys.Down, Keys.Down, Keys.Right);
        Assert.True(Field<bool>("inPage"));
        Assert.Equal(3, Field<Page[]>("pages")[2].Rows[1].Index);
        // Four Page Downs from page 2 end on page 5, the last, with the row reset to 0.
        Key(Keys.Next, Keys.Next, Keys.Next, Keys.Next);
        Assert.Equal(5, Field<int>("menu"));
        Assert.Equal(0, Field<int>("row"));
        Key(Keys.Down, Keys.Down, Keys.Down);
        Assert.Equal(2, Field<int>("row"));
        // The first Escape leaves the page for the tabs; the second closes the form.
        Key(Keys.Escape);
        Assert.False(Field<bool>("inPage"));
        Key(Keys.Escape);
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void ClicksPickTabsAndRowsAndStepValuesBySide() {
        Open();
        // The AUDIO tab, then its Hit Voices row: the value's right half steps up, its left half down.
        var tabs = Field<System.Drawing.RectangleF[]>("tabs");
        // Five pixels inside the tab's box picks the tab but leaves focus on the tab strip.
        Click(tabs[2].X + 5, tabs[2].Y + 5);
        Assert.Equal(2, Field<int>("menu"));
        Assert.False(Field<bool>("inPage"));
        // y = 100 + 36 + 18 = 154 picks row 1 and enters the page, as the asserts check.
        Click(100, 100 + 36 + 18);
        Assert.True(Field<bool>("inPage"));
        Assert.Equal(1, Field<int>("row"));
        var hitVoices = Field<Page[]>("pages")[2].Rows[1];
        form.Refresh();
        var value = Field<System.Drawing.RectangleF[]>("values")[1];
        Click(value.Right - 3, value.Y + 18);
        Assert.Equal(3, hitVoices.Index);
        // The box is read again after a repaint, since the stepped value may have moved it.
        form.Refresh();
        value = Field<System.Drawing.RectangleF[]>("values")[1];
        Click(value.X + 3, value.Y + 18);
        Assert.Equal(2, hitVoices.Index);
        // A right click anywhere leaves the page.
        Click(300, 300, MouseButtons.Right);
        Assert.False(Field<bool>("inPage"));
    }

    [Fact]
    public void TypedReadsFallBackOnMissingOrWrongValues() {
        var s = new Dictionary<string, object> { { "height", "1080" }, { "msaa", 4 }, { "smaa", 1 }, { "vrr", true }, { "sharpen", 2 }, { "lighting", "per-pixel" } };
        // "1080" is a string, so the int read gives its fallback; likewise smaa's 1 is no bool and
        // sharpen's 2 no string.
        Assert.Equal(720, Game.Int(s, "height", 720));
        Assert.Equal(4, Game.Int(s, "msaa", 8));
        Assert.True(Game.Bool(s, "smaa", true));
        Assert.True(Game.Bool(s, "vrr", false));
        Assert.Equal("off", Game.Str(s, "sharpen", "off"));
        Assert.Equal("per-pixel", Game.Str(s, "lighting", "original"));

        // Without a saved screen, the older widescreen flag chooses.
        Assert.Equal("16:9", Game.ScreenShape(new Dictionary<string, object>()));
        Assert.Equal("4:3", Game.ScreenShape(new Dictionary<string, object> { { "widescreen", false } }));
        // A saved screen outranks the widescreen flag.
        Assert.Equal("32:9", Game.ScreenShape(new Dictionary<string, object> { { "widescreen", false }, { "screen", "32:9" } }));

        var iso = Iso("disc", "x");
        // IsIso lowercases the extension, so .XISO counts; .bin, a missing file and null do not.
        var upper = Path.ChangeExtension(iso, ".XISO");
        var other = Path.ChangeExtension(iso, ".bin");
        File.Copy(iso, upper, true);
        File.Copy(iso, other, true);
        Assert.True(Game.IsIso(iso));
        Assert.True(Game.IsIso(upper));
        Assert.False(Game.IsIso(other));
        Assert.False(Game.IsIso(Path.Combine(Game.Root, "missing.iso")));
        Assert.False(Game.IsIso(null));

        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Only a path under the profile folder is rewritten; the part after the profile is kept as
        // it was.
        Assert.Equal(Path.Combine("%USERPROFILE%", "private", "build.log"), Game.RedactPrivate(Path.Combine(profile, "private", "build.log")));
        Assert.Equal("/elsewhere/build.log", Game.RedactPrivate("/elsewhere/build.log"));
    }

    [Fact]
    public void StartUpCheckThatFailsStaysQuiet() {
        // version.txt makes Updater.Available true, so opening the form starts the update check.
        File.WriteAllText(Path.Combine(Game.Root, "version.txt"), "1.0");
        // A server that hangs up on the check.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        Environment.SetEnvironmentVariable("RELEASES_URL", "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/");
        Open();
        Until(() => server.Pending());
        // Accepting and closing at once gives the check a dropped connection instead of a reply.
        server.AcceptTcpClient().Close();
        Until(() => !Field<bool>("updating"));
        // After the failure neither a notice nor a pending version is set.
        Assert.Null(Field<string>("notice"));
        Assert.Null(Field<string>("pending"));
        server.Stop();
    }
}
