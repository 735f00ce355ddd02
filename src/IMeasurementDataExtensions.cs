using System.Linq;

namespace NordeLix
{
    public static class IMeasurementDataExtensions
    {
        /// <summary>
        /// Returns a value indicating whether the data provides color data based upon the given reference.
        /// </summary>
        /// <param name="data">The measurement data.</param>
        /// <param name="reference">The <see cref="ReferenceWhite"/> in question.</param>
        /// <returns>A value indicating whether the data provides color data based upon the given reference.</returns>
        public static bool ProvidesColor(this IMeasurementData data, ReferenceWhite reference)
        {
            // Color is offered only for references listed by the measurement itself; any other
            // request gets no color.
            return data.SupportedReferences.Contains(reference);
        }

        /// <summary>
        /// Returns a value indicating whether the data provides color data based upon the given reference.
        /// </summary>
        /// <param name="data">The measurement data.</param>
        /// <param name="illuminant">The <see cref="Illuminant"/> in question.</param>
        /// <param name="observer">The <see cref="Observer"/> in question.</param>
        /// <returns>A value indicating whether the data provides color data based upon the given reference.</returns>
        public static bool ProvidesColor(this IMeasurementData data, Illuminant illuminant, Observer observer)
        {
            // The illuminant and observer are first combined into a single ReferenceWhite and
            // checked against that.
            return data.ProvidesColor(illuminant.Select(observer));
        }

        /// <summary>
        /// Returns a new instance of <see cref="IColorData"/> representing the color of the measurement.
        /// </summary>
        /// <param name="data">The measurement data.</param>
        /// <param name="illuminant">Color is computed using the XYZ tristimulus values resulting from the scan. The <see cref="Illuminant"/> refers to the standard illuminant used in the calculation. CIE Illuminant D50 is typically used in the printing industry.</param>
        /// <param name="observer">The <see cref="Observer"/> refers to the standard observer used in the calculation. CIE 10 Degree Observer, also known as the 1964 Supplementary Standard Colorimetric Observer, provides a larger field of view that covers the central 10 degrees of the human eye. CIE 2 Degree Observer, also known as the 1931 Standard Colorimetric Observer, provides a smaller field of view that covers the central 2 degrees of the human eye.</param>
        /// <param name="type">The <see cref="ColorType"/> that will be used when returning values for the <see cref="IColorData.Value"/> property. The default <see cref="ColorType"/> is <see cref="ColorType.CIEXYZ"/>.</param>
        /// <returns>An instance of <see cref="IColorData"/>.</returns>
        public static IColorData ToColorData(
            this IMeasurementData data,
            Illuminant illuminant = Illuminant.D50,
            Observer observer = Observer.CIE1931,
            ColorType type = ColorType.CIEXYZ)
        {
            // Returns null when the measurement does not support the chosen pairing.
            return data.ToColorData(illuminant.Select(observer), type);
        }

        /// <summary>
        /// Returns a byte[] representing the RGB triplet value {R,G,B} for the sRGB color space with a display gamma of 2.2.
        /// </summary>
        /// <param name="data">The measurement data.</param>
        /// <param name="reference">The reference standard matching the desired <see cref="Illuminant"/> and <see cref="Observer"/> to use in calculation of colors. Defaults to <see cref="ReferenceWhite.D50_2"/>.</param>
        /// <returns>An byte[] representing the RGB triplet value {R,G,B} for the sRGB color space with a display gamma of 2.2.</returns>
        public static byte[] ToRgbValue(this IMeasurementData data, ReferenceWhite reference = ReferenceWhite.D50_2)
        {
            // Color data here starts in CIEXYZ, which is the form the sRGB conversion expects.
            IColorData colorData = data.ToColorData(reference);
            // A reference the measurement cannot provide gives null rather than an empty array.
            return colorData != null ? ColorUtils.XyzToSRgb(colorData.Value, reference.GetXYZ()) : null;
        }

        /// <summary>
        /// Returns a byte[] representing the RGB triplet value {R,G,B} for the sRGB color space with a display gamma of 2.2.
        /// </summary>
        /// <param name="data">The measurement data.</param>
        /// <param name="illuminant">The <see cref="Illuminant"/> matching the desired <see cref="ReferenceWhite"/>.</param>
        /// <param name="observer">The <see cref="Observer"/> matching the desired <see cref="ReferenceWhite"/>.</param>
        /// <returns>An byte[] representing the RGB triplet value {R,G,B} for the sRGB color space with a display gamma of 2.2.</returns>
        public static byte[] ToRgbValue(this IMeasurementData data, Illuminant illuminant = Illuminant.D50, Observer observer = Observer.CIE1931)
        {
            // The combined reference decides which XYZ set is used by measurements that store more
            // than one.
            return data.ToRgbValue(illuminant.Select(observer));
        }
    }
}
