namespace Max2Studio;

/// <summary>How a video is laid out in the frame, as picked by the user.</summary>
public enum InputFormat
{
    /// <summary>Let the app pick the layout.</summary>
    Auto,
    /// <summary>Equi-angular cubemap 360 footage.</summary>
    Eac360,
    /// <summary>Two side-by-side fisheye eyes.</summary>
    DualFisheye,
    /// <summary>A ready equirectangular panorama per eye, no stitching needed.</summary>
    EquirectPassthrough,
}
