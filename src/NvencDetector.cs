namespace Max2Studio;

/// <summary>
/// Decides whether to use NVIDIA NVENC. The mode is set explicitly in Settings — there
/// is NO automatic fallback: when the user picks NVENC and it can't be used we throw a
/// clear error so they know, instead of silently encoding on the CPU (which is what made
/// the old setting appear inert). When a specific codec is requested, detection is also
/// codec-specific (H.264 NVENC or HEVC NVENC).
/// </summary>
public static class NvencDetector
{
    /// <summary>
    /// Pure parse of `ffmpeg -encoders` output — kept separate from process launch so it
    /// can be unit-tested without FFmpeg. Matches the exact stable encoder names (a
    /// Contains check, so a missing encoder just yields false rather than an error).
    /// </summary>
    public static (bool H264, bool Hevc) ParseEncoders(string encodersOutput)
    {
        bool h264 = false, hevc = false;
        foreach (var line in encodersOutput.Split('\n'))
        {
            // Trim drops the '\r' left by splitting Windows CRLF output on '\n'.
            var t = line.Trim();
            if (t.Contains("h264_nvenc")) h264 = true;
            if (t.Contains("hevc_nvenc")) hevc = true;
        }
        return (h264, hevc);
    }

    public static async Task<(bool H264, bool Hevc)> DetectAsync(string ffmpeg, CancellationToken ct)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(ffmpeg, "-hide_banner -encoders")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // Stderr is redirected but never read; only stdout is parsed.
            using var proc = System.Diagnostics.Process.Start(psi)!;
            var stdout = await proc.StandardOutput.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);
            var (h264, hevc) = ParseEncoders(stdout);
            // A listed encoder can still lack the GPU and driver behind it, so each is tried on one frame.
            return (h264 && await EncodesAsync(ffmpeg, "h264_nvenc", ct), hevc && await EncodesAsync(ffmpeg, "hevc_nvenc", ct));
        }
        catch { return (false, false); }
    }

    private static async Task<bool> EncodesAsync(string ffmpeg, string encoder, CancellationToken ct)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(ffmpeg,
            $"-hide_banner -v error -f lavfi -i color=s=256x256 -frames:v 1 -c:v {encoder} -f null -")
        {
            RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
        };
        using var proc = System.Diagnostics.Process.Start(psi)!;
        await proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);
        return proc.ExitCode == 0;
    }

    /// <summary>Resolves the encoder mode to a concrete choice, throwing if NVENC was
    /// explicitly requested but isn't available.</summary>
    public static async Task<string> ResolveAsync(string ffmpeg, ConvertOptions opt, CancellationToken ct)
    {
        // Reset first so the CPU path and any thrown error leave UseNvenc false even if the
        // options object was reused from an earlier run.
        opt.UseNvenc = false;
        if (opt.EncoderChoice == "cpu")
        {
            return "CPU encoding (libx264/libx265).";
        }

        // A failed launch or parse reads as "not available", so with "nvenc" it surfaces as the
        // missing-encoder error.
        var (h264, hevc) = await DetectAsync(ffmpeg, ct);
        bool wantHevc = opt.Codec == VideoCodec.H265;
        // Any codec other than H265 is checked against h264_nvenc.
        bool available = wantHevc ? hevc : h264;

        // Only the explicit "nvenc" choice throws; any other non-cpu value falls back to CPU when
        // the encoder is missing.
        if (opt.EncoderChoice == "nvenc" && !available)
        {
            throw new InvalidOperationException(
                $"NVENC {(wantHevc ? "HEVC" : "H.264")} encoder not found — is an NVIDIA GPU driver installed?");
        }

        opt.UseNvenc = available;
        return opt.UseNvenc
            ? $"GPU encoding via NVENC ({(wantHevc ? "hevc_nvenc" : "h264_nvenc")})."
            : "NVENC not found — CPU encoding (libx264/libx265).";
    }
}
