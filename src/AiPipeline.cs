using System.Diagnostics;
using System.IO;

namespace Max2Studio;

/// <summary>
/// The "one button enhanced conversion" orchestrator: chains the enabled AI stages,
/// each re-encoding the output of the previous one.
///
/// Audio: the AI stages are video-only, so the pipeline caps an AI enhancement with one
/// pass that muxes the ORIGINAL audio back (stream-copied from the source,
/// shortest-limited to the video) — AI conversions keep their audio.
/// </summary>
public static class AiPipeline {
    /// <summary>Test-only: redirects model resolution at a scratch directory.</summary>
    internal static string? ModelDirOverride { get; set; }

    /// <summary>
    /// The test override takes precedence, so tests never touch the real app-data models folder.
    /// </summary>
    public static string ModelDir =>
        ModelDirOverride ?? Path.Combine(ToolPaths.AppDataDir, "models");

    /// <summary>Runs the enabled stages over <paramref name="videoPath"/>, replacing
    /// it in place, and reports each stage's progress as a share of the whole run.</summary>
    public static async Task EnhanceAsync(
        string ffmpeg, string videoPath, ConvertOptions opt, ProbeInfo probe,
        IProgress<ConversionProgress> progress, IProgress<string> log, CancellationToken ct) {
        // Stages run in the order they are added (denoise, then detail, then interpolation). Each
        // stage reads the previous stage's output.
        var stages = new List<(string Name, Func<string, string, IProgress<double>, Task> Run)>();
        if (opt.AiDenoise)
            stages.Add(("AI denoise (SwinIR)",
                (src, dst, p) => RestoreEngine.DenoiseVideoAsync(
                    ModelDir, ffmpeg, src, dst, probe, p, log, ct)));
        if (opt.AiDetailEnhance)
            stages.Add(("AI detail enhancement (Real-ESRGAN x4plus)",
                (src, dst, p) => RestoreEngine.DetailEnhanceVideoAsync(
                    ModelDir, ffmpeg, src, dst, probe, p, log, ct)));
        if (opt.AiInterpolate > 1) {
            // Validated before any stage runs, so a bad factor fails before any work or temp files
            // are created.
            int factor = RifeEngine.ValidateFactor(opt.AiInterpolate);
            stages.Add(($"AI frame interpolation (RIFE v4.26 {factor}x)",
                (src, dst, p) => RifeEngine.InterpolateClipAsync(
                    ModelDir, ffmpeg, src, dst, factor, p, log, ct)));
        }
        // With no stage enabled the source file is left untouched and no progress is reported.
        if (stages.Count == 0) return;

        log.Report("AI enhancement: " + stages.Count + " stage(s) — " +
                   "models download once on first use, then run on your GPU (DirectML) with CPU fallback.");

        string tmpA = videoPath + ".ai-tmpA.mp4";
        string tmpB = videoPath + ".ai-tmpB.mp4";
        // Every temp path is listed here so the finally block removes leftovers after a failure or
        // cancellation.
        var temps = new List<string> { tmpA, tmpB };
        try {
            // The first stage reads the source itself. Later stages alternate between the two temp
            // files, so at most two intermediates exist at once.
            string current = videoPath;
            string nextOut = tmpA;
            for (int i = 0; i < stages.Count; i++) {
                var (name, run) = stages[i];
                // Each stage fills an equal slice of the bar. With 3 stages, stage 2 at 50%
                // reports 1/3 + 0.5/3 = 0.5.
                double baseFrac = (double)i / stages.Count;
                var stageProgress = new Progress<double>(v =>
                    progress.Report(new ConversionProgress {
                        Fraction = Math.Clamp(baseFrac + v / stages.Count, 0, 1),
                        Phase = name,
                    }));
                log.Report("── " + name + " (" + (i + 1) + "/" + stages.Count + ") ──");
                await run(current, nextOut, stageProgress).ConfigureAwait(false);
                // The source is never deleted here, because the mux step still needs it as the
                // audio input.
                if (current != videoPath) {
                    try { File.Delete(current); } catch { }
                }
                current = nextOut;
                // Swapping outputs means the next stage never writes over the file it is reading.
                nextOut = nextOut == tmpA ? tmpB : tmpA;
            }

            // Restore the original audio the AI stages dropped.
            progress.Report(new ConversionProgress { Fraction = 1.0, Phase = "Muxing audio" });
            // The mux writes to a separate file, so the source stays intact and remains the audio
            // source until the mux succeeds.
            string muxed = videoPath + ".ai-mux.mp4";
            temps.Add(muxed);
            await MuxAudioAsync(ffmpeg, current, videoPath, muxed, ct).ConfigureAwait(false);
            // The file is replaced only after a successful mux. On failure the original stays as
            // it was.
            File.Move(muxed, videoPath, overwrite: true);
            log.Report("AI enhancement complete — original audio preserved.");
        } finally {
            foreach (var p in temps) {
                try { if (File.Exists(p)) File.Delete(p); } catch { }
            }
        }
        // This is reached only on success, because exceptions propagate after cleanup.
        progress.Report(new ConversionProgress { Fraction = 1.0, Phase = "AI enhancement" });
    }

    /// <summary>Lossless mux: the AI video stream (stream-copied) + the original
    /// source's audio. The audio is mapped as optional ("?") so a file without audio
    /// still muxes.</summary>
    private static async Task MuxAudioAsync(string ffmpeg, string videoOnly, string audioSource, string dst, CancellationToken ct) {
        var psi = new ProcessStartInfo(ffmpeg) {
            RedirectStandardError = true, RedirectStandardOutput = true,
            UseShellExecute = false, CreateNoWindow = true
        };
        // "1:a?" allows a source with no audio. "-shortest" keeps the audio from outrunning the AI
        // video. "-c copy" avoids re-encoding.
        foreach (var arg in new[] { "-hide_banner", "-y", "-i", videoOnly, "-i", audioSource,
                                    "-map", "0:v:0", "-map", "1:a?", "-c", "copy", "-shortest", dst })
            psi.ArgumentList.Add(arg);
        using var proc = Process.Start(psi)!;
        // On cancel, ffmpeg is killed, which ends the read below and lets go of the temp file.
        using var reg = ct.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch { } });
        // Stderr is drained before waiting, so a full pipe cannot block ffmpeg. Stdout is
        // redirected but never read.
        var stderr = await proc.StandardError.ReadToEndAsync();
        await proc.WaitForExitAsync(ct);
        // A cancelled run is surfaced as cancellation rather than as an exit-code failure.
        if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
        if (proc.ExitCode != 0) {
            try { if (File.Exists(dst)) File.Delete(dst); } catch { }
            throw new InvalidOperationException(
                "Muxing the original audio back failed (exit " + proc.ExitCode + ")." + Environment.NewLine +
                string.Join(Environment.NewLine, stderr.Split('\n').TakeLast(10)));
        }
    }
}
