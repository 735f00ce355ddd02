using System;

namespace NordeLix.Driver.Mini3Extensions {
    /// <summary>
    /// A 70-byte tile holds an 8-byte version followed by one 62-byte spectral block, which is
    /// always reported as M2.
    /// </summary>
    internal static class Utils {
        private const string LOG_PREFIX = "Mini3Extensions.Utils/";
        private const uint TILE_LAMBDA_COUNT = 31;
        private const int TILE_LAMBDA_MIN = 400;
        private const int TILE_LAMBDA_INTERVAL = 10;
        private const float TILE_MAX_SCALE = 1f;

        /// <summary>
        /// Null or invalid Base64 gives an empty array instead of an exception.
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
        /// Only exactly 70 bytes are accepted, and anything else yields null.
        /// </summary>
        internal static ulong? GetTileVersion(this byte[] value) {
            if (value == null || value.Length != Mini3.TILE_BYTE_COUNT) {
                return null;
            }
            // Sample: 03.00.01.00.00.00.00.00
            byte[] versionBytes = new byte[8];
            Array.Copy(value, 0, versionBytes, 0, versionBytes.Length);
            return DataUtils.AsULong(versionBytes);
        }

        internal static ISpectralData GetTileSpectralData(this byte[] value) {
            // Check if tile bytes are valid
            if (value == null || value.Length != Mini3.TILE_BYTE_COUNT) {
                return null;
            }
            // Copy spectral data
            byte[] spectralBytes = new byte[62];
            // The spectral block starts right after the 8-byte version and runs to byte 70.
            Array.Copy(value, 8, spectralBytes, 0, spectralBytes.Length);
            // Convert bytes to raw unsigned array
            ushort[] rawValues = DataUtils.AsUShortArray(spectralBytes);
            // Normalize raw with max-scaling
            float[] spectral = new float[rawValues.Length];
            for (int i = 0; i < spectral.Length; i++) {
                // With a scale of 1, 65535 maps to 1.0 and 32768 to about 0.5.
                spectral[i] = TILE_MAX_SCALE * rawValues[i] / 65535;
            }
            // Get lambda ranges
            int[] lambda = new int[TILE_LAMBDA_COUNT];
            for (int i = 0; i < TILE_LAMBDA_COUNT; i++) {
                lambda[i] = TILE_LAMBDA_MIN + i * TILE_LAMBDA_INTERVAL;
            }
            return new SpectralData(lambda, spectral, ScanMode.M2);
        }

        /// <summary>
        /// Returns 4 values from index*4 for indexes up to 7. Index 7 copies 28..30 and leaves the
        /// last slot zero.
        /// </summary>
        internal static float[] GetSubset(this float[] value, int index) {
            // Make sure array is of expected shape
            if (value == null || value.Length != TILE_LAMBDA_COUNT) {
                return Array.Empty<float>();
            }
            // Make sure sequence index is withing bounds
            if (index >= Mini3.BULK_UPLOAD_SETS) {
                return Array.Empty<float>();
            }
            // Use a moving window of 3 visible spectral data
            // As we only get 31 discrete points, the last one will have zero value
            int offsetStart = index * Mini3.BULK_UPLOAD_COUNT;
            int offsetEnd = offsetStart + Mini3.BULK_UPLOAD_COUNT < value.Length ? offsetStart + Mini3.BULK_UPLOAD_COUNT : value.Length;
            float[] subset = new float[Mini3.BULK_UPLOAD_COUNT];
            Array.Clear(subset, 0, subset.Length);
            Array.Copy(value, offsetStart, subset, 0, (offsetEnd - offsetStart));
            return subset;
        }
    }
}
