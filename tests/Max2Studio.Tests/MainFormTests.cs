using System.Collections;
using System.Drawing;

namespace Max2Studio.Tests;

/// <summary>The windows, driven as a user would through their own handlers (Xvfb).</summary>
[Collection("app")]
public class MainFormTests
{
    private static MainForm Open(string settingsJson)
    {
        Directory.CreateDirectory(ToolPaths.AppDataDir);
        File.WriteAllText(Path.Combine(ToolPaths.AppDataDir, "settings.json"), settingsJson);
        var form = new MainForm();
        form.Show();
        Application.DoEvents();
        return form;
    }

    private static void Pump(Task task, int seconds)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!task.IsCompleted && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(task.IsCompleted, "timed out");
        task.GetAwaiter().GetResult();
    }

    private static object? Get(object item, string field) => item.GetType().GetField(field)!.GetValue(item);

    [Fact]
    public void StartsThemedWithMenuStatusAndSavedSettings()
    {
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
        form.Close();
    }

    [Fact]
    public void QueueAddsSearchesSortsReordersRemovesAndClears()
    {
        string dir = Media.NewDir("queue");
        foreach (var n in new[] { "b.360", "a.mp4", "c.mov" }) File.Copy(Media.Equirect, Path.Combine(dir, n));
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "");
        using var form = Open("{}");
        var queue = Media.Field<IList>(form, "_queue");
        var lv = Media.Field<ListView>(form, "_lv");
        string[] Names() => queue.Cast<object>().Select(q => Path.GetFileName((string)Get(q, "Input")!)).ToArray();

        Media.Call(form, "AddPaths", new object[] { new[] { dir, Path.Combine(dir, "a.mp4") } });
        Assert.Equal(3, queue.Count);
        Assert.True(lv.Visible);

        Media.Field<TextBox>(form, "_txtSearch").Text = "a.m";
        Assert.Equal(new[] { "a.mp4" }, lv.Items.Cast<ListViewItem>().Select(i => i.Text));
        Media.Field<TextBox>(form, "_txtSearch").Text = "";

        Media.Call(form, "Lv_ColumnClick", lv, new ColumnClickEventArgs(0));
        Assert.Equal(new[] { "a.mp4", "b.360", "c.mov" }, Names());
        lv.Items[0].Selected = true;
        Media.Call(form, "MoveSelected", 1);
        Assert.Equal(new[] { "b.360", "a.mp4", "c.mov" }, Names());

        queue[0]!.GetType().GetField("Status")!.SetValue(queue[0], "Done ✓");
        Media.Call(form, "ClearFinished");
        Assert.Equal(new[] { "a.mp4", "c.mov" }, Names());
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
        using (var img = Image.FromFile(jpg)) Assert.Equal(1024, img.Width);
        string key = ThumbCache.Key(file);
        File.AppendAllText(file, "x");
        Assert.NotEqual(key, ThumbCache.Key(file));
    }

    [Fact]
    public void ConvertRunsTheBatch_SceneSplitVerifyMoveOriginalsReport()
    {
        Directory.CreateDirectory(ToolPaths.ToolsDir);
        File.WriteAllText(ToolPaths.FfmpegPath, "#!/bin/sh\nexec /usr/bin/ffmpeg \"$@\"\n");
        Media.Run("chmod", $"+x \"{ToolPaths.FfmpegPath}\"");
        File.WriteAllText(Path.Combine(ToolPaths.ToolsDir, "ffmpeg.version.txt"), "test");
        string src = Path.Combine(Media.NewDir("batch-src"), "trip.mp4");
        File.Copy(AnalysisTests.Scenes, src);
        string outDir = Media.NewDir("batch-out"), done = Media.NewDir("batch-done");
        using var form = Open($"{{\"OutputDir\":\"{outDir}\",\"ResolutionIndex\":1,\"PresetIndex\":0,\"OpenFolder\":false,\"Notifications\":false," +
                              $"\"AiSceneSplit\":true,\"MoveOriginals\":true,\"DoneFolder\":\"{done}\"}}");
        Media.Call(form, "AddPaths", new object[] { new[] { src } });

        Pump((Task)Media.Call(form, "RunConversionAsync")!, 120);

        var item = Media.Field<IList>(form, "_queue")[0]!;
        Assert.StartsWith("Done ✓", (string)Get(item, "Status")!);
        Assert.Equal(new[] { "trip_4K_360_part000.mp4", "trip_4K_360_part001.mp4", "trip_4K_360_part002.mp4" },
            Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Contains("projection=equirectangular", Media.Run("/usr/bin/ffprobe", $"-v error -show_streams \"{Path.Combine(outDir, "trip_4K_360_part001.mp4")}\""));
        Assert.True(File.Exists(Path.Combine(done, "trip.mp4")));
        var report = Media.Field<List<BatchOps.ReportRow>>(form, "_lastReport");
        Assert.Equal("trip.mp4", report.Single().File);
        Assert.Contains("All done — 1 file(s) converted", Media.Field<TextBox>(form, "_txtLog").Text);
        form.Close();
    }

    [Fact]
    public void PreferencesPresetsAndThemeToggle()
    {
        using var form = Open("{}");
        var settings = Media.Field<AppSettings>(form, "_settings");
        using (var prefs = new SettingsForm(settings, Themes.Dark, () => new EncodePreset()))
        {
            prefs.Show();
            var tabs = prefs.Controls.OfType<TabControl>().Single();
            Assert.Equal(new[] { "General", "Video", "Audio", "AI", "Batch", "Presets" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
            tabs.TabPages[1].Controls.OfType<ComboBox>().Single(c => c.AccessibleName == "Container").SelectedIndex = 1;
            tabs.SelectedIndex = 5;
            var list = tabs.TabPages[5].Controls.OfType<ListBox>().Single();
            list.SelectedIndex = 0;
            tabs.TabPages[5].Controls.OfType<Button>().Single(b => b.Text == "Delete selected").PerformClick();
            prefs.Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
        }
        Assert.Equal("mkv", settings.Container);
        Assert.Equal(2, settings.Presets.Count);
        settings.Save();
        Assert.Equal("mkv", AppSettings.Load().Container);

        // the Preset box applies "Archive HEVC 8K", now second in the list
        Media.Field<ComboBox>(form, "_cmbPresetProfile").SelectedIndex = 2;
        Assert.Equal(1, Media.Field<ComboBox>(form, "_cmbCodec").SelectedIndex);
        Assert.Equal(80, Media.Field<TrackBar>(form, "_trkQuality").Value);

        Media.Field<Button>(form, "_btnTheme").PerformClick();
        Assert.Equal(Themes.Light.Bg, form.BackColor);
        Assert.Equal("light", AppSettings.Load().Theme);
        form.Close();
    }

    [Fact]
    public void PreviewShowsDetailsThumbnailAndAnalysis()
    {
        var probe = Converter.ProbeAsync(Media.Ffmpeg, Media.Equirect, CancellationToken.None).GetAwaiter().GetResult();
        using var preview = new PreviewForm(Media.Equirect, Media.Ffmpeg, probe, 0, 0, Themes.Dark);
        preview.Show();
        Assert.Contains("Format:    Equirectangular", preview.Controls.OfType<TextBox>().First().Text);
        Pump((Task)Media.Call(preview, "LoadThumbnailAsync")!, 30);
        Assert.NotNull(preview.Controls.OfType<PictureBox>().Single().Image);
        Pump((Task)Media.Call(preview, "RunAnalysisAsync")!, 30);
        Assert.NotNull(preview.Report);
        Assert.StartsWith("Tags: daylight", preview.Controls.OfType<Label>().Single(l => l.Text.StartsWith("Tags:")).Text);
        preview.Close();
    }
}
