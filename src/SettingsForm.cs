/*
 * Shows a modal preferences dialog that fills six tab pages of controls from an AppSettings
 * instance and, on Save, copies the control values back into that same instance. Each Build method
 * lays out its page top to bottom by passing a running y coordinate through the AddCheck, AddCombo
 * and AddText helpers. Right after each helper call it grabs the new control, either from
 * LastCombo/LastText or from the page's last control. Most settings change only when WriteBack
 * runs. Preset add and delete, however, edit _s.Presets immediately, so they stay changed even if
 * the dialog is cancelled.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace Max2Studio {
public sealed class SettingsForm : Form {
    /// <summary>
    /// Settings that fill the controls; WriteBack and the preset buttons assign through this
    /// reference.
    /// </summary>
    private readonly AppSettings _s;
    private readonly UiTheme _t;
    private ComboBox _cmbTheme;
    private CheckBox _chkNotif, _chkSleep;
    private ComboBox _cmbFinish;
    private CheckBox _chkWatch;
    private TextBox _txtWatch;
    private ComboBox _cmbContainer;
    private TextBox _txtTemplate;
    private CheckBox _chkSkip, _chkMove;
    private TextBox _txtDone;
    private CheckBox _chkVerify, _chkDisk;
    private TextBox _txtCustom;
    private NumericUpDown _numYaw, _numPitch, _numRoll;
    private CheckBox _chkNadir;
    private TextBox _txtNadirImg;
    private ComboBox _cmbAudio;
    private NumericUpDown _numBoost;
    private CheckBox _chkExp, _chkAwb, _chkHor, _chkTrim, _chkChap, _chkSplit, _chkSmartQ, _chkGuard;
    private NumericUpDown _numParallel;
    private ListBox _lstPresets;
    /// <summary>
    /// captureCurrent is called only when the user saves a new preset. Its result has its Name
    /// overwritten and is appended to _s.Presets, so it should be a fresh object each call. Every
    /// Build method must run here, because they assign the control fields that WriteBack reads.
    /// </summary>
    public SettingsForm(AppSettings s, UiTheme t, Func<EncodePreset> captureCurrent) {
        _s = s; _t = t;
        Text = "Preferences"; StartPosition = FormStartPosition.CenterParent;
        Size = new Size(640, 560); MinimizeBox = false; MaximizeBox = false;
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(BuildGeneral());
        tabs.TabPages.Add(BuildVideo());
        tabs.TabPages.Add(BuildAudio());
        tabs.TabPages.Add(BuildAi());
        tabs.TabPages.Add(BuildBatch());
        tabs.TabPages.Add(BuildPresets(captureCurrent));
        Controls.Add(tabs);
        var ok = new Button { Text = "Save", DialogResult = DialogResult.OK, Tag = "accent",
            Size = new Size(110, 34), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Location = new Point(400, 486), Cursor = Cursors.Hand };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(100, 34),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Location = new Point(518, 486), Cursor = Cursors.Hand };
        // A button with a DialogResult sets the form's result when clicked, and the form closes
        // only after the Click handlers return. Settings are therefore written before ShowDialog
        // returns OK. Pressing Enter goes through AcceptButton and clicks this button too, so it
        // also writes back.
        ok.Click += (_, _) => WriteBack();
        Controls.Add(ok); Controls.Add(cancel); AcceptButton = ok; CancelButton = cancel;
        // The buttons go in front of the tab control, which fills the whole form.
        ok.BringToFront(); cancel.BringToFront();
        // Runs last so the theme reaches every control added above, including both buttons.
        Themes.Apply(this, t);
    }
    /// <summary>
    /// AutoScroll lets a page whose rows run past the visible area be scrolled.
    /// </summary>
    private static TabPage Page(string name) { var p = new TabPage(name) { Padding = new Padding(14) }; p.AutoScroll = true; return p; }
    /// <summary>
    /// Returns the y for the next row. A label longer than 60 characters gets 38 px instead of 28,
    /// on the expectation that it wraps within the 560 px maximum width. Callers fetch the checkbox
    /// as p.Controls[^1], which works because it is the last control this adds.
    /// </summary>
    private int AddCheck(TabPage p, string text, bool value, int y, string tip) {
        var c = new CheckBox { Text = text, Checked = value, AutoSize = true, Location = new Point(16, y), MaximumSize = new Size(560, 0), AccessibleName = text };
        new ToolTip().SetToolTip(c, tip); p.Controls.Add(c);
        return y + (text.Length > 60 ? 38 : 28);
    }
    /// <summary>
    /// The label sits at y and the combo 20 px below it, so a row takes 52 px. Math.Clamp keeps an
    /// out-of-range index inside the list, for example 5 with three items becomes 2. An empty items
    /// array would make the clamp's max −1, below its min, and throw.
    /// </summary>
    private int AddCombo(TabPage p, string label, string[] items, int selected, int y, string tip) {
        var l = new Label { Text = label, AutoSize = true, Location = new Point(16, y) };
        var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320, Location = new Point(16, y + 20), AccessibleName = label };
        cb.Items.AddRange(items); cb.SelectedIndex = Math.Clamp(selected, 0, items.Length - 1);
        new ToolTip().SetToolTip(cb, tip); p.Controls.Add(l); p.Controls.Add(cb);
        // The caller must read LastCombo before the next AddCombo call overwrites it.
        LastCombo = cb;
        return y + 52;
    }
    /// <summary>
    /// Same 52 px row layout as AddCombo. The caller reads the new box from LastText, which the
    /// next AddText call replaces.
    /// </summary>
    private int AddText(TabPage p, string label, string value, int y, string tip, int width = 380) {
        var l = new Label { Text = label, AutoSize = true, Location = new Point(16, y) };
        var tb = new TextBox { Text = value, Width = width, Location = new Point(16, y + 20), AccessibleName = label };
        new ToolTip().SetToolTip(tb, tip); p.Controls.Add(l); p.Controls.Add(tb);
        LastText = tb;
        return y + 52;
    }
    /// <summary>
    /// Hand-off fields: each holds only the most recently created combo or text box.
    /// </summary>
    private ComboBox LastCombo; private TextBox LastText;
    private TabPage BuildGeneral() {
        var p = Page("General");
        int y = 8;
        // Any stored theme other than "light" shows as Dark, and WriteBack then writes "dark", so
        // unknown values are normalised on Save.
        y = AddCombo(p, "Theme", new[] { "Dark", "Light" }, _s.Theme == "light" ? 1 : 0, y, "Dark is easy on the eyes at night; Light for bright rooms.");
        _cmbTheme = LastCombo;
        y = AddCheck(p, "Show a notification when the queue finishes", _s.Notifications, y, "Balloon notification + taskbar flash when everything is done.");
        // AddCheck adds only the checkbox, so the page's last control is the one just created.
        _chkNotif = (CheckBox)p.Controls[^1];
        y = AddCheck(p, "Keep the PC awake during conversion", _s.PreventSleep, y, "Stops Windows from sleeping in the middle of a long 8K encode.");
        _chkSleep = (CheckBox)p.Controls[^1];
        // Index order here must match the mapping in WriteBack: 0 "none", 1 "sleep", 2 "shutdown".
        // Unrecognised values show as "Do nothing".
        y = AddCombo(p, "When the queue finishes", new[] { "Do nothing", "Sleep the PC", "Shut down the PC" },
            _s.FinishAction == "sleep" ? 1 : _s.FinishAction == "shutdown" ? 2 : 0, y, "Handy for overnight batches.");
        _cmbFinish = LastCombo;
        y = AddCheck(p, "Watch folder: convert new files automatically", _s.WatchFolderEnabled, y, "Any .360/.mp4/.mov/.mkv dropped into the folder below is queued and converted.");
        _chkWatch = (CheckBox)p.Controls[^1];
        y = AddText(p, "Watch folder", _s.WatchFolder, y, "Folder to watch for new videos.");
        _txtWatch = LastText;
        // AddText returned row y + 52, so y − 32 is row y + 20, the same top as the text box. x =
        // 410 lies just right of the 380 px box starting at 16.
        var browse = new Button { Text = "Browse…", Location = new Point(410, y - 32), Width = 90, Cursor = Cursors.Hand };
        browse.Click += (_, _) => {
            // The dialog is disposed on leaving the handler; cancelling leaves the text box
            // unchanged.
            using var d = new FolderBrowserDialog { Description = "Watch folder" };
            if (d.ShowDialog(this) == DialogResult.OK) _txtWatch.Text = d.SelectedPath;
        };
        p.Controls.Add(browse);
        return p;
    }
    private TabPage BuildVideo() {
        var p = Page("Video");
        int y = 8;
        // Mirrors WriteBack: 0 "mp4", 1 "mkv", 2 "mov". Any other stored value displays as MP4.
        y = AddCombo(p, "Container", new[] { "MP4 (.mp4)", "MKV (.mkv)", "MOV (.mov)" }, _s.Container == "mkv" ? 1 : _s.Container == "mov" ? 2 : 0, y,
            "MP4 for compatibility, MKV for chapters/extras, MOV for Apple workflows.");
        _cmbContainer = LastCombo;
        // WriteBack stores this text as typed, without trimming, unlike the other text boxes.
        y = AddText(p, "Filename template  ({name} {res} {date} {time} {codec} {fps})", _s.FilenameTemplate, y, "How output files are named.");
        _txtTemplate = LastText;
        y = AddText(p, "Custom ffmpeg filter (advanced — appended to the video chain)", _s.CustomFilter, y,
            "Example: eq=contrast=1.1:saturation=1.2 — leave empty if unsure.");
        _txtCustom = LastText;

        // This heading takes 26 px, then AddAngles places the three angle inputs on one row.
        var angLbl = new Label { Text = "Camera orientation fix (degrees — baked into the reprojection):", AutoSize = true, Location = new Point(16, y), Font = new Font("Segoe UI", 9, FontStyle.Bold) };
        p.Controls.Add(angLbl); y += 26;
        y = AddAngles(p, y);
        y += 6;
        y = AddCheck(p, "Nadir patch — hide the tripod/monopod at the bottom of the sphere", _s.NadirPatch, y, "Blurs a band across the bottom, or overlays your own image.");
        _chkNadir = (CheckBox)p.Controls[^1];
        y = AddText(p, "Nadir image (optional PNG — blank = blurred band)", _s.NadirImage, y, "Your logo or a clean patch, overlaid at the bottom.", 380);
        _txtNadirImg = LastText;
        var browse = new Button { Text = "Browse…", Location = new Point(410, y - 32), Width = 90, Cursor = Cursors.Hand };
        browse.Click += (_, _) => {
            using var d = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg", Title = "Nadir patch image" };
            if (d.ShowDialog(this) == DialogResult.OK) _txtNadirImg.Text = d.FileName;
        };
        p.Controls.Add(browse);
        return p;
    }
    /// <summary>
    /// Builds Yaw, Pitch and Roll in a single row, 130 px apart. Labels sit at x 16, 146 and 276,
    /// and inputs at 60, 190 and 320. Returns y + 34 for the next row.
    /// </summary>
    private int AddAngles(TabPage p, int y) {
        var names = new[] { "Yaw", "Pitch", "Roll" };
        var nums = new NumericUpDown[3];
        for (int i = 0; i < 3; i++) {
            var l = new Label { Text = names[i] + ":", AutoSize = true, Location = new Point(16 + i * 130, y + 4) };
            var n = new NumericUpDown { Location = new Point(60 + i * 130, y), Width = 70, DecimalPlaces = 1, Minimum = -180, Maximum = 180, AccessibleName = names[i] + " degrees" };
            p.Controls.Add(l); p.Controls.Add(n); nums[i] = n;
        }
        // Values are set after Minimum and Maximum, so any stored angle within ±180 is accepted. A
        // stored angle outside that range makes NumericUpDown throw ArgumentOutOfRangeException.
        nums[0].Value = (decimal)_s.YawDeg; nums[1].Value = (decimal)_s.PitchDeg; nums[2].Value = (decimal)_s.RollDeg;
        _numYaw = nums[0]; _numPitch = nums[1]; _numRoll = nums[2];
        return y + 34;
    }
    private TabPage BuildAudio() {
        var p = Page("Audio");
        int y = 8;
        // The index order must match WriteBack: keep, strip, loudnorm, boost, voiceclean. Any
        // unrecognised mode shows as "Keep original audio".
        y = AddCombo(p, "Audio handling", new[] { "Keep original audio", "Strip audio", "Normalize loudness (broadcast −16 LUFS)", "Boost volume", "AI voice cleanup (RNNoise)" },
            _s.AudioMode == "strip" ? 1 : _s.AudioMode == "loudnorm" ? 2 : _s.AudioMode == "boost" ? 3 : _s.AudioMode == "voiceclean" ? 4 : 0, y,
            "Voice cleanup uses a neural net (RNNoise) to remove hiss/hum from speech.");
        _cmbAudio = LastCombo;
        var l = new Label { Text = "Boost (dB):", AutoSize = true, Location = new Point(16, y + 4) };
        // Within an object initializer, assignments run in the order written. Minimum and Maximum
        // are therefore set before Value, and a stored boost outside 0–24 dB throws.
        _numBoost = new NumericUpDown { Location = new Point(100, y), Width = 70, DecimalPlaces = 1, Minimum = 0, Maximum = 24, Value = (decimal)_s.AudioBoostDb, AccessibleName = "Volume boost in decibels" };
        p.Controls.Add(l); p.Controls.Add(_numBoost);
        return p;
    }
    private TabPage BuildAi() {
        var p = Page("AI");
        int y = 8;
        var info = new Label { Text = "These run automatically when enabled — no extra clicks per file.", AutoSize = true, Location = new Point(16, y), Font = new Font("Segoe UI", 9, FontStyle.Italic), Tag = "muted" };
        p.Controls.Add(info); y += 30;
        // Each AI option is a plain checkbox captured straight away through p.Controls[^1], the
        // same way as on the General page.
        y = AddCheck(p, "AI auto-exposure — smooth out brightness flicker", _s.AiAutoExposure, y, "Detects flicker and applies ffmpeg's deflicker filter.");
        _chkExp = (CheckBox)p.Controls[^1];
        y = AddCheck(p, "AI auto white-balance — fix dull color casts", _s.AiAutoWhiteBalance, y, "Measures the frame's color cast and corrects it (gray-world).");
        _chkAwb = (CheckBox)p.Controls[^1];
        y = AddCheck(p, "AI horizon leveling — straighten tilted horizons", _s.AiHorizonLevel, y, "Finds the horizon line and corrects pitch during reprojection.");
        _chkHor = (CheckBox)p.Controls[^1];
        y = AddCheck(p, "AI auto-trim — cut black head/tail automatically", _s.AiAutoTrim, y, "Finds blank footage at the start/end and trims it.");
        _chkTrim = (CheckBox)p.Controls[^1];
        y = AddCheck(p, "AI scene chapters — mark scenes as MP4 chapters", _s.AiSceneChapters, y, "Detected cuts become chapters you can jump between.");
        _chkChap = (CheckBox)p.Controls[^1];
        y = AddCheck(p, "AI scene split — one output file per scene", _s.AiSceneSplit, y, "Each detected scene becomes its own file.");
        _chkSplit = (CheckBox)p.Controls[^1];
        y = AddCheck(p, "AI smart queue — convert quick files first", _s.AiSmartQueue, y, "Orders the batch by predicted encode time so first results land sooner.");
        _chkSmartQ = (CheckBox)p.Controls[^1];
        y = AddCheck(p, "AI quality guard — flag encodes below the quality target", _s.AiQualityGuard, y, "Spot-checks output SSIM after conversion and warns if it's soft.");
        _chkGuard = (CheckBox)p.Controls[^1];
        return p;
    }
    private TabPage BuildBatch() {
        var p = Page("Batch");
        int y = 8;
        var l = new Label { Text = "Parallel conversions:", AutoSize = true, Location = new Point(16, y + 4) };
        // Minimum and Maximum are set before Value, so a stored MaxParallel below 1 or above 4
        // throws instead of being clamped.
        _numParallel = new NumericUpDown { Location = new Point(170, y), Width = 60, Minimum = 1, Maximum = 4, Value = _s.MaxParallel, AccessibleName = "Parallel conversions" };
        new ToolTip().SetToolTip(_numParallel, "Convert up to 4 files at once. Needs plenty of RAM/CPU — 1 is safest.");
        p.Controls.Add(l); p.Controls.Add(_numParallel);
        y += 40;
        y = AddCheck(p, "Skip files whose output already exists", _s.SkipIfExists, y, "Avoids re-encoding — handy when re-running a batch.");
        _chkSkip = (CheckBox)p.Controls[^1];
        // Captured just like the other batch checkboxes. WriteBack copies each Checked state to
        // the matching setting.
        y = AddCheck(p, "Verify each output after conversion (duration, size, streams)", _s.VerifyOutput, y, "Re-probes the finished file and badges it ✓ Verified.");
        _chkVerify = (CheckBox)p.Controls[^1];
        y = AddCheck(p, "Check free disk space before starting a batch", _s.DiskCheck, y, "Uses the AI size prediction to make sure the drive won't fill up.");
        _chkDisk = (CheckBox)p.Controls[^1];
        y = AddCheck(p, "Move originals to a “done” folder after success", _s.MoveOriginals, y, "Keeps your source folder tidy.");
        _chkMove = (CheckBox)p.Controls[^1];
        // The Browse button added below uses the same y − 32 alignment as on the General page.
        y = AddText(p, "Done folder", _s.DoneFolder, y, "Where converted originals go.");
        _txtDone = LastText;
        var browse = new Button { Text = "Browse…", Location = new Point(410, y - 32), Width = 90, Cursor = Cursors.Hand };
        browse.Click += (_, _) => {
            using var d = new FolderBrowserDialog { Description = "Done folder" };
            if (d.ShowDialog(this) == DialogResult.OK) _txtDone.Text = d.SelectedPath;
        };
        p.Controls.Add(browse);
        return p;
    }
    private TabPage BuildPresets(Func<EncodePreset> captureCurrent) {
        var p = Page("Presets");
        // List box rows and _s.Presets entries are kept in the same order, so a list index doubles
        // as a preset index. Existing presets show their note after a dash; newly added ones show
        // only the name.
        _lstPresets = new ListBox { Location = new Point(16, 12), Size = new Size(560, 300), AccessibleName = "Saved presets" };
        foreach (var pr in _s.Presets) _lstPresets.Items.Add(string.IsNullOrWhiteSpace(pr.Note) ? pr.Name : pr.Name + " — " + pr.Note);
        var add = new Button { Text = "Save current settings as preset…", Location = new Point(16, 326), Width = 250, Height = 34, Cursor = Cursors.Hand };
        add.Click += (_, _) => {
            // Prompt returns null on Cancel. Null, empty and whitespace-only names are all
            // rejected, and surrounding spaces are trimmed from accepted names.
            var name = Prompt("Preset name:", "Save preset");
            if (string.IsNullOrWhiteSpace(name)) return;
            var pr = captureCurrent(); pr.Name = name.Trim();
            // The preset is appended to the settings list and the list box together, keeping their
            // indices aligned for Delete.
            _s.Presets.Add(pr); _lstPresets.Items.Add(pr.Name);
        };
        var del = new Button { Text = "Delete selected", Location = new Point(276, 326), Width = 140, Height = 34, Cursor = Cursors.Hand };
        del.Click += (_, _) => {
            // SelectedIndex is −1 with nothing selected, and the guard also rejects any index past
            // the end of the settings list.
            int i = _lstPresets.SelectedIndex;
            if (i < 0 || i >= _s.Presets.Count) return;
            _s.Presets.RemoveAt(i); _lstPresets.Items.RemoveAt(i);
        };
        var hint = new Label { Text = "Apply a preset from the “Preset” dropdown on the main window.", Location = new Point(16, 372), AutoSize = true, Tag = "muted", Font = new Font("Segoe UI", 8, FontStyle.Italic) };
        p.Controls.Add(_lstPresets); p.Controls.Add(add); p.Controls.Add(del); p.Controls.Add(hint);
        return p;
    }
    /// <summary>
    /// A small modal text-entry dialog, themed like this form. It returns the text exactly as typed
    /// on OK, or null on Cancel or close.
    /// </summary>
    private string? Prompt(string text, string title) {
        using var f = new Form { Text = title, StartPosition = FormStartPosition.CenterParent, Size = new Size(380, 150), FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false };
        var l = new Label { Text = text, Location = new Point(14, 12), AutoSize = true };
        var tb = new TextBox { Location = new Point(14, 36), Width = 330 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(188, 72), Width = 80, Tag = "accent" };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(276, 72), Width = 80 };
        f.Controls.Add(l); f.Controls.Add(tb); f.Controls.Add(ok); f.Controls.Add(cancel);
        f.AcceptButton = ok; f.CancelButton = cancel;
        Themes.Apply(f, _t);
        return f.ShowDialog(this) == DialogResult.OK ? tb.Text : null;
    }
    /// <summary>
    /// Inverse of the Build mappings. Each combo index falls back to the value for index 0 when
    /// unmatched, and the folder, image and filter text boxes are trimmed. The decimal values from
    /// the angle and boost inputs are converted to double, and the parallel count to int.
    /// </summary>
    private void WriteBack() {
        _s.Theme = _cmbTheme.SelectedIndex == 1 ? "light" : "dark";
        _s.Notifications = _chkNotif.Checked;
        _s.PreventSleep = _chkSleep.Checked;
        _s.FinishAction = _cmbFinish.SelectedIndex == 1 ? "sleep" : _cmbFinish.SelectedIndex == 2 ? "shutdown" : "none";
        _s.WatchFolderEnabled = _chkWatch.Checked; _s.WatchFolder = _txtWatch.Text.Trim();
        _s.Container = _cmbContainer.SelectedIndex == 1 ? "mkv" : _cmbContainer.SelectedIndex == 2 ? "mov" : "mp4";
        _s.FilenameTemplate = _txtTemplate.Text;
        _s.CustomFilter = _txtCustom.Text.Trim();
        _s.YawDeg = (double)_numYaw.Value; _s.PitchDeg = (double)_numPitch.Value; _s.RollDeg = (double)_numRoll.Value;
        _s.NadirPatch = _chkNadir.Checked; _s.NadirImage = _txtNadirImg.Text.Trim();
        _s.AudioMode = _cmbAudio.SelectedIndex == 1 ? "strip" : _cmbAudio.SelectedIndex == 2 ? "loudnorm" : _cmbAudio.SelectedIndex == 3 ? "boost" : _cmbAudio.SelectedIndex == 4 ? "voiceclean" : "keep";
        _s.AudioBoostDb = (double)_numBoost.Value;
        _s.AiAutoExposure = _chkExp.Checked; _s.AiAutoWhiteBalance = _chkAwb.Checked; _s.AiHorizonLevel = _chkHor.Checked;
        _s.AiAutoTrim = _chkTrim.Checked; _s.AiSceneChapters = _chkChap.Checked; _s.AiSceneSplit = _chkSplit.Checked;
        _s.AiSmartQueue = _chkSmartQ.Checked; _s.AiQualityGuard = _chkGuard.Checked;
        // The control only allows 1–4, so the int cast stays in that range.
        _s.MaxParallel = (int)_numParallel.Value;
        _s.SkipIfExists = _chkSkip.Checked; _s.VerifyOutput = _chkVerify.Checked; _s.DiskCheck = _chkDisk.Checked;
        _s.MoveOriginals = _chkMove.Checked; _s.DoneFolder = _txtDone.Text.Trim();
    }
}
}
