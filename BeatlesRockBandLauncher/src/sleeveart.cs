/*
 * Paints the launcher's album-sleeve panel and its application icon with GDI+. On each paint the
 * control first tries an embedded JPEG resource, which is loaded once, and draws it center-cropped
 * inside a rounded frame. If no photo loads, it draws an underwater scene of waves, bubbles,
 * leaves, a submarine and title text into a cached double-size bitmap and stretches that bitmap to
 * the client area. SaveIcon reuses the bubble and submarine drawing, scaled into a circular
 * 256-pixel image, and writes the result to disk as an icon. The control owns its cached bitmaps
 * and frees them in Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BeatlesLauncher {
public sealed class SleeveArt : Control {
    /// <summary>
    /// Drawn cover at twice the 380 by 628 design size. It is rendered at the first paint that
    /// finds no photo and is never redrawn on resize, only stretched again.
    /// </summary>
    Bitmap cover;
    /// <summary>
    /// Decoded resource photo, or null when the resource is absent or failed to load.
    /// </summary>
    Bitmap photo;
    /// <summary>
    /// Set on the first Photo call so that a failed load is not retried on every paint.
    /// </summary>
    bool photoTried;
    /// <summary>
    /// Frees the icon handle that Bitmap.GetHicon creates in SaveIcon.
    /// </summary>
    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr icon);
    public SleeveArt() {
        // With Opaque and UserPaint the control paints every pixel itself in OnPaint, and double
        // buffering avoids flicker from a separate background erase.
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Aero.Cream;
    }
    /// <summary>
    /// Left empty because OnPaint starts by painting the background itself.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        // Only an AeroWindow host can be dragged by the art; on any other form the press does
        // nothing.
        var win = FindForm() as AeroWindow;
        if (e.Button == MouseButtons.Left && win != null) win.DragWindow();
    }
    /// <summary>
    /// Draws a translucent bubble centred at (x, y) with radius r. It uses a faint diagonal
    /// gradient fill and a thin rim, plus a brighter arc inset by 4 units that sweeps from 205 to
    /// 295 degrees, the upper-left quarter.
    /// </summary>
    static void Bubble(Graphics g, float x, float y, float r) {
        using (var fill = new LinearGradientBrush(new RectangleF(x-r,y-r,r*2,r*2),
                Color.FromArgb(65,255,255,255), Color.FromArgb(8,235,255,230), 65f))
            g.FillEllipse(fill, x-r, y-r, r*2, r*2);
        using (var p = new Pen(Color.FromArgb(125,246,255,240),1.1f)) g.DrawEllipse(p,x-r,y-r,r*2,r*2);
        using (var p = new Pen(Color.FromArgb(190,255,255,249),1.7f)) g.DrawArc(p,x-r+4,y-r+4,r*2-8,r*2-8,205,90);
    }
    /// <summary>
    /// Fills the area below a curve that runs from x = -30 at height y to x = 410 at y - 12, then
    /// down to y = 680. The path reaches past the cover's sides and bottom, so no edge shows. bend
    /// raises the first control point and lowers the second.
    /// </summary>
    static void Wave(Graphics g, float y, Color color, float bend) {
        using (var b = new GraphicsPath()) {
            b.AddBezier(-30,y,95,y-bend,210,y+bend,410,y-12);
            b.AddLine(410,y-12,410,680); b.AddLine(410,680,-30,680); b.CloseFigure();
            using (var brush=new SolidBrush(color)) g.FillPath(brush,b);
        }
    }
    /// <summary>
    /// Fills a blade from its base (x, y) to a tip at (x + lean, y - height); a negative lean tilts
    /// it left. The cover places every base at y = 650, below the bottom edge, so only the blades
    /// show.
    /// </summary>
    static void Leaf(Graphics g,float x,float y,float height,float lean,Color color) {
        using (var l=new GraphicsPath()) {
            l.AddBezier(x,y,x-25,y-height*.5f,x+lean-25,y-height,x+lean,y-height);
            l.AddBezier(x+lean,y-height,x+lean+18,y-height*.4f,x+7,y-height*.2f,x,y);
            using (var b=new SolidBrush(color)) g.FillPath(b,l);
        }
    }
    /// <summary>
    /// Draws in fixed cover coordinates, and SaveIcon shrinks the result with a transform. The
    /// periscope, tail and conning tower are drawn before the hull so that the hull hides their
    /// lower ends.
    /// </summary>
    static void Submarine(Graphics g) {
        using (var shadow=new SolidBrush(Color.FromArgb(28,0,73,79))) g.FillEllipse(shadow,66,449,244,16);
        using (var path=new GraphicsPath()) {
            path.AddLine(183,370,183,332); path.AddBezier(183,332,183,313,191,309,209,309);
            path.AddLine(209,309,220,309);
            // The periscope is stroked three times, from wide to narrow, giving a dark outline, a
            // gold body and a thin highlight.
            using (var brass=new Pen(Color.FromArgb(162,123,44),18){LineJoin=LineJoin.Round,StartCap=LineCap.Round,EndCap=LineCap.Round}) g.DrawPath(brass,path);
            using (var gold=new Pen(Color.FromArgb(247,205,69),14){LineJoin=LineJoin.Round,StartCap=LineCap.Round,EndCap=LineCap.Round}) g.DrawPath(gold,path);
            using (var highlight=new Pen(Color.FromArgb(255,241,170),3){LineJoin=LineJoin.Round}) g.DrawPath(highlight,path);
        }
        using (var tail=Aero.Round(new RectangleF(33,390,58,29),8)) {
            using (var fill=new LinearGradientBrush(new RectangleF(33,390,58,29),Color.FromArgb(255,231,116),Color.FromArgb(222,164,43),90f)) g.FillPath(fill,tail);
            using (var rim=new Pen(Color.FromArgb(151,117,52),1.4f)) g.DrawPath(rim,tail);
        }
        using (var top=new SolidBrush(Color.FromArgb(234,182,49)))
            g.FillPolygon(top,new[]{new PointF(102,432),new PointF(85,451),new PointF(127,441)});
        using (var conning=Aero.Round(new RectangleF(213,348,58,29),13))
        using (var fill=new LinearGradientBrush(new RectangleF(213,348,58,29),Color.FromArgb(255,237,139),Color.FromArgb(227,174,49),90f)) g.FillPath(fill,conning);
        var hull=new RectangleF(65,363,252,81);
        using (var path=Aero.Round(hull,39))
        using (var fill=new LinearGradientBrush(hull,Color.FromArgb(255,238,143),Color.FromArgb(233,173,31),90f))
        using (var rim=new Pen(Color.FromArgb(160,121,45),1.7f))
        {
            g.FillPath(fill,path); g.DrawPath(rim,path);
            // Clipping to the hull keeps the shine ellipse inside it. Restore brings back the
            // caller's clip, such as the rounded cover or the icon circle, instead of clearing it.
            var state=g.Save(); g.SetClip(path);
            using (var shine=new SolidBrush(Color.FromArgb(90,255,255,220))) g.FillEllipse(shine,49,345,285,53);
            g.Restore(state);
        }
        using (var deck=new Pen(Color.FromArgb(130,255,251,188),2)) g.DrawArc(deck,73,368,236,68,185,155);
        for (int i=0;i<4;i++) {
            // Four portholes centred at x = 105, 154, 203 and 252, all on the hull's lower half.
            float x=105+i*49;
            using (var rim=new LinearGradientBrush(new RectangleF(x-15,389,30,30),Color.FromArgb(255,251,186),Color.FromArgb(180,132,42),90f))
                g.FillEllipse(rim,x-15,389,30,30);
            using (var lens=new LinearGradientBrush(new RectangleF(x-11,393,22,22),Color.FromArgb(99,206,211),Color.FromArgb(29,113,136),90f))
                g.FillEllipse(lens,x-11,393,22,22);
            using (var p=new Pen(Color.FromArgb(141,105,36),1.2f)) g.DrawEllipse(p,x-15,389,30,30);
            using (var lightSpot=new Pen(Color.FromArgb(220,235,255,238),1.6f)) g.DrawArc(lightSpot,x-8,396,16,16,200,105);
        }
        using (var strap=new Pen(Color.FromArgb(163,137,56),1.2f)) g.DrawLine(strap,106,433,264,433);
        using (var rudder=new SolidBrush(Color.FromArgb(246,230,136))) g.FillEllipse(rudder,27,382,11,25);
    }
    public static void SaveIcon(string path) {
        using (var b=new Bitmap(256,256)) {
            using (var g=Graphics.FromImage(b)) {
                g.SmoothingMode=SmoothingMode.AntiAlias;
                using (var circle=new GraphicsPath()) {
                    // Everything up to ResetClip is clipped to the circle, so the icon's corners
                    // stay transparent.
                    circle.AddEllipse(1,1,254,254); g.SetClip(circle);
                    using (var back=new LinearGradientBrush(new Rectangle(0,0,256,256),Color.FromArgb(219,247,219),Color.FromArgb(35,160,175),90f))
                        g.FillRectangle(back,0,0,256,256);
                    Bubble(g,189,62,40);
                    using (var teal=new SolidBrush(Color.FromArgb(50,0,139,151))) g.FillEllipse(teal,-100,166,480,220);
                    var state=g.Save();
                    // Scales by 0.78 and shifts up by 174, which moves the submarine from the
                    // cover's lower half into the icon. The hull's x range of 65 to 317 maps to
                    // about 47 to 243, and its y range of 363 to 444 maps to about 109 to 172.
                    using (var placement=new Matrix(.78f,0,0,.78f,-4,-174)) g.Transform=placement;
                    // Restore drops the transform so that the ring is drawn at full size.
                    Submarine(g); g.Restore(state); g.ResetClip();
                    using (var p=new Pen(Color.FromArgb(190,255,255,239),2)) g.DrawEllipse(p,2,2,251,251);
                }
            }
            // GetHicon creates an unmanaged icon handle, and Icon.FromHandle does not take
            // ownership of it. The finally block therefore frees the handle even when creating or
            // writing the file throws. File.Create replaces any existing file at path.
            IntPtr h=b.GetHicon();
            try { using (Icon icon=(Icon)Icon.FromHandle(h).Clone())
                using (FileStream stream=File.Create(path)) icon.Save(stream); }
            finally { DestroyIcon(h); }
        }
    }
    Bitmap Photo() {
        // The resource is looked up only once. A missing or unreadable resource leaves photo null,
        // and the drawn cover is used from then on. The photo is copied out of the stream-backed
        // bitmap, because GDI+ needs the source stream open for that bitmap's whole life.
        if (!photoTried) { photoTried=true; try { using (Stream s=typeof(SleeveArt).Assembly.GetManifestResourceStream("BeatlesLauncher.Cover.jpg")) if (s!=null) using (Bitmap decoded=new Bitmap(s)) photo=new Bitmap(decoded);} catch{} }
        return photo;
    }
    protected override void OnPaint(PaintEventArgs e) {
        Aero.PaintBackground(this,e.Graphics);
        Bitmap source=Photo();
        if (source!=null) {
            Graphics g=e.Graphics;
            g.InterpolationMode=InterpolationMode.HighQualityBicubic;
            g.SmoothingMode=SmoothingMode.AntiAlias;
            g.PixelOffsetMode=PixelOffsetMode.HighQuality;
            // Taking the larger ratio makes the photo cover the whole control, cropping the
            // overflow equally from both sides. For a 380 by 628 control and a 1000 by 1000 photo,
            // scale is 0.628, so a 605 by 1000 source strip starting at x ≈ 197 is drawn.
            float scale=Math.Max((float)Width/source.Width,(float)Height/source.Height);
            float w=Width/scale,h=Height/scale;
            RectangleF source_rect=new RectangleF((source.Width-w)/2,(source.Height-h)/2,w,h);
            // Uses the same 17-unit rounded frame as the drawn cover. The rim is stroked after
            // ResetClip so the clip does not cut it.
            using (GraphicsPath path=Aero.Round(new RectangleF(0,0,Width-1,Height-1),17)) {
                g.SetClip(path);
                g.DrawImage(source,new RectangleF(0,0,Width,Height),source_rect,GraphicsUnit.Pixel);
                g.ResetClip();
                using (Pen rim=new Pen(Color.FromArgb(220,236,106,120),1.6f)) g.DrawPath(rim,path);
            }
            // Returning here means the drawn cover is never built while a photo exists.
            return;
        }
        if (cover==null) {
            // The bitmap is twice the design size and is drawn with a 2x transform. PaintCover can
            // then work in 380 by 628 units while the bitmap keeps extra detail for larger client
            // areas.
            cover=new Bitmap(380*2,628*2);
            cover.SetResolution(96,96);
            using (Graphics g=Graphics.FromImage(cover)) {
                g.ScaleTransform(2,2);
                PaintCover(g);
            }
        }
        e.Graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
        // Stretches to the client rectangle, so the art distorts when the control's aspect ratio
        // differs from 380 by 628.
        e.Graphics.DrawImage(cover,ClientRectangle);
    }
    /// <summary>
    /// The control owns both bitmaps and frees them only on an explicit dispose.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            if (cover!=null) cover.Dispose();
            if (photo!=null) photo.Dispose();
        }
        base.Dispose(disposing);
    }
    void PaintCover(Graphics g) {
        const int width=380,height=628;
        var rect=new Rectangle(0,0,width,height);
        g.SmoothingMode=SmoothingMode.AntiAlias;
        g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // All painting up to the final ResetClip stays inside the rounded 17-unit frame.
        using (GraphicsPath clip=Aero.Round(new RectangleF(0,0,width-1,height-1),17)) {
            g.SetClip(clip);
            using (var sky=new LinearGradientBrush(rect,Color.White,Color.Teal,90f)) {
                var colors=new ColorBlend();
                // The blend replaces the White and Teal end colours given to the constructor. It
                // runs from pale green at the top, through light teal at 47 percent of the height,
                // to deep teal at the bottom.
                colors.Positions=new[]{0f,.47f,1f};
                colors.Colors=new[]{Color.FromArgb(222,247,224),Color.FromArgb(123,211,221),Color.FromArgb(17,118,133)};
                sky.InterpolationColors=colors;
                g.FillRectangle(sky,rect);
            }
            using (var path=new GraphicsPath()) {
                path.AddEllipse(83,92,420,420);
                // Fades from a soft white centre to full transparency at the circle's edge. The
                // circle extends past the right side and is clipped there.
                using (var glow=new PathGradientBrush(path){CenterColor=Color.FromArgb(125,255,255,234),SurroundColors=new[]{Color.FromArgb(0,255,255,230)}})
                    g.FillPath(glow,path);
            }
            using (var light=new SolidBrush(Color.FromArgb(25,255,255,245))) {
                g.FillPolygon(light,new[]{new PointF(204,-20),new PointF(247,-20),new PointF(339,558),new PointF(296,551)});
                g.FillPolygon(light,new[]{new PointF(278,-20),new PointF(291,-20),new PointF(362,409),new PointF(344,402)});
            }
            // The bands run from top to bottom, and each later band covers the lower part of the
            // one before.
            Wave(g,340,Color.FromArgb(45,62,175,188),45);
            Wave(g,377,Color.FromArgb(60,28,151,177),35);
            Wave(g,480,Color.FromArgb(90,12,132,147),45);
            Wave(g,521,Color.FromArgb(110,27,147,144),35);
            Wave(g,579,Color.FromArgb(85,115,187,116),33);
            Bubble(g,306,302,46); Bubble(g,45,472,24); Bubble(g,323,497,15); Bubble(g,92,286,10);
            Bubble(g,340,232,8); Bubble(g,20,391,8); Bubble(g,354,559,24);
            Leaf(g,20,650,148,30,Color.FromArgb(125,32,128,107));
            Leaf(g,12,650,101,84,Color.FromArgb(150,107,190,130));
            Leaf(g,345,650,118,-33,Color.FromArgb(150,103,188,124));
            Leaf(g,370,650,175,-12,Color.FromArgb(100,18,120,109));
            Leaf(g,382,650,101,-83,Color.FromArgb(115,164,211,137));
            Submarine(g);
            using (var italic=new Font("Georgia",25,FontStyle.Italic)) Aero.Text(g,"the",italic,Aero.Ink,new RectangleF(0,68,width,45),StringAlignment.Center);
            using (var display=Aero.Display(58f))
            using (var letterform=new GraphicsPath()) {
                // The em size of 80 only sets the starting outline, because the matrix below
                // stretches it to a fixed box. Only display's font family is used here.
                letterform.AddString("BEATLES",display.FontFamily,(int)FontStyle.Regular,80,new PointF(0,0),StringFormat.GenericTypographic);
                RectangleF bounds=letterform.GetBounds();
                using (var fit=new Matrix()) {
                    // Matrix calls prepend by default, so each point is first moved by minus the
                    // bounds origin, then scaled, then moved to (28, 120). The word therefore
                    // fills a 324 by 69 box whatever the font's metrics.
                    fit.Translate(28,120); fit.Scale((width-56)/bounds.Width,69/bounds.Height); fit.Translate(-bounds.X,-bounds.Y);
                    letterform.Transform(fit);
                }
                using (var shadow=new SolidBrush(Color.FromArgb(100,255,255,239))) {
                    // The pale copy sits 2 units below the ink fill. In the cached cover the
                    // translation is applied before the 2x scale, so it becomes 4 bitmap pixels,
                    // and Restore brings that transform back.
                    var state=g.Save(); g.TranslateTransform(0,2); g.FillPath(shadow,letterform); g.Restore(state);
                }
                using (var ink=new SolidBrush(Aero.Ink)) g.FillPath(ink,letterform);
            }
            using (var credit=Aero.UI(12,FontStyle.Bold)) {
                Aero.Text(g,"R O C K   B A N D",credit,Aero.Ink,new RectangleF(0,208,width,30),StringAlignment.Center);
            }
            using (var credit=Aero.UI(9,FontStyle.Regular)) Aero.Text(g,"F O R   P C",credit,Color.FromArgb(54,109,109),new RectangleF(0,243,width,25),StringAlignment.Center);
            using (var credit=Aero.UI(8.3f,FontStyle.Regular)) Aero.Text(g,"THE BEATLES : ROCK BAND",credit,Color.FromArgb(210,240,251,223),new RectangleF(0,height-47,width,25),StringAlignment.Center);
        }
        g.ResetClip();
        // Drawn after ResetClip on a rectangle inset by half a unit, so the one-unit outline lies
        // wholly inside the cover instead of being half clipped.
        using (var rim=new Pen(Color.FromArgb(205,255,255,242),1)) using (var outer=Aero.Round(new RectangleF(.5f,.5f,width-2,height-2),17)) g.DrawPath(rim,outer);
    }
}
}
