/*
 * Holds the fixed list of four downloadable models, each pinned by file name, download URL,
 * SHA-256 digest, byte size and license, and answers two questions about it: which entry has a
 * given name, and whether every entry is fully pinned. The name constants are the lookup keys for
 * Find, so callers can refer to a model without repeating the string.
 */
using System.Collections.Generic;
using System.Linq;

namespace Max2Studio;

/// <summary>
/// One downloadable AI model, pinned by SHA-256 digest and size.
/// </summary>
public sealed record ModelEntry(string Name, string File, string Url, string Sha256,
                                long SizeBytes, string License, string LicenseUrl,
                                string Description);

/// <summary>The pinned model set. <see cref="AllPinned"/> reports whether every entry
/// has a real URL, a full SHA-256 digest and a size (no "PENDING:" entry).</summary>
public static class AiCatalog {
    /// <summary>
    /// Each constant is the Name of exactly one entry in All, and Find matches names ignoring case,
    /// so if two names differed only by case Find would return whichever comes first.
    /// </summary>
    public const string RifeName = "rife";
    public const string EsrganName = "esrgan";
    public const string SwinirName = "swinir";
    public const string RnnoiseName = "rnnoise";

    /// <summary>
    /// Built once and exposed through a read-only interface; the entry order here is the order Find
    /// searches in.
    /// </summary>
    public static IReadOnlyList<ModelEntry> All { get; } = new List<ModelEntry> {
        new ModelEntry(RifeName, "rife_v4.26.onnx",
            "https://files.catbox.moe/ld3vpv.onnx",
            "98a5649eb2778c5342d9d0609c75a6eec7720a94f5f1dfb24c5dc6eafcc67ca0",
            22836488, "MIT", "https://github.com/hzwer/Practical-RIFE",
            "RIFE v4.26 — AI frame interpolation. Synthesizes in-between frames: 2x doubles the frame rate, 4x quadruples it. One-time ~24 MB download."),
        new ModelEntry(EsrganName, "RealESRGAN_x4plus.fp16.onnx",
            "https://files.catbox.moe/zuilc1.onnx",
            "0a06c68f463a14bf5563b78d77d61ba4394024e148383c4308d6d3783eac2dc5",
            33606180, "BSD-3-Clause", "https://github.com/xinntao/Real-ESRGAN",
            "Real-ESRGAN x4plus — AI 4x super-resolution. Used as a detail-enhancement pass (4x AI upscale, then rescaled to the original size). One-time ~34 MB download."),
        new ModelEntry(SwinirName, "swinir_colordn15_128.onnx",
            "https://files.catbox.moe/8wl3zw.onnx",
            "f0dcd4516375d2b8f7517c05f2b425d51b48cc9be8c8202b7a45b9e4cac6e992",
            127988747, "Apache-2.0", "https://github.com/JingyunLiang/SwinIR",
            "SwinIR color-denoise — AI denoise for noisy/compressed sources. One-time ~128 MB download on first use."),
        new ModelEntry(RnnoiseName, "rnnoise_std.rnnn",
            "https://raw.githubusercontent.com/richardpl/arnndn-models/0fda24c46d78f0207d820bb970fbe85c1971b39c/std.rnnn",
            "6b8943dc4a9b6b24425873992a44f29c0577503276456af46a8854774faeb294",
            302903, "BSD-3-Clause", "https://github.com/xiph/rnnoise",
            "RNNoise std — recurrent-neural-net speech cleanup. Removes hiss, hum and fan noise from voice audio via ffmpeg's arnndn filter. One-time ~0.3 MB download."),
    };

    /// <summary>
    /// Returns null when no entry matches; the comparison is ordinal and ignores case, so "RIFE"
    /// finds the rife entry.
    /// </summary>
    public static ModelEntry? Find(string name) =>
        All.FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True only if, for every entry, neither the URL nor the digest starts with the PENDING:
    /// marker, the digest is exactly 64 characters long (the hex length of a SHA-256 digest; the
    /// characters themselves aren't checked) and the size is positive.
    /// </summary>
    public static bool AllPinned => All.All(e =>
        !e.Url.StartsWith("PENDING:", StringComparison.Ordinal) &&
        !e.Sha256.StartsWith("PENDING:", StringComparison.Ordinal) &&
        e.Sha256.Length == 64 && e.SizeBytes > 0);
}
