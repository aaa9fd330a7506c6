using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Max2Studio;

/// <summary>
/// RIFE over an ONNX model, kept loaded across frames. The model takes either one 7-channel input
/// (both frames and the timestep plane) or separate frame and timestep inputs, read from its
/// metadata; frames are padded to the size the model needs and cropped back.
/// </summary>
public sealed class OnnxRifeSession : IRifeSession
{
    // Padding multiple for models whose height and width are dynamic.
    private const int PadMultiple = 64;

    private readonly InferenceSession _session;
    private readonly List<string> _frameInputs = new();
    private readonly string? _timeInput;
    private readonly int[] _timeDims = Array.Empty<int>();
    private readonly int[] _frameDims;

    public string ProviderName { get; }

    public OnnxRifeSession(string modelPath)
    {
        var (sess, prov) = OnnxSessions.CreateWithProvider(modelPath);
        _session = sess; ProviderName = prov;
        _frameDims = new[] { 1, 3, -1, -1 };
        foreach (var (name, meta) in _session.InputMetadata)
        {
            var d = meta.Dimensions;
            if (d.Length == 4 && (d[1] == 3 || d[1] == 7)) { _frameInputs.Add(name); _frameDims = d; }
            else { _timeInput = name; _timeDims = d; }
        }
        if (_frameInputs.Count == 0) throw new InvalidOperationException("The RIFE model has no frame input.");
    }

    /// <summary>The rgb24 frame at <paramref name="t"/> (0..1) between <paramref name="a"/> and <paramref name="b"/>.</summary>
    public byte[] Interpolate(byte[] a, byte[] b, int w, int h, double t)
    {
        int ph = _frameDims[2] > 0 ? _frameDims[2] : (h + PadMultiple - 1) / PadMultiple * PadMultiple;
        int pw = _frameDims[3] > 0 ? _frameDims[3] : (w + PadMultiple - 1) / PadMultiple * PadMultiple;
        if (ph < h || pw < w) throw new ArgumentException($"The RIFE model takes at most {pw}x{ph} frames.");

        var inputs = new List<NamedOnnxValue>();
        if (_frameDims[1] == 7)
        {
            var x = new DenseTensor<float>(new[] { 1, 7, ph, pw });
            Fill(x, 0, a, w, h); Fill(x, 3, b, w, h);
            for (int y = 0; y < ph; y++) for (int i = 0; i < pw; i++) x[0, 6, y, i] = (float)t;
            inputs.Add(NamedOnnxValue.CreateFromTensor(_frameInputs[0], x));
        }
        else
        {
            for (int k = 0; k < _frameInputs.Count; k++)
            {
                var x = new DenseTensor<float>(new[] { 1, 3, ph, pw });
                Fill(x, 0, k == 0 ? a : b, w, h);
                inputs.Add(NamedOnnxValue.CreateFromTensor(_frameInputs[k], x));
            }
        }
        if (_timeInput != null)
        {
            // A timestep plane of the padded size, or a single value where the model has fixed 1s.
            var dims = _timeDims.Select((d, i) => d > 0 ? d : i == 2 ? ph : i == 3 ? pw : 1).ToArray();
            var ts = new DenseTensor<float>(dims);
            ts.Fill((float)t);
            inputs.Add(NamedOnnxValue.CreateFromTensor(_timeInput, ts));
        }

        using var results = _session.Run(inputs);
        var output = results.First().AsTensor<float>();
        var frame = new byte[w * h * 3];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                for (int c = 0; c < 3; c++)
                    frame[(y * w + x) * 3 + c] = (byte)Math.Round(Math.Min(1f, Math.Max(0f, output[0, c, y, x])) * 255f);
        return frame;
    }

    /// <summary>Writes an rgb24 frame as planar 0..1 floats into channels ch..ch+2; padding stays 0.</summary>
    private static void Fill(DenseTensor<float> x, int ch, byte[] rgb, int w, int h)
    {
        for (int y = 0; y < h; y++)
            for (int i = 0; i < w; i++)
                for (int c = 0; c < 3; c++)
                    x[0, ch + c, y, i] = rgb[(y * w + i) * 3 + c] / 255f;
    }

    public void Dispose() => _session.Dispose();
}
