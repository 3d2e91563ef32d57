using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;
using System.Linq;using System.Windows.Forms;using Microsoft.Win32;
using BeatlesLauncher;

namespace BeatlesLauncher{public static class Controls{
public static readonly ControlAction[]Actions=new ControlAction[]{new ControlAction("green","Green / select","1","a"),new ControlAction("red","Red / back","2","b"),new ControlAction("yellow","Yellow","3","y"),new ControlAction("blue","Blue","4","x"),new ControlAction("orange","Orange","5","left_shoulder"),new ControlAction("strum_up","Strum up","Up","dpad_up"),new ControlAction("strum_down","Strum down","Down","dpad_down"),new ControlAction("whammy","Whammy (hold)","W","rstick_right"),new ControlAction("star_power","Beatlemania / Star Power","Tab","back"),new ControlAction("solo","Solo frets (hold)","S","right_shoulder"),new ControlAction("start","Start / pause","Return","start"),new ControlAction("menu_left","Menu: left","Left","dpad_left"),new ControlAction("menu_right","Menu: right","Right","dpad_right"),new ControlAction("accept","Alternate select","Space","a"),new ControlAction("cancel","Alternate back","Backspace","b")};
public static readonly ControlAction[]DrumActions=new ControlAction[]{new ControlAction("red","Red pad / snare","D","b"),new ControlAction("yellow","Yellow pad","F","y"),new ControlAction("blue","Blue pad","J","x"),new ControlAction("green","Green pad / select","K","a"),new ControlAction("orange","Kick pedal","Space","left_shoulder"),new ControlAction("strum_up","Menu: up","Up","dpad_up"),new ControlAction("strum_down","Menu: down","Down","dpad_down"),new ControlAction("star_power","Back button","Tab","back"),new ControlAction("start","Start / pause","Return","start"),new ControlAction("menu_left","Menu: left","Left","dpad_left"),new ControlAction("menu_right","Menu: right","Right","dpad_right"),new ControlAction("accept","Alternate select","1","a"),new ControlAction("cancel","Alternate back","2","b")};
public static readonly ControlAction[]VocalActions=new ControlAction[]{new ControlAction("green","Select (A)","1","a"),new ControlAction("red","Back (B)","2","b"),new ControlAction("yellow","Y button","3","y"),new ControlAction("blue","X button","4","x"),new ControlAction("strum_up","Menu: up","Up","dpad_up"),new ControlAction("strum_down","Menu: down","Down","dpad_down"),new ControlAction("menu_left","Menu: left","Left","dpad_left"),new ControlAction("menu_right","Menu: right","Right","dpad_right"),new ControlAction("star_power","Back button","Tab","back"),new ControlAction("start","Start / pause","Return","start"),new ControlAction("accept","Alternate select","Space","a"),new ControlAction("cancel","Alternate back","Backspace","b")};
/// <summary>
/// Any other value, including null, falls back to the guitar set.
/// </summary>
public static ControlAction[]ForInstrument(string instrument)=>instrument=="drums"?DrumActions:instrument=="vocals"?VocalActions:Actions;
public static string[]RequiredIds(string instrument)=>instrument=="vocals"?new[]{"green","red","start"}:new[]{"green","red","yellow","blue","orange","start"};
/// <summary>
/// The result always holds every guitar id. Ids missing from the instrument's list stay empty, and
/// vocals take the guitar defaults.
/// </summary>
public static Dictionary<string,string>Defaults(string instrument="guitar"){var d=Actions.ToDictionary(a=>a.Id,a=>"");foreach(var a in instrument=="vocals"?Actions:ForInstrument(instrument))d[a.Id]=a.Default;return d;}
/// <summary>
/// A present key keeps its value, with null turned into an empty string. A missing key gets the
/// default, and ids outside Actions are dropped.
/// </summary>
public static Dictionary<string,string>Normalize(Dictionary<string,string>source,string instrument="guitar"){var d=Defaults(instrument);return Actions.ToDictionary(a=>a.Id,a=>source!=null&&source.ContainsKey(a.Id)?source[a.Id]??"":d[a.Id]);}
/// <summary>
/// "Numpad5" is shown as "Num 5".
/// </summary>
public static string Display(string value){switch(value){case"":return"Unassigned";case"Up":return"↑";case"Down":return"↓";case"Left":return"←";case"Right":return"→";case"Return":return"Enter";case"Space":return"Space";case"Backspace":return"Backspace";case"Control":return"Ctrl";case"Escape":return"Esc";case"PageUp":return"Page Up";case"PageDown":return"Page Down";case"Delete":return"Delete";case"Insert":return"Insert";case"Home":return"Home";case"End":return"End";default:return value.StartsWith("Numpad",StringComparison.Ordinal)?"Num "+value.Substring(6):value;}}
/// <summary>
/// This returns null when valid, otherwise the first problem found. Required actions are checked
/// before strum and clashes.
/// </summary>
public static string Validate(Dictionary<string,string>input,string instrument="guitar"){var k=Normalize(input,instrument);var actions=ForInstrument(instrument);foreach(var r in RequiredIds(instrument))if(string.IsNullOrEmpty(k[r]))return"Assign a key to "+actions.First(a=>a.Id==r).Label+".";
if(string.IsNullOrEmpty(k["strum_up"])&&string.IsNullOrEmpty(k["strum_down"]))return instrument=="drums"||instrument=="vocals"?"Assign a menu up or down key.":"Assign at least one strum key.";
// A key may be shared only by actions with the same Output, because they drive the same game
// input. Only the instrument's own actions are checked.
var seen=new Dictionary<string,ControlAction>();foreach(var a in actions){var key=k[a.Id];if(string.IsNullOrEmpty(key))continue;if(!ValidKey(key))return"The key for "+a.Label+" is unavailable. Assign it again.";ControlAction old;if(seen.TryGetValue(key,out old)&&old.Output!=a.Output)return Display(key)+" is assigned to "+old.Label+" and "+a.Label+". Choose different keys.";seen[key]=a;}return null;}
public static bool ValidKey(string key){if(key.Length==1&&((key[0]>='A'&&key[0]<='Z')||(key[0]>='0'&&key[0]<='9')))return true;int n;if(key.StartsWith("F")&&int.TryParse(key.Substring(1),out n)&&n>=1&&n<=24)return true;if(key.StartsWith("Numpad")&&int.TryParse(key.Substring(6),out n)&&n>=0&&n<=9)return true;return new[]{"Escape","Return","Space","Tab","Backspace","Delete","Insert","Home","End","PageUp","PageDown","Left","Right","Up","Down","Shift","Control","Alt","NumpadPlus","NumpadMinus","NumpadStar","NumpadSlash","Backtick","Minus","Plus","Comma","Period","Semicolon","Slash","Backslash","LBracket","RBracket","Quote","CapsLock","NumLock","ScrollLock","Pause","PrintScreen"}.Contains(key);}
/// <summary>
/// When any action uses Shift, Ctrl or Alt, every key is also listed under all eight modifier
/// combinations, presumably so it still registers while a modifier is held. "A" becomes
/// "A,Shift+A,Ctrl+A,Shift+Ctrl+A,Alt+A,Shift+Alt+A,Ctrl+Alt+A,Shift+Ctrl+Alt+A". A modifier key
/// itself appears only in the four combinations that include it.
/// </summary>
public static string Expand(string key,bool modifiers){if(string.IsNullOrEmpty(key)||!modifiers)return key;var all=new List<string>();for(int i=0;i<8;i++)if((key=="Shift"&&(i&1)==0)||(key=="Control"&&(i&2)==0)||(key=="Alt"&&(i&4)==0))continue;else{string m=((i&1)!=0?"Shift+":"")+((i&2)!=0?"Ctrl+":"")+((i&4)!=0?"Alt+":"");all.Add(m+key);}return string.Join(",",all);}
/// <summary>
/// This is an iterator, so normalizing, validating and any ArgumentException happen only when the
/// result is first enumerated, not when the method is called. Actions the instrument lacks are
/// cleared first so filled-in guitar defaults are not emitted.
/// </summary>
public static IEnumerable<string>Arguments(Dictionary<string,string>input,string instrument="guitar"){var keys=Normalize(input,instrument);if(instrument=="drums"||instrument=="vocals"){keys["whammy"]="";keys["solo"]="";}if(instrument=="vocals")keys["orange"]="";
var error=Validate(keys,instrument);if(error!=null)throw new ArgumentException(error);var modifiers=keys.Values.Any(k=>k=="Shift"||k=="Control"||k=="Alt");foreach(var outputKeys in Actions.GroupBy(a=>a.Output)){
// One argument is produced per Output. Keys from every action sharing that Output are joined, with
// blanks dropped and repeats removed.
var joined=string.Join(",",outputKeys.Select(a=>Expand(keys[a.Id],modifiers)).Where(k=>k!="").Distinct());yield return"--keybind_"+outputKeys.Key+"="+joined;}yield return"--mnk_mouse=false";
foreach(var blocked in new[]{"left_trigger","right_trigger","lstick_up","lstick_down","lstick_left","lstick_right","lstick_press","rstick_up","rstick_down","rstick_left","rstick_press","guide"})yield return"--keybind_"+blocked+"=";}}
public static class Microphones{[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,CharSet=System.Runtime.InteropServices.CharSet.Unicode)]struct WaveInCaps{public ushort Mid;public ushort Pid;public uint DriverVersion;[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr,SizeConst=32)]public string Name;public uint Formats;public ushort Channels;public ushort Reserved;}
[System.Runtime.InteropServices.DllImport("winmm.dll")]static extern uint waveInGetNumDevs();[System.Runtime.InteropServices.DllImport("winmm.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]static extern int waveInGetDevCaps(UIntPtr device,out WaveInCaps caps,int size);
/// <summary>
/// The device count is re-read on every pass. Devices whose query fails or whose name is empty are
/// skipped. Any exception ends the scan, keeping the names gathered so far.
/// </summary>
public static List<string>List(){var names=new List<string>();try{for(uint i=0;i<waveInGetNumDevs();i++){WaveInCaps c;if(waveInGetDevCaps(new UIntPtr(i),out c,System.Runtime.InteropServices.Marshal.SizeOf(typeof(WaveInCaps)))==0&&!string.IsNullOrEmpty(c.Name))names.Add(c.Name);}}catch{}return names;}}
public sealed class InputDevice{public string Id;public string Name;public override string ToString(){return Name;}}
public static class ControllerDevices{
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]struct NativeDevice{[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray,SizeConst=128)]public byte[]Id;[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray,SizeConst=256)]public byte[]Name;public int Buttons;public int Axes;public int Hats;}
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]public struct State{public ulong Buttons;[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray,SizeConst=16)]public int[]Axes;[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray,SizeConst=4)]public byte[]Hats;public int AxisCount;public int HatCount;}
[System.Runtime.InteropServices.DllImport("kernel32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]static extern IntPtr LoadLibrary(string path);
/// <summary>
/// The library is loaded by full path when the type is first used, so the DllImports below resolve
/// to this already loaded module. Zero means it is missing, and every native call checks for that
/// first.
/// </summary>
static readonly IntPtr library=LoadLibrary(Path.Combine(GameFiles.AppRoot,"runtime","beatles-input.dll"));
[System.Runtime.InteropServices.DllImport("beatles-input.dll",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]static extern int BR_List([System.Runtime.InteropServices.Out]NativeDevice[]devices,int capacity);
[System.Runtime.InteropServices.DllImport("beatles-input.dll",CharSet=System.Runtime.InteropServices.CharSet.Ansi,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]static extern int BR_Read(string id,out State state);
[System.Runtime.InteropServices.DllImport("beatles-input.dll",CharSet=System.Runtime.InteropServices.CharSet.Ansi,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]public static extern float BR_Value(ref State state,string binding);
public static string Status="Scanning for controllers…";
/// <summary>
/// Decoding stops at the first NUL, or uses the whole buffer if there is none.
/// </summary>
static string Utf8(byte[]value){int i=Array.IndexOf(value,(byte)0);return System.Text.Encoding.UTF8.GetString(value,0,i<0?value.Length:i);}
/// <summary>
/// A result of -2 means still scanning, and other negatives mean setup failed. The loop below
/// clamps to the 32 slots in case a larger count is reported.
/// </summary>
public static List<InputDevice>List(){var result=new List<InputDevice>();if(library==IntPtr.Zero){Status="Controller support is missing. Extract the complete package.";return result;}var devices=new NativeDevice[32];int count=BR_List(devices,devices.Length);Status=count==-2?"Scanning for controllers…":count<0?"Could not initialize controller support.":count==0?"No controller connected. Connect a Windows-compatible controller or guitar.":"Select a device, then click an action to assign its button, D-pad or axis.";
for(int i=0;i<Math.Min(count,devices.Length);i++)result.Add(new InputDevice{Id=Utf8(devices[i].Id),Name=Utf8(devices[i].Name)});return result;}
/// <summary>
/// On failure, state stays zeroed.
/// </summary>
public static bool Read(string id,out State state){state=new State();return library!=IntPtr.Zero&&BR_Read(id,out state)!=0;}
/// <summary>
/// Defaults are matched to Controls.Actions by position, so this array must keep the same length of
/// 15 and the same order; reordering Actions shifts every controller default. Index 7 is whammy and
/// index 9 is solo, which drums clear.
/// </summary>
public static Dictionary<string,string>Defaults(string instrument="guitar"){var values=new[]{"button:0","button:1","button:3","button:2","button:4","hat:0:1","hat:0:4","","button:6","button:5","button:7","hat:0:8","hat:0:2","button:0","button:1"};if(instrument=="drums"){values[7]="";values[9]="";}return Controls.Actions.Select((a,i)=>new{Id=a.Id,Value=values[i]}).ToDictionary(x=>x.Id,x=>x.Value);}
public static Dictionary<string,string>Normalize(Dictionary<string,string>source,string instrument="guitar"){var d=Defaults(instrument);return Controls.Actions.ToDictionary(a=>a.Id,a=>source!=null&&source.ContainsKey(a.Id)?source[a.Id]??"":d[a.Id]);}
/// <summary>
/// Button and axis numbers are shown from 1. Hat 0 is shown without a number.
/// </summary>
public static string Display(string binding){if(string.IsNullOrEmpty(binding))return"Unassigned";var p=binding.Split(':');int n;if(p.Length<2||!int.TryParse(p[1],out n))return"Unassigned";if(p[0]=="button")return"Button "+(n+1);if(p[0]=="hat"&&p.Length==3)return"D-pad "+(p[2]=="1"?"↑":p[2]=="4"?"↓":p[2]=="8"?"←":"→")+(n==0?"":" "+(n+1));if(p[0]=="axis"&&p.Length==4)return"Axis "+(n+1)+(p[3]=="32767"?" +":" −");return"Unassigned";}
/// <summary>
/// An empty value means unassigned and passes. Buttons must be below 64 to fit the 64-bit mask.
/// Hats must be below 4 with one direction bit. Axes must be below 16, with the rest value in
/// 16-bit range and the target at an extreme that differs from the rest value.
/// </summary>
public static bool ValidBinding(string value){if(string.IsNullOrEmpty(value))return true;var p=value.Split(':');int n;if(p.Length<2||!int.TryParse(p[1],out n)||n<0)return false;if(p[0]=="button")return p.Length==2&&n<64;if(p[0]=="hat")return p.Length==3&&n<4&&new[]{"1","2","4","8"}.Contains(p[2]);int min,max;return p[0]=="axis"&&p.Length==4&&n<16&&int.TryParse(p[2],out min)&&int.TryParse(p[3],out max)&&min>=-32768&&min<=32767&&(max==-32768||max==32767)&&min!=max;}
/// <summary>
/// Unlike Controls.Validate, this does not normalize, so bindings must already contain every id. An
/// axis is compared without its rest value, so the same axis and direction captured from different
/// resting positions counts as one input.
/// </summary>
public static string Validate(Dictionary<string,string>bindings,string instrument="guitar"){var actions=Controls.ForInstrument(instrument);foreach(var id in Controls.RequiredIds(instrument))if(string.IsNullOrEmpty(bindings[id]))return"Assign an input to "+actions.First(a=>a.Id==id).Label+".";if(bindings["strum_up"]==""&&bindings["strum_down"]=="")return instrument=="drums"||instrument=="vocals"?"Assign a menu up or down input.":"Assign at least one strum input.";var owner=new Dictionary<string,ControlAction>();foreach(var a in actions){var value=bindings[a.Id];if(!ValidBinding(value))return"Assign a valid input to "+a.Label+".";if(value=="")continue;var p=value.Split(':');var physical=p[0]=="axis"?p[0]+":"+p[1]+":"+p[3]:value;ControlAction prior;if(owner.TryGetValue(physical,out prior)&&prior.Output!=a.Output)return Display(value)+" is assigned to both "+prior.Label+" and "+a.Label+".";owner[physical]=a;}return null;}
/// <summary>
/// Capture order is newly pressed buttons (lowest index first), then newly set hat bits, then any
/// axis that moved more than 14000. An axis going from 0 to 20000 on axis 2 gives "axis:2:0:32767".
/// Only hats and axes counted in both states are compared. The result is null when nothing
/// qualifies.
/// </summary>
public static string Capture(State before,State now){ulong pressed=now.Buttons&~before.Buttons;for(int i=0;i<64;i++)if((pressed&(1UL<<i))!=0)return"button:"+i;for(int i=0;i<Math.Min(before.HatCount,now.HatCount);i++)foreach(int bit in new[]{1,2,4,8})if((now.Hats[i]&bit)!=0&&(before.Hats[i]&bit)==0)return"hat:"+i+":"+bit;for(int i=0;i<Math.Min(before.AxisCount,now.AxisCount);i++)if(Math.Abs(now.Axes[i]-before.Axes[i])>14000)return"axis:"+i+":"+before.Axes[i]+":"+(now.Axes[i]>before.Axes[i]?32767:-32768);return null;}
/// <summary>
/// The format is "id=value" pairs joined by ";" in Actions order. Whammy and solo are always
/// written empty for drums and vocals.
/// </summary>
public static string Serialize(Dictionary<string,string>bindings,string instrument="guitar"){var error=Validate(bindings,instrument);if(error!=null)throw new ArgumentException(error);return string.Join(";",Controls.Actions.Select(a=>a.Id+"="+((instrument=="drums"||instrument=="vocals")&&(a.Id=="whammy"||a.Id=="solo")?"":bindings[a.Id])));}}
/// <summary>
/// Exit codes are 0 for started, 1 for already running, 2 for not set up, and 3 for any failure.
/// </summary>
static class DirectPlay{[STAThread]static int Main(){try{if(Process.GetProcessesByName("beatlesrockband-guitar").Length>0){MessageBox.Show("The game is already running.","The Beatles: Rock Band",MessageBoxButtons.OK,MessageBoxIcon.Information);return 1;}var s=GameFiles.LoadSettings();var c=GameFiles.Check(s.XexPath);if(!c.Ready){MessageBox.Show("Open BeatlesRockBandLauncher.exe first to choose your game and settings.\n\n"+c.Message,"The Beatles: Rock Band",MessageBoxButtons.OK,MessageBoxIcon.Information);return 2;}var process=GameFiles.Start(s,c.Root);if(process==null)throw new Exception("Windows could not start the game.");return 0;}catch(Exception ex){MessageBox.Show("Could not start the game.\n\n"+ex.Message,"The Beatles: Rock Band",MessageBoxButtons.OK,MessageBoxIcon.Error);return 3;}}}}
