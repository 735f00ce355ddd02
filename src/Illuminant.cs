using System;

namespace NordeLix;

/// <summary>CIE standard illuminants.</summary>
public enum Illuminant : byte
{
    // Enum order must be preserved.
    None,
    /// <summary>CIE Standard Illuminant A.</summary>
    A,
    /// <summary>CIE Standard Illuminant C.</summary>
    C,
    /// <summary>CIE Standard Illuminant D50.</summary>
    D50,
    /// <summary>CIE Standard Illuminant D55.</summary>
    D55,
    /// <summary>CIE Standard Illuminant D65.</summary>
    D65,
    /// <summary>CIE Standard Illuminant D75.</summary>
    D75,
    /// <summary>CIE Standard Illuminant F2.</summary>
    F2,
    /// <summary>CIE Standard Illuminant F7.</summary>
    F7,
    /// <summary>CIE Standard Illuminant F11.</summary>
    F11
}
