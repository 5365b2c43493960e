/*
 * Runs the borderless launcher. It loads saved settings into selectable rows grouped into pages,
 * paints the whole scene onto a 960x540 canvas, and turns keyboard, mouse and gamepad input into
 * page, row and value changes through Press, Accept and the click handlers. Action rows start work
 * elsewhere. Python build, import and detect scripts run as child processes whose output lines
 * collect in a locked list, and a half-second timer turns that list into the notice line. Update
 * checks run on a background thread and report back through BeginInvoke. The build, detecting and
 * installing flags are checked before each such task starts. Settings are written back from the
 * rows when a build starts, when a voice import switches voices on and when the form closes.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// The launcher is one scene merged in code: the background, text, and the
// build log all draw onto a 960x540 game-coordinate canvas. Fullscreen maps
// that canvas into the monitor once and never resizes it.
internal class LauncherForm : Form {
    /// <summary>
    /// Indexes into the pages array built in the constructor, whose order is GAME, VIDEO, AUDIO,
    /// GAMEPLAY, JUKEBOX, UPDATE; reordering the pages means changing these too.
    /// </summary>
    private const int GamePage = 0;
    private const int AudioPage = 2;
    private const int JukeboxPage = 4;
    private const int UpdatePage = 5;
    private const string DiscordUrl = "https://discord.example/launcher";
    /// <summary>
    /// Used only by MoveWindowNoCopy; its bool result is ignored.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

    // The resize backdrop uses the same pixels from the first frame: no
    // invalidation, stretching, or repainting while the border moves.
    private void MoveWindowNoCopy(Rectangle r) {
        // Bounds and Screen bounds are screen coordinates, which is what SetWindowPos expects; the
        // flag mask is passed as one value and the insert-after handle is zero.
        SetWindowPos(Handle, IntPtr.Zero, r.X, r.Y, r.Width, r.Height, 0x0004 | 0x0010 | 0x0100 | 0x0200);
    }
    /// <summary>
    /// Every layout constant below is in canvas pixels, before any fullscreen scale is applied.
    /// </summary>
    private const int W = 960;
    private const int H = 540;
    /// <summary>
    /// TopH is the top bar, the only area that starts a window drag; Side is the left margin for
    /// the status text and row labels.
    /// </summary>
    private const int TopH = 44;
    private const int Side = 30;
    /// <summary>
    /// The bottom fade runs from FadeY to the canvas bottom, and PanelW is the width of the
    /// darkened list panel on the left.
    /// </summary>
    private const int FadeY = 334;
    private const int PanelW = 480;
    private const int Inset = 20;
    private const int TabY = 56;
    private const int TabH = 26;
    /// <summary>
    /// HitRow turns a mouse y into a row with (y - ListY) / RowH, so painting and hit testing both
    /// depend on these two values.
    /// </summary>
    private const int ListY = 100;
    private const int RowH = 36;
    /// <summary>
    /// Top of the two-line info text; its separator is drawn 10 pixels above.
    /// </summary>
    private const int InfoY = 476;
    /// <summary>
    /// Length of the fullscreen zoom; AnimTick divides the elapsed milliseconds by this to get
    /// progress from 0 to 1.
    /// </summary>
    private const int AnimMs = 200;
    /// <summary>
    /// Heights and Samples are parallel to the Names of the resolution and MSAA rows: Settings
    /// saves Heights[index] and Samples[index].
    /// </summary>
    private static readonly int[] Heights = new[] { 480, 720, 1080, 1440, 2160 };
    private static readonly int[] Samples = new[] { 1, 2, 4, 8 };
    /// <summary>
    /// Screens is used both as the screen row's Names and as the saved strings; Sharpens and Dumps
    /// are the saved strings matching the display names of their rows by index.
    /// </summary>
    private static readonly string[] Screens = new[] { "4:3", "16:9", "16:10", "21:9", "32:9" };
    private static readonly string[] Sharpens = new[] { "off", "low", "medium", "high" };
    private static readonly string[] Dumps = new[] { "off", "png", "dds" };
    /// <summary>
    /// Flat x,y pairs read by DiscordLogo as Bezier points inside a 24-unit box; the array length
    /// must stay even, and the pair count must stay one more than a multiple of three for
    /// AddBeziers.
    /// </summary>
    private static readonly float[] DiscordOutline = {
        20.32f, 4.37f, 18.8f, 3.66f, 17.15f, 3.14f, 15.43f, 2.85f, 15.2f, 3.2f,
        14.97f, 3.7f, 14.74f, 4.14f, 12.9f, 3.86f, 11.06f, 3.86f, 9.25f, 4.14f,
        9.08f, 3.75f, 8.84f, 3.27f, 8.63f, 2.89f, 6.9f, 3.18f, 5.26f, 3.7f,
        3.67f, 4.4f, 0.53f, 9.05f, -0.32f, 13.58f, 0.1f, 18.06f, 2.18f, 19.62f,
        4.17f, 20.53f, 6.12f, 21.14f, 6.6f, 20.5f, 7.05f, 19.83f, 7.43f, 19.12f,
        6.78f, 18.87f, 6.15f, 18.57f, 5.55f, 18.23f, 5.68f, 18.1f, 5.82f, 17.9f,
        5.95f, 17.7f, 9.88f, 19.5f, 14.13f, 19.5f, 18.01f, 17.7f, 18.13f, 17.9f,
        18.26f, 18.1f, 18.45f, 18.23f, 17.85f, 18.57f, 17.22f, 18.87f, 16.58f, 19.12f,
        16.94f, 19.82f, 17.35f, 20.48f, 17.8f, 21.12f, 19.76f, 20.51f, 21.75f, 19.6f,
        23.8f, 18.09f, 24.3f, 12.9f, 22.96f, 8.4f, 20.32f, 4.37f,
    };

    /// <summary>
    /// Returns the index of the largest height not above h, counting how many entries fit. For h =
    /// 1200, three entries fit (480, 720, 1080), giving index 2; for h = 400 none fit, and the -1
    /// is raised to 0.
    /// </summary>
    private static int Nearest(int h) {
        return Math.Max(0, Heights.Count(x => x <= h) - 1);
    }

    /// <summary>
    /// Copies the decoded image into a new Bitmap so the file stream can be closed; any failure
    /// returns null, and OnPaint then shows text instead of a glyph.
    /// </summary>
    private static Image Glyph(string name) {
        try {
            var p = Path.Combine(Game.Root, "assets", "glyphs", "playstation", name + ".png");
            using (var s = File.OpenRead(p))
            using (var image = Image.FromStream(s))
                return new Bitmap(image);
        } catch (Exception) {
            return null;
        }
    }

    /// <summary>
    /// Builds a row with exactly two Names; second selects index 1, and fallback is the index the
    /// Defaults row restores.
    /// </summary>
    private static Row Choice(string label, string info, string[] names, bool second, int fallback) {
        return new Row { Label = label, Info = info, Names = names, Index = second ? 1 : 0, Default = fallback };
    }

    /// <summary>
    /// Kept as fields so Settings can read them directly, apart from the pages that display them.
    /// </summary>
    private readonly Row resolution, msaa, smaa, sharpen, ao, lighting, screen, renderer, vrr;
    private readonly Row surround, voiceSetting, intro, unlock, cpuCostumes, freeCamera, dedication, textureDump;
    private readonly Row chooseGame, updateRow, checkAtStart;
    private readonly Page[] pages;
    /// <summary>
    /// menu indexes pages and row indexes that page's Rows; inPage is true while the selection is
    /// in the row list and false while it is on the tab strip.
    /// </summary>
    private int menu, row;
    private bool inPage = true;
    /// <summary>
    /// Re-read after each build finishes, so it reflects whether the runner file exists.
    /// </summary>
    private bool built = File.Exists(Game.Runner);
    /// <summary>
    /// When non-null it replaces the info line in OnPaint; Press and OnMouseClick clear it unless a
    /// child process is running.
    /// </summary>
    private string notice;
    /// <summary>
    /// These values have no row of their own; they are read from the settings and written back
    /// unchanged by Settings.
    /// </summary>
    private string gameSource, lifeBarColour, lifeBarCustom;
    private string hitVoiceVolume = "normal";
    private bool hitVoices = true;
    private string koReplay = "dynamic";
    private string fightHud = "both";
    private bool holdFeedback, frameData, netplayStats, jukeboxToast = true;
    private string displayMode = "borderless";
    /// <summary>
    /// Holds the saved screen string only when it is not one of Screens; OnFormClosing writes it
    /// back while the row still sits on index 3.
    /// </summary>
    private readonly string savedShape;
    /// <summary>
    /// The running build or import process; a non-null value is the busy flag most actions check.
    /// </summary>
    private Process build;
    private bool detecting;
    /// <summary>
    /// Filled by the process output callback on another thread and read by the timer and
    /// FinishBuild, so every access takes the lock.
    /// </summary>
    private readonly List<string> buildLines = new List<string>();
    private readonly string buildLog = Game.Private("build.log");
    /// <summary>
    /// task is "build", "import" or "voices" and decides how FinishBuild handles the result;
    /// voicesNext holds an ISO whose voices import follows a successful soundtrack import.
    /// </summary>
    private string task = "build", voicesNext;
    /// <summary>
    /// Polls the running process every 500 ms through BuildTick; started by StartBuild and
    /// StartImport and stopped when the process exits.
    /// </summary>
    private readonly Timer timer = new Timer { Interval = 500 };
    private Row importRow;
    /// <summary>
    /// The version the last successful check found; while it is set the update row shows INSTALL
    /// and the next Update installs it.
    /// </summary>
    private string pending;
    private bool updating, installing;
    /// <summary>
    /// Polls the gamepad every 50 ms, which also bounds how finely held-button repeats can be
    /// timed.
    /// </summary>
    private readonly Timer padTimer = new Timer { Interval = 50 };
    /// <summary>
    /// Earliest time a held d-pad direction may fire again; PadTick sets it on every press.
    /// </summary>
    private DateTime padRepeat = DateTime.MaxValue;
    /// <summary>
    /// Starting at MinValue makes the first PlayStationPad call query the pad at once.
    /// </summary>
    private DateTime padTypeChecked = DateTime.MinValue;
    /// <summary>
    /// Each glyph may be null if its file cannot be loaded; OnPaint checks before drawing.
    /// </summary>
    private readonly Image crossGlyph = Glyph("playstation_button_color_cross"),
        circleGlyph = Glyph("playstation_button_color_circle"),
        l1Glyph = Glyph("playstation_trigger_l1"), r1Glyph = Glyph("playstation_trigger_r1");
    private DateTime buildStart;
    /// <summary>
    /// Button mask from the previous poll; the constructor seeds it with the current mask, so
    /// buttons already held when the launcher opens do not fire.
    /// </summary>
    private int padHeld;
    private bool playstationPad;
    /// <summary>
    /// Client-coordinate point where a title-bar drag began; null when no drag is active.
    /// </summary>
    private Point? drag;

    /// <summary>
    /// Hit rectangles in canvas coordinates, rebuilt on every full paint, so hit tests use the last
    /// painted layout; they stay null until the first paint.
    /// </summary>
    private RectangleF[] tabs, values, caps;
    private RectangleF discord;
    /// <summary>
    /// Index of the caption button under the mouse, or -1; OnPaint highlights that pill.
    /// </summary>
    private int hoverCap = -1;
    private bool fullscreen;
    /// <summary>
    /// Window bounds saved on entering fullscreen and restored when the zoom out finishes.
    /// </summary>
    private Rectangle restoreBounds;
    private readonly Timer animTimer = new Timer { Interval = 16 };
    private DateTime animStart;
    /// <summary>
    /// sceneScale is the canvas-to-window scale used while fullscreen; animFrom and animTo are the
    /// zoom endpoints, and animMax records whether the zoom enters fullscreen.
    /// </summary>
    private float sceneScale = 1f, animFrom, animTo;
    private bool animMax;
    /// <summary>
    /// background holds the artwork drawn once by DrawBackground; animFrame holds the unscaled
    /// scene frozen for the zoom.
    /// </summary>
    private readonly Bitmap background = new Bitmap(W, H), animFrame = new Bitmap(W, H);

    /// <summary>
    /// Pixel units keep text sizes fixed in canvas pixels, matching the rest of the layout.
    /// </summary>
    private readonly Font itemFont = new Font("Arial", 15, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
    private readonly Font menuFont = new Font("Arial", 19, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
    private readonly Font tabFont = new Font("Arial", 14, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
    private readonly Font infoFont = new Font("Arial", 14, FontStyle.Italic, GraphicsUnit.Pixel);
    private readonly Font smallFont = new Font("Arial", 12, FontStyle.Bold, GraphicsUnit.Pixel);
    private readonly Font logoFont = new Font("Arial Black", 30, FontStyle.Italic, GraphicsUnit.Pixel);
    private readonly Font bigFont = new Font("Arial Black", 54, FontStyle.Italic, GraphicsUnit.Pixel);
    private readonly Font ultimateFont = new Font("Arial", 21, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
    private readonly Font badgeFont = new Font("Verdana", 11, FontStyle.Bold, GraphicsUnit.Pixel);
    /// <summary>
    /// Used for per-letter measuring and drawing in the badge, so each letter's width carries no
    /// default padding and trailing spaces still count.
    /// </summary>
    private readonly StringFormat typographic = new StringFormat(StringFormat.GenericTypographic) {
        FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoClip
    };
    private readonly StringFormat far = new StringFormat {
        Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center
    };
    private readonly StringFormat near = new StringFormat {
        Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center
    };
    private readonly StringFormat center = new StringFormat {
        Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center
    };
    /// <summary>
    /// LineLimit drops a line that would only partly fit, and EllipsisWord marks where the info
    /// text was cut.
    /// </summary>
    private readonly StringFormat wrap = new StringFormat {
        Trimming = StringTrimming.EllipsisWord, FormatFlags = StringFormatFlags.LineLimit
    };

    /// <summary>
    /// disc, when not null, is treated as a Disc 2 ISO and starts a build once the form is set up.
    /// </summary>
    public LauncherForm(string disc) {
        var s = Game.LoadSettings();
        // The primary screen height is the default resolution when nothing is saved, and it also
        // sets what Defaults restores.
        int screenH = Screen.PrimaryScreen.Bounds.Height;
        resolution = new Row {
            Label = "Resolution", Info = "Sets the render resolution. 480p opens in a window",
            Names = Heights.Select(h => h + "p").ToArray(), Index = Nearest(Game.Int(s, "height", screenH)),
            Default = Nearest(screenH)
        };
        // Maps the saved sample count to the highest listed count not above it: 6 gives index 2
        // (4x), and 0 or a negative gives -1, raised to 0 (Off).
        int savedSamples = Game.Int(s, "msaa", 8);
        msaa = new Row {
            Label = "MSAA", Info = "Smooths polygon edges; a count the GPU lacks falls back to its highest",
            Names = new[] { "Off", "2x", "4x", "8x" }, Index = Math.Max(0, Array.FindLastIndex(Samples, x => x <= savedSamples)),
            Default = Samples.Length - 1
        };
        smaa = Choice("SMAA", "Smooths edges with SMAA Ultra after MSAA", new[] { "Off", "On" }, Game.Bool(s, "smaa", true), 1);
        // An unknown saved string gives IndexOf -1, which Math.Max turns into Off; textureDump
        // below does the same.
        sharpen = new Row {
            Label = "Sharpening", Info = "Sharpens the picture with AMD FidelityFX CAS after anti-aliasing",
            Names = new[] { "Off", "Low", "Medium", "High" }, Default = 0,
            Index = Math.Max(0, Array.IndexOf(Sharpens, Game.Str(s, "sharpen", "off")))
        };
        ao = Choice("Ambient Occlusion", "Darkens creases and contact areas; off leaves the picture as the game drew it", new[] { "Off", "On" }, Game.Bool(s, "ambientOcclusion", false), 0);
        // Index 1 only for the exact string "per-pixel"; any other saved value shows Original.
        lighting = Choice("Lighting", "Lights characters and stages per pixel; changes the original look", new[] { "Original", "Per-pixel" }, Game.Str(s, "lighting", "original") == "per-pixel", 0);
        // An unknown shape gives -1; the row then shows index 3 and savedShape keeps the original
        // string.
        int savedScreen = Array.IndexOf(Screens, Game.ScreenShape(s));
        screen = new Row {
            Label = "Screen", Info = "Widescreen widens the game's own camera; its 16:9 menus keep their shape",
            Names = Screens, Index = savedScreen >= 0 ? savedScreen : 3, Default = 1
        };
        savedShape = savedScreen >= 0 ? null : Game.ScreenShape(s);
        // The two saved flags map to three choices: vulkan off is D3D 11 whatever d3d12 says,
        // vulkan with d3d12 is D3D 12, and vulkan alone is Vulkan. Settings writes the same pair
        // back.
        renderer = new Row {
            Label = "Renderer",
            Info = "Vulkan and D3D 12 render through SDL_GPU; Vulkan can run smoother on some GPUs, such as AMD handhelds",
            Names = new[] { "D3D 11", "Vulkan", "D3D 12" }, Default = 0,
            Index = Game.Bool(s, "vulkan", false) ? (Game.Bool(s, "d3d12", false) ? 2 : 1) : 0
        };
        vrr = Choice("VRR", "For G-SYNC and FreeSync displays; a fixed-refresh display tears", new[] { "Off", "On" }, Game.Bool(s, "vrr", false), 0);
        surround = Choice("Output", "5.1 plays the game's own surround mix", new[] { "Stereo", "5.1" }, Game.Bool(s, "surround", false), 0);
        intro = Choice("Intro Movies", "Skip goes straight to the title screen at boot", new[] { "Play", "Skip" }, Game.Bool(s, "skipIntro", false), 0);
        // The saved flag is inverted, because index 0 is Everything; unlockAll true, or nothing
        // saved, opens on Everything.
        unlock = Choice("Unlocks", "Earn offers only what the profile has earned; Everything is never saved to it", new[] { "Everything", "Earn" }, !Game.Bool(s, "unlockAll", true), 0);
        freeCamera = Choice("Free Camera", "In game, F1 or a right-stick click flies the camera", new[] { "Off", "On" }, Game.Bool(s, "freeCamera", false), 0);
        cpuCostumes = Choice("CPU Costumes", "Random dresses CPU opponents in any unlocked costume; offline only", new[] { "Default", "Random" }, Game.Bool(s, "randomCpuCostumes", false), 0);
        // Also inverted: dedicationCard true gives index 0, Show.
        dedication = Choice("Dedication", "Shows a memorial card before the staff roll", new[] { "Show", "Hide" }, !Game.Bool(s, "dedicationCard", true), 0);
        textureDump = new Row {
            Label = "Texture Dump", Info = "Writes each texture once to textures/dumps for editing; can stutter while it writes",
            Names = new[] { "Off", "PNG", "DDS" }, Default = 0,
            Index = Math.Max(0, Array.IndexOf(Dumps, Game.Str(s, "textureDump", "off")))
        };
        gameSource = Game.Str(s, "game_source", null);
        lifeBarColour = Game.Str(s, "lifeBarColour", "default");
        lifeBarCustom = Game.Str(s, "lifeBarCustom", "FFFFFF");
        hitVoices = Game.Bool(s, "hitVoices", true);
        hitVoiceVolume = Game.Str(s, "hitVoiceVolume", "normal");
        // hitVoices false gives Off whatever the volume says; any volume other than quiet or loud
        // shows Normal.
        voiceSetting = new Row {
            Label = "Hit Voices", Info = "Imported DOA4 hit grunts and KO voices; offline only",
            Names = new[] { "Off", "Quiet", "Normal", "Loud" }, Default = 2,
            Index = !hitVoices ? 0 : hitVoiceVolume == "quiet" ? 1 : hitVoiceVolume == "loud" ? 3 : 2
        };
        koReplay = Game.Str(s, "koReplay", "dynamic");
        // When no fightHud is saved, the comboHud flag picks between "both" and "original".
        fightHud = Game.Str(s, "fightHud", Game.Bool(s, "comboHud", true) ? "both" : "original");
        holdFeedback = Game.Bool(s, "holdFeedback", false);
        displayMode = Game.Str(s, "displayMode", "borderless");
        frameData = Game.Bool(s, "frameData", false);
        netplayStats = Game.Bool(s, "netplayStats", false);
        jukeboxToast = Game.Bool(s, "jukeboxToast", true);
        // Rows with an Action and no Names draw as a verb pill and run Accept instead of changing
        // a value.
        chooseGame = new Row { Label = "Disc 2 ISO", Info = SourceName(), Action = "game" };
        updateRow = new Row { Label = "Update", Info = UpdateStatus(), Action = "update" };
        checkAtStart = Choice("Check At Start", "Looks for a newer release when the launcher opens",
            new[] { "Off", "On" }, Game.Bool(s, "checkUpdates", true), 1);

        var buildRow = new Row { Label = "Build", Info = "Lifts and compiles the game from your ISO; takes about 10 minutes", Action = "build" };
        importRow = new Row { Label = "Import Disc", Info = "Choose or drop your Dead or Alive 3, 4 or Xtreme Beach Volleyball ISO to add its music; DOA4 adds the hit voices too", Action = "import" };
        // The order here must match GamePage, AudioPage, JukeboxPage and UpdatePage; StartImport
        // also relies on the Import DOA4 Voices row being third on AUDIO.
        pages = new[] {
            new Page { Name = "GAME", Info = BuildStatus(), Rows = new[] {
                new Row { Label = "Start Game", Info = "Saves these settings and starts the game", Action = "play" },
                chooseGame, buildRow
            }},
            new Page { Name = "VIDEO", Info = "Sets resolution, anti-aliasing, sharpening, ambient occlusion, lighting, screen shape, renderer, VRR and the intro movies",
                Rows = PageRows(resolution, msaa, smaa, sharpen, ao, lighting, screen, renderer, vrr, intro) },
            new Page { Name = "AUDIO", Info = "Choose the output, import DOA4 hit voices from your ISO, or edit your clips",
                Rows = PageRows(surround, voiceSetting,
                    new Row { Label = "Import DOA4 Voices", Info = "Choose your Dead or Alive 4 ISO; your existing clip selections are kept", Action = "voices" },
                    new Row { Label = "Edit Voices", Info = "Pick each fighter's hit and KO clips and tune how often they play", Action = "voice-editor" }) },
            new Page { Name = "GAMEPLAY", Info = "Chooses the unlocks, CPU costumes, free camera, dedication card and texture dumping",
                Rows = PageRows(unlock, cpuCostumes, freeCamera, dedication, textureDump) },
            new Page { Name = "JUKEBOX", Info = JukeboxStatus(), Rows = new[] {
                importRow,
                new Row { Label = "Edit Tracks", Info = "Opens the Jukebox Editor: hear, rename and assign every track", Action = "names" }
            }},
            new Page { Name = "UPDATE", Info = UpdateStatus(),
                Rows = PageRows(updateRow, checkAtStart) }
        };
        // Before a build, the selection starts on the Disc 2 ISO row rather than Start Game.
        row = built ? 0 : 1;

        Text = "Dead or Alive 2 Ultimate";
        // Extracting the icon can throw ArgumentException, and the form then keeps its default
        // icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (ArgumentException) { }
        // No system frame: OnPaint draws the caption buttons and the top bar handles dragging.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        // KeyPreview routes keys to the form's OnKeyDown even if a child control has focus.
        KeyPreview = true;
        BackColor = Color.Black;
        ClientSize = new Size(W, H);
        DoubleBuffered = true;
        AllowDrop = true;
        // The artwork is drawn once here; OnPaint only copies the finished bitmap.
        DrawBackground();
        timer.Tick += (_, __) => BuildTick();
        padTimer.Tick += (_, __) => PadTick();
        animTimer.Tick += (_, __) => AnimTick();
        // If the pad library cannot be loaded, the pad timer never starts and only keyboard and
        // mouse work.
        try {
            padHeld = Pad.Buttons();
            padTimer.Start();
        } catch (DllNotFoundException) { }
        if (disc != null) UseDisc(disc);
    }

    /// <summary>
    /// Appends a Defaults row to a settings page, so Defaults is always that page's last row.
    /// </summary>
    private static Row[] PageRows(params Row[] rows) {
        return rows.Concat(new[] { new Row { Label = "Defaults", Info = "Restores the defaults on this page", Action = "default" } }).ToArray();
    }

    /// <summary>
    /// Shows only the file name when the stored path passes Game.IsIso; otherwise it prompts for
    /// the disc.
    /// </summary>
    private string SourceName() {
        return Game.IsIso(gameSource) ? "Disc: " + Path.GetFileName(gameSource) : "Choose or drop your Dead or Alive Ultimate Disc 2 ISO";
    }

    private string BuildStatus() {
        return built ? (Updater.Available ? "Built. Updates build again when the game starts" : "Built. Source checkouts rebuild manually") : "Not built yet: choose or drop your Disc 2 ISO";
    }

    /// <summary>
    /// Lists each game folder whose tracks.txt exists, with doaxbv shown as DOAX. With doa3 and
    /// doa4 present, the text reads "DOA2U, DOA3, DOA4".
    /// </summary>
    private static string JukeboxStatus() {
        var have = new[] { "doa3", "doa4", "doaxbv" }.Where(g => File.Exists(Path.Combine(Game.Jukebox(), g, "tracks.txt"))).Select(g => g == "doaxbv" ? "DOAX" : g.ToUpperInvariant()).ToArray();
        return have.Length == 0 ? "The Jukebox plays DOA2U's music; import your own DOA3, DOA4 or DOAX disc to add its soundtrack"
            : "In the Jukebox: DOA2U, " + string.Join(", ", have) + ". Import another disc to add it";
    }

    /// <summary>
    /// Checked in order: no updater first, then a pending version, then the default prompt.
    /// </summary>
    private string UpdateStatus() {
        if (!Updater.Available) return "Updates are for the release ZIP; this is a source checkout";
        if (pending != null) return "Version " + pending + " is available. Choose Install";
        return "Choose Check to look for a newer release";
    }

    /// <summary>
    /// Runs a quiet check after the window appears, so a failed check shows nothing.
    /// </summary>
    protected override void OnShown(EventArgs e) {
        base.OnShown(e);
        if (Updater.Available && checkAtStart.Index == 1) Update(true);
    }

    /// <summary>
    /// With quiet set, a running build does not block the check and any error is not shown. A
    /// second call while one is running returns at once.
    /// </summary>
    private void Update(bool quiet) {
        if (updating) return;
        if (build != null && !quiet) { notice = "Wait for the build to finish"; return; }
        if (!Updater.Available) { notice = UpdateStatus(); return; }
        // The choice between check and install is fixed here, so a pending version found later
        // does not change this run.
        var install = pending != null;
        if (!quiet) notice = install ? "Downloading " + pending : "Checking for updates";
        updating = true;
        installing = install;
        // The updater runs on a background thread so the window keeps painting; IsBackground lets
        // the process exit without waiting for it.
        new System.Threading.Thread(() => {
            string version = null, error = null;
            try { version = Updater.Run(install ? "install" : "check"); }
            catch (Exception x) { error = x.Message; }
            // BeginInvoke brings the result back to the UI thread; without a window handle the
            // result is dropped and updating stays set.
            if (IsHandleCreated) BeginInvoke(new Action(() => FinishUpdate(install, version, quiet ? null : error, quiet)));
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Runs on the UI thread. After a successful check, pending becomes the returned version, and a
    /// null version clears it; an error leaves pending as it was.
    /// </summary>
    private void FinishUpdate(bool installed, string version, string error, bool quiet) {
        updating = installing = false;
        if (error == null) pending = installed ? null : version;
        updateRow.Info = pages[UpdatePage].Info = UpdateStatus();
        // A successful install starts a new launcher and closes this one; installing is already
        // false here, so OnFormClosing lets the close proceed.
        if (error == null && installed && version != null) {
            MessageBox.Show("Updated to " + version + ". The launcher restarts; the game builds again when it starts, which takes a few minutes.", "Dead or Alive 2 Ultimate");
            Process.Start(Path.Combine(Game.Root, "Launcher.exe"));
            Close();
            return;
        }
        // A quiet check shows an error only if one was passed in, and Update passes null for quiet
        // runs, so quiet checks stay silent.
        if (error != null) notice = error;
        else if (!quiet) notice = pending != null ? UpdateStatus() : "You have the latest version";
        Invalidate();
    }

    public Dictionary<string, object> Settings() {
        // Turns row indexes back into saved values. Index 3 on the screen row saves
        // Game.UltrawideShape() instead of "21:9", and Defaults-like inversions (unlockAll,
        // dedicationCard) mirror the constructor.
        return new Dictionary<string, object> {
            { "height", Heights[resolution.Index] },
            { "msaa", Samples[msaa.Index] },
            { "smaa", smaa.Index == 1 },
            { "sharpen", Sharpens[sharpen.Index] },
            { "ambientOcclusion", ao.Index == 1 },
            { "lighting", lighting.Index == 1 ? "per-pixel" : "original" },
            { "widescreen", screen.Index != 0 },
            { "screen", screen.Index == 3 ? Game.UltrawideShape() : Screens[screen.Index] },
            { "vulkan", renderer.Index != 0 },
            { "d3d12", renderer.Index == 2 },
            { "vrr", vrr.Index == 1 },
            { "skipIntro", intro.Index == 1 },
            { "surround", surround.Index == 1 },
            { "unlockAll", unlock.Index == 0 },
            { "freeCamera", freeCamera.Index == 1 },
            { "randomCpuCostumes", cpuCostumes.Index == 1 },
            { "dedicationCard", dedication.Index == 0 },
            { "textureDump", Dumps[textureDump.Index] },
            { "checkUpdates", checkAtStart.Index == 1 },
            { "game_source", gameSource },
            { "lifeBarColour", lifeBarColour },
            { "lifeBarCustom", lifeBarCustom },
            { "hitVoices", voiceSetting.Index != 0 },
            { "hitVoiceVolume", voiceSetting.Index == 1 ? "quiet" : voiceSetting.Index == 3 ? "loud" : "normal" },
            { "koReplay", koReplay },
            { "fightHud", fightHud },
            { "holdFeedback", holdFeedback },
            { "displayMode", displayMode },
            { "frameData", frameData },
            { "netplayStats", netplayStats },
            { "jukeboxToast", jukeboxToast }
        };
    }

    /// <summary>
    /// Argument order differs from Color.FromArgb: alpha comes last and defaults to opaque.
    /// </summary>
    private static Color Rgb(int r, int g, int b, int a = 255) {
        return Color.FromArgb(a, r, g, b);
    }

    /// <summary>
    /// Any action not named here, such as game, import or voices, shows CHOOSE; update switches to
    /// INSTALL once a version is pending.
    /// </summary>
    private string Verb(string action) {
        return action == "build" ? "BUILD" : action == "default" ? "RESET" : action == "play" ? "START" :
               action == "update" ? (pending != null ? "INSTALL" : "CHECK") : action == "names" || action == "voice-editor" ? "EDIT" : "CHOOSE";
    }

    // The artwork is a custom image from the private folder when present,
    // otherwise the embedded background.
    private void DrawBackground() {
        // A PNG in the private folder is preferred over a JPG, and either is preferred over the
        // embedded image.
        var custom = new[] { "launcher-background.png", "launcher-background.jpg" }.Select(Game.Private).FirstOrDefault(File.Exists);
        using (var g = Graphics.FromImage(background))
        using (var s = custom != null ? File.OpenRead(custom) : Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher-background.jpg")) {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // If neither a file nor the embedded resource exists, the stream is null and a flat
            // colour fills the canvas.
            if (s != null) using (var image = Image.FromStream(s)) g.DrawImage(image, 0, 0, W, H);
            else g.Clear(Rgb(0x4A, 0x3C, 0x33));
            // The top bar is filled opaque so the caption buttons and cues sit on a plain strip.
            g.FillRectangle(new SolidBrush(Rgb(0x0D, 0x0A, 0x09)), 0, 0, W, TopH);
            // The brush rectangle reaches one pixel past the filled area at each end, so the
            // filled rows lie inside the blend rather than at its edges.
            using (var fade = new LinearGradientBrush(new Rectangle(0, FadeY - 1, W, H - FadeY + 2), Color.Black, Color.Black, 90)) {
                // Transparent at FadeY, mostly opaque about a quarter of the way down, and fully
                // opaque at the canvas bottom.
                fade.InterpolationColors = new ColorBlend {
                    Colors = new[] { Rgb(0x0D, 0x0A, 0x09, 0), Rgb(0x0D, 0x0A, 0x09, 0xE6), Rgb(0x0D, 0x0A, 0x09) },
                    Positions = new[] { 0f, .26f, 1f }
                };
                g.FillRectangle(fade, 0, FadeY, W, H - FadeY);
            }
            // Translucent panel behind the tabs, rows and info text, from below the top bar to the
            // bottom.
            g.FillRectangle(new SolidBrush(Rgb(0x0D, 0x0A, 0x09, 0xC8)), 0, TopH, PanelW, H - TopH);
        }
    }

    /// <summary>
    /// Vertical metallic blend spanning y to y + h; callers pass the text box's top and height so
    /// the bands line up with the letters.
    /// </summary>
    private static Brush Chrome(float y, float h) {
        return new LinearGradientBrush(new RectangleF(0, y, 10, h), Color.White, Color.Gray, 90) {
            InterpolationColors = new ColorBlend {
                Colors = new[] { Rgb(0xFB, 0xFB, 0xF9), Rgb(0xD4, 0xD7, 0xD8),
                    Rgb(0x8A, 0x8F, 0x92), Rgb(0xC9, 0xCC, 0xCC), Rgb(0xF0, 0xF0, 0xEE) },
                Positions = new[] { 0f, .38f, .52f, .70f, 1f }
            }
        };
    }

    // Each string carries its own offset shadow.
    private static void Shadowed(Graphics g, string text, Font font, Brush brush, RectangleF rect, StringFormat format, int d) {
        // The shadow is drawn first, d pixels down and right, so the real text covers it.
        g.DrawString(text, font, new SolidBrush(Rgb(0x1E, 0x16, 0x12, 0xDC)),
            new RectangleF(rect.X + d, rect.Y + d, rect.Width, rect.Height), format);
        g.DrawString(text, font, brush, rect, format);
    }

    // Page arrows and value carets, right-pointing at dx=1.
    private static void Arrow(Graphics g, float x, float y, int dx, int dy, Color color) {
        // The tip lies 7 pixels along (dx, dy), and the base corners lie 5 pixels either side
        // across it. For dx = 1, dy = 0 the points are (x+7, y), (x, y-5) and (x, y+5).
        g.FillPolygon(new SolidBrush(color),
            new[] { new PointF(x + 7 * dx, y + 7 * dy), new PointF(x - 5 * dy, y - 5 * dx), new PointF(x + 5 * dy, y + 5 * dx) });
    }

    /// <summary>
    /// Two half circles of diameter h joined by CloseFigure; the shape assumes w is at least h.
    /// </summary>
    private static GraphicsPath Pill(float x, float y, float w, float h) {
        var p = new GraphicsPath();
        p.AddArc(x, y, h, h, 90, 180);
        p.AddArc(x + w - h, y, h, h, 270, 180);
        p.CloseFigure();
        return p;
    }

    /// <summary>
    /// Builds the badge logo scaled from the 24-unit outline to size pixels with its top-left
    /// corner at x, y.
    /// </summary>
    private static GraphicsPath DiscordLogo(float x, float y, float size) {
        var points = new PointF[DiscordOutline.Length / 2];
        for (int i = 0; i < points.Length; i++) points[i] = new PointF(DiscordOutline[2 * i], DiscordOutline[2 * i + 1]);
        // Alternate fill makes the two ellipses inside the outline into holes when the path is
        // filled.
        var path = new GraphicsPath(FillMode.Alternate);
        path.AddBeziers(points);
        path.CloseFigure();
        path.AddEllipse(5.86f, 10.49f, 4.32f, 4.84f);
        path.AddEllipse(13.83f, 10.49f, 4.32f, 4.84f);
        path.Transform(new Matrix(size / 24f, 0, 0, size / 24f, x, y));
        return path;
    }

    private RectangleF DrawDiscordBadge(Graphics g, float right, float cy) {
        // Each letter is measured alone and given 1.2 extra pixels, so the word is drawn with even
        // letter spacing.
        var width = "DISCORD".Select(c => g.MeasureString(c.ToString(), badgeFont, PointF.Empty, typographic).Width + 1.2f).ToArray();
        // Width is 10 left padding, 16 logo, 7 gap, the letters without the last spacing, and 10
        // right padding; the badge's right edge stays at right.
        var r = new RectangleF(right - ((33 + width.Sum() - 1.2f) + 10), cy - 14, 0, 28);
        r.Width = right - r.X;
        g.FillRectangle(new SolidBrush(Rgb(0x58, 0x65, 0xF2)), r);
        g.FillPath(Brushes.White, DiscordLogo(r.X + 10, cy - 8, 16));
        // Text starts after the padding, logo and gap, and is centred vertically on cy.
        float x = r.X + 10 + 16 + 7, y = cy - badgeFont.GetHeight(g) / 2;
        for (int i = 0; i < "DISCORD".Length; i++) {
            g.DrawString("DISCORD"[i].ToString(), badgeFont, Brushes.White, x, y, typographic);
            x += width[i];
        }
        // The returned rectangle is stored in discord for the hover cursor and click test.
        return r;
    }
    /// <summary>
    /// Opens the address through the shell; if that throws Win32Exception, the address is shown in
    /// the notice instead.
    /// </summary>
    private void OpenDiscord() {
        try {
            Process.Start(DiscordUrl);
        } catch (Win32Exception) {
            notice = "No browser opened; visit " + DiscordUrl;
        }
    }

    /// <summary>
    /// Caches the answer for one second, because OnPaint and PadTick both call this often.
    /// </summary>
    private bool PlayStationPad() {
        if (DateTime.UtcNow - padTypeChecked < TimeSpan.FromSeconds(1)) return playstationPad;
        padTypeChecked = DateTime.UtcNow;
        try {
            // A missing library or entry point counts as no PlayStation pad, so the cues fall back
            // to letter labels.
            playstationPad = SdlPad.PlayStation() && Pad.Connected();
        } catch (DllNotFoundException) {
            playstationPad = false;
        } catch (EntryPointNotFoundException) {
            playstationPad = false;
        }
        return playstationPad;
    }

    /// <summary>
    /// Paints the whole scene in canvas coordinates; caps, tabs, values and discord are rebuilt
    /// here for the mouse handlers.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;

        // During a zoom only the frozen frame is drawn, centred and scaled by sceneScale, so
        // nothing is laid out again mid-animation.
        if (animTimer.Enabled) {
            g.DrawImage(animFrame,
                (ClientSize.Width - W * sceneScale) / 2, (ClientSize.Height - H * sceneScale) / 2,
                W * sceneScale, H * sceneScale);
            return;
        }
        // Fullscreen centres the canvas on the window and scales it, and everything after this is
        // drawn in canvas coordinates.
        if (fullscreen) {
            g.TranslateTransform((ClientSize.Width - W * sceneScale) / 2, (ClientSize.Height - H * sceneScale) / 2);
            g.ScaleTransform(sceneScale, sceneScale);
        }
        g.DrawImage(background, 0, 0);
        var orange = Rgb(0xF1, 0xC5, 0x8F);
        var dark = Rgb(0x2A, 0x1D, 0x15);
        var muted = Rgb(0xBF, 0xB2, 0xA5);

        // The game name is dropped when an update is pending, leaving room for the extra status.
        g.DrawString((pending == null ? "DEAD OR ALIVE 2 ULTIMATE  ·  " : "")
            + (built ? "READY TO PLAY" : "NOT BUILT YET") + (pending != null ? "  ·  UPDATE AVAILABLE" : ""),
            smallFont, new SolidBrush(muted), new RectangleF(Side, 0, 500, TopH), near);
        // caps is replaced on every full paint, so hit tests always use the latest rectangles.
        caps = new RectangleF[3];
        float cx = W - Side;
        // The caps are placed right to left: close (i = 2) at x 908, fullscreen at 880, minimize
        // at 852. caps[i] keeps each hit box for HitCap.
        for (int i = 2; i >= 0; i--) {
            cx -= 22;
            if (i < 2) cx -= 6;
            caps[i] = new RectangleF(cx, 12, 22, 20);
            g.FillPath(new SolidBrush(hoverCap == i ? orange : Rgb(0xF2, 0xE3, 0xCF)), Pill(cx, 12, 22, 20));
            var pen = new Pen(dark, 2) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            float ix = cx + 11, iy = 22;
            if (i == 0) g.DrawLine(pen, ix - 4, iy + 4, ix + 4, iy + 4);
            else if (i == 2) {
                g.DrawLine(pen, ix - 4, iy - 3, ix + 4, iy + 3);
                g.DrawLine(pen, ix - 4, iy + 3, ix + 4, iy - 3);
            } else {
                g.DrawLines(pen, new[] { new PointF(ix - 5, iy - 2), new PointF(ix - 5, iy - 5), new PointF(ix - 2, iy - 5) });
                g.DrawLines(pen, new[] { new PointF(ix + 2, iy - 5), new PointF(ix + 5, iy - 5), new PointF(ix + 5, iy - 2) });
                g.DrawLines(pen, new[] { new PointF(ix - 5, iy + 2), new PointF(ix - 5, iy + 5), new PointF(ix - 2, iy + 5) });
                g.DrawLines(pen, new[] { new PointF(ix + 2, iy + 5), new PointF(ix + 5, iy + 5), new PointF(ix + 5, iy + 2) });
            }
        }
        // The badge ends 12 pixels left of the minimize pill.
        discord = DrawDiscordBadge(g, cx - 12, 22);
        // Control cues are laid right to left from here, so BACK, the first label, ends up
        // rightmost.
        float cue = discord.X - 16;
        bool playstationGlyphs = PlayStationPad();
        // The paired L1/R1 images are used only when both loaded; otherwise PAGE falls back to the
        // text "L1/R1".
        bool triggerGlyphs = playstationGlyphs && l1Glyph != null && r1Glyph != null;
        string[] labels = { "BACK", "SELECT", "CHANGE", "PAGE" };
        string[] ordinary = { playstationGlyphs ? "CIRCLE" : "B", playstationGlyphs ? "CROSS" : "A", "", playstationGlyphs ? "L1/R1" : "LB/RB" };
        Image[] left = { playstationGlyphs ? circleGlyph : null, playstationGlyphs ? crossGlyph : null, null, triggerGlyphs ? l1Glyph : null };
        Image[] right = { null, null, null, triggerGlyphs ? r1Glyph : null };
        // Each cue draws its label, then its button pill to the left, then leaves a 16-pixel gap
        // before the next cue.
        for (int i = 0; i < labels.Length; i++) {
            float labelWidth = g.MeasureString(labels[i], smallFont).Width;
            cue -= labelWidth;
            g.DrawString(labels[i], smallFont, new SolidBrush(muted), new RectangleF(cue, 0, labelWidth + 4, TopH), near);
            cue -= 6;
            // An empty entry marks CHANGE, which shows a pill with left and right arrows instead
            // of a button name.
            if (ordinary[i] == "") {
                cue -= 26;
                g.FillPath(new SolidBrush(Rgb(0xF2, 0xE3, 0xCF)), Pill(cue, 12, 26, 20));
                Arrow(g, cue + 11, 22, -1, 0, dark);
                Arrow(g, cue + 15, 22, 1, 0, dark);
            } else if (left[i] != null) {
                // One glyph needs a 26-pixel pill and the L1/R1 pair needs 44.
                float width = right[i] == null ? 26 : 44;
                cue -= width;
                g.FillPath(new SolidBrush(Rgb(0xF2, 0xE3, 0xCF)), Pill(cue, 12, width, 20));
                g.DrawImage(left[i], cue + 5, 14, 16, 16);
                if (right[i] != null) g.DrawImage(right[i], cue + 23, 14, 16, 16);
            } else {
                // Single letters get a fixed 20-pixel pill; longer names such as CIRCLE, when its
                // glyph failed to load, are measured and padded by 8.
                float width = ordinary[i].Length > 1 ? g.MeasureString(ordinary[i], smallFont).Width + 8 : 20;
                cue -= width;
                g.FillPath(new SolidBrush(Rgb(0xF2, 0xE3, 0xCF)), Pill(cue, 12, width, 20));
                g.DrawString(ordinary[i], smallFont, new SolidBrush(dark), new RectangleF(cue, 12, width, 20), center);
            }
            cue -= 16;
        }
        // The "2" is right-aligned at 916; the title's box ends the width of "2" earlier, plus 4
        // pixels of overlap, and ULTIMATE ends 4 pixels short of 916.
        float logoRight = W - Inset * 2 - 4;
        float twoW = g.MeasureString("2", bigFont).Width;
        Shadowed(g, "2", bigFont, Chrome(60, 72),
            new RectangleF(0, 60, logoRight, 74), far, 3);
        Shadowed(g, "DEAD OR ALIVE", logoFont, Chrome(78, 44),
            new RectangleF(0, 78, logoRight - twoW + 4, 46), far, 3);
        Shadowed(g, "ULTIMATE", ultimateFont, Chrome(124, 30),
            new RectangleF(0, 124, logoRight - 4, 30), far, 2);

        // Page tabs and the list panel.
        var separator = new Pen(Rgb(255, 255, 255, 36));
        // The tab labels must fit a 440-pixel strip from x 20 to 460.
        tabs = new RectangleF[pages.Length];
        var tabField = tabFont;
        var labelWidths = new float[pages.Length];
        float labelsTotal = 0, gap;
        int tabSize = 14;
        // Shrinks the tab font one pixel at a time until the labels plus a 12-pixel gap between
        // each fit in 440, stopping at size 10. With six pages there are five gaps, so the labels
        // must total 380 or less.
        while (true) {
            labelsTotal = 0;
            for (int i = 0; i < pages.Length; i++) labelsTotal += labelWidths[i] = g.MeasureString(pages[i].Name, tabField).Width;
            if (labelsTotal + 12 * (pages.Length - 1) <= 440 || tabSize <= 10) break;
            // Each interim font is disposed before being replaced; tabFont itself is never
            // disposed here.
            if (!ReferenceEquals(tabField, tabFont)) tabField.Dispose();
            tabField = new Font("Arial", tabSize - 1, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
            tabSize--;
        }
        // The leftover width is spread evenly between tabs, so the last tab ends near x 460.
        gap = pages.Length > 1 ? (440 - labelsTotal) / (pages.Length - 1) : 0;
        float tabPos = Inset;
        for (int i = 0; i < pages.Length; i++) {
            float width = labelWidths[i];
            tabs[i] = new RectangleF(tabPos, TabY, width, TabH);
            // The tab highlight is drawn only while the selection is on the tab strip.
            if (i == menu && !inPage) g.FillRectangle(new SolidBrush(Rgb(0xE8, 0xBF, 0x8A, 70)), tabPos - 6, TabY, width + 12, TabH + 3);
            g.DrawString(pages[i].Name, tabField, new SolidBrush(i == menu ? (inPage ? Rgb(0xFF, 0xF3, 0xE4) : Color.White) : Rgb(0xA9, 0x9C, 0x90)), tabs[i], near);
            // The current page gets a 3-pixel underline at y 82 whether or not the selection is in
            // the list.
            if (i == menu) g.FillRectangle(new LinearGradientBrush(new RectangleF(tabPos - 1, 0, width + 2, 1), Rgb(0xF7, 0xDC, 0xB5), Rgb(0xC9, 0x8A, 0x55), 0f), tabPos, 82, width, 3);
            tabPos += width + gap;
        }
        if (!ReferenceEquals(tabField, tabFont)) tabField.Dispose();
        // Rule between the tabs and the list, drawn at y 91, below the underline.
        g.DrawLine(separator, Inset, 91, 460, 91);

        var page = pages[menu];
        var rows = page.Rows;
        values = new RectangleF[rows.Length];
        for (int i = 0; i < rows.Length; i++) {
            var r = rows[i];
            // Row i spans ListY + i * RowH, the same arithmetic HitRow inverts.
            float ry = ListY + i * RowH, cyItem = ry + RowH / 2f;
            bool selected = inPage && i == row;
            if (selected) g.FillRectangle(new SolidBrush(Rgb(0xE8, 0xBF, 0x8A, 45)), Inset, ry, PanelW - Inset * 2, RowH);
            g.DrawString(r.Label.ToUpperInvariant(), itemFont,
                new SolidBrush(selected ? Color.White : Rgb(0xC6, 0xB6, 0xA6)), new RectangleF(Side + 2, ry, PanelW - Inset - 12 - (Side + 2), RowH), near);
            // Action rows draw a verb pill ending 12 pixels inside the panel's right inset; their
            // values entry stays empty.
            if (r.Names == null) {
                string verb = Verb(r.Action);
                float w = g.MeasureString(verb, smallFont).Width + 18;
                RectangleF pill = new RectangleF(PanelW - Inset - 12 - w, cyItem - 11, w, 22);
                g.FillPath(new SolidBrush(selected ? orange : Rgb(0xF1, 0xC5, 0x8F, 40)), Pill(pill.X, pill.Y, pill.Width, pill.Height));
                g.DrawString(verb, smallFont, new SolidBrush(selected ? dark : orange), pill, center);
                continue;
            }
            // Value text is right-aligned to end 25 pixels inside the panel, leaving room for the
            // right caret.
            string text = r.Names[r.Index].ToUpperInvariant();
            float valueRight = PanelW - Inset - 25;
            float valueLeft = valueRight - g.MeasureString(text, menuFont).Width;
            var color = selected ? orange : Rgb(0xF1, 0xC5, 0x8F, 130);
            // Carets appear only where the value can still move, because ChangeValue clamps rather
            // than wraps.
            if (r.Index > 0) Arrow(g, valueLeft - 6, cyItem, -1, 0, color);
            if (r.Index < r.Names.Length - 1) Arrow(g, PanelW - Inset - 19, cyItem, 1, 0, color);
            g.DrawString(text, menuFont,
                new SolidBrush(selected ? Color.White : Rgb(0xE8, 0xDE, 0xD4)),
                new RectangleF(valueLeft, ry, valueRight - valueLeft, RowH), near);
            // The click area starts 17 pixels left of the text, covering the left caret, and ends
            // at the right caret. OnMouseClick splits it in half to pick the direction.
            values[i] = new RectangleF(valueLeft - 17, ry, PanelW - Inset - 12 - valueLeft + 17, RowH);
        }

        // Notices (builds and the like) take the info line over until another
        // choice restates the row.
        string info = notice ?? (inPage ? rows[row].Info : page.Info);
        // Rule between the list and the info text.
        g.DrawLine(separator, Inset, InfoY - 10, PanelW - Inset, InfoY - 10);
        // The box is two lines tall, so longer text is cut with an ellipsis.
        g.DrawString(info, infoFont, new SolidBrush(Rgb(0xD8, 0xCA, 0xBC)),
            new RectangleF(Inset, InfoY, PanelW - Inset * 2, 2 * infoFont.GetHeight(g) + 2), wrap);
    }

    /// <summary>
    /// Only one child process runs at a time: a second call while build is set does nothing.
    /// </summary>
    private void StartBuild() {
        if (build != null) return;
        if (installing) { notice = "Wait for the update to finish"; return; }
        if (!Game.IsIso(gameSource)) { notice = "Choose your Disc 2 ISO first"; return; }
        if (Game.Python == null) {
            MessageBox.Show("Install Python 3.12 or newer from https://www.python.org/downloads/windows/ and tick Add python.exe to PATH.", "Dead or Alive 2 Ultimate");
            return;
        }
        // Saves first, so the build script sees the settings shown in the launcher.
        Game.SaveSettings(Settings());
        lock (buildLines) {
            buildLines.Clear();
        }
        buildStart = DateTime.Now;
        // The callback runs on the process output thread, hence the lock. The ISO path is quoted
        // so spaces survive the command line.
        build = Game.StartPython("tools\\build_game.py", "\"" + gameSource + "\"", line => {
            lock (buildLines) {
                buildLines.Add(line);
            }
        });
        task = "build";
        notice = "Starting the build";
        // BuildTick takes over from here, updating the notice and calling FinishBuild when the
        // process exits.
        timer.Start();
    }

    /// <summary>
    /// Without a known game it first detects the disc on a worker and calls itself again with the
    /// result; unknown or unsupported discs stop with a notice.
    /// </summary>
    private void ImportDisc(string iso, string game = null) {
        if (game == null) { DetectDiscAsync(iso, found => ImportDisc(iso, found)); return; }
        if (game != "doa3" && game != "doa4" && game != "doaxbv") { notice = "Choose a Dead or Alive 3, 4 or Xtreme Beach Volleyball disc to import."; return; }
        // A DOA4 disc asks for the voices import to follow the soundtrack import.
        StartImport(iso, false, game == "doa4");
    }

    /// <summary>
    /// voices selects the DOA4 voice script; otherwise the soundtrack script runs and thenVoices
    /// queues the voices import for FinishBuild.
    /// </summary>
    private void StartImport(string iso, bool voices = false, bool thenVoices = false) {
        if (build != null) { notice = "Wait for the " + (task != "build" ? "import" : "build") + " to finish"; return; }
        if (installing) { notice = "Wait for the update to finish"; return; }
        if (Game.Python == null) {
            MessageBox.Show("Install Python 3.12 or newer from https://www.python.org/downloads/windows/ and tick Add python.exe to PATH.", "Dead or Alive 2 Ultimate");
            return;
        }
        // Only the soundtrack run sets voicesNext; the chained voices run leaves it for
        // FinishBuild, which has already cleared it.
        if (!voices) voicesNext = thenVoices ? iso : null;
        lock (buildLines) {
            buildLines.Clear();
        }
        buildStart = DateTime.Now;
        build = Game.StartPython(voices ? "tools\\import_doa4_voices.py" : "tools\\import_soundtrack.py", "\"" + iso + "\"",
            line => {
                lock (buildLines) {
                    buildLines.Add(line);
                }
            });
        task = voices ? "voices" : "import";
        // Moves the selection to the row that started this task: Import DOA4 Voices on AUDIO, or
        // Import Disc on JUKEBOX.
        menu = voices ? AudioPage : JukeboxPage;
        inPage = true;
        row = voices ? 2 : 0;
        notice = voices ? "Importing DOA4 hit voices" : "Importing the soundtrack";
        timer.Start();
    }

    /// <summary>
    /// Blocks the calling thread and returns the detect script's last output line, or "unknown" if
    /// Python is absent, the script fails or it runs past 60 seconds.
    /// </summary>
    private static string DetectDisc(string iso) {
        if (Game.Python == null) return "unknown";
        var lines = new List<string>();
        using (var detect = Game.StartPython("tools\\import_soundtrack.py", "--detect \"" + iso + "\"", line => {
            lock (lines) {
                lines.Add(line);
            }
        })) {
            // After a timeout the process tree is not waited on beyond the kill, and
            // InvalidOperationException covers a process that already exited.
            if (!detect.WaitForExit(60000)) {
                try { detect.Kill(); detect.WaitForExit(); } catch (InvalidOperationException) { }
                return "unknown";
            }
            // The parameterless wait lets all redirected output arrive before lines is read.
            detect.WaitForExit();
            if (detect.ExitCode != 0) return "unknown";
        }
        lock (lines) {
            return lines.LastOrDefault() ?? "unknown";
        }
    }

    /// <summary>
    /// Runs detection on the thread pool and calls complete on the UI thread. It refuses while a
    /// detection, child process or install is already running.
    /// </summary>
    private void DetectDiscAsync(string path, Action<string> complete) {
        if (detecting || build != null || installing) { notice = "Wait for the current task to finish"; Invalidate(); return; }
        detecting = true;
        notice = "Checking the disc...";
        Invalidate();
        System.Threading.ThreadPool.QueueUserWorkItem(_ => {
            string game = "unknown";
            // Any exception during detection leaves the result as "unknown".
            try { game = DetectDisc(path); } catch (Exception) { }
            if (IsDisposed || Disposing) return;
            try {
                // BeginInvoke throws InvalidOperationException if the handle is gone, so that case
                // is ignored.
                BeginInvoke(new Action(() => {
                    detecting = false;
                    // If a build or install began while detecting, the result is dropped rather
                    // than starting a second task.
                    if (build == null && !installing) complete(game);
                    Invalidate();
                }));
            } catch (InvalidOperationException) { }
        });
    }

    /// <summary>
    /// Runs every 500 ms while a child process is running; build is non-null for as long as the
    /// timer is on.
    /// </summary>
    private void BuildTick() {
        string last;
        lock (buildLines) {
            last = buildLines.LastOrDefault();
        }
        // Shows elapsed minutes and seconds with the latest output line; after 3 minutes 5 seconds
        // of a build whose last line is "linking", the notice reads "Building 03:05  ·  linking".
        notice = (task != "build" ? "Importing " : "Building ") + (DateTime.Now - buildStart).ToString(@"mm\:ss") + (last != null ? "  ·  " + last.Trim() : "");
        // The timer stops before FinishBuild, which clears build, so no later tick reads a null
        // process.
        if (build.HasExited) {
            timer.Stop();
            FinishBuild();
        }
        Invalidate();
    }

    private void FinishBuild() {
        // WaitForExit(timeout) may return before the redirected output queue
        // has been drained; the parameterless wait is the stream-flush barrier.
        build.WaitForExit();
        // The exit code is read before Dispose, after which the process object can no longer be
        // queried.
        int code = build.ExitCode;
        build.Dispose();
        build = null;
        string[] lines;
        lock (buildLines) {
            lines = buildLines.ToArray();
        }
        // Import results reset task to "build", so later notices and prompts speak of the build
        // unless another import starts.
        if (task != "build") {
            bool voices = task == "voices";
            task = "build";
            var logTarget = Game.Private(voices ? "voice-import.log" : "import.log");
            try { File.WriteAllLines(logTarget, lines); } catch (IOException) { }
            // Refreshes the JUKEBOX page text so newly imported games appear at once.
            pages[JukeboxPage].Info = JukeboxStatus();
            // A successful soundtrack import of a DOA4 disc starts the queued voices import, and
            // this call ends without a notice of its own.
            if (code == 0 && !voices && voicesNext != null) {
                var iso = voicesNext;
                voicesNext = null;
                StartImport(iso, true);
                return;
            }
            voicesNext = null;
            // If voices were Off when the import succeeded, they switch to the row default,
            // Normal, and the settings are saved at once; a save failure is ignored.
            if (code == 0 && voices && voiceSetting.Index == 0) {
                voiceSetting.Index = voiceSetting.Default;
                try { Game.SaveSettings(Settings()); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            if (code == 0) {
                notice = voices ? "Voices imported. Choose Edit Voices to customize your clips" : "Imported. Open JUKEBOX in the game's main menu";
            } else {
                notice = voices ? "Voice import failed; see private\\voice-import.log" : "Import failed; see private\\import.log";
                // The dialog shows at most the last 8 output lines and the log path passed through
                // Game.RedactPrivate.
                MessageBox.Show("The import failed:\n\n" + string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 8))) + "\n\nFull output: " + Game.RedactPrivate(logTarget), "Dead or Alive 2 Ultimate");
            }
        } else {
            // A failed log write is ignored so the result is still reported.
            try { File.WriteAllLines(buildLog, lines); } catch (IOException) { }
            // built follows the runner file rather than the exit code alone.
            built = File.Exists(Game.Runner);
            pages[GamePage].Info = BuildStatus();
            if (code == 0) {
                notice = "Build complete. Choose Start Game to play";
                // On success the selection moves to Start Game.
                menu = GamePage; inPage = true; row = 0;
            } else {
                notice = "Build failed; see private\\build.log";
                MessageBox.Show("The build failed:\n\n" + string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 8))) + "\n\nFull output: " + Game.RedactPrivate(buildLog), "Dead or Alive 2 Ultimate");
            }
        }
    }

    /// <summary>
    /// Closing is refused while an install runs; a running build or import asks first and is
    /// stopped if the answer is yes.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) {
        base.OnFormClosing(e);
        if (installing) {
            notice = "Wait for the update to finish";
            e.Cancel = true;
            Invalidate();
            return;
        }
        // HasExited covers the gap after the process ends and before the next timer tick clears
        // build.
        if (build != null && !build.HasExited) {
            if (MessageBox.Show(task == "build" ? "Stop the build?" : "Stop the import?",
                "Dead or Alive 2 Ultimate", MessageBoxButtons.YesNo) != DialogResult.Yes) {
                e.Cancel = true;
                return;
            }
            timer.Stop();
            // taskkill with /T /F ends the whole process tree, including any children the script
            // started, and the form waits for taskkill before saving.
            using (var kill = Process.Start(new ProcessStartInfo("taskkill", "/T /F /PID " + build.Id) { UseShellExecute = false, CreateNoWindow = true })) kill.WaitForExit();
        }
        var s = Settings();
        // Keeps an unlisted saved shape when the row still shows index 3; the computed ultrawide
        // shape is saved only if the row was changed away and back.
        if (screen.Index == 3 && savedShape != null) s["screen"] = savedShape;
        try {
            Game.SaveSettings(s);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Limits value to 0..max; with max of -1 the result is -1, since Min applies last.
    /// </summary>
    private static int Clamp(int value, int max) {
        return Math.Min(Math.Max(value, 0), max);
    }

    /// <summary>
    /// Rows of the page currently shown.
    /// </summary>
    private Row[] Rows {
        get { return pages[menu].Rows; }
    }

    /// <summary>
    /// Moves one page left or right without wrapping; at either end nothing changes and the row
    /// stays put.
    /// </summary>
    private void SwitchPage(int delta) {
        // Switching selects the page's first row.
        int n = Clamp(menu + delta, pages.Length - 1);
        if (n != menu) { menu = n; row = 0; }
    }

    /// <summary>
    /// Values stop at the first and last names; action rows ignore left and right.
    /// </summary>
    private void ChangeValue(int delta) {
        if (!inPage) return;
        var r = Rows[row];
        if (r.Names != null) r.Index = Clamp(r.Index + delta, r.Names.Length - 1);
    }

    /// <summary>
    /// Refuses while an install or child process runs. Before a build it points the selection at
    /// the next step: Build when an ISO is set, otherwise the ISO row.
    /// </summary>
    private void PlayGame() {
        if (installing) notice = "Wait for the update to finish";
        else if (build != null) notice = "Wait for the build to finish";
        else if (!built) {
            // Build is row 2 and the ISO row is row 1 on GAME.
            menu = GamePage; inPage = true; row = Game.IsIso(gameSource) ? 2 : 1;
            notice = "Build the game first";
        } else { Tag = "play"; Close(); }
    }

    /// <summary>
    /// Runs the selected row's action; on the tab strip it only enters the page at its first row.
    /// </summary>
    private void Accept() {
        var page = pages[menu];
        if (!inPage) { inPage = true; row = 0; Invalidate(); return; }
        var r = page.Rows[row];
        if (r.Action == "default") {
            // Defaults restores every value row on the current page; action rows on that page are
            // untouched.
            foreach (var x in page.Rows) if (x.Names != null) x.Index = x.Default;
        } else if (r.Action == "play") PlayGame();
        else if (r.Action == "game") {
            // The file dialog is skipped while a child process runs, because UseDisc would start a
            // build.
            if (build != null) { notice = "Wait for the " + (task != "build" ? "import" : "build") + " to finish"; return; }
            using (var browse = new OpenFileDialog { Title = "Dead or Alive Ultimate Disc 2 ISO", Filter = "Xbox ISO|*.iso;*.xiso|All files|*.*" })
                if (browse.ShowDialog() == DialogResult.OK) UseDisc(browse.FileName);
        } else if (r.Action == "build") StartBuild();
        else if (r.Action == "import") {
            using (var browse = new OpenFileDialog { Title = "Dead or Alive 3, Dead or Alive 4 or Xtreme Beach Volleyball ISO", Filter = "Xbox or Xbox 360 ISO|*.iso;*.xiso|All files|*.*" })
                if (browse.ShowDialog() == DialogResult.OK) ImportDisc(browse.FileName);
        } else if (r.Action == "voices") {
            using (var browse = new OpenFileDialog { Title = "Import voices from your Dead or Alive 4 ISO", Filter = "Xbox 360 ISO|*.iso;*.xiso|All files|*.*" })
                if (browse.ShowDialog() == DialogResult.OK) StartImport(browse.FileName, true);
        } else if (r.Action == "voice-editor") {
            // The Voice Editor is not opened while a build or import runs.
            if (build != null) { notice = "Wait for the current build or import to finish"; return; }
            var editor = Path.Combine(Game.Root, "VoiceEditor.exe");
            if (!File.Exists(editor)) { notice = "Build the game to get the Voice Editor"; return; }
            try { Process.Start(editor); } catch (Exception x) { notice = "Could not open Voice Editor: " + x.Message; }
        } else if (r.Action == "update") Update(false);
        else if (r.Action == "names") {
            var folder = Game.Jukebox();
            var editor = Path.Combine(Game.Root, "JukeboxEditor.exe");
            // Creates the jukebox folder first so Explorer has something to open when the editor
            // is absent.
            Directory.CreateDirectory(folder);
            try {
                if (File.Exists(editor)) Process.Start(editor);
                else {
                    Process.Start("explorer.exe", "\"" + folder + "\"");
                    notice = "Build the game to get the Jukebox Editor; names.txt in each folder names its tracks";
                }
            } catch (Exception) { notice = "Open " + folder + " to rename tracks"; }
        }
        Invalidate();
    }

    /// <summary>
    /// Leaves the row list for the tabs; from the tabs it closes the launcher.
    /// </summary>
    private void Back() {
        if (inPage) inPage = false; else Close();
    }

    /// <summary>
    /// Single entry point for key and pad input; every call ends with a repaint.
    /// </summary>
    private void Press(Keys key) {
        // A running task keeps its progress notice; any other notice clears on the next input.
        if (build == null) notice = null;
        switch (key) {
            case Keys.Left:
            case Keys.Right:
                if (inPage) ChangeValue(key == Keys.Left ? -1 : 1); else SwitchPage(key == Keys.Left ? -1 : 1);
                break;
            // Prior and Next are Page Up and Page Down, also sent by the pad shoulders; Q and E do
            // the same.
            case Keys.Prior:
            case Keys.Q:
                SwitchPage(-1);
                break;
            case Keys.Next:
            case Keys.E:
                SwitchPage(1);
                break;
            case Keys.Up:
                if (inPage) { if (row == 0) inPage = false; else row--; } // Up from the first row goes back to the page tabs.
                break;
            case Keys.Down:
                // Down from the tabs enters the list at the first row; inside the list it stops at
                // the last row.
                if (!inPage) { inPage = true; row = 0; }
                else row = Clamp(row + 1, Rows.Length - 1);
                break;
            case Keys.Enter:
                Accept();
                break;
            case Keys.Play:
                PlayGame();
                break;
            case Keys.Escape:
            case Keys.Back:
                Back();
                break;
        }
        Invalidate();
    }

    protected override bool ProcessDialogKey(Keys keyData) {
        return false; // keys reach KeyDown only
    }

    /// <summary>
    /// The Play key from a keyboard is ignored; only the pad's Start reaches PlayGame, through
    /// PadTick.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        if (e.KeyCode != Keys.Play) Press(e.KeyCode);
    }

    /// <summary>
    /// Stores the ISO, points the selection at Build and starts it; StartBuild still checks for an
    /// install or a missing Python.
    /// </summary>
    private void UseDisc(string path) {
        if (build != null) { notice = "Wait for the build to finish"; return; }
        gameSource = path;
        chooseGame.Info = SourceName();
        menu = GamePage; inPage = true; row = 2;
        StartBuild();
    }

    /// <summary>
    /// Only the first dropped file is considered, and only if Game.IsIso accepts it.
    /// </summary>
    private static string Dropped(DragEventArgs e) {
        var files = e.Data.GetData(DataFormats.FileDrop) as string[];
        return files != null && files.Length > 0 && Game.IsIso(files[0]) ? files[0] : null;
    }

    protected override void OnDragEnter(DragEventArgs e) {
        if (Dropped(e) != null) e.Effect = DragDropEffects.Copy;
    }

    protected override void OnDragDrop(DragEventArgs e) {
        var path = Dropped(e);
        if (path == null) return;
        // Soundtrack discs go to the import; any other result, including "unknown", is treated as
        // Disc 2 and builds.
        DetectDiscAsync(path, game => { if (game == "doa3" || game == "doa4" || game == "doaxbv") ImportDisc(path, game); else UseDisc(path); });
        Activate();
        Invalidate();
    }

    /// <summary>
    /// Turns pad state into at most one Press per tick.
    /// </summary>
    private void PadTick() {
        // Input is read only while this form is the active window.
        if (ActiveForm != this) return;
        // A change between PlayStation and other pads repaints so the cues switch labels.
        bool wasPlayStation = playstationPad, isPlayStation = PlayStationPad();
        if (isPlayStation != wasPlayStation) Invalidate();
        int now = Pad.Buttons();
        DateTime t = DateTime.Now;
        // held is the previous mask, so a bit set now but not then is a fresh press.
        int held = padHeld;
        padHeld = now;
        // Bits are checked in PadBits order and the first pressed one wins; holding Up and A
        // together presses Up.
        for (int i = 0; i < PadBits.Length; i++) {
            int bit = PadBits[i];
            if ((now & bit) == 0) continue;
            bool first = (held & bit) == 0;
            // Only the d-pad bits, 8 and below, repeat while held, and only once padRepeat has
            // passed.
            if (!first && (bit > 8 || t < padRepeat)) continue;
            // The first press waits 400 ms before repeating and repeats then come every 120 ms.
            // Holding Down fires at 0 ms, then about 400 ms, then about every 150 ms, since polls
            // come every 50 ms.
            padRepeat = t.AddMilliseconds(first ? 400 : 120);
            Press(PadKeys[i]);
            // Returning after one press stops a second button from acting in the same poll.
            return;
        }
    }

    // Screen coordinates carry the current scene transform onto the 960x540
    // drawing canvas. Normal-mode mouse use therefore remains unchanged.
    private PointF LayoutPoint(Point p) {
        // Undoes the fullscreen centring and scale. On a 1920x1200 monitor the scale is 2 and the
        // canvas sits 60 pixels down, so the window point (960, 600) maps to (480, 270).
        if (!fullscreen) return new PointF(p.X, p.Y);
        return new PointF((p.X - (ClientSize.Width - W * sceneScale) / 2) / sceneScale,
            (p.Y - (ClientSize.Height - H * sceneScale) / 2) / sceneScale);
    }

    /// <summary>
    /// Returns 0, 1 or 2 for minimize, fullscreen or close, or -1 when no button is hit or none has
    /// been painted.
    /// </summary>
    private int HitCap(float x, float y) {
        if (caps == null) return -1;
        for (int i = 0; i < caps.Length; i++) if (caps[i].Contains(x, y)) return i;
        return -1;
    }

    /// <summary>
    /// Minimize is ignored during a zoom; ToggleFullscreen guards itself the same way.
    /// </summary>
    private void PressCap(int c) {
        if (c == 0 && animTimer.Enabled) return;
        if (c == 0) WindowState = FormWindowState.Minimized;
        else if (c == 1) ToggleFullscreen();
        else Close();
    }

    /// <summary>
    /// Entering moves the window onto the whole monitor first and zooms the frame up; leaving zooms
    /// down and restores the window in AnimTick.
    /// </summary>
    private void ToggleFullscreen() {
        if (animTimer.Enabled) return;
        if (!fullscreen) {
            fullscreen = true;
            restoreBounds = Bounds;
            var monitor = Screen.FromControl(this).Bounds;
            // The scale is the smaller of the width and height ratios, so the whole canvas fits; a
            // 2560x1080 monitor gives min(2.67, 2) = 2.
            StartZoom(1f, Math.Min(monitor.Width / (float)W, monitor.Height / (float)H), true);
            MoveWindowNoCopy(monitor);
        } else StartZoom(sceneScale, 1f, false);
    }

    // Both states rebuild the same ordinary frame, so entering and leaving
    // fullscreen use identical pixels while the transform changes size.
    private void StartZoom(float from, float to, bool enter) {
        // OnPaint is called directly into animFrame with fullscreen cleared, so the frozen frame
        // is the plain untransformed canvas.
        bool was = fullscreen;
        fullscreen = false;
        using (Graphics g = Graphics.FromImage(animFrame))
            OnPaint(new PaintEventArgs(g, new Rectangle(0, 0, W, H)));
        fullscreen = was;
        animFrom = from;
        animTo = to;
        animMax = enter;
        animStart = DateTime.Now;
        // The timer starts only after the frame is drawn; OnPaint checks animTimer.Enabled and
        // would otherwise copy animFrame into itself.
        animTimer.Start();
    }

    private void AnimTick() {
        // t is progress from 0 to 1. Between the ends the scale follows t²(3 - 2t): at t = 0.25
        // that gives 0.15625, so a zoom from 1 to 2 shows 1.15625.
        float t = (float)(DateTime.Now - animStart).TotalMilliseconds / AnimMs;
        if (t >= 1) {
            animTimer.Stop();
            sceneScale = animTo;
            // Leaving fullscreen clears the flag and restores the window only after the zoom
            // reaches 1, so the shrinking frame plays on the monitor-sized window.
            if (!animMax) {
                fullscreen = false;
                MoveWindowNoCopy(restoreBounds);
            }
        } else sceneScale = animFrom + (animTo - animFrom) * (t * t * (3 - 2 * t));
        Invalidate();
    }

    /// <summary>
    /// Takes canvas coordinates truncated to whole pixels; -1 before the first paint or when no tab
    /// is hit.
    /// </summary>
    private int HitTab(int x, int y) {
        if (tabs == null) return -1;
        for (int i = 0; i < tabs.Length; i++) if (tabs[i].Contains(x, y)) return i;
        return -1;
    }

    /// <summary>
    /// Works from the constants alone, so it can report a row before painting. For y = 171, (171 -
    /// 100) / 36 gives row 1; rows past the current page's count give -1.
    /// </summary>
    private int HitRow(int x, int y) {
        if (y < ListY || x < Inset || x >= PanelW - Inset) return -1;
        int i = (y - ListY) / RowH;
        return i < Rows.Length ? i : -1;
    }
    /// <summary>
    /// While dragging outside fullscreen the window follows the mouse; otherwise hovering moves the
    /// selection onto tabs and rows.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) {
        if (drag != null && !fullscreen) {
            // drag is in client coordinates, so the window moves by the mouse's offset from the
            // point where the drag began.
            Location = new Point(Left + e.X - drag.Value.X, Top + e.Y - drag.Value.Y);
            return;
        }
        var p = LayoutPoint(e.Location);
        Cursor = discord.Contains(p) ? Cursors.Hand : Cursors.Default;
        int cap = HitCap(p.X, p.Y);
        if (cap != hoverCap) { hoverCap = cap; Invalidate(); }
        int t = HitTab((int)p.X, (int)p.Y);
        int r = HitRow((int)p.X, (int)p.Y);
        // Hovering a tab shows that page with the selection on the tab strip.
        if (t >= 0 && (inPage || t != menu)) { menu = t; inPage = false; Invalidate(); }
        // Hovering a row puts the selection on that row in the list.
        if (r >= 0 && (!inPage || r != row)) { inPage = true; row = r; Invalidate(); }
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        // A drag starts only in the top bar outside fullscreen and away from the badge and caption
        // buttons; raw client points equal canvas points here because fullscreen is off.
        if (!fullscreen && e.Y < TopH && !discord.Contains(e.Location) && HitCap(e.X, e.Y) < 0) drag = e.Location;
    }

    protected override void OnMouseUp(MouseEventArgs e) { drag = null; }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (hoverCap >= 0) { hoverCap = -1; Invalidate(); } }

    /// <summary>
    /// In fullscreen the layout depends on the client size, so a size change repaints.
    /// </summary>
    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        if (fullscreen) Invalidate();
    }

    /// <summary>
    /// Checks are ordered: caption buttons, badge, right-click Back, tabs, then rows.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e) {
        if (build == null) notice = null;
        var layoutPoint = LayoutPoint(e.Location);
        int x = (int)layoutPoint.X, y = (int)layoutPoint.Y;
        int t = HitTab(x, y), r = HitRow(x, y);
        // Only a left click presses a caption button or the badge.
        if (e.Button == MouseButtons.Left && HitCap(layoutPoint.X, layoutPoint.Y) >= 0) PressCap(HitCap(layoutPoint.X, layoutPoint.Y));
        else if (e.Button == MouseButtons.Left && discord.Contains(layoutPoint)) { OpenDiscord(); Invalidate(); }
        else if (e.Button == MouseButtons.Right) { Back(); Invalidate(); }
        else if (t >= 0) { menu = t; inPage = false; Invalidate(); }
        else if (r >= 0) {
            inPage = true;
            row = r;
            // Clicking an action row selects it and runs it at once.
            if (Rows[r].Action != null) { Accept(); Invalidate(); return; }
            var v = values != null && r < values.Length ? values[r] : RectangleF.Empty;
            // The left half of the value area decrements and the right half increments. For an
            // area from 300 to 448, x = 350 is below the midpoint 374, so it moves left.
            if (v.Contains(x, y)) ChangeValue(x < v.X + v.Width / 2 ? -1 : 1);
            Invalidate();
        }
    }

    // XInput button masks, paired with the keys they press: the d-pad, A,
    // Start, B, Back, and the two shoulder buttons.
    private static readonly int[] PadBits = { 1, 2, 4, 8, 4096, 16, 8192, 32, 256, 512 };
    /// <summary>
    /// Parallel to PadBits: each mask presses the key at the same index. Start sends Keys.Play to
    /// PlayGame, and both B and Back send Escape.
    /// </summary>
    private static readonly Keys[] PadKeys = { Keys.Up, Keys.Down, Keys.Left, Keys.Right, Keys.Enter, Keys.Play, Keys.Escape, Keys.Escape, Keys.Prior, Keys.Next };
}
