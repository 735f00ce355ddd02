namespace NordeLix;

/// <summary>Device modes.</summary>
public enum ScanMode : byte
{
    /// <summary>Chart mode.</summary>
    M0 = 0x00,
    /// <summary>Patch mode.</summary>
    M1 = 0x01,
    /// <summary>Error mode.</summary>
    M2 = 0x02,
    /// <summary>Inactive.</summary>
    NA = 0xff
}
