namespace Max2Studio;

/// <summary>Output video codec.</summary>
public enum VideoCodec
{
    /// <summary>
    /// This is the first member, so default(VideoCodec) is H264.
    /// </summary>
    H264,
    H265,
}
