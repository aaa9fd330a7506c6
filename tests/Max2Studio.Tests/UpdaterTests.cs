/*
 * Exercises the updater end to end against a local HTTP server: feed parsing, version comparison,
 * downloading the zip into the app-data updates folder with progress text, pruning older zips, and
 * building the PowerShell install script. The feed address is read from MAX2STUDIO_UPDATE_URL, and
 * the shared collection runs these tests one at a time on one throw-away app-data folder.
 */
namespace Max2Studio.Tests;

[Collection("app")]
public class UpdaterTests
{
    private static string UpdatesDir => Path.Combine(ToolPaths.AppDataDir, "updates");

    [Fact]
    public async Task ChecksTheFeedAndDownloadsTheNewerRelease()
    {
        // 5 << 20 is 5,242,880 bytes; only the downloaded file's length is compared against it.
        var zip = new byte[5 << 20];
        string body = "";
        // The lambda captures body, so each later assignment changes what the feed returns without
        // restarting the server.
        using var server = new LocalServer(path => path.EndsWith(".zip") ? (200, zip) : (200, LocalServer.Text(body)));
        Environment.SetEnvironmentVariable("MAX2STUDIO_UPDATE_URL", server.Url + "manifest.json");

        body = $"{{\"version\": \"1.2.0\", \"zip\": \"{server.Url}Max2Studio-v1.2.0.zip\", \"notes\": \"Faster.\"}}";
        var m = await Updater.GetLatestAsync(CancellationToken.None);
        Assert.Equal(new Updater.Manifest("1.2.0", server.Url + "Max2Studio-v1.2.0.zip", "Faster."), m);
        Assert.True(Updater.IsNewer(m!.Version, "1.1.0"));
        Assert.False(Updater.IsNewer("1.1.0", "1.1.0"));
        // A version that is not numeric never counts as newer.
        Assert.False(Updater.IsNewer("next", "1.1.0"));

        var progress = new List<string>();
        string path = await Updater.DownloadAsync(m.Zip, m.Version, new SyncProgress<string>(progress), CancellationToken.None);
        Assert.Equal(Path.Combine(UpdatesDir, "Max2Studio-v1.2.0.zip"), path);
        Assert.Equal(zip.Length, new FileInfo(path).Length);
        Assert.Contains(progress, p => p.StartsWith("Downloading update… ") && p.EndsWith("%"));
        Assert.Equal("Download complete. Installing…", progress.Last());

        // A feed in other text still yields a manifest when a line carries the MAX2STUDIO-MANIFEST
        // marker followed by JSON.
        body = "## Release\nMAX2STUDIO-MANIFEST {\"version\": \"1.3.0\", \"zip\": \"z.zip\"}\n";
        Assert.Equal("1.3.0", (await Updater.GetLatestAsync(CancellationToken.None))!.Version);
        body = "no manifest in here";
        Assert.Null(await Updater.GetLatestAsync(CancellationToken.None));
    }

    [Fact]
    public void StaleZipsAreRemovedAtStart()
    {
        Directory.CreateDirectory(UpdatesDir);
        foreach (var v in new[] { "1.0.9", "1.1.0", "1.2.0" }) File.WriteAllText(Path.Combine(UpdatesDir, $"Max2Studio-v{v}.zip"), v);
        Updater.CleanupStaleUpdateZips();
        // Of three zips, only the highest version, 1.2.0, survives cleanup.
        Assert.Equal(new[] { "Max2Studio-v1.2.0.zip" }, Directory.GetFiles(UpdatesDir, "*.zip").Select(Path.GetFileName));
    }

    [Fact]
    public void TheInstallHelperEscapesPathsAndAlwaysRelaunches()
    {
        // The apostrophe in the path must come out doubled, as PowerShell single-quoted strings
        // require.
        string script = Updater.BuildUpdateScript(@"C:\Users\O'Neil\u.zip", @"C:\Apps\Max2Studio\", @"C:\Apps\Max2Studio\Max2Studio.exe", 4242);
        Assert.Contains(@"Expand-Archive -Path 'C:\Users\O''Neil\u.zip' -DestinationPath 'C:\Apps\Max2Studio\' -Force", script);
        Assert.Contains("Get-Process -Id 4242", script);
        // Start-Process must appear after both the catch and the finally openers, so the relaunch
        // runs even when installing fails.
        int fin = script.IndexOf("} finally {");
        Assert.True(fin > script.IndexOf("} catch {"));
        Assert.True(script.IndexOf(@"Start-Process -FilePath 'C:\Apps\Max2Studio\Max2Studio.exe'") > fin);
    }
}
