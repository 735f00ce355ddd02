using System;

namespace NordeLix
{
    /// <summary>
    /// Holds one measured color as XYZ and exposes it in whichever color format was last requested
    /// through ConvertTo.
    /// </summary>
    public class ColorData : IColorData
    {
        private readonly double[] _XYZ;
        private double[] _Value;
        private readonly ReferenceWhite _Reference;
        private readonly ScanMode _ScanMode;
        private ColorType _Type;

        /// <summary>
        /// Creates a new instance of the <see cref="ColorData"/> class.
        /// </summary>
        /// <param name="xyz">The color channel values in CIE 1931 XYZ format.</param>
        /// <param name="reference">The color reference standard, which includes the illuminant and observer pairing.</param>
        /// <param name="mode">The scan mode of the measurement from which color data was sourced.</param>
        public ColorData(double[] xyz, ReferenceWhite reference, ScanMode mode = ScanMode.M2)
        {
            // The XYZ array is kept as given, not copied; every conversion starts again from it,
            // so switching formats never compounds rounding.
            _XYZ = xyz;
            _Value = xyz;
            _Reference = reference;
            _ScanMode = mode;
            _Type = ColorType.CIEXYZ;
        }

        /// <summary>
        /// The color value, in its current color format.
        /// </summary>
        public double[] Value => _Value;

        /// <summary>
        /// The standard used for illumination and observation of the color data.
        /// </summary>
        public ReferenceWhite Reference => _Reference;

        /// <summary>
        /// The scan mode of the measurement from which color data was sourced.
        /// </summary>
        public ScanMode Mode => _ScanMode;

        /// <summary>
        /// The color format in which the data is currently represented.
        /// </summary>
        public ColorType Type => _Type;

        /// <see cref="IColorData.RgbValue"/>
        public byte[] RgbValue => ColorUtils.XyzToSRgb(_XYZ, _Reference.GetXYZ());

        /// <see cref="IColorData.CompareTo"/>
        public double CompareTo(IColorData other, ColorDifferenceType type = ColorDifferenceType.CIE2000)
        {
            // Differences are only meaningful under one illuminant and observer pairing, so a
            // mismatch yields NaN rather than a number.
            if (Reference != other.Reference) return double.NaN;
            // ConvertTo changes the current format of both instances, so after a comparison their
            // Value properties read as CIELAB.
            double[] lab = ConvertTo(ColorType.CIELAB).Value;
            double[] otherLab = other.ConvertTo(ColorType.CIELAB).Value;
            switch (type)
            {
                case ColorDifferenceType.CIE76: return ColorUtils.DeltaE76(lab, otherLab);
                case ColorDifferenceType.CIE94G: return ColorUtils.DeltaE94G(lab, otherLab);
                case ColorDifferenceType.CIE94T: return ColorUtils.DeltaE94T(lab, otherLab);
                case ColorDifferenceType.CIE2000: return ColorUtils.DeltaE00(lab, otherLab, 1.0, 1.0, 1.0);
                // CMC takes lightness and chroma weights; 1:1 and 2:1 set the lightness weight to
                // 1.0 and 2.0 with chroma fixed at 1.0.
                case ColorDifferenceType.CMC1_1: return ColorUtils.DeltaECmc(lab, otherLab, 1.0, 1.0);
                case ColorDifferenceType.CMC2_1: return ColorUtils.DeltaECmc(lab, otherLab, 2.0, 1.0);
                default: return double.NaN;
            }
        }

        /// <see cref="IColorData.ConvertTo"/>
        public IColorData ConvertTo(ColorType type)
        {
            // This mutates and returns the same instance rather than building a new one. A type
            // not listed below still updates Type but leaves Value in its previous format.
            _Type = type;
            switch (type)
            {
                case ColorType.CIEXYZ:
                    _Value = _XYZ;
                    break;
                case ColorType.CIELAB:
                    _Value = ColorUtils.XyzToLab(_XYZ, _Reference);
                    break;
                case ColorType.CIELCH:
                    _Value = ColorUtils.LabToLch(ColorUtils.XyzToLab(_XYZ, _Reference));
                    break;
                case ColorType.CIELUV:
                    _Value = ColorUtils.XyzToLuv(_XYZ, _Reference.GetXYZ());
                    break;
            }
            return this;
        }
    }

    public static class IColorDataExtensions
    {
        /// <summary>
        /// Hex text is derived from the RGB triplet, which is always computed from the stored XYZ
        /// whatever the current format.
        /// </summary>
        public static string HexRgbValue(this IColorData data) => ColorUtils.RgbTripletToHexString(data.RgbValue);
    }
}
