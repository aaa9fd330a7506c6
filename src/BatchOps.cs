using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace Max2Studio;

/// <summary>
/// Batch helpers around the queue: watch folder, conversion report, disk-space check,
/// keep-awake guard, finish action, shell open and output verification.
/// </summary>
public static class BatchOps
{
    private static readonly string[] VideoExtensions = { ".360", ".mp4", ".mov", ".mkv" };

    /// <summary>One row of the conversion report, as ProcessOneAsync fills it.</summary>
    public sealed record ReportRow(string File, string Format, string Duration, string Settings,
                                   string Size, string Elapsed, string Status, string Error);

    /// <summary>Result of <see cref="VerifyOutputAsync"/>; Notes says what is off.</summary>
    public sealed record VerifyResult(bool Ok, string Notes);

    /// <summary>
    /// Watches a folder for new videos and raises <see cref="FilesArrived"/> once each new file
    /// has stopped growing (an 8K file is still being copied when it first appears).
    /// </summary>
    public sealed class WatchFolderService : IDisposable
    {
        private readonly FileSystemWatcher _fsw;
        private readonly System.Threading.Timer _timer;
        // new file → its size at the last tick (-1 before the first)
        private readonly Dictionary<string, long> _pending = new(StringComparer.OrdinalIgnoreCase);

        public event Action<IReadOnlyList<string>>? FilesArrived;

        public WatchFolderService(string folder)
        {
            _fsw = new FileSystemWatcher(folder) { IncludeSubdirectories = false };
            _fsw.Created += (_, e) => Track(e.FullPath);
            _fsw.Renamed += (_, e) => Track(e.FullPath);
            _timer = new System.Threading.Timer(_ => Tick(), null, 1000, 1000);
            _fsw.EnableRaisingEvents = true;
        }

        private void Track(string path)
        {
            if (!VideoExtensions.Contains(Path.GetExtension(path).ToLowerInvariant())) return;
            lock (_pending) _pending[path] = -1;
        }

        private void Tick()
        {
            var ready = new List<string>();
            lock (_pending)
            {
                foreach (var path in _pending.Keys.ToList())
                {
                    long size;
                    try { size = new FileInfo(path).Length; }
                    catch { _pending.Remove(path); continue; }
                    // Ready when the size held still for one tick and the copier let go of it.
                    if (size > 0 && size == _pending[path] && !IsLocked(path)) { ready.Add(path); _pending.Remove(path); }
                    else _pending[path] = size;
                }
            }
            if (ready.Count > 0) FilesArrived?.Invoke(ready);
        }

        private static bool IsLocked(string path)
        {
            try { using var _ = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None); return false; }
            catch (IOException) { return true; }
        }

        public void Dispose()
        {
            _fsw.EnableRaisingEvents = false;
            _fsw.Dispose();
            _timer.Dispose();
        }
    }

    /// <summary>Keeps the PC awake while a batch runs (Windows); released on Dispose.</summary>
    public sealed class SleepGuard : IDisposable
    {
        private const uint EsContinuous = 0x80000000, EsSystemRequired = 0x00000001;

        [DllImport("kernel32.dll")] private static extern uint SetThreadExecutionState(uint esFlags);

        public SleepGuard()
        {
            if (OperatingSystem.IsWindows()) SetThreadExecutionState(EsContinuous | EsSystemRequired);
        }

        public void Dispose()
        {
            if (OperatingSystem.IsWindows()) SetThreadExecutionState(EsContinuous);
        }
    }

    /// <summary>
    /// Expected output total (the prediction where given, else the source's own size) plus 10%
    /// headroom, against the free space of the drive that holds <paramref name="folder"/>.
    /// </summary>
    public static (bool ok, string message) CheckDiskSpace(string folder, IEnumerable<(string input, long predictedBytes)> items)
    {
        long need = 0;
        foreach (var (input, predicted) in items)
        {
            long bytes = predicted;
            if (bytes <= 0) { try { bytes = new FileInfo(input).Length; } catch { bytes = 0; } }
            need += bytes;
        }
        need = (long)(need * 1.1);
        string full = Path.GetFullPath(folder);
        // The drive whose root is the longest prefix of the folder (a mount point on Linux).
        var drive = DriveInfo.GetDrives()
            .Where(d => { try { return d.IsReady && full.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase); } catch { return false; } })
            .OrderByDescending(d => d.RootDirectory.FullName.Length)
            .FirstOrDefault();
        if (drive == null) return (true, $"Disk space: couldn't read the free space for {folder} — not checked.");
        long free = drive.AvailableFreeSpace;
        string sizes = $"need ~{need / 1073741824.0:F1} GB, {free / 1073741824.0:F1} GB free on {drive.Name}";
        return free >= need
            ? (true, $"Disk space OK — {sizes}.")
            : (false, $"Not enough disk space — {sizes}.");
    }

    /// <summary>The command for the finish action, 60 s delayed; null for "none".</summary>
    public static (string, string)? BuildFinishCommand(string action) => action switch
    {
        "shutdown" => ("shutdown.exe", "/s /t 60"),
        "sleep" => ("powershell.exe", "-NoProfile -WindowStyle Hidden -Command \"Start-Sleep -Seconds 60; " +
                    "Add-Type -AssemblyName System.Windows.Forms; " +
                    "[System.Windows.Forms.Application]::SetSuspendState('Suspend', $false, $false)\""),
        _ => null,
    };

    /// <summary>Opens a folder or file with the system shell; best effort, never throws.</summary>
    public static void OpenWithShell(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose(); }
        catch { }
    }

    /// <summary>
    /// Re-probes the files a conversion wrote (one, or a scene split's parts): each exists and is
    /// not empty and has a video stream of the expected size, and together they last about as
    /// long as was asked for.
    /// </summary>
    public static async Task<VerifyResult> VerifyOutputAsync(string ffmpeg, IReadOnlyList<string> outputs, TimeSpan expected,
        int outW, int outH, CancellationToken ct)
    {
        var notes = new List<string>();
        var total = TimeSpan.Zero;
        foreach (var output in outputs)
        {
            if (!File.Exists(output)) return new VerifyResult(false, "output file missing");
            if (new FileInfo(output).Length == 0) return new VerifyResult(false, "output file is empty");
            ProbeInfo p;
            try { p = await Converter.ProbeAsync(ffmpeg, output, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { return new VerifyResult(false, ex.Message.Split('\n')[0]); }
            if (p.Width != outW || p.Height != outH) notes.Add($"size {p.Width}×{p.Height}, expected {outW}×{outH}");
            total += p.Duration;
        }
        double diff = Math.Abs(total.TotalSeconds - expected.TotalSeconds);
        if (diff > Math.Max(1.5, expected.TotalSeconds * 0.02))
            notes.Add($"duration {total:hh\\:mm\\:ss}, expected {expected:hh\\:mm\\:ss}");
        return new VerifyResult(notes.Count == 0, string.Join("; ", notes.Distinct()));
    }

    private static readonly string[] Header = { "File", "Format", "Duration", "Settings", "Size", "Elapsed", "Status", "Error" };

    private static string[] Cells(ReportRow r) => new[] { r.File, r.Format, r.Duration, r.Settings, r.Size, r.Elapsed, r.Status, r.Error };

    /// <summary>CSV with a header row; every cell quoted, quotes doubled.</summary>
    public static void ExportCsv(string path, IEnumerable<ReportRow> rows)
    {
        static string Line(IEnumerable<string> cells) => string.Join(",", cells.Select(c => "\"" + c.Replace("\"", "\"\"") + "\""));
        var lines = new List<string> { Line(Header) };
        lines.AddRange(rows.Select(r => Line(Cells(r))));
        File.WriteAllLines(path, lines, new UTF8Encoding(true));
    }

    /// <summary>One self-contained HTML page with the report table, text escaped.</summary>
    public static void ExportHtml(string path, IEnumerable<ReportRow> rows, string version)
    {
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Max2Studio conversion report</title>\n")
          .Append("<style>body{font-family:Segoe UI,sans-serif;margin:24px}table{border-collapse:collapse}")
          .Append("th,td{border:1px solid #ccc;padding:4px 8px;text-align:left}th{background:#eee}</style></head><body>\n")
          .Append($"<h1>Conversion report</h1>\n<p>Max2Studio v{WebUtility.HtmlEncode(version)} — {DateTime.Now:yyyy-MM-dd HH:mm}</p>\n<table>\n<tr>");
        foreach (var h in Header) sb.Append("<th>").Append(h).Append("</th>");
        sb.Append("</tr>\n");
        foreach (var r in rows)
        {
            sb.Append("<tr>");
            foreach (var c in Cells(r)) sb.Append("<td>").Append(WebUtility.HtmlEncode(c)).Append("</td>");
            sb.Append("</tr>\n");
        }
        sb.Append("</table>\n</body></html>\n");
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }
}
