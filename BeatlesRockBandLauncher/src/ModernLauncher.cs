/*
 * Loads and cleans the launcher's saved settings, checks that a chosen default.xex and its folder
 * match a bundled manifest, and then starts the game runtime with a quoted command line built from
 * those settings. LoadSettings clamps and normalizes each stored value, and Arguments clamps
 * several again, so a hand-edited settings file cannot push out-of-range values to the runtime.
 * Start saves the settings, creates the userdata, cache and logs folders, and launches the runtime
 * from its own folder. AeroWindow and ResponsiveWindow give the launcher's forms a borderless,
 * draggable frame that scales fonts and layout with the monitor DPI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace BeatlesLauncher {
    /// <summary>
    /// Persisted launcher options, read and written as JSON by GameFiles.ReadJson and WriteJson.
    /// </summary>
    [DataContract]
    public class Settings {
        [DataMember] public string XexPath = "";
        [DataMember] public int Width = 1280;
        [DataMember] public int Height = 720;
        [DataMember] public bool Fullscreen;
        [DataMember] public bool PerformanceMode = true;
        [DataMember] public int ResolutionScale = 1;
        [DataMember] public int AnisotropicOverride = 3;
        [DataMember] public string AntiAliasing = "none";
        [DataMember] public bool VSync = true;
        [DataMember] public int Volume = 100;
        [DataMember] public int FrameRateLimit;
        [DataMember] public bool DolbyDigital;
        /// <summary>
        /// Filled from Controls.Defaults when the object is built with new; a deserialized copy
        /// gets whatever the file holds, and LoadSettings then runs it through Controls.Normalize.
        /// </summary>
        [DataMember] public Dictionary<string, string> Keys = Controls.Defaults("guitar");
        [DataMember] public string InputDevice = "keyboard";
        [DataMember] public string Instrument = "guitar";
        [DataMember] public string Microphone = "default";
        [DataMember] public string UserName = "User";
        [DataMember] public int MicGain = 100;
        [DataMember] public int MicLatency = 5;
        [DataMember] public int AudioBuffer = 8;
        [DataMember] public string Player2Device = "";
        [DataMember] public string Player2Instrument = "bass";
        [DataMember] public string Player3Device = "";
        [DataMember] public string Player3Instrument = "drums";
        [DataMember] public string Player4Device = "";
        [DataMember] public string Player4Instrument = "guitar";
        [DataMember] public Dictionary<string, string> DrumKeys = Controls.Defaults("drums");
        /// <summary>
        /// Binding tables keyed by controller device name; a device with no entry falls back to
        /// ControllerDevices.Defaults in Arguments.
        /// </summary>
        [DataMember] public Dictionary<string, Dictionary<string, string>> DrumDeviceBindings = new Dictionary<string, Dictionary<string, string>>();
        [DataMember] public Dictionary<string, Dictionary<string, string>> DeviceBindings = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// The data contract serializer does not run constructors or field initializers, so this
        /// hook resets the scalar defaults before reading, and any field absent from the file keeps
        /// these values. FrameRateLimit is set to -1 rather than 0 so LoadSettings can tell an
        /// absent value from a stored zero.
        /// </summary>
        [OnDeserializing]
        void DefaultsBeforeRead(StreamingContext context) {
            Width = 1280; Height = 720; Volume = 100; PerformanceMode = true;
            ResolutionScale = 1; AnisotropicOverride = 3; AntiAliasing = "none"; VSync = true;
            FrameRateLimit = -1; DolbyDigital = false;
            InputDevice = "keyboard"; Instrument = "guitar"; Player2Device = ""; Player2Instrument = "bass";
            Player3Device = ""; Player3Instrument = "drums"; Player4Device = ""; Player4Instrument = "guitar";
            Microphone = "default"; UserName = "User"; MicGain = 100; MicLatency = 5; AudioBuffer = 8;
        }
    }
    [DataContract]
    public class GameFile { [DataMember] public string Path; [DataMember] public long Size; }
    [DataContract]
    public class GameManifest { [DataMember] public string XexSha256; [DataMember] public List<GameFile> Files; }

    /// <summary>
    /// Result of Check: Ready is true only on full success, and only then is Root set; Hash is also
    /// filled when the XEX hash does not match, so the caller can show it.
    /// </summary>
    public class CheckResult {
        public bool Ready;
        public string Message;
        public string Root;
        public string Hash;
    }

    public static class GameFiles {
        public static readonly string AppRoot = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string SettingsPath = Path.Combine(AppRoot, "launcher-settings.json");

        public static T ReadJson<T>(string path) {
            using (var file = File.OpenRead(path)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(file);
        }
        public static void WriteJson<T>(string path, T value) {
            // The data is written to a side file first and then swapped in, so a failed write
            // leaves any existing settings file as it was instead of truncated.
            var temporary = path + ".tmp";
            using (var file = File.Create(temporary)) new DataContractJsonSerializer(typeof(T)).WriteObject(file, value);
            if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        }

        /// <summary>
        /// Any value outside the four known instruments, including null, becomes the fallback.
        /// </summary>
        static string NormalizeInstrument(string value, string fallback) {
            return value == "guitar" || value == "bass" || value == "drums" || value == "vocals" ? value : fallback;
        }
        /// <summary>
        /// The microphone counts as active only when player one's instrument is vocals and the
        /// microphone has not been set to "off".
        /// </summary>
        static bool MicrophoneActive(Settings settings) {
            return settings.Microphone != "off" && NormalizeInstrument(settings.Instrument, "guitar") == "vocals";
        }
        /// <summary>
        /// Keeps printable ASCII only (codes 32 to 126), trims, cuts to 15 characters and trims
        /// again; for example "  ab\tc " becomes "abc", and an empty result becomes "User".
        /// </summary>
        public static string CleanUserName(string value) {
            var clean = new string((value ?? "").Where(ch => ch >= 32 && ch <= 126).ToArray()).Trim();
            if (clean.Length > 15) clean = clean.Substring(0, 15).Trim();
            return clean.Length == 0 ? "User" : clean;
        }
        /// <summary>
        /// Any read or parse failure, or a null result, is caught and yields a fresh Settings with
        /// the built-in defaults.
        /// </summary>
        public static Settings LoadSettings() {
            try {
                var settings = ReadJson<Settings>(SettingsPath);
                if (settings != null) {
                    settings.Keys = Controls.Normalize(settings.Keys, "guitar");
                    settings.DrumKeys = Controls.Normalize(settings.DrumKeys, "drums");
                    settings.Instrument = NormalizeInstrument(settings.Instrument, "guitar");
                    settings.Player2Instrument = NormalizeInstrument(settings.Player2Instrument, "bass");
                    settings.Player3Instrument = NormalizeInstrument(settings.Player3Instrument, "drums");
                    settings.Player4Instrument = NormalizeInstrument(settings.Player4Instrument, "guitar");
                    // Vocals is allowed only for player one; the other players are moved to
                    // guitar.
                    if (settings.Player2Instrument == "vocals") settings.Player2Instrument = "guitar";
                    if (settings.Player3Instrument == "vocals") settings.Player3Instrument = "guitar";
                    if (settings.Player4Instrument == "vocals") settings.Player4Instrument = "guitar";
                    // For players two to four, an empty string means no controller, and "keyboard"
                    // is treated the same way because the keyboard belongs to player one.
                    if (settings.Player2Device == null || settings.Player2Device == "keyboard") settings.Player2Device = "";
                    if (settings.Player3Device == null || settings.Player3Device == "keyboard") settings.Player3Device = "";
                    if (settings.Player4Device == null || settings.Player4Device == "keyboard") settings.Player4Device = "";
                    if (settings.DrumDeviceBindings == null) settings.DrumDeviceBindings = new Dictionary<string, Dictionary<string, string>>();
                    if (string.IsNullOrEmpty(settings.InputDevice)) settings.InputDevice = "keyboard";
                    if (settings.DeviceBindings == null) settings.DeviceBindings = new Dictionary<string, Dictionary<string, string>>();
                    if (string.IsNullOrEmpty(settings.Microphone)) settings.Microphone = "default";
                    settings.UserName = CleanUserName(settings.UserName);
                    settings.MicGain = Math.Max(0, Math.Min(400, settings.MicGain));
                    settings.MicLatency = Math.Max(5, Math.Min(100, settings.MicLatency));
                    settings.AudioBuffer = Math.Max(4, Math.Min(16, settings.AudioBuffer));
                    settings.ResolutionScale = Math.Max(1, Math.Min(3, settings.ResolutionScale));
                    settings.AnisotropicOverride = Math.Max(0, Math.Min(5, settings.AnisotropicOverride));
                    if (settings.AntiAliasing != "fxaa") settings.AntiAliasing = "none";
                    // A negative value means the file had no limit stored: it becomes 0 (no limit)
                    // when VSync was on, otherwise 60. Anything that is not one of the listed
                    // rates then becomes 0, and VSync is forced on afterwards.
                    if (settings.FrameRateLimit < 0) settings.FrameRateLimit = settings.VSync ? 0 : 60;
                    if (settings.FrameRateLimit != 30 && settings.FrameRateLimit != 60 && settings.FrameRateLimit != 75
                        && settings.FrameRateLimit != 120 && settings.FrameRateLimit != 144) settings.FrameRateLimit = 0;
                    settings.VSync = true;
                    return settings;
                }
            } catch {}
            return new Settings();
        }

        /// <summary>
        /// Checks run in a fixed order: the file exists and is named default.xex, the manifest is
        /// present, the SHA-256 matches, every listed file is present with the right size, and the
        /// runtime executable exists. The first failing check sets the message.
        /// </summary>
        public static CheckResult Check(string xex) {
            try {
                if (string.IsNullOrWhiteSpace(xex) || !File.Exists(xex))
                    return Bad("Choose default.xex from your extracted copy of the game.");
                if (!string.Equals(Path.GetFileName(xex), "default.xex", StringComparison.OrdinalIgnoreCase))
                    return Bad("The executable must be named default.xex inside the game folder.");
                var manifest = ReadJson<GameManifest>(Path.Combine(AppRoot, "game-files.json"));
                if (manifest == null || manifest.Files == null || string.IsNullOrWhiteSpace(manifest.XexSha256))
                    return Bad("The launcher verification file is missing. Extract the complete package again.");

                string hash;
                // The hash is formatted as uppercase hex without dashes and compared ignoring case
                // with the manifest value.
                using (var sha = SHA256.Create()) using (var stream = File.OpenRead(xex))
                    hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                if (!string.Equals(hash, manifest.XexSha256, StringComparison.OrdinalIgnoreCase))
                    return new CheckResult { Message = "This XEX version is not supported by this port yet.", Hash = hash };

                var root = Path.GetDirectoryName(Path.GetFullPath(xex));
                var missing = new List<string>(); var changed = new List<string>();
                // Manifest paths use forward slashes and are resolved under the folder that holds
                // default.xex. A missing file and a file whose byte length differs are reported
                // separately.
                foreach (var item in manifest.Files) {
                    var file = new FileInfo(Path.Combine(root, item.Path.Replace('/', Path.DirectorySeparatorChar)));
                    if (!file.Exists) missing.Add(item.Path);
                    else if (file.Length != item.Size) changed.Add(item.Path);
                }
                // At most three names are listed; for example five missing files give "a, b, c and
                // others.".
                if (missing.Count > 0) return Bad("Missing disc files: " + string.Join(", ", missing.Take(3)) +
                    (missing.Count > 3 ? " and others." : ".") + " Keep the XEX beside the complete gen folder.");
                if (changed.Count > 0) return Bad("Some files are incomplete or from another version: " + string.Join(", ", changed.Take(3)) + ". Check your disc extraction.");
                if (!File.Exists(RuntimeExe)) return Bad("The port executable is missing. Extract the complete package before playing.");
                return new CheckResult { Ready = true, Root = root, Hash = hash, Message = "Game files found. Ready to play." };
            } catch (UnauthorizedAccessException) {
                return Bad("Could not read that folder. Choose a location you can access.");
            } catch (Exception exception) { return Bad("Could not verify the game: " + exception.Message); }
        }
        static CheckResult Bad(string message) { return new CheckResult { Message = message }; }
        public static string RuntimeExe { get { return Path.Combine(AppRoot, "runtime", "beatlesrockband-guitar.exe"); } }

        /// <summary>
        /// Quotes one argument so the standard Windows command-line parser reads it back unchanged.
        /// Backslashes are doubled only when followed by a quote or by the closing quote, and each
        /// quote is escaped: for example C:\a b\ becomes "C:\a b\\", and a"b becomes "a\"b".
        /// </summary>
        public static string Quote(string argument) {
            var builder = new StringBuilder("\""); int slashes = 0;
            foreach (char c in argument) {
                if (c == '\\') slashes++;
                else if (c == '"') { builder.Append('\\', slashes * 2 + 1); builder.Append('"'); slashes = 0; }
                else { builder.Append('\\', slashes); slashes = 0; builder.Append(c); }
            }
            // Trailing backslashes are doubled so the closing quote is not escaped.
            builder.Append('\\', slashes * 2); builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Builds the full runtime command line. Paths are passed with forward slashes, and the log
        /// path is relative to the runtime's working folder, so ../logs resolves to the logs folder
        /// beside the runtime folder that Start creates.
        /// </summary>
        public static string Arguments(Settings settings, string root, string log) {
            string instrument = NormalizeInstrument(settings.Instrument, "guitar");
            // Dolby Digital forces the largest audio queue of 16; otherwise the stored buffer is
            // clamped to 4 to 16.
            int audioBuffer = settings.DolbyDigital ? 16 : Math.Max(4, Math.Min(16, settings.AudioBuffer));
            var args = new List<string> {
                "--game_data_root=" + root.Replace('\\', '/'),
                "--user_data_root=" + Path.Combine(AppRoot, "userdata").Replace('\\', '/'),
                "--cache_root=" + Path.Combine(AppRoot, "cache").Replace('\\', '/'),
                "--log_file=../logs/" + Path.GetFileName(log),
                "--gpu_plugin=xenos", "--windows_audio", "--audio_render_pacing",
                "--mnk_mode", "--keyboard_guitar", "--input_instrument=" + instrument,
                "--window_width=" + settings.Width, "--window_height=" + settings.Height,
                "--fullscreen=" + settings.Fullscreen.ToString().ToLowerInvariant(),
                "--audio_dolby_digital=" + settings.DolbyDigital.ToString().ToLowerInvariant(),
                "--d3d12_nonblocking_pipeline_creation=" + settings.PerformanceMode.ToString().ToLowerInvariant(),
                "--resolution_scale=" + Math.Max(1, Math.Min(3, settings.ResolutionScale)),
                "--anisotropic_override=" + Math.Max(0, Math.Min(5, settings.AnisotropicOverride)),
                "--swap_post_effect=" + (settings.AntiAliasing == "fxaa" ? "fxaa" : "none"),
                "--vsync=true", "--game_volume=" + Math.Max(0, Math.Min(100, settings.Volume)),
                "--audio_maxqframes=" + audioBuffer
            };
            // The refresh-rate flag is passed only for the five supported rates; 0, meaning no
            // limit, adds nothing.
            if (settings.FrameRateLimit == 30 || settings.FrameRateLimit == 60 || settings.FrameRateLimit == 75
                || settings.FrameRateLimit == 120 || settings.FrameRateLimit == 144)
                args.Add("--video_mode_refresh_rate=" + settings.FrameRateLimit);
            // Player one's key map is the drum map when playing drums and the guitar map
            // otherwise.
            args.AddRange(Controls.Arguments(instrument == "drums" ? settings.DrumKeys : settings.Keys, instrument));
            if (!string.IsNullOrEmpty(settings.InputDevice) && settings.InputDevice != "keyboard") {
                var table = instrument == "drums" ? settings.DrumDeviceBindings : settings.DeviceBindings;
                Dictionary<string, string> bindings;
                // A device with no saved bindings, or a null table, uses the instrument's default
                // bindings; the bindings are normalized before they are serialized.
                if (table == null || !table.TryGetValue(settings.InputDevice, out bindings))
                    bindings = ControllerDevices.Defaults(instrument);
                args.Add("--controller_device=" + settings.InputDevice);
                args.Add("--controller_bindings=" + ControllerDevices.Serialize(ControllerDevices.Normalize(bindings, instrument), instrument));
            } else args.Add("--controller_device=keyboard");
            args.Add("--isolate_input_devices=true");
            args.Add("--user_display_name=" + CleanUserName(settings.UserName));
            // When the microphone is inactive only the off flag is sent; otherwise gain, clamped
            // latency and, unless it is "default", the chosen device follow.
            if (!MicrophoneActive(settings)) args.Add("--virtual_microphone=false");
            else {
                args.Add("--virtual_microphone=true");
                args.Add("--virtual_microphone_port=0");
                args.Add("--virtual_microphone_gain=" + settings.MicGain);
                args.Add("--virtual_microphone_latency_ms=" + Math.Max(5, Math.Min(100, settings.MicLatency)));
                if (settings.Microphone != "default") args.Add("--virtual_microphone_device=" + settings.Microphone);
            }
            // Extra players are numbered 1 to 3 in the flags, so Player2 settings become index 1,
            // Player3 index 2 and Player4 index 3.
            AddPlayerControllerArgs(args, 1, settings.Player2Device, settings.Player2Instrument, settings);
            AddPlayerControllerArgs(args, 2, settings.Player3Device, settings.Player3Instrument, settings);
            AddPlayerControllerArgs(args, 3, settings.Player4Device, settings.Player4Instrument, settings);
            return string.Join(" ", args.Select(Quote));
        }
        /// <summary>
        /// Adds nothing when the player has no device or has "keyboard". A bad instrument falls
        /// back to bass for index 1 and drums for the other indexes, and vocals becomes guitar.
        /// </summary>
        static void AddPlayerControllerArgs(List<string> args, int player, string device, string instrument, Settings settings) {
            if (string.IsNullOrEmpty(device) || device == "keyboard") return;
            instrument = NormalizeInstrument(instrument, player == 1 ? "bass" : "drums");
            if (instrument == "vocals") instrument = "guitar";
            var table = instrument == "drums" ? settings.DrumDeviceBindings : settings.DeviceBindings;
            Dictionary<string, string> bindings;
            if (table == null || !table.TryGetValue(device, out bindings)) bindings = ControllerDevices.Defaults(instrument);
            args.Add("--controller_device_" + player + "=" + device);
            args.Add("--controller_instrument_" + player + "=" + instrument);
            args.Add("--controller_bindings_" + player + "=" + ControllerDevices.Serialize(ControllerDevices.Normalize(bindings, instrument), instrument));
        }

        /// <summary>
        /// Creates the runtime's data folders, names a log file from the local time to the second,
        /// saves the settings, and then starts the runtime with its own folder as the working
        /// directory. The settings are written before launch, so a write failure throws and the
        /// game does not start.
        /// </summary>
        public static Process Start(Settings settings, string root) {
            Directory.CreateDirectory(Path.Combine(AppRoot, "userdata"));
            Directory.CreateDirectory(Path.Combine(AppRoot, "cache"));
            Directory.CreateDirectory(Path.Combine(AppRoot, "logs"));
            string log = Path.Combine(AppRoot, "logs", "game-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
            WriteJson(SettingsPath, settings);
            return Process.Start(new ProcessStartInfo(RuntimeExe, Arguments(settings, root, log)) {
                WorkingDirectory = Path.GetDirectoryName(RuntimeExe), UseShellExecute = false
            });
        }
    }

    /// <summary>
    /// Holds the label, hint, input controls with their widths, row height and divider of one
    /// settings row.
    /// </summary>
    sealed class SettingRow {
        public Label Title, Hint;
        public Control[] Items;
        public int[] Widths;
        public int Height;
        public Divider Line;
    }

    /// <summary>
    /// Borderless form with its own close and minimize buttons, dragging from the top strip, a
    /// region cut to a rounded path, and a cached painted backdrop.
    /// </summary>
    public class AeroWindow : Form {
        private Bitmap backdrop;
        private Size backdropSize;
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int message, IntPtr w, IntPtr l);

        public AeroWindow() {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            DoubleBuffered = true;
            BackColor = Aero.Cream;
            ForeColor = Aero.Ink;
            Font = Aero.UI(10f);
            FormBorderStyle = FormBorderStyle.None;
            AutoScaleMode = AutoScaleMode.None;
        }
        protected override CreateParams CreateParams {
            get {
                var p = base.CreateParams;
                p.ClassStyle |= 0x00020000;
                return p;
            }
        }
        /// <summary>
        /// Places the buttons from the current client width and anchors them top-right so they
        /// follow resizes. Chrome 2 marks close and Chrome 1 marks minimize, which ChromeLayout
        /// relies on.
        /// </summary>
        public void WindowButtons(bool minimize) {
            var close = new AeroButton { Bounds = new Rectangle(ClientSize.Width - 48, 14, 30, 28), Chrome = 2, TabStop = false, AccessibleName = "Close", Anchor = AnchorStyles.Top | AnchorStyles.Right };
            close.Click += delegate { Close(); }; Controls.Add(close);
            if (minimize) {
                var minimizeButton = new AeroButton { Bounds = new Rectangle(ClientSize.Width - 83, 14, 30, 28), Chrome = 1, TabStop = false, AccessibleName = "Minimize", Anchor = AnchorStyles.Top | AnchorStyles.Right };
                minimizeButton.Click += delegate { WindowState = FormWindowState.Minimized; }; Controls.Add(minimizeButton);
            }
        }
        /// <summary>
        /// Releases mouse capture and sends the non-client left-button-down message with the
        /// caption hit-test code, so Windows runs its own window-move loop for this borderless
        /// form.
        /// </summary>
        public void DragWindow() { ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero); }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // Only left presses in the top 53 pixels start a drag, so clicks lower in the window
            // reach the content.
            if (e.Button == MouseButtons.Left && e.Y < 53) DragWindow();
        }
        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            // The window region is rebuilt at each size, and the previous region is disposed only
            // after the new one is set.
            if (Width > 1 && Height > 1) using (var path = Aero.Round(new RectangleF(0, 0, Width, Height), 21f)) { var old = this.Region; this.Region = new Region(path); if (old != null) old.Dispose(); }
        }
        /// <summary>
        /// The backdrop bitmap is cached and rendered again only when the client size changes, so
        /// repaints at the same size reuse it.
        /// </summary>
        internal void DrawBackdrop(Graphics g) {
            if (backdrop == null || backdropSize != ClientSize) {
                if (backdrop != null) backdrop.Dispose();
                backdropSize = ClientSize;
                backdrop = Retro.Render(ClientSize);
            }
            g.DrawImage(backdrop, 0, 0, backdrop.Width, backdrop.Height);
        }
        protected override void Dispose(bool disposing) {
            if (disposing && backdrop != null) { backdrop.Dispose(); backdrop = null; }
            base.Dispose(disposing);
        }
        /// <summary>
        /// The base background paint is not called; the backdrop covers the whole client area.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { DrawBackdrop(e.Graphics); }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The outline path is inset half a pixel so the 1.6-pixel pen lands inside the region
            // and is not clipped.
            using (var path = Aero.Round(new RectangleF(.5f, .5f, Width - 1, Height - 1), 21f))
            using (var outline = new Pen(Color.FromArgb(200, 236, 106, 120), 1.6f))
                e.Graphics.DrawPath(outline, path);
        }
    }

    /// <summary>
    /// Window that tracks a UI scale from the monitor DPI, rescales fonts, and calls LayoutContent
    /// whenever layout is refreshed. Subclasses place controls with S and Place so that positions
    /// follow UiScale.
    /// </summary>
    public class ResponsiveWindow : AeroWindow {
        /// <summary>
        /// Each control's font as first seen, kept as the base that every later scale is applied
        /// to.
        /// </summary>
        readonly Dictionary<Control, Font> fonts = new Dictionary<Control, Font>();
        /// <summary>
        /// Fonts this window created; only these are disposed when replaced, so fonts owned by
        /// other code are left alone.
        /// </summary>
        readonly List<Font> appliedFonts = new List<Font>();
        bool arranging, simulated;
        public float UiScale { get; private set; }

        [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr window);
        [StructLayout(LayoutKind.Sequential)] struct NativeRect { public int Left, Top, Right, Bottom; }

        protected ResponsiveWindow() { UiScale = 1f; AutoScaleMode = AutoScaleMode.None; }
        /// <summary>
        /// Converts a logical size to pixels; for example S(20) at scale 1.5 gives 30.
        /// </summary>
        protected int S(float value) { return (int)Math.Round(value * UiScale); }
        protected virtual Size PreferredSizeLogical { get { return new Size(1000, 740); } }
        protected virtual void LayoutContent() {}

        /// <summary>
        /// Walks the control tree depth-first. A text control gets a pixel-unit font of its base
        /// size times UiScale, so a base size of 10 at scale 1.5 becomes 15 pixels. The font is
        /// replaced only when the size differs by more than 0.02 or the unit is not pixels, which
        /// avoids making new fonts on every layout pass.
        /// </summary>
        void FontsFor(Control root) {
            foreach (Control child in root.Controls) {
                if (child is Label || child is ButtonBase || child is ComboBox || child is ListBox) {
                    Font baseFont; if (!fonts.TryGetValue(child, out baseFont)) { baseFont = (Font)child.Font.Clone(); fonts.Add(child, baseFont); }
                    float size = baseFont.Size * UiScale;
                    if (Math.Abs(child.Font.Size - size) > 0.02f || child.Font.Unit != GraphicsUnit.Pixel) {
                        var old = child.Font;
                        var next = new Font(baseFont.FontFamily, size, baseFont.Style, GraphicsUnit.Pixel);
                        child.Font = next; appliedFonts.Add(next);
                        if (appliedFonts.Remove(old)) old.Dispose();
                    }
                }
                FontsFor(child);
            }
        }
        public void RefreshLayout() {
            // Setting fonts and bounds raises OnLayout again, which calls back here; the flag
            // stops that recursion.
            if (arranging || IsDisposed) return;
            arranging = true;
            try { FontsFor(this); LayoutContent(); Invalidate(true); }
            finally { arranging = false; }
        }
        protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); RefreshLayout(); }
        protected override void OnLoad(EventArgs e) {
            // A preview set up by PreviewLayout keeps its given scale and size and skips DPI
            // detection.
            if (!simulated) {
                // GetDpiForWindow is missing on older Windows, so the graphics DPI is used
                // instead; only the first path holds the scale at 1 or more.
                try { UiScale = Math.Max(1f, GetDpiForWindow(Handle) / 96f); }
                catch (EntryPointNotFoundException) { using (var g = CreateGraphics()) UiScale = g.DpiX / 96f; }
                var work = Screen.FromControl(this).WorkingArea; var preferred = PreferredSizeLogical;
                // On a short screen the logical width is capped at 760; for example a 1040-pixel
                // working height at scale 1.5 is about 693 logical, which is below 720.
                if (work.Height / UiScale < 720) preferred.Width = Math.Min(preferred.Width, 760);
                // The size is the scaled preferred size, limited to the working area less a scaled
                // 20-pixel margin but never below 280. The window is then centered in that area.
                ClientSize = new Size(Math.Min(S(preferred.Width), Math.Max(280, work.Width - S(20))),
                    Math.Min(S(preferred.Height), Math.Max(280, work.Height - S(20))));
                Location = new Point(work.X + (work.Width - Width) / 2, work.Y + (work.Height - Height) / 2);
            }
            base.OnLoad(e); RefreshLayout();
        }
        protected override void WndProc(ref Message m) {
            // Handles the DPI-change message: the low word of WParam is taken as the new DPI, and
            // LParam points to the suggested window rectangle.
            if (m.Msg == 0x02e0) {
                UiScale = Math.Max(.75f, (m.WParam.ToInt64() & 0xffff) / 96f);
                var suggested = (NativeRect)Marshal.PtrToStructure(m.LParam, typeof(NativeRect));
                var work = Screen.FromRectangle(Rectangle.FromLTRB(suggested.Left, suggested.Top, suggested.Right, suggested.Bottom)).WorkingArea;
                int width = Math.Min(suggested.Right - suggested.Left, work.Width), height = Math.Min(suggested.Bottom - suggested.Top, work.Height);
                // The suggested rectangle is shrunk to fit the target monitor's working area and
                // moved inside it, and the message is not passed on to the base handler.
                Bounds = new Rectangle(Math.Max(work.Left, Math.Min(suggested.Left, work.Right - width)), Math.Max(work.Top, Math.Min(suggested.Top, work.Bottom - height)), width, height);
                RefreshLayout(); return;
            }
            base.WndProc(ref m);
        }
        /// <summary>
        /// Positions a control in logical-to-pixel coordinates inside its parent. A parent pane's
        /// Inset and the parent's scroll position are added, and sizes are kept at 1 or more.
        /// </summary>
        protected void Place(Control c, int x, int y, int width, int height) {
            ScrollableControl scroll = c.Parent as ScrollableControl; Point offset = scroll == null ? Point.Empty : scroll.AutoScrollPosition;
            AeroPane pane = c.Parent as AeroPane; int inset = pane == null ? 0 : pane.Inset;
            c.Bounds = new Rectangle(x + inset + offset.X, y + inset + offset.Y, Math.Max(1, width), Math.Max(1, height));
        }
        protected int TextHeight(Label label, int width, int minimum) {
            // Measures the label's text wrapped at the given width, adds a scaled 6-pixel margin,
            // and returns at least the scaled minimum.
            using (Graphics g = CreateGraphics()) return Math.Max(S(minimum), (int)Math.Ceiling(g.MeasureString(label.Text, label.Font, Math.Max(1, width)).Height) + S(6));
        }
        protected void ChromeLayout() {
            // Repositions the close (Chrome 2) and minimize (Chrome 1) buttons at the current
            // scale, 48 and 83 logical pixels from the right edge.
            foreach (Control c in Controls) { var b = c as AeroButton; if (b != null && b.Chrome != 0) b.Bounds = new Rectangle(ClientSize.Width - S(b.Chrome == 2 ? 48 : 83), S(10), S(30), S(28)); }
        }
        /// <summary>
        /// Lays out at a chosen pixel size and scale. It sets the simulated flag first so that a
        /// later OnLoad does not override them.
        /// </summary>
        public void PreviewLayout(Size pixels, float scale) { simulated = true; UiScale = scale; ClientSize = pixels; RefreshLayout(); }
        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            // Fonts are disposed after the controls have been disposed: the base clones and every
            // font this window created.
            if (disposing) { foreach (var pair in fonts) pair.Value.Dispose(); foreach (var font in appliedFonts) font.Dispose(); }
        }
    }
}
