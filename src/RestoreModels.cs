using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Linq;

namespace Max2Studio;

/// <summary>
/// A loaded restore model: one rgb24 frame in, one rgb24 frame out (same size or
/// 4× upscaled). Frames are processed in tiles (<see cref="RestoreEngine"/>).
/// </summary>
public interface IRestoreSession : IDisposable
{
    /// <summary>Selected execution provider: "DirectML" / "CPU" — surfaced to the UI.</summary>
    string ProviderName { get; }

    /// <summary>Model scale factor: 1 = same-size clean-up (SwinIR), 4 = 4× upscale (Real-ESRGAN).</summary>
    int Scale { get; }

    /// <summary>The tile side length fixed at load time (128/256).</summary>
    int TileSize { get; }

    /// <summary>Processes one rgb24 frame. The buffer must hold at least w*h*3 bytes.</summary>
    byte[] ProcessFrame(byte[] frame, int w, int h);
}

/// <summary>
/// Restore session over an ONNX model with an NCHW float32 input tensor and an output
/// scaled by <see cref="Scale"/>. Tiles are inferred one at a time, so the model never
/// sees the whole frame.
/// </summary>
public sealed class OnnxRestoreSession : IRestoreSession
{
    // Feather width (px, tile coords) used when blending overlapping tiles.
    private const int Feather = 64;

    private readonly InferenceSession _session;
    private readonly string _inputName;
    private bool _disposed;

    public string ProviderName { get; }
    public int Scale { get; }
    public int TileSize { get; }

    /// <param name="scale">1 (SwinIR clean-up) or 4 (Real-ESRGAN upscale).</param>
    /// <param name="tileSize">128 or 256 — the fixed tile side length known at load time.</param>
    public OnnxRestoreSession(string modelPath, int scale, int tileSize)
    {
        // Only these two scale/tile values are accepted, since tile buffers are sized from them.
        if (scale != 1 && scale != 4) throw new ArgumentOutOfRangeException(nameof(scale), "Scale must be 1 (SwinIR) or 4 (Real-ESRGAN).");
        if (tileSize != 128 && tileSize != 256) throw new ArgumentOutOfRangeException(nameof(tileSize), "TileSize must be 128 or 256.");
        var (sess, prov) = OnnxSessions.CreateWithProvider(modelPath);
        _session = sess; ProviderName = prov;
        Scale = scale; TileSize = tileSize;
        // The first declared input is assumed to be the NCHW image tensor.
        _inputName = _session.InputMetadata.Keys.First();
    }

    public byte[] ProcessFrame(byte[] frame, int w, int h)
    {
        ObjectDisposedCheck();
        // Extra bytes beyond w*h*3 are allowed and ignored.
        if (frame.Length < w * h * 3) throw new ArgumentException("Frame buffer too small for the given dimensions.");

        // Tiles overlap with a 64 px feather and are blended so seams between separately inferred
        // tiles are smoothed.
        return RestoreEngine.BlendTilesWrapped(frame, w, h, TileSize, Feather, Scale, InferTile);
    }

    /// <summary>One planar RGB tile → planar RGB at tile × Scale, via ONNX inference.</summary>
    private float[,,] InferTile(float[,,] tile)
    {
        // Tiles are square, so dimension 1 gives both height and width.
        int srcSize = tile.GetLength(1);
        int outSize = srcSize * Scale;
        var tensor = new DenseTensor<float>(new[] { 1, 3, srcSize, srcSize });
        for (int c = 0; c < 3; c++)
            for (int y = 0; y < srcSize; y++)
                for (int x = 0; x < srcSize; x++)
                    tensor[0, c, y, x] = tile[c, y, x];

        using var infer = _session.Run(new[] { NamedOnnxValue.CreateFromTensor(_inputName, tensor) });
        // The output is read as 1×3×(size·Scale)² with no shape check; a model with another scale
        // would fail or misread here.
        var output = infer[0].AsTensor<float>();

        var outPlanar = new float[3, outSize, outSize];
        for (int c = 0; c < 3; c++)
            for (int y = 0; y < outSize; y++)
                for (int x = 0; x < outSize; x++)
                    outPlanar[c, y, x] = output[0, c, y, x];
        return outPlanar;
    }

    private void ObjectDisposedCheck()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(OnnxRestoreSession));
    }

    public void Dispose()
    {
        // Dispose is idempotent; later ProcessFrame calls throw ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;
        _session.Dispose();
    }
}
