using System.Globalization;

namespace Max2Studio;

/// <summary>
/// AI restoration passes over a whole video, pipe-in pipe-out like
/// <see cref="RifeEngine.InterpolateClipAsync"/>: ffmpeg decodes rawvideo rgb24 to stdout, each
/// frame goes through an <see cref="IRestoreSession"/>, a second ffmpeg encodes from stdin.
/// </summary>
public static class RestoreEngine
{
    /// <summary>SwinIR colour denoise: same-size clean-up in 128-px tiles.</summary>
    public static Task DenoiseVideoAsync(string modelDir, string ffmpeg, string src, string dst, ProbeInfo probe,
        IProgress<double>? progress, IProgress<string>? log, CancellationToken ct) =>
        RestoreVideoAsync(AiCatalog.SwinirName, 1, modelDir, ffmpeg, src, dst, probe, progress, log, ct);

    /// <summary>Real-ESRGAN x4plus: 4x AI upscale, then rescaled to the original size.</summary>
    public static Task DetailEnhanceVideoAsync(string modelDir, string ffmpeg, string src, string dst, ProbeInfo probe,
        IProgress<double>? progress, IProgress<string>? log, CancellationToken ct) =>
        RestoreVideoAsync(AiCatalog.EsrganName, 4, modelDir, ffmpeg, src, dst, probe, progress, log, ct);

    private static async Task RestoreVideoAsync(string model, int scale, string modelDir, string ffmpeg,
        string src, string dst, ProbeInfo probe, IProgress<double>? progress, IProgress<string>? log, CancellationToken ct)
    {
        if (!File.Exists(src)) throw new FileNotFoundException("Source video not found: " + src, src);
        ModelEntry entry = AiCatalog.Find(model) ?? throw new InvalidOperationException($"The {model} model is not in the AI catalog.");

        // 0..0.05 for the model download, the pump spans 0.05..1.0 (as RifeEngine does).
        var dlProg = new Progress<double>(v => progress?.Report(v * 0.05));
        string modelPath = await ModelStore.EnsureAsync(modelDir, entry, dlProg, ct).ConfigureAwait(false);

        using IRestoreSession session = new OnnxRestoreSession(modelPath, scale, 128);
        log?.Report($"{entry.Name} model ready — running on {session.ProviderName}.");
        await RestoreClipAsync(session, ffmpeg, src, dst, probe, progress, ct).ConfigureAwait(false);
        log?.Report("Restored video written: " + dst);
    }

    /// <summary>
    /// Decoder stdout → <paramref name="session"/> frame by frame (a 4x result is scaled back to
    /// the source size) → encoder stdin; progress runs 0.05..1 over the frames.
    /// </summary>
    internal static async Task RestoreClipAsync(IRestoreSession session, string ffmpeg, string src, string dst,
        ProbeInfo probe, IProgress<double>? progress, CancellationToken ct)
    {
        // The source here is the converted file, so its size is read again; the original probe
        // only stands in for a missing frame rate.
        ProbeInfo info = await Converter.ProbeAsync(ffmpeg, src, ct).ConfigureAwait(false);
        int w = info.Width, h = info.Height;
        double fps = info.Fps > 0 ? info.Fps : probe.Fps > 0 ? probe.Fps : 30;
        long expectedFrames = Math.Max(1, (long)Math.Round(info.Duration.TotalSeconds * fps));

        string decArgs = "-hide_banner -i " + RifeEngine.Q(src) + " -map 0:v:0 -f rawvideo -pix_fmt rgb24 -";
        string encArgs = "-hide_banner -y -f rawvideo -pix_fmt rgb24 -s " + w + "x" + h +
                         " -r " + fps.ToString("0.######", CultureInfo.InvariantCulture) + " -i -" +
                         " -an -c:v libx264 -preset veryfast -crf 16 -pix_fmt yuv420p " + RifeEngine.Q(dst);

        async Task Pump(Stream inRaw, Stream outRaw)
        {
            var frame = new byte[checked(w * h * 3)];
            long done = 0;
            while (await RifeEngine.ReadExactAsync(inRaw, frame, ct).ConfigureAwait(false) == frame.Length)
            {
                byte[] restored = session.ProcessFrame(frame, w, h);
                if (session.Scale > 1) restored = Downscale(restored, w, h, session.Scale);
                await outRaw.WriteAsync(restored, 0, restored.Length, ct).ConfigureAwait(false);
                progress?.Report(0.05 + 0.95 * Math.Min(1.0, ++done / (double)expectedFrames));
            }
            await outRaw.FlushAsync(ct).ConfigureAwait(false);
        }

        await RifeEngine.PumpFramesAsync(ffmpeg, decArgs, encArgs, Pump, "AI restoration", dst, ct).ConfigureAwait(false);
        progress?.Report(1.0);
    }

    /// <summary>Area-average an rgb24 frame of (w·scale)×(h·scale) back down to w×h.</summary>
    private static byte[] Downscale(byte[] big, int w, int h, int scale)
    {
        var small = new byte[w * h * 3];
        int bw = w * scale, n = scale * scale;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                for (int c = 0; c < 3; c++)
                {
                    int sum = 0;
                    for (int dy = 0; dy < scale; dy++)
                        for (int dx = 0; dx < scale; dx++)
                            sum += big[((y * scale + dy) * bw + x * scale + dx) * 3 + c];
                    small[(y * w + x) * 3 + c] = (byte)((sum + n / 2) / n);
                }
        return small;
    }

    /// <summary>
    /// Runs <paramref name="infer"/> over the frame in tile×tile tiles that overlap by
    /// <paramref name="feather"/> and blends the overlaps with feathered weights, so no seam
    /// shows. Tiles wrap around horizontally, since an equirectangular frame is continuous across
    /// its left and right edges; rows past the bottom repeat the last row. Each tile goes in as
    /// planar RGB floats [3, tile, tile] in 0..1 and comes back as [3, tile·scale, tile·scale].
    /// Returns the rgb24 frame of (w·scale)×(h·scale).
    /// </summary>
    public static byte[] BlendTilesWrapped(byte[] frame, int w, int h, int tile, int feather, int scale,
        Func<float[,,], float[,,]> infer)
    {
        int step = Math.Max(1, tile - Math.Min(feather, tile - 1));
        int ow = w * scale, oh = h * scale, ot = tile * scale;
        var acc = new float[3, oh, ow];
        var wsum = new float[oh, ow];

        var rows = new List<int>();
        for (int y = 0; ; y += step)
        {
            rows.Add(Math.Min(y, Math.Max(0, h - tile)));
            if (rows[rows.Count - 1] + tile >= h) break;
        }

        // Weight rises from the tile edge over the feather width, so overlapping tiles fade into
        // each other; it never reaches 0, so every covered pixel has weight.
        var ramp = new float[ot];
        for (int i = 0; i < ot; i++)
            ramp[i] = Math.Min(1f, Math.Min(i + 1, ot - i) / (float)Math.Max(1, feather * scale));

        var input = new float[3, tile, tile];
        foreach (int y0 in rows)
            for (int x0 = 0; x0 < w; x0 += step)
            {
                for (int ty = 0; ty < tile; ty++)
                {
                    int sy = Math.Min(y0 + ty, h - 1);
                    for (int tx = 0; tx < tile; tx++)
                    {
                        int i = (sy * w + (x0 + tx) % w) * 3;
                        for (int c = 0; c < 3; c++) input[c, ty, tx] = frame[i + c] / 255f;
                    }
                }
                var output = infer(input);
                for (int oy = 0; oy < ot; oy++)
                {
                    int dy = y0 * scale + oy;
                    if (dy >= oh) break;
                    for (int ox = 0; ox < ot; ox++)
                    {
                        int dx = (x0 * scale + ox) % ow;
                        float wt = ramp[ox] * ramp[oy];
                        for (int c = 0; c < 3; c++) acc[c, dy, dx] += output[c, oy, ox] * wt;
                        wsum[dy, dx] += wt;
                    }
                }
            }

        var result = new byte[ow * oh * 3];
        for (int y = 0; y < oh; y++)
            for (int x = 0; x < ow; x++)
                for (int c = 0; c < 3; c++)
                    result[(y * ow + x) * 3 + c] = (byte)Math.Round(Math.Min(1f, Math.Max(0f, acc[c, y, x] / wsum[y, x])) * 255f);
        return result;
    }
}
