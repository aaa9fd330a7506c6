using System.Diagnostics;
using System.Globalization;

namespace Max2Studio;

/// <summary>
/// Lightweight perceptual stats computed on small RGB24 thumbnails decoded by ffmpeg.
/// Feeds both the UI auto tags and the encode autopilot (CRF / denoise / detail).
/// </summary>
public static class FrameAnalysis
{
    const int AW = 480, AH = 240;
    internal const double Fps = 2.0; // analysis sampling rate
    const int MaxSamples = 60; // cap for very long videos

    public static async Task<List<FrameSample>> DecodeSamplesAsync(string ffmpeg, string input,
        double durationSec, IProgress<double>? progress, CancellationToken ct)
    {
        // Clamps the sample count to between 4 and MaxSamples. For example, 10 s at 2 fps gives 20
        // frames, 1 s still asks for 4, and 600 s is capped at 60.
        int maxFrames = (int)Math.Clamp(durationSec * Fps, 4, MaxSamples);
        // raw rgb24 pipe: scale down hard so this stays fast even for 8K inputs
        var psi = new ProcessStartInfo(ffmpeg, $"-hide_banner -loglevel error -i \"{input}\" " +
                $"-vf \"fps={Fps.ToString(CultureInfo.InvariantCulture)}," +
                $"scale={AW}:{AH}\" -frames:v {maxFrames} -f rawvideo -pix_fmt rgb24 -")
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        var frames = new List<FrameSample>();
        using var proc = Process.Start(psi)!;
        // Stderr is drained alongside, so a flood of decode errors cannot fill its pipe and stall ffmpeg.
        _ = proc.StandardError.ReadToEndAsync();
        // Each frame is 480 * 240 * 3 = 345,600 bytes of packed RGB24.
        int frameBytes = AW * AH * 3;
        byte[] buf = new byte[frameBytes];
        int idx = 0;
        // Killing ffmpeg on cancellation closes its stdout, so a pending read cannot hang. Kill
        // errors are swallowed because the process may exit between the check and the kill.
        using var reg = ct.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch { } });
        while (true)
        {
            int got = 0;
            // A pipe read can return only part of what was asked for, so this loops until a whole
            // frame has arrived or the stream reaches EOF (n == 0).
            while (got < frameBytes)
            {
                int n = await proc.StandardOutput.BaseStream.ReadAsync(buf, got, frameBytes - got, ct);
                if (n == 0) break;
                got += n;
            }
            // A partial trailing frame is dropped, so every stored sample is exactly frameBytes
            // long.
            if (got < frameBytes) break;
            // The read buffer is reused for the next frame, so each sample gets its own copy.
            var bytes = new byte[frameBytes];
            Buffer.BlockCopy(buf, 0, bytes, 0, frameBytes);
            // The timestamp comes from the sample index at the fps filter rate. For example, index
            // 3 is 1.5 s.
            frames.Add(new FrameSample { Rgb = bytes, W = AW, H = AH, TimeSec = idx / Fps });
            idx++;
            // Decoding takes up the first half of the progress range (0..0.5), and AnalyzeAsync
            // reports 1.0 at the end.
            progress?.Report(idx / (double)maxFrames * 0.5);
        }
        await proc.WaitForExitAsync(ct);
        ct.ThrowIfCancellationRequested();
        return frames;
    }

    public static async Task<byte[]> DecodeOneFrameAsync(string ffmpeg, string input,
        double timeSec, int w, int h, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(ffmpeg, $"-hide_banner -loglevel error -ss {timeSec.ToString(CultureInfo.InvariantCulture)} " +
                $"-i \"{input}\" -frames:v 1 -vf \"scale={w}:{h}\" -f rawvideo -pix_fmt rgb24 -")
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        using var proc = Process.Start(psi)!;
        _ = proc.StandardError.ReadToEndAsync();
        // need = w * h * 3. For 960x480 that is 1,382,400 bytes.
        int need = w * h * 3;
        var outB = new byte[need];
        int got = 0;
        using var reg = ct.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch { } });
        while (got < need)
        {
            int n = await proc.StandardOutput.BaseStream.ReadAsync(outB, got, need - got, ct);
            if (n == 0) break;
            got += n;
        }
        await proc.WaitForExitAsync(ct);
        ct.ThrowIfCancellationRequested();
        // A short read returns an empty array instead of throwing, and callers test Length == 0.
        return got == need ? outB : Array.Empty<byte>();
    }

    /// <summary>
    /// Rec.601 luma weights. The result lies in 0..255 for 8-bit channels.
    /// </summary>
    static double Luma(byte r, byte g, byte b) => 0.299 * r + 0.587 * g + 0.114 * b;

    public static void ComputeStats(FrameSample f)
    {
        int w = f.W, h = f.H;
        double sum = 0, sharp = 0, cSum = 0, cSum2 = 0, d2rg = 0, d2yb = 0;
        // Samples every second pixel in each direction. px below assumes even W and H, so 480x240
        // gives 240 * 120 = 28,800 samples.
        for (int y = 0; y < h; y += 2)
            for (int x = 0; x < w; x += 2)
            {
                int i = (y * w + x) * 3;
                byte r = f.Rgb[i], g = f.Rgb[i + 1], b = f.Rgb[i + 2];
                double l = Luma(r, g, b);
                sum += l;
                double rg = r - g, yb = 0.5 * (r + g) - b;
                cSum += rg; cSum2 += yb;
                d2rg += rg * rg; d2yb += yb * yb;
                // sharpness: luma gradient towards the right and lower neighbours
                if (x + 2 < w && y + 2 < h)
                {
                    int i2 = (y * w + x + 2) * 3, i3 = ((y + 2) * w + x) * 3;
                    double d = Math.Abs(l - Luma(f.Rgb[i2], f.Rgb[i2 + 1], f.Rgb[i2 + 2])) +
                               Math.Abs(l - Luma(f.Rgb[i3], f.Rgb[i3 + 1], f.Rgb[i3 + 2]));
                    sharp += d;
                }
            }
        double px = (w / 2.0) * (h / 2.0);
        f.Brightness = sum / px;
        f.Sharpness = sharp / px;
        // Hasler-Susstrunk colourfulness metric
        double meanRG = cSum / px, meanYB = cSum2 / px;
        double sdRG = Math.Sqrt(Math.Max(0, d2rg / px - Math.Pow(meanRG, 2)));
        double sdYB = Math.Sqrt(Math.Max(0, d2yb / px - Math.Pow(meanYB, 2)));
        // Combines the rg/yb spread with 0.3 times the magnitude of their means.
        f.Colorfulness = Math.Sqrt(sdRG * sdRG + sdYB * sdYB) + 0.3 * Math.Sqrt(meanRG * meanRG + meanYB * meanYB);
    }

    /// <summary>
    /// Both frames must have the same W, H and buffer length, because a's geometry is used to index
    /// b.
    /// </summary>
    public static double FrameDiff(FrameSample a, FrameSample b)
    {
        // mean absolute luma diff on a 4px sampling grid
        double s = 0; int n = 0;
        for (int y = 0; y < a.H; y += 4)
            for (int x = 0; x < a.W; x += 4)
            {
                int i = (y * a.W + x) * 3;
                double la = Luma(a.Rgb[i], a.Rgb[i + 1], a.Rgb[i + 2]);
                double lb = Luma(b.Rgb[i], b.Rgb[i + 1], b.Rgb[i + 2]);
                s += Math.Abs(la - lb); n++;
            }
        return n == 0 ? 0 : s / n;
    }

    public static double EstimateNoise(FrameSample f)
    {
        // spread of the centre-vs-neighbour residual, measured over near-flat areas only
        double sum = 0, sum2 = 0; int n = 0;
        // The 4 px margin keeps the ±2 px neighbours inside the frame.
        for (int y = 4; y < f.H - 4; y += 4)
            for (int x = 4; x < f.W - 4; x += 4)
            {
                int i = (y * f.W + x) * 3;
                double l = Luma(f.Rgb[i], f.Rgb[i + 1], f.Rgb[i + 2]);
                // compare centre against neighbour-average at +-2px
                double na = 0;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dy == 0) continue;
                        int j = ((y + dy * 2) * f.W + (x + dx * 2)) * 3;
                        na += Luma(f.Rgb[j], f.Rgb[j + 1], f.Rgb[j + 2]);
                    }
                na /= 8;
                double d = l - na;
                // A residual of 6 or more is treated as a real edge and excluded, so texture does
                // not count as noise.
                if (Math.Abs(d) < 6) { sum += d; sum2 += d * d; n++; } // only near-flat areas
            }
        // Fewer than 50 flat samples give no reliable estimate, so this returns 0 and the frame
        // reads as clean.
        if (n < 50) return 0;
        double mean = sum / n;
        return Math.Sqrt(Math.Max(0, sum2 / n - mean * mean));
    }

    public static async Task<ContentReport> AnalyzeAsync(string ffmpeg, string input, double durationSec,
        IProgress<double>? progress, CancellationToken ct)
    {
        var frames = await DecodeSamplesAsync(ffmpeg, input, durationSec, progress, ct);
        var rep = new ContentReport();
        if (frames.Count == 0) { rep.Summary = "Could not sample any frames."; return rep; }
        foreach (var f in frames) ComputeStats(f);
        rep.Brightness = frames.Average(f => f.Brightness);
        // Contrast here is the standard deviation of per-frame mean brightness across the clip.
        rep.Contrast = Math.Sqrt(Math.Max(0, frames.Average(f => f.Brightness * f.Brightness) - rep.Brightness * rep.Brightness));
        rep.Sharpness = frames.Average(f => f.Sharpness);
        rep.Colorfulness = frames.Average(f => f.Colorfulness);
        // Only the first six frames are used, which limits cost. Take copes with clips shorter
        // than six frames.
        rep.NoiseSigma = frames.Take(6).Average(EstimateNoise);

        // motion diffs + scene cuts
        var diffs = new List<double>();
        for (int i = 1; i < frames.Count; i++) diffs.Add(FrameDiff(frames[i - 1], frames[i]));
        rep.MotionLevel = diffs.Count == 0 ? 0 : diffs.Average();
        rep.MotionDiffs = diffs;
        // average colour over the middle half of the clip, for white balance
        double meanR = 0, meanG = 0, meanB = 0;
        // The middle half of the frames. For example, 20 frames give a=5 and b=15. With fewer than
        // 2 frames the range is empty, the averages stay 0, and every gain clamps to 0.7.
        int a = frames.Count / 4, b = frames.Count * 3 / 4;
        for (int i = a; i < b; i++)
        {
            var fr = frames[i]; double rr = 0, gg = 0, bb = 0; int count = 0;
            for (int y = 0; y < fr.H; y += 8) for (int x = 0; x < fr.W; x += 8) { int fi = (y * fr.W + x) * 3; rr += fr.Rgb[fi]; gg += fr.Rgb[fi + 1]; bb += fr.Rgb[fi + 2]; count++; }
            meanR += rr / count; meanG += gg / count; meanB += bb / count;
        }
        int denC = Math.Max(1, b - a); meanR /= denC; meanG /= denC; meanB /= denC;
        // AWB gains toward neutral grey
        double grey = (meanR + meanG + meanB) / 3.0;
        // The gains pull each channel toward the grey mean. For example, R/G/B = 120/100/80 gives
        // grey = 100 and gains of 0.83, 1.0 and 1.25, each clamped to 0.7..1.5.
        rep.AwbGains = new[] {
                Math.Clamp(grey / Math.Max(1, meanR), 0.7, 1.5),
                Math.Clamp(grey / Math.Max(1, meanG), 0.7, 1.5),
                Math.Clamp(grey / Math.Max(1, meanB), 0.7, 1.5) };

        if (diffs.Count > 4)
        {
            var sorted = diffs.OrderBy(d => d).ToList();
            double med = sorted[sorted.Count / 2];
            // The threshold is four times the median diff, but never below 14. For example, a
            // median of 2 gives 14 and a median of 5 gives 20.
            double thresh = Math.Max(med * 4.0, 14.0);
            for (int i = 0; i < diffs.Count; i++)
                if (diffs[i] > thresh && (i == 0 || diffs[i - 1] <= thresh))
                    rep.SceneCutsSec.Add(frames[i + 1].TimeSec);
        }

        // black head / tail
        int head = 0; for (; head < frames.Count && frames[head].Brightness < 12; head++) { }
        // Leading frames darker than 12 are converted to seconds. For example, 3 dark frames give
        // 1.5 s.
        rep.BlackHeadSec = head / Fps;
        int tail = frames.Count - 1; for (; tail >= 0 && frames[tail].Brightness < 12; tail--) { }
        // Math.Max keeps tail at -1 or above, so an all-dark clip counts every frame as tail
        // before the line below resets both.
        int tailBlack = frames.Count - 1 - Math.Max(tail, -1);
        rep.BlackTailSec = tailBlack / Fps;
        if (head >= frames.Count) { rep.BlackHeadSec = 0; rep.BlackTailSec = 0; } // whole clip dark

        // best thumbnail within the middle 80%
        int lo = frames.Count / 10, hi = frames.Count * 9 / 10;
        double best = -1;
        for (int i = lo; i <= hi && i < frames.Count; i++)
        {
            var f = frames[i];
            // The brightness factor saturates at 25, so only very dark frames are penalised.
            double score = f.Sharpness * (0.4 + f.Colorfulness / 60.0) * Math.Min(1, f.Brightness / 25.0);
            if (score > best) { best = score; rep.BestThumbIndex = i; }
        }
        rep.BestThumbTimeSec = frames[rep.BestThumbIndex].TimeSec;

        // horizon pitch + nadir score on the mid frame
        rep.HorizonPitchCorrDeg = EstimateHorizonPitch(frames[frames.Count / 2]);
        rep.NadirScore = EstimateNadir(frames[frames.Count / 2]);

        // flicker: lag-2 autocorrelation vs variance
        if (frames.Count > 8)
        {
            var bs = frames.Select(f => f.Brightness).ToList();
            double mean = bs.Average();
            // Autocorrelation at a lag of two samples (1 s at 2 fps), divided by the sample count.
            double num = 0; for (int i = 2; i < bs.Count; i++) num += (bs[i] - mean) * (bs[i - 2] - mean);
            num /= bs.Count;
            double variance = bs.Average(v => (v - mean) * (v - mean));
            // Flicker requires real brightness variance (> 25), a lag-2 correlation above 35% of
            // that variance, and low motion, so that camera movement is not counted.
            rep.FlickerDetected = variance > 25 && num > variance * 0.35 && rep.MotionLevel < 12;
        }

        // tags
        var tags = new List<string>();
        tags.Add(rep.Brightness < 45 ? "night / low-light" : rep.Brightness > 150 ? "bright daylight" : "daylight");
        tags.Add(rep.MotionLevel > 14 ? "action" : rep.MotionLevel > 6 ? "moving" : "calm");
        tags.Add(rep.NoiseSigma > 7 ? "noisy" : "clean");
        tags.Add(rep.Colorfulness > 45 ? "colorful" : "muted");
        if (rep.SceneCutsSec.Count >= 4) tags.Add($"{rep.SceneCutsSec.Count} scenes");
        if (rep.FlickerDetected) tags.Add("flicker");
        if (rep.NadirScore > 0.6) tags.Add("tripod visible");
        rep.Tags = tags;

        // autopilot CRF delta: noisy/low-light/fast content needs more bits
        rep.CrfDelta = 0;
        // A negative delta means a lower CRF and more bits. The total ranges from -4 to 0.
        if (rep.NoiseSigma > 7) rep.CrfDelta -= 2; else if (rep.NoiseSigma > 4) rep.CrfDelta -= 1;
        if (rep.MotionLevel > 14) rep.CrfDelta -= 1;
        if (rep.Brightness < 45) rep.CrfDelta -= 1;
        rep.RecommendDenoise = rep.NoiseSigma > 6;
        rep.RecommendDetail = rep.Sharpness < 9 && rep.NoiseSigma < 5 && rep.Brightness > 50;

        rep.InterpAdvice = rep.MotionLevel > 18
            ? "Very high motion — RIFE will likely smear; leave interpolation OFF."
            : rep.MotionLevel > 10 ? "High motion — 2x interpolation is the safe choice; 4x may ghost."
            : "Motion is gentle — 2x or 4x interpolation should look clean.";

        rep.Summary = $"Brightness {rep.Brightness:F0} · sharpness {rep.Sharpness:F1} · " +
                      $"noise σ≈{rep.NoiseSigma:F1} · motion {rep.MotionLevel:F1}\n" +
                      $"Scenes: {(rep.SceneCutsSec.Count == 0 ? "1 continuous shot" : (rep.SceneCutsSec.Count + 1) + " segments")} · " +
                      $"black head {rep.BlackHeadSec:F1}s · tail {rep.BlackTailSec:F1}s\n" +
                      $"AI suggests: CRF {(rep.CrfDelta >= 0 ? "+" : "")}{rep.CrfDelta}" +
                      $"{(rep.RecommendDenoise ? " · turn ON AI denoise" : "")}" +
                      $"{(rep.RecommendDetail ? " · turn ON AI detail" : "")}" +
                      $"{(rep.FlickerDetected ? " · turn ON deflicker" : "")}" +
                      $"{(rep.NadirScore > 0.6 ? " · turn ON nadir patch" : "")}" +
                      $"{(Math.Abs(rep.HorizonPitchCorrDeg) > 1.5 ? $" · level horizon ({rep.HorizonPitchCorrDeg:+0.0;-0.0}° pitch)" : "")}";
        progress?.Report(1.0);
        return rep;
    }

    /// <summary>
    /// Uses equirect luma rows: the strongest vertical contrast row within the middle half
    /// of the frame (+/-45° lat) approximates the horizon. Returns pitch correction in
    /// degrees needed to put that row back to 0 before v360 reprojection.
    /// </summary>
    public static double EstimateHorizonPitch(FrameSample f)
    {
        int w = f.W;
        // per row: sum of luma differences between 2px above and 2px below, sampled every 6px
        double best = -1; int bestRow = f.H / 2;
        // Scans the middle half of the rows. The ±2 row offsets stay in bounds because y starts at
        // H/4.
        for (int y = f.H / 4; y < f.H * 3 / 4; y += 2)
        {
            double s = 0;
            for (int x = 0; x < w; x += 6)
            {
                int i0 = ((y - 2) * w + x) * 3, i1 = ((y + 2) * w + x) * 3;
                double l0 = Luma(f.Rgb[i0], f.Rgb[i0 + 1], f.Rgb[i0 + 2]);
                double l1 = Luma(f.Rgb[i1], f.Rgb[i1 + 1], f.Rgb[i1 + 2]);
                s += Math.Abs(l1 - l0);
            }
            if (s > best) { best = s; bestRow = y; }
        }
        // row y in [0,H) maps to degrees from the equator (-90 = top)
        return (bestRow / (double)f.H - 0.5) * 180.0;
    }

    /// <summary>
    /// Nadir/tripod score: samples the equirect bottom rows and compares a central band
    /// (darker than its surroundings, low variance) against the rest, returns 0..1.
    /// </summary>
    public static double EstimateNadir(FrameSample f)
    {
        int w = f.W, h = f.H;
        // bottom 18% of rows, central quarter of the width vs. the rest
        int row0 = h * 82 / 100;
        int cx0 = w * 3 / 8, cx1 = w * 5 / 8;
        double sum = 0, sum2 = 0; int n = 0, outer = 0; double outSum = 0;
        for (int y = row0; y < h; y += 2)
            for (int x = 0; x < w; x += 2)
            {
                int i = (y * w + x) * 3;
                double l = Luma(f.Rgb[i], f.Rgb[i + 1], f.Rgb[i + 2]);
                if (x >= cx0 && x < cx1) { sum += l; sum2 += l * l; n++; }
                else { outSum += l; outer++; }
            }
        if (n == 0) return 0;
        double mean = sum / n, variance = Math.Max(0, sum2 / n - mean * mean);
        // Scores how much darker the centre is than the surround. A difference of 60 or more gives
        // 1. With no outer samples the surround is taken as 255.
        double tripod = Math.Clamp(((outer == 0 ? 255 : outSum / outer) - mean) / 60.0, 0, 1);
        // A centre standard deviation of 0 gives 1, and 25 or more gives 0.
        double uniform = Math.Clamp(1 - Math.Sqrt(variance) / 25.0, 0, 1);
        return Math.Clamp(tripod * 0.6 + uniform * 0.4, 0, 1);
    }

    /// <summary>Cheap post-encode seam score: vertical-edge strength at the eighths of the frame at 1s vs. the frame average.</summary>
    public static async Task<double> SeamScoreAsync(string ffmpeg, string convertedFile, CancellationToken ct)
    {
        int W = 960, H = 480;
        var frame = await DecodeOneFrameAsync(ffmpeg, convertedFile, 1.0, W, H, ct);
        if (frame.Length == 0) return 0;
        double c = 0;
        for (int x = 0; x < W; x += 32) c += SeamAt(x, frame, W, H);
        // Averages 30 columns taken every 32 px, which is the baseline edge strength.
        c /= (W / 32);
        if (c <= 0) return 0;
        double m = 0;
        for (int k = 1; k < 8; k++) m = Math.Max(m, SeamAt(W * k / 8, frame, W, H));
        // A peak-to-average ratio of 1.15 or less scores 0, and 2.35 or more scores 1.
        return Math.Clamp((m / c - 1.15) / 1.2, 0, 1);

        static double SeamAt(int x, byte[] buf, int w, int h)
        {
            double s = 0; int n = 0;
            for (int y = 0; y < h; y += 4)
            {
                // Measures a ±2 px gradient at x-2 and x+2, two samples per row, so a seam falling
                // between pixels is still caught.
                for (int off = -2; off <= 2; off += 4)
                {
                    int xc = Math.Clamp(x + off, 0, w - 1);
                    int xa = Math.Max(0, xc - 2), xb = Math.Min(w - 1, xc + 2);
                    int i0 = (y * w + xa) * 3, i1 = (y * w + xb) * 3;
                    double l0 = Luma(buf[i0], buf[i0 + 1], buf[i0 + 2]);
                    double l1 = Luma(buf[i1], buf[i1 + 1], buf[i1 + 2]);
                    s += Math.Abs(l1 - l0); n++;
                }
            }
            return n == 0 ? 0 : s / n;
        }
    }

    public static async Task<string> SaveThumbnailAsync(string ffmpeg, string input, double timeSec,
        string destJpg, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(ffmpeg, $"-hide_banner -loglevel error -ss {timeSec.ToString(CultureInfo.InvariantCulture)} " +
                $"-i \"{input}\" -frames:v 1 -q:v 4 -y \"{destJpg}\"")
        { RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi)!;
        using var reg = ct.Register(() => { try { if (!p.HasExited) p.Kill(true); } catch { } });
        var err = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync(ct);
        ct.ThrowIfCancellationRequested();
        if (p.ExitCode != 0 || !File.Exists(destJpg))
            throw new InvalidOperationException("Thumbnail extract failed: " + err.Split('\n').FirstOrDefault());
        return destJpg;
    }

    /// <summary>
    /// Peaks = frame diffs above 8 that are a local maximum. The biggest peaks are chosen greedily
    /// at least 6s apart, up to <paramref name="maxClips"/>; each becomes a window starting 4s before
    /// the peak and lasting at most 10s. Windows of 2s or less are dropped; result sorted by start time.
    /// diffs[i] corresponds to the diff between frames[i] and frames[i+1].
    /// </summary>
    public static List<(double Start, double Dur)> FindHighlights(List<double> diffs, double sampleFps,
        double durationSec, int maxClips = 3)
    {
        var peaks = new List<(int idx, double val)>();
        // The first and last diffs are never peaks. A plateau counts at its first element, since
        // the left side must be strictly lower and the right side not higher.
        for (int i = 1; i < diffs.Count - 1; i++)
        {
            if (diffs[i] <= diffs[i - 1]) continue;
            if (diffs[i] < diffs[i + 1]) continue;
            if (diffs[i] <= 8.0) continue;
            peaks.Add((i, diffs[i]));
        }
        // non-overlapping greedy: prefer bigger peaks first, then keep adding if >= 6s from chosen
        var chosen = new List<(int idx, double val)>();
        foreach (var p in peaks.OrderByDescending(p => p.val))
        {
            // idx is a diff index, so t is the earlier frame's time, which is the start of the
            // jump.
            double t = p.idx / sampleFps;
            if (chosen.All(c => Math.Abs((c.idx / sampleFps) - t) >= 6.0)) chosen.Add(p);
            if (chosen.Count >= maxClips) break;
        }
        return chosen.Select(p =>
        {
            double peakT = p.idx / sampleFps;
            double start = Math.Max(0, peakT - 4.0);
            // Near the end, durationSec - start can be small. Windows of 2 s or less are removed
            // below.
            double dur = Math.Min(10.0, durationSec - start);
            return (start, dur);
        }).Where(t => t.dur > 2.0).OrderBy(t => t.start).ToList();
    }

    /// <summary>
    /// Decodes one 320x180 frame through the given -vf chain and runs the stats pipeline.
    /// Returns null on a short pipe read.
    /// </summary>
    public static async Task<FrameSample?> DecodeFilteredFrameAsync(string ffmpeg, string input,
        double timeSec, string vfChain, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(ffmpeg, $"-hide_banner -loglevel error -ss {timeSec.ToString(CultureInfo.InvariantCulture)} " +
                $"-i \"{input}\" -frames:v 1 -vf \"{vfChain}\" -f rawvideo -pix_fmt rgb24 -")
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        using var proc = Process.Start(psi)!;
        _ = proc.StandardError.ReadToEndAsync();
        // vfChain must produce 320x180 frames, or the byte count will not match. A short read
        // returns null.
        const int W = 320, H = 180, need = W * H * 3;
        var rgb = new byte[need];
        int got = 0;
        using var reg = ct.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch { } });
        while (got < need) { int n = await proc.StandardOutput.BaseStream.ReadAsync(rgb, got, need - got, ct); if (n == 0) break; got += n; }
        await proc.WaitForExitAsync(ct);
        if (got < need) return null;
        var f = new FrameSample { Rgb = rgb, W = W, H = H, TimeSec = timeSec };
        ComputeStats(f);
        return f;
    }

    /// <summary>
    /// Yaw (degrees, multiples of 45) to centre each ~6s segment of the equirect on.
    /// Each segment's middle frame is scored for 8 candidate yaws through a 110x62 flat
    /// reprojection at 320x180 (sharpness * colour * brightness); a dynamic-programming pass
    /// then picks the path that maximises the normalised scores minus a penalty per 45° turn
    /// between consecutive segments.
    /// </summary>
    public static async Task<List<double>> ComputeDirectorPathAsync(string ffmpeg, string input, InputFormat format,
        double durationSec, IProgress<double>? progress, CancellationToken ct)
    {
        string pre = format == InputFormat.Eac360 ? "v360=eac:e:interp=cubic," : "";
        const double segLen = 6.0;
        const int nYaw = 8;
        // At least one segment. For example, 20 s gives 4 segments.
        int nSeg = Math.Max(1, (int)Math.Ceiling(durationSec / segLen));

        // score[s, k] = visual-quality score of yaw candidate (k * 45 deg) for window s.
        var score = new double[nSeg, nYaw];
        int done = 0, total = nSeg * nYaw;
        for (int s = 0; s < nSeg; s++)
        {
            double segStart = s * segLen;
            // Samples mid-segment but no later than 0.5 s before the end, so the last seek still
            // lands on a frame.
            double t = Math.Min(durationSec - 0.5, segStart + segLen / 2.0);
            for (int k = 0; k < nYaw; k++)
            {
                ct.ThrowIfCancellationRequested();
                double yaw = k * 45.0;
                // The invariant format keeps a '.' decimal separator in the filter arguments.
                string vf = pre + $"v360=e:flat:yaw={yaw.ToString("0.##", CultureInfo.InvariantCulture)}" +
                            ":h_fov=110:v_fov=62:w=320:h=180,format=rgb24";
                var f = await DecodeFilteredFrameAsync(ffmpeg, input, t, vf, ct);
                if (f == null) { score[s, k] = 0; } // tolerate bad decode
                else
                {
                    score[s, k] = f.Sharpness * (0.5 + f.Colorfulness / 50.0) * Math.Min(1, f.Brightness / 20.0);
                }
                progress?.Report(++done / (double)total * 0.9);
            }
        }

        var best = new double[nSeg, nYaw];
        var prev = new int[nSeg, nYaw];
        double maxScore = 0;
        for (int s = 0; s < nSeg; s++)
            for (int k = 0; k < nYaw; k++)
                maxScore = Math.Max(maxScore, score[s, k]);
        // Prevents division by zero when every decode failed or scored 0.
        maxScore = Math.Max(maxScore, 1e-6);
        for (int k = 0; k < nYaw; k++) best[0, k] = score[0, k] / maxScore;
        for (int s = 1; s < nSeg; s++)
            for (int k = 0; k < nYaw; k++)
            {
                double bestPrev = double.NegativeInfinity;
                // On ties, the earliest p is kept because only a strictly greater candidate
                // replaces it.
                int bestPi = k;
                for (int p = 0; p < nYaw; p++)
                {
                    // For example, k=7 and p=0 gives d=1. The largest turn is 4 steps, which costs
                    // 1.4.
                    int d = Math.Abs(k - p); d = Math.Min(d, nYaw - d); // circular yaw distance, units of 45deg
                    double cand = best[s - 1, p] - 0.35 * d;
                    if (cand > bestPrev) { bestPrev = cand; bestPi = p; }
                }
                best[s, k] = score[s, k] / maxScore + bestPrev;
                prev[s, k] = bestPi;
            }
        // Backtrack: pick the overall best final candidate and walk back
        int bestK = 0;
        // On ties, the lowest k wins.
        for (int k = 1; k < nYaw; k++) if (best[nSeg - 1, k] > best[nSeg - 1, bestK]) bestK = k;
        var pickK = new int[nSeg];
        pickK[nSeg - 1] = bestK;
        // Walks the stored predecessors from the last segment back to the first.
        for (int s = nSeg - 1; s > 0; s--) pickK[s - 1] = prev[s, pickK[s]];

        progress?.Report(1.0);
        return pickK.Select(k => k * 45.0).ToList();
    }
}
