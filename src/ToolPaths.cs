using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;

namespace Max2Studio;

/// <summary>
/// Where the app keeps its per-user files (settings.json, thumbs/, models/, updates/, tools/) and
/// the first-run download of the video engine into tools/.
/// </summary>
public static class ToolPaths
{
    // A Windows ffmpeg build; MAX2STUDIO_ENGINE_URL points the download at another feed.
    private static string EngineZipUrl =>
        Environment.GetEnvironmentVariable("MAX2STUDIO_ENGINE_URL") ??
        "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";

    /// <summary>The per-user folder %LOCALAPPDATA%\Max2Studio.</summary>
    public static string AppDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Max2Studio");

    public static string ToolsDir => Path.Combine(AppDataDir, "tools");

    public static string FfmpegPath => Path.Combine(ToolsDir, OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg");

    public static string VersionFile => Path.Combine(ToolsDir, "ffmpeg.version.txt");

    /// <summary>
    /// Returns the engine's path, downloading and unpacking it first when it (or its version
    /// file) is missing. Reports "… NN%" lines while downloading. Nothing is left half-installed:
    /// the zip and the engine go to side files first, and the version file is written last.
    /// </summary>
    public static async Task<string> EnsureFfmpegAsync(IProgress<string> log, CancellationToken ct)
    {
        if (File.Exists(FfmpegPath) && File.Exists(VersionFile)) return FfmpegPath;
        Directory.CreateDirectory(ToolsDir);
        string zipTmp = Path.Combine(ToolsDir, "engine.zip.download");
        string exeTmp = FfmpegPath + ".download";
        try
        {
            log.Report("Connecting to the video engine download…");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("Max2Studio/1.1.0");
                using var resp = await http.GetAsync(EngineZipUrl, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                long? total = resp.Content.Headers.ContentLength;
                using var net = await resp.Content.ReadAsStreamAsync(ct);
                using var dst = new FileStream(zipTmp, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[256 * 1024];
                long done = 0; int lastPct = -1;
                int read;
                while ((read = await net.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    await dst.WriteAsync(buffer, 0, read, ct);
                    done += read;
                    int pct = total is > 0 ? (int)(done * 100 / total.Value) : 0;
                    if (pct != lastPct) { lastPct = pct; log.Report($"Downloading the video engine… {done / 1048576.0:F0} MB, {pct}%"); }
                }
            }

            log.Report("Unpacking the video engine… 100%");
            string version;
            using (var zip = ZipFile.OpenRead(zipTmp))
            {
                var entry = zip.Entries.FirstOrDefault(e => e.Name.Equals(Path.GetFileName(FfmpegPath), StringComparison.OrdinalIgnoreCase))
                            ?? throw new InvalidOperationException("the download holds no " + Path.GetFileName(FfmpegPath) + ".");
                entry.ExtractToFile(exeTmp, overwrite: true);
                // The build's top folder names its version, e.g. ffmpeg-7.1-essentials_build.
                version = entry.FullName.Split('/', '\\')[0];
            }
            if (!OperatingSystem.IsWindows())
                using (var chmod = Process.Start(new ProcessStartInfo("chmod", $"+x \"{exeTmp}\"") { UseShellExecute = false }))
                    chmod?.WaitForExit();
            if (File.Exists(FfmpegPath)) File.Delete(FfmpegPath);
            File.Move(exeTmp, FfmpegPath);
            File.WriteAllText(VersionFile, version);
            log.Report("Video engine ready.");
            return FfmpegPath;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Couldn't set up the video engine: {ex.Message}", ex);
        }
        finally
        {
            try { if (File.Exists(zipTmp)) File.Delete(zipTmp); } catch { }
            try { if (File.Exists(exeTmp)) File.Delete(exeTmp); } catch { }
        }
    }
}
