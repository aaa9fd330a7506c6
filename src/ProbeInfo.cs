namespace Max2Studio;

/// <summary>What <see cref="Converter.ProbeAsync"/> read from a source file's stream list.</summary>
public sealed class ProbeInfo {
    public TimeSpan Duration { get; set; }
    public int VideoStreams { get; set; }
    public int AudioStreams { get; set; }
    public string VideoCodecName { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public double Fps { get; set; }
    /// <summary>The layout guessed from the stream count and extension.</summary>
    public InputFormat DetectedFormat { get; set; }
}
