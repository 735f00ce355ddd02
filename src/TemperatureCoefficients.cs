namespace NordeLix;

/// <summary>Factory calibration temperature compensation models.</summary>
internal enum TemperatureCoefficients
{
    /// <summary>Yuji 5000K cosine temperature compensation.</summary>
    PRO2_YUJI_5000_G01,
    /// <summary>Yuji 6500K cosine temperature compensation.</summary>
    PRO2_YUJI_6500_G01,
    /// <summary>Yuji loose optics 6500K cosine temperature compensation.</summary>
    MINI_YUJI_6500_G01,
    /// <summary>Cree 5000K cosine temperature compensation.</summary>
    PRO2_CREE_5000_J95,
    /// <summary>Cree 6500K cosine temperature compensation.</summary>
    PRO2_CREE_6500_J95,
    /// <summary>Cree loose optics 6500K cosine temperature compensation.</summary>
    MINI_CREE_6500_J95,
    /// <summary>No temperature compensation.</summary>
    NONE,
}
