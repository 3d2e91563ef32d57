/*
 * A dialog that edits input settings for up to four players: each slot holds a device id ("" for
 * unassigned, "keyboard", or a controller id) and an instrument. Key bindings live in four stores:
 * keyboard maps for drums and for the other instruments, plus per-controller profiles keyed by
 * device id. The player, instrument and device combos update the current selection, and
 * SelectBindings then points `bindings` at the matching store, so capture and clear edits change
 * the saved data in place. Clicking an action starts a capture: keys arrive through ProcessCmdKey,
 * and controller input arrives through a 16 ms timer that compares polls against a baseline. After
 * the dialog closes, the public properties hand out copies of the edited values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using BeatlesLauncher;

namespace BeatlesLauncher {
public sealed class ControlsForm : ResponsiveWindow {
    /// <summary>
    /// Keyboard map used by player 1 for guitar, bass and vocals; drumKeyboard is used only when
    /// player 1 picks drums.
    /// </summary>
    private readonly Dictionary<string, string> keyboard;
    private readonly Dictionary<string,string> drumKeyboard;
    /// <summary>
    /// Controller profiles keyed by device id: profiles serves the non-drum instruments and
    /// drumProfiles serves drums.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> profiles;
    private readonly Dictionary<string,Dictionary<string,string>> drumProfiles;
    /// <summary>
    /// Index 0 to 3 is Player 1 to 4. A device of "" means unassigned.
    /// </summary>
    private readonly string[] playerDevices = new string[4];
    private readonly string[] playerInstruments = new string[4];
    private readonly Dictionary<string, Button> keyButtons = new Dictionary<string, Button>();
    private readonly List<Control[]> rows = new List<Control[]>();
    /// <summary>
    /// Reference to whichever dictionary is being edited, so writes through it land directly in the
    /// selected store.
    /// </summary>
    private Dictionary<string, string> bindings;
    private ComboBox device, instrument, player, microphone, micGain, audioBuffer, micLatency;
    private Label microphoneLabel, micGainLabel, audioBufferLabel, micLatencyLabel;
    private Label title, hint, deviceLabel, instrumentLabel, playerLabel, deviceStatus, message, groupTitle, menuTitle;
    private Button refresh, reset, cancel, save;
    private AeroPane body;
    private Card pads, menu;
    private readonly bool preview;
    /// <summary>
    /// True while BuildGroups swaps the cards, so LayoutContent does not run against half-built
    /// rows.
    /// </summary>
    private bool rebuilding;
    private Timer deviceTimer;
    /// <summary>
    /// Controller state snapshot taken at capture start; hasBaseline false makes the next poll take
    /// a fresh snapshot instead of capturing.
    /// </summary>
    private ControllerDevices.State baseline;
    private bool hasBaseline;
    /// <summary>
    /// Suppresses the device and microphone change handlers while their items are being
    /// repopulated.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Suppresses the instrument handler while a player switch refills and reselects the instrument
    /// combo.
    /// </summary>
    private bool refreshingPlayer;
    private DateTime captureStarted;
    /// <summary>
    /// Action id waiting for input, or null when nothing is being captured.
    /// </summary>
    private string pending;
    private string microphoneValue = "default";
    private int gainValue = 100, bufferValue = 8, latencyValue = 5;
    private string selected = "keyboard";
    private string selectedInstrument = "guitar";
    private int selectedPlayer;
    /// <summary>
    /// Joined "id:name" list from the last scan, used to skip rebuilding the device combo when
    /// nothing changed.
    /// </summary>
    private string deviceSignature = "";
    public string Microphone { get { return microphoneValue; } }
    public int MicGain { get { return gainValue; } }
    public int AudioBuffer { get { return bufferValue; } }
    public int MicLatency { get { return latencyValue; } }
    public string DeviceId { get { return playerDevices[0]; } }
    public string Instrument { get { return playerInstruments[0]; } }
    public string Player2DeviceId { get { return playerDevices[1]; } }
    public string Player2Instrument { get { return playerInstruments[1]; } }
    public string Player3DeviceId { get { return playerDevices[2]; } }
    public string Player3Instrument { get { return playerInstruments[2]; } }
    public string Player4DeviceId { get { return playerDevices[3]; } }
    public string Player4Instrument { get { return playerInstruments[3]; } }
    /// <summary>
    /// Returns a copy so the caller never shares the dictionary this form keeps editing.
    /// </summary>
    public Dictionary<string, string> Bindings { get { return new Dictionary<string, string>(keyboard); } }
    public Dictionary<string,string> DrumBindings {
        get { return new Dictionary<string,string>(drumKeyboard); } }
    public Dictionary<string, Dictionary<string, string>> DeviceProfiles {
        get { return Copy(profiles, "guitar"); } }
    public Dictionary<string,Dictionary<string,string>> DrumDeviceProfiles {
        get {
            return Copy(drumProfiles,"drums"); } }
    /// <summary>
    /// A null source yields an empty map. Otherwise each profile is passed through
    /// ControllerDevices.Normalize for the given kind, keyed by the same device id.
    /// </summary>
    private static Dictionary<string, Dictionary<string,string>> Copy(Dictionary<string, Dictionary<string,string>> source,string kind) {
        return source == null ? new Dictionary<string,Dictionary<string,string>>() : source.ToDictionary(p => p.Key, p => ControllerDevices.Normalize(p.Value, kind));
    }
    /// <summary>
    /// Wraps a bare key map in a Settings object whose other fields keep their defaults.
    /// </summary>
    public ControlsForm(Dictionary<string,string> current, bool rendering) : this(new Settings { Keys=current }, rendering) {}
    public ControlsForm(Settings current, bool rendering) {
        keyboard = BeatlesLauncher.Controls.Normalize(current.Keys, "guitar");
        drumKeyboard = BeatlesLauncher.Controls.Normalize(current.DrumKeys,"drums");
        profiles = Copy(current.DeviceBindings,"guitar");
        drumProfiles = Copy(current.DrumDeviceBindings,"drums");
        // Player 1 falls back to the keyboard, while players 2 to 4 fall back to "" (unassigned).
        playerDevices[0] = string.IsNullOrEmpty(current.InputDevice) ? "keyboard" : current.InputDevice;
        playerDevices[1] = current.Player2Device ?? "";
        playerDevices[2] = current.Player3Device ?? "";
        playerDevices[3] = current.Player4Device ?? "";
        microphoneValue = string.IsNullOrEmpty(current.Microphone) ? "default" : current.Microphone;
        gainValue = current.MicGain; bufferValue=current.AudioBuffer;
        latencyValue=current.MicLatency;
        // An unknown or missing instrument takes the slot's default: guitar, bass, drums, then
        // guitar.
        playerInstruments[0] = ValidInstrument(current.Instrument, "guitar");
        playerInstruments[1] = ValidInstrument(current.Player2Instrument, "bass");
        playerInstruments[2] = ValidInstrument(current.Player3Instrument, "drums");
        playerInstruments[3] = ValidInstrument(current.Player4Instrument, "guitar");
        // Only player 1 may keep vocals, because FillInstruments gives other players just three
        // entries and index 3 would not exist for them.
        for (int p = 1; p < 4; p++) if (playerInstruments[p] == "vocals") playerInstruments[p] = "guitar";
        selected = playerDevices[0];
        selectedInstrument = playerInstruments[0];
        // Provisional choice only; RefreshDevices at the end of the constructor calls
        // SelectBindings, which picks the real map.
        bindings = keyboard;
        // In rendering mode the form stays out of the taskbar, is shown without activation, and
        // starts no polling timer.
        preview = rendering;
        ShowInTaskbar = !rendering;
        Text = "Controls · The Beatles: Rock Band";
        ClientSize = new Size(940,740);
        MaximizeBox=false; MinimizeBox=false;
        StartPosition = FormStartPosition.CenterParent; KeyPreview=true;
        WindowButtons(false);
        body = new AeroPane { AutoScroll=true }; Controls.Add(body);
        title = AddLabel(body,"Controls",32,Aero.Coral);
        hint = AddLabel(body,"Choose an instrument and device. Click an action, then press a key, button or pad, or move an axis.",10,Aero.Muted);
        playerLabel = AddLabel(body,"Player",10,Aero.Muted);
        instrumentLabel = AddLabel(body,"Instrument",10,Aero.Muted);
        deviceLabel = AddLabel(body,"Device",10,Aero.Muted);
        microphoneLabel = AddLabel(body,"Microphone",10,Aero.Muted);
        player = new AeroCombo();
        player.Items.AddRange(new object[]{ "Player 1","Player 2","Player 3","Player 4" });
        player.SelectedIndex=0;
        // The order matters here. The instrument combo is refilled under refreshingPlayer so its
        // handler cannot overwrite the new player's instrument. RefreshDevices(true) then rebuilds
        // the device list, where the Keyboard entry appears only for player 1, and selects the
        // bindings. BuildGroups runs last, rebuilding the rows for that instrument.
        player.SelectedIndexChanged += delegate {
            if (refreshingPlayer) return;
            selectedPlayer=player.SelectedIndex;
            selected=playerDevices[selectedPlayer];
            selectedInstrument=playerInstruments[selectedPlayer];
            pending=null; hasBaseline=false;
            refreshingPlayer=true; FillInstruments();
            instrument.SelectedIndex=InstrumentIndex(selectedInstrument);
            refreshingPlayer=false; RefreshDevices(true);
            BuildGroups();
        };
        body.Controls.Add(player);
        instrument=new AeroCombo();
        FillInstruments(); instrument.SelectedIndex=InstrumentIndex(selectedInstrument);
        instrument.SelectedIndexChanged+=delegate { if(refreshingPlayer) return;
            // Maps index 0 to 3 to guitar, bass, drums and vocals, the inverse of InstrumentIndex.
            selectedInstrument=instrument.SelectedIndex==3?"vocals":instrument.SelectedIndex==2?"drums":instrument.SelectedIndex==1?"bass":"guitar";
            playerInstruments[selectedPlayer]=selectedInstrument;
            // SelectBindings runs before BuildGroups so the new rows read the map of the new
            // instrument.
            pending=null; SelectBindings(); BuildGroups(); };
        body.Controls.Add(instrument);
        device = new AeroCombo();
        device.SelectedIndexChanged += delegate { if (refreshing || device.SelectedItem==null) return;
            selected=((InputDevice)device.SelectedItem).Id;
            playerDevices[selectedPlayer]=selected;
            // Dropping the baseline means any controller capture restarts its snapshot against the
            // newly chosen device.
            pending=null; hasBaseline=false; SelectBindings(); };
        body.Controls.Add(device);
        microphone = new AeroCombo();
        RefreshMicrophones();
        microphone.SelectedIndexChanged += delegate { if (refreshing || microphone.SelectedItem==null) return;
            microphoneValue=((InputDevice)microphone.SelectedItem).Id; };
        body.Controls.Add(microphone);
        micGainLabel = AddLabel(body,"Mic volume",10,Aero.Muted);
        audioBufferLabel = AddLabel(body,"Game audio delay",10,Aero.Muted);
        micLatencyLabel = AddLabel(body,"Mic delay",10,Aero.Muted);
        // Each setter lambda writes its field directly, so the public MicGain, AudioBuffer and
        // MicLatency reflect the combo as soon as it changes.
        micGain = MakeChoice(new[] { 10,25,50,75,100,150,200,300 }, v => v+"%", gainValue, v=>gainValue=v);
        audioBuffer = MakeChoice(new[] { 4,5,6,8,12 }, v => v==8?"Normal (~43 ms)":v==6?"Reduced (~32 ms)":v==5?"Low (~27 ms)":v==4?"Lowest (~21 ms)":"Safe (~64 ms)", bufferValue, v=>bufferValue=v);
        micLatency = MakeChoice(new[] { 5,10,20,40,80 }, v => v+" ms"+(v==5?" (lowest)":""), latencyValue, v=>latencyValue=v);
        refresh = Aero.Button("Refresh devices", Rectangle.Empty, false);
        refresh.Click += delegate { RefreshDevices(true); RefreshMicrophones(); };
        body.Controls.Add(refresh);
        deviceStatus = AddLabel(body,"Scanning for controllers…",9,Aero.Muted);
        message = AddLabel(body,"",9,Aero.Muted);
        message.TextChanged += delegate { RefreshLayout(); };
        reset = Aero.Button("Restore defaults", Rectangle.Empty, false);
        // Copies each default into the current map in place. Actions absent from the defaults keep
        // their present binding.
        reset.Click += delegate { pending=null;
            var d = selected=="keyboard" ? BeatlesLauncher.Controls.Defaults(selectedInstrument) : ControllerDevices.Defaults(selectedInstrument);
            foreach (var pair in d) bindings[pair.Key]=pair.Value; RefreshKeys(); };
        Controls.Add(reset);
        cancel = Aero.Button("Cancel", Rectangle.Empty, false);
        cancel.Click += delegate { DialogResult=DialogResult.Cancel; Close(); };
        Controls.Add(cancel);
        save = Aero.Button("Save", Rectangle.Empty, true);
        // Problem checks only the selection on screen. After that, players 1 to 4 may not share a
        // controller id, compared ignoring case; two players both on "keyboard" or unassigned are
        // allowed. Setting message.Text re-lays out the form through its TextChanged handler.
        save.Click += delegate { if(Problem()!=null) return;
            var actives=playerDevices.Where(id=>!string.IsNullOrEmpty(id)&&id!="keyboard").ToArray();
            if(actives.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=actives.Length){ message.Text="Choose a different controller for each player."; return; }
            DialogResult=DialogResult.OK; Close(); };
        Controls.Add(save);
        CancelButton=cancel;
        // RefreshDevices selects the device and bindings before BuildGroups creates the buttons
        // that RefreshKeys fills.
        RefreshDevices(true); BuildGroups(); RefreshLayout();
        if (!rendering) {
            // At a 16 ms interval, the 60-tick counter in PollDevice rescans devices roughly once
            // a second when ticks arrive on time.
            deviceTimer = new Timer { Interval=16 }; deviceTimer.Tick += PollDevice; deviceTimer.Start();
        }
    }
    protected override Size PreferredSizeLogical { get { return new Size(940,930); } }
    /// <summary>
    /// Sizes of 16 and up use the display font; smaller sizes use the regular UI font.
    /// </summary>
    private static Label AddLabel(Control parent, string text, float size, Color color) { return Aero.Label(parent,text,Rectangle.Empty,size>=16?Aero.Display(size):Aero.UI(size,FontStyle.Regular),color); }
    /// <summary>
    /// The numeric value is stored as the item's Id string and its label as Name. For ascending
    /// values, the last value not above current is preselected. A current value missing from the
    /// list is appended and selected instead. For example, a buffer of 7 appends an item labelled
    /// "Safe (~64 ms)", since the label lambda gives that text for any unlisted value.
    /// </summary>
    private ComboBox MakeChoice(int[] values, Func<int,string> text, int current, Action<int> apply) {
        var box = new AeroCombo();
        int selectedIndex = 0;
        for (int i=0;i<values.Length;i++) {
            box.Items.Add(new InputDevice { Id=values[i].ToString(), Name=text(values[i]) });
            if (values[i] <= current) selectedIndex = i;
        }
        if (!values.Contains(current)) { box.Items.Add(new InputDevice { Id=current.ToString(), Name=text(current) }); selectedIndex=box.Items.Count-1; }
        box.SelectedIndex=selectedIndex;
        box.SelectedIndexChanged += delegate { if (box.SelectedItem != null) apply(int.Parse(((InputDevice)box.SelectedItem).Id)); };
        body.Controls.Add(box); return box;
    }
    private static string ValidInstrument(string value, string fallback) {
        return value=="guitar"||value=="bass"||value=="drums"||value=="vocals"?value:fallback;
    }
    /// <summary>
    /// Any value other than vocals, drums or bass maps to 0 (guitar).
    /// </summary>
    private static int InstrumentIndex(string value) {
        if (value=="vocals") return 3; if (value=="drums") return 2; return value=="bass"?1:0;
    }
    private void FillInstruments() {
        instrument.Items.Clear();
        instrument.Items.AddRange(selectedPlayer==0 ? new object[]{"Guitar","Bass","Drums","Vocals"}
            : new object[]{"Guitar","Bass","Drums"});
    }
    /// <summary>
    /// Rebuilds both cards from scratch and disposes the old ones. The first `notes` actions go to
    /// the pads card and the rest to the menu card: 5 for drums, 4 for vocals, and 9 otherwise.
    /// Each row holds a label, a capture button and a clear button. ArrangeCard later finds a
    /// card's rows by the label's parent.
    /// </summary>
    private void BuildGroups() {
        rebuilding=true;
        keyButtons.Clear(); rows.Clear();
        if(pads!=null){ body.Controls.Remove(pads); pads.Dispose(); body.Controls.Remove(menu); menu.Dispose(); }
        pads=new Card(); menu=new Card(); body.Controls.Add(pads); body.Controls.Add(menu);
        groupTitle=AddLabel(pads,selectedInstrument=="drums" ? "DRUM PADS & PEDAL" : selectedInstrument=="vocals" ? "VOCALS · MENU CONTROL" : selectedInstrument=="bass" ? "BASS" : "GUITAR",10,Aero.Muted);
        menuTitle=AddLabel(menu,"MENU & EXTRAS",10,Aero.Muted);
        var actions = BeatlesLauncher.Controls.ForInstrument(selectedInstrument);
        int notes = selectedInstrument=="drums" ? 5 : selectedInstrument=="vocals" ? 4 : 9;
        for (int i = 0; i < actions.Length; i++) {
            var action = actions[i];
            var parent = i < notes ? pads : menu;
            var label = AddLabel(parent,action.Label,10,Aero.Ink);
            var button = Aero.Button("",Rectangle.Empty,false);
            button.Font = Aero.UI(9, FontStyle.Bold);
            button.AccessibleName = action.Label;
            // Starts a capture for this action. For a controller, the baseline is read now; if
            // that read fails, hasBaseline stays false and the first successful poll becomes the
            // baseline.
            button.Click += delegate { pending=action.Id; captureStarted=DateTime.UtcNow; hasBaseline=selected!="keyboard" && ControllerDevices.Read(selected, out baseline); RefreshKeys(); };
            parent.Controls.Add(button); keyButtons.Add(action.Id, button);
            var clear = Aero.Button("×",Rectangle.Empty,false);
            // Clearing stores an empty string rather than removing the key, because RefreshKeys
            // indexes the map by every action id.
            clear.AccessibleName="Clear "+action.Label; clear.Link=true; clear.Click += delegate { pending=null; bindings[action.Id]=""; RefreshKeys(); };
            parent.Controls.Add(clear);
            rows.Add(new Control[] { label, button, clear });
        }
        RefreshKeys();
        rebuilding=false;
        RefreshLayout();
    }
    // Returns the panel's new content height.
    private int ArrangeCard(Card card, Label heading, int width) {
        Place(heading,S(14),S(12),width-S(28),S(24));
        int row=S(46), gap=S(7);
        // Rows stack from the scaled offset 46 down. With a card width of 400 at scale 1, buttonW
        // = min(124, 136) = 124 and textW = max(75, 400 - 124 - 64) = 212. The button then starts
        // at x = 233 and the clear link at x = 368.
        foreach (var r in rows.Where(r => r[0].Parent==card)) {
            int buttonW=Math.Min(S(124),width*34/100), textW=Math.Max(S(75),width-buttonW-S(64));
            int h=Math.Max(S(38), TextHeight((Label)r[0],textW,30));
            Place(r[0],S(14),row,textW,h); Place(r[1],width-buttonW-S(43),row,buttonW,h); Place(r[2],width-S(32),row,S(26),h);
            row+=h+gap;
        }
        return row+S(10);
    }
    protected override void LayoutContent() {
        // Skipped during construction, until save exists, and while BuildGroups is swapping cards.
        if (save==null || pads==null || rebuilding) return; ChromeLayout();
        int outer=S(22), actionY=ClientSize.Height-outer-S(42), actions=ClientSize.Width-outer*2;
        // With 500 or more scaled pixels, the buttons get fixed widths. Otherwise they split the
        // row into thirds: 440 wide gives w = (440 - 16) / 3 = 141.
        if (actions>=S(500)) {
            Place(reset,outer,actionY,S(178),S(40));
            Place(cancel,ClientSize.Width-outer-S(250),actionY,S(110),S(40));
            Place(save,ClientSize.Width-outer-S(126),actionY,S(126),S(40));
        } else {
            int w=(actions-S(16))/3;
            Place(reset,outer,actionY,w,S(40));Place(cancel,outer+w+S(8),actionY,w,S(40));Place(save,outer+2*(w+S(8)),actionY,w,S(40));
        }
        Place(body,outer,S(43),actions,Math.Max(S(80),actionY-S(57))); body.Inset=S(16);
        // Space for a vertical scrollbar and the inset is removed so content never sits under the
        // scrollbar.
        int width=actions-SystemInformation.VerticalScrollBarWidth-S(36), y=0;
        Place(title,0,y,width,S(55)); y+=S(62);
        int hintHeight=TextHeight(hint,width,30); Place(hint,0,y,width,hintHeight);
        y+=hintHeight+S(14);
        int control=Math.Max(S(35), device.PreferredHeight);
        // At 650 scaled pixels or wider, the player, instrument and device pickers and Refresh
        // share one row; narrower layouts stack them.
        if (width>=S(650)) {
            Place(playerLabel,0,y,S(90),S(24)); Place(instrumentLabel,S(108),y,S(130),S(24)); Place(deviceLabel,S(258),y,width-S(408),S(24));
            y+=S(29);
            Place(player,0,y,S(96),control); Place(instrument,S(108),y,S(138),control); Place(device,S(258),y,width-S(420),control);
            Place(refresh,width-S(150),y,S(150),control); y+=control+S(10);
        } else {
            Place(playerLabel,0,y,width,S(24)); y+=S(28);Place(player,0,y,width,control); y+=control+S(10);
            Place(instrumentLabel,0,y,width,S(24)); y+=S(28);Place(instrument,0,y,width,control); y+=control+S(12);
            Place(deviceLabel,0,y,width,S(24)); y+=S(28); Place(device,0,y,width,control); y+=control+S(8);
            Place(refresh,0,y,S(160),S(36)); y+=S(44);
        }
        int statusHeight=TextHeight(deviceStatus,width,30); Place(deviceStatus,0,y,width,statusHeight); y+=statusHeight+S(12);
        // Only player 1 has microphone and audio settings.
        bool firstPlayer = selectedPlayer==0; microphoneLabel.Visible=firstPlayer; microphone.Visible=firstPlayer;
        foreach(var audioControl in new Control[]{micGainLabel,audioBufferLabel,micLatencyLabel,micGain,audioBuffer,micLatency}) audioControl.Visible=firstPlayer;
        if(firstPlayer) {
            Place(microphoneLabel,0,y,width,S(24)); y+=S(28); Place(microphone,0,y,width,control); y+=control+S(10);
            int audioW=(width-S(24))/3;
            Place(micGainLabel,0,y,audioW,S(24));Place(audioBufferLabel,audioW+S(12),y,audioW,S(24));Place(micLatencyLabel,2*(audioW+S(12)),y,audioW,S(24));
            y+=S(28);Place(micGain,0,y,audioW,control);Place(audioBuffer,audioW+S(12),y,audioW,control);Place(micLatency,2*(audioW+S(12)),y,audioW,control);
            y+=control+S(14);
        }
        // The two cards sit side by side at 680 scaled pixels or wider; otherwise the menu card is
        // placed below the pads card.
        bool columns=width>=S(680); int gap=S(18), cardW=columns ? (width-gap)/2 : width;
        int leftHeight=ArrangeCard(pads,groupTitle,cardW), rightHeight=ArrangeCard(menu,menuTitle,cardW);
        Place(pads,0,y,cardW,leftHeight);
        Place(menu,columns?cardW+gap:0,columns?y:y+leftHeight+S(14),cardW,rightHeight);
        y+=columns?Math.Max(leftHeight,rightHeight):leftHeight+S(14)+rightHeight; y+=S(14);
        int noteHeight=TextHeight(message,width,65); Place(message,0,y,width,noteHeight);
        // Setting the minimum scroll height to the content bottom is what makes the body scroll
        // vertically.
        body.AutoScrollMinSize=new Size(0,y+noteHeight+S(28));
    }
    /// <summary>
    /// "default" and "off" are always the first two entries. A saved microphone missing from the
    /// list is appended as disconnected, so the First lookup below always finds a match.
    /// </summary>
    private void RefreshMicrophones() {
        refreshing=true; microphone.Items.Clear();
        microphone.Items.Add(new InputDevice { Id="default", Name="Windows default recording device" });
        microphone.Items.Add(new InputDevice { Id="off", Name="No microphone" });
        var devices=Microphones.List();
        foreach (var item in devices) microphone.Items.Add(new InputDevice { Id=item, Name=item });
        if (microphoneValue!="default" && microphoneValue!="off" && !devices.Contains(microphoneValue))
            microphone.Items.Add(new InputDevice { Id=microphoneValue, Name=microphoneValue+" (disconnected)" });
        microphone.SelectedIndex=Enumerable.Range(0,microphone.Items.Count)
            .First(i=>((InputDevice)microphone.Items[i]).Id==microphoneValue);
        refreshing=false;
    }
    /// <summary>
    /// There are three cases. Player 1 on the keyboard edits one of the keyboard maps. An
    /// unassigned device gets a defaults map that goes into no store. Any other device uses its
    /// profile in the store for its instrument kind.
    /// </summary>
    private void SelectBindings() {
        if (selected=="keyboard" && selectedPlayer==0) bindings = selectedInstrument=="drums" ? drumKeyboard : keyboard;
        else if (string.IsNullOrEmpty(selected)) bindings = ControllerDevices.Defaults(selectedInstrument);
        else {
            var store = selectedInstrument=="drums" ? drumProfiles : profiles;
            // The first visit to a device creates its profile from the defaults for the current
            // instrument.
            if (!store.ContainsKey(selected)) store[selected]=ControllerDevices.Defaults(selectedInstrument);
            bindings=store[selected];
        }
        // save is null while the constructor is still building the form; BuildGroups refreshes the
        // keys later.
        if (save != null) RefreshKeys();
    }
    private void RefreshKeys() {
        foreach (var pair in keyButtons) {
            // The button shows the capture prompt while pending, then the keyboard name,
            // "Unassigned", or the controller input name.
            pair.Value.Text = pending==pair.Key ? "Press input…" : selected=="keyboard" && selectedPlayer==0 ? BeatlesLauncher.Controls.Display(bindings[pair.Key])
                : string.IsNullOrEmpty(selected) ? "Unassigned" : ControllerDevices.Display(bindings[pair.Key]);
            // Every player's buttons stay disabled until the keyboard or a controller is chosen, as
            // an unassigned device has nothing to capture from.
            pair.Value.Enabled = !string.IsNullOrEmpty(selected);
            ((AeroButton)pair.Value).Highlight = pending==pair.Key;
        }
        var problem = Problem();
        // Save stays disabled during a capture and while the current map fails validation.
        save.Enabled = pending==null && problem==null;
        // Message priority: the capture prompt, then the validation problem, then the
        // unassigned-player hint, then a per-instrument hint.
        message.Text = pending==null
            ? problem ?? (string.IsNullOrEmpty(selected) && selectedPlayer>0 ? "Choose a controller for this player. Changes apply the next time you start the game."
            : selectedInstrument=="vocals" ? "The microphone sings; this pad only moves through the menus.\nPick the recording device in Microphone. Changes apply the next time you start the game."
            : selectedInstrument=="drums" ? "Four pads and a kick pedal. Hit the pads directly; no strumming.\nBeatlemania: complete a drum fill and hit the final green note.\nChanges apply the next time you start the game."
            : "Frets, strum and whammy can be used together.\nEach player, instrument and device keeps its own profile.\nChanges apply the next time you start the game.")
            : "Press the new input for " + BeatlesLauncher.Controls.ForInstrument(selectedInstrument).First(a=>a.Id==pending).Label + ". Escape cancels controller capture.";
        message.ForeColor = problem==null?Aero.Muted:Color.FromArgb(255,150,118);
        RefreshLayout();
    }
    /// <summary>
    /// Unassigned players 2 to 4 never block saving. Player 1 on the keyboard is checked by the
    /// keyboard rules; every other case is checked by the controller rules.
    /// </summary>
    private string Problem() {
        return string.IsNullOrEmpty(selected) && selectedPlayer>0?null:selected=="keyboard" && selectedPlayer==0 ? BeatlesLauncher.Controls.Validate(bindings,selectedInstrument)
            : ControllerDevices.Validate(bindings,selectedInstrument);
    }
    /// <summary>
    /// The status label updates on every call. The combo is rebuilt only when forced or when the
    /// device list changed. A saved controller that is absent stays listed as disconnected, and ""
    /// matches the Unassigned entry, so First finds the selection.
    /// </summary>
    private void RefreshDevices(bool force) {
        var list = ControllerDevices.List();
        deviceStatus.Text = ControllerDevices.Status;
        string signature = string.Join("|", list.Select(d=>d.Id+":"+d.Name));
        if (!force && signature==deviceSignature) return;
        deviceSignature=signature;
        refreshing=true;
        device.Items.Clear();
        device.Items.Add(new InputDevice { Id="", Name="Unassigned" });
        if(selectedPlayer==0) device.Items.Add(new InputDevice { Id="keyboard", Name="Keyboard" });
        foreach (var item in list) device.Items.Add(item);
        if (!string.IsNullOrEmpty(selected) && selected != "keyboard" && !list.Any(d => d.Id == selected))
            device.Items.Add(new InputDevice { Id = selected, Name = "Saved controller (disconnected)" });
        device.SelectedIndex=Enumerable.Range(0,device.Items.Count)
            .First(i => ((InputDevice)device.Items[i]).Id==selected);
        refreshing=false;
        SelectBindings();
        RefreshLayout();
    }
    private int deviceTicks;
    /// <summary>
    /// Every 60 ticks, devices are rescanned, but only when no capture is running. Capture polling
    /// needs a pending action, a real controller and focus on this form, and it gives up after 15
    /// seconds.
    /// </summary>
    private void PollDevice(object sender, EventArgs args) {
        if (++deviceTicks >= 60) { deviceTicks=0; if (pending==null) RefreshDevices(false); }
        if (pending==null || selected=="keyboard" || string.IsNullOrEmpty(selected) || !ContainsFocus) return;
        if (DateTime.UtcNow - captureStarted > TimeSpan.FromSeconds(15)) {
            pending=null; RefreshKeys(); return;
        }
        ControllerDevices.State now;
        // The capture stays pending after a failed read, so reconnecting the device lets it
        // continue.
        if (!ControllerDevices.Read(selected, out now)) { message.Text="Device disconnected. Reconnect it or choose Keyboard."; return; }
        if (!hasBaseline) { baseline=now; hasBaseline=true; return; }
        // Ignore buttons already held when capture began.
        baseline.Buttons &= now.Buttons;
        // Hats are masked the same way, limited to the hat count both states report.
        for (int i = 0; i < Math.Min(baseline.HatCount, now.HatCount); i++) baseline.Hats[i] &= now.Hats[i];
        string captured = ControllerDevices.Capture(baseline, now);
        // A non-null result from Capture is the binding for the first new input, which ends the
        // capture.
        if (captured != null) { bindings[pending]=captured; pending=null; RefreshKeys(); }
    }
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        // While capturing, every key is consumed. For a controller, only Escape does anything, and
        // it cancels. For the keyboard, modifiers are stripped, so Escape itself becomes a
        // binding, and an unnamed key leaves the capture waiting.
        if (pending != null) {
            if (selected != "keyboard") {
                if ((keyData & Keys.KeyCode) == Keys.Escape) { pending=null; RefreshKeys(); }
                return true;
            }
            string key = KeyName(keyData & Keys.KeyCode);
            if (key != null) { bindings[pending] = key; pending=null; RefreshKeys(); } else message.Text = "That key is unavailable. Try another one.";
            return true;
        }
        return base.ProcessCmdKey(ref msg,keyData);
    }
    protected override void Dispose(bool disposing) {
        // Stopping the timer ensures PollDevice no longer fires once the form is disposed.
        if (disposing && deviceTimer != null) { deviceTimer.Stop(); deviceTimer.Dispose(); }
        base.Dispose(disposing);
    }
    /// <summary>
    /// Keys codes 48 to 57 and 65 to 90 equal the characters '0' to '9' and 'A' to 'Z'. Codes 96 to
    /// 105 become Numpad0 to Numpad9, and 112 to 135 become F1 to F24 (112 - 111 = 1). Left and
    /// right modifier variants share one name, and any other key yields null.
    /// </summary>
    public static string KeyName(Keys key) {
        int value=(int)key;
        if ((value>=48 && value<=57) || (value>=65 && value<=90)) return ((char)value).ToString();
        if (value>=96 && value<=105) return "Numpad"+(value-96);
        if (value>=112 && value<=135) return "F"+(value-111);
        switch (key) {
            case Keys.Back: return "Backspace"; case Keys.Tab: return "Tab";
            case Keys.Return: return "Return"; case Keys.Escape: return "Escape";
            case Keys.Space: return "Space"; case Keys.Up: return "Up"; case Keys.Down: return "Down";
            case Keys.Left: return "Left"; case Keys.Right: return "Right"; case Keys.Delete: return "Delete";
            case Keys.Insert: return "Insert"; case Keys.Home: return "Home"; case Keys.End: return "End";
            case Keys.Prior: return "PageUp"; case Keys.Next: return "PageDown"; case Keys.Add: return "NumpadPlus";
            case Keys.Subtract: return "NumpadMinus"; case Keys.Multiply: return "NumpadStar"; case Keys.Divide: return "NumpadSlash";
            case Keys.OemQuestion: return "Slash"; case Keys.OemOpenBrackets: return "LBracket"; case Keys.OemCloseBrackets: return "RBracket";
            case Keys.OemQuotes: return "Quote"; case Keys.OemPipe: return "Backslash"; case Keys.Oemtilde: return "Backtick";
            case Keys.OemMinus: return "Minus"; case Keys.Oemplus: return "Plus"; case Keys.Oemcomma: return "Comma";
            case Keys.OemPeriod: return "Period"; case Keys.OemSemicolon: return "Semicolon"; case Keys.ShiftKey: case Keys.LShiftKey: case Keys.RShiftKey: return "Shift";
            case Keys.ControlKey: case Keys.LControlKey: case Keys.RControlKey: return "Control"; case Keys.Menu: case Keys.LMenu: case Keys.RMenu: return "Alt";
            case Keys.CapsLock: return "CapsLock"; case Keys.NumLock: return "NumLock"; case Keys.Scroll: return "ScrollLock";
            case Keys.Pause: return "Pause"; case Keys.PrintScreen: return "PrintScreen";
            default: return null;
        }
    }
    protected override bool ShowWithoutActivation { get { return preview; } }
    /// <summary>
    /// DoEvents lets the shown form process its pending messages before layout. The whole window is
    /// then drawn into a bitmap of its size and saved as a PNG at output.
    /// </summary>
    public void Render(string output) {
        Show(); Application.DoEvents(); PerformLayout();
        using(var bmp=new Bitmap(Width,Height)) { DrawToBitmap(bmp,new Rectangle(0,0,Width,Height)); bmp.Save(output,ImageFormat.Png); }
    }
}
} // namespace BeatlesLauncher
