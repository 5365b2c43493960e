using System;
using System.Diagnostics;
using System.Windows.Forms;

internal static class Program {
    [STAThread]
    private static void Main(string[] args) {
        // An ISO given on the command line, or dropped on Launcher.exe, is used as Disc 2 and built.
        var form = new LauncherForm(args.Length > 0 ? args[0] : null);
        Application.Run(form);
        // The game starts only after the launcher has closed and saved its settings.
        if ((form.Tag as string) == "play") Process.Start(new ProcessStartInfo(Game.Runner) { WorkingDirectory = Game.Root });
    }
}
