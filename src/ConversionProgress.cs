namespace Max2Studio;

/// <summary>One progress report of a conversion: how far it is (0–1) and which phase runs.</summary>
public sealed class ConversionProgress {
    public double Fraction { get; set; }
    public string Phase { get; set; } = "";
}
