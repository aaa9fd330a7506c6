namespace Max2Studio;

/// <summary>Everything one conversion needs, built per file by MainForm.BuildOptions.
/// The defaults leave every optional stage off, so a partial copy converts plainly.</summary>
public sealed class ConvertOptions {
    public InputFormat Format { get; set; }
    public int OutWidth { get; set; } = 7680;
    public int OutHeight { get; set; } = 3840;
    public VideoCodec Codec { get; set; }
    public int Crf { get; set; } = 17;
    public string Preset { get; set; } = "fast";
    public bool InjectMetadata { get; set; } = true;
    public string OutputDir { get; set; } = "";
    public string FfmpegPath { get; set; } = "";

    // AI enhancement stages run after the conversion
    public bool AiDenoise { get; set; }
    public bool AiDetailEnhance { get; set; }
    /// <summary>Frame interpolation factor: 1 = off, 2 or 4.</summary>
    public int AiInterpolate { get; set; } = 1;
    /// <summary>True when any AI enhancement stage is on.</summary>
    public bool AiAny => AiDenoise || AiDetailEnhance || AiInterpolate > 1;

    public double TrimStartSec { get; set; }
    /// <summary>0 = to the end.</summary>
    public double TrimEndSec { get; set; }
    public string AudioMode { get; set; } = "keep";
    public double AudioBoostDb { get; set; } = 6.0;
    public string Container { get; set; } = "mp4";
    public string CustomFilter { get; set; } = "";
    public double YawDeg { get; set; }
    public double PitchDeg { get; set; }
    public double RollDeg { get; set; }
    /// <summary>AI horizon level: added to the pitch.</summary>
    public double HorizonPitchCorr { get; set; }
    /// <summary>AI white balance gains (R, G, B); null = no correction.</summary>
    public double[]? AwbGains { get; set; }
    public bool NadirPatch { get; set; }
    public string? NadirImagePath { get; set; }
    /// <summary>"off" (full 360°), "flat" or "director".</summary>
    public string ReframeMode { get; set; } = "off";
    public double FlatYawStart { get; set; }
    public double FlatYawEnd { get; set; } = 90.0;
    /// <summary>"auto", "cpu" or "nvenc"; resolved into <see cref="UseNvenc"/> by NvencDetector.</summary>
    public string EncoderChoice { get; set; } = "auto";
    public bool UseNvenc { get; set; }
    public string RnnoiseModelPath { get; set; } = "";
    public string FilenameTemplate { get; set; } = "{name}_{res}_360";
    public bool AiAutoExposure { get; set; }
    public bool QualityGuard { get; set; }
    /// <summary>Scene cut times in seconds: chapters, or split points with <see cref="SceneSplit"/>.</summary>
    public List<double> ChaptersSec { get; set; } = new();
    public bool SceneSplit { get; set; }
}
