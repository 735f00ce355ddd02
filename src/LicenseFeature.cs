namespace NordeLix;

/// <summary>Options for gating access to specific features of this SDK.</summary>
public enum LicenseFeature
{
    /// <summary>
    /// Universal SDK BasicData
    /// </summary>
    BasicData,
    /// <summary>
    /// Universal SDK DensityData
    /// </summary>
    DensityData,
    /// <summary>
    /// Universal SDK SpectralData
    /// </summary>
    SpectralData,
}
