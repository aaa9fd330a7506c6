using System.Security.Cryptography;
using System.Text;

namespace Max2Studio;

/// <summary>
/// On-disk thumbnail cache: a poster JPG keyed by the file's identity
/// (full path + size + last-write time), so sources can be previewed without
/// re-decoding on every launch.
/// </summary>
public static class ThumbCache
{
    /// <summary>
    /// Stable thumbnail key for a file. Includes path, byte length, and last-write ticks.
    /// </summary>
    public static string Key(string file)
    {
        var fi = new FileInfo(file);
        // Lower-casing the path treats case-only path differences as the same file; a size or
        // write-time change yields a new key, so stale thumbnails are never reused.
        string id = file.ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
        byte[] hb = SHA256.HashData(Encoding.UTF8.GetBytes(id));
        return Convert.ToHexString(hb).ToLowerInvariant() + ".jpg";
    }

    /// <summary>
    /// Returns the cached thumbnail path, generating it once via
    /// <see cref="FrameAnalysis.SaveThumbnailAsync"/> if missing.
    /// </summary>
    public static async Task<string> GetAsync(string ffmpeg, string file, double durationSec, string thumbsDir)
    {
        // The poster time is about 10% in, at least 1 s, and at most 1 s before the end; for
        // example 60 s gives 6 s and 1.5 s gives 1 s.
        Directory.CreateDirectory(thumbsDir);
        string jpg = Path.Combine(thumbsDir, Key(file));
        // A file that already exists counts as a valid cache hit, with no check of its content.
        if (File.Exists(jpg)) return jpg;

        // poster 10% into the clip, kept inside short clips too
        double at = Math.Min(Math.Max(1, durationSec * 0.1), Math.Max(1, durationSec - 1));
        await FrameAnalysis.SaveThumbnailAsync(ffmpeg, file, at, jpg, CancellationToken.None);
        return jpg;
    }
}
