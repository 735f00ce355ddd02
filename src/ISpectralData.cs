namespace NordeLix;

/// <summary>Interface abstracting all spectral color data.</summary>
public interface ISpectralData
{
    /// <summary>Device operational mode.</summary>
    ScanMode Mode { get; }

    /// <summary>Lambda axis of spectral data in nanometers.</summary>
    int[] Lambda { get; }
    /// <summary>Spectral data sample rate in nanometers.</summary>
    int Interval { get; }
    /// <summary>Spectral data.</summary>
    float[] Value { get; }

    /// <summary>Access the color data member.</summary>
    IColorData? ToColorData(ReferenceWhite reference = ReferenceWhite.D50_2, ColorType type = ColorType.CIEXYZ);

    /// <summary>Interpolate over the spectral data with a cubic spline between nearby datum points.</summary>
    float Interpolate(float lT);
}
