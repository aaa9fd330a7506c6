/*
 * Checks the first-run setup of the video engine against a local HTTP server whose address is
 * passed in through the MAX2STUDIO_ENGINE_URL environment variable. One test serves a small zip
 * and checks that EnsureFfmpegAsync downloads it once, unpacks it and records the version. The
 * other serves a 404 and checks that the call throws and leaves no files behind. Both tests delete
 * ToolPaths.ToolsDir first, so each starts without an engine.
 */
using System.IO.Compression;

namespace Max2Studio.Tests;

[Collection("app")]
public class EngineDownloadTests
{
    private static byte[] EngineZip()
    {
        using var ms = new MemoryStream();
        // leaveOpen is true so that disposing the archive, which writes the zip's central
        // directory, leaves ms readable for ToArray.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            // The entries sit under one top-level folder, and the test expects that folder's name
            // to become the recorded version.
            zip.CreateEntry("ffmpeg-7.1-essentials_build/README.txt");
            using var w = new StreamWriter(zip.CreateEntry("ffmpeg-7.1-essentials_build/bin/ffmpeg").Open());
            w.Write("#!/bin/sh\nexec /usr/bin/ffmpeg \"$@\"\n");
        }
        return ms.ToArray();
    }

    [Fact]
    public async Task FirstRunDownloadsUnpacksAndRecordsTheEngine()
    {
        if (Directory.Exists(ToolPaths.ToolsDir)) Directory.Delete(ToolPaths.ToolsDir, true);
        int requests = 0;
        var zip = EngineZip();
        // The handler counts every request, so a second EnsureFfmpegAsync that fetched again would
        // make requests 2.
        using var server = new LocalServer(_ => { requests++; return (200, zip); });
        Environment.SetEnvironmentVariable("MAX2STUDIO_ENGINE_URL", server.Url + "ffmpeg.zip");
        var log = new List<string>();

        string path = await ToolPaths.EnsureFfmpegAsync(new SyncProgress<string>(log), CancellationToken.None);

        Assert.Equal(ToolPaths.FfmpegPath, path);
        Assert.Contains(log, l => l.EndsWith("100%"));
        Assert.Equal("ffmpeg-7.1-essentials_build", File.ReadAllText(Path.Combine(ToolPaths.ToolsDir, "ffmpeg.version.txt")));
        // Running the unpacked script must print the system ffmpeg's version banner, so the
        // extracted file has to be runnable.
        Assert.Contains("ffmpeg version", Media.Run(path, "-version"));
        // Only the binary and the version file remain: README.txt and the bin folder are not
        // copied into ToolsDir.
        Assert.Equal(new[] { "ffmpeg", "ffmpeg.version.txt" }, Directory.GetFiles(ToolPaths.ToolsDir).Select(Path.GetFileName).OrderBy(n => n));
        await ToolPaths.EnsureFfmpegAsync(new SyncProgress<string>(log), CancellationToken.None);
        Assert.Equal(1, requests);
    }

    [Fact]
    public async Task AFailedDownloadThrowsAndInstallsNothing()
    {
        if (Directory.Exists(ToolPaths.ToolsDir)) Directory.Delete(ToolPaths.ToolsDir, true);
        using var server = new LocalServer(_ => (404, LocalServer.Text("not here")));
        Environment.SetEnvironmentVariable("MAX2STUDIO_ENGINE_URL", server.Url + "ffmpeg.zip");

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => ToolPaths.EnsureFfmpegAsync(new SyncProgress<string>(new()), CancellationToken.None));
        Assert.StartsWith("Couldn't set up the video engine", ex.Message);
        // GetFiles throws on a missing directory, so this also requires ToolsDir to exist after
        // the failure.
        Assert.Empty(Directory.GetFiles(ToolPaths.ToolsDir));
    }
}
