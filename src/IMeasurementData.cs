using System.Collections.Generic;

namespace NordeLix;

/// <summary>Interface abstracting all spectral color interpretations of the basic measurement data.</summary>
public interface IMeasurementData
{
    /// <summary>Raw hexadecimal string representing the resultant measurement.</summary>
    string Raw { get; }
    /// <summary>Status flags for given measurement.</summary>
    byte Status { get; }

    /// <summary>Device type which produced the given measurement.</summary>
    DeviceType DeviceType { get; }
    /// <summary>Operational mode of device which produced the given measurement.</summary>
    ScanMode Mode { get; }
    /// <summary>Device temperature during calibration.</summary>
    float? TRef { get; }
    /// <summary>Device temperature during scan.</summary>
    float? TScan { get; }
    /// <summary>True if temperature compensation was enabled during scan.</summary>
    bool? TCompEnabled { get; }
    /// <summary>True if temperature compensation was applied to the current scan result.</summary>
    bool? TReal { get; }
    /// <summary>True if field calibration was enabled.</summary>
    bool? TileEnabled { get; }
    /// <summary>The maximum error in field calibration. If greater that 5%, the measurement data should be considered inaccurate.</summary>
    double? TileDelta { get; }

    /// <summary>True if the device version supports spectral data.</summary>
    bool ProvidesSpectral { get; }
    /// <summary>Access the spectral data member.</summary>
    ISpectralData? SpectralData { get; }
    /// <summary>True if the device version supports spectral density data.</summary>
    bool ProvidesDensity { get; }

    /// <summary>Access the spectral data as a density data.</summary>
    IDensityData? ToDensityData(DensityStatus status = DensityStatus.T);

    /// <summary>References for which spectral data can be interpreted.</summary>
    IEnumerable<ReferenceWhite> SupportedReferences { get; }

    /// <summary>Access the spectral data as color data.</summary>
    IColorData? ToColorData(ReferenceWhite reference = ReferenceWhite.D50_2, ColorType type = ColorType.CIEXYZ);
}
