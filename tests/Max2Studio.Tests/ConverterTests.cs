/*
 * Tests Converter and NvencDetector. The full runs cover layout probing, encodes with progress,
 * cleanup on cancel, the trim, nadir, container, audio and filename options, the AI Director and
 * flat reframes, and scene splitting. The rest check the exact ffmpeg argument text for each
 * layout, encoder and audio mode. Opts builds default options that each test adjusts through its
 * callback, and Probe fakes a 20 s, 25 fps probe result. Args feeds both to BuildArguments, so the
 * argument tests need no real input. Full encodes use the Media clips and check the results with
 * ffprobe.
 */
namespace Max2Studio.Tests;

[Collection("app")]
public class ConverterTests
{
    private static ConvertOptions Opts(Action<ConvertOptions>? set = null)
    {
        // Defaults are 3840×1920, ultrafast and no metadata injection. The callback runs after
        // them, so it can override any of them.
        var o = new ConvertOptions { OutWidth = 3840, OutHeight = 1920, Preset = "ultrafast", FfmpegPath = Media.Ffmpeg, InjectMetadata = false };
        set?.Invoke(o);
        return o;
    }

    /// <summary>
    /// EAC is faked with two video streams and the other layouts with one. The 20 s at 25 fps bound
    /// the trim and chapter cases below.
    /// </summary>
    private static ProbeInfo Probe(InputFormat f) => new() { DetectedFormat = f, Duration = TimeSpan.FromSeconds(20), Fps = 25, VideoStreams = f == InputFormat.Eac360 ? 2 : 1 };

    /// <summary>
    /// The out value is dropped; these tests read only the command text.
    /// </summary>
    private static string Args(ConvertOptions o, InputFormat detected = InputFormat.EquirectPassthrough) =>
        Converter.BuildArguments("in.360", "/out/clip.mp4", Probe(detected), o, out _);

    [Fact]
    public async Task ProbeDetectsTheLayoutFromStreamsAndExtension()
    {
        var eac = await Converter.ProbeAsync(Media.Ffmpeg, Media.Eac360, CancellationToken.None);
        // The EAC sample probes as two video streams and one audio stream, 768×512 at 25 fps.
        Assert.Equal((InputFormat.Eac360, 2, 1, 768, 512, 25.0), (eac.DetectedFormat, eac.VideoStreams, eac.AudioStreams, eac.Width, eac.Height, eac.Fps));
        Assert.InRange(eac.Duration.TotalSeconds, 1.9, 2.1);
        // A .360 file with only one video stream is detected as dual fisheye, unlike the
        // two-stream EAC sample.
        string single = Media.Clip("single.360", "-f lavfi -i testsrc2=size=512x256:rate=25", 1, "-c:v libx264 -preset ultrafast");
        var fisheye = await Converter.ProbeAsync(Media.Ffmpeg, single, CancellationToken.None);
        Assert.Equal(InputFormat.DualFisheye, fisheye.DetectedFormat);
        // both eyes in one stream: the reprojection runs on it alone
        string fisheyeOut = Path.Combine(Media.NewDir("fisheye"), "f.mp4");
        await Converter.ConvertAsync(single, fisheyeOut, fisheye, Opts(o => { o.OutWidth = 512; o.OutHeight = 256; }),
            new SyncProgress<ConversionProgress>(new()), new SyncProgress<string>(new()), CancellationToken.None);
        Assert.Contains("width=512\nheight=256", Media.Ffprobe(fisheyeOut, "stream=width,height"));
        // An ordinary equirect .mp4 passes through.
        Assert.Equal(InputFormat.EquirectPassthrough, (await Converter.ProbeAsync(Media.Ffmpeg, Media.Equirect, CancellationToken.None)).DetectedFormat);
        string audioOnly = Media.Clip("audio.mp4", "-f lavfi -i sine", 1, "-c:a aac");
        // A file with audio only is refused when probed.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Converter.ProbeAsync(Media.Ffmpeg, audioOnly, CancellationToken.None));
        Assert.Contains("No video stream", ex.Message);
    }

    [Fact]
    public async Task ConvertAsyncEncodesA4kEquirectWithProgress()
    {
        string out4k = Path.Combine(Media.NewDir("convert"), "clip_4K_360.mp4");
        var probe = await Converter.ProbeAsync(Media.Ffmpeg, Media.Eac360, CancellationToken.None);
        var progress = new List<ConversionProgress>();
        var log = new List<string>();
        await Converter.ConvertAsync(Media.Eac360, out4k, probe, Opts(), new SyncProgress<ConversionProgress>(progress), new SyncProgress<string>(log), CancellationToken.None);

        // Square pixels at the full 4K size, with audio encoded to AAC.
        Assert.Contains("width=3840\nheight=1920\nsample_aspect_ratio=1:1", Media.Ffprobe(out4k, "stream=width,height,sample_aspect_ratio"));
        Assert.Contains("codec_name=aac", Media.Ffprobe(out4k, "stream=codec_name"));
        // Progress must end at exactly 1.0. The log must hold a line naming the layout, size,
        // codec, CPU encoding and CRF 17.
        Assert.Equal(1.0, progress.Last().Fraction);
        Assert.Contains(log, l => l.StartsWith("Format: GoPro .360 (EAC) → 3840×1920 H.264 CPU CRF 17"));
    }

    [Fact]
    public async Task CancellingAConversionStopsTheEngineAndLeavesNoOutput()
    {
        using var cts = new CancellationTokenSource();
        string dir = Media.NewDir("cancel");
        var probe = await Converter.ProbeAsync(Media.Ffmpeg, Media.Equirect, CancellationToken.None);
        // 8K with the slow preset keeps the encode busy well past the 1.5 s cancel.
        var opts = Opts(o => { o.OutWidth = 7680; o.OutHeight = 3840; o.Preset = "slow"; });
        var run = Converter.ConvertAsync(Media.Equirect, Path.Combine(dir, "c.mp4"), probe, opts,
            new SyncProgress<ConversionProgress>(new()), new SyncProgress<string>(new()), cts.Token);
        cts.CancelAfter(1500);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        // After the cancel the folder must be empty, with no partial output left.
        Assert.Empty(Directory.GetFiles(dir));
    }

    [Fact]
    public async Task OptionsReachTheOutput_TrimNadirImageContainerAudio()
    {
        string dir = Media.NewDir("options");
        string logo = Path.Combine(dir, "logo.png");
        // Renders a 200×100 white PNG to use as the nadir image.
        Media.Run(Media.Ffmpeg, $"-v error -f lavfi -i color=white:s=200x100 -frames:v 1 \"{logo}\"");
        var probe = await Converter.ProbeAsync(Media.Ffmpeg, Media.Equirect, CancellationToken.None);
        var opts = Opts(o =>
        {
            // In one run: a trim from 0.5 to 1.5 s, yaw 90, a nadir image, MKV, loudness
            // normalisation and an extra eq filter.
            o.OutWidth = 1024; o.OutHeight = 512; o.TrimStartSec = 0.5; o.TrimEndSec = 1.5; o.YawDeg = 90;
            o.NadirPatch = true; o.NadirImagePath = logo; o.Container = "mkv"; o.AudioMode = "loudnorm"; o.CustomFilter = "eq=saturation=1.2";
            o.OutputDir = dir; o.FilenameTemplate = "{NAME}-{Res}_{fps}fps";
        });
        string output = Converter.BuildOutputPath(opts, Media.Equirect, probe.Fps);
        // {Res} gives 512p from the 512 height and {fps} gives 25 from the probe. The extension
        // follows the mkv container.
        Assert.Equal(Path.Combine(dir, "equirect-512p_25fps.mkv"), output);
        // the looped nadir image must not keep the encode running past the video
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await Converter.ConvertAsync(Media.Equirect, output, probe, opts, new SyncProgress<ConversionProgress>(new()), new SyncProgress<string>(new()), limit.Token);

        string fmt = Media.Ffprobe(output, "format=format_name,duration");
        Assert.Contains("format_name=matroska", fmt);
        // The 0.5 to 1.5 s trim leaves about 1 s; the 0.9 to 1.2 band allows for frame and
        // container rounding.
        Assert.InRange(double.Parse(fmt.Split('\n').First(l => l.StartsWith("duration=")).Substring(9), System.Globalization.CultureInfo.InvariantCulture), 0.9, 1.2);
        // The first name is now taken, so BuildOutputPath appends " (2)".
        Assert.Equal(Path.Combine(dir, "equirect-512p_25fps (2).mkv"), Converter.BuildOutputPath(opts, Media.Equirect, probe.Fps));

        // voice clean reads its model from a path with a colon in it, as a drive path has
        string model = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "C:models")).FullName, "zero.rnnn");
        // The all-zero model only has to load. What is under test is that the path survives
        // ffmpeg's filter syntax, where a bare colon separates options.
        File.WriteAllText(model, ZeroVoiceModel());
        string voiced = Path.Combine(dir, "voiced.mp4");
        // With voiceclean and a model path set, the audio must still come out as AAC.
        await Converter.ConvertAsync(Media.Equirect, voiced, probe, Opts(o => { o.OutWidth = 1024; o.OutHeight = 512; o.AudioMode = "voiceclean"; o.RnnoiseModelPath = model; }),
            new SyncProgress<ConversionProgress>(new()), new SyncProgress<string>(new()), CancellationToken.None);
        Assert.Contains("codec_name=aac", Media.Ffprobe(voiced, "stream=codec_name"));
    }

    /// <summary>A voice model for ffmpeg's arnndn with every weight zero: each layer's inputs, neurons and activation, then its weights.</summary>
    private static string ZeroVoiceModel()
    {
        // The header line comes first. Each Layer call adds one shape line (inputs, neurons,
        // activation 0), then one line of zeros per weight count.
        var text = new System.Text.StringBuilder("rnnoise-nu model file version 1\n");
        void Layer(int inputs, int neurons, params int[] weights)
        {
            text.Append($"{inputs} {neurons} 0\n");
            foreach (int n in weights) text.Append(string.Join(" ", Enumerable.Repeat("0", n))).Append('\n');
        }
        // The line lengths follow the shapes. A dense layer has inputs × neurons weights plus one
        // bias per neuron (42 + 1; 22 + 22). A GRU has sets for three gates: 44 × 3 = 132 input
        // weights, then 3 recurrent weights and 3 biases for its single neuron.
        Layer(42, 1, 42, 1);       // input dense
        Layer(1, 1, 3, 3, 3);      // voice activity GRU
        Layer(44, 1, 132, 3, 3);   // noise GRU
        Layer(44, 1, 132, 3, 3);   // denoise GRU
        Layer(1, 22, 22, 22);      // band gains
        Layer(1, 1, 1, 1);         // voice activity output
        return text.ToString();
    }

    [Fact]
    public async Task AiDirectorRendersAFlat1080pCut()
    {
        string output = Path.Combine(Media.NewDir("director"), "dir.mp4");
        string input = AnalysisTests.Scenes;
        var probe = await Converter.ProbeAsync(Media.Ffmpeg, input, CancellationToken.None);
        var log = new List<string>();
        // The director writes 1920×1080 flat video, whatever the 3840×1920 set in Opts.
        await Converter.ConvertAsync(input, output, probe, Opts(o => o.ReframeMode = "director"),
            new SyncProgress<ConversionProgress>(new()), new SyncProgress<string>(log), CancellationToken.None);
        Assert.Contains("width=1920\nheight=1080", Media.Ffprobe(output, "stream=width,height"));
        // as long as the source, within a frame or two: the parts meet without repeats
        Assert.InRange(int.Parse(Media.Ffprobe(output, "stream=nb_frames").Substring(10)), 249, 252);
        // The log reports the locked camera path with its two moves.
        Assert.Contains(log, l => l.StartsWith("AI Director: camera path locked (2 moves)"));

        // a cancel during a part's render stops that encode too
        using var cts = new CancellationTokenSource();
        string source = Path.Combine(Media.NewDir("director-cancel"), "c.mp4");
        // A private copy of the clip, so the NoFfmpegOn check concerns only this run's file.
        File.Copy(Media.Equirect, source);
        // H.265 at veryslow keeps each part's render busy. The log callback arms the cancel 500 ms
        // after the path-lock line appears.
        var run = Converter.ConvertAsync(source, source + ".out.mp4", await Converter.ProbeAsync(Media.Ffmpeg, source, CancellationToken.None),
            Opts(o => { o.ReframeMode = "director"; o.Codec = VideoCodec.H265; o.Preset = "veryslow"; }), new SyncProgress<ConversionProgress>(new()),
            new Progress<string>(l => { if (l.Contains("camera path locked")) cts.CancelAfter(500); }), cts.Token);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.True(Media.NoFfmpegOn(source));
    }

    [Fact]
    public async Task FlatViewOfEacMatchesFfmpegsOwnReprojection()
    {
        string dir = Media.NewDir("flat");
        string output = Path.Combine(dir, "flat.mp4"), reference = Path.Combine(dir, "ref.mp4");
        var probe = await Converter.ProbeAsync(Media.Ffmpeg, Media.Eac360, CancellationToken.None);
        await Converter.ConvertAsync(Media.Eac360, output, probe, Opts(o => { o.ReframeMode = "flat"; o.FlatYawStart = 30; o.FlatYawEnd = 90; }),
            new SyncProgress<ConversionProgress>(new()), new SyncProgress<string>(new()), CancellationToken.None);
        // The reference uses ffmpeg's own eac-to-flat v360 at yaw 60, the midpoint of the 30 to 90
        // sweep. It uses the same 110×62 degree field and 1920×1080 size.
        Media.Run(Media.Ffmpeg, $"-v error -i \"{Media.Eac360}\" -vf v360=eac:flat:yaw=60:h_fov=110:v_fov=62:w=1920:h=1080 -c:v libx264 -preset ultrafast -crf 17 \"{reference}\"");
        string psnr = Media.Run(Media.Ffmpeg, $"-i \"{output}\" -i \"{reference}\" -lavfi psnr -f null -");
        string average = System.Text.RegularExpressions.Regex.Match(psnr, @"average:(\S+)").Groups[1].Value;
        // "inf" means identical frames; otherwise the average PSNR must exceed 35 dB. The full
        // PSNR output becomes the failure message.
        Assert.True(average == "inf" || double.Parse(average, System.Globalization.CultureInfo.InvariantCulture) > 35, psnr);
    }

    [Fact]
    public async Task SceneSplitToMkvCutsOnTheTrimmedTimeline()
    {
        string output = Path.Combine(Media.NewDir("split"), "s.mkv");
        var probe = await Converter.ProbeAsync(Media.Ffmpeg, AnalysisTests.Scenes, CancellationToken.None);
        // Trimming 1 s moves the 1, 4 and 7 s cuts to 0, 3 and 6 s on a 9 s timeline. The parts
        // are then 0–3, 3–6 and 6–9 s, each about 3 s.
        var opts = Opts(o => { o.OutWidth = 512; o.OutHeight = 256; o.Container = "mkv"; o.SceneSplit = true; o.ChaptersSec = new() { 1, 4, 7 }; o.TrimStartSec = 1; });
        var parts = await Converter.ConvertAsync(AnalysisTests.Scenes, output, probe, opts,
            new SyncProgress<ConversionProgress>(new()), new SyncProgress<string>(new()), CancellationToken.None);
        // One path comes back for each part.
        Assert.Equal(3, parts.Count);
        foreach (var part in parts)
            Assert.InRange(double.Parse(Media.Ffprobe(part, "format=duration").Trim().Substring(9), System.Globalization.CultureInfo.InvariantCulture), 2.8, 3.2);
    }

    /// <summary>
    /// Format overrides the probed layout, since Args probes as equirect. EAC goes through v360 and
    /// then Lanczos scaling, dual fisheye needs a filter graph on the first video stream, and
    /// equirect is only scaled.
    /// </summary>
    [Theory]
    [InlineData(InputFormat.Eac360, "-vf \"v360=eac:e:yaw=0:pitch=0:roll=0:interp=cubic,scale=3840:1920:flags=lanczos,setsar=1,format=yuv420p\" -map 0:v:0")]
    [InlineData(InputFormat.DualFisheye, "-filter_complex \"[0:v:0]v360=dfisheye:e:ih_fov=190:iv_fov=190:")]
    [InlineData(InputFormat.EquirectPassthrough, "-vf \"scale=3840:1920:flags=lanczos,setsar=1,format=yuv420p\" -map 0:v:0")]
    public void EachFormatGetsItsReprojection(InputFormat format, string expected) =>
        Assert.Contains(expected, Args(Opts(o => o.Format = format)));

    [Fact]
    public void TrimRotationNadirAndFlatShapeTheCommand()
    {
        // The start and the length, 25 - 10 = 15 s, both come before -i.
        Assert.Contains("-ss 10 -t 15 -i \"in.360\"", Args(Opts(o => { o.TrimStartSec = 10; o.TrimEndSec = 25; })));
        // A trim of only 0.4 s adds no -t at all.
        Assert.DoesNotContain("-t ", Args(Opts(o => { o.TrimStartSec = 10; o.TrimEndSec = 10.4; })));
        // Pitch and horizon correction add up: 1 + 2.5 = 3.5.
        Assert.Contains("v360=e:e:yaw=0:pitch=3.5:roll=0", Args(Opts(o => { o.PitchDeg = 1; o.HorizonPitchCorr = 2.5; })));
        // Without an image, the nadir patch is a blurred strip overlaid at y = H * 0.84.
        Assert.Contains("boxblur=18:1[n];[a][n]overlay=0:H*0.84[vout]", Args(Opts(o => o.NadirPatch = true), InputFormat.Eac360));

        string logo = Path.Combine(Media.NewDir("nadir"), "logo.png");
        // One byte is enough, because here the image only has to exist.
        File.WriteAllBytes(logo, new byte[] { 1 });
        string withImage = Args(Opts(o => { o.NadirPatch = true; o.NadirImagePath = logo; o.ChaptersSec = new() { 5 }; }), InputFormat.Eac360);
        // The image loops at the probe's 25 fps as the second input.
        Assert.Contains($"-loop 1 -framerate 25 -i \"{logo}\"", withImage);
        Assert.Contains("[1:v]scale=iw*0.5:-1", withImage);
        // With the image as input 1, the chapter metadata becomes input 2.
        Assert.Contains("-map_chapters 2", withImage);
        // a nadir image that is not there: no patch at all
        Assert.Contains("-vf \"v360=eac:e:", Args(Opts(o => { o.NadirPatch = true; o.NadirImagePath = logo + ".gone"; }), InputFormat.Eac360));

        // A flat reframe of a 0 to 90 sweep aims at yaw 45 and embeds no chapters.
        string flat = Args(Opts(o => { o.ReframeMode = "flat"; o.FlatYawStart = 0; o.FlatYawEnd = 90; o.ChaptersSec = new() { 5 }; }));
        Assert.Contains("v360=e:flat:yaw=45:h_fov=110:v_fov=62:w=1920:h=1080", flat);
        Assert.Contains("-vf \"v360=dfisheye:flat:ih_fov=190:iv_fov=190:yaw=45:", Args(Opts(o => o.ReframeMode = "flat"), InputFormat.DualFisheye));
        Assert.DoesNotContain("-map_chapters", flat);
    }

    [Fact]
    public void ChaptersEmbedOrSplitTheOutput()
    {
        string chapters = Args(Opts(o => o.ChaptersSec = new() { 0.5, 8, 19.5 }));
        // Without an image or trim the metadata is input 1. The cuts 0.5, 8 and 19.5 in a 20 s
        // source yield two chapters.
        Assert.Contains("-map_chapters 1", chapters);
        string meta = Converter.PendingTempFiles.Last();
        Assert.Equal(2, File.ReadAllText(meta).Split(new[] { "[CHAPTER]" }, StringSplitOptions.None).Length - 1);
        // with a trim the cuts move onto the output's timeline, which ends at its trimmed length
        Args(Opts(o => { o.ChaptersSec = new() { 0.5, 8, 19.5 }; o.TrimStartSec = 2; o.TrimEndSec = 18; }));
        // With a trim from 2 to 18 s, the 8 s cut lands at 6 s and the output ends at 16 s. Times
        // are in milliseconds per TIMEBASE=1/1000.
        Assert.Contains("START=0\nEND=6000\ntitle=Scene 1\n[CHAPTER]\nTIMEBASE=1/1000\nSTART=6000\nEND=16000\n", File.ReadAllText(Converter.PendingTempFiles.Last()));

        string split = Args(Opts(o => { o.ChaptersSec = new() { 1.5, 5.2, 9.9 }; o.SceneSplit = true; }));
        // Keyframes are forced at the same times the segment muxer cuts, so each part can start on
        // one. The cuts 1.5, 5.2 and 9.9 appear as 5 and 9.
        Assert.Contains("-force_key_frames 5,9 -f segment -segment_times 5,9 ", split);
        // Part files are numbered with three digits after _part.
        Assert.EndsWith("\"/out/clip_part%03d.mp4\"", split);
        Assert.DoesNotContain("-map_chapters", split);
    }

    /// <summary>
    /// NVENC gets -cq instead of CRF: CRF 40 gives 30, and CRF 10 gives 14. libx265 also gets the
    /// hvc1 tag.
    /// </summary>
    [Theory]
    [InlineData(true, VideoCodec.H265, 40, "-c:v hevc_nvenc -preset p5 -tune hq -rc vbr -cq 30 -b:v 0")]
    [InlineData(true, VideoCodec.H264, 10, "-c:v h264_nvenc -preset p5 -tune hq -rc vbr -cq 14 -b:v 0")]
    [InlineData(false, VideoCodec.H264, 17, "-c:v libx264 -preset ultrafast -crf 17 ")]
    [InlineData(false, VideoCodec.H265, 22, "-c:v libx265 -preset ultrafast -crf 22 -tag:v hvc1 ")]
    public void EncoderArguments(bool nvenc, VideoCodec codec, int crf, string expected) =>
        Assert.Contains(expected, Args(Opts(o => { o.UseNvenc = nvenc; o.Codec = codec; o.Crf = crf; })));

    /// <summary>
    /// boost reads AudioBoostDb, 4.5 here.
    /// </summary>
    [Theory]
    [InlineData("keep", "-map 0:a? -c:a aac -b:a 192k ")]
    [InlineData("strip", "-an ")]
    [InlineData("loudnorm", "-af loudnorm=I=-16:TP=-1.5:LRA=11 ")]
    [InlineData("boost", "-af volume=4.5dB ")]
    [InlineData("voiceclean", "-af afftdn=nf=-25:nt=w ")]
    public void AudioModes(string mode, string expected) =>
        Assert.Contains(expected, Converter.BuildAudioArgs(Opts(o => { o.AudioMode = mode; o.AudioBoostDb = 4.5; })));

    [Fact]
    public async Task NvencResolvesToCpuWithoutAGpuAndRefusesWhenDemanded()
    {
        var auto = Opts(o => { o.EncoderChoice = "auto"; o.UseNvenc = true; });
        // With no NVENC in the test environment, "auto" falls back to CPU and clears UseNvenc.
        Assert.Equal("NVENC not found — CPU encoding (libx264/libx265).", await NvencDetector.ResolveAsync(Media.Ffmpeg, auto, CancellationToken.None));
        Assert.False(auto.UseNvenc);
        // "nvenc" demands the GPU encoder, so its absence is an error.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => NvencDetector.ResolveAsync(Media.Ffmpeg, Opts(o => o.EncoderChoice = "nvenc"), CancellationToken.None));
        Assert.Contains("NVENC H.264 encoder not found", ex.Message);
    }
}

/// <summary>An IProgress that records on the reporting thread (Progress posts later).</summary>
public sealed class SyncProgress<T>(List<T> into) : IProgress<T>
{
    /// <summary>
    /// The lock guards the shared list against reports from more than one thread.
    /// </summary>
    public void Report(T value) { lock (into) into.Add(value); }
}
