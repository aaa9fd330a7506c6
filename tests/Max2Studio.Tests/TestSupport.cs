using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text;

namespace Max2Studio.Tests;

/// <summary>Every test class joins this collection: tests run one at a time against one
/// throw-away app-data folder (Mono reads XDG_DATA_HOME for LocalApplicationData).</summary>
[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppData> { }

public sealed class AppData
{
    public AppData()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Media.NewDir("appdata"));
    }
}

/// <summary>Clips made with Debian's ffmpeg, scratch folders, process helpers.</summary>
public static class Media
{
    public const string Ffmpeg = "/usr/bin/ffmpeg";
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "m2s-tests-" + Process.GetCurrentProcess().Id);

    public static string NewDir(string name)
    {
        string dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Runs a program to the end; returns stdout + stderr, throws on a non-zero exit.</summary>
    public static string Run(string exe, string args)
    {
        var psi = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        string text = p.StandardOutput.ReadToEnd() + err.Result;
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{exe} {args} failed: {text}");
        return text;
    }

    /// <summary>Makes (once) a clip with ffmpeg: <paramref name="inputs"/> then -t seconds, encoded fast.</summary>
    public static string Clip(string name, string inputs, double seconds = 2, string extra = "-c:v libx264 -preset ultrafast -c:a aac")
    {
        string path = Path.Combine(Root, "clips", name);
        if (File.Exists(path)) return path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string fmt = name.EndsWith(".360") ? "-f mp4 " : "";
        Run(Ffmpeg, $"-v error -y {inputs} -t {seconds} {extra} {fmt}\"{path}\"");
        return path;
    }

    /// <summary>2 s equirect 1024×512 with audio.</summary>
    public static string Equirect => Clip("equirect.mp4", "-f lavfi -i testsrc2=size=1024x512:rate=25 -f lavfi -i sine=frequency=440");

    /// <summary>A .360 with two video streams (EAC) and audio.</summary>
    public static string Eac360 => Clip("eac.360",
        "-f lavfi -i testsrc2=size=768x512:rate=25 -f lavfi -i testsrc=size=768x512:rate=25 -f lavfi -i sine -map 0 -map 1 -map 2");

    /// <summary>1 s, 256×128, video only: small enough for per-tile AI passes.</summary>
    public static string Small => Clip("small.mp4", "-f lavfi -i testsrc2=size=256x128:rate=25", 1, "-c:v libx264 -preset ultrafast");

    public static string Ffprobe(string file, string entries) =>
        Run("/usr/bin/ffprobe", $"-v error -show_entries {entries} -of default=nw=1 \"{file}\"");

    /// <summary>Waits up to 2 s for every ffmpeg whose command line names <paramref name="path"/> to end; true once none runs.</summary>
    public static bool NoFfmpegOn(string path)
    {
        for (var until = DateTime.Now.AddSeconds(2); ; Thread.Sleep(50))
        {
            bool any = Directory.GetDirectories("/proc").Any(d =>
            {
                try { string cmd = File.ReadAllText(Path.Combine(d, "cmdline")); return cmd.Contains("ffmpeg") && cmd.Contains(path); }
                catch { return false; }
            });
            if (!any) return true;
            if (DateTime.Now > until) return false;
        }
    }

    public static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    public static object? Call(object o, string name, params object?[] args) =>
        o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, args);
}

/// <summary>A small HTTP server on 127.0.0.1 for the download paths.</summary>
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }

    public LocalServer(Func<string, (int Status, byte[] Body)> respond)
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var (status, body) = respond(ctx.Request.Url!.AbsolutePath);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        });
    }

    public static byte[] Text(string s) => Encoding.UTF8.GetBytes(s);

    public void Dispose() => _listener.Close();
}
