/*
 * Tests the jobs that run the Python tools, the built game and its editors through the form as a
 * user would: a disc given on open, dropped or chosen in the file dialog, then Enter on a row.
 * Images come from Iso, whose title decides how the tools treat them. Boxes and Choose are set up
 * before the step that shows their dialog, since the dialog holds the thread until their timers
 * answer it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The jobs that start the Python tools, the built game and its editors, as a user runs them.
public class JobTests : FormTest {
    /// <summary>
    /// The title that makes an image a Disc 2 the build accepts.
    /// </summary>
    private const string Disc2 = "DOA2 ULTIMATE DISC 2";

    [Fact]
    public void DiscOnTheCommandLineIsBuiltWithProgressAndLog() {
        // A disc given to the constructor starts its build on open.
        Open(Iso("disc2", Disc2));
        Until(() => (Field<string>("notice") ?? "").Contains("Compiling"));
        Until(() => Field<Process>("build") == null);
        Assert.StartsWith("Build complete", Field<string>("notice"));
        Assert.True(Field<bool>("built"));
        Assert.Contains("Built Game.exe", File.ReadAllText(Game.Private("build.log")));
    }

    [Fact]
    public void EmptyImageFailsTheBuildWithItsLastLinesAndLogPath() {
        var boxes = Boxes(DialogResult.OK);
        // An empty title gives an empty file, which the build rejects.
        Open(Iso("empty", ""));
        Until(() => boxes.Count == 1);
        Assert.Equal("Build failed; see private\\build.log", Field<string>("notice"));
        Assert.Contains("is empty", boxes[0]);
        // The box ends with the log path, its profile folder redacted.
        Assert.EndsWith("Full output: " + Game.RedactPrivate(Game.Private("build.log")), boxes[0]);
        Assert.False(Field<bool>("built"));
    }

    [Fact]
    public void DroppedDiscIsImportedWhenKnownAndBuiltOtherwise() {
        Open();
        // A known soundtrack disc is imported into the jukebox folder under its own name.
        Drop(Iso("doaxbv", "Xtreme Beach Volleyball"));
        Until(() => Field<string>("notice") == "Imported. Open JUKEBOX in the game's main menu");
        Assert.True(File.Exists(Path.Combine(Game.Jukebox(), "doaxbv", "tracks.txt")));

        var disc2 = Iso("disc2", Disc2);
        Drop(disc2);
        // Any other disc, here Disc 2, starts a build of the dropped path instead.
        Until(() => Field<Process>("build") != null);
        Assert.Equal("build", Field<string>("task"));
        Assert.Equal(disc2, Field<string>("gameSource"));
    }

    [Fact]
    public void ImportDiscAddsItsSoundtrackAndDoa4VoicesTurnHitVoicesOn() {
        Open();
        var hitVoices = Field<Page[]>("pages")[2].Rows[1];
        // Hit Voices is switched off first so the import's change to 2 shows.
        hitVoices.Index = 0;
        Choose(Iso("doa4", "Dead or Alive 4"));
        // From the Disc 2 ISO row: up to the tabs, over to JUKEBOX, Import Disc.
        Key(Keys.Up, Keys.Up, Keys.Right, Keys.Right, Keys.Right, Keys.Right, Keys.Down, Keys.Enter);
        Until(() => Field<string>("notice") == "Voices imported. Choose Edit Voices to customize your clips");
        Assert.Equal("In the Jukebox: DOA2U, DOA4. Import another disc to add it", Field<Page[]>("pages")[4].Info);
        Assert.True(File.Exists(Path.Combine(Game.Root, "voices", "doa4", "voices.txt")));
        Assert.Equal(2, hitVoices.Index);
        // The import saves the voice settings at once, read back here from the file.
        Assert.Equal("normal", Game.LoadSettings()["hitVoiceVolume"]);
        Assert.Equal(true, Game.LoadSettings()["hitVoices"]);

        // A disc of another title is refused with a notice naming the titles the import accepts.
        Choose(Iso("other", "ANOTHER GAME"));
        Key(Keys.E, Keys.E, Keys.Enter);
        Until(() => Field<string>("notice") == "Choose a Dead or Alive 3, 4 or Xtreme Beach Volleyball disc to import.");
    }

    [Fact]
    public void VoiceImportFromAnotherDiscFailsWithTheBoxAndItsLog() {
        var boxes = Boxes(DialogResult.OK);
        Open();
        Choose(Iso("doa3", "Dead or Alive 3"));
        // AUDIO's Import DOA4 Voices row.
        Key(Keys.Up, Keys.Up, Keys.Right, Keys.Right, Keys.Down, Keys.Down, Keys.Down, Keys.Enter);
        // The tool fails on this image; its message reaches both the box and the log.
        Until(() => boxes.Count == 1);
        Assert.Equal("Voice import failed; see private\\voice-import.log", Field<string>("notice"));
        Assert.Contains("no DOA4 voices", File.ReadAllText(Game.Private("voice-import.log")));
        Assert.Contains("no DOA4 voices", boxes[0]);
        Assert.False(File.Exists(Path.Combine(Game.Root, "voices", "doa4", "voices.txt")));
    }

    [Fact]
    public void StartGameWantsABuildFirstThenProgramStartsTheGame() {
        Open();
        // Up reaches Start Game on row 0; refused, the form moves back to the Disc 2 ISO row.
        Key(Keys.Up, Keys.Enter);
        Assert.Equal("Build the game first", Field<string>("notice"));
        Assert.Equal(1, Field<int>("row"));
        // The Disc 2 ISO row builds the chosen disc.
        Choose(Iso("disc2", Disc2));
        Key(Keys.Enter);
        Until(() => Field<bool>("built") && Field<Process>("build") == null);
        // This form is closed before Main opens its own.
        form.Close();

        // Program opens the launcher; Start Game closes it, and Program starts the game.
        var started = new Timer { Interval = 100 };
        // The timer ticks inside Main's message loop, takes the form Main shows as the test's
        // form, and presses Enter on it once visible.
        started.Tick += (_, __) => {
            form = Application.OpenForms.OfType<LauncherForm>().FirstOrDefault();
            if (form == null || !form.Visible) return;
            started.Stop();
            Key(Keys.Enter);
        };
        started.Start();
        // Main blocks in Application.Run until that Enter closes the form, then starts Game.exe
        // because the form's Tag is play.
        typeof(LauncherForm).Assembly.GetType("Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
        Until(() => StandInLog().Contains("Game.exe"));
        Assert.True(File.Exists(Game.Private("settings.json")));
    }

    [Fact]
    public void EditorsWantABuildAndThenStart() {
        Open();
        // AUDIO's Edit Voices, then JUKEBOX's Edit Tracks.
        Key(Keys.Up, Keys.Up, Keys.Right, Keys.Right, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Enter);
        Assert.Equal("Build the game to get the Voice Editor", Field<string>("notice"));
        Key(Keys.E, Keys.E, Keys.Down, Keys.Enter);
        // There is no Explorer here to show the folder, so the form names it.
        Assert.Equal("Open " + Game.Jukebox() + " to rename tracks", Field<string>("notice"));
        form.Close();

        Open(Iso("disc2", Disc2));
        Until(() => Field<bool>("built") && Field<Process>("build") == null);
        // With the game built, each editor row starts its editor; StandInLog shows both names.
        Key(Keys.E, Keys.E, Keys.Down, Keys.Down, Keys.Down, Keys.Enter, Keys.E, Keys.E, Keys.Down, Keys.Enter);
        Until(() => StandInLog().Contains("VoiceEditor.exe") && StandInLog().Contains("JukeboxEditor.exe"));
    }

    [Fact]
    public void ClosingDuringABuildAsksAndYesEndsItsWholeTree() {
        // The first close is answered No, every later one Yes.
        var boxes = Boxes(DialogResult.No, DialogResult.Yes);
        var disc2 = Iso("disc2", Disc2);
        Open(disc2);
        // The build and the step it runs.
        Until(() => Running(disc2).Length == 2);
        form.Close();
        Assert.Equal(new[] { "Stop the build?" }, boxes);
        Assert.False(form.IsDisposed);
        form.Close();
        Assert.True(form.IsDisposed);
        // The step's child would sleep on for most of half a second had only the build ended.
        Wait(200);
        Assert.Empty(Running(disc2));
        // Settings are saved on this close too.
        Assert.True(File.Exists(Game.Private("settings.json")));
    }

    [Fact]
    public void WithoutPythonTheBuildAsksForItAndStartsNothing() {
        var boxes = Boxes(DialogResult.OK);
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH holds only the tools folder, so Game.Python finds no interpreter there.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Game.Root, "tools"));
        try {
            Open(Iso("disc2", Disc2));
        } finally {
            Environment.SetEnvironmentVariable("PATH", path);
        }
        // The box is shown and answered while Open runs.
        Assert.StartsWith("Install Python", Assert.Single(boxes));
        Assert.Null(Field<Process>("build"));
    }
}
