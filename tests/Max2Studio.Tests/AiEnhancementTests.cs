/*
 * Runs the AI restoration and interpolation paths against real ffmpeg and small ONNX models from
 * OnnxModels. It covers tiled restoration through OnnxRestoreSession, blending in RestoreEngine,
 * interpolation through OnnxRifeSession and RifeEngine's decode-session-encode pump, the cleanup
 * after a failed encode, and ModelStore's digest check. Frame builds the packed rgb24 buffers that
 * the sessions take. The tests share the xUnit collection "app", so they never run in parallel
 * with other tests of that collection.
 */
using System.Security.Cryptography;

namespace Max2Studio.Tests;

[Collection("app")]
public class AiEnhancementTests
{
    /// <summary>
    /// Fills a packed rgb24 buffer row by row, three bytes per pixel. Channel c of pixel (x, y)
    /// sits at (y * w + x) * 3 + c, so in a 200-wide frame the green byte of (1, 0) is index 4. The
    /// cast keeps only the low byte of each px value.
    /// </summary>
    private static byte[] Frame(int w, int h, Func<int, int, int, int> px)
    {
        var f = new byte[w * h * 3];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) for (int c = 0; c < 3; c++) f[(y * w + x) * 3 + c] = (byte)px(x, y, c);
        return f;
    }

    [Fact]
    public async Task DenoisePipeRestoresEveryFrameThroughTheOnnxSession()
    {
        string dir = Media.NewDir("restore");
        string dst = Path.Combine(dir, "restored.mp4");
        // The second argument matches the model's scale: 1 here, where the halving model keeps the
        // frame size, and 4 for Upscale4 below.
        using var session = new OnnxRestoreSession(OnnxModels.Halve(dir), 1, 128);
        var reports = new List<double>();
        // SyncProgress adds each fraction on the reporting thread. So the list is complete once
        // the await returns, and its last entry must be 1.0.
        await RestoreEngine.RestoreClipAsync(session, Media.Ffmpeg, Media.Small, dst, new ProbeInfo(),
            new SyncProgress<double>(reports), CancellationToken.None);

        Assert.Contains("width=256\nheight=128", Media.Ffprobe(dst, "stream=width,height"));
        // count_frames decodes the whole stream, so this checks that all 25 frames really came out
        // of the pipe, not just the count the container declares.
        Assert.Contains("nb_read_frames=25", Media.Run("/usr/bin/ffprobe", $"-v error -count_frames -show_entries stream=nb_read_frames -of default=nw=1 \"{dst}\""));
        // the model halves every value: the output is darker than the source
        async Task<double> Mean(string f) => (await FrameAnalysis.DecodeOneFrameAsync(Media.Ffmpeg, f, 0.5, 64, 32, CancellationToken.None)).Average(b => (double)b);
        // Halving every byte should put one decoded frame's mean at about half the source's. The
        // 0.4 to 0.6 band allows for encoder loss.
        Assert.InRange(await Mean(dst) / await Mean(Media.Small), 0.4, 0.6);
        Assert.Equal(1.0, reports.Last());
    }

    [Fact]
    public void OnnxRestoreSessionUpscalesFourTimesAndBlendsWithoutSeams()
    {
        using var session = new OnnxRestoreSession(OnnxModels.Upscale4(Media.NewDir("up4")), 4, 128);
        // The pattern varies along both axes and per channel, so a misplaced tile or a shifted
        // seam changes the compared bytes.
        var src = Frame(200, 100, (x, y, c) => (x * 3 + y * 5 + c * 40) % 256);
        var big = session.ProcessFrame(src, 200, 100);
        // 800 * 400 * 3 = 960,000 bytes. The loop checks channel 1 on a grid that steps 5 across
        // and 7 down. Output (5, 7), for example, must equal source (1, 1), which is byte (1 * 200
        // + 1) * 3 + 1 = 604.
        Assert.Equal(800 * 400 * 3, big.Length);
        // nearest 4x: output pixel (x, y) is source pixel (x/4, y/4), across every tile overlap
        for (int y = 0; y < 400; y += 7)
            for (int x = 0; x < 800; x += 5)
                Assert.Equal(src[(y / 4 * 200 + x / 4) * 3 + 1], big[(y * 800 + x) * 3 + 1]);
    }

    [Theory]
    [InlineData(300, 150)]  // wider than a tile: tiles wrap across the left/right edge
    [InlineData(40, 30)]    // smaller than a tile
    public void BlendTilesWrappedKeepsAFrameUnderAnIdentityModel(int w, int h)
    {
        // 300×150 spans several 64-pixel tiles; 40×30 is smaller than one.
        var src = Frame(w, h, (x, y, c) => (x * 7 + y * 3 + c * 50) % 256);
        int calls = 0;
        // Tile size 64 and scale 1. The callback counts its calls, checks that each tile tensor's
        // third dimension is 64, and returns the tile unchanged. Any fault in wrapping or blending
        // therefore shows up as a byte that differs from src.
        var result = RestoreEngine.BlendTilesWrapped(src, w, h, 64, 16, 1, t => { calls++; Assert.Equal(64, t.GetLength(2)); return t; });
        Assert.Equal(src, result);
        // At least one call proves the model ran, even for the frame that is smaller than a tile.
        Assert.True(calls >= 1);
    }

    [Fact]
    public async Task RifeSessionInterpolatesAndThePipeDoublesTheFrames()
    {
        string dir = Media.NewDir("rife");
        using var lerp = new OnnxRifeSession(OnnxModels.Lerp(dir));
        // The test demands the CPU execution provider.
        Assert.Equal("CPU", lerp.ProviderName);
        var a = Frame(70, 30, (_, _, _) => 40);
        var b = Frame(70, 30, (_, _, _) => 200);
        // Linear blend: 40 + (200 - 40) * 0.5 = 120 in every byte.
        Assert.All(lerp.Interpolate(a, b, 70, 30, 0.5), v => Assert.Equal(120, v));
        using var first = new OnnxRifeSession(OnnxModels.FirstOf7(dir));
        // FirstOf7 gives back its first input, so the result equals a byte for byte.
        Assert.Equal(a, first.Interpolate(a, b, 70, 30, 0.5));

        // decode → session → encode, as RifeEngine.InterpolateClipAsync wires it
        string dst = Path.Combine(dir, "x2.mp4");
        // Decoder side: the first video stream, scaled to 128×64, goes to stdout as raw rgb24.
        string dec = $"-hide_banner -i \"{Media.Equirect}\" -map 0:v:0 -vf scale=128:64 -f rawvideo -pix_fmt rgb24 -";
        // The encoder reads the same raw size from stdin at 50 fps, twice the source's 25, so
        // doubling the frames keeps the 2 s length.
        string enc = $"-hide_banner -y -f rawvideo -pix_fmt rgb24 -s 128x64 -r 50 -i - -c:v libx264 -preset ultrafast -pix_fmt yuv420p \"{dst}\"";
        await RifeEngine.PumpFramesAsync(Media.Ffmpeg, dec, enc,
            (i, o) => RifeEngine.InterpolateStreamAsync(lerp, i, o, 128, 64, 2, null, 50, CancellationToken.None),
            "Frame interpolation", dst, CancellationToken.None);
        // 50 source frames (2 s at 25 fps) plus one new frame between each neighbouring pair gives
        // 50 + 49 = 99.
        Assert.Contains("nb_read_frames=99", Media.Run("/usr/bin/ffprobe", $"-v error -count_frames -show_entries stream=nb_read_frames -of default=nw=1 \"{dst}\""));
    }

    [Fact]
    public async Task AFailedEncodeLeavesNoOutput()
    {
        // A stale file already at the output path must be gone afterwards as well.
        string dst = Path.Combine(Media.NewDir("badenc"), "out.mp4");
        File.WriteAllText(dst, "stale");
        // The encoder names a codec that does not exist, so the encode side fails. The frame step
        // only drains the decoder into Stream.Null.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => RifeEngine.PumpFramesAsync(Media.Ffmpeg,
            $"-hide_banner -i \"{Media.Equirect}\" -f rawvideo -pix_fmt rgb24 -", $"-hide_banner -y -f rawvideo -i - -c:v nosuchcodec \"{dst}\"",
            (i, o) => i.CopyToAsync(Stream.Null), "AI restoration", dst, CancellationToken.None));
        Assert.Contains("encoder failed", ex.Message);
        Assert.False(File.Exists(dst));
    }

    [Fact]
    public async Task ModelStoreVerifiesTheDownloadAndKeepsNothingOnAWrongDigest()
    {
        // 3 << 20 = 3,145,728 bytes from seed 7, so every run serves the same body.
        var body = new byte[3 << 20];
        new Random(7).NextBytes(body);
        string sha;
        // The expected digest is lowercase hex with no dashes, as ModelEntry is given it.
        using (var s = SHA256.Create()) sha = BitConverter.ToString(s.ComputeHash(body)).Replace("-", "").ToLowerInvariant();
        // The handler ignores the request and answers 200 with the same body every time.
        using var server = new LocalServer(_ => (200, body));
        string dir = Media.NewDir("models");
        var good = new ModelEntry("t", "t.onnx", server.Url + "t.onnx", sha, body.Length, "", "", "");
        var reports = new List<double>();
        // With a matching digest the file is kept with the exact bytes served, and progress ends
        // at 1.0.
        string path = await ModelStore.EnsureAsync(dir, good, new SyncProgress<double>(reports), CancellationToken.None);
        Assert.Equal(body, File.ReadAllBytes(path));
        Assert.Equal(1.0, reports.Last());

        // Same body under another file name with a different expected digest. The download must
        // fail with an integrity message and leave no file at LocalPath.
        var bad = good with { File = "bad.onnx", Sha256 = new string('0', 64) };
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => ModelStore.EnsureAsync(dir, bad, null, CancellationToken.None));
        Assert.Contains("integrity", ex.Message);
        Assert.False(File.Exists(ModelStore.LocalPath(dir, bad)));
    }
}
