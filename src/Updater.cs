using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Max2Studio;

/// <summary>
/// Checks the update feed for a newer Max2Studio release, downloads it, and swaps the
/// application files in place. Works around the fact that a running EXE cannot
/// replace itself: the download is staged to a zip and a tiny PowerShell helper
/// waits for this process to exit, extracts over the install folder, then
/// relaunches the app.
/// </summary>
public static class Updater
{
    // manifest.json lives at a stable URL and is updated on every release;
    // MAX2STUDIO_UPDATE_URL points the check at another feed.
    private static string ManifestUrl => Environment.GetEnvironmentVariable("MAX2STUDIO_UPDATE_URL") ??
        "https://updates.example/max2studio-updates/main/manifest.json";

    /// <summary>Regex that matches the manifest fence in the release body.</summary>
    private static readonly Regex ManifestRx = new(
        @"MAX2STUDIO-MANIFEST\s*(\{[^}]*\})",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// When built by TryParseManifest, Version and Zip are never blank, and Notes is an empty
    /// string if the manifest has none.
    /// </summary>
    public sealed record Manifest(string Version, string Zip, string Notes);

    /// <summary>
    /// Fetch the release manifest. Returns <c>null</c> when the manifest is
    /// missing or cannot be parsed; a failed fetch throws.
    /// </summary>
    public static async Task<Manifest?> GetLatestAsync(CancellationToken ct)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Max2Studio-updater");
        http.Timeout = TimeSpan.FromSeconds(30);

        // Prefer the raw manifest.json.
        var raw = await http.GetStringAsync(ManifestUrl, ct);
        // Invalid JSON returns null, so the same text is retried as a release body.
        var fromJson = TryParseManifest(raw);
        if (fromJson is not null) return fromJson;

        // Fall back to parsing the fence inside a release-style payload.
        var m = ManifestRx.Match(raw);
        // Without a fence, the result is null rather than an exception.
        if (!m.Success) return null;
        return TryParseManifest(m.Groups[1].Value);
    }

    /// <summary>
    /// Parse a manifest JSON object. Returns <c>null</c> when it is invalid or
    /// lacks a version or zip.
    /// </summary>
    private static Manifest? TryParseManifest(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A non-string version or zip makes GetString throw, and the catch turns that into
            // null.
            var version = root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
            var zip    = root.TryGetProperty("zip",     out var z) ? z.GetString() ?? "" : "";
            var notes  = root.TryGetProperty("notes",   out var n) ? n.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(zip)) return null;
            return new Manifest(version, zip, notes);
        }
        catch
        {
            return null;
        }
    }

    public static bool IsNewer(string latest, string current)
    {
        // If either side fails to parse (for example "v1.2"), the result is false, so no update is
        // offered.
        if (!Version.TryParse(latest, out var lv)) return false;
        if (!Version.TryParse(current, out var cv)) return false;
        // Missing components count as lower, so 1.2 is older than 1.2.0.
        return lv > cv;
    }

    /// <summary>Download a release zip into the app data folder. Returns its path.</summary>
    public static async Task<string> DownloadAsync(
        string url, string version, IProgress<string>? progress, CancellationToken ct)
    {
        var updatesDir = Path.Combine(ToolPaths.AppDataDir, "updates");
        Directory.CreateDirectory(updatesDir);
        var zipPath = Path.Combine(updatesDir, $"Max2Studio-v{version}.zip");

        // Automatic decompression is turned off so the zip is written byte-for-byte.
        using var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.None
        };
        using var http = new HttpClient(handler);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Max2Studio-updater");
        http.Timeout = TimeSpan.FromMinutes(20);

        // With ResponseHeadersRead the body is streamed to disk instead of being buffered in
        // memory first.
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength;

        using var net = await resp.Content.ReadAsStreamAsync(ct);
        // FileMode.Create truncates any earlier zip of the same version.
        using var dst = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[256 * 1024];
        long done = 0, lastReport = 0;
        while (true)
        {
            var read = await net.ReadAsync(buffer, 0, buffer.Length, ct);
            if (read <= 0) break;
            await dst.WriteAsync(buffer, 0, read, ct);
            done += read;
            // A report is sent only after more than 4 MiB since the last one. With full 256 KiB
            // reads that is every 17th read, and 50 of 200 MiB shows 25%.
            if (done - lastReport > 4L * 1024 * 1024)
            {
                lastReport = done;
                progress?.Report(total is > 0
                    ? $"Downloading update… {done * 100 / total.Value}%"
                    : $"Downloading update… {done / (1024 * 1024)} MB");
            }
        }
        progress?.Report("Download complete. Installing…");
        return zipPath;
    }

    /// <summary>
    /// Stage the downloaded zip via a helper script, then launch the helper and
    /// return; the caller must exit this process afterwards.
    /// </summary>
    public static void InstallAndRelaunch(string zipPath)
    {
        var appDir = AppContext.BaseDirectory;
        var exePath = Environment.ProcessPath ?? Path.Combine(appDir, "Max2Studio.exe");
        int pid = Environment.ProcessId;

        var script = BuildUpdateScript(zipPath, appDir, exePath, pid);
        // The name is fixed, so each install overwrites the previous script.
        var scriptPath = Path.Combine(Path.GetTempPath(), "max2studio-update.ps1");
        File.WriteAllText(scriptPath, script);

        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{scriptPath}\"",
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // This returns at once without waiting, because the helper itself waits for this process
        // to exit.
        Process.Start(psi);
    }

    /// <summary>
    /// Build the PowerShell helper. The relaunch sits in a finally block so a
    /// failed extraction still relaunches the app; failures are logged to install.log.
    /// </summary>
    public static string BuildUpdateScript(string zipPath, string appDir, string exePath, int pid)
    {
        var sb = new StringBuilder();
        sb.Append("try {\n");
        sb.Append("    $ErrorActionPreference = 'Stop'\n");
        // If the process has already exited, $p is null and the wait is skipped instead of
        // failing.
        sb.Append($"    $p = Get-Process -Id {pid} -ErrorAction SilentlyContinue\n");
        sb.Append("    if ($p) { $p.WaitForExit() }\n");
        // This is a short grace period after exit, before the install folder is overwritten.
        sb.Append("    Start-Sleep -Milliseconds 800\n");
        sb.Append($"    Expand-Archive -Path '{EscapePs(zipPath)}' -DestinationPath '{EscapePs(appDir)}' -Force\n");
        // Remove the staged update zip.
        sb.Append("    $updatesDir = Join-Path $env:LOCALAPPDATA 'Max2Studio\\updates'\n");
        sb.Append("    Get-ChildItem -Path $updatesDir -Filter 'Max2Studio-v*.zip' -ErrorAction SilentlyContinue |\n");
        sb.Append("        Remove-Item -Force -ErrorAction SilentlyContinue\n");
        sb.Append("} catch {\n");
        sb.Append("    $msg = $_.Exception.Message\n");
        sb.Append("    try {\n");
        sb.Append("        $logDir = Join-Path $env:LOCALAPPDATA 'Max2Studio\\updates'\n");
        sb.Append("        New-Item -ItemType Directory -Path $logDir -Force | Out-Null\n");
        sb.Append("        Add-Content -Path (Join-Path $logDir 'install.log') -Value \"$(Get-Date -Format o) update failed: $msg\"\n");
        sb.Append("    } catch { }\n");
        sb.Append("} finally {\n");
        // This sits in finally, so the app is relaunched whether extraction succeeded or was
        // logged as failed.
        sb.Append($"    Start-Process -FilePath '{EscapePs(exePath)}'\n");
        // The helper deletes its own script file once the relaunch has been issued.
        sb.Append("    Remove-Item $PSCommandPath -Force -ErrorAction SilentlyContinue\n");
        sb.Append("}\n");
        return sb.ToString();
    }

    /// <summary>
    /// Delete leftover update zips from an earlier run whose version is not newer
    /// than the running build.
    /// </summary>
    public static void CleanupStaleUpdateZips()
    {
        try
        {
            var updatesDir = Path.Combine(ToolPaths.AppDataDir, "updates");
            if (!Directory.Exists(updatesDir)) return;
            // Without an assembly version this falls back to 0.0, so only zips versioned 0.0 count
            // as stale.
            var current = typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0);
            foreach (var zip in Directory.GetFiles(updatesDir, "Max2Studio-v*.zip"))
            {
                if (!TryParseZipVersion(Path.GetFileNameWithoutExtension(zip), out var v)) continue;
                if (v <= current)
                {
                    try { File.Delete(zip); } catch { /* leave it */ }
                }
            }
        }
        catch
        {
            /* a failed cleanup is cosmetic */
        }
    }

    private static bool TryParseZipVersion(string fileNameWithoutExt, out Version version)
    {
        version = new Version(0, 0);
        // This uses the last "-v", matched case-insensitively, so "Max2Studio-v1.4.2" yields
        // 1.4.2.
        var idx = fileNameWithoutExt.LastIndexOf("-v", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return false;
        var verText = fileNameWithoutExt[(idx + 2)..];
        return Version.TryParse(verText, out version);
    }

    /// <summary>
    /// Paths go into single-quoted PowerShell literals, where a quote is written twice: it's
    /// becomes it''s.
    /// </summary>
    private static string EscapePs(string s) => s.Replace("'", "''");
}
