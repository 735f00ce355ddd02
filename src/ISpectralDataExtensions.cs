namespace NordeLix
{
    public static class ISpectralDataExtensions
    {
        /// <summary>
        /// Returns null unless density data is enabled by the license, regardless of the spectral
        /// values present.
        /// </summary>
        public static IDensityData ToDensityData(this ISpectralData data, DensityStatus status = DensityStatus.T)
        {
            // Density always uses the lambda values and mode carried by the spectral data itself.
            return LicenseManager.IsFeatureEnabled(LicenseFeature.DensityData)
                ? new DensityData(data.Lambda, data.Value, data.Mode, status)
                : null;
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
            this ISpectralData data,
            Illuminant illuminant = Illuminant.D50,
            Observer observer = Observer.CIE1931,
            ColorType type = ColorType.CIEXYZ)
        {
            // The illuminant and observer pair is reduced to one ReferenceWhite before the
            // spectral calculation.
            return data.ToColorData(illuminant.Select(observer), type);
        }

        /// <summary>
        /// Returns a byte[] representing the RGB triplet value {R,G,B} for the sRGB color space with a display gamma of 2.2.
        /// </summary>
        /// <param name="data">The measurement data.</param>
        /// <param name="reference">The reference standard matching the desired <see cref="Illuminant"/> and <see cref="Observer"/> to use in calculation of colors. Defaults to <see cref="ReferenceWhite.D50_2"/>.</param>
        /// <returns>An byte[] representing the RGB triplet value {R,G,B} for the sRGB color space with a display gamma of 2.2.</returns>
        public static byte[] ToRgbValue(this ISpectralData data, ReferenceWhite reference = ReferenceWhite.D50_2)
        {
            // The resulting color data starts in the requested format, while RgbValue always works
            // from its stored XYZ.
            IColorData colorData = data.ToColorData(reference);
            // An unsupported reference gives an empty array here rather than null.
            return colorData != null ? colorData.RgbValue : System.Array.Empty<byte>();
        }

        /// <summary>
        /// Returns a byte[] representing the RGB triplet value {R,G,B} for the sRGB color space with a display gamma of 2.2.
        /// </summary>
        /// <param name="data">The measurement data.</param>
        /// <param name="illuminant">The <see cref="Illuminant"/> matching the desired <see cref="ReferenceWhite"/>.</param>
        /// <param name="observer">The <see cref="Observer"/> matching the desired <see cref="ReferenceWhite"/>.</param>
        /// <returns>An byte[] representing the RGB triplet value {R,G,B} for the sRGB color space with a display gamma of 2.2.</returns>
        public static byte[] ToRgbValue(this ISpectralData data, Illuminant illuminant = Illuminant.D50, Observer observer = Observer.CIE1931)
        {
            // Delegates through the combined reference so both overloads give the same result.
            return data.ToRgbValue(illuminant.Select(observer));
        }
    }
}
