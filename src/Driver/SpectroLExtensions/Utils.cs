/*
 * Reads base64 calibration tiles. A decoded tile starts with an 8-byte version header, followed by
 * three 62-byte spectral blocks for M2, M0 and M1. Each block is turned into 31 normalized values
 * at wavelengths from 400 to 700 nm. Callers decode with GetTileBytes first; both readers then
 * reject any byte array whose length is not exactly TILE_BYTE_COUNT. GetSubset cuts a spectrum
 * into fixed-size windows for bulk upload.
 */
using System;

namespace NordeLix.Driver.SpectroLExtensions {
    internal static class Utils {
        private const string LOG_PREFIX = "SpectroLExtensions.Utils/";
        /// <summary>
        /// 62 bytes hold 31 ushort values, one for each wavelength.
        /// </summary>
        private const int TILE_SPECTRAL_BYTE_COUNT = 62;
        /// <summary>
        /// The blocks sit back to back: M2 at 8, right after the version, M0 at 8+62 = 70, and M1
        /// at 70+62 = 132.
        /// </summary>
        private const int TILE_M0_OFFSET = 70;
        private const int TILE_M1_OFFSET = 132;
        private const int TILE_M2_OFFSET = 8;
        private const int TILE_LAMBDA_COUNT = 31;
        private const int TILE_LAMBDA_MIN = 400;
        private const int TILE_LAMBDA_INTERVAL = 10;
        /// <summary>
        /// A full-scale raw 65535 maps to 1.2, and 32768 maps to about 0.6.
        /// </summary>
        private const float TILE_MAX_SCALE = 1.2f;

        /// <summary>
        /// Bad base64, and a null input (ArgumentNullException), both give an empty array instead
        /// of an exception.
        /// </summary>
        internal static byte[] GetTileBytes(this string value) {
            try {
                return Convert.FromBase64String(value);
            }
            catch (Exception) {
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Only the first 8 bytes are used; the byte order is left to DataUtils.AsULong.
        /// </summary>
        internal static ulong? GetTileVersion(this byte[] value) {
            if (value == null || value.Length != SpectroL.TILE_BYTE_COUNT) {
                return null;
            }
            // Sample: 03.00.01.00.00.00.00.00
            byte[] versionBytes = new byte[8];
            Array.Copy(value, 0, versionBytes, 0, versionBytes.Length);
            return DataUtils.AsULong(versionBytes);
        }

        internal static ISpectralData GetTileSpectralData(this byte[] value, ScanMode mode) {
            // Check if tile bytes are valid
            if (value == null || value.Length != SpectroL.TILE_BYTE_COUNT) {
                return null;
            }
            // Get start offset
            int offset;
            // Any mode other than M0, M1 or M2 gives null, the same result as a malformed tile.
            switch (mode) {
                case ScanMode.M0:
                    offset = TILE_M0_OFFSET;
                    break;
                case ScanMode.M1:
                    offset = TILE_M1_OFFSET;
                    break;
                case ScanMode.M2:
                    offset = TILE_M2_OFFSET;
                    break;
                default:
                    return null;
            }
            // Copy spectral data
            byte[] spectralBytes = new byte[TILE_SPECTRAL_BYTE_COUNT];
            Array.Copy(value, offset, spectralBytes, 0, spectralBytes.Length);
            // Convert bytes to raw unsigned array
            ushort[] rawValues = DataUtils.AsUShortArray(spectralBytes);
            // Normalize raw with max-scaling
            float[] spectral = new float[rawValues.Length];
            for (int i = 0; i < spectral.Length; i++) {
                // The multiplication happens in float before the division, so values are not
                // truncated to integers.
                spectral[i] = TILE_MAX_SCALE * rawValues[i] / 65535;
            }
            // Get lambda ranges
            int[] lambda = new int[TILE_LAMBDA_COUNT];
            for (int i = 0; i < TILE_LAMBDA_COUNT; i++) {
                // i runs from 0 to 30, giving 400, 410 and so on up to 700.
                lambda[i] = TILE_LAMBDA_MIN + i * TILE_LAMBDA_INTERVAL;
            }
            return new SpectralData(lambda, spectral, mode);
        }

        /// <summary>
        /// Window index times BULK_UPLOAD_COUNT gives the start. The end is clamped to the array
        /// length, and slots past the data stay zero. For example, with a window of 3, index 10
        /// starts at 30, clamps its end to 31, copies one value and leaves two zeros.
        /// </summary>
        internal static float[] GetSubset(this float[] value, int index) {
            // Make sure array is of expected shape
            if (value == null || value.Length != TILE_LAMBDA_COUNT) {
                return Array.Empty<float>();
            }
            // Make sure sequence index is withing bounds
            if (index >= SpectroL.BULK_UPLOAD_SETS) {
                return Array.Empty<float>();
            }
            // Use a moving window of 3 visible spectral data
            // As we only get 31 discrete points, the last one will have zero value
            int offsetStart = index * SpectroL.BULK_UPLOAD_COUNT;
            int offsetEnd = offsetStart + SpectroL.BULK_UPLOAD_COUNT < value.Length ? offsetStart + SpectroL.BULK_UPLOAD_COUNT : value.Length;
            float[] subset = new float[SpectroL.BULK_UPLOAD_COUNT];
            Array.Clear(subset, 0, subset.Length);
            Array.Copy(value, offsetStart, subset, 0, (offsetEnd - offsetStart));
            return subset;
        }
    }
}
