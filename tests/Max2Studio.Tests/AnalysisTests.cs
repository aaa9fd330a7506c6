/*
 * Checks FrameAnalysis and SmartEncode on clips made from ffmpeg's lavfi sources. It covers
 * black-head and scene-cut detection and how the cuts become chapter metadata, and tags and
 * recommendations that follow the footage. It also covers the smart CRF search and output-size
 * prediction, the CRF pick from measured points, and highlight windows taken from motion peaks.
 * Scenes has cuts at known times, and ConverterTests reuses it.
 */
namespace Max2Studio.Tests;

[Collection("app")]
public class AnalysisTests
{
    /// <summary>1 s black, 3 s moving test pattern, hard cut to 3 s of red, hard cut to 3 s of another pattern.</summary>
    public static string Scenes => Media.Clip("scenes.mp4",
        "-f lavfi -i color=black:s=512x256:r=25:d=1 -f lavfi -i testsrc2=s=512x256:r=25:d=3 -f lavfi -i color=red:s=512x256:r=25:d=3 " +
        "-f lavfi -i mandelbrot=s=512x256:r=25 -filter_complex [0][1][2][3]concat=n=4", 10, "-c:v libx264 -preset ultrafast");

    [Fact]
    public async Task AnalysisFindsBlackHeadScenesAndFeedsChapters()
    {
        // Scenes runs 1 s of black, then 3 s and 3 s of other sources, and is cut to 10 s. That
        // gives a 1.0 s black head and cuts at 1, 4 and 7 s: three cuts, four segments.
        var rep = await FrameAnalysis.AnalyzeAsync(Media.Ffmpeg, Scenes, 10, null, CancellationToken.None);
        Assert.Equal(1.0, rep.BlackHeadSec);
        Assert.Equal(new[] { 1.0, 4.0, 7.0 }, rep.SceneCutsSec);
        Assert.Contains("Scenes: 4 segments · black head 1.0s", rep.Summary);
        // One white-balance gain per RGB channel.
        Assert.Equal(3, rep.AwbGains.Length);

        // The report's cuts and gains go straight into the options. The expected filter text puts
        // deflicker ahead of colorchannelmixer.
        var opts = new ConvertOptions { OutWidth = 512, OutHeight = 256, ChaptersSec = rep.SceneCutsSec, AwbGains = rep.AwbGains, AiAutoExposure = true };
        string args = Converter.BuildArguments(Scenes, "/out/s.mp4", new ProbeInfo { Duration = TimeSpan.FromSeconds(10), Fps = 25 }, opts, out _);
        Assert.Contains("deflicker=size=15:mode=am,colorchannelmixer=rr=", args);
        // The chapter metadata file is the last entry in PendingTempFiles. Splitting its text on
        // [CHAPTER] and subtracting one counts its blocks, which must be three.
        Assert.Equal(3, File.ReadAllText(Converter.PendingTempFiles.Last()).Split(new[] { "[CHAPTER]" }, StringSplitOptions.None).Length - 1);

        // a damaged file floods ffmpeg's error output, and every sample is still read
        var bytes = File.ReadAllBytes(Media.Clip("long.mp4", "-f lavfi -i testsrc2=s=256x128:r=50", 30, "-c:v libx264 -preset ultrafast"));
        // XORs every 500th byte with 0x55 between 10% and 90% of the file, leaving the first and
        // last tenth untouched.
        for (int i = bytes.Length / 10; i < bytes.Length * 9 / 10; i += 500) bytes[i] ^= 0x55;
        string damaged = Path.Combine(Media.NewDir("damaged"), "d.mp4");
        File.WriteAllBytes(damaged, bytes);
        // The 30 s limit turns a stalled read into a cancellation instead of a hung test.
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Even with the damage, the 30 s clip must yield all 59 motion differences.
        Assert.Equal(59, (await FrameAnalysis.AnalyzeAsync(Media.Ffmpeg, damaged, 30, null, limit.Token)).MotionDiffs.Count);
    }

    [Fact]
    public async Task RecommendationsFollowTheFootage()
    {
        // brightness=-0.6 darkens the pattern enough to be tagged low-light first. That lowers CRF
        // by one and does not recommend AI detail.
        string dark = Media.Clip("dark2.mp4", "-f lavfi -i testsrc2=s=480x240:r=25,eq=brightness=-0.6", 2, "-c:v libx264 -preset ultrafast");
        var night = await FrameAnalysis.AnalyzeAsync(Media.Ffmpeg, dark, 2, null, CancellationToken.None);
        Assert.Equal("night / low-light", night.Tags[0]);
        Assert.Equal(-1, night.CrfDelta);
        Assert.False(night.RecommendDetail);

        string soft = Media.Clip("soft.mp4", "-f lavfi -i testsrc2=s=480x240:r=25,boxblur=8", 2, "-c:v libx264 -preset ultrafast");
        // boxblur=8 softens the pattern enough for AI detail to be recommended. The summary is the
        // assertion message, so a failure shows what the analysis measured.
        var blurred = await FrameAnalysis.AnalyzeAsync(Media.Ffmpeg, soft, 2, null, CancellationToken.None);
        Assert.True(blurred.RecommendDetail, blurred.Summary);
        Assert.Contains("turn ON AI detail", blurred.Summary);
    }

    [Fact]
    public async Task SmartCrfAndSizePrediction()
    {
        var probe = await Converter.ProbeAsync(Media.Ffmpeg, Media.Equirect, CancellationToken.None);
        var opts = new ConvertOptions { OutWidth = 1024, OutHeight = 512, Preset = "ultrafast", FfmpegPath = Media.Ffmpeg };
        var log = new List<string>();
        // Searches CRF 14 to 26 for the value that meets the target score of 17.0. It logs one
        // line per probe encode, and exactly three probes are expected.
        int crf = await SmartEncode.FindCrfForQualityAsync(Media.Ffmpeg, Media.Equirect, probe, opts, 17.0, new SyncProgress<string>(log), CancellationToken.None);
        Assert.InRange(crf, 14, 26);
        Assert.Equal(3, log.Count(l => l.StartsWith("  smart CRF probe: CRF ")));
        // the 2 s clip is sampled whole, so the prediction is near the real output's size
        double predicted = await SmartEncode.PredictOutputBytesAsync(Media.Ffmpeg, Media.Equirect, probe, opts, CancellationToken.None);
        string real = Path.Combine(Media.NewDir("predict"), "p.mp4");
        await Converter.ConvertAsync(Media.Equirect, real, probe, opts, new SyncProgress<ConversionProgress>(new()), new SyncProgress<string>(new()), CancellationToken.None);
        // The prediction must fall between 80% and 150% of the real encode's size in bytes.
        Assert.InRange(predicted / new FileInfo(real).Length, 0.8, 1.5);
    }

    [Fact]
    public void CrfPickInterpolatesOrNudgesTheNearest()
    {
        // Points are (CRF, score), and the score falls as CRF rises.
        var measured = new List<(int, double)> { (24, 16.0), (16, 20.0), (20, 18.0) };
        // 17.0 lies halfway between 18.0 at CRF 20 and 16.0 at CRF 24, so interpolation gives 20 +
        // 0.5 * 4 = 22.
        Assert.Equal(22, SmartEncode.PickCrfForTarget(measured, 17.0, (14, 26)));
        // Targets outside every measured score land on the range ends. 12.0 is below all of them
        // and gives 26; 30.0 is above all and gives 14.
        Assert.Equal(26, SmartEncode.PickCrfForTarget(measured, 12.0, (14, 26)));
        Assert.Equal(14, SmartEncode.PickCrfForTarget(measured, 30.0, (14, 26)));
    }

    [Fact]
    public void HighlightsAreTheBiggestSeparatedMotionPeaks()
    {
        // 34 flat samples of 1.0 with four peaks. At 2 samples/s, index 2 is 1 s, 14 is 7 s, 23 is
        // 11.5 s and 30 is 15 s.
        var diffs = Enumerable.Repeat(1.0, 34).ToList();
        diffs[2] = 20; diffs[14] = 30; diffs[23] = 25; diffs[30] = 9.5;
        // at 2 samples/s: peaks at 1 s, 7 s, 11.5 s (under 6 s from 7 s: dropped) and 15 s; the clip is 17 s long
        Assert.Equal(new[] { (0.0, 10.0), (3.0, 10.0), (11.0, 6.0) }, FrameAnalysis.FindHighlights(diffs, 2.0, 17, 3));
        // With room for one, only the largest peak (30 at 7 s) remains. Above, the pairs read as
        // start and length. Each start sits 4 s before its peak (7 → 3, 15 → 11), clamped at 0 for
        // the 1 s peak. The last window is cut to 6 s so that 11 + 6 ends at the clip's 17 s.
        Assert.Equal(new[] { (3.0, 10.0) }, FrameAnalysis.FindHighlights(diffs, 2.0, 17, 1));
    }
}
