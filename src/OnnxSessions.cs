using Microsoft.ML.OnnxRuntime;

namespace Max2Studio;

/// <summary>
/// Builds ONNX inference sessions with DirectML (GPU) when available, graceful CPU fallback.
/// </summary>
public static class OnnxSessions
{
    /// <summary>Tries DirectML device 0 first, falls back to CPU if the EP is missing/incompatible.</summary>
    public static InferenceSession Create(string modelPath)
    {
        // If DirectML cannot be appended or the session fails to build with it, the model is
        // loaded again with default CPU options.
        try
        {
            using var opts = new SessionOptions();
            opts.AppendExecutionProvider_DML(0);
            return new InferenceSession(modelPath, opts);
        }
        catch
        {
            return new InferenceSession(modelPath);
        }
    }

    /// <summary>
    /// Like Create, but also reports which execution provider was granted ("DirectML" vs "CPU").
    /// </summary>
    public static (InferenceSession Session, string Provider) CreateWithProvider(string modelPath)
    {
        // The provider string reflects which branch succeeded, not a query of the runtime.
        try
        {
            using var opts = new SessionOptions();
            opts.AppendExecutionProvider_DML(0);
            return (new InferenceSession(modelPath, opts), "DirectML");
        }
        catch
        {
            return (new InferenceSession(modelPath), "CPU");
        }
    }

    /// <summary>True when the DirectML EP can be appended to session options.</summary>
    public static bool IsDirectMlAvailable()
    {
        try
        {
            // Only probes whether the EP can be appended; a model may still fail to load on
            // DirectML later.
            using var opts = new SessionOptions();
            opts.AppendExecutionProvider_DML(0);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
