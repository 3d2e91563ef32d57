using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace BeatlesLauncher {
[DataContract] public class Settings {
    [DataMember] public bool Fullscreen;
    [DataMember] public bool DolbyDigital;

    /// <summary>
    /// DataContractJsonSerializer runs no constructor or field initializer, so the defaults are set
    /// here. Members missing from the JSON keep these values. Keys, DrumKeys, XexPath, Fullscreen
    /// and the binding maps are not set here; LoadSettings normalizes the key maps and replaces
    /// null binding maps.
    /// </summary>
    [OnDeserializing] void DefaultsBeforeRead(StreamingContext context) {
        Width = 1280; Height = 720; Volume = 100; PerformanceMode = true;
        DolbyDigital = false; InputDevice = "keyboard"; Instrument = "guitar";
        Player2Device = ""; Player2Instrument = "bass"; Player3Device = "";
        Player3Instrument = "drums"; Player4Device = ""; Player4Instrument = "guitar";
        Microphone = "default"; UserName = "User"; MicGain = 100;
        MicLatency = 5; AudioBuffer = 8;
    }
    [DataMember] public string XexPath = "";
    [DataMember] public int Width = 1280;
    [DataMember] public int Height = 720;
    [DataMember] public bool PerformanceMode = true;
    [DataMember] public int Volume = 100;
    [DataMember] public Dictionary<string,string> Keys = Controls.Defaults("guitar");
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
    [DataMember] public Dictionary<string,string> DrumKeys = Controls.Defaults("drums");
    [DataMember] public Dictionary<string,Dictionary<string,string>> DrumDeviceBindings = new Dictionary<string,Dictionary<string,string>>();
    [DataMember] public Dictionary<string,Dictionary<string,string>> DeviceBindings = new Dictionary<string,Dictionary<string,string>>();
}
[DataContract] public class GameFile { [DataMember] public string Path; [DataMember] public long Size; }
[DataContract] public class GameManifest { [DataMember] public string XexSha256; [DataMember] public List<GameFile> Files; }
/// <summary>
/// Root is set only when Ready is true.
/// </summary>
public class CheckResult { public bool Ready; public string Message; public string Root; public string Hash; }
public static class GameFiles {
    public static readonly string AppRoot = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string SettingsPath = Path.Combine(AppRoot, "launcher-settings.json");
    public static T ReadJson<T>(string path) { using (var stream=File.OpenRead(path)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream); }
    /// <summary>
    /// Writing to a temp file first leaves the previous file intact if serialization fails.
    /// File.Replace needs an existing destination, so the first save moves instead. File.Create
    /// overwrites any leftover .tmp.
    /// </summary>
    public static void WriteJson<T>(string path, T value) { var temp=path+".tmp"; using (var stream=File.Create(temp)) new DataContractJsonSerializer(typeof(T)).WriteObject(stream,value); if (File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path); }
    static string NormalizeInstrument(string value, string fallback) { return value=="guitar"||value=="bass"||value=="drums"||value=="vocals"?value:fallback; }
    static bool MicrophoneActive(Settings settings) { return settings.Microphone!="off" && NormalizeInstrument(settings.Instrument, "guitar")=="vocals"; }
    /// <summary>
    /// Keeps only printable ASCII 32..126, trims, cuts to 15 characters and trims again. Empty
    /// input falls back to "User". Example: "  ab\tcd " gives "abcd".
    /// </summary>
    public static string CleanUserName(string value) { var cleaned=new string((value??"").Where(ch=>ch>=32&&ch<=126).ToArray()).Trim(); if(cleaned.Length>15)cleaned=cleaned.Substring(0,15).Trim(); return cleaned.Length==0?"User":cleaned; }
    /// <summary>
    /// Any read or parse failure, or a null result, gives fresh defaults. Players 2-4 may not be
    /// vocals because only player 1 drives the microphone. A "keyboard" device for them becomes "",
    /// meaning no extra controller. Clamps: MicGain 0..400, MicLatency 5..100, AudioBuffer 4..16.
    /// </summary>
    public static Settings LoadSettings() { try { var settings=ReadJson<Settings>(SettingsPath); if(settings!=null){settings.Keys=Controls.Normalize(settings.Keys,"guitar");settings.DrumKeys=Controls.Normalize(settings.DrumKeys,"drums");settings.Instrument=NormalizeInstrument(settings.Instrument,"guitar");settings.Player2Instrument=NormalizeInstrument(settings.Player2Instrument,"bass");settings.Player3Instrument=NormalizeInstrument(settings.Player3Instrument,"drums");settings.Player4Instrument=NormalizeInstrument(settings.Player4Instrument,"guitar");if(settings.Player2Instrument=="vocals")settings.Player2Instrument="guitar";if(settings.Player3Instrument=="vocals")settings.Player3Instrument="guitar";if(settings.Player4Instrument=="vocals")settings.Player4Instrument="guitar";if(settings.Player2Device==null||settings.Player2Device=="keyboard")settings.Player2Device="";if(settings.Player3Device==null||settings.Player3Device=="keyboard")settings.Player3Device="";if(settings.Player4Device==null||settings.Player4Device=="keyboard")settings.Player4Device="";if(settings.DrumDeviceBindings==null)settings.DrumDeviceBindings=new Dictionary<string,Dictionary<string,string>>();if(string.IsNullOrEmpty(settings.InputDevice))settings.InputDevice="keyboard";if(settings.DeviceBindings==null)settings.DeviceBindings=new Dictionary<string,Dictionary<string,string>>();if(string.IsNullOrEmpty(settings.Microphone))settings.Microphone="default";settings.UserName=CleanUserName(settings.UserName);settings.MicGain=Math.Max(0,Math.Min(400,settings.MicGain));settings.MicLatency=Math.Max(5,Math.Min(100,settings.MicLatency));settings.AudioBuffer=Math.Max(4,Math.Min(16,settings.AudioBuffer));return settings;} } catch {} return new Settings(); }
    /// <summary>
    /// Checks run in order: path, file name, manifest, XEX hash, each manifest file's existence and
    /// size, then the runtime. Only a fully passing check sets Ready and Root. A hash mismatch
    /// still returns the computed hash. Manifest paths use '/', and only the first three problem
    /// files are named.
    /// </summary>
    public static CheckResult Check(string xex) { try { if (string.IsNullOrWhiteSpace(xex)||!File.Exists(xex)) return Bad("Choose default.xex from your extracted copy of the game."); if (!string.Equals(Path.GetFileName(xex),"default.xex",StringComparison.OrdinalIgnoreCase)) return Bad("The executable must be named default.xex inside the game folder."); var manifest=ReadJson<GameManifest>(Path.Combine(AppRoot,"game-files.json")); if(manifest==null || manifest.Files==null || string.IsNullOrWhiteSpace(manifest.XexSha256)) return Bad("The launcher verification file is missing. Extract the complete package again."); string hash; using(var sha=SHA256.Create())using(var stream=File.OpenRead(xex))hash=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",""); if(!string.Equals(hash,manifest.XexSha256,StringComparison.OrdinalIgnoreCase)) return new CheckResult{Message="This XEX version is not supported by this port yet.",Hash=hash}; var root=Path.GetDirectoryName(Path.GetFullPath(xex)); var missing=new List<string>(); var different=new List<string>(); foreach(var file in manifest.Files){ var info=new FileInfo(Path.Combine(root,file.Path.Replace('/',Path.DirectorySeparatorChar))); if(!info.Exists) missing.Add(file.Path); else if(info.Length!=file.Size) different.Add(file.Path); } if(missing.Count!=0) return Bad("Missing disc files: "+string.Join(", ",missing.Take(3))+(missing.Count>3?" and others.":".")+" Keep the XEX beside the complete gen folder."); if(different.Count!=0) return Bad("Some files are incomplete or from another version: "+string.Join(", ",different.Take(3))+". Check your disc extraction."); if(!File.Exists(RuntimeExe)) return Bad("The port executable is missing. Extract the complete package before playing."); return new CheckResult{Ready=true,Root=root,Hash=hash,Message="Game files found. Ready to play."}; } catch(UnauthorizedAccessException){ return Bad("Could not read that folder. Choose a location you can access."); } catch(Exception ex){ return Bad("Could not verify the game: "+ex.Message); } }
    static CheckResult Bad(string message) { return new CheckResult{Message=message}; }
    public static string RuntimeExe { get { return Path.Combine(AppRoot,"runtime","beatlesrockband-guitar.exe"); } }
    /// <summary>
    /// Follows Windows command-line parsing. Backslashes are doubled only before a quote or the
    /// closing quote. Examples: a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\". Empty input
    /// becomes "".
    /// </summary>
    public static string Quote(string argument) { var result=new System.Text.StringBuilder("\""); int slashes=0; foreach(char c in argument){ if(c=='\\'){slashes++;continue;} if(c=='"'){result.Append('\\',slashes*2+1);result.Append('"');slashes=0;continue;} result.Append('\\',slashes);slashes=0;result.Append(c); } result.Append('\\',slashes*2); result.Append('"'); return result.ToString(); }
    public static string Arguments(Settings settings, string root, string log) {
        var instrument=NormalizeInstrument(settings.Instrument,"guitar");
        // Dolby Digital always uses 16 queued frames and ignores AudioBuffer. Otherwise the buffer
        // is clamped to 4..16.
        int maximumFrames=settings.DolbyDigital?16:Math.Max(4,Math.Min(16,settings.AudioBuffer));
        // "../logs" is relative to the runtime folder, which Start sets as the working directory,
        // so it resolves to AppRoot/logs.
        var args=new List<string>{"--game_data_root="+root.Replace('\\','/'),
         "--user_data_root="+Path.Combine(AppRoot,"userdata").Replace('\\','/'),
         "--cache_root="+Path.Combine(AppRoot,"cache").Replace('\\','/'),
         "--log_file=../logs/"+Path.GetFileName(log),
         "--gpu_plugin=xenos","--windows_audio","--audio_render_pacing","--mnk_mode",
         "--keyboard_guitar","--input_instrument="+instrument,
         "--window_width="+settings.Width,"--window_height="+settings.Height,
         "--fullscreen="+settings.Fullscreen.ToString().ToLowerInvariant(),
         "--audio_dolby_digital="+settings.DolbyDigital.ToString().ToLowerInvariant(),
         "--d3d12_nonblocking_pipeline_creation="+settings.PerformanceMode.ToString().ToLowerInvariant(),
         "--game_volume="+Math.Max(0,Math.Min(100,settings.Volume)),"--audio_maxqframes="+maximumFrames};
        // Drums use DrumKeys; every other instrument uses Keys.
        args.AddRange(Controls.Arguments(instrument == "drums" ? settings.DrumKeys : settings.Keys, instrument));
        if(!string.IsNullOrEmpty(settings.InputDevice) && settings.InputDevice!="keyboard") {
            var bindings=instrument == "drums" ? settings.DrumDeviceBindings : settings.DeviceBindings;
            // A device with no saved bindings gets the defaults for the instrument.
            Dictionary<string,string> bound; if(bindings==null||!bindings.TryGetValue(settings.InputDevice,out bound))bound=ControllerDevices.Defaults(instrument);
            args.Add("--controller_device="+settings.InputDevice);args.Add("--controller_bindings="+ControllerDevices.Serialize(ControllerDevices.Normalize(bound,instrument),instrument));
        }else args.Add("--controller_device=keyboard");
        args.Add("--isolate_input_devices=true");
        args.Add("--user_display_name="+CleanUserName(settings.UserName));
        // The virtual microphone is enabled only when player 1 plays vocals and Microphone is not
        // "off". "default" sends no device argument.
        if(!MicrophoneActive(settings)) args.Add("--virtual_microphone=false");
        else {
            args.Add("--virtual_microphone=true");args.Add("--virtual_microphone_port=0");
            args.Add("--virtual_microphone_gain="+settings.MicGain);
            args.Add("--virtual_microphone_latency_ms="+settings.MicLatency);
            if(settings.Microphone!="default")args.Add("--virtual_microphone_device="+settings.Microphone);
        }
        // Extra players are indexed 1..3, standing for players 2..4.
        AddPlayerControllerArgs(args,1,settings.Player2Device,settings.Player2Instrument,settings);
        AddPlayerControllerArgs(args,2,settings.Player3Device,settings.Player3Instrument,settings);
        AddPlayerControllerArgs(args,3,settings.Player4Device,settings.Player4Instrument,settings);
        return string.Join(" ",args.Select(Quote));
    }
    static void AddPlayerControllerArgs(List<string> args, int player, string device, string instrument, Settings settings) {
        if(string.IsNullOrEmpty(device)||device=="keyboard")return;
        // Player 3 and player 4 both fall back to drums here. Vocals become guitar because the
        // microphone belongs to player 1 only.
        instrument=NormalizeInstrument(instrument,player==1?"bass":"drums");
        if(instrument=="vocals")instrument="guitar";
        var bindings=instrument=="drums"?settings.DrumDeviceBindings:settings.DeviceBindings;
        Dictionary<string,string> bound;
        if(bindings==null||!bindings.TryGetValue(device,out bound))bound=ControllerDevices.Defaults(instrument);
        args.Add("--controller_device_"+player+"="+device);
        args.Add("--controller_instrument_"+player+"="+instrument);
        args.Add("--controller_bindings_"+player+"="+ControllerDevices.Serialize(ControllerDevices.Normalize(bound,instrument),instrument));
    }
    /// <summary>
    /// Settings are saved before the runtime starts, so a failed launch still keeps them. Log names
    /// have one-second resolution, so two launches in the same second share a file.
    /// </summary>
    public static Process Start(Settings settings, string root) { Directory.CreateDirectory(Path.Combine(AppRoot,"userdata")); Directory.CreateDirectory(Path.Combine(AppRoot,"cache")); Directory.CreateDirectory(Path.Combine(AppRoot,"logs")); string log=Path.Combine(AppRoot,"logs","game-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".log"); WriteJson(SettingsPath,settings); var info=new ProcessStartInfo(RuntimeExe,Arguments(settings,root,log)){WorkingDirectory=Path.GetDirectoryName(RuntimeExe),UseShellExecute=false}; return Process.Start(info); }
}
public sealed class ControlAction {
    public string Id; public string Label; public string Default; public string Output;
    public ControlAction(string id,string label,string key,string output){Id=id;Label=label;Default=key;Output=output;}
}
}
