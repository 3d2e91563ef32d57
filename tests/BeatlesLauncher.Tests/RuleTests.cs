using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using BeatlesLauncher;
using Xunit;

namespace BeatlesLauncher.Tests {
/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests {
    static readonly string Manifest = Path.Combine(Fixture.Root, "game-files.json");

    /// <summary>
    /// Null deletes the manifest, to test a missing file; the finally block rewrites the saved text
    /// even when an assertion inside check throws.
    /// </summary>
    static void WithManifest(string json, Action check) {
        string saved = File.ReadAllText(Manifest);
        try { if (json == null) File.Delete(Manifest); else File.WriteAllText(Manifest, json); check(); }
        finally { File.WriteAllText(Manifest, saved); }
    }

    /// <summary>
    /// A refusal must be not ready and carry no Root; the message is returned so each case can
    /// compare its own wording.
    /// </summary>
    static string Refusal(string xex) { CheckResult result = GameFiles.Check(xex); Assert.False(result.Ready); Assert.Null(result.Root); return result.Message; }

    [Fact]
    public void CheckRefusesEachProblemWithItsOwnMessage() {
        Assert.Equal("Choose default.xex from your extracted copy of the game.", Refusal(""));
        // Renaming default.xex inside a private copy trips the name rule without touching the
        // shared game.
        string renamed = Path.Combine(Path.GetDirectoryName(Fixture.CopyGame()), "game.xex");
        File.Move(Path.Combine(Path.GetDirectoryName(renamed), "default.xex"), renamed);
        Assert.Equal("The executable must be named default.xex inside the game folder.", Refusal(renamed));
        WithManifest("{}", () => Assert.Equal("The launcher verification file is missing. Extract the complete package again.", Refusal(Fixture.Xex)));
        // With the manifest deleted, only the prefix is fixed; the rest of the message is the
        // underlying error text.
        WithManifest(null, () => Assert.StartsWith("Could not verify the game: ", Refusal(Fixture.Xex)));

        string other = Fixture.CopyGame();
        File.AppendAllText(other, "patched");
        CheckResult result = GameFiles.Check(other);
        Assert.Equal("This XEX version is not supported by this port yet.", result.Message);
        // Even an unsupported XEX reports its hash, as uppercase hex without dashes.
        using (var sha = SHA256.Create()) Assert.Equal(BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(other))).Replace("-", ""), result.Hash);

        string hash = GameFiles.Check(Fixture.Xex).Hash;
        // The hash matches, but four one-byte gen files are absent: the message names the first
        // three and then "and others".
        WithManifest("{\"XexSha256\":\"" + hash + "\",\"Files\":[" + string.Join(",", new[] { "gen/a", "gen/b", "gen/c", "gen/d" }.Select(p => "{\"Path\":\"" + p + "\",\"Size\":1}")) + "]}",
            () => Assert.Equal("Missing disc files: gen/a, gen/b, gen/c and others. Keep the XEX beside the complete gen folder.", Refusal(Fixture.Xex)));

        string resized = Fixture.CopyGame();
        // Appending four bytes changes the file's size, so gen/songs.dta counts as incomplete.
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(resized), "gen", "songs.dta"), "more");
        Assert.Equal("Some files are incomplete or from another version: gen/songs.dta. Check your disc extraction.", Refusal(resized));

        // The finally block moves the runtime back so that later tests can start it.
        File.Move(GameFiles.RuntimeExe, GameFiles.RuntimeExe + ".away");
        try { Assert.Equal("The port executable is missing. Extract the complete package before playing.", Refusal(Fixture.Xex)); }
        finally { File.Move(GameFiles.RuntimeExe + ".away", GameFiles.RuntimeExe); }
    }

    static Settings Load(string json) { File.WriteAllText(GameFiles.SettingsPath, json); return GameFiles.LoadSettings(); }

    [Fact]
    public void LoadSettingsMigratesClampsAndRepairs() {
        // Expected repairs: MicGain 999 becomes 400, MicLatency 1 becomes 5, AudioBuffer 40
        // becomes 16, ResolutionScale 7 becomes 3, AnisotropicOverride -2 becomes 0, "msaa"
        // becomes "none", vocals for player 2 and banjo for player 4 become guitar, keyboard for
        // player 3 becomes empty, and a blank name becomes User.
        Settings s = Load("{\"VSync\":false,\"MicGain\":999,\"MicLatency\":1,\"AudioBuffer\":40,\"ResolutionScale\":7,\"AnisotropicOverride\":-2,\"AntiAliasing\":\"msaa\"," +
            "\"Instrument\":\"vocals\",\"Player2Instrument\":\"vocals\",\"Player3Device\":\"keyboard\",\"Player4Instrument\":\"banjo\",\"UserName\":\" \\t \"}");
        Assert.Equal(new object[] { 60, true, 400, 5, 16, 3, 0, "none", "vocals", "guitar", "", "guitar", "User" },
            new object[] { s.FrameRateLimit, s.VSync, s.MicGain, s.MicLatency, s.AudioBuffer, s.ResolutionScale, s.AnisotropicOverride, s.AntiAliasing,
                s.Instrument, s.Player2Instrument, s.Player3Device, s.Player4Instrument, s.UserName });
        // VSync on gives no frame limit, and 90 is not kept as a limit; 75 with VSync off
        // survives.
        Assert.Equal(0, Load("{\"VSync\":true}").FrameRateLimit);
        Assert.Equal(0, Load("{\"FrameRateLimit\":90}").FrameRateLimit);
        Assert.Equal(75, Load("{\"FrameRateLimit\":75,\"VSync\":false}").FrameRateLimit);
        // An empty Keys object is filled with defaults, here "3" for yellow.
        Assert.Equal("3", Load("{\"Keys\":{}}").Keys["yellow"]);
        // Malformed JSON falls back to the defaults instead of throwing.
        Settings broken = Load("{not json");
        Assert.Equal(new object[] { "", 1280, "keyboard" }, new object[] { broken.XexPath, broken.Width, broken.InputDevice });
    }

    /// <summary>
    /// The arguments are split back apart with Fixture.Split, which only works while no argument
    /// holds a quote.
    /// </summary>
    static string[] Arguments(Action<Settings> change) { var s = new Settings(); change(s); return Fixture.Split(GameFiles.Arguments(s, "/game", "game.log")); }

    [Fact]
    public void ArgumentsFollowTheAudioFrameRateAndMicrophoneRules() {
        // Dolby Digital overrides a buffer of 4 with 16 queued frames, and a buffer of 2 is raised
        // to 4.
        Assert.Contains("--audio_maxqframes=16", Arguments(s => { s.DolbyDigital = true; s.AudioBuffer = 4; }));
        Assert.Contains("--audio_maxqframes=4", Arguments(s => s.AudioBuffer = 2));
        Assert.Contains("--video_mode_refresh_rate=75", Arguments(s => s.FrameRateLimit = 75));
        Assert.DoesNotContain(Arguments(s => s.FrameRateLimit = 90), a => a.StartsWith("--video_mode_refresh_rate"));

        string[] singing = Arguments(s => { s.Instrument = "vocals"; s.Microphone = "USB Mic"; s.MicGain = 150; s.MicLatency = 20; });
        // SkipWhile drops everything before the first microphone flag, so this also requires these
        // five to come last and in this order.
        Assert.Equal(new[] { "--virtual_microphone=true", "--virtual_microphone_port=0", "--virtual_microphone_gain=150", "--virtual_microphone_latency_ms=20", "--virtual_microphone_device=USB Mic" },
            singing.SkipWhile(a => !a.StartsWith("--virtual_microphone")));
        Assert.DoesNotContain(Arguments(s => s.Instrument = "vocals"), a => a.StartsWith("--virtual_microphone_device"));
        Assert.Contains("--virtual_microphone=false", Arguments(s => { s.Instrument = "vocals"; s.Microphone = "off"; }));
        // A microphone alone does not enable it; the instrument must be vocals.
        Assert.Equal(new[] { "--virtual_microphone=false" }, Arguments(s => s.Microphone = "USB Mic").Where(a => a.StartsWith("--virtual_microphone")));
    }

    [Fact]
    public void ArgumentsNameEachControllerWithItsInstrumentAndBindings() {
        // The drum bindings are keyed by device name, so pad-2's edited red binding is what player
        // 2 sends.
        var drums = ControllerDevices.Defaults("drums"); drums["red"] = "button:9";
        string[] args = Arguments(s => {
            s.InputDevice = "pad-1"; s.Player2Device = "pad-2"; s.Player2Instrument = "drums"; s.Player3Device = "pad-3"; s.Player3Instrument = "vocals";
            s.DrumDeviceBindings["pad-2"] = drums;
        });
        Assert.Contains("--controller_device=pad-1", args);
        Assert.Contains("--controller_bindings=" + ControllerDevices.Serialize(ControllerDevices.Defaults()), args);
        // Player 3 picked vocals yet is sent as guitar with guitar defaults, and with no fourth
        // device no third numbered group follows.
        Assert.Equal(new[] {
            "--controller_device_1=pad-2", "--controller_instrument_1=drums", "--controller_bindings_1=" + ControllerDevices.Serialize(drums, "drums"),
            "--controller_device_2=pad-3", "--controller_instrument_2=guitar", "--controller_bindings_2=" + ControllerDevices.Serialize(ControllerDevices.Defaults()) },
            args.SkipWhile(a => !a.StartsWith("--controller_device_")));
    }

    [Fact]
    public void QuoteEscapesForTheWindowsCommandLine() {
        Assert.Equal("\"a\\\"b\"", GameFiles.Quote("a\"b"));
        // A backslash before a quote is doubled and the quote then escaped, giving three
        // backslashes; a trailing backslash is doubled before the closing quote; others stay
        // single.
        Assert.Equal("\"a\\\\\\\"b\"", GameFiles.Quote("a\\\"b"));
        Assert.Equal("\"C:\\dir\\\\\"", GameFiles.Quote("C:\\dir\\"));
        Assert.Equal("\"a\\b c\"", GameFiles.Quote("a\\b c"));
        Assert.Equal("\"\"", GameFiles.Quote(""));
    }

    /// <summary>
    /// changes holds action and key pairs, so an odd count would index past the end.
    /// </summary>
    static Dictionary<string, string> Keys(string instrument, params string[] changes) {
        var keys = Controls.Defaults(instrument);
        for (int i = 0; i < changes.Length; i += 2) keys[changes[i]] = changes[i + 1];
        return keys;
    }

    [Fact]
    public void KeyboardBindingsAreValidatedInOrder() {
        Assert.Null(Controls.Validate(Keys("guitar")));
        // Yellow and a strum are both blank, but the yellow message wins, which fixes the order of
        // checks.
        Assert.Equal("Assign a key to Yellow.", Controls.Validate(Keys("guitar", "yellow", "", "strum_up", "")));
        Assert.Equal("Assign at least one strum key.", Controls.Validate(Keys("guitar", "strum_up", "", "strum_down", "")));
        // Drums use the strum keys as menu up and down, hence the different wording.
        Assert.Equal("Assign a menu up or down key.", Controls.Validate(Keys("drums", "strum_up", "", "strum_down", ""), "drums"));
        // Accept may share key 1 with green, whereas yellow on 1 is a clash.
        Assert.Null(Controls.Validate(Keys("guitar", "accept", "1")));
        Assert.Equal("1 is assigned to Green / select and Yellow. Choose different keys.", Controls.Validate(Keys("guitar", "yellow", "1")));
        Assert.Equal("The key for Yellow is unavailable. Assign it again.", Controls.Validate(Keys("guitar", "yellow", "Win")));
        // Vocals check only their own actions, so a clash on the guitar-only whammy does not count.
        Assert.Null(Controls.Validate(Keys("vocals", "whammy", "1"), "vocals"));
    }

    [Fact]
    public void KeyboardArgumentsGroupByOutputAndBlankWhatTheInstrumentLacks() {
        Assert.Equal("A", Controls.Expand("A", false));
        Assert.Equal("A,Shift+A,Ctrl+A,Shift+Ctrl+A,Alt+A,Shift+Alt+A,Ctrl+Alt+A,Shift+Ctrl+Alt+A", Controls.Expand("A", true));
        // For a modifier key itself, only the four combinations that include Shift remain.
        Assert.Equal("Shift+Shift,Shift+Ctrl+Shift,Shift+Alt+Shift,Shift+Ctrl+Alt+Shift", Controls.Expand("Shift", true));

        string[] guitar = Controls.Arguments(Keys("guitar")).ToArray();
        Assert.Contains("--keybind_a=1,Space", guitar);
        Assert.Contains("--keybind_rstick_right=W", guitar);
        Assert.Equal("--keybind_guide=", guitar.Last());
        string[] drums = Controls.Arguments(Keys("drums", "whammy", "W", "solo", "S"), "drums").ToArray();
        // Drums have whammy and solo set, yet those outputs are written blank.
        Assert.Contains("--keybind_rstick_right=", drums);
        Assert.Contains("--keybind_right_shoulder=", drums);
        Assert.Contains("--keybind_left_shoulder=", Controls.Arguments(Keys("vocals"), "vocals").ToArray());
        // Binding solo to Shift makes the yellow key 3 list every modifier combination.
        Assert.Contains("--keybind_y=3,Shift+3,Ctrl+3,Shift+Ctrl+3,Alt+3,Shift+Alt+3,Ctrl+Alt+3,Shift+Ctrl+Alt+3", Controls.Arguments(Keys("guitar", "solo", "Shift")).ToArray());
        IEnumerable<string> invalid = Controls.Arguments(Keys("guitar", "green", ""));
        // Arguments is lazy, so the validation error only appears when ToArray enumerates it.
        Assert.Equal("Assign a key to Green / select.", Assert.Throws<ArgumentException>(() => invalid.ToArray()).Message);
    }

    [Fact]
    public void KeysAreNamedAndShown() {
        Assert.Equal(new[] { "Unassigned", "Num 5", "Enter", "↑", "Ctrl", "Q" }, new[] { "", "Numpad5", "Return", "Up", "Control", "Q" }.Select(Controls.Display));
        // LWin has no name, and left and right Shift or Control both map to the generic name.
        Assert.Equal(new[] { "A", "7", "Numpad3", "F24", "Comma", "Shift", "Control", null },
            new[] { System.Windows.Forms.Keys.A, System.Windows.Forms.Keys.D7, System.Windows.Forms.Keys.NumPad3, System.Windows.Forms.Keys.F24, System.Windows.Forms.Keys.Oemcomma,
                System.Windows.Forms.Keys.RShiftKey, System.Windows.Forms.Keys.LControlKey, System.Windows.Forms.Keys.LWin }.Select(ControlsForm.KeyName));
    }

    static ControllerDevices.State State(ulong buttons, int[] axes, byte[] hats) {
        return new ControllerDevices.State { Buttons = buttons, Axes = axes, AxisCount = axes.Length, Hats = hats, HatCount = hats.Length };
    }

    [Fact]
    public void ControllerBindingsAreValidatedCapturedAndWritten() {
        // Button 63 passes and 64 fails; hat 3 passes and 4 fails; direction 3 fails; axis 16
        // fails; an axis resting at its end, or ending at 100, fails.
        Assert.Equal(new[] { true, true, false, true, false, false, true, false, false, false, false },
            new[] { "", "button:63", "button:64", "hat:3:8", "hat:0:3", "hat:4:1", "axis:2:-100:32767", "axis:2:32767:32767", "axis:2:0:100", "axis:16:0:32767", "button:-1" }.Select(ControllerDevices.ValidBinding));

        var pad = ControllerDevices.Defaults();
        Assert.Null(ControllerDevices.Validate(pad));
        pad["whammy"] = "axis:1:0:32767"; pad["star_power"] = "axis:1:-5:32767";
        // Same axis and direction clash despite different rest values; the display counts axes
        // from 1.
        Assert.Equal("Axis 2 + is assigned to both Whammy (hold) and Beatlemania / Star Power.", ControllerDevices.Validate(pad));
        Assert.Equal("Assign an input to Green / select.", ControllerDevices.Validate(new Dictionary<string, string>(ControllerDevices.Defaults()) { ["green"] = "" }));
        Assert.Equal("Assign at least one strum input.", ControllerDevices.Validate(new Dictionary<string, string>(ControllerDevices.Defaults()) { ["strum_up"] = "", ["strum_down"] = "" }));
        // A keyboard binding is not a valid controller input.
        Assert.Equal("Assign a valid input to Yellow.", ControllerDevices.Validate(new Dictionary<string, string>(ControllerDevices.Defaults()) { ["yellow"] = "key:Q" }));

        var rest = State(0, new[] { 0, 0 }, new byte[] { 0 });
        // A pressed button, bit 2 here, wins over the hat and the moved axis.
        Assert.Equal("button:2", ControllerDevices.Capture(rest, State(4, new[] { 0, -20000 }, new byte[] { 4 })));
        Assert.Equal("hat:0:4", ControllerDevices.Capture(rest, State(0, new[] { 0, -20000 }, new byte[] { 4 })));
        // With neither a button nor a hat, axis 1 at -20000 becomes a full-range binding from rest
        // 0 to -32768.
        Assert.Equal("axis:1:0:-32768", ControllerDevices.Capture(rest, State(0, new[] { 0, -20000 }, new byte[] { 0 })));
        // An axis moved only to 10000 is not captured.
        Assert.Null(ControllerDevices.Capture(rest, State(0, new[] { 10000, 0 }, new byte[] { 0 })));

        var drums = ControllerDevices.Defaults("drums"); drums["whammy"] = "button:12";
        // Drums write whammy and solo blank, even though whammy was set to button:12.
        Assert.Equal("green=button:0;red=button:1;yellow=button:3;blue=button:2;orange=button:4;strum_up=hat:0:1;strum_down=hat:0:4;whammy=;star_power=button:6;solo=;start=button:7;menu_left=hat:0:8;menu_right=hat:0:2;accept=button:0;cancel=button:1",
            ControllerDevices.Serialize(drums, "drums"));
        // The pad still holds the axis clash from above, so serializing it throws.
        Assert.Throws<ArgumentException>(() => ControllerDevices.Serialize(pad));

        // Numbers show from 1, a hat other than the first gets its number, and junk shows as
        // Unassigned.
        Assert.Equal(new[] { "Button 1", "D-pad ↑", "D-pad → 2", "Axis 1 +", "Axis 1 −", "Unassigned" },
            new[] { "button:0", "hat:0:1", "hat:1:2", "axis:0:0:32767", "axis:0:0:-32768", "junk" }.Select(ControllerDevices.Display));
    }

    [Fact]
    public void DlcImportFailuresInstallNothing() {
        // The DLC paths carry the \\?\ prefix, which must resolve to real folders here.
        Fixture.PrefixLink();
        string folder = Fixture.Temp(), userdata = Path.Combine(folder, "userdata"), text = Path.Combine(folder, "notes.txt");
        File.WriteAllText(text, "not a package");
        // The reader's magic check fails, and its error reaches the caller as an IOException.
        Assert.Equal("The file is not an Xbox 360 package (CON, LIVE or PIRS).", Assert.Throws<IOException>(() => DlcInstaller.Import(text, CancellationToken.None, null, userdata)).Message);

        string package = Path.Combine(folder, "pack");
        File.WriteAllBytes(package, System.Text.Encoding.ASCII.GetBytes("LIVE package"));
        string id;
        // The package id is the first 40 hex characters of the package's SHA-256, so the folder
        // created next sits exactly where the install would go.
        using (var sha = SHA256.Create()) id = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(package))).Replace("-", "").Substring(0, 40);
        Directory.CreateDirectory(Path.Combine(userdata, "0000000000000000", "454108B1", "00000002", id));
        Assert.Equal("An unrecognized folder already occupies this package's location. No files were replaced.",
            Assert.Throws<IOException>(() => DlcInstaller.Import(package, CancellationToken.None, null, userdata)).Message);

        // An already-cancelled token stops the import before anything is installed.
        Assert.Throws<OperationCanceledException>(() => DlcInstaller.Import(package, new CancellationToken(true), null, Path.Combine(folder, "other")));
        Assert.Empty(DlcInstaller.ListInstalled(userdata));
        Assert.Empty(DlcInstaller.ListInstalled(Path.Combine(folder, "other")));
    }

    [Fact]
    public void UserNamesKeepPrintableAsciiUpToFifteenCharacters() {
        // "ab cdefghijklm nop" is cut to 15 characters, "ab cdefghijklm ", then trimmed to 14; the
        // tab and é are dropped, and blank or null names become User.
        Assert.Equal(new[] { "abcd", "Player One Guit", "ab cdefghijklm", "Name", "User", "User" },
            new[] { "  ab\tcd ", "Player One Guitarist", "ab cdefghijklm nop", "é Name", "\t\n", null }.Select(GameFiles.CleanUserName));
    }
}
}
