using System;

namespace Max2Studio;

/// <summary>
/// A per-frame restoration engine that keeps any model/session loaded across frames.
/// Each session declares which upscale factor it actually produced, so the caller
/// can size the output correctly.
/// </summary>
public interface IRestoreSession : IDisposable
{
    /// <summary>
    /// Process one bottom→top BGR24 frame.
    /// Callers that hold a top-down frame must flip it first.
    /// </summary>
    byte[] ProcessFrame(byte[] frame, int w, int h);
    string ProviderName { get; }

    /// <summary>Upscale factor this session produces: 2 or 4.</summary>
    int Scale { get; }
}
