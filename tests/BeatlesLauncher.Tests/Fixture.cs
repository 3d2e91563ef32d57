using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using BeatlesLauncher;
using Xunit;

// The tests share GameFiles.AppRoot (the output folder), so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeatlesLauncher.Tests {
static class Fixture {
    public static readonly string Root = GameFiles.AppRoot;
    public static readonly string Game = Path.Combine(Root, "game");
    public static readonly string Xex = Path.Combine(Game, "default.xex");
    public static readonly string Logs = Path.Combine(Root, "logs");

    /// <summary>Saves settings for the stand-in game the way the launcher does.</summary>
    public static void Save(Action<Settings> change) {
        var settings = new Settings { XexPath = Xex };
        change(settings);
        GameFiles.WriteJson(GameFiles.SettingsPath, settings);
    }

    /// <summary>Runs the launcher's Main, as the command line does.</summary>
    public static int Launcher(params string[] args) { return (int)typeof(LauncherForm).Assembly.EntryPoint.Invoke(null, new object[] { args }); }

    public static string Temp() { string folder = Path.Combine(Path.GetTempPath(), "beatles-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); return folder; }

    /// <summary>A copy of the stand-in game that a test may break.</summary>
    public static string CopyGame() {
        string copy = Temp();
        foreach (string file in Directory.GetFiles(Game, "*", SearchOption.AllDirectories)) {
            string target = Path.Combine(copy, file.Substring(Game.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(file, target);
        }
        return Path.Combine(copy, "default.xex");
    }

    /// <summary>Empties logs/ so that the next launch's log is the only one.</summary>
    public static void ClearLogs() { if (Directory.Exists(Logs)) Directory.Delete(Logs, true); }

    /// <summary>Waits for the stand-in runtime's log and returns its lines (the arguments it received).</summary>
    public static string[] GameLog() {
        Until(() => Directory.Exists(Logs) && Directory.GetFiles(Logs).Length > 0 && new FileInfo(Directory.GetFiles(Logs)[0]).Length > 0, 20);
        Thread.Sleep(200);
        return File.ReadAllLines(Directory.GetFiles(Logs).Single());
    }

    /// <summary>The arguments that GameFiles.Arguments quotes, one by one (none of them holds a quote).</summary>
    public static string[] Split(string quoted) { return quoted.Substring(1, quoted.Length - 2).Split(new[] { "\" \"" }, StringSplitOptions.None); }

    /// <summary>Pumps the window messages until the condition holds.</summary>
    public static void Until(Func<bool> condition, int seconds = 10) {
        var watch = Stopwatch.StartNew();
        while (!condition()) {
            if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException();
            Application.DoEvents(); Thread.Sleep(10);
        }
    }

    /// <summary>Forms get the Windows Forms context so that their awaits come back to this thread.</summary>
    public static T Form<T>(Func<T> create) where T : Form {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        T form = create(); form.Show(); Application.DoEvents();
        return form;
    }

    public static IEnumerable<Control> All(Control parent) { foreach (Control child in parent.Controls) { yield return child; foreach (Control inner in All(child)) yield return inner; } }

    public static void Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); }

    [DllImport("libc")] static extern int symlink(string target, string link);

    /// <summary>DLC paths carry the Windows prefix \\?\, an ordinary folder name here: it is linked to /.</summary>
    public static void PrefixLink() {
        string link = Path.Combine(Environment.CurrentDirectory, @"\\?\");
        if (!Directory.Exists(link)) symlink("/", link);
    }
}
}
