/*
 * Keeps the user's settings as one indented JSON file in the app-data folder, along with named
 * encode presets and a rolling history of finished encodes. Load reads the file back, or falls
 * back to a fresh object with defaults. Save trims the two growing lists before writing, so
 * RememberOutputDir and RecordEncode can append freely between saves. RenderFilenameTemplate turns
 * a user template into a usable output file name, using a case-insensitive Replace extension for
 * its tokens.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace Max2Studio;

/// <summary>One named snapshot of encode settings — a lightweight preset the user can
/// recall later.</summary>
public sealed class EncodePreset {
    /// <summary>
    /// Names and defaults mirror the same-named AppSettings properties, so a preset captures a
    /// subset of those settings under a user-visible name and note.
    /// </summary>
    public string Name { get; set; } = "";
    public int Quality { get; set; } = 70;
    public int PresetIndex { get; set; } = 4;
    public int ResolutionIndex { get; set; }
    public int CodecIndex { get; set; }
    public int FormatIndex { get; set; }
    public string EncoderChoice { get; set; } = "auto";
    public string Container { get; set; } = "mp4";
    public string AudioMode { get; set; } = "keep";
    public bool InjectMetadata { get; set; } = true;
    public bool AiDenoise { get; set; }
    public bool AiDetail { get; set; }
    public int AiInterpIndex { get; set; }
    public string Note { get; set; } = "";
}

/// <summary>Persisted user settings — one JSON file in the app-data folder.</summary>
public sealed class AppSettings {
    public bool SkipIfExists { get; set; }
    public bool MoveOriginals { get; set; }
    public int ResolutionIndex { get; set; }
    public int CodecIndex { get; set; }
    public int FormatIndex { get; set; }
    public double YawDeg { get; set; }
    public double PitchDeg { get; set; }
    public double RollDeg { get; set; }
    public bool NadirPatch { get; set; }
    public double FlatYawStart { get; set; }

    // Appearance / power
    public string Theme { get; set; } = "dark";
    public bool Notifications { get; set; } = true;
    public bool TaskbarProgress { get; set; } = true;
    public bool PreventSleep { get; set; } = true;
    public string FinishAction { get; set; } = "none";

    // Power features
    public string OutputDir { get; set; } = "";
    /// <summary>
    /// Only Save caps this list at 12; between saves, RememberOutputDir can grow it.
    /// </summary>
    public List<string> RecentOutputDirs { get; set; } = new(); // most-recent first
    public string FilenameTemplate { get; set; } = "{name}_{res}_360";
    public string Container { get; set; } = "mp4";
    public string DoneFolder { get; set; } = "";
    public bool OpenFolder { get; set; } = true;
    public bool VerifyOutput { get; set; } = true;
    public bool DiskCheck { get; set; } = true;
    public int Quality { get; set; } = 70;
    public int PresetIndex { get; set; } = 4;
    public string EncoderChoice { get; set; } = "auto";
    public bool InjectMetadata { get; set; } = true;
    public int MaxParallel { get; set; } = 1;
    public string NadirImage { get; set; } = "";

    public string ReframeMode { get; set; } = "off";
    public double FlatYawEnd { get; set; } = 90.0;
    public string CustomFilter { get; set; } = "";
    // Audio
    public string AudioMode { get; set; } = "keep";
    public double AudioBoostDb { get; set; } = 6.0;

    // AI
    public bool AiDenoise { get; set; }
    public bool AiDetail { get; set; }
    public int AiInterpIndex { get; set; }
    public bool AiSceneChapters { get; set; } = true;
    public bool AiAutoExposure { get; set; }
    public bool AiAutoWhiteBalance { get; set; }
    public bool AiHorizonLevel { get; set; }
    public bool AiAutoTrim { get; set; }
    public bool AiSceneSplit { get; set; }
    public string WatchFolder { get; set; } = "";
    public bool WatchFolderEnabled { get; set; }
    public bool AiSmartQueue { get; set; }
    public bool AiQualityGuard { get; set; }
    /// <summary>
    /// The constructor seeds this with DefaultPresets; when a saved file contains this list,
    /// deserialization assigns the saved list in place of the defaults.
    /// </summary>
    public List<EncodePreset> Presets { get; set; } = new();
    /// <summary>
    /// Oldest first, since RecordEncode appends; Save keeps only the newest 400.
    /// </summary>
    public List<EncodeRecord> EncodeHistory { get; set; } = new();

    public AppSettings() {
        Presets.AddRange(DefaultPresets());
    }

    private static string SettingsPath => Path.Combine(ToolPaths.AppDataDir, "settings.json");

    /// <summary>Loads saved settings; a missing/corrupt file yields defaults (never throws).</summary>
    public static AppSettings Load() {
        // Any failure while reading or parsing, such as malformed JSON or an unreadable file, is
        // caught and treated like a missing file.
        try {
            var p = SettingsPath;
            if (File.Exists(p)) {
                // Property names match case-insensitively, and a property absent from the file
                // keeps its constructor default.
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(p),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // A file holding the JSON literal null deserializes to null, which also falls
                // through to defaults.
                if (loaded != null) return loaded;
            }
        } catch {
            // corrupt settings file → fall through to defaults
        }
        return new AppSettings();
    }

    /// <summary>Best-effort save; failure (e.g. read-only dir) is silent.</summary>
    public void Save() {
        try {
            Directory.CreateDirectory(ToolPaths.AppDataDir);
            // Keeps the newest 400 by dropping from the front: with 410 records, Skip(10) leaves
            // the last 400.
            if (EncodeHistory.Count > 400) EncodeHistory = EncodeHistory.Skip(EncodeHistory.Count - 400).ToList();
            // This list is most-recent first, so Take keeps the 12 newest; the two lists trim from
            // opposite ends.
            if (RecentOutputDirs.Count > 12) RecentOutputDirs = RecentOutputDirs.Take(12).ToList();
            File.WriteAllText(SettingsPath,
                JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        } catch {
        }
    }

    /// <summary>Records a (deduped) recently-used output folder, most-recent first. No-op
    /// for an empty path.</summary>
    public void RememberOutputDir(string dir) {
        if (string.IsNullOrWhiteSpace(dir)) return;
        // Removes any existing entry that differs only by case before inserting at the front, so
        // [B, A] given "a" becomes [a, B].
        RecentOutputDirs.RemoveAll(d => d.Equals(dir, StringComparison.OrdinalIgnoreCase));
        RecentOutputDirs.Insert(0, dir);
    }

    /// <summary>Appends a completed encode to the rolling (400-capped on Save) history
    /// and persists immediately.</summary>
    public void RecordEncode(EncodeRecord r) {
        EncodeHistory.Add(r);
        // Every record rewrites the whole settings file, and that write is also where the history
        // gets trimmed.
        Save();
    }

    public static List<EncodePreset> DefaultPresets() => new() {
        new EncodePreset { Name = "YouTube 8K (recommended)", Quality = 70, PresetIndex = 4,
            Note = "8K H.264, CRF ~17 — the default sweet spot for Insta360 Studio / YouTube." },
        new EncodePreset { Name = "Draft 4K — fast preview", ResolutionIndex = 1, Quality = 45,
            PresetIndex = 1, Note = "4K, lower quality, superfast — for quick checks." },
        new EncodePreset { Name = "Archive HEVC 8K", CodecIndex = 1, Quality = 80, PresetIndex = 5,
            Note = "8K H.265 — much smaller files, slower encode." },
    };

    /// <summary>Builds the output filename (without extension; invalid characters replaced). Tokens: {name} {res} {date} {time} {codec} {fps}.</summary>
    public static string RenderFilenameTemplate(string template, string inputPath,
                                                int outW, int outH, string codec, double fps) {
        var name = Path.GetFileNameWithoutExtension(inputPath);
        // Width picks the label: 7680 wide gives 8K and 3840 gives 4K; below 3000 the height is
        // used, so 1920x960 gives 960p.
        var res = outW >= 7000 ? "8K" : outW >= 3000 ? "4K" : outH + "p";
        var t = (template ?? "").Trim();
        // A null or blank template falls back to the default pattern.
        if (t.Length == 0) t = "{name}_{res}_360";
        // Tokens are replaced in this order, ignoring case; {date} and {time} use the local clock,
        // and {fps} rounds to a whole number, so 29.97 becomes 30.
        var s = t.Replace("{name}", name, StringComparison.OrdinalIgnoreCase)
                 .Replace("{res}", res, StringComparison.OrdinalIgnoreCase)
                 .Replace("{date}", DateTime.Now.ToString("yyyy-MM-dd"), StringComparison.OrdinalIgnoreCase)
                 .Replace("{time}", DateTime.Now.ToString("HHmmss"), StringComparison.OrdinalIgnoreCase)
                 .Replace("{codec}", codec, StringComparison.OrdinalIgnoreCase)
                 .Replace("{fps}", ((int)Math.Round(fps)).ToString(), StringComparison.OrdinalIgnoreCase);
        // Characters not allowed in a file name become underscores, so the template {name}/{res}
        // yields clip_8K rather than a subfolder.
        foreach (var bad in Path.GetInvalidFileNameChars()) s = s.Replace(bad, '_');
        s = s.Trim();
        // If nothing remains after trimming, the default pattern is built directly from the name
        // and the resolution label.
        return s.Length == 0 ? name + "_" + res + "_360" : s;
    }
}

/// <summary>string.Replace with a StringComparison, which net48 lacks; used by the filename template.</summary>
internal static class StringReplaceExtensions {
    /// <summary>
    /// Scans left to right and resumes after each match, so replaced text is never rescanned:
    /// "a{NAME}b" with {name} replaced by x under OrdinalIgnoreCase gives axb. Where string has its
    /// own instance overload with these parameters, C# picks that over this extension.
    /// </summary>
    public static string Replace(this string s, string oldValue, string newValue, StringComparison comparison) {
        var sb = new StringBuilder();
        int at = 0, i;
        while ((i = s.IndexOf(oldValue, at, comparison)) >= 0) {
            sb.Append(s, at, i - at).Append(newValue);
            at = i + oldValue.Length;
        }
        return sb.Append(s, at, s.Length - at).ToString();
    }
}
