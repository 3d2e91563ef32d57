/*
 * Main either runs a command-line mode that writes its result to a file and returns an exit code,
 * or opens the launcher window; game checks and process starts go through GameFiles. Controls
 * holds the keyboard tables for guitar, drums and vocals. Normalize turns any key map into one
 * entry per guitar action id, Validate checks that map against the chosen instrument's table, and
 * Arguments turns a valid map into --keybind_ options grouped by controller output.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Text;

namespace BeatlesLauncher {
internal static class Program {
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    /// <summary>
    /// Exit codes are 0 for success, 2 when the game check is not ready, and 1 when any exception
    /// escapes.
    /// </summary>
    [STAThread] static int Main(string[] args) {
        try {
            // Usage is --self-test <report file> <game path>: it writes ready, message, hash and
            // the launch arguments as key=value lines, but starts nothing.
            if (args.Length>=3 && args[0]=="--self-test") {
                CheckResult result=GameFiles.Check(args[2]);
                Settings probe=new Settings{XexPath=args[2]};
                // When Check finds no root, the fixed path "C:/No game" is passed instead, so the
                // arguments line is still written.
                File.WriteAllText(args[1],"ready="+result.Ready+"\nmessage="+result.Message+"\nhash="+result.Hash+"\narguments="+GameFiles.Arguments(probe,result.Root??"C:/No game",Path.Combine(GameFiles.AppRoot,"logs","test.log")),Encoding.UTF8);
                return result.Ready?0:2;
            }
            // Usage is --launch-once <report file> <game path>: it writes the check message on
            // failure, or the started process id on success.
            if (args.Length>=3 && args[0]=="--launch-once") {
                CheckResult result=GameFiles.Check(args[2]);
                if (!result.Ready) { File.WriteAllText(args[1],result.Message); return 2; }
                Process p=GameFiles.Start(new Settings{XexPath=args[2]},result.Root);
                File.WriteAllText(args[1],p.Id.ToString());
                return 0;
            }
            // Visual styles must be enabled before any form is created, so every mode that builds
            // a form comes after this, while the two modes above create none.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length>=2 && args[0]=="--render-icon") { SleeveArt.SaveIcon(args[1]); return 0; }
            if (args.Length>=2 && args[0]=="--render-controls") { using(ControlsForm controls=new ControlsForm(Controls.Defaults(),true)) controls.Render(args[1]); return 0; }
            if (args.Length>=2 && args[0]=="--render-preview") {
                // A third argument of "-" means no game path, the same as leaving it out.
                using(LauncherForm form=new LauncherForm(args.Length>2 && args[2]!="-"?args[2]:null,true)) {
                    int render_screen;
                    // An optional fourth argument is used only if it parses as an integer, and is
                    // passed to Navigate before the form is drawn to the image file.
                    if (args.Length>3 && int.TryParse(args[3],out render_screen)) form.Navigate(1,render_screen);
                    form.Render(args[1]);
                }
                return 0;
            }
            // Only a leading --xex followed by a path passes a game path to the window; any other
            // arguments open it with none.
            Application.Run(new LauncherForm(args.Length>1 && args[0]=="--xex"?args[1]:null,false));
            return 0;
        } catch(Exception ex) {
            // In command-line modes the exception text goes to the file named by the second
            // argument instead of a dialog. --xex names the game, so it gets the dialog.
            if (args.Length>1 && args[0].StartsWith("--") && args[0]!="--xex") File.WriteAllText(args[1],ex.ToString());
            else MessageBox.Show(ex.Message,"The Beatles: Rock Band PC",MessageBoxButtons.OK,MessageBoxIcon.Error);
            return 1;
        }
    }
}
/// <summary>
/// One bindable action: Default is the key name used when the user has set none, and Output is the
/// controller output name that Arguments puts after --keybind_.
/// </summary>
public sealed class ControlAction {
    public string Id, Label, Default, Output;
    public ControlAction(string id,string label,string key,string output) { Id=id; Label=label; Default=key; Output=output; }
}
public static class Controls {
    /// <summary>
    /// This guitar table is the master list: Normalize and Defaults key every map by these 15 ids,
    /// and Arguments groups these entries by Output.
    /// </summary>
    public static readonly ControlAction[] Actions=new ControlAction[] {
        new ControlAction("green","Green / select","1","a"), new ControlAction("red","Red / back","2","b"),
        new ControlAction("yellow","Yellow","3","y"), new ControlAction("blue","Blue","4","x"),
        new ControlAction("orange","Orange","5","left_shoulder"), new ControlAction("strum_up","Strum up","Up","dpad_up"),
        new ControlAction("strum_down","Strum down","Down","dpad_down"), new ControlAction("whammy","Whammy (hold)","W","rstick_right"),
        new ControlAction("star_power","Beatlemania / Star Power","Tab","back"), new ControlAction("solo","Solo frets (hold)","S","right_shoulder"),
        new ControlAction("start","Start / pause","Return","start"), new ControlAction("menu_left","Menu: left","Left","dpad_left"),
        new ControlAction("menu_right","Menu: right","Right","dpad_right"),
        new ControlAction("accept","Alternate select","Space","a"),
        new ControlAction("cancel","Alternate back","Backspace","b") };

    /// <summary>
    /// The drum table has no whammy or solo entry and gives shared ids drum meanings, such as
    /// orange for the kick pedal and strum_up for menu up.
    /// </summary>
    public static readonly ControlAction[] DrumActions=new ControlAction[] {
        new ControlAction("red","Red pad / snare","D","b"), new ControlAction("yellow","Yellow pad","F","y"),
        new ControlAction("blue","Blue pad","J","x"), new ControlAction("green","Green pad / select","K","a"),
        new ControlAction("orange","Kick pedal","Space","left_shoulder"), new ControlAction("strum_up","Menu: up","Up","dpad_up"),
        new ControlAction("strum_down","Menu: down","Down","dpad_down"),
        new ControlAction("star_power","Back button","Tab","back"), new ControlAction("start","Start / pause","Return","start"),
        new ControlAction("menu_left","Menu: left","Left","dpad_left"), new ControlAction("menu_right","Menu: right","Right","dpad_right"),
        new ControlAction("accept","Alternate select","1","a"), new ControlAction("cancel","Alternate back","2","b") };

    /// <summary>
    /// The vocal table drops orange, whammy and solo, leaving only button and menu actions.
    /// </summary>
    public static readonly ControlAction[] VocalActions=new ControlAction[] {
        new ControlAction("green","Select (A)","1","a"), new ControlAction("red","Back (B)","2","b"),
        new ControlAction("yellow","Y button","3","y"), new ControlAction("blue","X button","4","x"),
        new ControlAction("strum_up","Menu: up","Up","dpad_up"), new ControlAction("strum_down","Menu: down","Down","dpad_down"),
        new ControlAction("menu_left","Menu: left","Left","dpad_left"), new ControlAction("menu_right","Menu: right","Right","dpad_right"),
        new ControlAction("star_power","Back button","Tab","back"), new ControlAction("start","Start / pause","Return","start"),
        new ControlAction("accept","Alternate select","Space","a"), new ControlAction("cancel","Alternate back","Backspace","b") };

    public static ControlAction[] ForInstrument(string instrument) {
        if (instrument=="drums") return DrumActions;
        if (instrument=="vocals") return VocalActions;
        return Actions;
    }

    public static string[] RequiredIds(string instrument) {
        // Vocals need only select, back and start; the other instruments also need all five
        // coloured ids.
        return instrument=="vocals" ? new string[] {"green","red","start"} : new string[] {"green","red","yellow","blue","orange","start"};
    }

    public static Dictionary<string,string> Defaults(string instrument="guitar") {
        Dictionary<string,string> result=Actions.ToDictionary(a=>a.Id,a=>"");
        // Vocals take their defaults from the guitar table, so orange, whammy and solo start with
        // the keys 5, W and S; Arguments blanks those three for vocals.
        foreach(ControlAction action in instrument=="vocals" ? Actions : ForInstrument(instrument)) result[action.Id]=action.Default;
        return result;
    }

    public static Dictionary<string,string> Normalize(Dictionary<string,string> source,string instrument="guitar") {
        Dictionary<string,string> defaults=Defaults(instrument);
        // Ids missing from the source take the instrument default, while a present id with a null
        // value becomes "", meaning unassigned. Ids that are not in the guitar table are dropped.
        return Actions.ToDictionary(a=>a.Id,a=>source!=null && source.ContainsKey(a.Id)?(source[a.Id]??""):defaults[a.Id]);
    }

    public static string Display(string value) {
        switch(value) {
            case "": return "Unassigned"; case "Up": return "↑"; case "Down": return "↓"; case "Left": return "←"; case "Right": return "→";
            case "Return": return "Enter"; case "Space": return "Space"; case "Backspace": return "Backspace"; case "Control": return "Ctrl"; case "Escape": return "Esc";
            case "PageUp": return "Page Up"; case "PageDown": return "Page Down"; case "Delete": return "Delete"; case "Insert": return "Insert"; case "Home": return "Home"; case "End": return "End";
            // Numpad keys lose their prefix, so "Numpad5" shows as "Num 5" and "NumpadPlus" as
            // "Num Plus"; any unknown name is shown as it is.
            default: return value.StartsWith("Numpad",StringComparison.Ordinal)?"Num "+value.Substring(6):value;
        }
    }

    /// <summary>
    /// Returns null when the map is usable, otherwise a message for the user. Only the instrument's
    /// own actions are checked for key validity and clashes.
    /// </summary>
    public static string Validate(Dictionary<string,string> input,string instrument="guitar") {
        Dictionary<string,string> keys=Normalize(input,instrument); ControlAction[] actions=ForInstrument(instrument);
        foreach(string required in RequiredIds(instrument)) if (string.IsNullOrEmpty(keys[required])) return "Assign a key to "+actions.First(a=>a.Id==required).Label+".";
        if (string.IsNullOrEmpty(keys["strum_up"]) && string.IsNullOrEmpty(keys["strum_down"])) return (instrument=="drums" || instrument=="vocals") ? "Assign a menu up or down key." : "Assign at least one strum key.";
        Dictionary<string,ControlAction> used=new Dictionary<string,ControlAction>();
        foreach(ControlAction action in actions) {
            string key=keys[action.Id];
            if (string.IsNullOrEmpty(key)) continue;
            if (!ValidKey(key)) return "The key for "+action.Label+" is unavailable. Assign it again.";
            ControlAction previous;
            // One key may drive two actions only when they share an Output. With guitar defaults,
            // setting accept to 1 is allowed because green is also 1 and both send "a", but
            // setting red to 1 is rejected.
            if (used.TryGetValue(key,out previous) && previous.Output!=action.Output)
                return Display(key)+" is assigned to "+previous.Label+" and "+action.Label+". Choose different keys.";
            used[key]=action;
        }
        return null;
    }

    /// <summary>
    /// Accepts uppercase A–Z, digits, F1–F24, Numpad0–Numpad9, and the fixed list of named keys
    /// below.
    /// </summary>
    public static bool ValidKey(string key) {
        if (key.Length==1) {
            char c=key[0];
            if ((c>='A' && c<='Z') || (c>='0' && c<='9')) return true;
        }
        int number;
        if (key.StartsWith("F") && int.TryParse(key.Substring(1),out number) && number>=1 && number<=24) return true;
        if (key.StartsWith("Numpad") && int.TryParse(key.Substring(6),out number) && number>=0 && number<=9) return true;
        return new string[] {"Escape","Return","Space","Tab","Backspace","Delete","Insert","Home","End","PageUp","PageDown","Left","Right","Up","Down","Shift","Control","Alt","NumpadPlus","NumpadMinus","NumpadStar","NumpadSlash","Backtick","Minus","Plus","Comma","Period","Semicolon","Slash","Backslash","LBracket","RBracket","Quote","CapsLock","NumLock","ScrollLock","Pause","PrintScreen"}.Contains(key);
    }

    /// <summary>
    /// In modifier mode, the key is listed once for each combination of Shift, Ctrl and Alt. "A"
    /// gives eight variants:
    /// "A,Shift+A,Ctrl+A,Shift+Ctrl+A,Alt+A,Shift+Alt+A,Ctrl+Alt+A,Shift+Ctrl+Alt+A".
    /// </summary>
    public static string Expand(string key,bool modifiers) {
        if (string.IsNullOrEmpty(key) || !modifiers) return key;
        List<string> variants=new List<string>();
        for(int mask=0;mask<8;mask++) {
            // A modifier key always carries its own prefix, so "Control" yields four variants:
            // "Ctrl+Control,Shift+Ctrl+Control,Ctrl+Alt+Control,Shift+Ctrl+Alt+Control".
            if (key=="Shift" && (mask&1)==0) continue;
            if (key=="Control" && (mask&2)==0) continue;
            if (key=="Alt" && (mask&4)==0) continue;
            string prefix=((mask&1)!=0?"Shift+":"")+((mask&2)!=0?"Ctrl+":"")+((mask&4)!=0?"Alt+":"");
            variants.Add(prefix+key);
        }
        return string.Join(",",variants);
    }

    /// <summary>
    /// This is an iterator, so the ArgumentException for an invalid map is raised on the first
    /// enumeration, not when the method is called.
    /// </summary>
    public static IEnumerable<string> Arguments(Dictionary<string,string> input,string instrument="guitar") {
        Dictionary<string,string> keys=Normalize(input,instrument);
        // Actions that the instrument has no use for are blanked, so their default keys cannot
        // clash or reach the game.
        if (instrument=="drums" || instrument=="vocals") { keys["whammy"]=""; keys["solo"]=""; }
        if (instrument=="vocals") keys["orange"]="";
        string error=Validate(keys,instrument); if (error!=null) throw new ArgumentException(error);
        // Once any action is bound to Shift, Control or Alt, every other key is expanded with all
        // modifier prefixes.
        bool modifiers=keys.Values.Any(k=>k=="Shift" || k=="Control" || k=="Alt");
        // The groups follow the first appearance of each Output in the guitar table, giving 13
        // options. With guitar defaults, green and accept both send "a", so one option is
        // "--keybind_a=1,Space"; Distinct keeps a key shared by both from appearing twice.
        foreach(IGrouping<string,ControlAction> keybind in Actions.GroupBy(a=>a.Output)) {
            string value=string.Join(",",keybind.Select(a=>Expand(keys[a.Id],modifiers)).Where(k=>k!="").Distinct());
            yield return "--keybind_"+keybind.Key+"="+value;
        }
        // Mouse input is turned off, and each output below is sent with an empty value.
        yield return "--mnk_mouse=false";
        foreach(string output in new string[] {"left_trigger","right_trigger","lstick_up","lstick_down","lstick_left","lstick_right","lstick_press","rstick_up","rstick_down","rstick_left","rstick_press","guide"})
            yield return "--keybind_"+output+"=";
    }
}
}
