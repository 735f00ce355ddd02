namespace NordeLix;

/// <summary>Scan modes of legacy devices.</summary>
internal enum ScanModeLegacy : byte
{
    /// <summary>Use device specific/calibration selected default mode.</summary>
    DEVICE_DEFAULT = 0x00,
    /// <summary>Chart mode.</summary>
    M0 = 0x02,
    /// <summary>Patch mode.</summary>
    M1 = 0x01,
    /// <summary>Inactive.</summary>
    NA = 0xFF,
}
