/*
 * Covers the steps run after each file and at the end of a batch. After a real encode, it checks
 * the seam score, output verification and the quality guard, and that encode history persists
 * through AppSettings. It then covers mismatch messages, the disk-space check, finish-action
 * commands, queue order by predicted time, CSV and HTML report escaping, and the watch folder's
 * FilesArrived event. The first test writes to the per-user settings, and the class shares the
 * "app" collection, whose tests xUnit runs one at a time.
 */
namespace Max2Studio.Tests;

[Collection("app")]
public class BatchOpsTests
{
    [Fact]
    public async Task AfterEachFile_SeamCheckVerificationQualityGuardAndHistory()
    {
        string output = Path.Combine(Media.NewDir("after"), "out.mp4");
        var probe = await Converter.ProbeAsync(Media.Ffmpeg, Media.Equirect, CancellationToken.None);
        var opts = new ConvertOptions { OutWidth = 1024, OutHeight = 512, Preset = "ultrafast", FfmpegPath = Media.Ffmpeg };
        // A real 1024×512 encode of the 2 s Equirect clip, which the checks below inspect.
        await Converter.ConvertAsync(Media.Equirect, output, probe, opts, new SyncProgress<ConversionProgress>(new()), new SyncProgress<string>(new()), CancellationToken.None);

        // The seam score must lie in 0 to 1.
        Assert.InRange(await FrameAnalysis.SeamScoreAsync(Media.Ffmpeg, output, CancellationToken.None), 0, 1);
        // Checks against the probed duration and the requested size; Notes becomes the failure
        // message.
        var verified = await BatchOps.VerifyOutputAsync(Media.Ffmpeg, new[] { output }, probe.Duration, 1024, 512, CancellationToken.None);
        Assert.True(verified.Ok, verified.Notes);
        // Compares output with source against 17.0; a passing note starts with "quality guard
        // passed".
        var (passed, note) = await SmartEncode.QualityGuardAsync(Media.Ffmpeg, Media.Equirect, output, probe.Duration.TotalSeconds, 17.0, CancellationToken.None);
        Assert.True(passed, note);
        Assert.StartsWith("quality guard passed", note);

        var settings = AppSettings.Load();
        settings.RecordEncode(new EncodeRecord { Preset = "ultrafast", Crf = 17, Codec = "h264", SecondsOfVideo = 2, EncodeSeconds = 1 });
        // RecordEncode must persist, so a fresh Load sees as many history entries as the settings
        // in memory.
        Assert.Equal(settings.EncodeHistory.Count, AppSettings.Load().EncodeHistory.Count);
    }

    [Fact]
    public async Task VerificationNamesWhatIsOff()
    {
        // Equirect is 1024×512 and 2 s, so asking for 3840×1920 and 10 s fails both checks. The
        // notes give the size first, then the duration, joined by "; ".
        var wrongSize = await BatchOps.VerifyOutputAsync(Media.Ffmpeg, new[] { Media.Equirect }, TimeSpan.FromSeconds(10), 3840, 1920, CancellationToken.None);
        Assert.False(wrongSize.Ok);
        Assert.Equal("size 1024×512, expected 3840×1920; duration 00:00:02, expected 00:00:10", wrongSize.Notes);
        // A missing file yields a single note and nothing else.
        var missing = await BatchOps.VerifyOutputAsync(Media.Ffmpeg, new[] { "/nonexistent/out.mp4" }, TimeSpan.FromSeconds(2), 1024, 512, CancellationToken.None);
        Assert.Equal((false, "output file missing"), (missing.Ok, missing.Notes));
    }

    [Fact]
    public void BatchEnd_DiskCheckFinishActionAndSmartQueue()
    {
        string dir = Media.NewDir("disk");
        // Zero bytes needed for the one source fits.
        Assert.True(BatchOps.CheckDiskSpace(dir, new[] { (Media.Equirect, 0L) }).ok);
        // long.MaxValue / 4 is about 2.3e18 bytes, far beyond a test disk's free space, so the
        // check fails with a message.
        var (ok, message) = BatchOps.CheckDiskSpace(dir, new[] { ("x", long.MaxValue / 4) });
        Assert.False(ok);
        Assert.StartsWith("Not enough disk space", message);

        // "none" yields null; the other actions yield (program, arguments), each with a 60 s
        // delay.
        Assert.Null(BatchOps.BuildFinishCommand("none"));
        Assert.Equal(("shutdown.exe", "/s /t 60"), BatchOps.BuildFinishCommand("shutdown"));
        var sleep = BatchOps.BuildFinishCommand("sleep")!.Value;
        Assert.Equal("powershell.exe", sleep.Item1);
        Assert.Contains("Start-Sleep -Seconds 60", sleep.Item2);

        // With an empty history and the same settings for every item, the order follows clip
        // length, shortest first.
        var order = SmartEncode.OrderByPredictedTime(new[] { 600.0, 30.0, 120.0 },
            s => SmartEncode.PredictEncodeSeconds(new List<EncodeRecord>(), 29, s, "fast", 17, "h264", false));
        Assert.Equal(new[] { 30.0, 120.0, 600.0 }, order);
    }

    [Fact]
    public void ReportExportsQuoteAndEscape()
    {
        string dir = Media.NewDir("report");
        // The rows carry a comma, quotes and angle brackets, the characters that each export
        // format has to handle.
        var rows = new[]
        {
            new BatchOps.ReportRow("a, \"b\".360", "GoPro .360 (EAC)", "00:00:02", "8K H.264 CRF 17", "12 MB", "00:00:05", "Done ✓", ""),
            new BatchOps.ReportRow("c<d>.mp4", "—", "—", "8K H.264 CRF 17", "—", "00:00:00", "Failed", "No video <stream>"),
        };
        BatchOps.ExportCsv(Path.Combine(dir, "r.csv"), rows);
        var csv = File.ReadAllLines(Path.Combine(dir, "r.csv"));
        // A header plus two rows. Quoting keeps the comma in the first name from splitting the
        // line.
        Assert.Equal(3, csv.Length);
        Assert.StartsWith("\"File\",\"Format\"", csv[0]);
        // Every field is quoted and inner quotes are doubled: a, "b".360 becomes "a, ""b"".360".
        Assert.StartsWith("\"a, \"\"b\"\".360\",", csv[1]);

        BatchOps.ExportHtml(Path.Combine(dir, "r.html"), rows, "1.1.0");
        string html = File.ReadAllText(Path.Combine(dir, "r.html"));
        // HTML escapes < and > in both the name and the notes, and shows the version with a v
        // prefix.
        Assert.Contains("<td>c&lt;d&gt;.mp4</td>", html);
        Assert.Contains("No video &lt;stream&gt;", html);
        Assert.Contains("v1.1.0", html);
    }

    [Fact]
    public async Task WatchFolderRaisesOnceANewVideoStopsGrowing()
    {
        string dir = Media.NewDir("watch");
        // TrySetResult ignores any later event instead of throwing, so only the first list is
        // checked.
        var arrived = new TaskCompletionSource<IReadOnlyList<string>>();
        using var watcher = new BatchOps.WatchFolderService(dir);
        watcher.FilesArrived += files => arrived.TrySetResult(files);
        // A non-video file that must not be reported.
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a video");
        // The copy makes the file grow while it is being written; the event is expected only after
        // it stops growing.
        File.Copy(Media.Equirect, Path.Combine(dir, "new.mp4"));

        // Races the arrival against 15 s. Assert.Same shows which task won, so a silent watcher
        // fails instead of hanging the test.
        var done = await Task.WhenAny(arrived.Task, Task.Delay(15000));
        Assert.Same(arrived.Task, done);
        // Only the video is reported, by its full path.
        Assert.Equal(new[] { Path.Combine(dir, "new.mp4") }, await arrived.Task);
    }
}
