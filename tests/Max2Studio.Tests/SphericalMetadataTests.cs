/*
 * Checks that SphericalMetadata.InjectXmp adds the spherical mapping to MP4 files so that ffprobe
 * reports an equirectangular projection. The injected file must still decode without errors, and
 * injecting a second time must change nothing. Two moov layouts are tested. A Matroska file must
 * come out byte for byte unchanged.
 */
namespace Max2Studio.Tests;

[Collection("app")]
public class SphericalMetadataTests
{
    private static string Copy(string src, string name)
    {
        string path = Path.Combine(Media.NewDir("xmp"), name);
        File.Copy(src, path);
        return path;
    }

    [Theory]
    [InlineData("-movflags +faststart")]  // moov before mdat: every chunk offset moves
    [InlineData("")]                      // moov after mdat: offsets stay
    public void InjectedFilesCarryTheMappingAndStillDecode(string movflags)
    {
        // movflags.Length gives each theory case its own clip file name.
        string src = Media.Clip($"xmp{movflags.Length}.mp4", "-f lavfi -i testsrc2=size=512x256:rate=25 -f lavfi -i sine", 1,
            "-c:v libx264 -preset ultrafast -c:a aac " + movflags);
        string path = Copy(src, "out.mp4");
        SphericalMetadata.InjectXmp(path);

        Assert.Contains("projection=equirectangular", Media.Run("/usr/bin/ffprobe", $"-v error -show_streams \"{path}\""));
        // An error-level decode to the null muxer prints nothing when the file is intact.
        Assert.Equal("", Media.Run(Media.Ffmpeg, $"-v error -i \"{path}\" -f null -").Trim());
        long once = new FileInfo(path).Length;
        SphericalMetadata.InjectXmp(path);
        // Injecting a second time must not grow the file, and the XMP flag must appear only once.
        Assert.Equal(once, new FileInfo(path).Length);
        Assert.Equal(1, Count(File.ReadAllBytes(path), "GSpherical:Spherical>true"));
    }

    [Fact]
    public void MkvIsLeftAsItWas()
    {
        string mkv = Media.Clip("plain.mkv", "-f lavfi -i testsrc2=size=256x128:rate=25", 1, "-c:v libx264 -preset ultrafast");
        string path = Copy(mkv, "out.mkv");
        SphericalMetadata.InjectXmp(path);
        Assert.Equal(File.ReadAllBytes(mkv), File.ReadAllBytes(path));
    }

    private static int Count(byte[] data, string text)
    {
        // ASCII decoding makes one character per byte, so a match found in the string is a match
        // in the raw bytes. Searching again from i + 1 also counts overlapping matches.
        string s = System.Text.Encoding.ASCII.GetString(data);
        int n = 0;
        for (int i = s.IndexOf(text); i >= 0; i = s.IndexOf(text, i + 1)) n++;
        return n;
    }
}
