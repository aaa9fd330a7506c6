/*
 * Drives MainForm, SettingsForm and PreviewForm on a real display by calling their private
 * handlers and reading their private fields through Media.Field and Media.Call, much as a user
 * would. Each test writes settings.json before it builds the form, which then starts from those
 * settings. Long conversions are awaited by pumping the message loop rather than by blocking. Most
 * batch tests install a small script as the engine that hands on to the system ffmpeg, so real
 * encodes run. The tests share the "app" collection because they all use the same app-data and
 * tools folders.
 */
using System.Collections;
using System.Drawing;

namespace Max2Studio.Tests;

/// <summary>The windows, driven as a user would through their own handlers (Xvfb).</summary>
[Collection("app")]
public class MainFormTests
{
    private static MainForm Open(string settingsJson)
    {
        // The settings file must exist before the constructor runs, because the asserts expect the
        // form to start from it.
        Directory.CreateDirectory(ToolPaths.AppDataDir);
        File.WriteAllText(Path.Combine(ToolPaths.AppDataDir, "settings.json"), settingsJson);
        var form = new MainForm();
        form.Show();
        Application.DoEvents();
        return form;
    }

    /// <summary>
    /// Pumps the Windows Forms message loop while it waits, so that continuations the task posts
    /// back to this thread can run; blocking on the task here could hang. GetResult rethrows any
    /// exception the task ended with.
    /// </summary>
    private static void Pump(Task task, int seconds)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!task.IsCompleted && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(task.IsCompleted, "timed out");
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Reads a public instance field by reflection, so a queue item's type need not be visible to
    /// the tests.
    /// </summary>
    private static object? Get(object item, string field) => item.GetType().GetField(field)!.GetValue(item);

    private static void Set(object item, string field, object value) => item.GetType().GetField(field)!.SetValue(item, value);

    /// <summary>The video engine as the first-run download leaves it, handing on to Debian's ffmpeg.</summary>
    private static void InstallEngine()
    {
        Directory.CreateDirectory(ToolPaths.ToolsDir);
        // The script passes all its arguments on to /usr/bin/ffmpeg. chmod makes it runnable, and
        // the version file marks the engine as installed.
        File.WriteAllText(ToolPaths.FfmpegPath, "#!/bin/sh\nexec /usr/bin/ffmpeg \"$@\"\n");
        Media.Run("chmod", $"+x \"{ToolPaths.FfmpegPath}\"");
        File.WriteAllText(Path.Combine(ToolPaths.ToolsDir, "ffmpeg.version.txt"), "test");
    }

    /// <summary>
    /// The braces are doubled so they appear in the JSON as single braces. more must begin with a
    /// comma, because it is appended after the last property.
    /// </summary>
    private static string Batch(string outDir, string more = "") =>
        $"{{\"OutputDir\":\"{outDir}\",\"ResolutionIndex\":1,\"PresetIndex\":0,\"OpenFolder\":false,\"Notifications\":false{more}}}";

    /// <summary>
    /// Like Pump, but for a condition: it rechecks done after each pass of the message loop and
    /// fails with "timed out" when the time runs out.
    /// </summary>
    private static void Until(Func<bool> done, int seconds)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!done() && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(done(), "timed out");
    }

    private static double Seconds(string file) =>
        double.Parse(Media.Ffprobe(file, "format=duration").Trim().Substring(9), System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public void StartsThemedWithMenuStatusAndSavedSettings()
    {
        // With no tools folder, the status strip has to show the not-yet-downloaded engine text.
        if (Directory.Exists(ToolPaths.ToolsDir)) Directory.Delete(ToolPaths.ToolsDir, true);
        using var form = Open("{\"Theme\":\"light\",\"OutputDir\":\"/videos/out\",\"RecentOutputDirs\":[\"/videos/old\"],\"CodecIndex\":1}");
        Assert.Equal(Themes.Light.Bg, form.BackColor);
        Assert.Contains("v1.1.0", form.Text);
        var menu = form.Controls.OfType<MenuStrip>().Single();
        Assert.Equal(new[] { "File", "Queue", "Help" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
        var status = form.Controls.OfType<StatusStrip>().Single();
        Assert.Equal("○ Engine: downloads on first run", status.Items[0].Text);
        Assert.Equal("/videos/out", Media.Field<TextBox>(form, "_txtOutput").Text);
        Assert.Equal(1, Media.Field<ComboBox>(form, "_cmbCodec").SelectedIndex);
        // CONVERT lies in front of the status label and the buttons beside it, so a click on its centre reaches it
        var convert = Media.Field<Button>(form, "_btnConvert");
        // GetChildAtPoint returns the topmost child, so this fails if another control is drawn
        // over the button's centre.
        Assert.Same(convert, convert.Parent.GetChildAtPoint(new Point(convert.Left + convert.Width / 2, convert.Top + convert.Height / 2)));
        form.Close();
    }

    [Fact]
    public void QueueAddsSearchesSortsReordersRemovesAndClears()
    {
        string dir = Media.NewDir("queue");
        // Only the three video copies should be queued: notes.txt is skipped, and a.mp4, passed
        // both inside dir and on its own, is queued once, which gives a count of 3.
        foreach (var n in new[] { "b.360", "a.mp4", "c.mov" }) File.Copy(Media.Equirect, Path.Combine(dir, n));
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "");
        using var form = Open("{}");
        var queue = Media.Field<IList>(form, "_queue");
        var lv = Media.Field<ListView>(form, "_lv");
        string[] Names() => queue.Cast<object>().Select(q => Path.GetFileName((string)Get(q, "Input")!)).ToArray();

        Media.Call(form, "AddPaths", new object[] { new[] { dir, Path.Combine(dir, "a.mp4") } });
        Assert.Equal(3, queue.Count);
        Assert.True(lv.Visible);

        // The search filters only the ListView rows; the queue still holds all three items, which
        // later asserts rely on.
        Media.Field<TextBox>(form, "_txtSearch").Text = "a.m";
        Assert.Equal(new[] { "a.mp4" }, lv.Items.Cast<ListViewItem>().Select(i => i.Text));
        Media.Field<TextBox>(form, "_txtSearch").Text = "";

        // Clicking column 0 sorts the queue itself by name, ascending here: a, b, c.
        Media.Call(form, "Lv_ColumnClick", lv, new ColumnClickEventArgs(0));
        Assert.Equal(new[] { "a.mp4", "b.360", "c.mov" }, Names());
        lv.Items[0].Selected = true;
        // A delta of +1 moves the selected a.mp4 down one place, giving b, a, c.
        Media.Call(form, "MoveSelected", 1);
        Assert.Equal(new[] { "b.360", "a.mp4", "c.mov" }, Names());

        // The status has to match "Done ✓" exactly for ClearFinished to remove the item.
        Set(queue[0]!, "Status", "Done ✓");
        Media.Call(form, "ClearFinished");
        Assert.Equal(new[] { "a.mp4", "c.mov" }, Names());
        // After clearing, the rows are a.mp4 and c.mov, so row 1 is c.mov.
        lv.Items[1].Selected = true;
        Media.Call(form, "RemoveSelected");
        Assert.Equal(new[] { "a.mp4" }, Names());
        form.Close();
    }

    [Fact]
    public void ThumbnailsAreCachedPerFileVersion()
    {
        string file = Path.Combine(Media.NewDir("thumb"), "t.mp4");
        File.Copy(Media.Equirect, file);
        string thumbs = Media.NewDir("thumbs");
        string jpg = ThumbCache.GetAsync(Media.Ffmpeg, file, 2, thumbs).GetAwaiter().GetResult();
        // The cached thumbnail is 1024 pixels wide, whatever size the source is.
        using (var img = Image.FromFile(jpg)) Assert.Equal(1024, img.Width);
        string key = ThumbCache.Key(file);
        // Appending one byte changes the file, and the key has to change with it, so a stale
        // thumbnail is not reused.
        File.AppendAllText(file, "x");
        Assert.NotEqual(key, ThumbCache.Key(file));
    }

    [Fact]
    public void ConvertRunsTheBatch_SceneSplitVerifyMoveOriginalsReport()
    {
        InstallEngine();
        string src = Path.Combine(Media.NewDir("batch-src"), "trip.mp4");
        File.Copy(AnalysisTests.Scenes, src);
        string broken = Path.Combine(Path.GetDirectoryName(src)!, "broken.mp4");
        File.WriteAllText(broken, "not a video");
        string outDir = Media.NewDir("batch-out"), done = Media.NewDir("batch-done");
        // Scene splitting, moving the originals to done, and a deliberately unreadable second file
        // give one success and one failure in the same batch.
        using var form = Open(Batch(outDir, $",\"AiSceneSplit\":true,\"MoveOriginals\":true,\"DoneFolder\":\"{done}\""));
        Media.Call(form, "AddPaths", new object[] { new[] { src, broken } });

        Pump((Task)Media.Call(form, "RunConversionAsync")!, 120);

        var item = Media.Field<IList>(form, "_queue")[0]!;
        Assert.StartsWith("Done ✓", (string)Get(item, "Status")!);
        Assert.Equal("✓", Get(item, "VerifyBadge"));
        // The scene clip splits into three parts, named from the input name, the resolution suffix
        // and a three-digit part index.
        Assert.Equal(new[] { "trip_4K_360_part000.mp4", "trip_4K_360_part001.mp4", "trip_4K_360_part002.mp4" },
            Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Contains("projection=equirectangular", Media.Run("/usr/bin/ffprobe", $"-v error -show_streams \"{Path.Combine(outDir, "trip_4K_360_part001.mp4")}\""));
        Assert.True(File.Exists(Path.Combine(done, "trip.mp4")));
        // the parts' total size in the log and the report
        string mb = $"{Directory.GetFiles(outDir).Sum(f => new FileInfo(f).Length) / 1048576.0:F0} MB";
        Assert.NotEqual("0 MB", mb);
        var report = Media.Field<List<BatchOps.ReportRow>>(form, "_lastReport");
        Assert.Equal(mb, report.Single(r => r.File == "trip.mp4").Size);
        string log = Media.Field<TextBox>(form, "_txtLog").Text;
        Assert.Contains($"trip_4K_360.mp4 ({mb},", log);
        // broken.mp4 counts as failed, not skipped, in the final summary.
        Assert.Contains("Finished — 1 converted, 0 skipped, 1 failed", log);
        // a rebuilt list keeps the verify mark, and hovering the failed row shows why
        Media.Call(form, "AddPaths", new object[] { new[] { Media.Equirect } });
        var lv = Media.Field<ListView>(form, "_lv");
        // Column 3 shows the status followed by the verify badge, so the mark survives the
        // rebuild.
        Assert.Equal(Get(item, "Status") + " ✓", lv.Items[0].SubItems[3].Text);
        Assert.True(lv.ShowItemToolTips);
        Assert.StartsWith("No video stream found", lv.Items[1].ToolTipText);
        form.Close();
    }

    [Fact]
    public void PreferencesPresetsAndThemeToggle()
    {
        using var form = Open("{}");
        var settings = Media.Field<AppSettings>(form, "_settings");
        string json = Path.Combine(ToolPaths.AppDataDir, "settings.json");
        // File → Preferences is modal: a timer works the dialog once it is up
        void InPreferences(Action<SettingsForm, TabControl> work)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            Exception? failed = null;
            timer.Tick += (_, _) =>
            {
                var prefs = Application.OpenForms.OfType<SettingsForm>().FirstOrDefault();
                if (prefs == null || !prefs.Visible) return;
                timer.Stop();
                try { work(prefs, prefs.Controls.OfType<TabControl>().Single()); }
                catch (Exception ex) { failed = ex; prefs.Close(); }
            };
            timer.Start();
            Media.Call(form, "OpenPreferences");
            timer.Dispose();
            if (failed != null) throw failed;
        }
        // Returns the dialog button with this text after checking that nothing covers its centre,
        // so a real click would reach it.
        Button Pressable(SettingsForm prefs, string text)
        {
            var b = prefs.Controls.OfType<Button>().Single(x => x.Text == text);
            Assert.Same(b, prefs.GetChildAtPoint(new Point(b.Left + b.Width / 2, b.Top + b.Height / 2)));
            return b;
        }

        // a preset deleted in the dialog is gone from the main window's list even after Cancel
        string before = File.ReadAllText(json);
        InPreferences((prefs, tabs) =>
        {
            Assert.Equal(new[] { "General", "Video", "Audio", "AI", "Batch", "Presets" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
            tabs.SelectedIndex = 5;
            tabs.TabPages[5].Controls.OfType<ListBox>().Single().SelectedIndex = 0;
            tabs.TabPages[5].Controls.OfType<Button>().Single(b => b.Text == "Delete selected").PerformClick();
            Pressable(prefs, "Cancel").PerformClick();
        });
        // Cancel must leave settings.json byte for byte as it was before the dialog opened.
        Assert.Equal(before, File.ReadAllText(json));
        var presetBox = Media.Field<ComboBox>(form, "_cmbPresetProfile");
        // Item 0 is a placeholder, so the presets start at index 1, and index 2 is the HEVC
        // archive preset.
        Assert.Equal(new[] { "(choose a preset…)", "Draft 4K — fast preview", "Archive HEVC 8K" }, presetBox.Items.Cast<string>());
        presetBox.SelectedIndex = 2;
        Assert.Contains("Preset “Archive HEVC 8K” applied.", Media.Field<TextBox>(form, "_txtLog").Text);
        // Applying that preset sets the codec combo to index 1 and the quality slider to 80.
        Assert.Equal(1, Media.Field<ComboBox>(form, "_cmbCodec").SelectedIndex);
        Assert.Equal(80, Media.Field<TrackBar>(form, "_trkQuality").Value);

        InPreferences((prefs, tabs) =>
        {
            tabs.TabPages[1].Controls.OfType<ComboBox>().Single(c => c.AccessibleName == "Container").SelectedIndex = 1;
            Pressable(prefs, "Save").PerformClick();
        });
        // Container index 1 is saved as "mkv"; AppSettings.Load reads it back from disk to prove
        // Save wrote it.
        Assert.Equal("mkv", AppSettings.Load().Container);

        // a preset carries its container
        settings.Presets.Add(new EncodePreset { Name = "MOV", Container = "mov" });
        Media.Call(form, "RefreshPresetProfiles");
        // The new preset is appended after the placeholder and the two existing presets, so it is
        // at index 3.
        presetBox.SelectedIndex = 3;
        Assert.Equal("mov", settings.Container);

        Media.Field<Button>(form, "_btnTheme").PerformClick();
        // The form opened with empty settings, so one press turns it light, and the choice is
        // written to disk.
        Assert.Equal(Themes.Light.Bg, form.BackColor);
        Assert.Equal("light", AppSettings.Load().Theme);
        form.Close();
    }

    [Fact]
    public void QueueRunsInListOrder_ProbedFilesStayQueued_PauseHoldsTheRest()
    {
        InstallEngine();
        string dir = Media.NewDir("order"), outDir = Media.NewDir("order-out");
        var files = new[] { "a.mp4", "b.mp4", "c.mp4" }.Select(n => Path.Combine(dir, n)).ToArray();
        foreach (var f in files) File.Copy(Media.Equirect, f);
        using var form = Open(Batch(outDir));
        Media.Call(form, "AddPaths", new object[] { files });
        var queue = Media.Field<IList>(form, "_queue");
        var lv = Media.Field<ListView>(form, "_lv");
        lv.Items[2].Selected = true;
        // Two moves of -1 take the last item, c.mp4, to the top, so the order becomes c, a, b.
        Media.Call(form, "MoveSelected", -1);
        Media.Call(form, "MoveSelected", -1);
        object c = queue[0]!, a = queue[1]!, b = queue[2]!;
        Assert.EndsWith("c.mp4", (string)Get(c, "Input")!);

        // Predict output size probes the file; it stays Queued, and the trim set in its preview applies
        Pump((Task)Media.Call(form, "PredictSizeAsync", c)!, 60);
        Assert.Equal("Queued", Get(c, "Status"));
        Set(c, "TrimStartSec", 0.5);
        Set(c, "TrimEndSec", 1.5);

        var run = (Task)Media.Call(form, "RunConversionAsync")!;
        // Pause is pressed only once c has left Queued, so c is already running and finishes,
        // while the items behind it must wait.
        Until(() => (string)Get(c, "Status")! != "Queued", 60);
        Media.Call(form, "TogglePause");
        Until(() => ((string)Get(c, "Status")!).StartsWith("Done"), 60);
        var paused = DateTime.Now.AddSeconds(2);
        // Waits two seconds with the loop pumping, so that a paused batch has a chance to wrongly
        // start a or b.
        Until(() => DateTime.Now > paused, 5);
        Assert.Equal(("Queued", "Queued"), (Get(a, "Status"), Get(b, "Status")));
        Media.Call(form, "TogglePause");
        Pump(run, 120);

        string log = Media.Field<TextBox>(form, "_txtLog").Text;
        // The log headers must appear in the queue order c, a, b, not in the order the files were
        // added.
        Assert.True(log.IndexOf("── c.mp4 ──") < log.IndexOf("── a.mp4 ──") && log.IndexOf("── a.mp4 ──") < log.IndexOf("── b.mp4 ──"), log);
        // The 0.5 to 1.5 second trim gives about one second of output; the range allows for where
        // the encoder can cut.
        Assert.InRange(Seconds(Path.Combine(outDir, "c_4K_360.mp4")), 0.9, 1.2);
        Assert.Contains("All done — 3 file(s) converted", log);
        form.Close();
    }

    [Fact]
    public void SkipIfExistsFindsTheTemplatesName()
    {
        InstallEngine();
        string src = Path.Combine(Media.NewDir("skip"), "clip.mp4"), outDir = Media.NewDir("skip-out");
        File.Copy(Media.Equirect, src);
        // With this template, the 25 fps clip's output is clip_25fps.mp4.
        using var form = Open(Batch(outDir, ",\"SkipIfExists\":true,\"FilenameTemplate\":\"{name}_{fps}fps\""));
        void Convert()
        {
            // Clearing the finished item first lets the same source be queued again.
            Media.Call(form, "ClearFinished");
            Media.Call(form, "AddPaths", new object[] { new[] { src } });
            Pump((Task)Media.Call(form, "RunConversionAsync")!, 120);
        }
        Convert();
        Convert();
        // The second run finds the file the template would produce and skips it instead of
        // encoding it again.
        Assert.Equal("Skipped (exists)", Get(Media.Field<IList>(form, "_queue")[0]!, "Status"));
        Assert.Contains("Skipped (already exists): clip_25fps.mp4", Media.Field<TextBox>(form, "_txtLog").Text);
        Assert.Equal(new[] { "clip_25fps.mp4" }, Directory.GetFiles(outDir).Select(Path.GetFileName));
        Media.Field<AppSettings>(form, "_settings").SkipIfExists = false;
        Convert();
        // With skipping off, the existing name gets a " (2)" suffix instead of being overwritten.
        Assert.True(File.Exists(Path.Combine(outDir, "clip_25fps (2).mp4")));
        form.Close();
    }

    [Fact]
    public void VerificationChecksWhatWasAskedFor_TrimmedFlatAndDirector()
    {
        InstallEngine();
        string src = Path.Combine(Media.NewDir("verify"), "v.mp4"), outDir = Media.NewDir("verify-out");
        File.Copy(AnalysisTests.Scenes, src);
        using var form = Open(Batch(outDir, ",\"ReframeMode\":\"flat\""));
        Media.Call(form, "AddPaths", new object[] { new[] { src } });
        var item = Media.Field<IList>(form, "_queue")[0]!;
        // Trimming from 1 s to 5 s means the check has to expect the trimmed length, not the
        // source's full length.
        Set(item, "TrimStartSec", 1.0);
        Set(item, "TrimEndSec", 5.0);
        Pump((Task)Media.Call(form, "RunConversionAsync")!, 120);
        Assert.Equal(("Done ✓", "✓"), (Get(item, "Status"), Get(item, "VerifyBadge")));

        // Switches to reframe option 2 and sets the item back to Queued, since only Queued items
        // are converted.
        Media.Field<ComboBox>(form, "_cmbReframe").SelectedIndex = 2;
        Set(item, "Status", "Queued");
        Pump((Task)Media.Call(form, "RunConversionAsync")!, 120);
        Assert.Equal(("Done ✓", "✓"), (Get(item, "Status"), Get(item, "VerifyBadge")));
        form.Close();
    }

    [Fact]
    public void WatchFolderConvertsEachArrivalOnce()
    {
        InstallEngine();
        string dir = Media.NewDir("watched");
        // No OutputDir is set, so the outputs land beside their inputs, inside the watched folder.
        using var form = Open($"{{\"ResolutionIndex\":1,\"PresetIndex\":0,\"OpenFolder\":false,\"Notifications\":false,\"WatchFolderEnabled\":true,\"WatchFolder\":\"{dir}\"}}");
        var queue = Media.Field<IList>(form, "_queue");
        File.Copy(Media.Equirect, Path.Combine(dir, "w1.mp4"));
        File.Copy(Media.Equirect, Path.Combine(dir, "w2.mp4"));
        Until(() => Media.Field<bool>(form, "_converting"), 30);
        // a third clip arrives while the batch runs (held by Pause until it is queued)
        Media.Call(form, "TogglePause");
        File.Copy(Media.Equirect, Path.Combine(dir, "w3.mp4"));
        Until(() => queue.Count == 3, 30);
        Assert.True(Media.Field<bool>(form, "_converting"));
        Media.Call(form, "TogglePause");
        // Waits until all three items are Done and the conversion flag has cleared.
        Until(() => queue.Count == 3 && queue.Cast<object>().All(q => ((string)Get(q, "Status")!).StartsWith("Done")) && !Media.Field<bool>(form, "_converting"), 120);
        // a highlight clip written into the watch folder is the program's own
        File.Copy(Media.Equirect, Path.Combine(dir, "w1_highlight1.mp4"));
        var settle = DateTime.Now.AddSeconds(5);
        Until(() => DateTime.Now > settle, 10);
        // Neither the outputs written into the folder nor the highlight clip may be queued, so the
        // count stays 3.
        Assert.Equal(3, queue.Count);
        Assert.Equal(new[] { "w1.mp4", "w1_4K_360.mp4", "w1_highlight1.mp4", "w2.mp4", "w2_4K_360.mp4", "w3.mp4", "w3_4K_360.mp4" },
            Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
        form.Close();
    }

    [Fact]
    public void PreviewShowsDetailsThumbnailAndAnalysis()
    {
        var probe = Converter.ProbeAsync(Media.Ffmpeg, Media.Equirect, CancellationToken.None).GetAwaiter().GetResult();
        using var preview = new PreviewForm(Media.Equirect, Media.Ffmpeg, probe, 0, 0, Themes.Dark);
        preview.Show();
        // The details box has to identify the test clip's projection as equirectangular.
        Assert.Contains("Format:    Equirectangular", preview.Controls.OfType<TextBox>().First().Text);
        Pump((Task)Media.Call(preview, "LoadThumbnailAsync")!, 30);
        Assert.NotNull(preview.Controls.OfType<PictureBox>().Single().Image);
        Pump((Task)Media.Call(preview, "RunAnalysisAsync")!, 30);
        Assert.NotNull(preview.Report);
        // Analysis fills in Report and a Tags label whose first tag for this clip is daylight.
        Assert.StartsWith("Tags: daylight", preview.Controls.OfType<Label>().Single(l => l.Text.StartsWith("Tags:")).Text);
        preview.Close();
    }
}
