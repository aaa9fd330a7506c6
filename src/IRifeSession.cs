using System;

namespace Max2Studio;

/// <summary>
/// A per-sequence frame-interpolation engine that keeps its model loaded across frames.
/// </summary>
public interface IRifeSession : IDisposable
{
    /// <summary>
    /// Interpolate a frame at position t between two bottom→top BGR24 frames of
    /// identical size. Returns a BGR24 frame of that same size.
    /// Callers that hold a top-down frame must flip it first.
    /// </summary>
    byte[] Interpolate(byte[] a, byte[] b, int w, int h, double t);
    string ProviderName { get; }
}
