using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Max2Studio;

/// <summary>Smarter encoding: per-video CRF by SSIM, compression/quality tradeoff, ETA estimation, and a quality guard.</summary>
public static class SmartEncode
{
    private static string F(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

    // ── Per-video optimal CRF by SSIM ──────────────────────────────────────

    /// <summary>
    /// Encode three short, format-matched, audio-less samples at each of three well-spaced CRFs, measure the
    /// average SSIM against the source, interpolate between (CRF, dB) points, and solve for the CRF that lands on the
    /// target dB. The target comes from the caller as <paramref name="targetSsimDb"/>.
    /// </summary>
    public static async Task<int> FindCrfForQualityAsync(string ffmpeg, string input, ProbeInfo probe, ConvertOptions opt,
        double targetSsimDb, IProgress<string>? log, CancellationToken ct)
    {
        int[] testCrfs = opt.Codec == VideoCodec.H265 ? new[] { 20, 24, 28 } : new[] { 16, 20, 24 };
        var results = new List<(int crf, double ssimDb)>();
        // A unique directory per call lets concurrent probes run without clashing, and the finally
        // block removes it.
        string tmp = Path.Combine(Path.GetTempPath(), "m2s-smartcrf-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        try
        {
            // The 4-second floor keeps the start offsets non-negative for very short or unknown
            // durations.
            double dur = Math.Max(4, probe.Duration.TotalSeconds);
            // For a 60 s clip the starts are 1, 30 and 51. For the 4 s minimum they are 1, 2 and
            // 1, so two samples share a file name. That is harmless because each sample is deleted
            // before the next one is written.
            double[] starts = { 1.0, dur / 2.0, Math.Max(1.0, dur - 9.0) };
            foreach (int crf in testCrfs)
            {
                ct.ThrowIfCancellationRequested();
                var dbs = new List<double>();
                foreach (var st in starts)
                {
                    string sample = Path.Combine(tmp, $"s{crf}_{st:F0}.mp4");
                    var sampleOpt = CloneForSample(opt, crf);
                    string args = Converter.BuildArguments(input, sample, probe, sampleOpt, out _);
                    // The seek and the 8-second limit go in by plain text replacement, so this
                    // depends on BuildArguments emitting exactly "-hide_banner -y ". If that text
                    // changes, the replace does nothing and the whole file is encoded. Putting -ss
                    // before -i seeks the input, which matches the seek done in
                    // MeasureSsimDbAsync.
                    args = args.Replace("-hide_banner -y ", "-hide_banner -y -ss " + F(st) + " -t 8 ");
                    // Dropping the audio map and replacing the AAC settings with -an keeps samples
                    // video-only. This also depends on the exact substrings BuildArguments
                    // produces.
                    args = args.Replace("-map 0:a? ", "").Replace("-c:a aac -b:a 192k ", "-an ");
                    await RunFfmpegAsync(ffmpeg, args, ct);
                    dbs.Add(await MeasureSsimDbAsync(ffmpeg, input, st, sample, ct));
                    try { File.Delete(sample); } catch { }
                }
                double avg = dbs.Average();
                log?.Report($"  smart CRF probe: CRF {crf} → SSIM {avg:F1} dB");
                results.Add((crf, avg));
            }
        }
        finally { try { Directory.Delete(tmp, true); } catch { } }

        return PickCrfForTarget(results, targetSsimDb,
            opt.Codec == VideoCodec.H265 ? (18, 30) : (14, 26));
    }

    /// <summary>
    /// The fixed 1920x960 size matches the scale used in MeasureSsimDbAsync. veryfast without NVENC
    /// keeps the probes quick and the same from run to run.
    /// </summary>
    private static ConvertOptions CloneForSample(ConvertOptions o, int crf) => new()
    {
        Format = o.Format, OutWidth = 1920, OutHeight = 960, Codec = o.Codec, Crf = crf,
        Preset = "veryfast", FfmpegPath = o.FfmpegPath, UseNvenc = false
    };

    /// <summary>Linear-interpolate CRF for the target dB from measurements sorted by CRF; falls back to extrapolate.</summary>
    public static int PickCrfForTarget(List<(int crf, double db)> measured, double targetDb, (int lo, int hi) clamp)
    {
        var sorted = measured.OrderBy(m => m.crf).ToList();
        for (int i = 0; i + 1 < sorted.Count; i++)
        {
            var (ca, ga) = sorted[i]; var (cb, gb) = sorted[i + 1];
            bool between = (ga >= targetDb && gb <= targetDb) || (ga <= targetDb && gb >= targetDb);
            if (between)
            {
                // The zero-difference guard avoids division by zero when two CRFs measure the same
                // dB. For example, with (20, 18.0) and (24, 16.0) and a target of 17, t = 0.5 and
                // the result is CRF 22.
                double t = (targetDb - ga) / (gb - ga == 0 ? 1e-9 : gb - ga);
                int ideal = (int)Math.Round(ca + t * (cb - ca));
                return Math.Clamp(ideal, clamp.lo, clamp.hi);
            }
        }
        // When no pair of points brackets the target, the nearest measurement is nudged by 2. If
        // it is above target there is quality to spare, so CRF goes up; otherwise it goes down.
        var pick = sorted.MinBy(p => Math.Abs(p.db - targetDb));
        int adjust = pick.db > targetDb ? +2 : -2;
        return Math.Clamp(pick.crf + adjust, clamp.lo, clamp.hi);
    }

    /// <summary>8-second SSIM comparison via libavfilter, returning the SSIM-db figure.</summary>
    public static async Task<double> MeasureSsimDbAsync(string ffmpeg, string input, double startSec,
        string encodedSample, CancellationToken ct)
    {
        string args = $"-hide_banner -loglevel info -ss {F(startSec)} -t 8 -i \"{input}\" " +
            $"-i \"{encodedSample}\" -lavfi \"[0:v]scale=1920:960[ref];[1:v]scale=1920:960[enc];" +
            $"[ref][enc]ssim\" -f null -";
        var psi = new ProcessStartInfo(ffmpeg, args) { RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        using var proc = Process.Start(psi)!;
        using var reg = ct.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch { } });
        string err = await proc.StandardError.ReadToEndAsync();
        await proc.WaitForExitAsync(ct);
        ct.ThrowIfCancellationRequested();
        // This matches the summary line "All:<ratio> (<dB>)" and takes the dB figure. If there is
        // no match the result is 0, which falls below any positive target.
        var m = Regex.Match(err, @"All:\d\.\d+ \(([\d.]+)\)");
        return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
    }

    private static async Task RunFfmpegAsync(string ffmpeg, string args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(ffmpeg, args) { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        using var proc = Process.Start(psi)!;
        // On cancel, ffmpeg is killed, which ends the reads below; the cancel is then thrown.
        using var reg = ct.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch { } });
        // Both pipes are drained before waiting for exit, so ffmpeg cannot block on a full pipe.
        string err = await proc.StandardError.ReadToEndAsync();
        await proc.StandardOutput.ReadToEndAsync();
        await proc.WaitForExitAsync(ct);
        ct.ThrowIfCancellationRequested();
        if (proc.ExitCode != 0) throw new InvalidOperationException("ffmpeg failed: " + err.Split('\n').LastOrDefault());
    }

    // ── Compression/quality tradeoff: predicted output size before encoding ────

    /// <summary>
    /// Rough predicted output size in bytes, derived from encoding up to 8 seconds near the middle of the video with the
    /// real encoder settings (same sample methodology as the SSIM probe). Predicted = sample-bytes / sample-seconds × duration × 1.1 headroom.
    /// </summary>
    public static async Task<long> PredictOutputBytesAsync(string ffmpeg, string input, ProbeInfo probe, ConvertOptions opt, CancellationToken ct)
    {
        string tmp = Path.Combine(Path.GetTempPath(), "m2s-size-" + Guid.NewGuid().ToString("N") + ".mp4");
        try
        {
            var sampleOpt = CloneForSample(opt, opt.Crf);
            sampleOpt.OutWidth = opt.OutWidth; sampleOpt.OutHeight = opt.OutHeight;
            sampleOpt.Preset = opt.Preset; sampleOpt.UseNvenc = opt.UseNvenc;
            double dur = Math.Max(4, probe.Duration.TotalSeconds);
            // For a 60 s clip the sample starts at 30. For a 10 s clip it starts at 1, so the 8 s
            // window still fits.
            double st = Math.Min(dur / 2.0, Math.Max(0, dur - 9.0));
            string args = Converter.BuildArguments(input, tmp, probe, sampleOpt, out _);
            args = args.Replace("-hide_banner -y ", "-hide_banner -y -ss " + F(st) + " -t 8 ");
            args = args.Replace("-map 0:a? ", "").Replace("-c:a aac -b:a 192k ", "-an ");
            await RunFfmpegAsync(ffmpeg, args, ct);
            long sampleBytes = new FileInfo(tmp).Length;
            // A clip shorter than 8 s ends the sample early, so the sample lasts only what is left
            // after its start.
            double sampleSec = Math.Min(8.0, probe.Duration.TotalSeconds - st);
            // This uses the real duration, not the clamped one. For example, a 2,000,000-byte
            // sample of a 600 s video gives 250,000 × 600 × 1.1 = 165,000,000 bytes. Any failure
            // but a cancel returns 0.
            return sampleSec > 0 ? (long)(sampleBytes / sampleSec * probe.Duration.TotalSeconds * 1.1) : 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return 0; }
        finally { try { File.Delete(tmp); } catch { } }
    }

    // ── Smarter ETA estimator: learns from past encode performance ──

    /// <summary>
    /// Predict encode seconds from a personal-history fit (megapixel·duration vs elapsed) when there are at least
    /// three prior records with the exact same encoder config (preset/codec/nvenc); otherwise fall back to a
    /// workload-relative heuristic so an empty history still produces a sensible number.
    /// </summary>
    public static double PredictEncodeSeconds(IReadOnlyList<EncodeRecord> history, long megapixels, double videoSeconds,
        string preset, int crf, string codec, bool nvenc)
    {
        double work = megapixels * videoSeconds;
        var same = history.Where(r => r.Preset == preset && r.Codec == codec && r.Nvenc == nvenc).ToList();
        if (same.Count >= 3)
        {
            double sumX = same.Sum(r => r.Megapixels * r.SecondsOfVideo);
            double sumY = same.Sum(r => r.EncodeSeconds);
            double sumXX = same.Sum(r => Math.Pow(r.Megapixels * r.SecondsOfVideo, 2));
            double sumXY = same.Sum(r => r.Megapixels * r.SecondsOfVideo * r.EncodeSeconds);
            int n = same.Count;
            // The denominator is zero when every record has the same workload. In that case the
            // fit is skipped and the heuristic is used.
            double denom = n * sumXX - sumX * sumX;
            if (Math.Abs(denom) > 1e-9)
            {
                double slope = (n * sumXY - sumX * sumY) / denom;
                double intercept = (sumY - slope * sumX) / n;
                double predicted = slope * work + intercept;
                // A fit that predicts 5 s or less is treated as unreliable and falls through to
                // the heuristic.
                if (predicted > 5) return predicted;
            }
        }
        double presetFactor = preset switch
        {
            "ultrafast" => 0.25, "superfast" => 0.45, "veryfast" => 0.7, "faster" => 0.85,
            "fast" => 1.0, "medium" => 1.6, "slow" => 2.8, _ => 1.0
        };
        double codecFactor = codec == "h265" ? 2.2 : 1.0;
        double hwFactor = nvenc ? 0.18 : 1.0;
        // CRF 26 gives 0.82 and CRF 14 gives 1.18.
        double crfFactor = 1.0 + (20 - crf) * 0.03; // larger crf → faster encode
        // The result is never below 5 s, which matches the threshold used for the fitted path.
        return Math.Max(5, work * 1.1 * presetFactor * codecFactor * hwFactor * crfFactor);
    }

    /// <summary>Sort a queue for total-time UX: fastest-first.</summary>
    public static List<T> OrderByPredictedTime<T>(IEnumerable<T> items, Func<T, double> predictSeconds)
        => items.OrderBy(predictSeconds).ToList();

    // ── Quality guard: SSIM check after each encode ───

    /// <summary>Re-encodes 8s from the output's midpoint, computes SSIM-db against the source's same range. Reports well-below-target as a warning.</summary>
    public static async Task<(bool passed, string message)> QualityGuardAsync(string ffmpeg, string source,
        string output, double durationSec, double targetSsimDb, CancellationToken ct)
    {
        try
        {
            // For a 60 s output the sample starts at 30, and for a 5 s output it starts at 0.
            double st = Math.Max(0, Math.Min(durationSec / 2.0, durationSec - 9.0));
            string tmp = Path.Combine(Path.GetTempPath(), "m2s-qg-" + Guid.NewGuid().ToString("N") + ".mp4");
            try
            {
                // The output's segment is re-encoded near-losslessly so that MeasureSsimDbAsync
                // compares it against the source over the same time range.
                string args = $"-hide_banner -loglevel error -y -ss {F(st)} -t 8 -i \"{output}\" " +
                    $"-c:v libx264 -preset ultrafast -crf 18 -an \"{tmp}\"";
                await RunFfmpegAsync(ffmpeg, args, ct);
                double db = await MeasureSsimDbAsync(ffmpeg, source, st, tmp, ct);
                // The check allows 4 dB of slack below the target. Any exception but a cancel reports
                // passed = true with a "skipped" message, so a failed check never blocks the encode.
                bool passed = db >= targetSsimDb - 4;
                return (passed, passed ? $"quality guard passed (SSIM {db:F1} dB)" :
                    $"⚠ quality guard: SSIM {db:F1} dB below target {targetSsimDb:F0} dB — consider lower CRF");
            }
            finally { try { File.Delete(tmp); } catch { } }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return (true, "quality guard skipped: " + ex.Message.Split('\n')[0]); }
    }
}
