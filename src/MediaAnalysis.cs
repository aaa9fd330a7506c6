namespace Max2Studio;

/// <summary>One sampled frame: the downsampled RGB working buffer and its stats.</summary>
public sealed class FrameSample
{
    /// <summary>
    /// W and H are the sample's downsampled size; Rgb is expected to hold W*H*3 bytes, e.g. 160x90
    /// gives 43200.
    /// </summary>
    public int W, H;
    public double TimeSec;
    public double Brightness;   // 0–255
    public double Sharpness;   // mean luma gradient
    public double Colorfulness; // Hasler-Suesstrunk estimate
    public byte[] Rgb = Array.Empty<byte>();
}

/// <summary>Summary of the content analysis of one video.</summary>
public sealed class ContentReport
{
    public double Brightness, Contrast, Sharpness, NoiseSigma, MotionLevel;
    public double Colorfulness;
    public double BlackHeadSec, BlackTailSec;
    public int BestThumbIndex;
    public double BestThumbTimeSec;
    public double HorizonPitchCorrDeg;
    public double NadirScore;
    /// <summary>
    /// Per-channel gains default to 1, leaving colors unchanged.
    /// </summary>
    public double[] AwbGains = { 1, 1, 1 };
    public bool FlickerDetected;
    public int CrfDelta;
    public bool RecommendDenoise, RecommendDetail;
    public List<double> MotionDiffs = [];
    public List<double> SceneCutsSec = [];
    public List<string> Tags = [];
    public string InterpAdvice = "";
    public string Summary = "";

    /// <summary>
    /// An empty tag list shows a dash instead of an empty string, so the line is never blank.
    /// </summary>
    public string TagsLine => Tags.Count == 0 ? "—" : string.Join(" · ", Tags);
}
