/*
 * Custom-painted WinForms controls that share a cream and plum palette with the Aero helper's
 * background, rounded-path and text routines. Most of them turn on UserPaint, Opaque and double
 * buffering and leave OnPaintBackground empty, so each OnPaint first calls Aero.PaintBackground
 * and then draws everything on top. AeroTabs keeps parallel lists of pages and AeroButtons, shows
 * one page at a time and lays the buttons out in a strip sized by UiScale. GlassSlider turns
 * mouse, keyboard and wheel input into a 0–100 value and raises ValueChanged. PlayerInstrumentCard
 * draws instrument images loaded from embedded resources into one locked cache shared by every
 * card.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Json;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.Reflection;
using System.Windows.Forms;
namespace BeatlesLauncher {
public sealed class AeroPagePanel : Panel, ISurface {
    public AeroPagePanel() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Aero.Cream;
    }
    public void DrawSurface(Graphics g) {
        // Below 2 pixels the inset rectangle built next would have zero or negative size, so
        // nothing is drawn.
        if (Width < 2 || Height < 2) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The rectangle is inset by one pixel so the right and bottom edges of the rounded path
        // fall inside the client area.
        using (GraphicsPath path = Aero.Round(new RectangleF(0, 0, Width - 1, Height - 1), 14f))
        using (LinearGradientBrush b = new LinearGradientBrush(ClientRectangle, Color.FromArgb(224, 43, 22, 55), Color.FromArgb(218, 32, 15, 43), 90f)) g.FillPath(b, path);
    }
    /// <summary>
    /// Left empty because OnPaint paints the background itself. With the Opaque style set, nothing
    /// else fills the control.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) {}
    /// <summary>
    /// Order matters: background first, then the rounded surface, then base.OnPaint so Paint
    /// handlers draw above both.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) { Aero.PaintBackground(this, e.Graphics); DrawSurface(e.Graphics); base.OnPaint(e); }
}

public sealed class AeroTabs : Panel {
    public float UiScale {
        get { return scale; }
        set {
            // Scale never drops below 0.75. Invalidate(true) repaints the child pages and buttons,
            // and PerformLayout rebuilds the button strip for the new size.
            scale = Math.Max(.75f, value);
            Invalidate(true);
            PerformLayout();
        }
    }
    int selectedIndex;
    public int SelectedIndex {
        get { return selectedIndex; }
        set {
            // Out-of-range indexes and the current index are ignored without an exception, so
            // nothing is refreshed.
            if (value < 0 || value >= pages.Count || selectedIndex == value) return;
            selectedIndex = value;
            RefreshSelection();
        }
    }
    public int PageCount { get { return pages.Count; } }
    /// <summary>
    /// The title lives in the page's Tag, set by AddPage. If Tag is later replaced with a
    /// non-string, the cast yields null.
    /// </summary>
    public string PageName(int index) { return pages[index].Tag as string; }
    /// <summary>
    /// pages and buttons are parallel: index i in both lists belongs to the same tab, and AddPage
    /// always appends to both together.
    /// </summary>
    readonly List<Panel> pages = new List<Panel>();
    readonly List<AeroButton> buttons = new List<AeroButton>();
    float scale = 1f;
    public AeroTabs() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Aero.Cream;
    }
    public void AddPage(string title, Panel page) {
        page.Tag = title;
        page.Visible = pages.Count == 0;
        pages.Add(page);
        Controls.Add(page);
        // Bounds start empty because OnLayout places every button.
        AeroButton button = Aero.Button(title, Rectangle.Empty, false);
        button.Font = Aero.UI(10, FontStyle.Bold);
        // The handler captures the button and looks up its index at click time, so it finds the
        // tab's current position.
        button.Click += delegate { SelectedIndex = buttons.IndexOf(button); };
        buttons.Add(button);
        Controls.Add(button);
        RefreshSelection();
        PerformLayout();
    }
    void RefreshSelection() {
        for (int i = 0; i < pages.Count; i++) {
            pages[i].Visible = i == selectedIndex;
            buttons[i].Highlight = i == selectedIndex;
            // The selected page and then every button are brought to the front, which keeps the
            // tab strip above the pages in z-order.
            if (i == selectedIndex) pages[i].BringToFront();
        }
        for (int i = 0; i < buttons.Count; i++) buttons[i].BringToFront();
        Invalidate();
    }
    protected override void OnLayout(LayoutEventArgs e) {
        base.OnLayout(e);
        // At scale 1: s = 8 is the gap between buttons, bh = 42 is the strip height, and h = 38 is
        // the button height, centred with a (42 − 38) / 2 = 2 pixel top offset.
        int s = (int)Math.Round(8 * scale), bh = (int)Math.Round(42 * scale), h = Math.Max(1, bh - (int)Math.Round(4 * scale));
        // Width is split evenly after the gaps. With Width 401 and 3 buttons, each = (401 − 16) /
        // 3 = 128, and the last button takes 401 − 2 × 136 = 129, absorbing the rounding
        // remainder.
        int each = Math.Max(1, (Width - s * (buttons.Count - 1)) / Math.Max(1, buttons.Count));
        for (int i = 0; i < buttons.Count; i++) buttons[i].Bounds = new Rectangle(i * (each + s), (bh - h) / 2, i == buttons.Count - 1 ? Math.Max(1, Width - i * (each + s)) : each, h);
        // Every page gets the same bounds below the strip. Only visibility decides which one
        // shows.
        for (int i = 0; i < pages.Count; i++) pages[i].Bounds = new Rectangle(0, bh, Width, Math.Max(1, Height - bh));
    }
    protected override void OnPaintBackground(PaintEventArgs e) { Aero.PaintBackground(this, e.Graphics); }
    protected override void OnPaint(PaintEventArgs e) { Aero.PaintBackground(this, e.Graphics); base.OnPaint(e); }
}

public sealed class GlassSlider : Control {
    public event EventHandler ValueChanged;
    public int Value {
        get { return value; }
        // Input is clamped to 0–100. An unchanged value returns early, so ValueChanged fires only
        // on a real change, including every step of a drag.
        set { int v = Math.Max(0, Math.Min(100, value)); if (this.value == v) return; this.value = v; Invalidate(); if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); }
    }
    int value = 100;
    bool dragging;
    public GlassSlider() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Aero.Cream; Cursor = Cursors.Hand; TabStop = true;
        AccessibleRole = AccessibleRole.Slider; AccessibleName = "Volume";
    }
    protected override void OnPaintBackground(PaintEventArgs e) {}
    protected override void OnPaint(PaintEventArgs e) {
        Aero.PaintBackground(this, e.Graphics);
        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        // Maps the value onto a track running from x = 10 to Width − 10. Width 220 and Value 50
        // give 10 + 200 × 0.5 = 110.
        float y = Height / 2f, x = 10 + (Width - 20) * Value / 100f;
        using (Pen p = new Pen(Color.FromArgb(88,52,100), 5)) { p.StartCap = p.EndCap = LineCap.Round; g.DrawLine(p, 10, y, Width - 10, y); }
        // The coloured part is drawn only when the value is above zero. Its gradient rectangle is
        // at least 2 wide so the brush never gets a degenerate rectangle.
        if (x > 10) using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(9, y - 3, Math.Max(2, x - 8), 6), Aero.Coral, Aero.Gold, 0f))
            using (Pen p = new Pen(b, 5)) { p.StartCap = p.EndCap = LineCap.Round; g.DrawLine(p, 10, y, x, y); }
        // A translucent dark ellipse offset two pixels below the thumb acts as its shadow.
        using (SolidBrush s = new SolidBrush(Color.FromArgb(80,6,0,14))) g.FillEllipse(s, x - 9, y - 7, 18, 18);
        using (LinearGradientBrush h = new LinearGradientBrush(new RectangleF(x - 8, y - 9, 16, 18), Color.FromArgb(255,252,236), Color.FromArgb(255,214,160), 90f)) g.FillEllipse(h, x - 8, y - 9, 16, 18);
        using (Pen p = new Pen(Color.FromArgb(220,236,106,120))) g.DrawEllipse(p, x - 8, y - 9, 16, 18);
        using (Pen w = new Pen(Color.White)) g.DrawArc(w, x - 6, y - 7, 12, 13, 200, 140);
        if (Focused && ShowFocusCues) using (Pen p = new Pen(Aero.Gold)) { p.DashStyle = DashStyle.Dot; g.DrawEllipse(p, x - 11, y - 12, 22, 24); }
    }
    /// <summary>
    /// Inverse of the paint mapping: with Width 220, x = 110 gives 100 × 100 / 200 = 50. Points
    /// past either end are clamped by the Value setter, and Math.Max stops a division by zero on
    /// narrow controls.
    /// </summary>
    void FromMouse(int x) { Value = (int)Math.Round((x - 10) * 100.0 / Math.Max(1, Width - 20)); }
    /// <summary>
    /// Capturing the mouse keeps move events arriving while the pointer leaves the control
    /// mid-drag.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { Focus(); dragging = true; Capture = true; FromMouse(e.X); } }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (dragging) FromMouse(e.X); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; Capture = false; }
    /// <summary>
    /// Arrow keys would normally move focus. Returning true here delivers them to OnKeyDown
    /// instead.
    /// </summary>
    protected override bool IsInputKey(Keys key) { switch (key) { case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down: return true; } return base.IsInputKey(key); }
    protected override void OnKeyDown(KeyEventArgs e) {
        // Arrows step by 1 through the setter, so they clamp at 0 and 100. Home and End jump to
        // the ends.
        if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Down) Value--; else if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Up) Value++;
        else if (e.KeyCode == Keys.Home) Value = 0; else if (e.KeyCode == Keys.End) Value = 100; else return;
        e.Handled = true; base.OnKeyDown(e);
    }
    /// <summary>
    /// Each wheel event moves 5 in the direction of its sign, whatever the size of Delta.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { Value += e.Delta > 0 ? 5 : -5; base.OnMouseWheel(e); }
}

public sealed class AeroCheckBox : CheckBox {
    public AeroCheckBox() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Aero.Cream; Cursor = Cursors.Hand; Font = Aero.UI(10, FontStyle.Regular);
    }
    protected override void OnPaintBackground(PaintEventArgs e) {}
    protected override void OnCheckedChanged(EventArgs e) { base.OnCheckedChanged(e); Invalidate(); }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics; Aero.PaintBackground(this, g); g.SmoothingMode = SmoothingMode.AntiAlias;
        // Proportions follow the font: size 10 gives scale 0.75, a 25.5 by 14.25 track, and the
        // track centred vertically.
        float scale = Font.Size / 13.333333f, y = (Height - 19 * scale) / 2f;
        using (GraphicsPath track = Aero.Round(new RectangleF(2 * scale, y, 34 * scale, 19 * scale), 9 * scale)) using (SolidBrush b = new SolidBrush(Checked ? Color.FromArgb(104,190,100) : Color.FromArgb(104,66,118))) g.FillPath(b, track);
        // The knob sits at the right end when checked and the left end otherwise.
        float knobX = (Checked ? 19 : 3) * scale;
        using (SolidBrush knob = new SolidBrush(Color.White)) g.FillEllipse(knob, knobX, y + scale, 16 * scale, 17 * scale);
        Aero.Text(g, Text, Font, Aero.Ink, new RectangleF(45 * scale, 0, Math.Max(1, Width - 45 * scale), Height), StringAlignment.Near);
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, new Rectangle((int)(43 * scale), 3, Math.Max(1, Width - (int)(46 * scale)), Height - 6));
    }
}

public sealed class AeroCombo : ComboBox {
    public AeroCombo() {
        // A DropDownList with OwnerDrawFixed makes OnDrawItem paint both the list rows and the
        // closed edit area.
        DropDownStyle = ComboBoxStyle.DropDownList; DrawMode = DrawMode.OwnerDrawFixed; FlatStyle = FlatStyle.Flat; ItemHeight = 24; BackColor = Aero.Cream; ForeColor = Aero.Plum; Font = Aero.UI(10, FontStyle.Regular);
    }
    /// <summary>
    /// Row height follows the font with 8 pixels of padding and never drops below 24.
    /// </summary>
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); ItemHeight = Math.Max(24, Font.Height + 8); }
    protected override void OnDrawItem(DrawItemEventArgs e) {
        // Index is −1 when no item is selected, so nothing is drawn.
        if (e.Index < 0) return;
        // The selection colour applies only to rows in the open list. The edit area (ComboBoxEdit)
        // keeps the plain background.
        using (SolidBrush b = new SolidBrush((e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0 ? Color.FromArgb(244, 160, 150) : BackColor)) e.Graphics.FillRectangle(b, e.Bounds);
        Aero.Text(e.Graphics, Items[e.Index].ToString(), Font, ForeColor, new RectangleF(e.Bounds.X + 9, e.Bounds.Y, e.Bounds.Width - 12, e.Bounds.Height), StringAlignment.Near);
    }
}

public sealed class FileDisplay : Control {
    private readonly ToolTip tip = new ToolTip { AutoPopDelay = 15000 };
    /// <summary>
    /// Null is stored as an empty string. The tooltip and accessible description carry the full
    /// path, while the painted text shows only the file and folder names.
    /// </summary>
    public string Value { get { return value; } set { this.value = value ?? ""; AccessibleDescription = this.value; tip.SetToolTip(this, this.value); Invalidate(); } }
    string value = "";
    public FileDisplay() { SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); BackColor = Aero.Cream; AccessibleName = "Game file"; }
    protected override void OnPaintBackground(PaintEventArgs e) {}
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics; Aero.PaintBackground(this, g); g.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = Aero.Round(new RectangleF(1, 1, Width - 3, Height - 3), 10))
        using (LinearGradientBrush b = new LinearGradientBrush(ClientRectangle, Color.FromArgb(96, 52, 108), Color.FromArgb(60, 30, 76), 90f))
        using (Pen p = new Pen(Color.FromArgb(220, 236, 106, 120), 1.4f)) { g.FillPath(b, path); g.DrawPath(p, path); }
        // Drawing coordinates assume a 62-pixel-high box. With Height 31, s = 0.5, and w is twice
        // Width in scaled units.
        float s = Height / 62f; g.ScaleTransform(s, s); float w = Width / s;
        using (LinearGradientBrush fi = new LinearGradientBrush(new RectangleF(14, 15, 29, 29), Color.FromArgb(255, 238, 160), Aero.Coral, 45f)) g.FillEllipse(fi, 14, 15, 29, 29);
        using (Pen p = new Pen(Color.FromArgb(255, 226, 200))) g.DrawEllipse(p, 14, 15, 29, 29);
        using (SolidBrush b = new SolidBrush(Aero.Plum)) g.FillEllipse(b, 26, 27, 5, 5);
        // The first line shows the file name and the second its parent folder. An empty value
        // shows placeholder text instead.
        using (Font f = Aero.UI(11, FontStyle.Bold)) Aero.Text(g, string.IsNullOrEmpty(value) ? "Choose your game" : Path.GetFileName(value), f, Aero.Ink, new RectangleF(55, 7, w - 68, 25), StringAlignment.Near);
        using (Font f = Aero.UI(9.5f, FontStyle.Regular)) Aero.Text(g, string.IsNullOrEmpty(value) ? "default.xex from your extracted copy" : Path.GetFileName(Path.GetDirectoryName(value)), f, Aero.Muted, new RectangleF(55, 31, w - 68, 22), StringAlignment.Near);
    }
    protected override void Dispose(bool disposing) { if (disposing) tip.Dispose(); base.Dispose(disposing); }
}

public sealed class PlayerInstrumentCard : Control {
    /// <summary>
    /// One cache for all cards, keyed by instrument name. The lock serialises lookups and loads, so
    /// each image is decoded once.
    /// </summary>
    static readonly Dictionary<string, Bitmap> artwork = new Dictionary<string, Bitmap>();
    static readonly object artworkLock = new object();

    string instrument = "guitar";
    public string Instrument { get { return instrument; } set { instrument = value ?? "guitar"; Invalidate(); } }
    string player = "Player 1";
    public string Player { get { return player; } set { player = value ?? ""; Invalidate(); } }
    string device = "Disconnected";
    public string Device { get { return device; } set { device = value ?? "Disconnected"; Invalidate(); } }
    /// <summary>
    /// Unlike the properties above, assigning this field does not call Invalidate.
    /// </summary>
    public float UiScale = 1f;

    public PlayerInstrumentCard() { SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); BackColor = Aero.Cream; }

    /// <summary>
    /// "keyboard" is checked before the empty test, and ids match case-insensitively. A missing
    /// device or one without a name reads "Disconnected".
    /// </summary>
    public static string DeviceCaption(string id, IEnumerable<InputDevice> devices) {
        if (id == "keyboard") return "Keyboard";
        if (String.IsNullOrEmpty(id)) return "Disconnected";
        InputDevice d = devices == null ? null : devices.FirstOrDefault(delegate(InputDevice x) { return String.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase); });
        return d != null && !String.IsNullOrWhiteSpace(d.Name) ? d.Name : "Disconnected";
    }
    static Bitmap Artwork(string name) {
        lock (artworkLock) {
            Bitmap image;
            if (artwork.TryGetValue(name, out image)) return image;
            // "drums" resolves to "BeatlesLauncher.Instrument.drums.png". A name with no matching
            // resource throws, which here happens during painting.
            using (Stream stream = typeof(PlayerInstrumentCard).Assembly.GetManifestResourceStream("BeatlesLauncher.Instrument." + name + ".png")) {
                if (stream == null) throw new InvalidOperationException("Missing instrument artwork resource: " + name);
                // Copying the decoded image gives a bitmap that no longer depends on the stream,
                // which GDI+ otherwise needs to stay open.
                using (Bitmap decoded = new Bitmap(stream)) image = new Bitmap(decoded);
            }
            artwork.Add(name, image);
            return image;
        }
    }
    protected override void OnPaintBackground(PaintEventArgs e) {}
    protected override void OnPaint(PaintEventArgs e) {
        Aero.PaintBackground(this, e.Graphics);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Font sizes use scale clamped at 0.75, but S() multiplies by the raw UiScale.
        float scale = Math.Max(.75f, UiScale);
        // Width 100, Height 120 at scale 1 gives min(62, min(88, 57.6)) = 57.6: the image is
        // capped by size, width and half the height.
        float imageSize = Math.Max(1, Math.Min(S(62), Math.Min(Width - S(12), Height * .48f)));
        float x = (Width - imageSize) / 2f;
        float y = S(3);
        Bitmap image = Artwork(instrument);
        if (image != null) g.DrawImage(image, new RectangleF(x, y, imageSize, imageSize));
        // Image, instrument name, player and device are stacked downward, and y advances past each
        // one.
        y += imageSize + S(2);
        using (Font f = Aero.UI(9 * scale, FontStyle.Bold)) Aero.Text(g, InstrumentName(instrument), f, Aero.Ink, new RectangleF(S(3), y, Width - S(6), S(19)), StringAlignment.Center);
        y += S(18);
        using (Font f = Aero.UI(8.5f * scale, FontStyle.Bold)) Aero.Text(g, player, f, Aero.Gold, new RectangleF(S(3), y, Width - S(6), S(18)), StringAlignment.Center);
        y += S(17);
        // The device line gets whatever height is left, and the "Disconnected" caption is drawn in
        // the muted colour.
        using (Font f = Aero.UI(8 * scale, FontStyle.Regular)) Aero.Text(g, device, f, device == "Disconnected" ? Aero.Muted : Aero.Ink, new RectangleF(S(3), y, Width - S(6), Height - y - S(2)), StringAlignment.Center);
    }
    int S(float value) { return (int)Math.Round(value * UiScale); }
    /// <summary>
    /// Any unrecognised value is labelled "Guitar", although Artwork still looks the image up by
    /// the raw value.
    /// </summary>
    static string InstrumentName(string value) { return value == "drums" ? "Drums" : value == "bass" ? "Bass" : value == "vocals" ? "Vocals" : "Guitar"; }
}
}
