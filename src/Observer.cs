using System;

namespace NordeLix;

/// <summary>CIE standard colorimetric observers.</summary>
public enum Observer : sbyte
{
    // Enum order must be preserved.
    None,
    /// <summary>CIE 1931 2 degree standard observer.</summary>
    CIE1931 = 1,
    /// <summary>CIE 1964 10 degree standard observer.</summary>
    CIE1964 = 4,
}
