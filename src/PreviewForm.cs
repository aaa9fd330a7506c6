/*
 * A modal dialog for one source file. It shows the probe details and a cached thumbnail and lets
 * the user edit a per-file trim range. It can also run frame analysis, which may offer to fill the
 * trim from detected black footage. The caller reads TrimStartSec and TrimEndSec after the dialog
 * closes with OK, and reads Report for the last successful analysis. The thumbnail loads
 * asynchronously on Load, and its Image is disposed on close.
 */
namespace Max2Studio;

public sealed class PreviewForm : Form
{
    private readonly string _file;
    private readonly string _ffmpeg;
    private readonly ProbeInfo _probe;
    /// <summary>
    /// Stays null until an analysis completes; a failed run leaves the previous report in place.
    /// </summary>
    private ContentReport? _report;

    private PictureBox _pic = null!;
    private TextBox _txtDetails = null!;
    private TextBox _txtAnalysis = null!;
    private NumericUpDown _numStart = null!, _numEnd = null!;
    private Button _btnAnalyze = null!;
    private Label _lblTags = null!;

    public double TrimStartSec { get; private set; }
    /// <summary>
    /// Zero means the trim runs to the end of the file, matching the rule checked when Apply is
    /// pressed.
    /// </summary>
    public double TrimEndSec { get; private set; }
    public ContentReport? Report => _report;

    public PreviewForm(string file, string ffmpeg, ProbeInfo probe, double trimStart, double trimEnd, UiTheme t)
    {
        _file = file; _ffmpeg = ffmpeg; _probe = probe;
        TrimStartSec = trimStart; TrimEndSec = trimEnd;
        Text = "Preview — " + Path.GetFileName(file);
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(760, 620);
        MinimizeBox = false; MaximizeBox = false;

        _pic = new PictureBox { Location = new Point(16, 14), Size = new Size(352, 198), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };

        _txtDetails = new TextBox
        {
            Location = new Point(384, 14), Size = new Size(340, 198), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 9f),
            Text = $"File:      {Path.GetFileName(file)}\r\n" +
                   $"Folder:    {Path.GetDirectoryName(file)}\r\n" +
                   $"Size:      {new FileInfo(file).Length / 1048576.0:F1} MB\r\n" +
                   $"Format:    {Converter.FormatName(probe.DetectedFormat)}\r\n" +
                   $"Video:     {probe.Width}×{probe.Height} {probe.VideoCodecName}\r\n" +
                   $"Streams:   {probe.VideoStreams} video / {probe.AudioStreams} audio\r\n" +
                   $"Frame rate:{probe.Fps:F2} fps\r\n" +
                   $"Duration:  {probe.Duration:hh\\:mm\\:ss}"
        };

        var trimLabel = new Label { Text = "Trim this file (seconds) — applied to this file only:", Location = new Point(16, 224), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        var startLbl = new Label { Text = "Start:", Location = new Point(16, 252), AutoSize = true };
        // The start maximum leaves at least one second of the clip: a 90 s file allows a start of
        // up to 89.0, and clips shorter than a second get a maximum of 0.
        _numStart = new NumericUpDown { Location = new Point(70, 248), Width = 90, DecimalPlaces = 1, Minimum = 0, Maximum = (decimal)Math.Max(0, probe.Duration.TotalSeconds - 1), Value = (decimal)Math.Min(trimStart, probe.Duration.TotalSeconds), AccessibleName = "Trim start in seconds" };
        var endLbl = new Label { Text = "End (0 = to end):", Location = new Point(180, 252), AutoSize = true };
        // The end may reach the full duration; 0 means to the end.
        _numEnd = new NumericUpDown { Location = new Point(280, 248), Width = 90, DecimalPlaces = 1, Minimum = 0, Maximum = (decimal)probe.Duration.TotalSeconds, Value = (decimal)Math.Min(trimEnd, probe.Duration.TotalSeconds), AccessibleName = "Trim end in seconds" };
        var trimHint = new Label { Text = "Tip: use AI Analyze — auto-trim finds black head/tail for you.", Location = new Point(390, 250), AutoSize = true, Font = new Font("Segoe UI", 8f, FontStyle.Italic), Tag = "muted" };

        _btnAnalyze = new Button { Text = "✨ AI Analyze this file", Location = new Point(16, 288), Size = new Size(220, 36), Tag = "accent", Cursor = Cursors.Hand, AccessibleName = "Run AI content analysis on this file" };
        // The async lambda lets the analysis run without blocking the UI thread.
        _btnAnalyze.Click += async (_, _) => await RunAnalysisAsync();
        _lblTags = new Label { Text = "Tags: —", Location = new Point(250, 296), AutoSize = true, MaximumSize = new Size(470, 0), Font = new Font("Segoe UI", 9f, FontStyle.Italic), Tag = "muted" };

        var analysisLabel = new Label { Text = "AI analysis", Location = new Point(16, 332), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        _txtAnalysis = new TextBox
        {
            Location = new Point(16, 354), Size = new Size(708, 150), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 9f), Text = "Press “AI Analyze this file” to sample the footage and get content-aware recommendations (quality, denoise, trim, horizon…)."
        };

        var btnApply = new Button { Text = "Apply trim", Location = new Point(548, 524), Size = new Size(100, 34), Tag = "accent", Cursor = Cursors.Hand, DialogResult = DialogResult.OK };
        var btnClose = new Button { Text = "Close", Location = new Point(656, 524), Size = new Size(80, 34), Cursor = Cursors.Hand, DialogResult = DialogResult.Cancel };
        btnApply.Click += (_, _) =>
        {
            // The fields are copied before validation, so the properties hold whatever was entered
            // even when the check below rejects it.
            TrimStartSec = (double)_numStart.Value;
            TrimEndSec = (double)_numEnd.Value;
            // A start of 10 with an end of 5 is rejected, while an end of 0 always passes.
            if (TrimEndSec > 0 && TrimEndSec <= TrimStartSec)
            {
                MessageBox.Show(this, "End must be after start (or 0 for “to end”).", "Trim", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Resetting DialogResult cancels the close that the button's OK result would
                // otherwise trigger, leaving the dialog open for correction.
                DialogResult = DialogResult.None;
            }
        };

        Controls.AddRange(new Control[] { _pic, _txtDetails, trimLabel, startLbl, _numStart, endLbl, _numEnd, trimHint, _btnAnalyze, _lblTags, analysisLabel, _txtAnalysis, btnApply, btnClose });
        // Enter applies the trim and Esc closes with Cancel.
        AcceptButton = btnApply; CancelButton = btnClose;
        Themes.Apply(this, t);
        // The thumbnail is fetched after the form loads, so the dialog appears before ffmpeg has
        // produced the poster image.
        Load += async (_, _) => await LoadThumbnailAsync();
        // Image.FromFile keeps the JPG open until the image is disposed, so it is released here.
        FormClosed += (_, _) => _pic.Image?.Dispose();
    }

    private async Task LoadThumbnailAsync()
    {
        try
        {
            string thumbDir = Path.Combine(ToolPaths.AppDataDir, "thumbs");
            string jpg = await ThumbCache.GetAsync(_ffmpeg, _file, _probe.Duration.TotalSeconds, thumbDir);
            // GetAsync returns the expected path even when generation produced no file, so
            // existence is checked before loading.
            if (File.Exists(jpg))
            {
                _pic.Image = Image.FromFile(jpg);
            }
        }
        catch { /* thumbnail is cosmetic */ }
    }

    private async Task RunAnalysisAsync()
    {
        // Disabling the button stops a second analysis from overlapping the first until the
        // finally block re-enables it.
        _btnAnalyze.Enabled = false;
        _txtAnalysis.Text = "Analyzing — sampling frames…";
        try
        {
            // Progress is discarded and the run cannot be cancelled; only the final report is
            // used.
            var p = new Progress<double>(_ => { });
            var report = await FrameAnalysis.AnalyzeAsync(_ffmpeg, _file, _probe.Duration.TotalSeconds, p, CancellationToken.None);
            _report = report;
            _txtAnalysis.Text = _report.Summary;
            _lblTags.Text = "Tags: " + _report.TagsLine;

            // Offers auto-trim only when at least 0.6 s of black is found at either end.
            if (_report.BlackHeadSec >= 0.6 || _report.BlackTailSec >= 0.6)
            {
                var ask = MessageBox.Show(
                    this,
                    $"Found black footage: {_report.BlackHeadSec:F1}s at the start, {_report.BlackTailSec:F1}s at the end.\r\n\r\nApply auto-trim to this file?",
                    "AI auto-trim", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (ask == DialogResult.Yes)
                {
                    // The head length is clamped to the control's maximum so the assignment stays
                    // in range. For a 30 s clip with 0.8 s of black head, the start becomes 0.8.
                    _numStart.Value = (decimal)Math.Min(_report.BlackHeadSec, (double)_numStart.Maximum);
                    // The end is the duration minus the black tail: 30 s with a 1.5 s tail gives
                    // 28.5. With no tail it gives the full duration, which means to the end.
                    _numEnd.Value = (decimal)Math.Max(0, _probe.Duration.TotalSeconds - _report.BlackTailSec);
                }
            }
        }
        catch (Exception ex)
        {
            // Only the first line of the message is shown, to keep multi-line errors short.
            _txtAnalysis.Text = "Analysis failed: " + ex.Message.Split('\n')[0];
        }
        finally { _btnAnalyze.Enabled = true; }
    }
}
