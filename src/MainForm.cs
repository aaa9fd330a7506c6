using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Max2Studio;

/// <summary>Main window: drag-and-drop queue, per-file controls, themed, accessible.</summary>
public sealed class MainForm : Form
{
    private AppSettings _settings;
    private UiTheme _theme;
    private NotifyIcon? _tray;
    private BatchOps.WatchFolderService? _watcher;
    private ListView _lv;
    private Panel _emptyOverlay;
    private TextBox _txtSearch;
    private Label _lblWatch;
    private TextBox _txtOutput;
    private ComboBox _cmbRecent;
    private ComboBox _cmbPresetProfile;
    private ComboBox _cmbResolution;
    private ComboBox _cmbCodec;
    private ComboBox _cmbEncoder;
    private ComboBox _cmbFormat;
    private ComboBox _cmbPreset;
    private ComboBox _cmbReframe;
    private ComboBox _cmbAudio;
    private TrackBar _trkQuality;
    private Label _lblQuality;
    private CheckBox _chkMetadata;
    private CheckBox _chkOpenFolder;
    private CheckBox _chkAiDenoise;
    private CheckBox _chkAiDetail;
    private CheckBox _chkAiDeflicker;
    private ComboBox _cmbAiInterp;
    private TextBox _txtLog;
    private ProgressBar _progressTotal;
    private Label _lblStatus;
    private Label _lblSpinner;
    private Button _btnConvert;
    private Button _btnCancel;
    private Button _btnAdd;
    private Button _btnAddFolder;
    private Button _btnRemove;
    private Button _btnClear;
    private Button _btnPause;
    private Button _btnRetry;
    private Button _btnTheme;
    private Button _btnAnalyze;
    private StatusStrip _statusStrip;
    private ToolStripStatusLabel _stEngine;
    private ToolStripStatusLabel _stModels;
    private ToolStripStatusLabel _stVersion;
    private ToolStripStatusLabel _stUpdate;
    private ToolStripStatusLabel _stThroughput;
    private System.Windows.Forms.Timer? _animTimer;

    private readonly List<QueueItem> _queue = new();
    private CancellationTokenSource? _cts;
    private bool _converting;
    private bool _paused;
    // A watch-folder file arrived while a batch ran; it gets a batch of its own afterwards.
    private bool _watchArrived;
    private readonly ManualResetEventSlim _pauseEvent = new(true);
    private readonly ImageList _thumbs = new();
    private int _sortCol = -1;
    private bool _sortAsc = true;
    private readonly Font _rowFont = new("Segoe UI", 9f);
    private List<BatchOps.ReportRow> _lastReport = new();
    // taskbar progress (COM ITaskbarList3)
    private ITaskbarList3? _taskbar;
    private void TaskbarProgress(double fraction, int state)
    {
        // Does nothing when the user has turned taskbar progress off or the OS is not Windows.
        if (!_settings.TaskbarProgress || !OperatingSystem.IsWindows()) return;
        try
        {
            // The COM taskbar object is created once and cached; any failure (no shell, COM error)
            // is swallowed so progress reporting can never break a conversion.
            _taskbar ??= (ITaskbarList3)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("56FDF344-FD6D-11d0-958A-006097C9A090"))!)!;
            _taskbar.SetProgressState(Handle, state);
            // The bar is scaled to a fixed total of 1000, so 0.5 becomes 500/1000; the value is
            // only pushed in state 0x2 because the other states used here carry no value.
            if (state == 0x2) _taskbar.SetProgressValue(Handle, (ulong)(fraction * 1000), 1000);
        }
        catch { }
    }

    /// <summary>
    /// Vtable order matters for an IUnknown COM interface: the methods must stay in exactly this
    /// sequence, including the unused ones, or calls land on the wrong slot.
    /// </summary>
    [ComImport]
    [Guid("EA1AFB91-9E28-4B86-90E9-9E9F8A5EEFAF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(IntPtr hwnd);
        void DeleteTab(IntPtr hwnd);
        void ActivateTab(IntPtr hwnd);
        void SetActiveAlt(IntPtr hwnd);
        void MarkFullscreenWindow(IntPtr hwnd, bool fFullscreen);
        void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
        void SetProgressState(IntPtr hwnd, int tbpFlags);
    }

    /// <summary>
    /// Field order and types must match the native struct, since it is passed by reference to
    /// user32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags; public uint uCount; public uint dwTimeout; }
    [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);
    private void FlashTaskbar()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // cbSize must be the marshalled size of the struct or the call is rejected; the window
            // flashes 4 times with the system default rate.
            var fi = new FLASHWINFO { cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(), hwnd = Handle, dwFlags = 0x3, uCount = 4, dwTimeout = 0 };
            FlashWindowEx(ref fi);
        }
        catch { }
    }

    /// <summary>
    /// Mutable per-file state shared between the UI thread and the conversion tasks; fields are
    /// written from both, and the list view reads them when redrawing.
    /// </summary>
    private sealed class QueueItem
    {
        public string Input = "";
        public ProbeInfo? Probe;
        public string Status = "Queued";
        public double Fraction;
        public string Output = "";
        public string ErrorDetail = "";
        public Stopwatch Timer = new();
        public double TrimStartSec, TrimEndSec;
        public ContentReport? Analysis;
        public string ImageKey = "";
        public TimeSpan Elapsed;
        public string VerifyBadge = "";
        public long PredictedBytes;
    }

    /// <summary>
    /// Frames of the busy indicator, cycled by the spinner timer every 120 ms.
    /// </summary>
    private static readonly string[] Spinner = { "⠋", "⠙", "⠹", "⠸", "⠼", "⠾", "⠽", "⠞", "⠇", "⠇" };

    public MainForm()
    {
        _settings = AppSettings.Load();
        _theme = Themes.ByName(_settings.Theme);
        var asmVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        Text = $"Max2Studio v{asmVer?.Major}.{asmVer?.Minor}.{asmVer?.Build} — GoPro Max 2 → Insta360 Studio 8K";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1180, 780);
        MinimumSize = new Size(960, 640);
        AllowDrop = true;
        AccessibleName = "Max2Studio main window";
        _thumbs.ImageSize = new Size(128, 72);
        _thumbs.ColorDepth = ColorDepth.Depth32Bit;

        BuildLayout();
        BuildMenu();
        BuildStatusStrip();
        LoadSettingsToControls();

        _tray = new NotifyIcon { Visible = true, Text = "Max2Studio", Icon = SystemIcons.Application };

        DragEnter += OnDragEnter;
        DragDrop += OnDragDrop;
        // Settings are saved before cancelling so the last control values survive closing
        // mid-batch; the tray icon is hidden so it does not linger after exit.
        FormClosing += (_, _) => { SaveControlsToSettings(); _settings.Save(); _cts?.Cancel(); _watcher?.Dispose(); _tray!.Visible = false; };
        // Fade-in starts at Shown rather than in the constructor so the window has a handle; 0.12
        // per 30 ms tick reaches full opacity in about 9 ticks.
        Shown += (_, _) =>
        {
            ApplyTheme();
            StartWatchFolder();
            UpdateEngineStatus();
            Opacity = 0;
            _animTimer = new System.Windows.Forms.Timer { Interval = 30 };
            _animTimer.Tick += (_, _) =>
            {
                if (Opacity < 1) Opacity = Math.Min(1, Opacity + 0.12);
                else { _animTimer!.Stop(); }
            };
            _animTimer.Start();
        };
        // Theme is applied here and again in Shown, so controls created during layout and the
        // final handle both get themed colours.
        Themes.Apply(this, _theme);
        UpdateEmptyOverlay();
        UpdateWatchLabel();
        RefreshPresetProfiles();
    }

    private void ApplyTheme()
    {
        _theme = Themes.ByName(_settings.Theme);
        Themes.Apply(this, _theme);
        _btnTheme.Text = _settings.Theme == "light" ? "☀" : "🌙";
        _lv.Invalidate();
    }

    /// <summary>
    /// A new ToolTip component is created for every call.
    /// </summary>
    private void Tip(Control c, string text) => new ToolTip().SetToolTip(c, text);

    // ---------------------------- layout ----------------------------

    private void BuildLayout()
    {
        // Header
        var header = new Panel { Dock = DockStyle.Top, Height = 72, Padding = new Padding(18, 10, 18, 8) };
        var title = new Label { Text = "MAX2STUDIO", Font = new Font("Segoe UI", 20, FontStyle.Bold), AutoSize = true, Location = new Point(18, 6), Tag = "accent", AccessibleName = "Max2Studio title" };
        var sub = new Label { Text = "GoPro Max 2 (.360)  →  full 8K equirectangular MP4, ready to edit in Insta360 Studio", Font = new Font("Segoe UI", 10), AutoSize = true, Location = new Point(20, 42), Tag = "muted" };
        _lblSpinner = new Label { Text = "", Font = new Font("Segoe UI", 16), AutoSize = true, Location = new Point(560, 18), Tag = "accent", Visible = false, AccessibleName = "Working indicator" };

        _btnAnalyze = new Button { Text = "✨ AI Analyze", Width = 130, Height = 34, Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(980, 16), Cursor = Cursors.Hand, AccessibleName = "AI analyze selected file" };
        _btnAnalyze.Click += async (_, _) => await AiAnalyzeSelectedAsync();
        _btnTheme = new Button { Text = "🌙", Width = 44, Height = 34, Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(1118, 16), Cursor = Cursors.Hand, AccessibleName = "Toggle light or dark theme" };
        _btnTheme.Click += (_, _) =>
        {
            _settings.Theme = _settings.Theme == "light" ? "dark" : "light";
            _settings.Save();
            ApplyTheme();
        };
        // Header buttons are repositioned by hand because their x is computed from the header
        // width.
        header.Resize += (_, _) =>
        {
            _btnTheme.Location = new Point(header.Width - 62, 16);
            _btnAnalyze.Location = new Point(header.Width - 200, 16);
        };
        Tip(_btnAnalyze, "Sample the selected video and get AI recommendations (quality, denoise, trim, horizon…).");
        Tip(_btnTheme, "Switch between dark and light theme.");
        header.Controls.Add(title); header.Controls.Add(sub); header.Controls.Add(_lblSpinner);
        header.Controls.Add(_btnAnalyze); header.Controls.Add(_btnTheme);
        Controls.Add(header);

        // Search strip
        var searchPanel = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(12, 6, 12, 6) };
        var search = new Label { Text = "🔍", AutoSize = true, Location = new Point(14, 10), Tag = "muted" };
        _txtSearch = new TextBox { Location = new Point(36, 6), Width = 240, AccessibleName = "Search queue" };
#if NET // TextBox.PlaceholderText exists only in .NET Windows Forms
        _txtSearch.PlaceholderText = "Search the queue…";
#endif
        _txtSearch.TextChanged += (_, _) => RefreshList();
        Tip(_txtSearch, "Filter the queue by filename.");
        _lblWatch = new Label { AutoSize = true, Location = new Point(290, 10), Tag = "muted", Font = new Font("Segoe UI", 9, FontStyle.Italic) };
        searchPanel.Controls.Add(search); searchPanel.Controls.Add(_txtSearch); searchPanel.Controls.Add(_lblWatch);
        Controls.Add(searchPanel);

        // Bottom bar (progress + actions)
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(12, 8, 12, 8) };
        _progressTotal = new ProgressBar { Dock = DockStyle.Top, Height = 14, Style = ProgressBarStyle.Continuous, AccessibleName = "Total batch progress" };

        var btnRow = new Panel { Dock = DockStyle.Fill };
        _btnAdd = MakeButton("＋ Add files", 110, "Add video files to the queue (Ctrl+O)");
        _btnAddFolder = MakeButton("＋ Add folder", 110, "Add every video in a folder (Ctrl+Shift+O)");
        _btnRemove = MakeButton("Remove", 90, "Remove selected files (Delete)");
        _btnClear = MakeButton("Clear finished", 110, "Remove done/failed files from the queue");
        _btnPause = MakeButton("⏸ Pause", 90, "Pause after the current file finishes");
        _btnPause.Enabled = false;
        _btnRetry = MakeButton("↻ Retry failed", 110, "Re-queue every file that failed");
        _btnRetry.Enabled = false;
        _btnConvert = MakeButton("CONVERT", 150, "Start converting (Ctrl+Enter)", accent: true);
        _btnConvert.Font = new Font("Segoe UI", 11, FontStyle.Bold);
        _btnCancel = MakeButton("Cancel", 90, "Cancel the conversion (Esc)");
        _btnCancel.Enabled = false;

        _btnAdd.Click += (_, _) => AddFilesDialog();
        _btnAddFolder.Click += (_, _) => AddFolderDialog();
        _btnRemove.Click += (_, _) => RemoveSelected();
        _btnClear.Click += (_, _) => ClearFinished();
        _btnPause.Click += (_, _) => TogglePause();
        _btnRetry.Click += async (_, _) => await RetryFailedAsync();
        _btnConvert.Click += async (_, _) => await RunConversionAsync();
        _btnCancel.Click += (_, _) => _cts?.Cancel();

        // Left-hand buttons are laid out in a row with 8 px gaps; the status label starts just
        // after the last one.
        int x = 0;
        foreach (var b in new[] { _btnAdd, _btnAddFolder, _btnRemove, _btnClear, _btnPause, _btnRetry })
        { b.Location = new Point(x, 8); x += b.Width + 8; btnRow.Controls.Add(b); }

        _lblStatus = new Label { Text = "Drop .360 files onto the list to begin.", AutoSize = true, Location = new Point(x + 6, 15), Font = new Font("Segoe UI", 9, FontStyle.Italic), Tag = "muted", AccessibleName = "Conversion status" };
        btnRow.Controls.Add(_lblStatus);

        _btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _btnConvert.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Cancel and Convert are kept pinned to the right edge on every resize, Convert 160 px
        // left of Cancel.
        btnRow.Resize += (_, _) =>
        {
            _btnCancel.Location = new Point(btnRow.Width - 98, 8);
            _btnConvert.Location = new Point(btnRow.Width - 98 - 160, 8);
        };
        btnRow.Controls.Add(_btnCancel);
        btnRow.Controls.Add(_btnConvert);
        // In a narrow row the status label and the left-hand buttons reach under these two, so
        // they are kept in front.
        _btnCancel.BringToFront(); _btnConvert.BringToFront();

        bottom.Controls.Add(btnRow);
        bottom.Controls.Add(_progressTotal);
        Controls.Add(bottom);

        // Log
        var logPanel = new Panel { Dock = DockStyle.Bottom, Height = 140, Padding = new Padding(12, 6, 12, 6) };
        var logLabel = new Label { Text = "Log", Dock = DockStyle.Top, Height = 18, Font = new Font("Segoe UI", 9, FontStyle.Bold), Tag = "muted" };
        _txtLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font("Consolas", 9), BorderStyle = BorderStyle.FixedSingle, AccessibleName = "Conversion log" };
        logPanel.Controls.Add(_txtLog); logPanel.Controls.Add(logLabel);
        Controls.Add(logPanel);

        // Right settings panel
        BuildRightPanel();

        // Left queue list
        BuildListPanel();
    }

    private void BuildListPanel()
    {
        var wrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 8, 6, 8) };
        _lv = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            AllowDrop = true,
            BorderStyle = BorderStyle.FixedSingle,
            OwnerDraw = true,
            ShowItemToolTips = true,
            SmallImageList = _thumbs,
            AccessibleName = "Conversion queue. Double-click a file to preview it."
        };
        _lv.Columns.Add("File", 300);
        _lv.Columns.Add("Source format", 170);
        _lv.Columns.Add("Duration", 80);
        _lv.Columns.Add("Status", 230);
        _lv.Columns.Add("Progress", 110);
        _lv.DrawColumnHeader += Lv_DrawColumnHeader;
        _lv.DrawItem += Lv_DrawItem;
        _lv.DrawSubItem += Lv_DrawSubItem;
        _lv.ColumnClick += Lv_ColumnClick;
        _lv.DoubleClick += (_, _) => PreviewSelected();
        _lv.DragEnter += OnDragEnter;
        _lv.DragDrop += OnDragDrop;
        _lv.ItemDrag += Lv_ItemDrag;
        _lv.DragOver += Lv_DragOver;
        _lv.KeyDown += Lv_KeyDown;
        _lv.MouseUp += Lv_MouseUp;
        wrap.Controls.Add(_lv);

        // Empty-state overlay
        _emptyOverlay = new Panel { Dock = DockStyle.Fill, Visible = false, Tag = "notheme" };
        var big = new Label { Text = "🎬", Font = new Font("Segoe UI", 42), AutoSize = true, Tag = "muted" };
        var t1 = new Label { Text = "Drop your GoPro Max 2 .360 files here", Font = new Font("Segoe UI", 14, FontStyle.Bold), AutoSize = true };
        var t2 = new Label { Text = "…or click below. They'll convert to full 8K equirectangular MP4,\r\nready to edit in Insta360 Studio.", Font = new Font("Segoe UI", 10), AutoSize = true, Tag = "muted", TextAlign = ContentAlignment.MiddleCenter };
        var addBig = MakeButton("＋ Add files", 160, "Add video files", accent: true);
        addBig.Height = 40;
        addBig.Click += (_, _) => AddFilesDialog();
        _emptyOverlay.Resize += (_, _) =>
        {
            big.Location = new Point((_emptyOverlay.Width - big.Width) / 2, 60);
            t1.Location = new Point((_emptyOverlay.Width - t1.Width) / 2, 150);
            t2.Location = new Point((_emptyOverlay.Width - t2.Width) / 2, 185);
            addBig.Location = new Point((_emptyOverlay.Width - addBig.Width) / 2, 250);
        };
        _emptyOverlay.Controls.Add(big); _emptyOverlay.Controls.Add(t1); _emptyOverlay.Controls.Add(t2); _emptyOverlay.Controls.Add(addBig);
        wrap.Controls.Add(_emptyOverlay);
        // The overlay sits above the list; UpdateEmptyOverlay toggles which of the two is visible.
        _emptyOverlay.BringToFront();
        Controls.Add(wrap);
        // Fill is laid out last, in the room the edge-docked panels leave.
        wrap.BringToFront();
    }

    private void BuildRightPanel()
    {
        var right = new Panel { Dock = DockStyle.Right, Width = 320, Padding = new Padding(12) };
        right.AutoScroll = true;
        right.AccessibleName = "Conversion settings";

        var y = 4;
        y = AddGroup(right, "Output folder", y, g =>
        {
            _txtOutput = new TextBox { Width = 196, BorderStyle = BorderStyle.FixedSingle };
#if NET // TextBox.PlaceholderText exists only in .NET Windows Forms
            _txtOutput.PlaceholderText = "(same folder as each video)";
#endif
            _txtOutput.AccessibleName = "Output folder";
            Tip(_txtOutput, "Where converted files go. Blank = next to each source file.");
            var btn = MakeButton("…", 40, "Choose the output folder");
            btn.Click += (_, _) =>
            {
                using var dlg = new FolderBrowserDialog { Description = "Choose the output folder" };
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _txtOutput.Text = dlg.SelectedPath;
                    _settings.RememberOutputDir(dlg.SelectedPath);
                    RefreshRecent();
                }
            };
            _txtOutput.Location = new Point(10, 22);
            btn.Location = new Point(212, 20);
            g.Controls.Add(_txtOutput); g.Controls.Add(btn);
            _cmbRecent = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Location = new Point(10, 50), AccessibleName = "Recent output folders" };
            Tip(_cmbRecent, "Recently used output folders.");
            // Index 0 is the placeholder entry, so only a real folder string replaces the output
            // box.
            _cmbRecent.SelectedIndexChanged += (_, _) => { if (_cmbRecent.SelectedIndex > 0 && _cmbRecent.SelectedItem is string s && s.Length > 0) _txtOutput.Text = s; };
            g.Controls.Add(_cmbRecent);
            var naming = new Label { Text = "Filename: {name}_{res}_360 — change the template in Preferences.", AutoSize = true, Location = new Point(10, 78), Font = new Font("Segoe UI", 8), Tag = "muted" };
            g.Controls.Add(naming);
            // Each builder returns the inner height it used; AddGroup adds 18 px for the caption.
            return 104;
        });

        y = AddGroup(right, "Preset", y, g =>
        {
            _cmbPresetProfile = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, Location = new Point(10, 22), AccessibleName = "Encoding preset" };
            Tip(_cmbPresetProfile, "One-click encoding profiles. Manage them in Preferences → Presets.");
            _cmbPresetProfile.SelectedIndexChanged += (_, _) => ApplySelectedPreset();
            var savePreset = MakeButton("Save…", 60, "Save current settings as a preset");
            savePreset.Location = new Point(216, 20);
            savePreset.Click += (_, _) =>
            {
                var name = PromptText("Preset name:", "Save preset");
                if (string.IsNullOrWhiteSpace(name)) return;
                var p = CaptureCurrentPreset(); p.Name = name.Trim();
                // Names are not checked for duplicates, so saving the same name twice adds a
                // second entry.
                _settings.Presets.Add(p); _settings.Save(); RefreshPresetProfiles();
                Log($"Preset “{p.Name}” saved.");
            };
            g.Controls.Add(_cmbPresetProfile); g.Controls.Add(savePreset);
            return 58;
        });

        y = AddGroup(right, "Video", y, g =>
        {
            int yy = 22;
            yy = AddLabeledCombo(g, "Resolution", new[] { "8K — 7680 × 3840 (recommended)", "4K — 3840 × 1920" }, 0, yy, out _cmbResolution, "Output resolution. 8K matches Insta360 Studio's sweet spot.");
            yy = AddLabeledCombo(g, "Codec", new[] { "H.264 — best compatibility (recommended)", "H.265 / HEVC — smaller files" }, 0, yy, out _cmbCodec, "H.265 files are ~40% smaller but slower to encode.");
            yy = AddLabeledCombo(g, "Encoder", new[] { "Auto — NVENC GPU if available", "CPU only (libx264 / libx265)", "NVENC only (fail if no NVIDIA GPU)" }, 0, yy, out _cmbEncoder, "Your RTX 5070 Ti encodes 8K far faster via NVENC.");
            var ql = new Label { Text = "Quality", AutoSize = true, Location = new Point(10, yy) };
            _lblQuality = new Label { Text = "", AutoSize = true, Location = new Point(120, yy), Tag = "accent" };
            _trkQuality = new TrackBar { Minimum = 0, Maximum = 100, Value = 70, TickFrequency = 10, Width = 260, Location = new Point(6, yy + 18), AccessibleName = "Quality slider" };
            Tip(_trkQuality, "Higher = better quality, bigger files. 70 ≈ CRF 17 (H.264).");
            _trkQuality.ValueChanged += (_, _) => UpdateQualityLabel();
            _cmbCodec.SelectedIndexChanged += (_, _) => UpdateQualityLabel();
            g.Controls.Add(ql); g.Controls.Add(_lblQuality); g.Controls.Add(_trkQuality);
            yy += 62;
            yy = AddLabeledCombo(g, "Encoding speed", new[] { "ultrafast", "superfast", "veryfast", "faster", "fast", "medium", "slow" }, 4, yy, out _cmbPreset, "Slower = smaller files at the same quality. “fast” is the sweet spot.");
            yy = AddLabeledCombo(g, "Reframe", new[] { "Off — full 360°", "Flat 16:9 export", "✨ AI Director — auto-follow 16:9" }, 0, yy, out _cmbReframe,
                "Render a normal 16:9 video from the 360° footage. AI Director pans to follow the action.");
            var hint = new Label { Text = "8K files are big and slow to encode —\r\n“fast” is the sweet spot.", AutoSize = true, Location = new Point(10, yy + 4), Font = new Font("Segoe UI", 8), Tag = "muted" };
            g.Controls.Add(hint);
            UpdateQualityLabel();
            return yy + 44;
        });

        y = AddGroup(right, "Source format", y, g =>
        {
            _cmbFormat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Location = new Point(10, 22) };
            _cmbFormat.Items.AddRange(new object[] { "Auto-detect (recommended)", "GoPro .360 — EAC projection", "Dual fisheye (top / bottom)", "Already equirectangular (no reprojection)" });
            _cmbFormat.SelectedIndex = 0;
            _cmbFormat.AccessibleName = "Source format";
            Tip(_cmbFormat, "How to read the source. Auto-detect is right almost always.");
            g.Controls.Add(_cmbFormat);
            return 56;
        });

        y = AddGroup(right, "Audio", y, g =>
        {
            _cmbAudio = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Location = new Point(10, 22) };
            _cmbAudio.Items.AddRange(new object[] { "Keep original audio", "Strip audio", "Normalize loudness (broadcast)", "Boost volume", "✨ AI voice cleanup (RNNoise)" });
            _cmbAudio.SelectedIndex = 0;
            _cmbAudio.AccessibleName = "Audio handling";
            Tip(_cmbAudio, "Voice cleanup uses a neural net to remove hiss/hum from speech.");
            g.Controls.Add(_cmbAudio);
            return 56;
        });

        y = AddGroup(right, "360° metadata", y, g =>
        {
            _chkMetadata = new CheckBox { Text = "Inject 360° spherical metadata\r\n(recommended for Insta360 Studio)", Checked = true, AutoSize = true, Location = new Point(10, 22), AccessibleName = "Inject 360 degree spherical metadata" };
            Tip(_chkMetadata, "Makes players treat the file as 360° video.");
            _chkOpenFolder = new CheckBox { Text = "Open output folder when finished", Checked = true, AutoSize = true, Location = new Point(10, 62), AccessibleName = "Open output folder when finished" };
            g.Controls.Add(_chkMetadata); g.Controls.Add(_chkOpenFolder);
            return 92;
        });

        y = AddGroup(right, "AI enhancement (optional — slower)", y, g =>
        {
            _chkAiDenoise = new CheckBox { Text = "AI denoise — SwinIR\r\n(helps noisy / compressed sources)", Checked = false, AutoSize = true, Location = new Point(10, 22), AccessibleName = "AI denoise with SwinIR" };
            _chkAiDetail = new CheckBox { Text = "AI detail enhancement — Real-ESRGAN 4x\r\n(very slow at 8K)", Checked = false, AutoSize = true, Location = new Point(10, 62), AccessibleName = "AI detail enhancement with Real-ESRGAN" };
            _chkAiDeflicker = new CheckBox { Text = "AI auto-exposure — smooth brightness flicker", Checked = false, AutoSize = true, Location = new Point(10, 104), AccessibleName = "AI auto-exposure deflicker" };
            Tip(_chkAiDeflicker, "Detects flicker and applies ffmpeg's deflicker filter.");
            var interpLbl = new Label { Text = "Frame interpolation — RIFE v4.26", AutoSize = true, Location = new Point(10, 132) };
            _cmbAiInterp = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Location = new Point(10, 150) };
            _cmbAiInterp.Items.AddRange(new object[] { "Off", "2x — double the frame rate (e.g. 30 → 60 fps)", "4x — quadruple the frame rate" });
            _cmbAiInterp.SelectedIndex = 0;
            _cmbAiInterp.AccessibleName = "AI frame interpolation";
            var smartBtn = MakeButton("🎯 Smart CRF…", 130, "Test-encodes samples and picks the CRF that hits your quality target");
            smartBtn.Location = new Point(10, 182);
            smartBtn.Click += async (_, _) => await SmartCrfSelectedAsync();
            var reelBtn = MakeButton("🎬 Highlight reel", 130, "Export short highlight clips from the selected file");
            reelBtn.Location = new Point(146, 182);
            reelBtn.Click += async (_, _) => await HighlightReelAsync();
            var credits = new Label { Text = "AI models download once on first use (~105 MB total).\r\nAI passes run after conversion and can take hours\r\non 8K footage — plain conversion is unchanged\r\nwhen these are off.\r\nCredits: RIFE (MIT) · Real-ESRGAN (BSD-3-Clause) ·\r\nSwinIR (Apache-2.0) · RNNoise (BSD). All on your PC.", AutoSize = true, Location = new Point(10, 222), Font = new Font("Segoe UI", 8), Tag = "muted" };
            g.Controls.Add(_chkAiDenoise); g.Controls.Add(_chkAiDetail); g.Controls.Add(_chkAiDeflicker);
            g.Controls.Add(interpLbl); g.Controls.Add(_cmbAiInterp); g.Controls.Add(smartBtn); g.Controls.Add(reelBtn); g.Controls.Add(credits);
            return 318;
        });

        var info = new Label
        {
            Text = "How to use\r\n① Drop your GoPro Max 2 .360 files on the list\r\n② Press CONVERT\r\n③ In Insta360 Studio: File → Import the *_8K_360.mp4\r\n\r\nMore in File → Preferences: orientation fix, nadir patch,\r\ntrim, containers, watch folder, parallel encodes…",
            AutoSize = true,
            Location = new Point(4, y + 6),
            Font = new Font("Segoe UI", 9),
            Tag = "muted"
        };
        right.Controls.Add(info);
        Controls.Add(right);
    }

    private string? PromptText(string text, string title)
    {
        using var dlg = new Form { Text = title, StartPosition = FormStartPosition.CenterParent, Size = new Size(380, 150), FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false };
        var label = new Label { Text = text, Location = new Point(14, 12), AutoSize = true };
        var box = new TextBox { Location = new Point(14, 36), Width = 330 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(188, 72), Width = 80, Tag = "accent" };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(276, 72), Width = 80 };
        dlg.Controls.Add(label); dlg.Controls.Add(box); dlg.Controls.Add(ok); dlg.Controls.Add(cancel);
        dlg.AcceptButton = ok; dlg.CancelButton = cancel;
        Themes.Apply(dlg, _theme);
        return dlg.ShowDialog(this) == DialogResult.OK ? box.Text : null;
    }

    /// <summary>
    /// Stacks group boxes vertically: returns the y for the next group, 10 px below this one.
    /// </summary>
    private int AddGroup(Panel parent, string title, int y, Func<GroupBox, int> build)
    {
        var g = new GroupBox { Text = title, Width = parent.Width - 30, Location = new Point(4, y), Font = new Font("Segoe UI", 9, FontStyle.Bold) };
        int h = build(g);
        g.Height = h + 18;
        parent.Controls.Add(g);
        return y + g.Height + 10;
    }

    /// <summary>
    /// Each labelled combo uses 50 px of height: label at y, combo at y + 18.
    /// </summary>
    private int AddLabeledCombo(GroupBox g, string label, string[] items, int selected, int y, out ComboBox cmb, string? tip = null)
    {
        var l = new Label { Text = label, AutoSize = true, Location = new Point(10, y) };
        cmb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Location = new Point(10, y + 18) };
        cmb.Items.AddRange(items);
        cmb.SelectedIndex = selected;
        cmb.AccessibleName = label;
        if (tip != null) Tip(cmb, tip);
        g.Controls.Add(l); g.Controls.Add(cmb);
        return y + 50;
    }

    private Button MakeButton(string text, int width, string? tip = null, bool accent = false)
    {
        var b = new Button { Text = text, Width = width, Height = 34 };
        b.FlatStyle = FlatStyle.Flat;
        b.Cursor = Cursors.Hand;
        b.Font = new Font("Segoe UI", 9);
        b.Tag = accent ? "accent" : "";
        // Icon prefixes are stripped so screen readers announce only the words.
        b.AccessibleName = text.Replace("＋ ", "").Replace("⏸ ", "").Replace("↻ ", "");
        b.FlatAppearance.BorderSize = 0;
        if (accent)
        {
            b.MouseEnter += (_, _) => b.BackColor = _theme.AccentDark;
            b.MouseLeave += (_, _) => b.BackColor = _theme.Accent;
        }
        else
        {
            // Hover colour brightens the panel colour by 14 per channel, clamped at 255.
            b.MouseEnter += (_, _) => b.BackColor = Color.FromArgb(Math.Min(255, _theme.Panel2.R + 14), Math.Min(255, _theme.Panel2.G + 14), Math.Min(255, _theme.Panel2.B + 14));
            b.MouseLeave += (_, _) => b.BackColor = _theme.Panel2;
        }
        if (tip != null) Tip(b, tip);
        Themes.Apply(b, _theme);
        return b;
    }

    private void UpdateQualityLabel()
    {
        // Guard for calls made while the right panel is still being built, before all three
        // controls exist.
        if (_trkQuality == null || _lblQuality == null || _cmbCodec == null) return;
        int crf = CurrentCrf();
        string quality = _trkQuality.Value >= 80 ? "Maximum" : _trkQuality.Value >= 60 ? "High" : _trkQuality.Value >= 40 ? "Balanced" : _trkQuality.Value >= 20 ? "Smaller file" : "Draft";
        _lblQuality.Text = $"{quality}  (CRF {crf})";
    }

    /// <summary>
    /// Maps the slider linearly onto a CRF range: H.264 24 to 14, H.265 28 to 18. Example for H.264
    /// at 70: 24 minus round(0.7 × 10) = 17.
    /// </summary>
    private int CurrentCrf()
    {
        int q = _trkQuality.Value;
        bool h265 = _cmbCodec.SelectedIndex == 1;
        int worst = h265 ? 28 : 24, best = h265 ? 18 : 14;
        return worst - (int)Math.Round(q / 100.0 * (worst - best));
    }

    /// <summary>
    /// Inverse of CurrentCrf, clamped to the slider range. Example for H.264 with target 17: (24 −
    /// 17) / 10 × 100 = 70. A CRF outside the codec range pins the slider to 0 or 100.
    /// </summary>
    private void SetQualityForCrf(int targetCrf)
    {
        bool h265 = _cmbCodec.SelectedIndex == 1;
        int worst = h265 ? 28 : 24, best = h265 ? 18 : 14;
        int q = (int)Math.Round((worst - targetCrf) / (double)(worst - best) * 100.0);
        _trkQuality.Value = Math.Clamp(q, 0, 100);
        UpdateQualityLabel();
    }

    // ---------------------------- custom list drawing ----------------------------

    private void Lv_DrawColumnHeader(object? sender, DrawListViewColumnHeaderEventArgs e)
    {
        e.DrawBackground();
        using var sf = new StringFormat { LineAlignment = StringAlignment.Center };
        using var b = new SolidBrush(_theme.Muted);
        using var font = new Font("Segoe UI", 9, FontStyle.Bold);
        e.Graphics.DrawString(e.Header!.Text, font, b, e.Bounds, sf);
    }

    private void Lv_DrawItem(object? sender, DrawListViewItemEventArgs e)
    {
        var q = (QueueItem)e.Item!.Tag!;
        // Selected rows take the accent colour; failed rows get a red tint by adding 40 to the red
        // channel, capped at 255.
        var bg = e.Item.Selected ? _theme.Accent
               : q.Status.StartsWith("Failed") ? Color.FromArgb(Math.Min(255, _theme.ListBg.R + 40), _theme.ListBg.G, _theme.ListBg.B)
               : _theme.ListBg;
        using var b = new SolidBrush(bg);
        e.Graphics!.FillRectangle(b, e.Bounds);
        e.DrawFocusRectangle();
    }

    private void Lv_DrawSubItem(object? sender, DrawListViewSubItemEventArgs e)
    {
        var q = (QueueItem)e.Item!.Tag!;
        var g = e.Graphics!;
        var b = e.Bounds;
        Color fg = e.Item.Selected ? Color.White
                 : q.Status.StartsWith("Failed") ? _theme.Bad
                 : q.Status.StartsWith("Done") ? _theme.Good
                 : _theme.Fg;

        // Column 0 draws the thumbnail then the name offset 128 px; column 4 draws a progress bar
        // instead of text.
        if (e.ColumnIndex == 0)
        {
            if (!string.IsNullOrEmpty(q.ImageKey) && _thumbs.Images.ContainsKey(q.ImageKey))
            {
                var img = _thumbs.Images[q.ImageKey];
                g.DrawImage(img, b.X + 2, b.Y + 2, 120, 68);
            }
            using var fgBrush = new SolidBrush(fg);
            using var sf = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
            g.DrawString(e.SubItem!.Text, _rowFont, fgBrush, new Rectangle(b.X + 128, b.Y, b.Width - 130, b.Height), sf);
        }
        else if (e.ColumnIndex == 4)
        {
            int m = 8;
            var bar = new Rectangle(b.X + m, b.Y + b.Height / 2 - 7, b.Width - m * 2, 14);
            using (var back = new SolidBrush(_theme.Panel2)) g.FillRectangle(back, bar);
            if (q.Fraction > 0)
            {
                using var fill = new SolidBrush(q.Status.StartsWith("Failed") ? _theme.Bad : q.Status.StartsWith("Done") ? _theme.Good : _theme.Accent);
                // Fraction is clamped so an out-of-range progress report cannot overdraw the bar.
                g.FillRectangle(fill, new Rectangle(bar.X, bar.Y, (int)(bar.Width * Math.Clamp(q.Fraction, 0, 1)), bar.Height));
            }
            using var pen = new Pen(_theme.Muted);
            g.DrawRectangle(pen, bar);
        }
        else
        {
            using var fgBrush = new SolidBrush(fg);
            using var sf = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
            g.DrawString(e.SubItem!.Text, _rowFont, fgBrush, b, sf);
        }
    }

    private void Lv_ColumnClick(object? sender, ColumnClickEventArgs e)
    {
        // Sorting is blocked while converting or filtering, because list indices would no longer
        // match queue positions.
        if (_converting || _txtSearch.Text.Length > 0) return;
        if (_sortCol == e.Column) _sortAsc = !_sortAsc; else { _sortCol = e.Column; _sortAsc = true; }
        Comparison<QueueItem> cmp = e.Column switch
        {
            0 => (a, b) => string.Compare(Path.GetFileName(a.Input), Path.GetFileName(b.Input), StringComparison.OrdinalIgnoreCase),
            1 => (a, b) => string.Compare(a.Probe?.DetectedFormat.ToString(), b.Probe?.DetectedFormat.ToString(), StringComparison.Ordinal),
            2 => (a, b) => (a.Probe?.Duration ?? TimeSpan.Zero).CompareTo(b.Probe?.Duration ?? TimeSpan.Zero),
            3 => (a, b) => string.Compare(a.Status, b.Status, StringComparison.Ordinal),
            _ => (a, b) => a.Fraction.CompareTo(b.Fraction),
        };
        // Sort order is applied by swapping the arguments rather than re-sorting descending.
        _queue.Sort((a, b) => _sortAsc ? cmp(a, b) : cmp(b, a));
        RefreshList();
    }

    private void Lv_ItemDrag(object? sender, ItemDragEventArgs e)
    {
        // Dragging to reorder is blocked while filtering, since visible rows are then not the
        // whole queue.
        if (_converting || _txtSearch.Text.Length > 0) return;
        DoDragDrop(e.Item!, DragDropEffects.Move);
    }

    private void Lv_DragOver(object? sender, DragEventArgs e)
    {
        if (e.Data?.GetDataPresent(typeof(ListViewItem)) == true) e.Effect = DragDropEffects.Move;
    }

    private void Lv_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Delete) { RemoveSelected(); e.Handled = true; }
        else if (e.KeyCode == Keys.Enter) { PreviewSelected(); e.Handled = true; }
    }

    private void Lv_MouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right) return;
        var hit = _lv.HitTest(e.Location);
        if (hit.Item == null) return;
        hit.Item.Selected = true;
        var q = (QueueItem)hit.Item.Tag!;
        var menu = new ContextMenuStrip();
        // Disposed once closed, after the clicked item has run.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        menu.Items.Add("🔍 Preview / trim…", null, (_, _) => PreviewSelected());
        menu.Items.Add("🤖 AI analyze", null, async (_, _) => await AiAnalyzeSelectedAsync());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("📂 Open source folder", null, (_, _) => BatchOps.OpenWithShell(Path.GetDirectoryName(q.Input)!));
        if (!string.IsNullOrEmpty(q.Output) && File.Exists(q.Output))
            menu.Items.Add("🎞 Reveal output", null, (_, _) => BatchOps.OpenWithShell(q.Output));
        menu.Items.Add("📏 Predict output size", null, async (_, _) => await PredictSizeAsync(q));
        menu.Items.Add("🎬 Highlight reel", null, async (_, _) => await HighlightReelAsync(q));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("⬆ Move up", null, (_, _) => MoveSelected(-1));
        menu.Items.Add("⬇ Move down", null, (_, _) => MoveSelected(1));
        menu.Items.Add("🗑 Remove", null, (_, _) => RemoveSelected());
        menu.Show(_lv, e.Location);
    }

    private void MoveSelected(int dir)
    {
        // Only the first selected row moves; indices map straight to _queue because filtering is
        // ruled out.
        if (_converting || _txtSearch.Text.Length > 0 || _lv.SelectedIndices.Count == 0) return;
        int idx = _lv.SelectedIndices[0];
        int to = idx + dir;
        if (to < 0 || to >= _queue.Count) return;
        (_queue[idx], _queue[to]) = (_queue[to], _queue[idx]);
        RefreshList();
        _lv.Items[to].Selected = true;
    }

    // ---------------------------- drag & drop ----------------------------

    private void OnDragEnter(object? sender, DragEventArgs e)
    {
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy;
    }

    private void OnDragDrop(object? sender, DragEventArgs e)
    {
        // An internal row drag is handled before file drops because both arrive through the same
        // drop handlers.
        if (e.Data?.GetDataPresent(typeof(ListViewItem)) == true)
        {
            // reorder within the queue (fires on any target so drops on the list itself work)
            var dragged = (QueueItem)((ListViewItem)e.Data!.GetData(typeof(ListViewItem))!).Tag!;
            var p = _lv.PointToClient(new Point(e.X, e.Y));
            var over = _lv.HitTest(p).Item;
            int from = _queue.IndexOf(dragged);
            // Dropping below the last row moves the item to the end.
            int to = over == null ? _queue.Count - 1 : _queue.IndexOf((QueueItem)over.Tag!);
            if (from >= 0 && to >= 0 && from != to)
            {
                _queue.RemoveAt(from);
                // After RemoveAt the list is one shorter, so the target index is clamped to stay
                // in range.
                _queue.Insert(Math.Min(to, _queue.Count), dragged);
                RefreshList();
            }
            return;
        }
        if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths)
            AddPaths(paths);
    }

    private void AddFilesDialog()
    {
        using var dlg = new OpenFileDialog
        {
            Multiselect = true,
            Filter = "GoPro 360 video (*.360)|*.360|Video files (*.mp4;*.mov;*.mkv)|*.mp4;*.mov;*.mkv|All files (*.*)|*.*",
            Title = "Add GoPro Max 2 videos"
        };
        if (dlg.ShowDialog(this) == DialogResult.OK) AddPaths(dlg.FileNames);
    }

    private void AddFolderDialog()
    {
        using var dlg = new FolderBrowserDialog { Description = "Add every .360 / video file in a folder" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var files = Directory.GetFiles(dlg.SelectedPath, "*.*", SearchOption.AllDirectories)
            .Where(f => new[] { ".360", ".mp4", ".mov", ".mkv" }.Contains(Path.GetExtension(f).ToLowerInvariant()));
        AddPaths(files);
    }

    /// <summary>
    /// Folders are expanded recursively to .360, .mp4, .mov and .mkv files; missing paths and
    /// inputs already queued (case-insensitive) are skipped.
    /// </summary>
    private void AddPaths(IEnumerable<string> paths)
    {
        int added = 0;
        foreach (var raw in paths)
        {
            if (Directory.Exists(raw))
            {
                AddPaths(Directory.GetFiles(raw, "*.*", SearchOption.AllDirectories)
                    .Where(f => new[] { ".360", ".mp4", ".mov", ".mkv" }.Contains(Path.GetExtension(f).ToLowerInvariant())));
                continue;
            }
            if (!File.Exists(raw)) continue;
            if (_queue.Any(q => string.Equals(q.Input, raw, StringComparison.OrdinalIgnoreCase))) continue;
            var item = new QueueItem { Input = raw };
            _queue.Add(item);
            added++;
            // Thumbnail loading is fire-and-forget so adding many files does not block the UI.
            _ = QueueThumbnailAsync(item);
        }
        if (added > 0) { RefreshList(); Log($"Added {added} file(s)."); UpdateEmptyOverlay(); }
    }

    private async Task QueueThumbnailAsync(QueueItem q)
    {
        try
        {
            var ffmpeg = ToolPaths.FfmpegPath;
            if (!File.Exists(ffmpeg)) return;
            // Without a probe yet, the thumbnail is taken at 30 s.
            double t = q.Probe?.Duration.TotalSeconds ?? 30;
            var jpg = await ThumbCache.GetAsync(ffmpeg, q.Input, t, Path.Combine(ToolPaths.AppDataDir, "thumbs"));
            var key = ThumbCache.Key(q.Input);
            if (!_thumbs.Images.ContainsKey(key))
            {
                // The image is copied into a new bitmap and the file image disposed, so the cached
                // JPG is not kept locked.
                using var img = Image.FromFile(jpg);
                _thumbs.Images.Add(key, new Bitmap(img, new Size(120, 68)));
            }
            q.ImageKey = key;
            // Called from a background continuation, so the row update is marshalled to the UI
            // thread.
            if (IsHandleCreated) BeginInvoke(new Action(() => UpdateRow(q)));
        }
        catch { }
    }

    private void RemoveSelected()
    {
        if (_converting) return;
        // Indices are removed from highest to lowest; the items come from the list view, so the
        // queue is matched by reference.
        foreach (int i in _lv.SelectedIndices.Cast<int>().OrderByDescending(i => i))
        {
            var item = _lv.Items[i];
            _queue.Remove((QueueItem)item.Tag!);
        }
        RefreshList();
        UpdateEmptyOverlay();
    }

    private void ClearFinished()
    {
        if (_converting) return;
        // Only finished states are cleared; Status prefixes are matched because the text can carry
        // a suffix.
        _queue.RemoveAll(q => q.Status.StartsWith("Done") || q.Status.StartsWith("Failed") || q.Status.StartsWith("Skipped") || q.Status.StartsWith("Cancelled"));
        RefreshList();
        UpdateEmptyOverlay();
    }

    private IEnumerable<QueueItem> VisibleQueue()
    {
        var q = _txtSearch.Text.Trim();
        // An empty or whitespace-only search shows the whole queue.
        return q.Length == 0 ? _queue : _queue.Where(it => Path.GetFileName(it.Input).Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    private void RefreshList()
    {
        _lv.BeginUpdate();
        _lv.Items.Clear();
        foreach (var q in VisibleQueue())
        {
            var lvi = new ListViewItem(Path.GetFileName(q.Input));
            lvi.SubItems.Add(q.Probe == null ? "—" : $"{Converter.FormatName(DetectedOrForced(q))}  {q.Probe.Width}×{q.Probe.Height}");
            lvi.SubItems.Add(q.Probe == null ? "—" : q.Probe.Duration.ToString("hh\\:mm\\:ss"));
            lvi.SubItems.Add(StatusText(q));
            lvi.SubItems.Add("");
            lvi.Tag = q;
            if (!string.IsNullOrEmpty(q.ImageKey)) lvi.ImageKey = q.ImageKey;
            if (!string.IsNullOrEmpty(q.ErrorDetail)) lvi.ToolTipText = q.ErrorDetail;
            _lv.Items.Add(lvi);
        }
        _lv.EndUpdate();
        UpdateEmptyOverlay();
    }

    /// <summary>The Status column: the status followed by the verify mark, if any.</summary>
    private static string StatusText(QueueItem q) => q.Status + (string.IsNullOrEmpty(q.VerifyBadge) ? "" : " " + q.VerifyBadge);

    private void UpdateRow(QueueItem q)
    {
        if (IsDisposed) return;
        // Any thread may call this; it reposts itself to the UI thread, and a post to a closing
        // form is ignored.
        if (InvokeRequired) { try { BeginInvoke(new Action(() => UpdateRow(q))); } catch { } return; }
        foreach (ListViewItem lvi in _lv.Items)
        {
            if (lvi.Tag != q) continue;
            lvi.SubItems[1].Text = q.Probe == null ? "—" : $"{Converter.FormatName(DetectedOrForced(q))}  {q.Probe.Width}×{q.Probe.Height}";
            lvi.SubItems[2].Text = q.Probe == null ? "—" : q.Probe.Duration.ToString("hh\\:mm\\:ss");
            lvi.SubItems[3].Text = StatusText(q);
            if (!string.IsNullOrEmpty(q.ErrorDetail)) lvi.ToolTipText = q.ErrorDetail;
            if (!string.IsNullOrEmpty(q.ImageKey)) lvi.ImageKey = q.ImageKey;
            _lv.Invalidate();
            break;
        }
        UpdateTotal();
    }

    private void UpdateEmptyOverlay()
    {
        // The overlay never shows during a batch, even if the queue empties.
        _emptyOverlay.Visible = _queue.Count == 0 && !_converting;
        _lv.Visible = _queue.Count != 0 || _converting;
    }

    private void UpdateTotal()
    {
        if (_queue.Count == 0) { _progressTotal.Value = 0; TaskbarProgress(0, 0); return; }
        // Total progress is the plain average of file fractions, so skipped and failed files count
        // as whatever fraction they stopped at.
        double avg = _queue.Average(q => q.Fraction);
        _progressTotal.Value = (int)Math.Round(avg * 100);
        if (_converting)
        {
            // 0x8 and 0x2 are the taskbar paused and normal states; 0 clears the indicator.
            TaskbarProgress(avg, _paused ? 0x8 : 0x2); // paused, else normal
        }
    }

    private void Log(string msg)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action(() => Log(msg))); return; }
        _txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}\r\n");
    }

    private void SetBusy(bool busy)
    {
        _converting = busy;
        _btnConvert.Enabled = !busy;
        _btnCancel.Enabled = busy;
        _btnPause.Enabled = busy;
        _btnAdd.Enabled = _btnAddFolder.Enabled = _btnRemove.Enabled = _btnClear.Enabled = !busy;
        _lblSpinner.Visible = busy;
        // A fresh spinner timer is made for each batch and disposed at the end.
        if (busy)
        {
            _spinTick = 0;
            _spinTimer = new System.Windows.Forms.Timer { Interval = 120 };
            _spinTimer.Tick += (_, _) => _lblSpinner.Text = Spinner[_spinTick++ % Spinner.Length];
            _spinTimer.Start();
        }
        else
        {
            _spinTimer?.Stop(); _spinTimer?.Dispose(); _spinTimer = null;
            _lblSpinner.Visible = false;
            // Releasing the pause event on finish means a later batch never starts blocked.
            _pauseEvent.Set();
            _paused = false;
            _btnPause.Text = "⏸ Pause";
            TaskbarProgress(0, 0);
        }
    }

    private System.Windows.Forms.Timer? _spinTimer;
    private int _spinTick;


    /// <summary>
    /// An explicit format choice overrides the probe; with Auto and no probe yet it falls back to
    /// Eac360.
    /// </summary>
    private InputFormat DetectedOrForced(QueueItem q)
    {
        return _cmbFormat.SelectedIndex switch
        {
            1 => InputFormat.Eac360,
            2 => InputFormat.DualFisheye,
            3 => InputFormat.EquirectPassthrough,
            _ => q.Probe?.DetectedFormat ?? InputFormat.Eac360,
        };
    }

    // ---------------------------- settings ----------------------------

    private void LoadSettingsToControls()
    {
        var s = _settings;
        _txtOutput.Text = s.OutputDir;
        // Stored indices are clamped to the combo ranges so a damaged or old settings file cannot
        // throw.
        _cmbResolution.SelectedIndex = Math.Clamp(s.ResolutionIndex, 0, 1);
        _cmbCodec.SelectedIndex = Math.Clamp(s.CodecIndex, 0, 1);
        _cmbEncoder.SelectedIndex = s.EncoderChoice == "cpu" ? 1 : s.EncoderChoice == "nvenc" ? 2 : 0;
        _trkQuality.Value = Math.Clamp(s.Quality, 0, 100);
        _cmbPreset.SelectedIndex = Math.Clamp(s.PresetIndex, 0, 6);
        _cmbFormat.SelectedIndex = Math.Clamp(s.FormatIndex, 0, 3);
        _cmbReframe.SelectedIndex = s.ReframeMode == "flat" ? 1 : s.ReframeMode == "director" ? 2 : 0;
        _cmbAudio.SelectedIndex = s.AudioMode == "strip" ? 1 : s.AudioMode == "loudnorm" ? 2 : s.AudioMode == "boost" ? 3 : s.AudioMode == "voiceclean" ? 4 : 0;
        _chkMetadata.Checked = s.InjectMetadata;
        _chkOpenFolder.Checked = s.OpenFolder;
        _chkAiDenoise.Checked = s.AiDenoise;
        _chkAiDetail.Checked = s.AiDetail;
        _chkAiDeflicker.Checked = s.AiAutoExposure;
        _cmbAiInterp.SelectedIndex = Math.Clamp(s.AiInterpIndex, 0, 2);
        UpdateQualityLabel();
        RefreshRecent();
    }

    private void SaveControlsToSettings()
    {
        var s = _settings;
        s.OutputDir = _txtOutput.Text.Trim();
        s.ResolutionIndex = _cmbResolution.SelectedIndex;
        s.CodecIndex = _cmbCodec.SelectedIndex;
        s.EncoderChoice = _cmbEncoder.SelectedIndex == 1 ? "cpu" : _cmbEncoder.SelectedIndex == 2 ? "nvenc" : "auto";
        s.Quality = _trkQuality.Value;
        s.PresetIndex = _cmbPreset.SelectedIndex;
        s.FormatIndex = _cmbFormat.SelectedIndex;
        s.ReframeMode = _cmbReframe.SelectedIndex == 1 ? "flat" : _cmbReframe.SelectedIndex == 2 ? "director" : "off";
        s.AudioMode = _cmbAudio.SelectedIndex == 1 ? "strip" : _cmbAudio.SelectedIndex == 2 ? "loudnorm" : _cmbAudio.SelectedIndex == 3 ? "boost" : _cmbAudio.SelectedIndex == 4 ? "voiceclean" : "keep";
        s.InjectMetadata = _chkMetadata.Checked;
        s.OpenFolder = _chkOpenFolder.Checked;
        s.AiDenoise = _chkAiDenoise.Checked;
        s.AiDetail = _chkAiDetail.Checked;
        s.AiAutoExposure = _chkAiDeflicker.Checked;
        s.AiInterpIndex = _cmbAiInterp.SelectedIndex;
        // Saving controls also pushes the output folder into the recent list.
        s.RememberOutputDir(s.OutputDir);
    }

    private void RefreshRecent()
    {
        _cmbRecent.Items.Clear(); _cmbRecent.Items.Add("(recent folders…)");
        foreach (var d in _settings.RecentOutputDirs) _cmbRecent.Items.Add(d);
        _cmbRecent.SelectedIndex = 0;
    }

    private void RefreshPresetProfiles()
    {
        _cmbPresetProfile.Items.Clear(); _cmbPresetProfile.Items.Add("(choose a preset…)");
        foreach (var p in _settings.Presets) _cmbPresetProfile.Items.Add(p.Name);
        _cmbPresetProfile.SelectedIndex = 0;
    }

    private EncodePreset CaptureCurrentPreset()
    {
        // Controls are first written to settings so the preset reflects what is on screen.
        SaveControlsToSettings();
        var s = _settings;
        return new EncodePreset
        {
            ResolutionIndex = s.ResolutionIndex, CodecIndex = s.CodecIndex, Quality = s.Quality, PresetIndex = s.PresetIndex,
            FormatIndex = s.FormatIndex, EncoderChoice = s.EncoderChoice, Container = s.Container, AudioMode = s.AudioMode,
            InjectMetadata = s.InjectMetadata, AiDenoise = s.AiDenoise, AiDetail = s.AiDetail, AiInterpIndex = s.AiInterpIndex
        };
    }

    private void ApplySelectedPreset()
    {
        // Index 0 is the placeholder, so preset n sits at combo index n + 1.
        int idx = _cmbPresetProfile.SelectedIndex - 1;
        if (idx < 0 || idx >= _settings.Presets.Count) return;
        var p = _settings.Presets[idx];
        _cmbResolution.SelectedIndex = Math.Clamp(p.ResolutionIndex, 0, 1);
        _cmbCodec.SelectedIndex = Math.Clamp(p.CodecIndex, 0, 1);
        _cmbEncoder.SelectedIndex = p.EncoderChoice == "cpu" ? 1 : p.EncoderChoice == "nvenc" ? 2 : 0;
        _trkQuality.Value = Math.Clamp(p.Quality, 0, 100);
        _cmbPreset.SelectedIndex = Math.Clamp(p.PresetIndex, 0, 6);
        _cmbFormat.SelectedIndex = Math.Clamp(p.FormatIndex, 0, 3);
        _cmbAudio.SelectedIndex = p.AudioMode == "strip" ? 1 : p.AudioMode == "loudnorm" ? 2 : p.AudioMode == "boost" ? 3 : p.AudioMode == "voiceclean" ? 4 : 0;
        _chkMetadata.Checked = p.InjectMetadata;
        _settings.Container = p.Container;
        _chkAiDenoise.Checked = p.AiDenoise;
        _chkAiDetail.Checked = p.AiDetail;
        _cmbAiInterp.SelectedIndex = Math.Clamp(p.AiInterpIndex, 0, 2);
        UpdateQualityLabel();
        Log($"Preset “{p.Name}” applied.");
        // Resetting to the placeholder lets the same preset be applied again; the recursive change
        // event then returns early on index −1.
        _cmbPresetProfile.SelectedIndex = 0;
    }

    /// <summary>
    /// With nothing selected, the first queue item is used.
    /// </summary>
    private QueueItem? SelectedItem() => _lv.SelectedItems.Count > 0 ? (QueueItem)_lv.SelectedItems[0].Tag! : _queue.FirstOrDefault();

    /// <summary>Preview/Analyze without the download dialog: prompts if the engine isn't ready.</summary>
    private async Task<string?> EnsureEngineQuickAsync()
    {
        if (File.Exists(ToolPaths.FfmpegPath)) return ToolPaths.FfmpegPath;
        MessageBox.Show(this, "The video engine hasn't downloaded yet — press CONVERT once and it will fetch it.", "Video engine", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return null;
    }

    private async Task ProbeIfNeededAsync(QueueItem q, string ffmpeg, CancellationToken ct)
    {
        if (q.Probe == null)
        {
            // The row shows what it showed before once the probe ends, so a Queued file stays
            // Queued for CONVERT.
            string was = q.Status;
            q.Status = "Probing…"; UpdateRow(q);
            try { q.Probe = await Converter.ProbeAsync(ffmpeg, q.Input, ct); }
            finally { q.Status = was; }
            UpdateRow(q);
        }
    }

    private void PreviewSelected()
    {
        var q = SelectedItem();
        if (q == null) return;
        if (q.Probe == null)
        {
            MessageBox.Show(this, "Convert (or probe) the file first — press CONVERT.", "Preview", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var ff = ToolPaths.FfmpegPath;
        // A missing engine only shows the prompt; the preview does not wait for a download.
        if (!File.Exists(ff)) { _ = EnsureEngineQuickAsync(); return; }
        using var pf = new PreviewForm(q.Input, ff, q.Probe, q.TrimStartSec, q.TrimEndSec, _theme);
        if (pf.ShowDialog(this) == DialogResult.OK)
        {
            q.TrimStartSec = pf.TrimStartSec;
            q.TrimEndSec = pf.TrimEndSec;
            if (pf.Report != null) q.Analysis = pf.Report;
            Log($"Trim set for {Path.GetFileName(q.Input)}: {q.TrimStartSec:0.#}s → {(q.TrimEndSec > 0 ? q.TrimEndSec.ToString("0.#") + "s" : "end")}");
            UpdateRow(q);
        }
    }

    private async Task AiAnalyzeSelectedAsync()
    {
        var q = SelectedItem();
        if (q == null) { MessageBox.Show(this, "Add a file first, then analyze it.", "AI Analyze", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        string? ffmpeg = await EnsureEngineQuickAsync();
        if (ffmpeg == null) return;

        using var cts = new CancellationTokenSource();
        using var dlg = new ProgressDialog("AI Analyze", "Sampling frames…", _theme, () => cts.Cancel());
        // Work runs off the UI thread while the modal dialog blocks; the continuation closes the
        // dialog when the task ends either way.
        var task = Task.Run(async () =>
        {
            await ProbeIfNeededAsync(q, ffmpeg, cts.Token);
            var progress = new Progress<double>(v => dlg.Report($"Sampling frames… {v:P0}"));
            return await FrameAnalysis.AnalyzeAsync(ffmpeg, q.Input, q.Probe!.Duration.TotalSeconds, progress, cts.Token);
        }, cts.Token);
        task.ContinueWith(_ => { try { dlg.BeginInvoke(new Action(dlg.Close)); } catch { } }, TaskScheduler.Default);
        dlg.ShowDialog(this);

        ContentReport report;
        // The result is awaited only after the dialog closes, so exceptions surface here rather
        // than inside the dialog.
        try { report = await task; }
        catch (OperationCanceledException) { Log("AI analysis cancelled."); return; }
        catch (Exception ex) { MessageBox.Show(this, "Analysis failed: " + ex.Message.Split('\n')[0], "AI Analyze", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        q.Analysis = report;

        // Apply the recommendations to the live settings.
        var applied = new List<string>();
        if (report.RecommendDenoise && !_chkAiDenoise.Checked) { _chkAiDenoise.Checked = true; applied.Add("AI denoise ON"); }
        if (report.RecommendDetail && !_chkAiDetail.Checked) { _chkAiDetail.Checked = true; applied.Add("AI detail ON"); }
        if (report.FlickerDetected && !_chkAiDeflicker.Checked) { _chkAiDeflicker.Checked = true; applied.Add("AI auto-exposure ON"); }
        if (report.CrfDelta != 0)
        {
            int cur = CurrentCrf();
            // The suggested CRF is clamped to 14–30 before the slider is moved, and the slider
            // then clamps again to its codec range.
            SetQualityForCrf(Math.Clamp(cur + report.CrfDelta, 14, 30));
            applied.Add($"quality {cur} → CRF {CurrentCrf()}");
        }
        Log("AI analysis — " + Path.GetFileName(q.Input) + ":\n" + report.Summary);
        if (applied.Count > 0) Log("Applied: " + string.Join(", ", applied));
        MessageBox.Show(this, report.Summary + (applied.Count > 0 ? "\n\nApplied to settings: " + string.Join(", ", applied) : "\n\nCurrent settings already look right."),
            "AI Analyze — " + Path.GetFileName(q.Input), MessageBoxButtons.OK, MessageBoxIcon.Information);
        UpdateRow(q);
    }

    private async Task SmartCrfSelectedAsync()
    {
        var q = SelectedItem();
        if (q == null) { MessageBox.Show(this, "Add a file first.", "Smart CRF", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        string? ffmpeg = await EnsureEngineQuickAsync();
        if (ffmpeg == null) return;
        using var cts = new CancellationTokenSource();
        using var dlg = new ProgressDialog("Smart CRF", "Test-encoding samples at 3 quality levels… (a few minutes)", _theme, () => cts.Cancel());
        var log = new Progress<string>(s => dlg.Report(s));
        var task = Task.Run(async () =>
        {
            await ProbeIfNeededAsync(q, ffmpeg, cts.Token);
            // The options read the window's controls, so they are built on the UI thread.
            var opts = (ConvertOptions)Invoke(new Func<ConvertOptions>(() => BuildOptions(ffmpeg, q)));
            // 17.0 is the quality target passed to the search.
            return await SmartEncode.FindCrfForQualityAsync(ffmpeg, q.Input, q.Probe!, opts, 17.0, log, cts.Token);
        }, cts.Token);
        task.ContinueWith(_ => { try { dlg.BeginInvoke(new Action(dlg.Close)); } catch { } }, TaskScheduler.Default);
        dlg.ShowDialog(this);
        try
        {
            int crf = await task;
            SetQualityForCrf(crf);
            Log($"🎯 Smart CRF: {crf} — quality slider updated. (Target: SSIM ≈17 dB, visually transparent.)");
            MessageBox.Show(this, $"Smart CRF picked CRF {crf} for this footage.\nThe quality slider has been updated.", "Smart CRF", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (OperationCanceledException) { Log("Smart CRF cancelled."); }
        catch (Exception ex) { MessageBox.Show(this, "Smart CRF failed: " + ex.Message.Split('\n')[0], "Smart CRF", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private async Task PredictSizeAsync(QueueItem q)
    {
        string? ffmpeg = await EnsureEngineQuickAsync();
        if (ffmpeg == null) return;
        try
        {
            await ProbeIfNeededAsync(q, ffmpeg, CancellationToken.None);
            _lblStatus.Text = $"Predicting output size for {Path.GetFileName(q.Input)}…";
            var opts = BuildOptions(ffmpeg, q);
            long est = await SmartEncode.PredictOutputBytesAsync(ffmpeg, q.Input, q.Probe!, opts, CancellationToken.None);
            q.PredictedBytes = est;
            _lblStatus.Text = est > 0 ? $"Predicted output: ~{est / 1048576.0:F0} MB for {Path.GetFileName(q.Input)}" : "Size prediction failed — see log.";
            Log(_lblStatus.Text);
        }
        catch (Exception ex) { Log("Size prediction failed: " + ex.Message.Split('\n')[0]); }
    }

    private async Task HighlightReelAsync(QueueItem? only = null)
    {
        var q = only ?? SelectedItem();
        if (q == null) { MessageBox.Show(this, "Add a file first.", "Highlight reel", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        string? ffmpeg = await EnsureEngineQuickAsync();
        if (ffmpeg == null) return;
        try
        {
            await ProbeIfNeededAsync(q, ffmpeg, CancellationToken.None);
            if (q.Analysis == null)
            {
                _lblStatus.Text = "Analyzing motion…";
                q.Analysis = await FrameAnalysis.AnalyzeAsync(ffmpeg, q.Input, q.Probe!.Duration.TotalSeconds, null, CancellationToken.None);
            }
            // Highlights come from the motion differences, sampled at the analysis rate; at most 3 clips.
            var ranges = FrameAnalysis.FindHighlights(q.Analysis.MotionDiffs, FrameAnalysis.Fps, q.Probe!.Duration.TotalSeconds, 3);
            if (ranges.Count == 0) { MessageBox.Show(this, "No clear highlight moments found — the footage is calm throughout.", "Highlight reel", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string outDir = string.IsNullOrWhiteSpace(_txtOutput.Text) ? Path.GetDirectoryName(q.Input)! : _txtOutput.Text;
            int n = 0;
            foreach (var (start, len) in ranges)
            {
                n++;
                string dest = Path.Combine(outDir, $"{Path.GetFileNameWithoutExtension(q.Input)}_highlight{n}.mp4");
                // Stream copy with -ss before -i cuts on keyframes, so clip edges may not match
                // the start and length exactly; -y overwrites earlier clips.
                var psi = new ProcessStartInfo(ffmpeg, $"-hide_banner -loglevel error -y -ss {start:0.###} -t {len:0.###} " +
                    $"-i \"{q.Input}\" -c copy \"{dest}\"") { UseShellExecute = false, CreateNoWindow = true };
                using var proc = Process.Start(psi)!;
                await proc.WaitForExitAsync();
                Log($"🎬 Highlight {n}: {start:0.#}s → {dest}");
            }
            MessageBox.Show(this, $"{n} highlight clip(s) saved next to the output folder.", "Highlight reel", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { MessageBox.Show(this, "Highlight reel failed: " + ex.Message.Split('\n')[0], "Highlight reel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>Download the engine behind a progress dialog (first run).</summary>
    private async Task<string> EnsureEngineWithModalAsync(CancellationToken ct)
    {
        // The engine counts as installed only when both the binary and its version file exist;
        // otherwise the download dialog runs.
        try { if (File.Exists(ToolPaths.FfmpegPath) && File.Exists(ToolPaths.VersionFile)) return ToolPaths.FfmpegPath; } catch { }
        // The cancel button cancels the batch token, which is also the token passed to the
        // download.
        using var dlg = new EngineDownloadDialog(_theme, () => _cts?.Cancel());
        var task = ToolPaths.EnsureFfmpegAsync(dlg.LogProgress, ct);
        task.ContinueWith(_ => { try { dlg.BeginInvoke(new Action(dlg.Close)); } catch { } }, TaskScheduler.Default);
        dlg.ShowDialog(this);
        return await task;
    }

    private sealed class ProgressDialog : Form
    {
        private readonly Label _lbl;
        private readonly ProgressBar _bar;
        public ProgressDialog(string title, string text, UiTheme t, Action onCancel)
        {
            Text = title; StartPosition = FormStartPosition.CenterParent; Size = new Size(440, 170);
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false; ControlBox = false;
            _lbl = new Label { Text = text, Location = new Point(16, 16), Size = new Size(390, 40), Font = new Font("Segoe UI", 9) };
            _bar = new ProgressBar { Location = new Point(16, 62), Size = new Size(390, 20), Style = ProgressBarStyle.Marquee };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(326, 96), Size = new Size(80, 30), Cursor = Cursors.Hand };
            cancel.Click += (_, _) => onCancel();
            Controls.Add(_lbl); Controls.Add(_bar); Controls.Add(cancel);
            Themes.Apply(this, t);
        }
        public void Report(string text) { if (IsDisposed) return; if (InvokeRequired) { BeginInvoke(new Action(() => Report(text))); return; } _lbl.Text = text; }
    }

    private sealed class EngineDownloadDialog : Form
    {
        private readonly Label _lbl;
        private readonly ProgressBar _bar;
        public EngineDownloadDialog(UiTheme t, Action onCancel)
        {
            Text = "Setting up Max2Studio"; StartPosition = FormStartPosition.CenterParent; Size = new Size(460, 180);
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false; ControlBox = false;
            var title = new Label { Text = "Downloading the video engine (first run only)…", Location = new Point(16, 14), AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            _lbl = new Label { Text = "Connecting…", Location = new Point(16, 44), Size = new Size(410, 22), Font = new Font("Segoe UI", 9), Tag = "muted" };
            _bar = new ProgressBar { Location = new Point(16, 72), Size = new Size(410, 22), Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = 100 };
            var cancel = new Button { Text = "Cancel", Location = new Point(346, 108), Size = new Size(80, 30), Cursor = Cursors.Hand };
            cancel.Click += (_, _) => onCancel();
            Controls.Add(title); Controls.Add(_lbl); Controls.Add(_bar); Controls.Add(cancel);
            Themes.Apply(this, t);
        }
        public IProgress<string> LogProgress
        {
            get
            {
                return new Progress<string>(s =>
                {
                    if (IsDisposed) return;
                    _lbl.Text = s;
                    // A percentage anywhere in the message drives the bar; messages without one
                    // leave it unchanged.
                    var m = System.Text.RegularExpressions.Regex.Match(s, @"(\d+)%");
                    if (m.Success && int.TryParse(m.Groups[1].Value, out int pct)) _bar.Value = Math.Clamp(pct, 0, 100);
                });
            }
        }
    }

    private sealed class AboutForm : Form
    {
        private readonly Button _updateBtn;
        private readonly Label _status;
        private CancellationTokenSource? _cts;
        private readonly MainForm? _owner;
        public AboutForm(bool autoCheck, UiTheme t, MainForm? owner = null)
        {
            _owner = owner;
            var asmVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var ver = asmVer == null ? "?" : $"{asmVer.Major}.{asmVer.Minor}.{asmVer.Build}";
            Text = "About Max2Studio"; StartPosition = FormStartPosition.CenterParent; Size = new Size(500, 400);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            var title = new Label { Text = "MAX2STUDIO", Font = new Font("Segoe UI", 18, FontStyle.Bold), AutoSize = true, Location = new Point(20, 14), Tag = "accent" };
            var subtitle = new Label { Text = $"v{ver} — GoPro Max 2 → Insta360 Studio 8K", Font = new Font("Segoe UI", 10), Tag = "muted", AutoSize = true, Location = new Point(22, 52) };
            var info = new Label { Text = "Converts GoPro Max 2 (.360) video into full 8K equirectangular MP4 files ready to edit in Insta360 Studio.\r\n\r\nAI: RIFE (MIT) · Real-ESRGAN (BSD-3-Clause) · SwinIR (Apache-2.0) · RNNoise (BSD).", Font = new Font("Segoe UI", 9), AutoSize = true, MaximumSize = new Size(440, 0), Location = new Point(22, 82) };
            _updateBtn = new Button { Text = "Check for updates", Width = 170, Height = 36, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Font = new Font("Segoe UI", 9), Location = new Point(22, 170) };
            _updateBtn.FlatAppearance.BorderSize = 0;
            _updateBtn.Click += async (_, _) => await CheckForUpdatesAsync();
            _status = new Label { Font = new Font("Segoe UI", 9, FontStyle.Italic), Tag = "muted", AutoSize = true, MaximumSize = new Size(440, 0), Location = new Point(22, 220) };
            var note = new Label { Text = "Updates download from the Max2Studio update feed and install themselves — the app closes and reopens on the new version.", Font = new Font("Segoe UI", 8), Tag = "muted", AutoSize = true, MaximumSize = new Size(440, 0), Location = new Point(22, 290) };
            Controls.Add(title); Controls.Add(subtitle); Controls.Add(info); Controls.Add(_updateBtn); Controls.Add(_status); Controls.Add(note);
            Themes.Apply(this, t);
            if (autoCheck) Shown += async (_, _) => await CheckForUpdatesAsync();
        }

        private async Task CheckForUpdatesAsync()
        {
            // A new check cancels any check still running from this dialog.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _updateBtn.Enabled = false;
            var progress = new Progress<string>(s => { if (IsDisposed) return; _status.ForeColor = Themes.Dark.Muted; _status.Text = s; });
            try
            {
                ((IProgress<string>)progress).Report("Checking for updates…");
                var m = await Updater.GetLatestAsync(ct);
                var asmVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                var current = asmVer == null ? "0" : $"{asmVer.Major}.{asmVer.Minor}.{asmVer.Build}";
                if (m == null) { _status.ForeColor = Themes.Dark.Warn; _status.Text = "Couldn't reach the update server. Try again later."; return; }
                if (!Updater.IsNewer(m.Version, current)) { _status.ForeColor = Themes.Dark.Good; _status.Text = $"✓ You're on the latest version (v{current})."; return; }
                _owner?.MarkUpdateAvailable(m.Version);
                if (MessageBox.Show(this, $"Max2Studio v{m.Version} is available (you have v{current}).{(string.IsNullOrWhiteSpace(m.Notes) ? "" : "\n\n" + m.Notes)}\n\nDownload and install it now? The app will close and reopen on the new version.", "Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                { _status.Text = $"Update v{m.Version} skipped — you're still on v{current}."; return; }
                var zip = await Updater.DownloadAsync(m.Zip, m.Version, progress, ct);
                _status.ForeColor = Themes.Dark.Good;
                _status.Text = "Installing — the app will close and reopen…";
                await Task.Delay(900, ct);
                Updater.InstallAndRelaunch(zip);
                // The app exits right after launching the installer, so nothing after this line
                // may rely on the form.
                Application.Exit();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _status.ForeColor = Themes.Dark.Bad; _status.Text = "Update failed: " + ex.Message; }
            finally { _updateBtn.Enabled = true; }
        }
    }

    /// <summary>Show in the status bar that a newer version exists.</summary>
    public void MarkUpdateAvailable(string version)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action(() => MarkUpdateAvailable(version))); return; }
        _stUpdate.Text = "⬆ v" + version + " available";
        _stUpdate.ForeColor = _theme.Warn;
    }

    private void StartWatchFolder()
    {
        _watcher?.Dispose();
        _watcher = null;
        if (!_settings.WatchFolderEnabled || string.IsNullOrWhiteSpace(_settings.WatchFolder) || !Directory.Exists(_settings.WatchFolder)) return;
        try
        {
            _watcher = new BatchOps.WatchFolderService(_settings.WatchFolder);
            // The event can fire on a worker thread, so queue changes are posted to the UI thread;
            // a batch starts on its own when none is running, or when the running one ends.
            _watcher.FilesArrived += files =>
            {
                if (IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    // Outputs written beside their sources, their parts, highlight clips and AI temp
                    // files are the program's own and are never queued.
                    bool Own(string name) => _queue.Any(q => name.StartsWith(Path.GetFileNameWithoutExtension(q.Input) + "_highlight", StringComparison.OrdinalIgnoreCase) ||
                        q.Output != "" && (name.StartsWith(Path.GetFileName(q.Output), StringComparison.OrdinalIgnoreCase) ||
                         name.StartsWith(Path.GetFileNameWithoutExtension(q.Output) + "_part", StringComparison.OrdinalIgnoreCase)));
                    var fresh = files.Where(f => !Own(Path.GetFileName(f))).ToList();
                    if (fresh.Count == 0) return;
                    Log($"👁 Watch folder: {fresh.Count} new file(s).");
                    AddPaths(fresh);
                    if (!_converting && _queue.Any(q => q.Status == "Queued")) _ = RunConversionAsync();
                    else _watchArrived = _converting;
                }));
            };
            Log("👁 Watching " + _settings.WatchFolder + " for new videos.");
        }
        catch (Exception ex) { Log("Watch folder failed: " + ex.Message.Split('\n')[0]); }
    }
    private void UpdateWatchLabel()
    {
        _lblWatch.Text = _settings.WatchFolderEnabled && !string.IsNullOrWhiteSpace(_settings.WatchFolder) ? "👁 Watching: " + _settings.WatchFolder : "";
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.O)) { AddFilesDialog(); return true; }
        if (keyData == (Keys.Control | Keys.Shift | Keys.O)) { AddFolderDialog(); return true; }
        // Ctrl+Enter is ignored during a batch so a second run cannot start.
        if (keyData == (Keys.Control | Keys.Enter)) { if (!_converting) _ = RunConversionAsync(); return true; }
        if (keyData == Keys.Escape && _converting) { _cts?.Cancel(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ---------------------------- conversion ----------------------------

    private async Task RetryFailedAsync()
    {
        if (_converting) return;
        var failed = _queue.Where(q => q.Status.StartsWith("Failed")).ToList();
        if (failed.Count == 0) return;
        foreach (var q in failed) { q.Status = "Queued"; q.Fraction = 0; q.ErrorDetail = ""; UpdateRow(q); }
        Log($"Re-queued {failed.Count} failed file(s).");
        await RunConversionAsync();
    }

    /// <summary>
    /// Only items Queued or Failed are processed; settings are saved first so a crash mid-batch
    /// keeps the chosen options.
    /// </summary>
    private async Task RunConversionAsync()
    {
        if (_queue.Count == 0) { MessageBox.Show(this, "Drop some GoPro Max 2 .360 files onto the list first.", "Nothing to convert", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        SaveControlsToSettings();
        _settings.Save();

        SetBusy(true);
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var log = new Progress<string>(Log);
        var batchTimer = Stopwatch.StartNew();
        long totalSourceBytes = 0;
        int ok = 0, failed = 0, skipped = 0;

        // With smart queue on, items are ordered by predicted encode time from past encodes.
        var order = _settings.AiSmartQueue
            ? SmartEncode.OrderByPredictedTime(_queue.Where(q => q.Status == "Queued" || q.Status == "Failed"),
                q => SmartEncode.PredictEncodeSeconds(_settings.EncodeHistory, 29L, q.Probe?.Duration.TotalSeconds ?? 60,
                    _cmbPreset.SelectedItem?.ToString() ?? "fast", CurrentCrf(), _cmbCodec.SelectedIndex == 1 ? "h265" : "h264", _cmbEncoder.SelectedIndex == 2))
            : _queue.Where(q => q.Status == "Queued" || q.Status == "Failed").ToList();
        if (_settings.AiSmartQueue && order.Count > 1) Log("AI smart queue: fastest files first.");

        try
        {
            _lblStatus.Text = "Preparing video engine…";
            string ffmpeg = await EnsureEngineWithModalAsync(ct);
            UpdateEngineStatus();
            // Fetch thumbnails for anything still pending; reuse cached ones
            foreach (var q in _queue.Where(q => string.IsNullOrEmpty(q.ImageKey)))
                _ = QueueThumbnailAsync(q);
            // The encoder probe uses the first queue item only to build options; the result sets
            // NVENC for the whole batch.
            var nvencProbe = BuildOptions(ffmpeg, _queue[0]);
            string encoderLive = await NvencDetector.ResolveAsync(ffmpeg, nvencProbe, ct);
            Log("Encoder: " + encoderLive);
            bool useNvenc = nvencProbe.UseNvenc;

            // RNNoise model (only when that audio mode is on)
            string rnnoisePath = "";
            // The voice model is fetched only for voice cleanup; if the download fails the path
            // stays empty.
            if (_settings.AudioMode == "voiceclean")
            {
                var entry = AiCatalog.Find(AiCatalog.RnnoiseName);
                if (entry != null)
                {
                    try
                    {
                        var progress = new Progress<double>(v => _lblStatus.Text = $"Downloading RNNoise voice model… {v:P0}");
                        rnnoisePath = await ModelStore.EnsureAsync(Path.Combine(ToolPaths.AppDataDir, "models"), entry, progress, ct);
                        Log("RNNoise voice model ready.");
                    }
                    catch (Exception ex) { Log("RNNoise model download failed (" + ex.Message.Split('\n')[0] + ") — falling back to spectral-gate cleanup."); }
                }
            }

            // Disk-space guard
            if (_settings.DiskCheck)
            {
                var (diskOk, msg) = BatchOps.CheckDiskSpace(
                    string.IsNullOrWhiteSpace(_txtOutput.Text) ? Path.GetDirectoryName(_queue[0].Input)! : _txtOutput.Text,
                    _queue.Select(q => (q.Input, 0L)));
                Log(msg);
                if (!diskOk && MessageBox.Show(this, msg + "\n\nContinue anyway?", "Disk space", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            }

            using var sleepGuard = _settings.PreventSleep ? new BatchOps.SleepGuard() : null;
            // Parallel encodes are limited to 1–4 whatever the setting holds.
            using var sem = new SemaphoreSlim(Math.Clamp(_settings.MaxParallel, 1, 4));
            var reportRows = new List<BatchOps.ReportRow>();
            var reportLock = new object();
            // Counters are changed from continuations that resume on the UI context, which is how
            // the plain increments stay consistent.
            void Tally((bool ok, bool skip) r) { if (r.ok) ok++; else if (r.skip) skipped++; else failed++; }
            await Task.WhenAll(order.Select((q, idx) => ProcessOneAsync(q, idx, order.Count, ffmpeg, useNvenc, rnnoisePath, sem, log, ct, reportRows, reportLock, Tally, b => totalSourceBytes += b)));
            batchTimer.Stop();
            _lblStatus.Text = (failed > 0 || skipped > 0)
                ? $"Finished — {ok} converted, {skipped} skipped, {failed} failed ({batchTimer.Elapsed:hh\\:mm\\:ss}). See the log."
                : $"All done — {ok} file(s) converted in {batchTimer.Elapsed:hh\\:mm\\:ss}.";
            Log(_lblStatus.Text);
            _stThroughput.Text = totalSourceBytes > 0 ? $"Throughput: {totalSourceBytes / 1048576.0 / Math.Max(1, batchTimer.Elapsed.TotalSeconds):F1} MB/s source" : "";

            // Notifications + taskbar flash + post-batch action
            if (_settings.Notifications)
            {
                _tray!.BalloonTipTitle = "Max2Studio";
                _tray.BalloonTipText = _lblStatus.Text;
                _tray.BalloonTipIcon = failed == 0 ? ToolTipIcon.Info : ToolTipIcon.Warning;
                _tray.ShowBalloonTip(5000);
            }
            FlashTaskbar();
            var finish = BatchOps.BuildFinishCommand(_settings.FinishAction);
            // The finish action runs only when at least one file converted.
            if (finish.HasValue && ok > 0)
            {
                Log($"Queue finished — {_settings.FinishAction} in 60s (cancel: shutdown /a).");
                try { Process.Start(new ProcessStartInfo(finish.Value.Item1, finish.Value.Item2) { UseShellExecute = false, CreateNoWindow = true }); }
                catch (Exception ex) { Log("Finish action failed: " + ex.Message.Split('\n')[0]); }
            }
            if (ok > 0 && _chkOpenFolder.Checked)
            {
                // Without an output folder, the folder of the first queue item is opened.
                var dir = string.IsNullOrWhiteSpace(_txtOutput.Text) ? Path.GetDirectoryName(_queue[0].Input)! : _txtOutput.Text.Trim();
                BatchOps.OpenWithShell(dir);
            }
            _lastReport = reportRows;
        }
        catch (OperationCanceledException)
        {
            _lblStatus.Text = "Cancelled."; Log("Conversion cancelled.");
        }
        catch (Exception ex)
        {
            _lblStatus.Text = "Something went wrong — see the log."; Log("ERROR: " + ex.Message);
        }
        finally { SetBusy(false); _cts?.Dispose(); _cts = null; _btnRetry.Enabled = _queue.Any(q => q.Status.StartsWith("Failed")); }
        if (_watchArrived) { _watchArrived = false; if (!ct.IsCancellationRequested) await RunConversionAsync(); }
    }

    private async Task ProcessOneAsync(QueueItem q, int idx, int total, string ffmpeg, bool useNvenc, string rnnoisePath,
        SemaphoreSlim sem, IProgress<string> log, CancellationToken ct,
        List<BatchOps.ReportRow> reportRows, object reportLock,
        Action<(bool ok, bool skip)> tally, Action<long> addBytes)
    {
        // Slots are taken in list order, and pause is checked once a slot is held, so pausing
        // lets running files finish but holds the rest.
        await sem.WaitAsync(ct);
        var outputs = new List<string>();
        static long Bytes(IEnumerable<string> files) => files.Where(File.Exists).Sum(f => new FileInfo(f).Length);
        try
        {
            await Task.Run(() => _pauseEvent.Wait(ct), ct);
            var fileTimer = Stopwatch.StartNew();
            ct.ThrowIfCancellationRequested();
            q.Timer.Restart();
            q.Status = "Probing…"; UpdateRow(q);
            _lblStatus.Text = $"Working on {Path.GetFileName(q.Input)} ({idx + 1}/{total})…";

            try
            {
            await ProbeIfNeededAsync(q, ffmpeg, ct);
            addBytes(new FileInfo(q.Input).Length);
            var s = _settings;
            if (q.Analysis == null && (s.AiAutoTrim || s.AiSceneChapters || s.AiSceneSplit || s.AiHorizonLevel || s.AiAutoWhiteBalance || s.AiAutoExposure))
            {
                q.Status = "AI analyzing…"; UpdateRow(q);
                // Reports are posted, so one that lands after the analysis has ended is dropped
                // rather than covering the status that followed it (such as Skipped).
                var aprog = new Progress<double>(v => { if (q.Analysis != null) return; q.Fraction = v * 0.05; q.Status = $"AI analyzing…  {v:P0}"; UpdateRow(q); });
                q.Analysis = await FrameAnalysis.AnalyzeAsync(ffmpeg, q.Input, q.Probe!.Duration.TotalSeconds, aprog, ct);
                Log($"AI: {Path.GetFileName(q.Input)} — {q.Analysis.TagsLine}");
            }
            var opts = BuildOptions(ffmpeg, q);
            opts.UseNvenc = useNvenc;
            opts.RnnoiseModelPath = rnnoisePath;
            if (string.IsNullOrEmpty(opts.OutputDir)) opts.OutputDir = Path.GetDirectoryName(q.Input)!;
            Directory.CreateDirectory(opts.OutputDir);
            // With skip on, the template's own name is kept, so an earlier output is found.
            q.Output = Converter.BuildOutputPath(opts, q.Input, q.Probe!.Fps, unique: !s.SkipIfExists);
            // A skipped file counts as complete for progress and is tallied as skipped.
            if (s.SkipIfExists && File.Exists(q.Output)) { q.Status = "Skipped (exists)"; q.Fraction = 1; tally((false, true)); Log($"Skipped (already exists): {Path.GetFileName(q.Output)}"); }
            else
            {
            var prog = new Progress<ConversionProgress>(p =>
            {
                q.Fraction = p.Fraction;
                string eta = "";
                // ETA is shown only between 3% and 100%; earlier estimates from tiny fractions are
                // too unstable. Example: 60 s at 25% gives 60 / 0.25 × 0.75 = 180 s left.
                if (p.Fraction > 0.03 && p.Fraction < 1.0)
                {
                    var elapsed = q.Timer.Elapsed;
                    var remaining = TimeSpan.FromSeconds(elapsed.TotalSeconds / p.Fraction * (1 - p.Fraction));
                    eta = $" · ETA {remaining:hh\\:mm\\:ss}";
                }
                q.Status = $"{p.Phase}  {p.Fraction:P0}{eta}"; UpdateRow(q); UpdateTotal();
            });

            Log($"── {Path.GetFileName(q.Input)} ──");
            outputs = await Converter.ConvertAsync(q.Input, q.Output, q.Probe!, opts, prog, log, ct);
            // Seam QC: if the source is normal 360 but output shows reprojection seams, flag it
            string seamNote = "";
            if (opts.ReframeMode == "off" && !ct.IsCancellationRequested)
            {
                try
                {
                    double seam = await FrameAnalysis.SeamScoreAsync(ffmpeg, outputs[0], ct);
                    // A seam score above 0.45 adds a warning to the status but does not fail the
                    // file.
                    if (seam > 0.45) seamNote = $" · ⚠ possible reprojection seams ({seam:P0})";
                }
                catch { }
            }
            // Output verification
            if (s.VerifyOutput && !ct.IsCancellationRequested)
            {
                q.Status = "Verifying…"; UpdateRow(q);
                // Checked against what was asked for: the trimmed length, and 1920×1080 for flat views.
                bool flat = opts.ReframeMode != "off";
                var v = await BatchOps.VerifyOutputAsync(ffmpeg, outputs, TimeSpan.FromSeconds(Converter.OutputSeconds(opts, q.Probe!.Duration)),
                    flat ? 1920 : opts.OutWidth, flat ? 1080 : opts.OutHeight, ct);
                q.VerifyBadge = v.Ok ? "✓" : "⚠";
                if (!v.Ok) seamNote += " · " + v.Notes;
            }
            if (s.AiQualityGuard && !ct.IsCancellationRequested)
            {
                var (ok, note) = await SmartEncode.QualityGuardAsync(ffmpeg, q.Input, q.Output, q.Probe!.Duration.TotalSeconds, 17.0, ct);
                Log("Quality guard: " + note);
                if (!ok) seamNote += " · soft";
            }
            s.RecordEncode(new EncodeRecord
            {
                Megapixels = (long)opts.OutWidth * opts.OutHeight / 1_000_000L,
                SecondsOfVideo = q.Probe!.Duration.TotalSeconds,
                Preset = opts.Preset, Crf = opts.Crf,
                Codec = opts.Codec == VideoCodec.H265 ? "h265" : "h264",
                Nvenc = opts.UseNvenc,
                EncodeSeconds = fileTimer.Elapsed.TotalSeconds
            });
            // Move originals when enabled
            if (s.MoveOriginals && !string.IsNullOrWhiteSpace(s.DoneFolder))
            {
                try
                {
                    Directory.CreateDirectory(s.DoneFolder);
                    string dest = Path.Combine(s.DoneFolder, Path.GetFileName(q.Input));
                    // A timestamp is added when the done folder already holds a file of the same
                    // name.
                    if (File.Exists(dest)) dest = Path.Combine(s.DoneFolder, Path.GetFileNameWithoutExtension(q.Input) + $"_{DateTime.Now:yyyyMMddHHmmss}" + Path.GetExtension(q.Input));
                    File.Move(q.Input, dest);
                    Log($"Original moved → {dest}");
                }
                catch (Exception ex) { Log("Move-original failed: " + ex.Message.Split('\n')[0]); }
            }

            q.Elapsed = fileTimer.Elapsed;
            q.Fraction = 1; q.Status = "Done ✓" + (string.IsNullOrEmpty(seamNote) ? "" : seamNote); tally((true, false));
            Log($"Saved → {q.Output} ({Bytes(outputs) / 1048576.0:F0} MB, {q.Elapsed:hh\\:mm\\:ss}){seamNote}");
            } // end else (not skipped)
            }
            catch (OperationCanceledException) { q.Status = "Cancelled"; throw; }
            catch (Exception ex)
            {
                q.Status = "Failed";
                q.ErrorDetail = ex.Message;
                tally((false, false));
                Log("ERROR: " + ex.Message.Split('\n')[0]);
            }
        }
        finally
        {
            q.Timer.Stop();
            UpdateRow(q);
            UpdateTotal();
            // A split conversion reports its parts' total; otherwise the output name is read.
            if (outputs.Count == 0) outputs.Add(q.Output);
            lock (reportLock)
            {
                reportRows.Add(new BatchOps.ReportRow(
                    Path.GetFileName(q.Input),
                    q.Probe == null ? "—" : Converter.FormatName(DetectedOrForced(q)),
                    q.Probe?.Duration.ToString("hh\\:mm\\:ss") ?? "—",
                    $"{(_cmbResolution.SelectedIndex == 1 ? "4K" : "8K")} {(_cmbCodec.SelectedIndex == 1 ? "H.265" : "H.264")} CRF {CurrentCrf()}" + (useNvenc ? " NVENC" : ""),
                    outputs.Any(File.Exists) ? $"{Bytes(outputs) / 1048576.0:F0} MB" : "—",
                    q.Elapsed.ToString("hh\\:mm\\:ss"),
                    q.Status,
                    (q.ErrorDetail.Split('\n').FirstOrDefault() ?? "")
                ));
            }
            // The slot is released in finally so a failure or cancel never starves the other
            // files.
            sem.Release();
        }
    }

    private void TogglePause()
    {
        if (!_converting) return;
        _paused = !_paused;
        // Pausing takes effect only for files that have not started yet.
        if (_paused) { _pauseEvent.Reset(); _btnPause.Text = "▶ Resume"; _lblStatus.Text = "Pausing after the current file…"; }
        else { _pauseEvent.Set(); _btnPause.Text = "⏸ Pause"; }
        UpdateTotal();
    }

    // ---------------------------- menu + tray ----------------------------

    private void BuildMenu()
    {
        var ms = new MenuStrip { AccessibleName = "Main menu" };
        var file = new ToolStripMenuItem("File");
        var addFiles = new ToolStripMenuItem("Add files…", null, (_, _) => AddFilesDialog()) { ShortcutKeys = Keys.Control | Keys.O };
        var addFolder = new ToolStripMenuItem("Add folder…", null, (_, _) => AddFolderDialog()) { ShortcutKeys = Keys.Control | Keys.Shift | Keys.O };
        var prefs = new ToolStripMenuItem("Preferences…", null, (_, _) => OpenPreferences());
        var report = new ToolStripMenuItem("Export conversion report…", null, (_, _) => ExportReport());
        var exit = new ToolStripMenuItem("Exit", null, (_, _) => Close());
        file.DropDownItems.AddRange(new ToolStripItem[] { addFiles, addFolder, new ToolStripSeparator(), prefs, report, new ToolStripSeparator(), exit });

        var queue = new ToolStripMenuItem("Queue");
        var pauseToggle = new ToolStripMenuItem("Pause / resume", null, (_, _) => TogglePause());
        var retry = new ToolStripMenuItem("Retry failed", null, async (_, _) => await RetryFailedAsync());
        var clear = new ToolStripMenuItem("Clear finished", null, (_, _) => ClearFinished());
        queue.DropDownItems.AddRange(new ToolStripItem[] { pauseToggle, retry, clear });

        var helpMenu = new ToolStripMenuItem("Help");
        var checkUpdates = new ToolStripMenuItem("Check for updates…");
        // Update dialogs from the menu get no owner, so they do not mark the status bar.
        checkUpdates.Click += (_, _) => { using var dlg = new AboutForm(autoCheck: true, _theme, null); dlg.ShowDialog(this); };
        var about = new ToolStripMenuItem("About Max2Studio…");
        about.Click += (_, _) => { using var dlg = new AboutForm(autoCheck: false, _theme, null); dlg.ShowDialog(this); };
        helpMenu.DropDownItems.Add(checkUpdates);
        helpMenu.DropDownItems.Add(new ToolStripSeparator());
        helpMenu.DropDownItems.Add(about);
        ms.Items.Add(file); ms.Items.Add(queue); ms.Items.Add(helpMenu);
        ms.Dock = DockStyle.Top;
        Controls.Add(ms);
    }

    private void OpenPreferences()
    {
        SaveControlsToSettings();
        using var dlg = new SettingsForm(_settings, _theme, CaptureCurrentPreset);
        var result = dlg.ShowDialog(this);
        // Presets are added and deleted in the dialog straight away, so the list follows it even
        // after Cancel.
        RefreshPresetProfiles();
        if (result == DialogResult.OK)
        {
            _settings.Save();
            LoadSettingsToControls();
            ApplyTheme();
            StartWatchFolder();
            UpdateWatchLabel();
            Log("Preferences saved.");
        }
    }

    private void ExportReport()
    {
        if (_lastReport.Count == 0) { MessageBox.Show(this, "No conversion report yet — convert something first.", "Report", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using var dlg = new SaveFileDialog
        {
            Filter = "HTML report (*.html)|*.html|CSV (*.csv)|*.csv",
            FileName = $"Max2Studio-report-{DateTime.Now:yyyyMMdd-HHmm}",
            Title = "Export conversion report"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var asmVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        var ver = asmVer == null ? "?" : $"{asmVer.Major}.{asmVer.Minor}.{asmVer.Build}";
        // The file type follows the chosen extension; anything but .csv becomes HTML.
        if (dlg.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) BatchOps.ExportCsv(dlg.FileName, _lastReport);
        else BatchOps.ExportHtml(dlg.FileName, _lastReport, ver);
        Log("Report exported → " + dlg.FileName);
        BatchOps.OpenWithShell(dlg.FileName);
    }

    private void BuildStatusStrip()
    {
        _statusStrip = new StatusStrip { AccessibleName = "Status bar" };
        _stEngine = new ToolStripStatusLabel("Engine: …");
        _stModels = new ToolStripStatusLabel("AI models: …");
        _stThroughput = new ToolStripStatusLabel("");
        _stVersion = new ToolStripStatusLabel("");
        _stUpdate = new ToolStripStatusLabel("");
        var asmVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        _stVersion.Text = $"v{asmVer?.Major}.{asmVer?.Minor}.{asmVer?.Build}";
        _statusStrip.Items.Add(_stEngine);
        _statusStrip.Items.Add(new ToolStripSeparator());
        _statusStrip.Items.Add(_stModels);
        _statusStrip.Items.Add(new ToolStripSeparator());
        _statusStrip.Items.Add(_stThroughput);
        _statusStrip.Items.Add(new ToolStripStatusLabel { Spring = true });
        _statusStrip.Items.Add(_stUpdate);
        _statusStrip.Items.Add(_stVersion);
        Controls.Add(_statusStrip);
    }

    private void UpdateEngineStatus()
    {
        try
        {
            bool ready = File.Exists(ToolPaths.FfmpegPath) && File.Exists(ToolPaths.VersionFile);
            _stEngine.Text = ready ? "● Engine: ready" : "○ Engine: downloads on first run";
            _stEngine.ForeColor = ready ? _theme.Good : _theme.Warn;
        }
        catch { }
        try
        {
            var dir = Path.Combine(ToolPaths.AppDataDir, "models");
            int n = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.onnx").Length : 0;
            _stModels.Text = n > 0 ? $"AI models: {n} cached" : "AI models: on demand";
        }
        catch { }
    }

    // ---------------------------- orchestration ----------------------------

    private ConvertOptions BuildOptions(string ffmpeg, QueueItem q)
    {
        var s = _settings;
        // Unlike DetectedOrForced, Auto stays Auto here so the converter decides.
        InputFormat fmt = _cmbFormat.SelectedIndex switch
        {
            1 => InputFormat.Eac360,
            2 => InputFormat.DualFisheye,
            3 => InputFormat.EquirectPassthrough,
            _ => InputFormat.Auto
        };
        var opts = new ConvertOptions
        {
            Format = fmt,
            OutWidth = _cmbResolution.SelectedIndex == 1 ? 3840 : 7680,
            OutHeight = _cmbResolution.SelectedIndex == 1 ? 1920 : 3840,
            Codec = _cmbCodec.SelectedIndex == 1 ? VideoCodec.H265 : VideoCodec.H264,
            Crf = CurrentCrf(),
            Preset = _cmbPreset.SelectedItem?.ToString() ?? "fast",
            InjectMetadata = _chkMetadata.Checked,
            OutputDir = _txtOutput.Text.Trim(),
            FfmpegPath = ffmpeg,
            AiDenoise = _chkAiDenoise.Checked,
            AiDetailEnhance = _chkAiDetail.Checked,
            AiInterpolate = _cmbAiInterp.SelectedIndex == 1 ? 2 : _cmbAiInterp.SelectedIndex == 2 ? 4 : 1,
            TrimStartSec = q.TrimStartSec,
            TrimEndSec = q.TrimEndSec,
            AudioMode = s.AudioMode,
            AudioBoostDb = s.AudioBoostDb,
            Container = s.Container,
            CustomFilter = s.CustomFilter,
            YawDeg = s.YawDeg,
            PitchDeg = s.PitchDeg,
            RollDeg = s.RollDeg,
            NadirPatch = s.NadirPatch,
            NadirImagePath = s.NadirImage,
            ReframeMode = s.ReframeMode,
            FlatYawStart = s.FlatYawStart,
            FlatYawEnd = s.FlatYawEnd,
            EncoderChoice = s.EncoderChoice,
            FilenameTemplate = s.FilenameTemplate,
            AiAutoExposure = s.AiAutoExposure,
            QualityGuard = s.AiQualityGuard
        };
        // Apply AI content analysis (when run) into the encode itself: scene chapters/split, trim merge, horizon level.
        if (q.Analysis != null)
        {
            var ar = q.Analysis;
            if (s.AiSceneChapters && ar.SceneCutsSec.Count > 0) opts.ChaptersSec = new List<double>(ar.SceneCutsSec);
            if (s.AiSceneSplit && ar.SceneCutsSec.Count > 0) { opts.SceneSplit = true; opts.ChaptersSec = new List<double>(ar.SceneCutsSec); }
            // Horizon correction applies only between 0.5° and 45°; smaller is noise, larger is
            // treated as a bad estimate.
            if (s.AiHorizonLevel && Math.Abs(ar.HorizonPitchCorrDeg) > 0.5 && Math.Abs(ar.HorizonPitchCorrDeg) < 45) opts.HorizonPitchCorr = ar.HorizonPitchCorrDeg;
            // White balance gains are cloned so the stored analysis is not changed by the encode.
            if (s.AiAutoWhiteBalance) opts.AwbGains = (double[])ar.AwbGains.Clone();
            if (s.AiAutoTrim)
            {
                // Black lead-in or tail shorter than 0.6 s is ignored; a manual trim start later
                // than the black head is kept.
                if (ar.BlackHeadSec >= 0.6) opts.TrimStartSec = Math.Max(opts.TrimStartSec, ar.BlackHeadSec);
                // This replaces any manual end trim. Example: 120 s clip with 2 s black tail ends
                // at 118 s.
                if (ar.BlackTailSec >= 0.6 && q.Probe != null) opts.TrimEndSec = q.Probe.Duration.TotalSeconds - ar.BlackTailSec;
            }
        }
        return opts;
    }
}
