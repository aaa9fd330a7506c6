using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Max2Studio;

/// <summary>
/// RIFE frame-interpolation pipelines built on <see cref="IRifeSession"/>:
///
///   * <see cref="InterpolateFramesAsync"/> — in-memory pass over a list of frames, one 2x level
///     for 2x and two for 4x.
///   * <see cref="InterpolateStreamAsync"/> — raw-RGB24 byte pump (decoder stdout → encoder stdin).
///     This is what <see cref="InterpolateClipAsync"/> drives; memory stays flat regardless of
///     clip length.
///   * <see cref="InterpolateClipAsync"/> — ffmpeg decode → rawvideo stdin pipe, with progress
///     counted over the frames written to the encoder. Never stages the clip on disk.
/// </summary>
public static class RifeEngine
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Valid totals for the interpolation multiplier: 1=Off, 2, 4.</summary>
    public static int ValidateFactor(int factor) => factor switch
    {
        1 => 1,
        2 => 2,
        4 => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(factor), "Interpolation factor must be 1 (off), 2, or 4."),
    };

    /// <summary>How many output frames an N-in / factor interpolation produces.</summary>
    public static int OutputFrameCount(int n, int factor)
    {
        factor = ValidateFactor(factor);
        // Zero or one frame has no gap to fill, so the count is returned unchanged; negative input
        // becomes 0.
        if (n <= 1) return Math.Max(0, n);
        // 2x: exactly N·2-1. 4x is reached as two 2x levels (N·2-1, then (N·2-1)·2-1 = N·4-3).
        return n * factor - (factor - 1);
    }

    /// <summary>
    /// Interpolate a frame sequence <paramref name="factor"/>x by RIFE. In-memory list form: one
    /// level for 2x, two levels for 4x. Output count = N·factor-(factor-1). The clip path uses the
    /// streaming byte-pump pipeline instead — this stays for in-memory callers.
    /// </summary>
    public static async Task<List<byte[]>> InterpolateFramesAsync(
        IRifeSession session,
        IList<byte[]> frames,
        int w, int h, int factor,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        factor = ValidateFactor(factor);
        var cur = frames.ToList();
        if (factor == 1 || cur.Count <= 1)
        {
            progress?.Report(1.0);
            return cur;
        }

        int levels = factor == 2 ? 1 : 2;     // each level is one 2x pass
        // This is only used as a guard that at least one midpoint exists. Per-level progress uses
        // levelTotal, which grows on the second 4x level (e.g. 10 frames: 9 gaps, then 18).
        long totalMids = (long)(cur.Count - 1) * (factor - 1);

        for (int lvl = 0; lvl < levels; lvl++)
        {
            ct.ThrowIfCancellationRequested();
            long levelTotal = cur.Count - 1;
            long levelDone = 0;
            var next = new List<byte[]>(cur.Count * 2 - 1);
            for (int i = 0; i < cur.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                next.Add(cur[i]);
                if (i + 1 < cur.Count)
                {
                    byte[] a = cur[i], b = cur[i + 1];
                    // Inference runs off the caller's thread. The token only stops a run that has
                    // not started; an Interpolate call already under way finishes.
                    byte[] mid = await Task.Run(() => session.Interpolate(a, b, w, h, 0.5), ct).ConfigureAwait(false);
                    next.Add(mid);
                    levelDone++;
                    // Progress is level-weighted: at 4x, the first level covers 0..0.5 and the
                    // second covers 0.5..1.0, whatever their frame counts.
                    if (totalMids > 0) progress?.Report((lvl + (double)levelDone / Math.Max(1, levelTotal)) / levels);
                }
            }
            cur = next;
        }

        progress?.Report(1.0);
        return cur;
    }

    /// <summary>
    /// Byte-stream interpolation. Reads fixed-size raw RGB24 frames from <paramref name="inRaw"/>,
    /// writes <c>N·factor-(factor-1)</c> raw RGB24 frames to <paramref name="outRaw"/>. No file I/O: in a
    /// ffmpeg pipeline, <paramref name="inRaw"/> is the decoder's stdout and
    /// <paramref name="outRaw"/> the encoder's stdin. Memory is two source frames plus the
    /// session's working set, regardless of clip length.
    /// </summary>
    /// <param name="w">Pixel width of each raw frame.</param>
    /// <param name="h">Pixel height of each raw frame.</param>
    /// <param name="totalFramesHint">
    /// Raw frame count from probing (0/null if unknown) — used only for the progress denominator.
    /// </param>
    public static async Task InterpolateStreamAsync(
        IRifeSession session,
        Stream inRaw, Stream outRaw,
        int w, int h, int factor,
        IProgress<double>? progress,
        long? totalFramesHint,
        CancellationToken ct)
    {
        factor = ValidateFactor(factor);
        // checked makes an oversized frame (width·height·3 past int range) throw OverflowException
        // instead of allocating a wrapped, wrong-sized buffer. Example: 1920x1080 gives 6,220,800
        // bytes per frame.
        int fb = checked(w * h * 3);
        var buf = new byte[fb];
        byte[]? prev = null;
        long inFrames = 0, outFrames = 0;
        // A hint larger than int range is clamped before counting. With no hint, progress only
        // reports at the end.
        long wantOut = totalFramesHint switch
        {
            { } t => OutputFrameCount((int)Math.Min(t, int.MaxValue), factor),
            _ => 0,             // progress unknown until stream closes
        };

        async Task EmitGap(byte[] a, byte[] b)
        {
            // The source frame is emitted first, followed by the frames generated between it and the next one.
            await outRaw.WriteAsync(a, ct).ConfigureAwait(false);
            if (factor >= 2)
            {
                byte[] mid = session.Interpolate(a, b, w, h, 0.5);
                if (factor == 2)
                {
                    await outRaw.WriteAsync(mid, ct).ConfigureAwait(false);
                }
                else
                {
                    // 4x splits each gap twice. The quarter frames come from the midpoint, so q1
                    // and q3 depend on mid, and the write order a, q1, mid, q3 keeps time order.
                    byte[] q1 = session.Interpolate(a, mid, w, h, 0.5);
                    byte[] q3 = session.Interpolate(mid, b, w, h, 0.5);
                    await outRaw.WriteAsync(q1, ct).ConfigureAwait(false);
                    await outRaw.WriteAsync(mid, ct).ConfigureAwait(false);
                    await outRaw.WriteAsync(q3, ct).ConfigureAwait(false);
                }
            }
        }

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            int bytes = await ReadExactAsync(inRaw, buf, ct).ConfigureAwait(false);
            if (bytes == 0) break;
            // A short read means the stream ended mid-frame; those bytes are dropped and the last
            // whole frame still goes out below.
            if (bytes < fb) break;           // partial trailing frame — ffmpeg writes whole frames, ignore

            // Each frame gets its own array because buf is overwritten by the next read while prev
            // must still hold the earlier frame for the next gap.
            var cur = new byte[fb];
            Buffer.BlockCopy(buf, 0, cur, 0, fb);
            inFrames++;

            if (prev is not null)
            {
                await EmitGap(prev, cur).ConfigureAwait(false);
                // Each gap emits the left source frame plus factor-1 generated ones, so exactly
                // factor frames per gap.
                outFrames += factor;
            }

            prev = cur;
            if (wantOut > 0)
                progress?.Report(Math.Clamp((double)outFrames / wantOut, 0.0, 1.0));
        }

        // The final source frame has no following frame, so it is written alone. This is the
        // "-(factor-1)" in the count: 3 inputs at 4x give 2·4+1 = 9 frames.
        if (prev is not null)
        {
            await outRaw.WriteAsync(prev, ct).ConfigureAwait(false);
            outFrames++;
        }

        await outRaw.FlushAsync(ct).ConfigureAwait(false);
        progress?.Report(1.0);
    }

    /// <summary>Fill <paramref name="buf"/> exactly, or return the partial count at EOF.</summary>
    internal static async Task<int> ReadExactAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        int off = 0;
        while (off < buf.Length)
        {
            // ReadAsync on a pipe may return fewer bytes than asked, so the loop keeps reading
            // until the frame is full or the stream returns 0 at end.
            int n = await s.ReadAsync(buf.AsMemory(off, buf.Length - off), ct).ConfigureAwait(false);
            if (n == 0) break;
            off += n;
        }
        return off;
    }

    /// <summary>
    /// Interpolate a whole video <paramref name="factor"/>x, pipe-in pipe-out: ffmpeg decodes the
    /// source to rawvideo on stdout, we pump it through <see cref="InterpolateStreamAsync"/>, and
    /// a second ffmpeg encodes the interpolated raw stream on stdin. No intermediate frame files
    /// are written anywhere — memory stays flat regardless of clip length.
    /// </summary>
    /// <param name="factor">Interpolation multiplier: 1 = off (throws), 2 = RIFE 2x, 4 = RIFE 2x twice.</param>
    /// <param name="progress">0..1, measured over the frames written to the encoder so it's live for long clips.</param>
    /// <param name="log">Plain-English status lines.</param>
    public static async Task InterpolateClipAsync(
        string modelDir, string ffmpeg, string srcVideo, string dstVideo, int factor,
        IProgress<double>? progress, IProgress<string>? log, CancellationToken ct)
    {
        factor = ValidateFactor(factor);
        // Validation allows 1, but a clip pass at 1x would only re-encode, so it is rejected here.
        if (factor == 1) throw new ArgumentException("Factor 1 (off) does nothing — pass 2 or 4.", nameof(factor));
        if (!File.Exists(srcVideo)) throw new FileNotFoundException("Source video not found: " + srcVideo, srcVideo);

        ModelEntry entry = AiCatalog.Find(AiCatalog.RifeName) ?? throw new InvalidOperationException("RIFE model is not in the AI catalog.");

        // 0..0.05 reserved for the model download; the decode+run+encode pump spans 0.05..1.0.
        var dlProg = new Progress<double>(v => progress?.Report(v * 0.05));
        string modelPath = await ModelStore.EnsureAsync(modelDir, entry, dlProg, ct).ConfigureAwait(false);
        log?.Report("RIFE v4.26 model ready.");

        ProbeInfo info = await Converter.ProbeAsync(ffmpeg, srcVideo, ct).ConfigureAwait(false);
        int w = info.Width, h = info.Height;
        // A missing frame rate falls back to 30 fps, which feeds both the output rate and the
        // frame-count estimate.
        double sourceFps = info.Fps > 0 ? info.Fps : 30;
        if (w <= 0 || h <= 0) throw new InvalidOperationException("Couldn't determine the video dimensions of " + srcVideo);
        double targetFps = sourceFps * factor;

        // Expected frame counts are estimated from the probed duration and frame rate; they serve
        // as the progress denominator and the log line.
        long expectedInFrames = Math.Max(1, (long)Math.Round(info.Duration.TotalSeconds * sourceFps));
        // The estimate does not cap the encoder, which takes every frame the pump writes, so a
        // probe that is off only skews progress.
        long expectedOutFrames = OutputFrameCount((int)Math.Min(expectedInFrames, int.MaxValue), factor);

        using var session = new OnnxRifeSession(modelPath);
        log?.Report($"Interpolating {factor}x on {session.ProviderName} " +
                    $"({w}x{h} @ {sourceFps.ToString("0.##", Inv)}fps -> {targetFps.ToString("0.##", Inv)}fps).");

        // -f rawvideo forces the raw RGB24 frame layout.
        string decArgs = "-hide_banner -i " + Q(srcVideo) + " -map 0:v:0 -f rawvideo -pix_fmt rgb24 -";
        // The encoder must be told the raw size and rate, because rawvideo on stdin carries no
        // header. These must match the w, h and RGB24 layout the pump writes.
        string encArgs = "-hide_banner -y -f rawvideo -pix_fmt rgb24 -s " + w + "x" + h +
                         " -r " + targetFps.ToString("0.######", Inv) + " -i -" +
                         "  -an -c:v libx264 -preset veryfast -crf 16 -pix_fmt yuv420p " + Q(dstVideo);

        // Progress spans remaining 0.05/1.0: the byte-stream pump reports 0..1 over output frames.
        var pumpProg = new Progress<double>(v => progress?.Report(0.05 + v * 0.95));
        await PumpFramesAsync(ffmpeg, decArgs, encArgs,
            (inRaw, outRaw) => InterpolateStreamAsync(session, inRaw, outRaw, w, h, factor, pumpProg, expectedInFrames, ct),
            "Frame interpolation", dstVideo, ct).ConfigureAwait(false);
        log?.Report($"Interpolated {expectedOutFrames} frames ({factor}x).");

        log?.Report("Interpolated video written: " + dstVideo);
    }

    /// <summary>
    /// Wire the two ffmpeg processes: decoder stdout → <paramref name="pump"/> (<see cref="InterpolateStreamAsync"/>,
    /// or RestoreEngine's frame restorer) → encoder stdin, plus both stderrs concurrently.
    /// Orchestration detail kept in one place.
    /// </summary>
    internal static async Task PumpFramesAsync(
        string ffmpeg, string decArgs, string encArgs,
        Func<Stream, Stream, Task> pump, string stage,
        string dstVideo, CancellationToken ct)
    {
        // Arg values use real double quotes — ProcessStartInfo.Arguments is passed as-is to CreateProcess.
        var decInfo = NewPsi(ffmpeg, decArgs);
        decInfo.RedirectStandardOutput = true;
        var encInfo = NewPsi(ffmpeg, encArgs);
        encInfo.RedirectStandardInput = true;

        using var dec = new Process { StartInfo = decInfo, EnableRaisingEvents = true };
        using var enc = new Process { StartInfo = encInfo, EnableRaisingEvents = true };

        // Ffmpeg spams stderr; drain both concurrently so we never block the pump on its buffer.
        var decErr = new Queue<string>();
        var encErr = new Queue<string>();
        // Only the last 25 stderr lines are kept per process, enough for the error message without
        // growing on long clips. The lock is needed because events arrive on pool threads while
        // Tail may read.
        dec.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (decErr) { decErr.Enqueue(e.Data); while (decErr.Count > 25) decErr.Dequeue(); } };
        enc.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (encErr) { encErr.Enqueue(e.Data); while (encErr.Count > 25) encErr.Dequeue(); } };

        dec.Start();
        enc.Start();
        // Both stderrs are read asynchronously from the start; an unread stderr pipe could fill
        // and stall ffmpeg, and so the whole pipeline.
        dec.BeginErrorReadLine();
        enc.BeginErrorReadLine();
        // On cancellation both processes are killed, which also unblocks any pending read or write
        // on their pipes.
        using var reg = ct.Register(() =>
        {
            try { if (!dec.HasExited) dec.Kill(entireProcessTree: true); } catch { }
            try { if (!enc.HasExited) enc.Kill(entireProcessTree: true); } catch { }
        });

        Exception? pumpError = null;
        await Task.Run(async () =>
        {
            try
            {
                await pump(dec.StandardOutput.BaseStream, enc.StandardInput.BaseStream).ConfigureAwait(false);
            }
            catch (Exception ex) { pumpError = ex; }
            finally { try { enc.StandardInput.Close(); } catch { } }
        }, ct).ConfigureAwait(false);

        // Nobody reads the decoder's output any more; stop it so it can't block on a full pipe.
        if (pumpError is not null)
        {
            try { if (!dec.HasExited) dec.Kill(entireProcessTree: true); } catch { }
        }

        try { if (!enc.HasExited) enc.StandardInput.Close(); } catch { }
        // Both processes are awaited before exit codes are read; ExitCode is only valid once a
        // process has exited.
        await dec.WaitForExitAsync(ct).ConfigureAwait(false);
        await enc.WaitForExitAsync(ct).ConfigureAwait(false);

        // Cancellation is checked first, so killed processes' non-zero exit codes surface as
        // cancellation rather than as decoder or encoder failures.
        if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
        if (pumpError is not null)
            throw new InvalidOperationException($"{stage} failed: {pumpError.Message}", pumpError);
        // Decoder failure is reported before the encoder's, since a dead decoder usually makes the
        // encoder fail too.
        if (dec.ExitCode != 0)
            throw new InvalidOperationException($"The video decoder failed (exit {dec.ExitCode}).{Environment.NewLine}{Tail(decErr)}");
        if (enc.ExitCode != 0)
        {
            // An encode failure leaves a half-written file; never hand it back as success.
            try { if (File.Exists(dstVideo)) File.Delete(dstVideo); } catch { }
            throw new InvalidOperationException($"The video encoder failed (exit {enc.ExitCode}).{Environment.NewLine}{Tail(encErr)}");
        }
    }

    static string Tail(Queue<string> q) { lock (q) return string.Join(Environment.NewLine, q); }

    /// <summary>Process start info for ffmpeg, using its full path when the file exists.</summary>
    static ProcessStartInfo NewPsi(string ffmpeg, string args)
    {
        string exe = ffmpeg;
        // A relative path that exists is made absolute. Otherwise the name is passed through for
        // normal executable lookup; errors in the check are ignored for the same reason.
        try { if (!string.IsNullOrWhiteSpace(ffmpeg) && File.Exists(ffmpeg)) exe = Path.GetFullPath(ffmpeg); } catch { }
        return new ProcessStartInfo(exe, args) { RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
    }

    /// <summary>
    /// Embedded double quotes are stripped instead of escaped, so a path containing one is changed
    /// rather than quoted.
    /// </summary>
    internal static string Q(string s) => "\"" + s.Replace("\"", "") + "\"";
}
