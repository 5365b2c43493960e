using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The forms share one display and one installation folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Opens the real launcher on the test display, drives it with its keys, clicks and drops, answers
// its dialogs, and reads its state. Every test starts with nothing built, saved or imported.
public abstract class FormTest : IDisposable {
    protected const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    internal LauncherForm form;
    private readonly List<Timer> answerers = new List<Timer>();

    protected FormTest() {
        foreach (var folder in new[] { "private", "jukebox", "voices" })
            if (Directory.Exists(Path.Combine(Game.Root, folder))) Directory.Delete(Path.Combine(Game.Root, folder), true);
        foreach (var file in new[] { "Game.exe", "VoiceEditor.exe", "JukeboxEditor.exe", "version.txt" })
            File.Delete(Path.Combine(Game.Root, file));
        Environment.SetEnvironmentVariable("RELEASES_URL", null);
    }

    public void Dispose() {
        foreach (var timer in answerers) timer.Dispose();
        if (form == null || form.IsDisposed) return;
        // A build left running would write into the next test's installation, and the form's
        // timers outlive it: its build timer would report the killed build.
        foreach (var timer in new[] { "timer", "padTimer", "animTimer" }) Field<Timer>(timer).Stop();
        var build = Field<Process>("build");
        if (build != null && !build.HasExited) build.Kill();
        form.Dispose();
    }

    internal void Open(string disc = null) {
        form = new LauncherForm(disc);
        form.Show();
        // The hit boxes for clicks are laid out as the form paints.
        form.Refresh();
    }

    protected T Field<T>(string name) {
        return (T)typeof(LauncherForm).GetField(name, Private).GetValue(form);
    }

    protected void Key(params Keys[] keys) {
        foreach (var key in keys) Call("OnKeyDown", new KeyEventArgs(key));
    }

    protected void Click(float x, float y, MouseButtons button = MouseButtons.Left) {
        Call("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, (int)x, (int)y, 0));
        Call("OnMouseClick", new MouseEventArgs(button, 1, (int)x, (int)y, 0));
    }

    protected void Drop(string path) {
        Call("OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { path }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
    }

    private void Call(string method, EventArgs e) {
        typeof(LauncherForm).GetMethod(method, Private).Invoke(form, new object[] { e });
    }

    // Pumps the events of this thread's windows until done holds.
    protected static void Until(Func<bool> done, int seconds = 30) {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done()) {
            Assert.True(DateTime.Now < end, "timed out");
            Application.DoEvents();
            System.Threading.Thread.Sleep(20);
        }
    }

    protected static void Wait(int milliseconds) {
        var end = DateTime.Now.AddMilliseconds(milliseconds);
        Until(() => DateTime.Now > end);
    }

    // Answers the message boxes from now on in turn, the last answer for every later one, and
    // keeps their texts.
    protected List<string> Boxes(params DialogResult[] answers) {
        var texts = new List<string>();
        OnDialog("MessageBoxForm", box => {
            texts.Add((string)box.GetType().GetField("msgbox_text", Private).GetValue(box));
            box.DialogResult = answers[Math.Min(texts.Count, answers.Length) - 1];
            return true;
        });
        return texts;
    }

    // Types path into the next open-file dialog and presses its Open button.
    protected void Choose(string path) {
        OnDialog("DialogForm", dialog => {
            var owner = dialog.GetType().GetField("owner", Private).GetValue(dialog);
            ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Private).GetValue(owner)).Text = path;
            ((Button)typeof(FileDialog).GetField("openSaveButton", Private).GetValue(owner)).PerformClick();
            return false;
        });
    }

    // answer says whether to go on answering later dialogs of that type.
    private void OnDialog(string type, Func<Form, bool> answer) {
        var seen = new HashSet<Form>();
        var timer = new Timer { Interval = 100 };
        timer.Tick += (_, __) => {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == type && f.Visible && seen.Add(f)).ToArray())
                if (!answer(dialog)) timer.Stop();
        };
        timer.Start();
        answerers.Add(timer);
    }

    // A disc image whose first bytes hold title; an empty title gives an empty image.
    protected static string Iso(string name, string title) {
        var folder = Path.Combine(Path.GetTempPath(), "launcher-tests");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name + ".iso");
        File.WriteAllText(path, title.Length == 0 ? "" : "XBOX MEDIA " + title + new string('.', 4096));
        return path;
    }

    protected static string StandInLog() {
        var log = Game.Private("stand-in.log");
        return File.Exists(log) ? File.ReadAllText(log) : "";
    }

    // The ids of the processes whose command line names text.
    protected static int[] Running(string text) {
        var ids = Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name.All(char.IsDigit));
        return ids.Where(id => {
            try {
                return File.ReadAllText(Path.Combine("/proc", id, "cmdline")).Contains(text);
            } catch (Exception) {
                return false;
            }
        }).Select(int.Parse).ToArray();
    }
}
