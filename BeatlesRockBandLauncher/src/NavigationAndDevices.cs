/*
 * Paints the launcher's custom navigation controls and reads audio-capture and game-controller
 * hardware for input setup. The controls draw everything themselves: each one paints the shared
 * Aero background first, then its own layer on top, and icons come from Glyphs.Draw. Microphones
 * and ControllerDevices wrap native calls, and on failure they return empty lists or status text
 * instead of throwing. Controller bindings are plain strings such as "button:N", "hat:H:dir" or
 * "axis:N:rest:target". They are captured from state snapshots, checked, shown as labels and
 * serialized in the order of Controls.Actions.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace BeatlesLauncher {
internal static class Glyphs {
    /// <summary>
    /// Draws a glyph inside r, with every coordinate given as a fraction of r's width or height, so
    /// the icon scales with the rectangle. A glyph value with no case draws nothing.
    /// </summary>
    public static void Draw(Graphics g, Glyph glyph, RectangleF r, Color color, float width) {
        // The state is saved so the anti-aliasing set here does not leak into the caller's later
        // drawing; it is restored at the end.
        GraphicsState state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float x = r.X, y = r.Y, w = r.Width, h = r.Height; using (Pen pen = new Pen(color, width){LineJoin=LineJoin.Round,StartCap=LineCap.Round,EndCap=LineCap.Round}) using(SolidBrush brush=new SolidBrush(color)) {
            switch(glyph) {
                case Glyph.Star: Aero.Star(g,brush,x+w*.50f,y+h*.54f,w*.5f,w*.22f); break;
                case Glyph.Gear:
                    g.DrawEllipse(pen,x+w*.26f,y+h*.26f,w*.48f,h*.48f); g.DrawEllipse(pen,x+w*.41f,y+h*.41f,w*.18f,h*.18f);
                    // Eight spokes, 45 degrees apart, run from 0.32 to 0.46 of the size away from
                    // the centre, just outside the 0.48-wide rim circle.
                    for(int i=0;i<8;i++){double a=i*Math.PI/4; g.DrawLine(pen,x+w*.5f+(float)Math.Cos(a)*w*.32f,y+h*.5f+(float)Math.Sin(a)*h*.32f,x+w*.5f+(float)Math.Cos(a)*w*.46f,y+h*.5f+(float)Math.Sin(a)*h*.46f);}
                    break;
                case Glyph.Monitor: using(var p=Aero.Round(new RectangleF(x+w*.06f,y+h*.12f,w*.88f,h*.58f),w*.07f))g.DrawPath(pen,p); g.DrawLine(pen,x+w*.5f,y+h*.70f,x+w*.5f,y+h*.86f); g.DrawLine(pen,x+w*.30f,y+h*.88f,x+w*.70f,y+h*.88f); break;
                case Glyph.Speaker: g.DrawPolygon(pen,new[]{new PointF(x+w*.1f,y+h*.4f),new PointF(x+w*.3f,y+h*.4f),new PointF(x+w*.52f,y+h*.2f),new PointF(x+w*.52f,y+h*.8f),new PointF(x+w*.3f,y+h*.6f),new PointF(x+w*.1f,y+h*.6f)}); g.DrawArc(pen,x+w*.46f,y+h*.32f,w*.3f,h*.36f,-55,110); g.DrawArc(pen,x+w*.4f,y+h*.2f,w*.5f,h*.6f,-55,110); break;
                case Glyph.Gamepad: using(var p=Aero.Round(new RectangleF(x+w*.04f,y+h*.26f,w*.92f,h*.50f),w*.20f))g.DrawPath(pen,p); g.DrawLine(pen,x+w*.27f,y+h*.38f,x+w*.27f,y+h*.64f); g.DrawLine(pen,x+w*.14f,y+h*.51f,x+w*.40f,y+h*.51f); g.FillEllipse(brush,x+w*.62f,y+h*.39f,w*.10f,h*.10f); g.FillEllipse(brush,x+w*.76f,y+h*.52f,w*.10f,h*.10f); break;
                case Glyph.Folder: g.DrawPolygon(pen,new[]{new PointF(x+w*.08f,y+h*.22f),new PointF(x+w*.38f,y+h*.22f),new PointF(x+w*.48f,y+h*.34f),new PointF(x+w*.92f,y+h*.34f),new PointF(x+w*.92f,y+h*.80f),new PointF(x+w*.08f,y+h*.80f)}); break;
            }
        }
        g.Restore(state);
    }
}

/// <summary>
/// A translucent dark sidebar that also serves as a drag handle for the window.
/// </summary>
public sealed class FlatPanel : Panel, ISurface {
    /// <summary>
    /// Opacity of the dark fill, from 0 to 255, painted over the shared background.
    /// </summary>
    public int Alpha = 226;
    public FlatPanel() {SetStyle(ControlStyles.UserPaint|ControlStyles.Opaque|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true); BackColor=Aero.Cream;}
    public void DrawSurface(Graphics g) {
        // Skipped under 2 pixels, where the right-edge rim line at Width-1 would have no room.
        if (Width<2 || Height<2) return;
        using (var fill=new SolidBrush(Color.FromArgb(Alpha,26,11,36))) g.FillRectangle(fill,0,0,Width,Height);
        using (var rim=new Pen(Color.FromArgb(150,236,106,120))) g.DrawLine(rim,Width-1,0,Width-1,Height);
    }
    /// <summary>
    /// Left empty because OnPaint repaints the whole area itself, and the Opaque style tells
    /// WinForms not to erase it first.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) {}
    protected override void OnPaint(PaintEventArgs e) {Aero.PaintBackground(this,e.Graphics); DrawSurface(e.Graphics);}
    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        var window=FindForm() as AeroWindow;
        // Only a left press in the top 53 pixels starts a window drag, and only when the hosting
        // form is an AeroWindow.
        if(e.Button==MouseButtons.Left && e.Y<53 && window!=null) window.DragWindow();
    }
}
public sealed class Divider : Control {
    public Divider() {SetStyle(ControlStyles.UserPaint|ControlStyles.Opaque|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true); BackColor=Aero.Cream; TabStop=false;}
    protected override void OnPaintBackground(PaintEventArgs e) {}
    protected override void OnPaint(PaintEventArgs e) {
        Aero.PaintBackground(this,e.Graphics);
        using(var p=new Pen(Color.FromArgb(110,236,106,120))) e.Graphics.DrawLine(p,0,0,Width,0);
    }
}

public sealed class RailButton : Button {
    public Glyph GlyphKind;
    public bool Selected;
    bool hover;
    public float UiScale = 1;
    public RailButton(){SetStyle(ControlStyles.UserPaint|ControlStyles.Opaque|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);BackColor=Aero.Cream; FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;UseVisualStyleBackColor=false;Cursor=Cursors.Hand;}
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnMouseEnter(EventArgs e) {hover=true;Invalidate();base.OnMouseEnter(e);}
    protected override void OnMouseLeave(EventArgs e) {hover=false;Invalidate();base.OnMouseLeave(e);}
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g=e.Graphics; Aero.PaintBackground(this,g);
        // The scale is clamped to at least 0.75. The tile is the largest centred square that
        // leaves margins; for example Width 60, Height 56 and scale 1 give min(54, 52) = 52.
        g.SmoothingMode=SmoothingMode.AntiAlias; float s=Math.Max(.75f,UiScale), size=Math.Min(Width-6*s,Height-4*s); RectangleF r=new RectangleF((Width-size)/2,(Height-size)/2,size,size);
        if(Selected||hover) {
            using(var p=Aero.Round(r,10*s)) using(var b=new SolidBrush(Selected?Color.FromArgb(78,236,106,120):Color.FromArgb(40,255,243,214))) g.FillPath(b,p);
            // Selection also adds a 3-pixel coral bar at the button's left edge, inset 3 pixels
            // from the top and bottom of the tile.
            if(Selected) using(var bar=new SolidBrush(Aero.Coral)) g.FillRectangle(bar,0,r.Y+3*s,3*s,r.Height-6*s);
        }
        // The icon is half the tile and centred in it.
        float icon=size*.5f; Glyphs.Draw(g,GlyphKind,new RectangleF(r.X+(size-icon)/2,r.Y+(size-icon)/2,icon,icon),Selected||hover?Aero.Ink:Aero.Muted,1.7f*s);
        // The dotted focus ring only shows when Windows asks for focus cues, as with keyboard
        // navigation.
        if(Focused&&ShowFocusCues)using(var pen=new Pen(Color.FromArgb(200,Aero.Gold))){pen.DashStyle=DashStyle.Dot; using(var p=Aero.Round(new RectangleF(r.X+2,r.Y+2,r.Width-4,r.Height-4),8*s))g.DrawPath(pen,p);}
    }
}

/// <summary>
/// A wide menu entry with an icon, a title, an optional subtitle, an optional right-aligned value
/// and a chevron.
/// </summary>
public sealed class NavItem : Button {
    public Glyph GlyphKind;
    public string Subtitle, Value;
    public bool Selected;
    bool hover, pressed;
    public float UiScale = 1;
    public NavItem() {SetStyle(ControlStyles.UserPaint|ControlStyles.Opaque|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);BackColor=Aero.Cream;ForeColor=Aero.Ink;FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;UseVisualStyleBackColor=false;Cursor=Cursors.Hand;}
    protected override void OnPaintBackground(PaintEventArgs e) {}
    protected override void OnMouseEnter(EventArgs e) {hover=true;Invalidate();base.OnMouseEnter(e);}
    protected override void OnMouseLeave(EventArgs e) {hover=false;pressed=false;Invalidate();base.OnMouseLeave(e);}
    protected override void OnMouseDown(MouseEventArgs e) {pressed=true;Invalidate();base.OnMouseDown(e);}
    protected override void OnMouseUp(MouseEventArgs e) {pressed=false;Invalidate();base.OnMouseUp(e);}
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g=e.Graphics; Aero.PaintBackground(this,g);
        if(Width<8 || Height<8) return;
        g.SmoothingMode=SmoothingMode.AntiAlias; g.TextRenderingHint=TextRenderingHint.ClearTypeGridFit;
        float s=Math.Max(.75f,UiScale); RectangleF r=new RectangleF(1,1,Width-3,Height-3);
        Color top=Selected?Color.FromArgb(238,110,60,124):Color.FromArgb(214,92,52,108);
        Color bottom=Selected?Color.FromArgb(238,74,36,90):Color.FromArgb(214,58,30,74);
        // Hover lightens the gradient and press then darkens it, so holding the mouse on a hovered
        // item applies both in turn.
        if(hover){top=Aero.Mix(top,Color.White,.1f);bottom=Aero.Mix(bottom,Color.White,.08f);} if(pressed){top=Aero.Mix(top,Color.Black,.12f);bottom=Aero.Mix(bottom,Color.Black,.12f);} using(var path=Aero.Round(r,10*s)) {
            using(var b=new LinearGradientBrush(r,top,bottom,90)) g.FillPath(b,path);
            using(var pen=new Pen(Selected?Aero.Coral:hover?Color.FromArgb(230,255,226,150):Color.FromArgb(150,236,106,120),Selected?2f:1.2f)) g.DrawPath(pen,path);
        }
        float x=18*s,icon=22*s; Glyphs.Draw(g,GlyphKind,new RectangleF(x,(Height-icon)/2,icon,icon),Selected||hover?Aero.Gold:Aero.Ink,1.5f*s);
        // Layout from the left: icon at 18, text from 18+22+16 = 56; from the right: chevron at
        // Width-24 and text limit 14 before it, all times the scale.
        x+=icon+16*s; float rx=Width-24*s, cy=Height/2f, rightText=rx-14*s;
        using(var pen=new Pen(Aero.Muted,1.6f*s){StartCap=LineCap.Round,EndCap=LineCap.Round}) {
            g.DrawLine(pen,rx,cy-5*s,rx+5*s,cy);g.DrawLine(pen,rx+5*s,cy,rx,cy+5*s);
        }
        float valueWidth=0;
        if(!string.IsNullOrEmpty(Value)) {
            using(var f=Aero.UI(9*s)) {
                // The value column is its measured width plus 8, capped at 45% of the free span.
                // For example Width 300 at scale 1 gives a span of 262-56 = 206 and a cap of about
                // 92.7.
                valueWidth=Math.Min(Math.Max(0,rightText-x)*.45f,g.MeasureString(Value,f).Width+8*s);
                Aero.Text(g,Value,f,Aero.Muted,new RectangleF(rightText-valueWidth,0,valueWidth,Height),StringAlignment.Far);
            }
        }
        // Whatever the value leaves is given to the title, never less than 1 pixel.
        float textWidth=Math.Max(1,rightText-valueWidth-x-8*s);
        using(var title=Aero.Display(13*s)) {
            // With no subtitle the title is centred vertically; otherwise it takes the upper half
            // and the subtitle the lower part.
            if(string.IsNullOrEmpty(Subtitle)) Aero.Text(g,Text,title,Aero.Ink,new RectangleF(x,0,textWidth,Height-2),StringAlignment.Near);
            else {
                Aero.Text(g,Text,title,Aero.Ink,new RectangleF(x,Height*.08f,textWidth,Height*.5f),StringAlignment.Near);
                using(var small=Aero.UI(8.5f*s)) Aero.Text(g,Subtitle,small,Aero.Muted,new RectangleF(x,Height*.52f,textWidth,Height*.38f),StringAlignment.Near);
            }
        }
        if(Focused&&ShowFocusCues)using(var pen=new Pen(Color.FromArgb(200,Aero.Gold))){pen.DashStyle=DashStyle.Dot;using(var p=Aero.Round(new RectangleF(4,4,Width-10,Height-10),8*s))g.DrawPath(pen,p);}
    }
}

public static class Microphones {
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct WaveInCaps {public ushort Mid,Pid;public uint DriverVersion;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)] public string Name;public uint Formats;public ushort Channels,Reserved;}
    [DllImport("winmm.dll")] static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll",CharSet=CharSet.Unicode)] static extern int waveInGetDevCaps(UIntPtr device,out WaveInCaps caps,int size);
    /// <summary>
    /// Returns waveIn device names in device order. Names are held in a fixed 32-character field,
    /// and any exception yields the list gathered so far.
    /// </summary>
    public static List<string> List() {
        var result=new List<string>(); try {
            // Zero is the success code for waveInGetDevCaps; failed or nameless devices are
            // skipped.
            for(uint i=0;i<waveInGetNumDevs();i++) { WaveInCaps caps; if(waveInGetDevCaps(new UIntPtr(i),out caps,Marshal.SizeOf(typeof(WaveInCaps)))==0 && !string.IsNullOrEmpty(caps.Name)) result.Add(caps.Name); }
        } catch {}
        return result;
    }
}
public sealed class InputDevice {public string Id, Name; public override string ToString(){return Name;}}
public static class ControllerDevices {
    /// <summary>
    /// Loaded once, from the app's runtime folder, when the class is first used. Loading it there
    /// lets the bare-name imports below resolve to the module already in the process.
    /// </summary>
    static readonly IntPtr library = LoadLibrary(Path.Combine(GameFiles.AppRoot,"runtime","beatles-input.dll"));
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode)] static extern IntPtr LoadLibrary(string path);
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Ansi)] struct NativeDevice {[MarshalAs(UnmanagedType.ByValArray,SizeConst=128)] public byte[] Id;[MarshalAs(UnmanagedType.ByValArray,SizeConst=256)] public byte[] Name;public int Buttons,Axes,Hats;}
    [StructLayout(LayoutKind.Sequential)] public struct State {public ulong Buttons;[MarshalAs(UnmanagedType.ByValArray,SizeConst=16)] public int[] Axes;[MarshalAs(UnmanagedType.ByValArray,SizeConst=4)] public byte[] Hats;public int AxisCount,HatCount;}
    [DllImport("beatles-input.dll",CallingConvention=CallingConvention.Cdecl)] static extern int BR_List([Out] NativeDevice[] devices,int capacity);
    [DllImport("beatles-input.dll",CallingConvention=CallingConvention.Cdecl,CharSet=CharSet.Ansi)] static extern int BR_Read(string id,out State state);
    [DllImport("beatles-input.dll",CallingConvention=CallingConvention.Cdecl,CharSet=CharSet.Ansi)] public static extern float BR_Value(ref State state,string binding);
    public static string Status = "Scanning for controllers…";
    /// <summary>
    /// Decodes up to the first zero byte, or the whole buffer if none is found.
    /// </summary>
    static string Utf8(byte[] value){int n=Array.IndexOf(value,(byte)0); return Encoding.UTF8.GetString(value,0,n<0?value.Length:n);}
    public static List<InputDevice> List() {
        var list=new List<InputDevice>();
        if(library==IntPtr.Zero){Status="Controller support is missing. Extract the complete package.";return list;}
        // At most 32 devices are requested. A count of -2 means scanning is still under way, any
        // other negative count is a failure, and zero means none.
        var native=new NativeDevice[32]; int count=BR_List(native,native.Length);
        Status=count==-2?"Scanning for controllers…":count<0?"Could not initialize controller support.":count==0?"No controller connected. Connect a Windows-compatible controller or guitar.":"Select a device, then click an action to assign its button, D-pad or axis.";
        // The loop is bounded by both count and buffer size, so a negative count adds nothing.
        for(int i=0;i<Math.Min(count,native.Length);i++) list.Add(new InputDevice{Id=Utf8(native[i].Id),Name=Utf8(native[i].Name)});
        return list;
    }
    /// <summary>
    /// state is reset first, so callers get a default snapshot whenever this returns false,
    /// including when the library is missing.
    /// </summary>
    public static bool Read(string id,out State state){state=new State(); return library!=IntPtr.Zero && BR_Read(id,out state)!=0;}
    public static Dictionary<string,string> Defaults(string instrument="guitar"){
        // values[i] belongs to the action at position i in Controls.Actions, so this array must
        // follow that list's order and length.
        string[] values={"button:0","button:1","button:3","button:2","button:4","hat:0:1","hat:0:4","","button:6","button:5","button:7","hat:0:8","hat:0:2","button:0","button:1"};
        if(instrument=="drums") { values[7]=""; values[9]=""; }
        return Controls.Actions.Select((a,i)=>new{a.Id,Value=values[i]}).ToDictionary(x=>x.Id,x=>x.Value);
    }
    public static Dictionary<string,string> Normalize(Dictionary<string,string> source,string instrument="guitar"){
        // Gives exactly one entry per action. A key present in source keeps its value, with null
        // turned into "", even if empty; missing keys take the defaults and unknown keys are
        // dropped.
        var defaults=Defaults(instrument); return Controls.Actions.ToDictionary(a=>a.Id,a=>source!=null&&source.ContainsKey(a.Id)?source[a.Id]??"":defaults[a.Id]);
    }
    public static string Display(string binding){
        // Turns a binding into a label; for example "button:0" shows as "Button 1".
        if(string.IsNullOrEmpty(binding))return "Unassigned"; var p=binding.Split(':');int n;if(p.Length<2||!int.TryParse(p[1],out n))return "Unassigned";
        if(p[0]=="button")return "Button "+(n+1);
        // Direction bits: 1 up, 4 down, 8 left, anything else right. The hat number is shown only
        // past the first, so "hat:1:8" gives "D-pad ← 2".
        if(p[0]=="hat"&&p.Length==3)return "D-pad "+(p[2]=="1"?"↑":p[2]=="4"?"↓":p[2]=="8"?"←":"→")+(n==0?"":" "+(n+1));
        if(p[0]=="axis"&&p.Length==4)return "Axis "+(n+1)+(p[3]=="32767"?" +":" −");
        return "Unassigned";
    }

    /// <summary>
    /// An empty string counts as valid and means unassigned.
    /// </summary>
    public static bool ValidBinding(string value){
        if(string.IsNullOrEmpty(value))return true; var p=value.Split(':');int n;
        if(p.Length<2||!int.TryParse(p[1],out n)||n<0)return false;
        // Button indexes stop at 63 so each fits one bit of the 64-bit Buttons mask used by
        // Capture.
        if(p[0]=="button")return p.Length==2&&n<64;
        if(p[0]=="hat")return p.Length==3&&n<4&&new[]{"1","2","4","8"}.Contains(p[2]);
        // An axis needs an index under 16 and a rest value within 16-bit range. Its target must be
        // an extreme that differs from the rest value, so "axis:1:-32768:-32768" fails.
        int min,max; if(p[0]=="axis"&&p.Length==4&&n<16&&int.TryParse(p[2],out min)&&int.TryParse(p[3],out max)&&min>=short.MinValue&&min<=short.MaxValue&&(max==short.MinValue||max==short.MaxValue))return min!=max;
        return false;
    }
    /// <summary>
    /// Returns null when the bindings are usable, otherwise a message for the user. bindings must
    /// hold a key for every action checked, as Normalize provides.
    /// </summary>
    public static string Validate(Dictionary<string,string> bindings,string instrument="guitar"){
        var actions=Controls.ForInstrument(instrument);
        foreach(var id in Controls.RequiredIds(instrument))if(string.IsNullOrEmpty(bindings[id]))return "Assign an input to "+actions.First(a=>a.Id==id).Label+".";
        // At least one of the two strum slots must be bound; drums and vocals word this as menu
        // navigation.
        if(bindings["strum_up"]==""&&bindings["strum_down"]=="")return instrument=="drums"||instrument=="vocals"?"Assign a menu up or down input.":"Assign at least one strum input.";
        var used=new Dictionary<string,ControlAction>();
        foreach(var action in actions){
            string value=bindings[action.Id]; if(!ValidBinding(value))return "Assign a valid input to "+action.Label+".";
            if(value=="")continue; var parts=value.Split(':');
            // Axis keys drop the rest value, so the same axis pushed the same way counts as one
            // input even when captured from different resting points.
            string key=parts[0]=="axis"?parts[0]+":"+parts[1]+":"+parts[3]:value;
            // Two actions may share an input only when they produce the same Output.
            ControlAction existing; if(used.TryGetValue(key,out existing) && existing.Output!=action.Output) return Display(value)+" is assigned to both "+existing.Label+" and "+action.Label+".";
            used[key]=action;
        }
        return null;
    }
    /// <summary>
    /// Finds the first new input between two snapshots. Order: lowest newly pressed button, then a
    /// newly set hat direction, then an axis moved by more than 14000. For example, buttons 0b0100
    /// then 0b0110 give "button:1".
    /// </summary>
    public static string Capture(State before,State now){
        ulong pressed=now.Buttons&~before.Buttons;
        for(int i=0;i<64;i++)if((pressed&(1UL<<i))!=0)return "button:"+i;
        for(int i=0;i<Math.Min(before.HatCount,now.HatCount);i++)
            foreach(int dir in new[]{1,2,4,8})if((now.Hats[i]&dir)!=0&&(before.Hats[i]&dir)==0)return "hat:"+i+":"+dir;
        for(int i=0;i<Math.Min(before.AxisCount,now.AxisCount);i++)
            if(Math.Abs(now.Axes[i]-before.Axes[i])>14000)return "axis:"+i+":"+before.Axes[i]+":"+(now.Axes[i]>before.Axes[i]?32767:-32768);
        return null;
    }
    /// <summary>
    /// Throws ArgumentException with the validation message. Otherwise it writes "id=value" pairs
    /// joined by ";" in Controls.Actions order, and drums and vocals always store whammy and solo
    /// as empty.
    /// </summary>
    public static string Serialize(Dictionary<string,string> bindings,string instrument="guitar"){var error=Validate(bindings,instrument);if(error!=null)throw new ArgumentException(error);return string.Join(";",Controls.Actions.Select(a=>a.Id+"="+(((instrument=="drums"||instrument=="vocals")&&(a.Id=="whammy"||a.Id=="solo"))?"":bindings[a.Id])));}
}
}
