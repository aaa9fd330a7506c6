namespace Max2Studio;

/// <summary>One recorded encode, persisted in AppSettings.EncodeHistory (a rolling,
/// capped list). Paths are not stored.</summary>
public sealed class EncodeRecord {
    public string Preset { get; set; } = "";
    public int Crf { get; set; }
    public string Codec { get; set; } = "";
    public bool Nvenc { get; set; }
    public long Megapixels { get; set; }
    public double SecondsOfVideo { get; set; }
    public double EncodeSeconds { get; set; }
    /// <summary>
    /// Stored in UTC, so history entries compare correctly across time-zone changes.
    /// </summary>
    public DateTime When { get; set; } = DateTime.UtcNow;
}
