/*
 * Builds the launcher's main window. A left rail switches between a home view and a settings view
 * with four pages, and hand-written layout methods position the controls from the client size on
 * every pass. Each control change copies the form's values into the shared Settings object and
 * writes it as JSON through PersistUiSettings; when the write throws, the handler rolls back its
 * field and resets the control. Game-file validation runs on a worker task, and a generation
 * counter lets only the newest check update the status, the Play button and the home summary. Play
 * revalidates, checks controllers, saves, starts the game process and hides the window until that
 * process exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BeatlesLauncher
{
    /// <summary>
    /// Both views and all pages live on this one form as siblings for the whole life of the window.
    /// ApplyView switches between them by visibility only, so every field stays valid and any
    /// handler can read any control at any time.
    /// </summary>
    public sealed class LauncherForm : ResponsiveWindow
    {
        private static readonly Color Muted = Aero.Muted;
        /// <summary>
        /// Colour for not-ready states and failed checks. It is shared by the home chip, the status
        /// label and, through the mirror handler, the files-page status.
        /// </summary>
        private static readonly Color Warning = Color.FromArgb(255, 150, 118);
        /// <summary>
        /// These two tables are parallel: entry i of ResolutionWidths pairs with entry i of
        /// ResolutionHeights and with item i of the resolution combo. All three must keep the same
        /// order and length, because indexes move freely between them.
        /// </summary>
        private static readonly int[] ResolutionWidths = { 960, 1280, 1600, 1920, 2560 };
        private static readonly int[] ResolutionHeights = { 540, 720, 900, 1080, 1440 };
        /// <summary>
        /// PageNames, PageSubtitles, PageHints and PageGlyphs are indexed by the page number 0–3
        /// used by Navigate, ApplyView and both sets of nav rows. Each array needs four entries in
        /// the same order.
        /// </summary>
        private static readonly string[] PageNames = { "Graphics", "Audio", "Controllers", "Game files & saves" };
        private static readonly string[] PageSubtitles =
        {
            "Display, frame rate & image quality", "Sound output & microphone",
            "Players, instruments & user name", "Game executable, saves, logs & DLC"
        };
        private static readonly string[] PageHints =
        {
            "Display, quality & presets", "Dolby Digital & microphone",
            "Players, instruments & name", "Executable, saves, logs & DLC"
        };
        private static readonly Glyph[] PageGlyphs = { Glyph.Monitor, Glyph.Speaker, Glyph.Gamepad, Glyph.Folder };

        private Settings settings;
        private FileDisplay path;
        private Label status, filesStatus;
        private ComboBox resolution, frameRate, antiAliasing;
        private GlassSlider renderScale, anisotropic;
        private CheckBox fullscreen, performanceMode, dolbyDigital;
        private Button play, browse, presetLow, presetMedium, presetHigh;
        private Button audioControls, editControls, saves, logs, importDlc;
        private AeroTabs tabs;
        private AeroPagePanel graphicsPanel, qualityPanel, audioPanel, controllersPanel, filesPanel;
        /// <summary>
        /// Each page has its own row list. LayoutRows walks a list in insertion order, so the order
        /// of the AddRow calls in the constructor is the on-screen order.
        /// </summary>
        private readonly List<SettingRow> displayRows = new List<SettingRow>();
        private readonly List<SettingRow> qualityRows = new List<SettingRow>();
        private readonly List<SettingRow> audioRows = new List<SettingRow>();
        private readonly List<SettingRow> controllerRows = new List<SettingRow>();
        private readonly List<SettingRow> fileRows = new List<SettingRow>();
        /// <summary>
        /// Fixed at four, one card per player slot. LayoutControllers and RefreshPlayerCards index
        /// this array together with four-entry settings arrays.
        /// </summary>
        private readonly PlayerInstrumentCard[] playerCards = new PlayerInstrumentCard[4];
        private FlatPanel rail, side;
        private RailButton railHome, railSettings;
        private NavItem[] homeRows, sideItems;
        private SleeveArt art;
        private Divider homeRule, homeRule2, sideRule;
        private Label crumb, chip, summary, footerHint, sideCrumb, sideNote;
        private Label pageTitle, pageSubtitle;
        private Control[] homeControls, settingsControls;
        private Timer deviceStatusTimer;
        /// <summary>
        /// Result of the last applied validation. It is null until one is applied, so readers test
        /// for null before reading Ready.
        /// </summary>
        private CheckResult check;
        /// <summary>
        /// The running game process. Play sets it, and GameExited clears it on the UI thread after
        /// the process ends.
        /// </summary>
        private Process game;
        /// <summary>
        /// Incremented at the start of each ValidateSelection. A result is applied only if the
        /// counter still matches, so an older, slower check cannot overwrite a newer one.
        /// </summary>
        private int validationGeneration;
        /// <summary>
        /// 0 shows the home view and 1 shows settings. Navigate turns any nonzero request into 1.
        /// </summary>
        private int view;
        /// <summary>
        /// Settings page 0–3. It is kept while the home view is showing, so opening Settings from
        /// the rail returns to the last page.
        /// </summary>
        private int page;
        /// <summary>
        /// True when the form is built only to be rendered to an image. In that mode settings are
        /// defaults, nothing is written to disk, the device timer is not started and the window
        /// shows without activation.
        /// </summary>
        private bool preview;
        /// <summary>
        /// True while a validation is in flight. RefreshHome shows "Checking" states while it is
        /// set.
        /// </summary>
        private bool validating;
        private TextBox userBox;
        private Label userLabel, heading, fileHint, instrumentTitle, version;
        private Label performanceHint, renderScaleLabel, renderScaleValue, anisotropicLabel, anisotropicValue;
        /// <summary>
        /// Set while code changes graphics controls itself, so their change handlers skip saving.
        /// Every block that sets it clears it again before any save it wants to run.
        /// </summary>
        private bool updatingGraphicsControls;

        /// <summary>
        /// Combo and text boxes report their own preferred height, and the row grows to fit it,
        /// with a floor of S(34). Every other control returns 0, which tells LayoutRows to use the
        /// row's own Height instead.
        /// </summary>
        private int RowControlHeight(Control control)
        {
            if (control is ComboBox) return Math.Max(S(34), control.PreferredSize.Height);
            if (control is TextBox) return Math.Max(S(34), control.PreferredSize.Height);
            return 0;
        }

        /// <summary>
        /// Places each row as a title and optional hint on the left with the controls
        /// right-aligned. When width is below S(430) it stacks the text above the controls instead.
        /// Returns the y just below the last row, so callers can size the scroll area or continue
        /// placing content underneath.
        /// </summary>
        private int LayoutRows(List<SettingRow> rows, int x, int width, int y)
        {
            bool stacked = width < S(430);
            int gap = S(8);
            foreach (SettingRow row in rows)
            {
                // groupWidth is the sum of the scaled control widths plus one gap between each
                // pair. For the preset row that is 3×S(84)+2×S(8).
                int count = row.Items.Length, groupWidth = gap * (count - 1);
                for (int w = 0; w < count; w++) groupWidth += S(row.Widths[w]);
                // In stacked mode, a group wider than the page shrinks proportionally: only the
                // control widths scale and the gaps stay fixed. For example, widths totalling 400
                // with gaps of 16 on a width of 316 give scale 300/400 = 0.75. Math.Max keeps a
                // zero-width group from dividing by zero. Side-by-side rows are never shrunk; the
                // text column narrows instead.
                double scale = stacked && groupWidth > width ? (double)(width - gap * (count - 1)) / Math.Max(1, groupWidth - gap * (count - 1)) : 1;
                int controlHeight = S(row.Height);
                // The row's control height is the larger of its declared Height and any combo or
                // text box in it. Shorter controls are then centred against the tallest.
                foreach (Control item in row.Items) controlHeight = Math.Max(controlHeight, RowControlHeight(item));
                // Side by side, the text column gets whatever is left after the controls and a
                // S(24) margin, never less than S(120). Stacked, the text uses the full width.
                // Title and hint heights are measured at that width, so wrapped text makes the row
                // taller.
                int textWidth = stacked ? width : Math.Max(S(120), width - groupWidth - S(24)),
                    titleHeight = Math.Max(S(22), TextHeight(row.Title, textWidth, 22) - S(2)),
                    hintHeight = row.Hint == null ? 0 : TextHeight(row.Hint, textWidth, 16), textHeight = titleHeight + hintHeight,
                    blockHeight = stacked ? S(12) + textHeight + S(8) + controlHeight + S(12) : Math.Max(S(58), Math.Max(textHeight, controlHeight) + S(22));
                // Side by side, text and controls are each centred vertically in the block.
                // Stacked, the controls start S(8) below the text at the left edge.
                int textY = stacked ? y + S(12) : y + (blockHeight - textHeight) / 2,
                    controlX = stacked ? x : x + width - groupWidth,
                    controlY = stacked ? textY + textHeight + S(8) : y + (blockHeight - controlHeight) / 2;
                Place(row.Title, x, textY, textWidth, titleHeight);
                if (row.Hint != null) Place(row.Hint, x, textY + titleHeight, textWidth, hintHeight);
                for (int item = 0; item < count; item++)
                {
                    // Widths are rounded after scaling. Controls without their own height
                    // (buttons, sliders, toggles) take the row's Height and are centred in the
                    // control band.
                    int w = (int)Math.Round(S(row.Widths[item]) * (stacked ? scale : 1)), h = RowControlHeight(row.Items[item]);
                    if (h == 0) h = S(row.Height);
                    Place(row.Items[item], controlX, controlY + (controlHeight - h) / 2, w, h);
                    controlX += w + gap;
                }
                // The divider sits on the last pixel row of the block, and the next row starts
                // right after it.
                Place(row.Line, x, y + blockHeight - 1, width, 1);
                y += blockHeight;
            }
            return y;
        }

        /// <summary>
        /// Usable row width inside a page: the client width minus S(22) margins on both sides and a
        /// vertical scrollbar's width. The scrollbar width is subtracted whether or not a scrollbar
        /// is shown, so rows keep the same width either way. The result is floored at S(200).
        /// </summary>
        private int PageWidth(Panel panel)
        {
            return Math.Max(S(200), panel.ClientSize.Width - 2 * S(22) - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth);
        }

        protected override void LayoutContent()
        {
            // version is the last control the constructor creates. A null check on it skips layout
            // requests that arrive while controls are still being built.
            if (version == null) return;
            ChromeLayout();
            int width = ClientSize.Width, height = ClientSize.Height, railWidth = S(70);
            Place(rail, 0, 0, railWidth, height);
            railHome.UiScale = railSettings.UiScale = UiScale;
            Place(railHome, 0, S(34), railWidth, S(56));
            Place(railSettings, 0, S(98), railWidth, S(56));
            // Only the active view is laid out. The hidden view's controls keep their old bounds
            // until Navigate shows them and layout runs again.
            if (view == 0) { LayoutHome(railWidth, width, height); return; }
            LayoutSettings(railWidth, width, height);
        }

        /// <summary>
        /// Stacks the home column top to bottom, advancing y past each control. It then places the
        /// sleeve art in the space to the right and the footer labels along the bottom.
        /// </summary>
        private void LayoutHome(int railWidth, int width, int height)
        {
            // Below S(620) of height the window is compact: both rules are hidden and the spacing
            // and row heights shrink.
            bool compact = height < S(620); homeRule.Visible = homeRule2.Visible = !compact;
            // The content column is S(520) wide when there is room and never narrower than S(240).
            // The chip takes the right S(106) of the first line and the crumb takes the rest.
            int left = railWidth + S(44), contentWidth = Math.Max(S(240), Math.Min(S(520), width - left - S(44))), y = S(40);
            Place(crumb, left, y, Math.Max(1, contentWidth - S(110)), S(24));
            Place(chip, left + contentWidth - S(106), y, S(106), S(24));
            y += S(32);
            if (!compact) { Place(homeRule, left, y, contentWidth, 1); y += S(18); }
            int headingHeight = compact ? S(44) : S(62);
            Place(heading, left, y, contentWidth, headingHeight); y += headingHeight + (compact ? S(2) : S(6));
            if (!compact) { Place(homeRule2, left, y, contentWidth, 1); y += S(14); }
            Place(summary, left, y, contentWidth, S(26)); y += S(28);
            // The status height follows its text, so a long validation message pushes Play and the
            // nav rows down.
            int statusHeight = TextHeight(status, contentWidth, 18);
            Place(status, left, y, contentWidth, statusHeight); y += statusHeight + (compact ? S(10) : S(16));
            int playHeight = compact ? S(46) : Math.Min(S(60), Math.Max(S(46), height / 12));
            Place(play, left, y, contentWidth, playHeight); y += playHeight + (compact ? S(12) : S(20));
            // In the full layout the nav rows share the height left above a S(70) footer band.
            // Dividing by 4 matches the four home rows, and each row is clamped to S(46)–S(60).
            int gap = compact ? S(6) : S(10), rowHeight = compact ? S(40) : Math.Min(S(60), Math.Max(S(46), (height - y - S(70)) / 4 - gap));
            for (int i = 0; i < homeRows.Length; i++) { homeRows[i].UiScale = UiScale; Place(homeRows[i], left, y, contentWidth, rowHeight); y += rowHeight + gap; }
            // The art shows only when at least S(190) remains to the right of the column and the
            // window is not compact.
            int artWidth = width - (left + contentWidth) - S(44) - S(40); art.Visible = artWidth >= S(190) && !compact;
            if (art.Visible)
            {
                // 436/353 is the art's height-to-width ratio; for example, size 320 gives
                // 320×436/353 = 395 in integer maths. When that is taller than the height minus
                // S(150), the height is capped and the width recomputed from the same ratio. The
                // narrower art is then centred within the slot the uncapped width would have used.
                int size = Math.Min(S(320), artWidth), artHeight = size * 436 / 353, available = height - S(150);
                if (artHeight > available) { artHeight = available; size = artHeight * 353 / 436; }
                Place(art, width - S(40) - size - (Math.Min(S(320), artWidth) - size) / 2, (height - artHeight) / 2 - S(10), size, artHeight);
            }
            int footerY = height - S(36);
            // Footer labels show only when the stacked content ended at or above the footer line,
            // so they do not overlap the last nav row. version gets S(6) of slack.
            version.Visible = y <= footerY + S(6) && width >= S(520);
            Place(version, width - S(40) - S(190), footerY, S(190), S(24));
            int hintWidth = width - left - S(40) - S(200);
            footerHint.Visible = y <= footerY && hintWidth >= S(220);
            Place(footerHint, left, footerY, Math.Max(1, hintWidth), S(24));
        }

        /// <summary>
        /// Lays out the side navigation and the page area. The tab control and the three page
        /// panels all get the same bounds, and ApplyView leaves only one of them visible.
        /// </summary>
        private void LayoutSettings(int railWidth, int width, int height)
        {
            // Under S(900) of width the side panel narrows from S(290) to S(230) and the content
            // margins shrink.
            bool compact = width < S(900); int sideWidth = compact ? S(230) : S(290);
            Place(side, railWidth, 0, sideWidth, height);
            int sideLeft = S(22), sideContent = sideWidth - 2 * sideLeft, sideY = S(92);
            Place(sideCrumb, sideLeft, S(40), sideContent, S(24)); Place(sideRule, sideLeft, S(72), sideContent, 1);
            // The four side items split the height below the rule, leaving S(110) at the bottom,
            // and each is clamped to S(46)–S(62).
            int navHeight = Math.Min(S(62), Math.Max(S(46), (height - sideY - S(110)) / 4 - S(8)));
            for (int i = 0; i < sideItems.Length; i++) { sideItems[i].UiScale = UiScale; Place(sideItems[i], S(14), sideY, sideWidth - S(28), navHeight); sideY += navHeight + S(8); }
            int noteHeight = TextHeight(sideNote, sideContent, 16);
            Place(sideNote, sideLeft, height - S(24) - noteHeight, sideContent, noteHeight);
            // The note is pinned to the bottom and hidden when it would reach up into the last nav
            // item.
            sideNote.Visible = sideY + noteHeight + S(24) <= height;
            int left = railWidth + sideWidth + (compact ? S(26) : S(44)), contentWidth = Math.Max(S(200), width - left - (compact ? S(24) : S(40)));
            Place(pageTitle, left, S(34), Math.Max(1, contentWidth - S(90)), S(52)); Place(pageSubtitle, left, S(86), contentWidth, S(24));
            int panelTop = S(122), panelHeight = Math.Max(S(120), height - panelTop - S(46));
            Place(tabs, left, panelTop, contentWidth, panelHeight);
            tabs.UiScale = UiScale;
            Place(audioPanel, left, panelTop, contentWidth, panelHeight); Place(controllersPanel, left, panelTop, contentWidth, panelHeight); Place(filesPanel, left, panelTop, contentWidth, panelHeight);
            // Each page is laid out on every pass even while hidden, so switching pages finds its
            // rows already placed for the current size.
            LayoutGraphics(); LayoutAudio(); LayoutControllers(); LayoutFiles(); int vy = height - S(36);
            version.Visible = width >= S(520) && panelHeight > 0; Place(version, width - S(40) - S(190), vy, S(190), S(24));
        }

        private void LayoutGraphics()
        {
            // The graphics and quality panels are tab pages, each measured against its own client
            // width. AutoScrollMinSize set from the returned bottom lets a panel scroll vertically
            // when its rows are taller than it; the width of 0 gives no horizontal scroll.
            int left = S(22), width = PageWidth(graphicsPanel), bottom = LayoutRows(displayRows, left, width, S(6));
            graphicsPanel.AutoScrollMinSize = new Size(0, bottom + S(8));
            width = PageWidth(qualityPanel); bottom = LayoutRows(qualityRows, left, width, S(6));
            qualityPanel.AutoScrollMinSize = new Size(0, bottom + S(8));
        }

        private void LayoutAudio()
        {
            int left = S(22), width = PageWidth(audioPanel), bottom = LayoutRows(audioRows, left, width, S(6));
            audioPanel.AutoScrollMinSize = new Size(0, bottom + S(8));
        }

        private void LayoutControllers()
        {
            int left = S(22), width = PageWidth(controllersPanel), bottom = LayoutRows(controllerRows, left, width, S(6));
            // The Players title and the cards continue below the rows, at the y that LayoutRows
            // returned.
            bottom += S(12); Place(instrumentTitle, left, bottom, width, S(36));
            bottom += S(42);
            // Cards flow in 4, 2 or 1 columns depending on width. For a width between S(320) and
            // S(600) there are two columns of width/2: cards 0–1 go on the first line and 2–3 on
            // the second.
            int columns = width >= S(600) ? 4 : width >= S(320) ? 2 : 1, cardWidth = width / columns, cardHeight = S(118);
            for (int i = 0; i < playerCards.Length; i++)
            {
                playerCards[i].UiScale = UiScale;
                int column = i % columns, row = i / columns;
                // The last card takes whatever width remains in its line, which absorbs the pixels
                // lost to the integer division width/columns.
                Place(playerCards[i], left + column * cardWidth, bottom + row * cardHeight, i == playerCards.Length - 1 ? width - column * cardWidth : cardWidth, cardHeight);
            }
            // The number of card lines is the ceiling of 4/columns (2 for two columns, 4 for one),
            // multiplied by the card height.
            bottom += (int)Math.Ceiling(playerCards.Length / (double)columns) * cardHeight + S(8);
            controllersPanel.AutoScrollMinSize = new Size(0, bottom);
        }

        /// <summary>
        /// At S(470) or more, the path display and the browse button share one line. Narrower, the
        /// button drops below the path at full width. The hint and status heights follow their
        /// text, so a long check message pushes the rows down.
        /// </summary>
        private void LayoutFiles()
        {
            int left = S(22), width = PageWidth(filesPanel), y = S(16);
            if (width >= S(470)) { Place(path, left, y, width - S(166), S(62)); Place(browse, left + width - S(150), y + S(10), S(150), S(42)); y += S(70); }
            else { Place(path, left, y, width, S(62)); y += S(68); Place(browse, left, y, width, S(38)); y += S(44); }
            int hintHeight = TextHeight(fileHint, width, 18); Place(fileHint, left, y, width, hintHeight); y += hintHeight + S(2);
            int statusHeight = TextHeight(filesStatus, width, 18); Place(filesStatus, left, y, width, statusHeight); y += statusHeight + S(10);
            y = LayoutRows(fileRows, left, width, y);
            filesPanel.AutoScrollMinSize = new Size(0, y + S(8));
        }

        /// <summary>
        /// Creates the title, optional hint and divider for a row and adds them, plus any controls
        /// not already parented, to the panel. Then it appends the row to the list. widths needs
        /// one entry per control, because LayoutRows indexes the two arrays together. The row is
        /// returned so callers can keep its title or hint label.
        /// </summary>
        private SettingRow AddRow(AeroPagePanel panel, List<SettingRow> list, string title, string hint, int height, int[] widths, params Control[] items)
        {
            SettingRow row = new SettingRow { Items = items, Widths = widths, Height = height };
            row.Title = AddLabel(panel, title, Rectangle.Empty, 10.5F, FontStyle.Bold, Aero.Ink); row.Title.TextAlign = ContentAlignment.MiddleLeft;
            if (hint != null) { row.Hint = AddLabel(panel, hint, Rectangle.Empty, 9F, FontStyle.Regular, Muted); row.Hint.TextAlign = ContentAlignment.TopLeft; }
            foreach (Control item in items) if (item.Parent != panel) panel.Controls.Add(item);
            row.Line = new Divider(); panel.Controls.Add(row.Line); list.Add(row); return row;
        }

        /// <summary>
        /// Bold, right-aligned caption used as the first control in a slider row, to the left of
        /// the slider.
        /// </summary>
        private Label ValueLabel(AeroPagePanel panel, string text, Color color)
        {
            Label label = AddLabel(panel, text, Rectangle.Empty, 9F, FontStyle.Bold, color);
            label.TextAlign = ContentAlignment.MiddleRight;
            return label;
        }

        /// <summary>
        /// Text is left empty, so the row title is the only visible caption. The label and
        /// description reach only the accessibility properties.
        /// </summary>
        private AeroCheckBox Toggle(string name, string label, bool value, string description)
        {
            return new AeroCheckBox { Name = name, Text = "", Checked = value, AccessibleName = label, AccessibleDescription = description };
        }

        /// <summary>
        /// Builds every control for both views once. With rendering set, the form uses default
        /// Settings, stays off the taskbar, validates synchronously and never writes to disk.
        /// Otherwise settings load from disk, and validation starts when the window is first shown.
        /// </summary>
        public LauncherForm(string initialXex, bool rendering)
        {
            preview = rendering; ShowInTaskbar = !rendering;
            settings = rendering ? new Settings() : GameFiles.LoadSettings();
            // A path passed in replaces the saved one before any control reads it. It reaches the
            // file only when a later save runs.
            if (!string.IsNullOrEmpty(initialXex)) settings.XexPath = initialXex;
            // If the icon file is missing or unreadable, the exception is ignored and the default
            // icon stays.
            try { Icon = new Icon(Path.Combine(GameFiles.AppRoot, "launcher.ico")); } catch { }
            Text = "The Beatles: Rock Band · PC"; ClientSize = new Size(1000, 700); MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen; KeyPreview = true;
            WindowButtons(true);
            rail = new FlatPanel(); Controls.Add(rail);
            railHome = new RailButton { GlyphKind = Glyph.Star, Name = "railHome", Text = "Home", AccessibleName = "Home", Selected = true };
            // The rail buttons pass page -1, so the remembered settings page is kept.
            railHome.Click += delegate { Navigate(0, -1); }; rail.Controls.Add(railHome);
            railSettings = new RailButton { GlyphKind = Glyph.Gear, Name = "railSettings", Text = "Settings", AccessibleName = "Settings" };
            railSettings.Click += delegate { Navigate(1, -1); }; rail.Controls.Add(railSettings);

            crumb = AddLabel(this, "ROCK BAND: THE BEATLES  /  LAUNCHER", Rectangle.Empty, 9, FontStyle.Bold, Muted); crumb.TextAlign = ContentAlignment.MiddleLeft;
            chip = AddLabel(this, "● Setup", Rectangle.Empty, 9, FontStyle.Bold, Warning); chip.TextAlign = ContentAlignment.MiddleRight;
            homeRule = new Divider(); Controls.Add(homeRule);
            homeRule2 = new Divider(); Controls.Add(homeRule2);
            heading = AddLabel(this, "Choose your game", Rectangle.Empty, 34, FontStyle.Regular, Aero.Ink); heading.TextAlign = ContentAlignment.MiddleLeft;
            summary = AddLabel(this, "", Rectangle.Empty, 15, FontStyle.Regular, Aero.Gold); summary.TextAlign = ContentAlignment.MiddleLeft;
            status = AddLabel(this, "Choose your executable to get started.", Rectangle.Empty, 9, FontStyle.Regular, Muted);
            // Play starts disabled. Only ApplyCheck, or GameExited with a ready check, enables it.
            play = MakeButton("Play", Rectangle.Empty, true); play.Font = Aero.Display(25); ((AeroButton)play).PlayIcon = true; play.Enabled = false;
            play.Click += Play; Controls.Add(play); AcceptButton = play;
            homeRows = new NavItem[PageNames.Length];
            for (int i = 0; i < homeRows.Length; i++)
            {
                // target copies the loop index so each click handler captures its own page number
                // rather than the shared loop variable.
                int target = i; NavItem row = new NavItem { Name = "home" + i, Text = PageNames[i], GlyphKind = PageGlyphs[i], AccessibleName = PageNames[i] };
                row.Click += delegate { Navigate(1, target); }; Controls.Add(row); homeRows[i] = row;
            }
            footerHint = AddLabel(this, "Settings save as you make them. Changes apply the next time the game starts.", Rectangle.Empty, 10, FontStyle.Regular, Aero.Ink);
            footerHint.TextAlign = ContentAlignment.MiddleLeft;
            art = new SleeveArt(); Controls.Add(art);
            // Every control in this array is visible only in the home view, because ApplyView
            // toggles the whole array. A new home control has to be listed here.
            homeControls = new Control[] { art, crumb, chip, homeRule, homeRule2, heading, summary, status, play, homeRows[0], homeRows[1], homeRows[2], homeRows[3], footerHint };

            side = new FlatPanel(); Controls.Add(side);
            sideCrumb = AddLabel(side, "ROCK BAND  /  SETTINGS", Rectangle.Empty, 9, FontStyle.Bold, Muted); sideCrumb.TextAlign = ContentAlignment.MiddleLeft;
            sideRule = new Divider(); side.Controls.Add(sideRule);
            sideItems = new NavItem[PageNames.Length];
            for (int i = 0; i < sideItems.Length; i++)
            {
                int target = i; NavItem item = new NavItem { Name = "side" + i, Text = PageNames[i], Subtitle = PageHints[i], GlyphKind = PageGlyphs[i], AccessibleName = PageNames[i] };
                item.Click += delegate { Navigate(1, target); }; side.Controls.Add(item); sideItems[i] = item;
            }
            sideNote = AddLabel(side, "Changes save as you make them. Some take effect the next time the game starts.", Rectangle.Empty, 8, FontStyle.Regular, Muted);
            sideNote.TextAlign = ContentAlignment.TopLeft;
            pageTitle = AddLabel(this, PageNames[0], Rectangle.Empty, 30, FontStyle.Regular, Aero.Ink); pageTitle.TextAlign = ContentAlignment.MiddleLeft;
            pageSubtitle = AddLabel(this, PageSubtitles[0], Rectangle.Empty, 9, FontStyle.Regular, Muted); pageSubtitle.TextAlign = ContentAlignment.MiddleLeft;
            // Settings-only controls outside the page containers. The tab control and the page
            // panels are toggled separately, by page.
            settingsControls = new Control[] { side, pageTitle, pageSubtitle };

            graphicsPanel = new AeroPagePanel { AutoScroll = true };
            qualityPanel = new AeroPagePanel { AutoScroll = true };
            audioPanel = new AeroPagePanel { AutoScroll = true };
            controllersPanel = new AeroPagePanel { AutoScroll = true };
            filesPanel = new AeroPagePanel { AutoScroll = true };
            tabs = new AeroTabs();
            tabs.AddPage("Display & frame rate", graphicsPanel);
            tabs.AddPage("Image quality", qualityPanel);
            Controls.Add(tabs);
            // The page panels are direct children of the form, not of side, so LayoutSettings
            // positions them in form coordinates beside the side panel.
            Controls.Add(audioPanel); Controls.Add(controllersPanel); Controls.Add(filesPanel);
            // Preset
            presetLow = MakeButton("Low", Rectangle.Empty, false); presetLow.Name = "presetLow"; presetLow.AccessibleDescription = "Apply a low graphics preset"; presetLow.Click += delegate { ApplyGraphicsPreset(0); };
            presetMedium = MakeButton("Medium", Rectangle.Empty, false); presetMedium.Name = "presetMedium"; presetMedium.AccessibleDescription = "Apply a medium graphics preset"; presetMedium.Click += delegate { ApplyGraphicsPreset(1); };
            presetHigh = MakeButton("High", Rectangle.Empty, false); presetHigh.Name = "presetHigh"; presetHigh.AccessibleDescription = "Apply a high graphics preset"; presetHigh.Click += delegate { ApplyGraphicsPreset(2); };
            // Each button passes its preset number 0, 1 or 2. The row's buttons are highlighted
            // later by RefreshHome according to PresetName.
            AddRow(graphicsPanel, displayRows, "Preset", "Sets resolution, internal scale, filtering and anti-aliasing together. Changes apply when the game starts.", 34,
                new[] { 84, 84, 84 }, presetLow, presetMedium, presetHigh);
            // Resolution
            resolution = new AeroCombo { AccessibleName = "Resolution" };
            resolution.Items.AddRange(new object[] { "960 × 540", "1280 × 720", "1600 × 900", "1920 × 1080", "2560 × 1440" });
            // SelectedIndex is set before the handler is attached, so loading the saved size does
            // not trigger a save. A saved size that is not in the table selects the nearest entry.
            resolution.SelectedIndex = ResolutionIndex(settings.Width, settings.Height); resolution.SelectedIndexChanged += delegate { if (!updatingGraphicsControls) PersistUiSettings("Resolution"); };
            AddRow(graphicsPanel, displayRows, "Resolution", "The window or fullscreen output size.", 34, new[] { 230 }, resolution);
            // Fullscreen
            fullscreen = Toggle("fullscreen", "Fullscreen", settings.Fullscreen, "Run the game fullscreen."); fullscreen.CheckedChanged += delegate { PersistUiSettings("Fullscreen"); };
            AddRow(graphicsPanel, displayRows, "Fullscreen", null, 30, new[] { 44 }, fullscreen);
            frameRate = new AeroCombo { Name = "frameRate", AccessibleName = "Frame rate limit" };
            frameRate.Items.AddRange(new object[] { "VSync", "30 FPS", "60 FPS", "75 FPS", "120 FPS", "144 FPS" });
            // The saved limit is loaded before the handler is attached. An unknown limit selects
            // VSync at index 0.
            frameRate.SelectedIndex = FrameRateIndex(settings.FrameRateLimit); frameRate.SelectedIndexChanged += FrameRateChanged;
            AddRow(graphicsPanel, displayRows, "Frame rate", "Fixed rates also enable VSync.", 34, new[] { 230 }, frameRate);
            performanceMode = Toggle("performanceMode", "Performance mode", settings.PerformanceMode, "Reduce shader compilation stalls during scene transitions. New effects may appear a few frames later. Applies on the next game start.");
            performanceMode.CheckedChanged += PerformanceChanged;
            SettingRow performanceRow = AddRow(qualityPanel, qualityRows, "Performance mode", "Smoother scene transitions. New effects may appear a few frames later. Applies on next start.", 30, new[] { 44 }, performanceMode);
            performanceHint = performanceRow.Hint;
            renderScaleValue = ValueLabel(qualityPanel, "100%", Aero.Gold);
            renderScale = new GlassSlider { Name = "renderScale", AccessibleName = "Internal resolution scale", AccessibleDescription = "Increase the game's internal rendering resolution. Higher values use substantially more graphics memory and processing." };
            // The slider runs 0–100, but the values are kept in steps of 50 for render scale and
            // 20 for anisotropy. Its value label is the first control in the row, placed to the
            // left of the slider.
            renderScale.ValueChanged += GraphicsSliderChanged; SettingRow renderRow = AddRow(qualityPanel, qualityRows, "Internal resolution scale", "Higher values use more GPU and video memory.", 30, new[] { 56, 230 }, renderScaleValue, renderScale);
            renderScaleLabel = renderRow.Title;
            anisotropicValue = ValueLabel(qualityPanel, "4×", Aero.Gold);
            anisotropic = new GlassSlider { Name = "anisotropic", AccessibleName = "Anisotropic filtering", AccessibleDescription = "Sharper textures viewed at an angle; higher levels may reduce performance." };
            anisotropic.ValueChanged += GraphicsSliderChanged; SettingRow afRow = AddRow(qualityPanel, qualityRows, "Anisotropic filtering", "Sharper textures at an angle.", 30, new[] { 56, 230 }, anisotropicValue, anisotropic);
            anisotropicLabel = afRow.Title;
            // No selection is made here. RefreshGraphicsControls below sets this combo and both
            // sliders under the guard.
            antiAliasing = new AeroCombo { Name = "antiAliasing", AccessibleName = "Anti-aliasing" }; antiAliasing.Items.AddRange(new object[] { "Off", "FXAA" }); antiAliasing.SelectedIndexChanged += GraphicsControlChanged;
            AddRow(qualityPanel, qualityRows, "Anti-aliasing", "Smooths jagged edges.", 34, new[] { 230 }, antiAliasing);
            dolbyDigital = Toggle("dolbyDigital", "Dolby Digital (Experimental)", settings.DolbyDigital, "Experimental Dolby Digital 5.1 over HDMI. When disabled, the game uses stereo PCM.");
            dolbyDigital.CheckedChanged += DolbyDigitalChanged;
            AddRow(audioPanel, audioRows, "Dolby Digital (Experimental)", "Stereo PCM is used by default. Dolby Digital requires an HDMI audio device.", 30, new[] { 44 }, dolbyDigital);
            audioControls = MakeButton("Open", Rectangle.Empty, false); audioControls.Click += EditControls;
            AddRow(audioPanel, audioRows, "Audio & microphone", "Microphone, game audio delay and buffer options are in Edit controls.", 36,
                new[] { 150 }, audioControls);
            // User name
            userBox = new TextBox { MaxLength = 15, Text = settings.UserName, BorderStyle = BorderStyle.FixedSingle, Font = Aero.UI(11, FontStyle.Regular), ForeColor = Aero.Plum, BackColor = Aero.Cream };
            // The name is cleaned and saved when focus leaves the box. Play also cleans it before
            // starting, which covers text typed without leaving the box.
            userBox.Leave += delegate { userBox.Text = GameFiles.CleanUserName(userBox.Text); PersistUiSettings("User name"); };
            userLabel = AddRow(controllersPanel, controllerRows, "User name (shown in game)", null, 34, new[] { 230 }, userBox).Title;
            editControls = MakeButton("Edit controls", Rectangle.Empty, false); editControls.Click += EditControls;
            AddRow(controllersPanel, controllerRows, "Controls", "Key bindings, devices and instruments for each player.", 36,
                new[] { 150 }, editControls);
            instrumentTitle = AddLabel(controllersPanel, "Players", Rectangle.Empty, 18, FontStyle.Regular, Aero.Coral);
            for (int i = 0; i < playerCards.Length; i++)
            {
                // Only the player caption is set here. Instrument and device captions come from
                // RefreshPlayerCards.
                playerCards[i] = new PlayerInstrumentCard { Player = "Player " + (i + 1) };
                controllersPanel.Controls.Add(playerCards[i]);
            }
            // Files
            path = new FileDisplay { Value = settings.XexPath }; filesPanel.Controls.Add(path);
            browse = MakeButton("Choose XEX", Rectangle.Empty, false); browse.Click += Browse; filesPanel.Controls.Add(browse);
            fileHint = AddLabel(filesPanel, "Game files are read from their original folder.", Rectangle.Empty, 9, FontStyle.Regular, Muted);
            filesStatus = AddLabel(filesPanel, status.Text, Rectangle.Empty, 9, FontStyle.Regular, Muted);
            // The files-page status mirrors the main status label's text and colour, so validation
            // messages appear on both views. Each text change also requests a layout, because both
            // labels size to their text.
            status.TextChanged += delegate { filesStatus.Text = status.Text; RefreshLayout(); };
            status.ForeColorChanged += delegate { filesStatus.ForeColor = status.ForeColor; };
            saves = MakeButton("Open folder", Rectangle.Empty, false); saves.Click += delegate { OpenFolder("userdata"); };
            AddRow(filesPanel, fileRows, "Saves", "Profiles and progress stored beside the launcher.", 36,
                new[] { 150 }, saves);
            logs = MakeButton("Open folder", Rectangle.Empty, false); logs.Click += delegate { OpenFolder("logs"); };
            AddRow(filesPanel, fileRows, "Logs", "Session logs for troubleshooting.", 36, new[] { 150 }, logs);
            importDlc = MakeButton("Import DLC", Rectangle.Empty, false);
            // The import dialog is modal and is disposed once it closes.
            importDlc.Click += delegate { using (DlcForm dlc = new DlcForm(false)) { dlc.ShowDialog(this); } };
            AddRow(filesPanel, fileRows, "Downloadable content", "Install additional song packages.", 36,
                new[] { 150 }, importDlc);
            // Runs after every row exists, because it writes both value labels. Its RefreshHome
            // call returns early, since version is still null; RefreshControls below fills the
            // home view instead.
            RefreshGraphicsControls();
            version = AddLabel(this, "V1.2.2 by VelnoVia", Rectangle.Empty, 10, FontStyle.Regular, Aero.Ink);
            version.TextAlign = ContentAlignment.MiddleRight;
            ApplyView();
            RefreshControls();
            RefreshLayout();
            if (!rendering)
            {
                // Every two seconds while the window is visible, the player cards are refreshed,
                // which picks up devices that were plugged in or removed. Dispose stops and
                // releases the timer.
                deviceStatusTimer = new Timer { Interval = 2000 };
                deviceStatusTimer.Tick += delegate { if (Visible) RefreshPlayerCards(); };
                deviceStatusTimer.Start();
            }
            // Preview runs the file check synchronously so the rendered image shows a final status
            // instead of a checking state.
            if (rendering) { check = GameFiles.Check(settings.XexPath); ApplyCheck(); }
            else Shown += async delegate { if (!string.IsNullOrWhiteSpace(settings.XexPath)) await ValidateSelection(); };
        }

        /// <summary>
        /// A negative newPage keeps the current page, and values past the end are clamped to the
        /// last page. ApplyView and a layout pass follow.
        /// </summary>
        public void Navigate(int newView, int newPage)
        {
            view = newView == 0 ? 0 : 1;
            if (newPage >= 0) page = Math.Min(PageNames.Length - 1, newPage);
            ApplyView();
            RefreshLayout();
        }

        private void ApplyView()
        {
            bool home = view == 0;
            foreach (Control item in homeControls) item.Visible = home;
            foreach (Control item in settingsControls) item.Visible = !home;
            // In the settings view exactly one page container is visible, chosen by page. Page 0
            // is the tab control that holds the graphics and quality panels.
            tabs.Visible = !home && page == 0;
            audioPanel.Visible = !home && page == 1;
            controllersPanel.Visible = !home && page == 2;
            filesPanel.Visible = !home && page == 3;
            railHome.Selected = home; railSettings.Selected = !home; railHome.Invalidate(); railSettings.Invalidate();
            for (int i = 0; i < sideItems.Length; i++) { sideItems[i].Selected = page == i; sideItems[i].Invalidate(); }
            pageTitle.Text = PageNames[page]; pageSubtitle.Text = PageSubtitles[page];
            // Enter triggers Play only on the home view. Settings pages have no accept button.
            AcceptButton = home ? play : null; Invalidate(true);
        }

        protected override bool ProcessCmdKey(ref Message message, Keys keys)
        {
            // Escape in the settings view returns home and is consumed. Every other key goes to
            // the base handling.
            if (keys == Keys.Escape && view == 1) { Navigate(0, -1); return true; }
            return base.ProcessCmdKey(ref message, keys);
        }

        /// <summary>
        /// Matches the current control values against the three combinations ApplyGraphicsPreset
        /// sets, reading the controls rather than settings. For example, Medium's slider value 60
        /// gives AnisotropicFromSlider(60) = 3, so resolution 1, scale 1, anisotropy 3 and
        /// anti-aliasing off returns Medium. Frame rate and fullscreen play no part. Anything else
        /// is Custom.
        /// </summary>
        private string PresetName()
        {
            int resolutionIndex = resolution.SelectedIndex;
            int scale = RenderScaleFromSlider(renderScale.Value);
            int anisotropy = AnisotropicFromSlider(anisotropic.Value);
            int antialiasing = antiAliasing.SelectedIndex;
            if (resolutionIndex == 0 && scale == 1 && anisotropy == 0 && antialiasing == 0) return "Low";
            if (resolutionIndex == 1 && scale == 1 && anisotropy == 3 && antialiasing == 0) return "Medium";
            if (resolutionIndex == 3 && scale == 2 && anisotropy == 5 && antialiasing == 1) return "High";
            return "Custom";
        }

        private void RefreshHome()
        {
            // Called from many handlers, some of which run before the constructor finishes. The
            // guard returns until every control read below exists.
            if (version == null || homeRows == null || path == null || dolbyDigital == null || resolution == null || frameRate == null || antiAliasing == null) return;
            string preset = PresetName();
            ((AeroButton)presetLow).Highlight = preset == "Low"; ((AeroButton)presetMedium).Highlight = preset == "Medium"; ((AeroButton)presetHigh).Highlight = preset == "High";
            presetLow.Invalidate(); presetMedium.Invalidate(); presetHigh.Invalidate();
            summary.Text = resolution.Text + "  ·  " + frameRate.Text + "  ·  " + (fullscreen.Checked ? "Fullscreen" : "Windowed");
            // Counts the player slots that have any device id, including the keyboard, so this is
            // the number of assigned devices rather than detected ones.
            int connectedInstruments = 0;
            foreach (string device in new[] { settings.InputDevice, settings.Player2Device, settings.Player3Device, settings.Player4Device })
                if (!string.IsNullOrEmpty(device)) connectedInstruments++;
            bool ready = check != null && check.Ready, selected = !string.IsNullOrWhiteSpace(path.Value);
            homeRows[0].Value = preset; homeRows[1].Value = dolbyDigital.Checked ? "Dolby Digital" : "Stereo";
            homeRows[2].Value = connectedInstruments == 1 ? "1 player" : connectedInstruments == 0 ? "No devices" : connectedInstruments + " players";
            // Priority for all three status texts: a running check first, then a ready result,
            // then whether any path is entered.
            homeRows[3].Value = validating ? "Checking" : ready ? "Ready" : selected ? "Needs attention" : "Choose game";
            for (int i = 0; i < homeRows.Length; i++) homeRows[i].Invalidate();
            heading.Text = validating ? "Checking your game" : ready ? "Ready to play" : selected ? "Needs attention" : "Choose your game";
            chip.Text = validating ? "● Checking" : ready ? "● Ready" : "● Not ready"; chip.ForeColor = validating ? Muted : ready ? Aero.Teal : Warning;
        }

        private void RefreshControls()
        {
            // Both binding maps are normalised with their instrument kind before the cards are
            // drawn. This also runs after each successful controls edit.
            settings.Keys = BeatlesLauncher.Controls.Normalize(settings.Keys, "guitar"); settings.DrumKeys = BeatlesLauncher.Controls.Normalize(settings.DrumKeys, "drums");
            instrumentTitle.Text = "Players";
            RefreshPlayerCards(); RefreshLayout();
        }

        private void RefreshPlayerCards()
        {
            // Devices are enumerated once per refresh, and the same list is passed to every card's
            // caption so all four read one snapshot.
            List<InputDevice> devices = ControllerDevices.List();
            // Index i of ids and instruments is player i+1, matching playerCards[i].
            string[] ids = { settings.InputDevice, settings.Player2Device, settings.Player3Device, settings.Player4Device };
            string[] instruments = { settings.Instrument, settings.Player2Instrument, settings.Player3Instrument, settings.Player4Instrument };
            for (int i = 0; i < playerCards.Length; i++)
            {
                playerCards[i].Instrument = instruments[i]; playerCards[i].Player = "Player " + (i + 1);
                playerCards[i].Device = PlayerInstrumentCard.DeviceCaption(ids[i], devices);
            }
            RefreshHome(); RefreshLayout();
        }

        /// <summary>
        /// An async void click handler. The await sits inside the using block, so the dialog is
        /// disposed only after validation finishes.
        /// </summary>
        private async void Browse(object sender, EventArgs args)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Choose The Beatles: Rock Band executable"; dialog.Filter = "Game executable (default.xex)|default.xex|Xbox 360 executables (*.xex)|*.xex";
                dialog.CheckFileExists = true; dialog.Multiselect = false;
                // The dialog opens in the current executable's folder only while that file still
                // exists.
                if (!string.IsNullOrWhiteSpace(settings.XexPath) && File.Exists(settings.XexPath)) dialog.InitialDirectory = Path.GetDirectoryName(settings.XexPath);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The path is saved before it is checked, so an invalid choice is still remembered
                // and reported by the check.
                settings.XexPath = dialog.FileName; path.Value = dialog.FileName; PersistUiSettings("Game executable"); await ValidateSelection();
            }
        }

        /// <summary>
        /// Shared by the audio page's Open button and the controllers page's Edit controls button.
        /// On OK it copies the editor's microphone, audio, binding, device and instrument values
        /// into settings and writes the file directly, without PersistUiSettings. Cancel changes
        /// nothing.
        /// </summary>
        private void EditControls(object sender, EventArgs args)
        {
            using (ControlsForm editor = new ControlsForm(settings, false))
            {
                if (editor.ShowDialog(this) != DialogResult.OK) return;
                // Every field the editor overwrites is captured first, so the catch can put all of
                // them back if the write throws.
                Dictionary<string, string> previousKeys = settings.Keys, previousDrumKeys = settings.DrumKeys;
                Dictionary<string, Dictionary<string, string>> previousPadProfiles = settings.DeviceBindings, previousDrumProfiles = settings.DrumDeviceBindings;
                string previousDevice = settings.InputDevice;
                string previousInstrument = settings.Instrument, previousPlayer2 = settings.Player2Device, previousPlayer2Instrument = settings.Player2Instrument;
                string previousPlayer3 = settings.Player3Device, previousPlayer4 = settings.Player4Device;
                string previousPlayer4Instrument = settings.Player4Instrument, previousPlayer3Instrument = settings.Player3Instrument;
                string previousMicrophone = settings.Microphone;
                var previousMicGain = settings.MicGain;
                var previousAudioBuffer = settings.AudioBuffer;
                var previousMicLatency = settings.MicLatency;
                settings.Microphone = editor.Microphone;
                settings.MicGain = editor.MicGain;
                settings.AudioBuffer = editor.AudioBuffer;
                settings.MicLatency = editor.MicLatency;
                settings.Keys = editor.Bindings; settings.InputDevice = editor.DeviceId; settings.DeviceBindings = editor.DeviceProfiles; settings.Instrument = editor.Instrument;
                settings.DrumKeys = editor.DrumBindings; settings.DrumDeviceBindings = editor.DrumDeviceProfiles;
                settings.Player2Device = editor.Player2DeviceId; settings.Player2Instrument = editor.Player2Instrument;
                settings.Player3Device = editor.Player3DeviceId; settings.Player3Instrument = editor.Player3Instrument;
                settings.Player4Device = editor.Player4DeviceId; settings.Player4Instrument = editor.Player4Instrument;
                try
                {
                    GameFiles.WriteJson(GameFiles.SettingsPath, settings);
                    // After a successful write the cards and home summary are rebuilt. The status
                    // message also appears on the files page through the mirror handler.
                    RefreshControls(); status.Text = "Controls saved. They apply the next time you start the game."; status.ForeColor = Muted;
                }
                catch (Exception error)
                {
                    settings.Keys = previousKeys; settings.InputDevice = previousDevice; settings.DeviceBindings = previousPadProfiles; settings.DrumKeys = previousDrumKeys;
                    settings.DrumDeviceBindings = previousDrumProfiles; settings.Instrument = previousInstrument;
                    settings.Player2Device = previousPlayer2; settings.Player2Instrument = previousPlayer2Instrument; settings.Player3Device = previousPlayer3; settings.Player3Instrument = previousPlayer3Instrument; settings.Player4Device = previousPlayer4; settings.Player4Instrument = previousPlayer4Instrument;
                    settings.Microphone = previousMicrophone;
                    settings.MicGain = previousMicGain; settings.AudioBuffer = previousAudioBuffer; settings.MicLatency = previousMicLatency;
                    // After the rollback, the in-memory settings match what they were before the
                    // editor opened, and the error is shown with the exception message.
                    MessageBox.Show(this, "Could not save controls.\n\n" + error.Message, "Controls", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Sets the setting first so PersistUiSettings saves the new value. If the save fails, the
        /// handler is detached while the checkbox is reset, so setting it back does not re-enter
        /// this method and try to save again.
        /// </summary>
        private void PerformanceChanged(object sender, EventArgs args)
        {
            bool previous = settings.PerformanceMode;
            settings.PerformanceMode = performanceMode.Checked;
            if (!PersistUiSettings("Performance mode"))
            {
                performanceMode.CheckedChanged -= PerformanceChanged;
                settings.PerformanceMode = previous;
                performanceMode.Checked = previous;
                performanceMode.CheckedChanged += PerformanceChanged;
            }
        }

        /// <summary>
        /// Looks for an exact match first, otherwise the entry with the nearest pixel count. For
        /// example, 1366×768 = 1,049,088 pixels is 127,488 from 1280×720 and 390,912 from 1600×900,
        /// so it returns 1. Non-positive sizes count as 1, long arithmetic avoids overflow, and
        /// ties keep the lower index.
        /// </summary>
        private static int ResolutionIndex(int width, int height)
        {
            for (int i = 0; i < ResolutionWidths.Length; i++)
                if (ResolutionWidths[i] == width && ResolutionHeights[i] == height) return i;
            long pixels = (long)Math.Max(1, width) * Math.Max(1, height);
            int best = 0; long bestDelta = long.MaxValue;
            for (int i = 0; i < ResolutionWidths.Length; i++)
            {
                long delta = Math.Abs((long)ResolutionWidths[i] * ResolutionHeights[i] - pixels);
                if (delta < bestDelta) { best = i; bestDelta = delta; }
            }
            return best;
        }

        /// <summary>
        /// Clamps to 0–100, divides by 50 and rounds half away from zero, giving a scale of 1, 2 or
        /// 3. For example, 24 gives 0.48, which rounds to 0 for scale 1; 25 gives 0.5, which rounds
        /// to 1 for scale 2; 75 gives 1.5, which rounds to 2 for scale 3.
        /// </summary>
        private static int RenderScaleFromSlider(int value)
        {
            return 1 + (int)Math.Round(Math.Max(0, Math.Min(100, value)) / 50.0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Clamps to 0–100 and divides by 20 with the same rounding, giving levels 0–5. For
        /// example, 60 gives 3, and 70 gives 3.5, which rounds to 4.
        /// </summary>
        private static int AnisotropicFromSlider(int value)
        {
            return (int)Math.Round(Math.Max(0, Math.Min(100, value)) / 20.0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Caption for levels 0–5 from AnisotropicFromSlider. Values outside that range are clamped
        /// so the array index stays valid.
        /// </summary>
        private static string AnisotropicCaption(int value)
        {
            string[] values = { "Off", "1×", "2×", "4×", "8×", "16×" };
            return values[Math.Max(0, Math.Min(5, value))];
        }

        /// <summary>
        /// Maps a saved limit to its combo index. Any limit not listed, including 0, maps to VSync
        /// at index 0.
        /// </summary>
        private static int FrameRateIndex(int value)
        {
            switch (value)
            {
                case 30: return 1;
                case 60: return 2;
                case 75: return 3;
                case 120: return 4;
                case 144: return 5;
                default: return 0;
            }
        }

        /// <summary>
        /// Inverse of FrameRateIndex. Index 0, or anything outside 1–5 including -1 for no
        /// selection, gives 0, so the VSync entry is stored as limit 0.
        /// </summary>
        private static int FrameRateValue(int index)
        {
            if (index < 1 || index > 5) return 0;
            return new[] { 0, 30, 60, 75, 120, 144 }[index];
        }

        /// <summary>
        /// Pushes the saved graphics values into the controls under the guard so their handlers do
        /// not save them back. For example, ResolutionScale 2 puts the slider at 50, and
        /// AnisotropicOverride 3 puts it at 60. The resolution combo and the fullscreen toggle are
        /// not touched.
        /// </summary>
        private void RefreshGraphicsControls()
        {
            updatingGraphicsControls = true;
            renderScale.Value = (Math.Max(1, Math.Min(3, settings.ResolutionScale)) - 1) * 50;
            anisotropic.Value = Math.Max(0, Math.Min(5, settings.AnisotropicOverride)) * 20;
            // Any stored value other than fxaa selects Off.
            antiAliasing.SelectedIndex = settings.AntiAliasing == "fxaa" ? 1 : 0;
            frameRate.SelectedIndex = FrameRateIndex(settings.FrameRateLimit);
            updatingGraphicsControls = false;
            // The captions are rebuilt from the clamped slider positions after the guard is
            // cleared, then the home summary is refreshed.
            renderScaleValue.Text = RenderScaleFromSlider(renderScale.Value) * 100 + "%";
            anisotropicValue.Text = AnisotropicCaption(AnisotropicFromSlider(anisotropic.Value));
            RefreshHome();
        }

        /// <summary>
        /// Snaps a moved slider to its nearest step. For example, render scale at 30 gives scale 2
        /// and snaps to 50. The snap is set under the guard so the nested ValueChanged returns
        /// early, then both captions are refreshed and the values are saved.
        /// </summary>
        private void GraphicsSliderChanged(object sender, EventArgs args)
        {
            if (updatingGraphicsControls) return;
            GlassSlider slider = (GlassSlider)sender;
            int snapped = slider == renderScale ? (RenderScaleFromSlider(slider.Value) - 1) * 50 : AnisotropicFromSlider(slider.Value) * 20;
            if (slider.Value != snapped) { updatingGraphicsControls = true; slider.Value = snapped; updatingGraphicsControls = false; }
            renderScaleValue.Text = RenderScaleFromSlider(renderScale.Value) * 100 + "%";
            anisotropicValue.Text = AnisotropicCaption(AnisotropicFromSlider(anisotropic.Value));
            SaveGraphicsControls();
        }

        private void GraphicsControlChanged(object sender, EventArgs args)
        {
            if (!updatingGraphicsControls) SaveGraphicsControls();
        }

        /// <summary>
        /// Copies the three quality settings from the controls and saves. If the save fails, it
        /// restores the old values and resets the controls from them.
        /// </summary>
        private void SaveGraphicsControls()
        {
            int previousScale = settings.ResolutionScale, previousAnisotropic = settings.AnisotropicOverride;
            string previousAntiAliasing = settings.AntiAliasing;
            settings.ResolutionScale = RenderScaleFromSlider(renderScale.Value);
            settings.AnisotropicOverride = AnisotropicFromSlider(anisotropic.Value);
            settings.AntiAliasing = antiAliasing.SelectedIndex == 1 ? "fxaa" : "none";
            if (!PersistUiSettings("Graphics settings"))
            {
                settings.ResolutionScale = previousScale; settings.AnisotropicOverride = previousAnisotropic; settings.AntiAliasing = previousAntiAliasing;
                RefreshGraphicsControls();
            }
        }

        /// <summary>
        /// Skipped while the guard is set. A failed save restores the previous limit and the
        /// matching combo index under the guard, so resetting the combo does not save again.
        /// </summary>
        private void FrameRateChanged(object sender, EventArgs args)
        {
            if (updatingGraphicsControls) return;
            int previous = settings.FrameRateLimit;
            settings.FrameRateLimit = FrameRateValue(frameRate.SelectedIndex);
            if (!PersistUiSettings("Frame rate"))
            {
                settings.FrameRateLimit = previous;
                updatingGraphicsControls = true; frameRate.SelectedIndex = FrameRateIndex(previous); updatingGraphicsControls = false;
            }
        }

        /// <summary>
        /// Sets all four controls under the guard so none of their handlers saves separately, then
        /// copies them into settings and saves once. The slider values are already on step
        /// positions: Medium's 60 is level 3 (4×), and High's 50 and 100 are scale 2 (200%) and
        /// level 5 (16×).
        /// </summary>
        private void ApplyGraphicsPreset(int preset)
        {
            int previousWidth = settings.Width, previousHeight = settings.Height, previousScale = settings.ResolutionScale;
            int previousAnisotropic = settings.AnisotropicOverride;
            string previousAntiAliasing = settings.AntiAliasing;
            updatingGraphicsControls = true;
            // Any preset number other than 0 or 1 applies High.
            if (preset == 0) { resolution.SelectedIndex = 0; renderScale.Value = 0; anisotropic.Value = 0; antiAliasing.SelectedIndex = 0; }
            else if (preset == 1) { resolution.SelectedIndex = 1; renderScale.Value = 0; anisotropic.Value = 60; antiAliasing.SelectedIndex = 0; }
            else { resolution.SelectedIndex = 3; renderScale.Value = 50; anisotropic.Value = 100; antiAliasing.SelectedIndex = 1; }
            updatingGraphicsControls = false;
            renderScaleValue.Text = RenderScaleFromSlider(renderScale.Value) * 100 + "%";
            anisotropicValue.Text = AnisotropicCaption(AnisotropicFromSlider(anisotropic.Value));
            settings.Width = ResolutionWidths[resolution.SelectedIndex]; settings.Height = ResolutionHeights[resolution.SelectedIndex];
            settings.ResolutionScale = RenderScaleFromSlider(renderScale.Value); settings.AnisotropicOverride = AnisotropicFromSlider(anisotropic.Value);
            settings.AntiAliasing = antiAliasing.SelectedIndex == 1 ? "fxaa" : "none";
            if (!PersistUiSettings("Graphics preset"))
            {
                settings.Width = previousWidth; settings.Height = previousHeight; settings.ResolutionScale = previousScale;
                settings.AnisotropicOverride = previousAnisotropic; settings.AntiAliasing = previousAntiAliasing;
                // RefreshGraphicsControls does not touch the resolution combo, so it is restored
                // here, under the guard so that its handler does not save again.
                updatingGraphicsControls = true; resolution.SelectedIndex = ResolutionIndex(previousWidth, previousHeight); updatingGraphicsControls = false; RefreshGraphicsControls();
            }
        }

        /// <summary>
        /// Same rollback pattern as PerformanceChanged: the handler is detached while the toggle is
        /// reset after a failed save.
        /// </summary>
        private void DolbyDigitalChanged(object sender, EventArgs args)
        {
            bool previous = settings.DolbyDigital;
            settings.DolbyDigital = dolbyDigital.Checked;
            if (!PersistUiSettings("Dolby Digital")) { dolbyDigital.CheckedChanged -= DolbyDigitalChanged; settings.DolbyDigital = previous; dolbyDigital.Checked = previous; dolbyDigital.CheckedChanged += DolbyDigitalChanged; }
        }

        /// <summary>
        /// Rebuilds settings from every form control before writing, so each save writes the whole
        /// form, not just the named setting. Returns false after showing an error that names the
        /// setting, which lets the caller roll back. In preview mode it only refreshes the home
        /// view.
        /// </summary>
        private bool PersistUiSettings(string setting)
        {
            if (preview) { RefreshHome(); return true; }
            try
            {
                // A combo with no selection (-1) counts as the first resolution.
                int resolutionIndex = Math.Max(0, resolution.SelectedIndex);
                settings.XexPath = path.Value; settings.Width = ResolutionWidths[resolutionIndex]; settings.Height = ResolutionHeights[resolutionIndex];
                settings.Fullscreen = fullscreen.Checked; settings.PerformanceMode = performanceMode.Checked;
                settings.DolbyDigital = dolbyDigital.Checked;
                settings.ResolutionScale = RenderScaleFromSlider(renderScale.Value); settings.AnisotropicOverride = AnisotropicFromSlider(anisotropic.Value);
                settings.AntiAliasing = antiAliasing.SelectedIndex == 1 ? "fxaa" : "none"; settings.FrameRateLimit = FrameRateValue(frameRate.SelectedIndex);
                // VSync is stored as on in every save. The limit chosen above sits alongside it,
                // and 0 for the VSync entry.
                settings.VSync = true; settings.UserName = GameFiles.CleanUserName(userBox.Text);
                GameFiles.WriteJson(GameFiles.SettingsPath, settings);
                RefreshHome();
                return true;
            }
            catch (Exception error)
            {
                MessageBox.Show(this, "Could not save " + setting.ToLowerInvariant() + ".\n\n" + error.Message, setting, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Sizes of 16 and above use the display font and ignore style. Smaller sizes use the UI
        /// font with the style given.
        /// </summary>
        private static Label AddLabel(Control parent, string text, Rectangle box, float size, FontStyle style, Color color)
        {
            return Aero.Label(parent, text, box, size >= 16 ? Aero.Display(size) : Aero.UI(size, style), color);
        }

        private static Button MakeButton(string text, Rectangle box, bool primary)
        {
            return Aero.Button(text, box, primary);
        }

        /// <summary>
        /// Disables Play and shows a checking state, then runs GameFiles.Check on a worker thread
        /// for the path captured now. The result is applied back on the UI thread only if the form
        /// still exists and no newer validation has started. A superseded call returns with
        /// validating still set, and the newer call clears it.
        /// </summary>
        private async Task ValidateSelection()
        {
            int generation = ++validationGeneration;
            play.Enabled = false; validating = true; status.ForeColor = Muted; status.Text = "Checking the executable and disc files…"; RefreshHome();
            // Copying the path into a local means a later path change does not alter what this
            // check examines.
            string selected = settings.XexPath;
            CheckResult result = await Task.Run(() => GameFiles.Check(selected));
            if (IsDisposed || generation != validationGeneration) return;
            validating = false; check = result; ApplyCheck();
        }

        /// <summary>
        /// Needs check to be non-null. A ready result enables Play with the ready message;
        /// otherwise the check's own message is shown in the warning colour and Play stays
        /// disabled.
        /// </summary>
        private void ApplyCheck()
        {
            status.Text = check.Ready ? "Your game is ready." : check.Message;
            status.ForeColor = check.Ready ? Aero.Teal : Warning; play.Enabled = check.Ready;
            RefreshHome(); Invalidate();
        }

        /// <summary>
        /// Checks in order: a fresh validation, no game process already running, every assigned
        /// non-keyboard controller readable, and settings saved. Any failure returns early. Only
        /// after all of them is the game started and the window hidden until GameExited.
        /// </summary>
        private async void Play(object sender, EventArgs args)
        {
            await ValidateSelection();
            if (check == null || !check.Ready) return;
            // An existing process with the game's executable name blocks a second launch.
            if (Process.GetProcessesByName("beatlesrockband-guitar").Any())
            {
                MessageBox.Show(this, "A game is already running. Close it before starting another.", "Game already running", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string[] devices = { settings.InputDevice, settings.Player2Device, settings.Player3Device, settings.Player4Device };
            for (int player = 0; player < devices.Length; player++)
            {
                string device = devices[player]; ControllerDevices.State state;
                // Empty slots and the keyboard are skipped. The first device that cannot be read
                // stops the launch and names its player number.
                if (string.IsNullOrEmpty(device) || device == "keyboard" || ControllerDevices.Read(device, out state)) continue;
                MessageBox.Show(this, "Player " + (player + 1) + " controller is disconnected. Reconnect it or choose another device in Edit controls.", "Connect your controller", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Cleaning the name first makes the box and the saved settings agree even if focus
            // never left the box.
            userBox.Text = GameFiles.CleanUserName(userBox.Text); if (!PersistUiSettings("Game settings")) return;
            try
            {
                play.Enabled = false;
                game = GameFiles.Start(settings, check.Root);
                // A null process is turned into an exception, so the catch path re-enables Play
                // and shows the message.
                if (game == null) throw new Exception("Windows could not start the game.");
                // The Exited handler is attached before EnableRaisingEvents is set. Exited is
                // raised on a thread other than the UI thread, which is why GameExited marshals
                // its work.
                game.Exited += GameExited; game.EnableRaisingEvents = true; status.Text = "The game is running."; Hide();
            }
            catch (Exception error)
            {
                play.Enabled = true;
                MessageBox.Show(this, "Could not start the game. Extract the package to a writable folder.\n\n" + error.Message, "Could not start", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Marshals to the UI thread with BeginInvoke. The InvalidOperationException it throws when
        /// the window handle is gone is swallowed. There the exit code picks the status: 0 means a
        /// normal close, anything else points to the Logs folder. Play is re-enabled only if the
        /// last check was ready.
        /// </summary>
        private void GameExited(object sender, EventArgs args)
        {
            if (IsDisposed || Disposing) return;
            try { BeginInvoke((Action)(() => {
                int code = game.ExitCode; game.Dispose(); game = null; Show(); Activate();
                play.Enabled = check != null && check.Ready;
                status.Text = code == 0 ? "Game closed. Ready to play again." : "The game closed. This session’s log is in Logs.";
                status.ForeColor = code == 0 ? Muted : Warning;
            })); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Creates the folder under the app root if it is missing, then opens it through the shell.
        /// Any failure is shown in a message box with the exception text.
        /// </summary>
        private void OpenFolder(string name)
        {
            try
            {
                string folder = Path.Combine(GameFiles.AppRoot, name); Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch (Exception error)
            {
                MessageBox.Show(this, error.Message, "Could not open folder");
            }
        }

        /// <summary>
        /// Preview windows appear without taking focus.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return preview; } }

        protected override void Dispose(bool disposing)
        {
            // The device timer exists only outside preview. It is stopped before disposal so no
            // tick runs against a disposed form.
            if (disposing && deviceStatusTimer != null)
            {
                deviceStatusTimer.Stop();
                deviceStatusTimer.Dispose();
                deviceStatusTimer = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Shows the form, pumps pending messages so controls are created and painted, and forces a
        /// layout pass. It then captures the whole window, frame included, at its outer size into a
        /// PNG at output.
        /// </summary>
        public void Render(string output)
        {
            Show(); Application.DoEvents(); PerformLayout();
            using (Bitmap bitmap = new Bitmap(Width, Height))
            {
                DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height)); bitmap.Save(output, ImageFormat.Png);
            }
        }
    }
}
