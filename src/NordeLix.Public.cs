/*
 * Public colour-science enums and the read-only contracts for colour and density results. These
 * set the colour spaces, difference formulas and density statuses a caller can ask for.
 */
using System;

namespace NordeLix {
    #region CIE
    /// <summary>
    /// The colour-difference formulas; CMC1_1 and CMC2_1 are the CMC l:c weightings 1:1 and 2:1.
    /// </summary>
    public enum ColorDifferenceType {
        CIE76,
        CIE94G,
        CIE94T,
        CIE2000,
        CMC1_1,
        CMC2_1,
    }
    public enum ColorType {
        CIEXYZ,
        CIELAB,
        CIELCH,
        CIELUV,
    }
    public enum DensityStatus {
        None,
        A,
        E,
        I,
        T,
    }
    #endregion CIE

    public interface IColorData {
        double[] Value { get; }
        ReferenceWhite Reference { get; }
        ScanMode Mode { get; }
        ColorType Type { get; }
        byte[] RgbValue { get; }
        IColorData ConvertTo(ColorType type);
        /// <summary>
        /// Without an explicit type, the difference is computed with CIE2000.
        /// </summary>
        double CompareTo(IColorData other, ColorDifferenceType type = ColorDifferenceType.CIE2000);
    }

    public interface IDensityData {
        double[] Value { get; }
        int AutoIndex { get; }
        DensityStatus Status { get; }
        string StatusLabel { get; }
        ScanMode Mode { get; }
    }
}
