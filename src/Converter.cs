using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Max2Studio;

public static class Converter
{
    private static readonly Regex DurationRe = new(@"Duration: (\d+):(\d+):([\d.]+)", RegexOptions.Compiled);
    private static readonly Regex VideoStreamRe = new(@"Stream #\d+:\d+.*?: Video: (\w+).*?, (\d+)x(\d+).*?, ([\d.]+) fps", RegexOptions.Compiled);
    private static readonly Regex AudioStreamRe = new(@"Stream #\d+:\d+.*?: Audio:", RegexOptions.Compiled);
    private static readonly Regex ProgressTimeRe = new(@"out_time_ms=(\d+)", RegexOptions.Compiled);

    internal static readonly List<string> PendingTempFiles = new();

    /// <summary>
    /// Quotes a path or filter for the command line by wrapping it in double quotes. Any embedded
    /// double quotes are removed rather than escaped, so a value containing them changes meaning.
    /// </summary>
    private static string Q(string s) => "\"" + s.Replace("\"", "") + "\"";

    /// <summary>Probe streams + detect format (dual-stream = EAC .360; single .360 = dual fisheye; otherwise passthrough).</summary>
    public static async Task<ProbeInfo> ProbeAsync(string ffmpeg, string input, CancellationToken ct)
    {
        // With only -i and no output, ffmpeg prints stream info to stderr and exits non-zero. The
        // exit code is therefore ignored and only the stderr text is parsed.
        var psi = new ProcessStartInfo(ffmpeg, $"-hide_banner -i {Q(input)}")
        {
            RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true
        };
        using var proc = Process.Start(psi)!;
        string stderr = await proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);

        var info = new ProbeInfo();
        var m = DurationRe.Match(stderr);
        // Duration is built from hours, minutes and fractional seconds. For example, 00:01:02.50
        // gives 62.5 s. If the match fails, it stays zero, and later progress reporting and
        // chapter end times depend on it.
        if (m.Success)
            info.Duration = new TimeSpan(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), 0)
                            .Add(TimeSpan.FromSeconds(double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)));

        var vMatches = VideoStreamRe.Matches(stderr);
        info.VideoStreams = vMatches.Count;
        if (vMatches.Count > 0)
        {
            // Only the first matched video stream supplies codec, size and fps. For EAC files,
            // both streams are assumed to share these values.
            info.VideoCodecName = vMatches[0].Groups[1].Value;
            info.Width = int.Parse(vMatches[0].Groups[2].Value);
            info.Height = int.Parse(vMatches[0].Groups[3].Value);
            info.Fps = double.Parse(vMatches[0].Groups[4].Value, CultureInfo.InvariantCulture);
        }
        info.AudioStreams = AudioStreamRe.Matches(stderr).Count;
        if (info.VideoStreams == 0)
            throw new InvalidOperationException("No video stream found — is this a GoPro .360 / MP4 file?");

        string ext = Path.GetExtension(input).ToLowerInvariant();
        // Two or more video streams mean EAC. A single stream in a .360 file means dual fisheye.
        // Anything else is passed through as equirect. An explicit format in the options overrides
        // this detection.
        info.DetectedFormat = info.VideoStreams >= 2 ? InputFormat.Eac360
            : ext == ".360" ? InputFormat.DualFisheye
            : InputFormat.EquirectPassthrough;
        return info;
    }

    public static string BuildArguments(string input, string output, ProbeInfo probe, ConvertOptions opt,
        out InputFormat usedFormat)
    {
        usedFormat = opt.Format == InputFormat.Auto ? probe.DetectedFormat : opt.Format;
        bool flat = opt.ReframeMode == "flat";

        var sb = new StringBuilder();
        sb.Append("-hide_banner -y ");

        // input trim: fast seek with -ss before -i
        if (opt.TrimStartSec > 0.05)
            sb.Append($"-ss {opt.TrimStartSec.ToString("0.###", CultureInfo.InvariantCulture)} ");
        // The end is only honoured when it is more than 0.5 s after the start. -t takes a length,
        // so the length is end minus start. For example, 10 to 25 s gives -t 15.
        if (opt.TrimEndSec > opt.TrimStartSec + 0.5)
            sb.Append($"-t {(opt.TrimEndSec - opt.TrimStartSec).ToString("0.###", CultureInfo.InvariantCulture)} ");

        sb.Append($"-i {Q(input)} ");

        bool useNadirImage = opt.NadirPatch && !string.IsNullOrWhiteSpace(opt.NadirImagePath)
                             && File.Exists(opt.NadirImagePath) && !flat;
        int nadirInputIndex = -1;
        if (useNadirImage)
        {
            // The nadir image is always the second input, index 1, because it is appended right
            // after the main -i. The chapters index below depends on this order.
            nadirInputIndex = 1;
            // Looping the still at the source frame rate gives the overlay a frame for every video
            // frame, so the image stays visible for the whole clip; the loop never ends, so the
            // overlays end with the video (shortest=1).
            sb.Append($"-loop 1 -framerate {probe.Fps.ToString("0.###", CultureInfo.InvariantCulture)} -i {Q(opt.NadirImagePath!)} ");
        }

        // Scene cuts are source times; a trim start moves them onto the output's timeline.
        var cuts = opt.ChaptersSec.Select(t => t - TrimStart(opt)).ToList();

        // chapters metadata as an extra input
        string? chaptersFile = null;
        // Chapters are only embedded in a single spherical output. When scenes are split into
        // separate files, the same cut list drives the segmenter instead.
        if (opt.ChaptersSec.Count > 0 && !flat && !opt.SceneSplit)
        {
            chaptersFile = WriteChaptersFile(cuts, TimeSpan.FromSeconds(OutputSeconds(opt, probe.Duration)));
            // The chapters file is the next input after the video and the optional nadir image, so
            // its index is 2 when the image takes index 1 and 1 otherwise. -map_chapters must
            // point at that same index.
            int metaIdx = useNadirImage ? 2 : 1;
            sb.Append($"-i {Q(chaptersFile)} -map_chapters {metaIdx} ");
        }

        string videoCodecArgs = BuildVideoCodecArgs(opt);

        if (flat)
        {
            // perspective from the original sphere (camera reframing), 16:9 from the middle view,
            // read in the source's own projection
            string from = usedFormat == InputFormat.Eac360 ? "eac:flat" : usedFormat == InputFormat.DualFisheye ? "dfisheye:flat:ih_fov=190:iv_fov=190" : "e:flat";
            double midYaw = (opt.FlatYawStart + opt.FlatYawEnd) / 2.0;
            // Flat output is always 1920x1080 with a 110° by 62° field of view, and uses one fixed
            // yaw midway between the start and end yaws. It never pans between them.
            int w = 1920, h = 1080;
            string chain = $"v360={from}:yaw={midYaw.ToString("0.##", CultureInfo.InvariantCulture)}:h_fov=110:v_fov=62:w={w}:h={h},format=yuv420p";
            sb.Append($"-vf {Q(chain)} ");
            sb.Append("-map 0:v:0 ");
        }
        else if (usedFormat == InputFormat.Eac360)
        {
            // The nadir patch branches below are chosen as follows. With no image path set, the
            // blurred-band patch is used. With an existing image, it is overlaid. With a path set
            // but no file present, no patch is applied.
            if (opt.NadirPatch && string.IsNullOrWhiteSpace(opt.NadirImagePath))
                sb.Append($"-filter_complex {Q(BuildEacNadirChain(opt))} -map {Q("[vout]")} ");
            else if (nadirInputIndex >= 0)
                sb.Append($"-filter_complex {Q(BuildEacNadirImageChain(opt, nadirInputIndex))} -map {Q("[vout]")} ");
            else
                sb.Append($"-vf {Q(BuildEquirectChain("eac", opt))} -map 0:v:0 ");
        }
        else if (usedFormat == InputFormat.DualFisheye)
        {
            string chain = BuildDualFisheyeChain(opt, nadirInputIndex);
            // Only two eye streams are stacked; a single-stream file holds both eyes in its one frame.
            if (probe.VideoStreams < 2) chain = chain.Replace("[0:v:0][0:v:1]vstack=inputs=2,", "[0:v:0]");
            sb.Append($"-filter_complex {Q(chain)} -map {Q("[vout]")} ");
        }
        else // already-equirect passthrough
        {
            if (opt.NadirPatch && string.IsNullOrWhiteSpace(opt.NadirImagePath))
                sb.Append($"-filter_complex {Q(BuildPassthroughNadirChain(opt))} -map {Q("[vout]")} ");
            else if (nadirInputIndex >= 0)
                sb.Append($"-filter_complex {Q(BuildPassthroughNadirImageChain(opt, nadirInputIndex))} -map {Q("[vout]")} ");
            else
                sb.Append($"-vf {Q(BuildEquirectChain(null, opt))} -map 0:v:0 ");
        }

        string outForSegment = output;
        // scene/segment splitting
        if (opt.SceneSplit && !flat && opt.ChaptersSec.Count > 1)
        {
            // The segmenter takes whole seconds. Cuts at 2 s or earlier are dropped so that a tiny
            // first part is not produced. It can only cut on a keyframe, so one is forced at each cut.
            string times = string.Join(",", cuts.Where(t => t > 2).Select(t => ((int)t).ToString()));
            sb.Append($"-force_key_frames {times} -f segment -segment_times {times} -reset_timestamps 1 ");
            // movflags belong to the MP4/MOV muxers only; MKV refuses them.
            if (opt.Container is "mp4" or "mov") sb.Append("-segment_format_options movflags=+faststart ");
            // %03d is expanded by ffmpeg into part numbers, giving names like clip_part000.mp4.
            outForSegment = InsertBeforeExtension(output, "_part%03d");
        }

        sb.Append(BuildAudioArgs(opt));
        sb.Append(videoCodecArgs);

        if (opt.Container is "mp4" or "mov") sb.Append("-movflags +faststart ");
        sb.Append("-progress pipe:1 -nostats ");
        sb.Append(Q(outForSegment));

        // remember chapter file to clean up after
        if (chaptersFile != null) PendingTempFiles.Add(chaptersFile);
        return sb.ToString();
    }

    /// <summary>
    /// Length of the output in seconds: the source less the trim, as BuildArguments applies it.
    /// AI Director renders the whole clip.
    /// </summary>
    public static double OutputSeconds(ConvertOptions opt, TimeSpan duration)
    {
        double total = duration.TotalSeconds;
        if (opt.ReframeMode == "director") return total;
        double end = opt.TrimEndSec > opt.TrimStartSec + 0.5 ? Math.Min(opt.TrimEndSec, total) : total;
        return end - TrimStart(opt);
    }

    /// <summary>Where the output starts in the source: a trim start counts past 0.05 s, as for -ss.</summary>
    private static double TrimStart(ConvertOptions opt) => opt.TrimStartSec > 0.05 ? opt.TrimStartSec : 0;

    private static string InsertBeforeExtension(string path, string insert)
    {
        string dir = Path.GetDirectoryName(path) ?? "";
        string name = Path.GetFileNameWithoutExtension(path) + insert + Path.GetExtension(path);
        return Path.Combine(dir, name);
    }

    public static string BuildEquirectChain(string? projection, ConvertOptions opt)
    {
        var parts = new List<string>();

        // Horizon lock: add the horizon pitch correction to the user pitch
        double pitch = opt.PitchDeg + opt.HorizonPitchCorr;

        // 360 reframe: v360 transform (EAC or equirect in -> equirect out)
        string yprParams = $"yaw={opt.YawDeg.ToString("0.##", CultureInfo.InvariantCulture)}:pitch={pitch.ToString("0.##", CultureInfo.InvariantCulture)}:roll={opt.RollDeg.ToString("0.##", CultureInfo.InvariantCulture)}";
        if (projection == "eac")
            parts.Add($"v360=eac:e:{yprParams}:interp=cubic");
        else if (projection == null)
        {
            // For equirect input, v360 is skipped when there is no rotation, which avoids a
            // needless resample.
            if (opt.YawDeg != 0 || pitch != 0 || opt.RollDeg != 0)
                parts.Add($"v360=e:e:{yprParams}:interp=cubic");
        }

        // Scaling comes after the projection, so v360 works at full source resolution. setsar=1
        // keeps the pixels square, as scale would otherwise keep the projection's own shape.
        parts.Add($"scale={opt.OutWidth}:{opt.OutHeight}:flags=lanczos,setsar=1");

        // Auto exposure: light temporal de-flicker
        if (opt.AiAutoExposure)
            parts.Add("deflicker=size=15:mode=am");

        // White balance correction
        if (opt.AwbGains != null && opt.AwbGains.Length == 3)
            parts.Add($"colorchannelmixer=rr={opt.AwbGains[0].ToString("0.###", CultureInfo.InvariantCulture)}:gg={opt.AwbGains[1].ToString("0.###", CultureInfo.InvariantCulture)}:bb={opt.AwbGains[2].ToString("0.###", CultureInfo.InvariantCulture)}");

        if (!string.IsNullOrWhiteSpace(opt.CustomFilter)) parts.Add(opt.CustomFilter.Trim());

        // yuv420p comes last so that custom filters cannot leave a pixel format that players
        // reject.
        parts.Add("format=yuv420p");
        return string.Join(",", parts);
    }

    // Nadir patch: after the equirect chain, a blurred copy of the bottom band is laid over
    // the bottom of the frame to hide the tripod.
    private static string BuildEacNadirChain(ConvertOptions opt)
    {
        string proj = BuildEquirectChain("eac", CloneForNadir(opt));
        // The bottom 16% of the frame, from 84% of the height down, is blurred and laid back in
        // the same place. The blur covers the tripod pole at the nadir.
        return "[0:v:0]" + proj + ",split[a][b];" +
               "[b]crop=iw:ih*0.16:0:ih*0.84,boxblur=18:1[n];" +
               "[a][n]overlay=0:H*0.84[vout]";
    }

    private static string BuildEacNadirImageChain(ConvertOptions opt, int nadirIdx)
    {
        string baseChain = BuildEquirectChain("eac", CloneForNadir(opt));
        return $"[0:v:0]{baseChain}[base];" +
               $"[{nadirIdx}:v]scale=iw*0.5:-1,format=rgba," +
               $"colorchannelmixer=aa=0.95[nadir];" +
               $"[base][nadir]overlay=(W-w)/2:H-h-20:shortest=1[vout]";
    }

    private static ConvertOptions CloneForNadir(ConvertOptions opt) => new()
    {
        Format = opt.Format, OutWidth = opt.OutWidth, OutHeight = opt.OutHeight,
        YawDeg = opt.YawDeg, PitchDeg = opt.PitchDeg, RollDeg = opt.RollDeg,
        HorizonPitchCorr = opt.HorizonPitchCorr,
        AiAutoExposure = opt.AiAutoExposure, AwbGains = opt.AwbGains, CustomFilter = opt.CustomFilter
    };

    // Equirect passthrough: the nadir patch is laid over the bottom of the processed equirect frame.
    private static string BuildPassthroughNadirChain(ConvertOptions opt)
    {
        string chain = BuildEquirectChain(null, CloneForNadir(opt));
        return "[0:v:0]" + chain + ",split[a][b];" +
               "[b]crop=iw:ih*0.16:0:ih*0.84,boxblur=18:1[n];" +
               "[a][n]overlay=0:H*0.84[vout]";
    }

    private static string BuildPassthroughNadirImageChain(ConvertOptions opt, int nadirIdx)
    {
        string baseChain = BuildEquirectChain(null, CloneForNadir(opt));
        return $"[0:v:0]{baseChain}[base];" +
               $"[{nadirIdx}:v]scale=iw*0.5:-1,format=rgba," +
               $"colorchannelmixer=aa=0.95[nadir];" +
               $"[base][nadir]overlay=(W-w)/2:H-h-20:shortest=1[vout]";
    }

    private static string BuildDualFisheyeChain(ConvertOptions opt, int nadirIdx)
    {
        double pitch = opt.PitchDeg + opt.HorizonPitchCorr;
        var parts = new List<string>
        {
            $"scale={opt.OutWidth}:{opt.OutHeight}:flags=lanczos"
        };
        if (opt.AiAutoExposure)
            parts.Add("deflicker=size=15:mode=am");
        if (opt.AwbGains != null && opt.AwbGains.Length == 3)
            parts.Add($"colorchannelmixer=rr={opt.AwbGains[0].ToString("0.###", CultureInfo.InvariantCulture)}:gg={opt.AwbGains[1].ToString("0.###", CultureInfo.InvariantCulture)}:bb={opt.AwbGains[2].ToString("0.###", CultureInfo.InvariantCulture)}");
        if (!string.IsNullOrWhiteSpace(opt.CustomFilter)) parts.Add(opt.CustomFilter.Trim());
        parts.Add("format=yuv420p");
        // The two fisheye streams are stacked vertically into one frame with a 190° lens field of
        // view. Rotation is applied in the same v360 pass before any scaling.
        string chain = $"[0:v:0][0:v:1]vstack=inputs=2,v360=dfisheye:e:ih_fov=190:iv_fov=190:" +
                       $"yaw={opt.YawDeg.ToString("0.##", CultureInfo.InvariantCulture)}:pitch={pitch.ToString("0.##", CultureInfo.InvariantCulture)}:roll={opt.RollDeg.ToString("0.##", CultureInfo.InvariantCulture)}:interp=cubic," +
                       string.Join(",", parts);

        if (opt.NadirPatch && nadirIdx < 0)
        {
            return chain + ",split[a][b];" +
                   "[b]crop=iw:ih*0.16:0:ih*0.84,boxblur=18:1[n];" +
                   "[a][n]overlay=0:H*0.84[vout]";
        }
        if (nadirIdx >= 0)
        {
            // Here the chain output is labelled [base] so the image overlay can be joined to it.
            // The input index must match the one added in BuildArguments.
            return chain + $"[base];[{nadirIdx}:v]scale=iw*0.5:-1,format=rgba,colorchannelmixer=aa=0.95[nadir];" +
                   $"[base][nadir]overlay=(W-w)/2:H-h-20:shortest=1[vout]";
        }
        return chain + "[vout]";
    }

    private static string BuildVideoCodecArgs(ConvertOptions opt)
    {
        var sb = new StringBuilder();
        if (opt.UseNvenc)
        {
            // The NVENC CQ value reuses the Crf setting but is clamped to 18–30 for HEVC and 14–28
            // for H.264. Values outside these ranges are not passed as-is.
            int cq = opt.Codec == VideoCodec.H265 ? Math.Clamp(opt.Crf, 18, 30) : Math.Clamp(opt.Crf, 14, 28);
            string vc = opt.Codec == VideoCodec.H265 ? "hevc_nvenc" : "h264_nvenc";
            // With -b:v 0, quality is driven by CQ alone. Maxrate and bufsize only cap peaks.
            sb.Append($"-c:v {vc} -preset p5 -tune hq -rc vbr -cq {cq} -b:v 0 -maxrate 160M -bufsize 320M ");
            // The hvc1 tag lets QuickTime and Apple players recognise HEVC in MP4 and MOV files.
            if (opt.Codec == VideoCodec.H265) sb.Append("-tag:v hvc1 ");
        }
        else if (opt.Codec == VideoCodec.H264)
        {
            sb.Append($"-c:v libx264 -preset {opt.Preset} -crf {opt.Crf} ");
        }
        else
        {
            sb.Append($"-c:v libx265 -preset {opt.Preset} -crf {opt.Crf} -tag:v hvc1 ");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Audio pipeline: pass-through / strip / loudnorm / boost.
    /// </summary>
    public static string BuildAudioArgs(ConvertOptions opt)
    {
        // The ? in 0:a? makes audio optional, so files with no audio do not fail. Unknown modes
        // fall back to re-encoding to AAC.
        return opt.AudioMode switch
        {
            "strip" => "-an ",
            "loudnorm" => "-map 0:a? -af loudnorm=I=-16:TP=-1.5:LRA=11 -c:a aac -b:a 192k ",
            "boost" => $"-map 0:a? -af volume={opt.AudioBoostDb.ToString("0.#", CultureInfo.InvariantCulture)}dB -c:a aac -b:a 192k ",
            "voiceclean" => BuildVoiceCleanArgs(opt),
            _ => "-map 0:a? -c:a aac -b:a 192k "
        };
    }

    /// <summary>
    /// Voice clean: RNNoise denoiser when a model file is available,
    /// otherwise an afftdn spectral denoiser. The model path is quoted for the filter graph and its
    /// colons and backslashes escaped for the filter's options, so a drive path stays whole.
    /// </summary>
    private static string BuildVoiceCleanArgs(ConvertOptions opt)
    {
        if (!string.IsNullOrWhiteSpace(opt.RnnoiseModelPath) && File.Exists(opt.RnnoiseModelPath))
            return $"-map 0:a? -af {Q("arnndn=m='" + opt.RnnoiseModelPath.Replace("\\", "\\\\").Replace(":", "\\:") + "'")} -c:a aac -b:a 192k ";
        return "-map 0:a? -af afftdn=nf=-25:nt=w -c:a aac -b:a 192k ";
    }

    private static string WriteChaptersFile(List<double> cutsSec, TimeSpan duration)
    {
        string path = Path.Combine(Path.GetTempPath(), "m2s-ch-" + Guid.NewGuid().ToString("N") + ".ffmeta");
        var sb = new StringBuilder();
        sb.AppendLine(";FFMETADATA1");
        var boundaries = new List<double> { 0 };
        // Cuts within 1 s of either end are dropped so that no chapter is shorter than about a
        // second. Boundaries 0 and the full duration are always added, so there is at least one
        // chapter.
        boundaries.AddRange(cutsSec.Where(t => t > 1 && t < duration.TotalSeconds - 1));
        boundaries.Add(duration.TotalSeconds);
        for (int i = 0; i + 1 < boundaries.Count; i++)
        {
            sb.AppendLine("[CHAPTER]");
            sb.AppendLine("TIMEBASE=1/1000");
            // TIMEBASE is 1/1000, so times are written in milliseconds. For example, 12.345 s
            // becomes 12345.
            sb.AppendLine($"START={(long)(boundaries[i] * 1000)}");
            sb.AppendLine($"END={(long)(boundaries[i + 1] * 1000)}");
            sb.AppendLine($"title=Scene {i + 1}");
        }
        File.WriteAllText(path, sb.ToString());
        return path;
    }

    /// <summary>Converts one file; returns the files written (the parts, for a scene split).</summary>
    public static async Task<List<string>> ConvertAsync(
        string input, string output, ProbeInfo probe, ConvertOptions opt,
        IProgress<ConversionProgress> progress, IProgress<string> log, CancellationToken ct)
    {
        // AI Director mode -> plan-and-cut path (many flat cuts joined together)
        if (opt.ReframeMode == "director")
        {
            await ConvertDirectorAsync(input, output, probe, opt, progress, log, ct);
            return new List<string> { output };
        }

        string args = BuildArguments(input, output, probe, opt, out var usedFmt);
        log.Report($"Format: {FormatName(usedFmt)} → {opt.OutWidth}×{opt.OutHeight} " +
                   $"{(opt.UseNvenc ? (opt.Codec == VideoCodec.H265 ? "HEVC" : "H.264") + " NVENC" : (opt.Codec == VideoCodec.H264 ? "H.264" : "H.265") + " CPU")} " +
                   $"{(opt.UseNvenc ? "CQ" : "CRF")} {opt.Crf} ({opt.Preset})" +
                   $"{(opt.TrimStartSec > 0 || opt.TrimEndSec > 0 ? $" [trim {opt.TrimStartSec:0.#}s→{(opt.TrimEndSec > 0 ? opt.TrimEndSec.ToString("0.#") : "end")}]" : "")}" +
                   (opt.AudioMode != "keep" ? $" [audio:{opt.AudioMode}]" : "") +
                   (opt.AiAny ? $" + AI[{AiTagList(opt)}]" : ""));

        var psi = new ProcessStartInfo(opt.FfmpegPath, args)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true
        };

        var stderrTail = new Queue<string>();
        double totalMs = probe.Duration.TotalMilliseconds;
        var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };

        try
        {
            proc.Start();
            var stdoutTask = Task.Run(async () =>
            {
                string? line;
                while ((line = await proc.StandardOutput.ReadLineAsync(ct)) != null)
                {
                    var m = ProgressTimeRe.Match(line);
                    if (m.Success && totalMs > 0)
                    {
                        double outMs = double.Parse(m.Groups[1].Value);
                        // The out_time_ms value is treated as microseconds, so the duration in
                        // milliseconds is scaled by 1000 before dividing. For example, 30,000,000
                        // out of a 60,000 ms clip gives 0.5. The clamp keeps the bar in the 0 to 1
                        // range when the output runs past the probed duration.
                        double fraction = Math.Clamp(outMs / (totalMs * 1000.0), 0, 1);
                        progress.Report(new ConversionProgress { Fraction = fraction, Phase = "Converting" });
                    }
                    else if (line.StartsWith("progress=end", StringComparison.Ordinal))
                        progress.Report(new ConversionProgress { Fraction = 1.0, Phase = "Converting" });
                }
            }, ct);
            var stderrTask = Task.Run(async () =>
            {
                string? l;
                while ((l = await proc.StandardError.ReadLineAsync(ct)) != null)
                    lock (stderrTail)
                    {
                        stderrTail.Enqueue(l);
                        while (stderrTail.Count > 25) stderrTail.Dequeue();
                    }
            }, ct);

            // On cancel, the whole ffmpeg tree is killed so the wait below returns. Exceptions
            // from an already exited process are ignored.
            using var reg = ct.Register(() => { try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { } });
            await proc.WaitForExitAsync(ct);
            // Both pipes are drained after exit so the last progress and error lines are read
            // before the exit code is checked.
            await Task.WhenAll(stdoutTask, stderrTask);

            if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
            if (proc.ExitCode != 0)
            {
                string tail;
                lock (stderrTail) tail = string.Join(Environment.NewLine, stderrTail);
                // A partial output is removed on failure so it cannot be mistaken for a finished
                // file.
                try { if (File.Exists(output)) File.Delete(output); } catch { }
                throw new InvalidOperationException($"Video engine failed (exit {proc.ExitCode}).{Environment.NewLine}{tail}");
            }

            // Scene splitting produces several part files instead of one output
            bool isSceneSplit = opt.SceneSplit && opt.ChaptersSec.Count > 1 && opt.ReframeMode == "off";
            // When no part files are found, the run is treated as a failure, even though ffmpeg
            // exited with code 0.
            List<string> outputs = isSceneSplit ? ListSegmentOutputs(output) : new List<string> { output };
            if (outputs.Count == 0) throw new InvalidOperationException("Video engine produced no output files.");

            // Post stage: AI video enhancement (denoise / interpolation / detail).
            // Runs on a single converted file only; scene-split parts are skipped.
            if (opt.AiAny)
            {
                if (outputs.Count > 1)
                {
                    log.Report("AI enhancement skipped for scene-split parts (apply it per-part instead).");
                }
                else
                {
                    progress.Report(new ConversionProgress { Fraction = 1.0, Phase = "AI enhancement" });
                    try
                    {
                        await AiPipeline.EnhanceAsync(opt.FfmpegPath, output, opt, probe, progress, log, ct);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception aiEx)
                    {
                        // Only the first line of the error is logged. Cancellation is rethrown,
                        // while other AI failures keep the plain file.
                        log.Report("AI enhancement failed (" + aiEx.Message.Split('\n')[0] + ") — keeping the plain converted file.");
                        // leave `output` as the plain converted file
                    }
                }
            }

            // Inject spherical XMP metadata into each output for 360 players
            if (opt.InjectMetadata && opt.ReframeMode == "off")
            {
                progress.Report(new ConversionProgress { Fraction = 1.0, Phase = "Writing 360° metadata" });
                foreach (var o in outputs)
                    await Task.Run(() => SphericalMetadata.InjectXmp(o), ct);
                log.Report($"360° spherical metadata injected into {outputs.Count} file(s) " +
                           $"(recognized by Insta360 Studio / YouTube / VLC).");
            }

            return outputs;
        }
        catch (OperationCanceledException)
        {
            // A cancelled encode is removed too, once ffmpeg has let go of it.
            try { proc.WaitForExit(5000); if (File.Exists(output)) File.Delete(output); } catch { }
            throw;
        }
        finally
        {
            // Temp files queued by BuildArguments are cleared here, whether the run succeeded or
            // not. The list is static, so it is shared by all conversions.
            foreach (var tmp in PendingTempFiles)
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            PendingTempFiles.Clear();
            proc.Dispose();
        }
    }

    /// <summary>After segmenting, find files actually produced by ffmpeg matching the pattern.</summary>
    private static List<string> ListSegmentOutputs(string patternOutput)
    {
        string dir = Path.GetDirectoryName(patternOutput) ?? "";
        string baseName = Path.GetFileNameWithoutExtension(patternOutput).Replace("_part%03d", "");
        string ext = Path.GetExtension(patternOutput);
        if (!Directory.Exists(dir)) return new List<string>();
        // The files are sorted by name so that part000, part001 and so on come back in playback
        // order.
        return Directory.GetFiles(dir, $"{baseName}_part*{ext}")
                        .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // ---------------------------------------------------------------- AI Director
    /// <summary>
    /// AI Director: score the whole video, plan a FLAT camera path, render each move
    /// as its own flat segment and join them.
    /// Produces a flat video that jumps between the planned view directions.
    /// </summary>
    public static async Task ConvertDirectorAsync(
        string input, string output, ProbeInfo probe, ConvertOptions opt,
        IProgress<ConversionProgress> progress, IProgress<string> log, CancellationToken ct)
    {
        log.Report("AI Director: analyzing where the action is…");
        // An explicit format in the options overrides the detected one, as in BuildArguments.
        var format = opt.Format == InputFormat.Auto ? probe.DetectedFormat : opt.Format;
        var innerProgress = new Progress<double>(v =>
            progress.Report(new ConversionProgress { Fraction = v * 0.15, Phase = "AI Director: scouting" }));
        List<double> yaws = await FrameAnalysis.ComputeDirectorPathAsync(
            opt.FfmpegPath, input, format, probe.Duration.TotalSeconds, innerProgress, ct);

        log.Report($"AI Director: camera path locked ({yaws.Count} moves). Rendering 1080p…");

        string tmp = Path.Combine(Path.GetTempPath(), "m2s-dir-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        var parts = new List<string>();
        try
        {
            // The clip is split evenly, one part per planned yaw. For example, 60 s with 4 yaws
            // gives 15 s per part.
            double segLen = probe.Duration.TotalSeconds / yaws.Count;
            string pre = format == InputFormat.Eac360 ? "v360=eac:e:interp=cubic,"
                       : format == InputFormat.DualFisheye ? "[0:v:0]v360=dfisheye:e:ih_fov=190:iv_fov=190:interp=cubic,"
                       : "";
            // Dual fisheye is read as a single stream holding both eyes. It goes through
            // -filter_complex with a labelled output; the other formats can use -vf.
            bool complex = pre.StartsWith("[");

            for (int i = 0; i < yaws.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                double yaw = yaws[i];
                double ss = i * segLen;
                // Each part runs exactly its share (the last one to the end). The parts are
                // re-encoded from an input seek, so they meet without gaps or repeated frames.
                double dur = Math.Min(segLen, probe.Duration.TotalSeconds - ss);
                string flat = "v360=e:flat:yaw=" + yaw.ToString("0.##", CultureInfo.InvariantCulture) +
                              ":h_fov=110:v_fov=62:w=1920:h=1080,format=yuv420p";
                string part = Path.Combine(tmp, $"part{i:000}.mp4");

                string args;
                if (complex)
                    args = $"-hide_banner -y -ss {ss.ToString("0.###", CultureInfo.InvariantCulture)} " +
                           $"-t {dur.ToString("0.###", CultureInfo.InvariantCulture)} " +
                           $"-i \"{input}\" -filter_complex \"{pre}{flat}[v]\" -map \"[v]\" -map 0:a? " +
                           $"{BuildVideoCodecArgs(opt)}-c:a aac -b:a 128k \"{part}\"";
                else
                    args = $"-hide_banner -y -ss {ss.ToString("0.###", CultureInfo.InvariantCulture)} " +
                           $"-t {dur.ToString("0.###", CultureInfo.InvariantCulture)} " +
                           $"-i \"{input}\" -vf \"{pre}{flat}\" -map 0:v:0 -map 0:a? " +
                           $"{BuildVideoCodecArgs(opt)}-c:a aac -b:a 128k \"{part}\"";

                await RunEncodeAsync(opt.FfmpegPath, args, ct);
                parts.Add(part);

                progress.Report(new ConversionProgress
                {
                    Fraction = 0.15 + 0.8 * ((i + 1) / (double)yaws.Count),
                    Phase = $"AI Director: rendering move {i + 1}/{yaws.Count}"
                });
            }

            progress.Report(new ConversionProgress { Fraction = 0.97, Phase = "AI Director: joining" });
            string list = Path.Combine(tmp, "list.txt");
            // Single quotes in paths are escaped the way the concat demuxer expects. -safe 0 below
            // permits the absolute paths.
            File.WriteAllLines(list, parts.Select(p => "file '" + p.Replace("'", "'\\''") + "'"));
            // Stream copy is used because every part was encoded with the same settings.
            string concatArgs = "-hide_banner -y -f concat -safe 0 -i \"" + list + "\" -c copy " +
                (opt.Container is "mp4" or "mov" ? "-movflags +faststart " : "") + "\"" + output + "\"";
            await RunEncodeAsync(opt.FfmpegPath, concatArgs, ct);

            log.Report("AI Director's cut saved → " + output);
        }
        finally
        {
            try { Directory.Delete(tmp, recursive: true); } catch { /* best effort */ }
        }
        progress.Report(new ConversionProgress { Fraction = 1, Phase = "AI Director" });
    }

    private static async Task RunEncodeAsync(string ffmpeg, string args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(ffmpeg, args)
        {
            RedirectStandardError = true, RedirectStandardOutput = true,
            UseShellExecute = false, CreateNoWindow = true
        };
        using var proc = Process.Start(psi)!;
        // On cancel, the encode is killed, so the reads below end and it does not run on.
        using var reg = ct.Register(() => { try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { } });
        // Stderr is read to the end before stdout. If ffmpeg fills the stdout pipe first, both
        // processes can block.
        string err = await proc.StandardError.ReadToEndAsync();
        await proc.StandardOutput.ReadToEndAsync();
        await proc.WaitForExitAsync(ct);
        if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
        if (proc.ExitCode != 0)
            throw new InvalidOperationException("Video engine failed (exit " + proc.ExitCode + ")." +
                Environment.NewLine + string.Join(Environment.NewLine, err.Split('\n').TakeLast(8)));
    }

    public static string FormatName(InputFormat f) => f switch
    {
        InputFormat.Eac360 => "GoPro .360 (EAC)",
        InputFormat.DualFisheye => "Dual fisheye",
        InputFormat.EquirectPassthrough => "Equirectangular",
        _ => "Auto"
    };

    // ---------------------------------------------------------------- output naming
    /// <summary>
    /// Builds the output path from the configurable filename template; with
    /// <paramref name="unique"/> it steps on to a free name.
    /// </summary>
    public static string BuildOutputPath(ConvertOptions opt, string input, double fps, bool unique = true)
    {
        string codecSlug = opt.Codec == VideoCodec.H265 ? "hevc" : "h264";
        string stem = AppSettings.RenderFilenameTemplate(opt.FilenameTemplate, input, opt.OutWidth, opt.OutHeight,
            codecSlug, fps);
        // Any reframe mode other than off gives flat output, so the name is marked _flat.
        if (opt.ReframeMode != "off") stem += "_flat";
        string ext = opt.Container == "mkv" ? ".mkv" : opt.Container == "mov" ? ".mov" : ".mp4";
        string path = Path.Combine(opt.OutputDir, stem + ext);
        int n = 2;
        // Counting starts at 2, giving names like "name (2).mp4", until a free name is found. The
        // file is not created here, so another writer could take the name first.
        while (unique && File.Exists(path))
        {
            path = Path.Combine(opt.OutputDir, $"{stem} ({n++}){ext}");
        }
        return path;
    }

    /// <summary>
    /// Comma-separated list of the enabled AI enhancements, for the log line.
    /// </summary>
    internal static string AiTagList(ConvertOptions opt)
    {
        var tags = new List<string>();
        if (opt.AiDenoise) tags.Add("denoise");
        if (opt.AiDetailEnhance) tags.Add("detail");
        if (opt.AiInterpolate > 1) tags.Add($"interp{opt.AiInterpolate}x");
        return string.Join(",", tags);
    }
}
