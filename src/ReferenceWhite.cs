using System;

namespace NordeLix;

/// <summary>Reference whites as combinations of illuminant and observer.</summary>
public enum ReferenceWhite : UInt16
{
    /// <summary>CIE Standard Illuminant A, CIE 1931 Standard Colorimetric Observer.</summary>
    A_2,
    /// <summary>CIE Standard Illuminant A, CIE 1964 Supplementary Standard Colorimetric Observer.</summary>
    A_10,
    /// <summary>CIE Standard Illuminant C, CIE 1931 Standard Colorimetric Observer.</summary>
    C_2,
    /// <summary>CIE Standard Illuminant C, CIE 1964 Supplementary Standard Colorimetric Observer.</summary>
    C_10,
    /// <summary>CIE Standard Source Illuminant D50, CIE 1931 Standard Colorimetric Observer.</summary>
    D50_2,
    /// <summary>CIE Standard Source Illuminant D50, CIE 1964 Supplementary Standard Colorimetric Observer.</summary>
    D50_10,
    /// <summary>CIE Standard Source Illuminant D55, CIE 1931 Standard Colorimetric Observer.</summary>
    D55_2,
    /// <summary>CIE Standard Source Illuminant D55, CIE 1964 Supplementary Standard Colorimetric Observer.</summary>
    D55_10,
    /// <summary>CIE Standard Illuminant D65, CIE 1931 Standard Colorimetric Observer.</summary>
    D65_2,
    /// <summary>CIE Standard Illuminant D65, CIE 1964 Supplementary Standard Colorimetric Observer.</summary>
    D65_10,
    /// <summary>CIE Standard Source Illuminant D75, CIE 1931 Standard Colorimetric Observer.</summary>
    D75_2,
    /// <summary>CIE Standard Source Illuminant D75, CIE 1964 Supplementary Standard Colorimetric Observer.</summary>
    D75_10,
    /// <summary>CIE Standard Illuminant F2, CIE 1931 Standard Colorimetric Observer.</summary>
    F2_2,
    /// <summary>CIE Standard Illuminant F2, CIE 1964 Supplementary Standard Colorimetric Observer.</summary>
    F2_10,
    /// <summary>CIE Standard Illuminant F7, CIE 1931 Standard Colorimetric Observer.</summary>
    F7_2,
    /// <summary>CIE Standard Illuminant F7, CIE 1964 Supplementary Standard Colorimetric Observer.</summary>
    F7_10,
    /// <summary>CIE Standard Illuminant F11, CIE 1931 Standard Colorimetric Observer.</summary>
    F11_2,
    /// <summary>CIE Standard Illuminant F11, CIE 1964 Supplementary Standard Colorimetric Observer.</summary>
    F11_10,

    /// @cond TEST
    Empty = UInt16.MaxValue
    /// @endcond
}
