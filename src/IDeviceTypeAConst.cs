namespace NordeLix
{
    /// <summary>
    /// General algorithm methods for type A devices.
    /// </summary>
    internal static class IDeviceTypeAConst
    {
        #region "CONSTANTS & TYPES"

        /// <summary>
        /// The <see cref="DeviceCalibrationSlot.CoeffArray"/> value corresponding to
        /// <see cref="ReferenceWhite.D50_2"/>.
        /// </summary>
        public const int COEFF_SLOT_D50_2 = 0;

        /// <summary>
        /// The <see cref="DeviceCalibrationSlot.CoeffArray"/> value corresponding to
        /// <see cref="ReferenceWhite.D65_10"/>.
        /// </summary>
        public const int COEFF_SLOT_D65_10 = 1;
        
        /// <summary>
        /// Command byte index for leaving existing LED state unchanged.
        /// </summary>
        public const byte COMMAND_LOW = 0x00;
        
        /// <summary>
        /// Command byte index for potentially modifying LED state.
        /// </summary>
        public const byte COMMAND_HIGH = 0xFF;
        
        /// <summary>
        /// Data value for setting LEDs off.
        /// </summary>
        public const byte LED_VALUE_OFF = 0x00;
        
        /// <summary>
        /// Data value for 5000K reference white.
        /// </summary>
        public const byte LED_VALUE_ON_5000K = 0xFF;

        /// <summary>
        /// Data value for 6500K reference white.
        /// </summary>
        public const byte LED_VALUE_ON_6500K = 0xFE;

        /// <summary>
        /// Delay to allow LEDs to stabilize after turning on.
        /// </summary>
        public const int LED_WARMUP_MS = 10;
        
        /// <summary>
        /// Delay to allow LEDs to the user to see them turn on.
        /// </summary>
        public const int LED_TEST_MS = 500;

        /// <summary>
        /// Raw sum raw threshold for detecting ambient light presence.
        /// </summary>
        private const ushort AMBIENT_DETECT_THRESHOLD = 50;

        #endregion

        #region "EXTENSION METHODS"

        /// <summary>
        /// Whether this device type is compatible with this SDK layer.
        /// </summary>
        /// <param name="type">The DeviceType to check.</param>
        /// <returns>True if compatible, false otherwise.</returns>
        public static bool IsCompatible(DeviceType type)
        {
            // This list does not include the type B devices (Spectro2, Mini3, SpectroL), so each
            // device type belongs to only one layer.
            return
                type == DeviceType.Pro2 ||
                type == DeviceType.QC ||
                type == DeviceType.Mini ||
                type == DeviceType.Mini2 ||
                type == DeviceType.Pro;
        }

        /// <summary>
        /// Detect presence of ambient light.
        /// </summary>
        /// <remarks>
        /// Assumes that the source array will be 3-32-bit signed integers in RGB order.
        /// </remarks>
        /// <param name="array">The source array.</param>
        /// <returns>True if detected, false otherwise.</returns>
        public static bool IsAmbientLightDetected(this int[] array)
        {
            // Any single channel above the threshold is enough; the channels are not summed. For
            // example, {10, 60, 5} counts as detected because 60 > 50. An empty array returns
            // false.
            for (int i = 0; i < array.Length; i++)
            {
                // The comparison is strict, so a reading of exactly 50 does not count as ambient
                // light.
                if (array[i] > AMBIENT_DETECT_THRESHOLD)
                {
                    return true;
                }
            }
            
            return false;
        }

        #endregion
    }
}
