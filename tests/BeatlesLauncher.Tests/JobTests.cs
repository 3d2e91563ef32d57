/*
 * Drives the launcher end to end, either by building a LauncherForm or ControlsForm and clicking
 * its buttons or sending it keys, or by running the launcher and the play executable in
 * command-line modes. Each test then checks the saved settings, the files written, or the argument
 * list the started game logged. The tests share the settings file and the log folder, so a test
 * saves fresh settings or clears the logs before it relies on them. Fixture.Until polls until a
 * label, binding or button state appears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BeatlesLauncher;
using Xunit;

namespace BeatlesLauncher.Tests {
/// <summary>One test a job, through the program's own code as the program joins it.</summary>
public class JobTests {
    [Fact]
    public void TheLauncherOpensOnHomeWithTheSavedGameReady() {
        // Saving unchanged defaults gives the form a known start, whatever an earlier test stored.
        Fixture.Save(s => { });
        using (var form = Fixture.Form(() => new LauncherForm(null, false))) {
            // The Play button is checked only once the Ready label shows, so its state reflects a
            // finished check.
            Fixture.Until(() => Fixture.All(form).Any(c => c is Label && c.Text == "Ready to play"));
            Button play = Fixture.All(form).OfType<AeroButton>().Single(b => b.Text == "Play");
            Assert.True(play.Enabled && play.Visible);
        }
    }

    [Fact]
    public void PlayStartsTheGameWithTheSavedSettingsAndShowsTheLauncherAgainWhenItCloses() {
        // The settings saved here must reach the game's arguments, for example scale 2 as
        // --resolution_scale=2 and width 1920 as --window_width=1920.
        Fixture.Save(s => { s.Width = 1920; s.Height = 1080; s.ResolutionScale = 2; });
        // With the logs cleared, GameLog returns only this run's arguments.
        Fixture.ClearLogs();
        using (var form = Fixture.Form(() => new LauncherForm(null, false))) {
            Button play = Fixture.All(form).OfType<AeroButton>().Single(b => b.Text == "Play");
            Fixture.Until(() => play.Enabled);
            play.PerformClick();
            // The longer wait of 20 is needed because this label appears only after the started
            // game has closed.
            Fixture.Until(() => Fixture.All(form).Any(c => c is Label && c.Text == "Game closed. Ready to play again."), 20);
            Assert.True(form.Visible && play.Enabled);
            string[] log = Fixture.GameLog();
            Assert.Contains("--resolution_scale=2", log);
            Assert.Contains("--window_width=1920", log);
        }
    }

    [Fact]
    public void CheckFindsTheGameReady() {
        CheckResult result = GameFiles.Check(Fixture.Xex);
        Assert.True(result.Ready, result.Message);
        Assert.Equal(Fixture.Game, result.Root);
        // The reported hash must equal the XexSha256 recorded in game-files.json under the fixture
        // root.
        Assert.Equal(GameFiles.ReadJson<GameManifest>(Path.Combine(Fixture.Root, "game-files.json")).XexSha256, result.Hash);
    }

    [Fact]
    public void APresetAndTheUserNameAreSavedAsTheyChange() {
        Fixture.Save(s => { });
        using (var form = Fixture.Form(() => new LauncherForm(null, false))) {
            // After Navigate(1, 0), exactly one TextBox and a presetHigh button are expected on
            // the form.
            form.Navigate(1, 0);
            // The expected saved name drops the tab and outer spaces and keeps 15 characters,
            // giving "RingoStarr on d".
            Fixture.All(form).OfType<TextBox>().Single().Text = "  Ringo\tStarr on drums ";
            // Settings are loaded only after the form is disposed, and presetHigh must have stored
            // 1920x1080, scale 2, anisotropic 5 and fxaa.
            Fixture.All(form).OfType<Button>().Single(b => b.Name == "presetHigh").PerformClick();
        }
        Settings saved = GameFiles.LoadSettings();
        Assert.Equal(new object[] { 1920, 1080, 2, 5, "fxaa", "RingoStarr on d" },
            new object[] { saved.Width, saved.Height, saved.ResolutionScale, saved.AnisotropicOverride, saved.AntiAliasing, saved.UserName });
    }

    /// <summary>
    /// ProcessCmdKey is non-public, so it is called through reflection with an empty Message; the
    /// bool it returns says whether the form handled the key.
    /// </summary>
    static bool Key(ControlsForm form, Keys key) {
        var message = new Message();
        return (bool)typeof(ControlsForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { message, key });
    }

    [Fact]
    public void TheControlsEditorBindsTheKeyPressedAfterAClickAndRefusesSharedKeys() {
        using (var form = Fixture.Form(() => new ControlsForm(new Settings(), true))) {
            var buttons = Fixture.All(form).OfType<AeroButton>().ToList();
            // The click arms capture for Yellow, so the next key, J, becomes the "yellow" binding.
            buttons.Single(b => b.AccessibleName == "Yellow").PerformClick();
            Assert.True(Key(form, Keys.J));
            Assert.Equal("J", form.Bindings["yellow"]);
            Button save = buttons.Single(b => b.Text == "Save");
            Assert.True(save.Enabled);
            // Binding 1 to Yellow clashes with Green / select, so Save turns off and the message
            // names both actions.
            buttons.Single(b => b.AccessibleName == "Yellow").PerformClick();
            Key(form, Keys.D1);
            Assert.False(save.Enabled);
            Assert.Contains(Fixture.All(form), c => c.Text == "1 is assigned to Green / select and Yellow. Choose different keys.");
        }
    }

    [Fact]
    public void AControllerActionCapturesTheButtonPressedAfterTheClick() {
        string devices = Path.Combine(Fixture.Root, "runtime", "controllers.txt");
        Fixture.Write(devices, "pad-1|Test Pad|0x1|0,0|0\n");
        // The finally block deletes controllers.txt even when an assertion fails, so later forms
        // list no pad.
        try {
            using (var form = Fixture.Form(() => new ControlsForm(new Settings { InputDevice = "pad-1" }, false))) {
                form.Activate();
                Fixture.All(form).OfType<AeroButton>().Single(b => b.AccessibleName == "Yellow").PerformClick();
                // Button 1 was already held when the capture began, so only button 12 counts.
                File.WriteAllText(devices, "pad-1|Test Pad|0x801|0,0|0\n");
                // Button 12 is stored as button:11, and the capture must also select pad-1 as the
                // form's DeviceId.
                Fixture.Until(() => form.DeviceProfiles["pad-1"]["yellow"] == "button:11");
                Assert.Equal("pad-1", form.DeviceId);
            }
        } finally { File.Delete(devices); }
    }

    [Fact]
    public void LaunchOnceStartsTheRuntimeWithTheComputedArguments() {
        Fixture.ClearLogs();
        string output = Path.Combine(Fixture.Temp(), "pid.txt");
        // In --launch-once mode the launcher writes the started game's process id to the output
        // file, and waiting for that process makes the log complete before it is read.
        Assert.Equal(0, Fixture.Launcher("--launch-once", output, Fixture.Xex));
        Process.GetProcessById(int.Parse(File.ReadAllText(output))).WaitForExit();
        string[] log = Fixture.GameLog();
        // The log folder must hold exactly one file, and its name goes into Arguments so the
        // expected list matches the run.
        string name = Path.GetFileName(Directory.GetFiles(Fixture.Logs).Single());
        Assert.Equal(Fixture.Split(GameFiles.Arguments(new Settings { XexPath = Fixture.Xex }, Fixture.Game, name)), log);
    }

    [Fact]
    public void SelfTestReportsTheCheckAndTheArguments() {
        string output = Path.Combine(Fixture.Temp(), "self-test.txt");
        // In --self-test mode the launcher writes four key=value lines and returns 0 when the game
        // is ready.
        Assert.Equal(0, Fixture.Launcher("--self-test", output, Fixture.Xex));
        string[] lines = File.ReadAllLines(output);
        CheckResult check = GameFiles.Check(Fixture.Xex);
        Assert.Equal(new[] { "ready=True", "message=Game files found. Ready to play.", "hash=" + check.Hash,
            "arguments=" + GameFiles.Arguments(new Settings(), Fixture.Game, "test.log") }, lines);
        // A missing xex returns 2 and writes a message that starts by asking for default.xex.
        Assert.Equal(2, Fixture.Launcher("--self-test", output, "/no/such/default.xex"));
        Assert.StartsWith("ready=False\nmessage=Choose default.xex", File.ReadAllText(output));
    }

    [Fact]
    public void RenderModesWriteTheirFiles() {
        string folder = Fixture.Temp();
        // Each render mode must exit with 0, and the preview mode also takes the xex and "3".
        Assert.Equal(0, Fixture.Launcher("--render-icon", Path.Combine(folder, "icon.ico")));
        Assert.Equal(0, Fixture.Launcher("--render-controls", Path.Combine(folder, "controls.png")));
        Assert.Equal(0, Fixture.Launcher("--render-preview", Path.Combine(folder, "preview.png"), Fixture.Xex, "3"));
        // An icon file: reserved 0, type 1 (icon), one image.
        Assert.Equal(new byte[] { 0, 0, 1, 0, 1, 0 }, File.ReadAllBytes(Path.Combine(folder, "icon.ico")).Take(6));
        // Both images must be wider than 900 pixels.
        foreach (string png in new[] { "controls.png", "preview.png" })
            using (var image = System.Drawing.Image.FromFile(Path.Combine(folder, png))) Assert.True(image.Width > 900);
    }

    [Fact]
    public void ACommandLineErrorGoesToTheOutputFile() {
        // A folder where the settings file belongs makes the launch fail while saving.
        if (File.Exists(GameFiles.SettingsPath)) File.Delete(GameFiles.SettingsPath);
        Directory.CreateDirectory(GameFiles.SettingsPath);
        try {
            string output = Path.Combine(Fixture.Temp(), "error.txt");
            // The failure returns 1, and the exception's full type name leads the output file.
            Assert.Equal(1, Fixture.Launcher("--launch-once", output, Fixture.Xex));
            Assert.StartsWith("System.IO.IOException", File.ReadAllText(output));
        } finally { Directory.Delete(GameFiles.SettingsPath, true); }
        // --xex names the game, not an output file: a launch with no display to open its window on
        // leaves the game as it was.
        string game = Fixture.CopyGame(); byte[] before = File.ReadAllBytes(game);
        // The launcher runs under mono with DISPLAY removed, and the game copy is compared byte
        // for byte afterwards.
        var start = new ProcessStartInfo("mono", "\"" + typeof(LauncherForm).Assembly.Location + "\" --xex \"" + game + "\"") { UseShellExecute = false, RedirectStandardError = true };
        start.EnvironmentVariables.Remove("DISPLAY");
        using (Process launch = Process.Start(start)) { launch.StandardError.ReadToEnd(); launch.WaitForExit(); }
        Assert.Equal(before, File.ReadAllBytes(game));
    }

    /// <summary>
    /// Package writes a 0x600-byte file that begins with the magic text and holds the name as
    /// big-endian UTF-16 at offset 0x411; the GUID in its file name keeps each package distinct.
    /// </summary>
    static string Package(string folder, string magic, string name) {
        var bytes = new byte[0x600];
        System.Text.Encoding.ASCII.GetBytes(magic).CopyTo(bytes, 0);
        System.Text.Encoding.BigEndianUnicode.GetBytes(name).CopyTo(bytes, 0x411);
        string path = Path.Combine(folder, magic.Trim() + "-" + Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void ImportedDlcIsListedAndNotImportedTwice() {
        Fixture.PrefixLink();
        string folder = Fixture.Temp(), userdata = Path.Combine(folder, "userdata"), package = Package(folder, "CON ", "Help! Song Pack");
        DlcImportResult first = DlcInstaller.Import(package, CancellationToken.None, null, userdata);
        Assert.False(first.AlreadyInstalled);
        DlcRecord listed = DlcInstaller.ListInstalled(userdata).Single();
        // The listed size, 0x600, is the length of the package file written above.
        Assert.Equal(new object[] { "Help! Song Pack", 0x600L, first.Record.Id }, new object[] { listed.Name, listed.Bytes, listed.Id });
        Assert.True(File.Exists(Path.Combine(userdata, "0000000000000000", "454108B1", "Headers", "00000002", listed.Id + ".header")));
        // Importing the same package again must report AlreadyInstalled.
        Assert.True(DlcInstaller.Import(package, CancellationToken.None, null, userdata).AlreadyInstalled);
    }

    [Fact]
    public void DirectPlayStartsTheGameWithTheSavedGraphics() {
        Fixture.Save(s => { s.Width = 1920; s.Height = 1080; s.ResolutionScale = 2; s.AnisotropicOverride = 5; s.AntiAliasing = "fxaa"; });
        Fixture.ClearLogs();
        // The play executable is loaded into this process and its entry point is invoked directly,
        // with 0 meaning the game started.
        Assembly play = Assembly.LoadFrom(Path.Combine(Fixture.Root, "BeatlesRockBandPlay.exe"));
        Assert.Equal(0, (int)play.EntryPoint.Invoke(null, null));
        string[] log = Fixture.GameLog();
        Assert.Contains("--resolution_scale=2", log);
        Assert.Contains("--anisotropic_override=5", log);
        Assert.Contains("--swap_post_effect=fxaa", log);
        Assert.Contains("--window_width=1920", log);
        // The saved scale must still be 2 after the game has started.
        Assert.Equal(2, GameFiles.LoadSettings().ResolutionScale);
    }
}
}
