/*
 * EnsureAsync is the entry point. It rejects entries whose URL or hash still carries the PENDING:
 * prefix and reuses a local file whose hash already matches. Otherwise it downloads the file, then
 * verifies the result. DownloadAsync writes to a sibling .download file and replaces the target
 * only after the whole body is written. Both verify paths share ComputeSha256Async, which returns
 * lowercase hex.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace Max2Studio;

/// <summary>
/// Downloads optional AI model files into the per-user models directory: streams the file to a
/// temporary file, moves it into place, then verifies it against the pinned SHA-256 hash.
/// </summary>
public static class ModelStore
{
    public static string LocalPath(string modelDir, ModelEntry entry) => Path.Combine(modelDir, entry.File);

    public static bool IsAvailable(string modelDir, ModelEntry entry)
    {
        // Checks only that the file is present, not its hash; any path or file-system exception
        // counts as not available.
        try { return File.Exists(LocalPath(modelDir, entry)); }
        catch { return false; }
    }

    /// <summary>
    /// Ensures the model file exists locally and matches its manifest hash, downloading it if needed.
    /// A pre-existing file that fails hash verification is re-downloaded. PENDING: entries refuse.
    /// </summary>
    public static async Task<string> EnsureAsync(string modelDir, ModelEntry entry, IProgress<double>? progress, CancellationToken ct)
    {
        // A PENDING: prefix on either field means the entry can be neither fetched nor checked, so
        // the call fails before touching disk or network.
        if (entry.Url.StartsWith("PENDING:", StringComparison.Ordinal) || entry.Sha256.StartsWith("PENDING:", StringComparison.Ordinal))
            throw new InvalidOperationException($"The AI model '{entry.File}' is not available in this build (its download was not pinned at release time).");

        string target = LocalPath(modelDir, entry);
        // The && skips hashing when the file is absent. A mismatch or read error becomes false, so
        // a corrupt or unreadable copy falls through to a fresh download.
        bool localValid = File.Exists(target) && await TryVerifySha256Async(entry, target, ct);
        if (localValid)
        {
            progress?.Report(1.0);
            return target;
        }

        // The fresh download is verified strictly, so a mismatch here removes the file and throws
        // rather than looping back to download again.
        await DownloadAsync(entry, target, progress, ct);
        // On any failure, including a mismatch, the new file is deleted before the original
        // exception is rethrown, so the next call starts over.
        try { await VerifySha256Async(entry, target, ct); }
        catch { try { File.Delete(target); } catch { /* best effort */ } throw; }
        return target;
    }

    private static async Task DownloadAsync(ModelEntry entry, string target, IProgress<double>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Writing to a side file keeps a partial download away from the target path, where
        // IsAvailable or the pre-check would find it.
        string tmp = target + ".download";
        using var http = new HttpClient();
        try
        {
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Max2Studio/1.1.0");
            http.Timeout = TimeSpan.FromMinutes(30);
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
            // chunks rather than buffered whole.
            using var resp = await http.GetAsync(entry.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            // This is null when the server sends no Content-Length, and progress then stays at 0
            // until the final 1.0.
            long? total = resp.Content.Headers.ContentLength;

            using var net = await resp.Content.ReadAsStreamAsync(ct);
            using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024, FileOptions.Asynchronous))
            {
                var buffer = new byte[256 * 1024];
                long done = 0; long lastReport = 0;
                int read;
                while ((read = await net.ReadAsync(buffer, ct)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    // Progress is reported only after more than 1 MiB has been written since the
                    // last report. With full 256 KiB reads of a 10 MiB file, the first report
                    // comes after the fifth read, at 1.25 MiB, giving 0.125.
                    if (progress != null && done - lastReport > 1L << 20)
                    {
                        lastReport = done;
                        progress.Report(total is > 0 ? Math.Clamp(done / (double)total, 0, 1) : 0.0);
                    }
                }
                progress?.Report(1.0);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Other errors remove the partial file and are wrapped with a user-facing message,
            // keeping the cause as InnerException.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* best effort */ }
            throw new InvalidOperationException(
                $"Couldn't download the optional AI model '{entry.File}'. {ex.Message} " +
                "Check the internet connection and try again — nothing was half-installed.", ex);
        }

        try
        {
            // File.Move without an overwrite flag throws when the destination exists, so the old
            // copy is deleted first.
            if (File.Exists(target)) File.Delete(target);
            File.Move(tmp, target);
        }
        catch (Exception ex) { throw new InvalidOperationException($"Downloaded the AI model '{entry.File}' but couldn't move it into place. {ex.Message}", ex); }
    }

    private static async Task VerifySha256Async(ModelEntry entry, string path, CancellationToken ct)
    {
        string actual = await ComputeSha256Async(path, ct);
        // The comparison ignores case because the computed hex is lowercase while the manifest
        // value may use either case.
        if (!actual.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"The AI model '{entry.File}' failed its integrity check (checksum mismatch). " +
                "The file was removed; try again to download it anew.");
    }

    private static async Task<bool> TryVerifySha256Async(ModelEntry entry, string path, CancellationToken ct)
    {
        // Cancellation is rethrown so a cancelled pre-check isn't mistaken for a bad file and
        // followed by a download.
        try { await VerifySha256Async(entry, path, ct); return true; }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    internal static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        using var sha = SHA256.Create();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
        byte[] hash = await Task.Run(() => sha.ComputeHash(fs), ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
