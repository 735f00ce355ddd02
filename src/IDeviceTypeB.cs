using System;
using System.Linq;
using System.Threading.Tasks;

namespace NordeLix
{
    /// <summary>
    /// General algorithm methods for type B devices.
    /// </summary>
    internal static class IDeviceTypeBConst
    {
        #region "CONSTANTS & TYPES"

        /// <summary>
        /// A raw reading multiplied by this gives the value in whole units. For example, raw 100
        /// becomes 25.
        /// </summary>
        public const float TEMPERATURE_SCALE_SOC = 1.0f / 4.0f;
        
        /// <summary>
        /// Example: raw 400 multiplied by 1/16 gives 25.
        /// </summary>
        public const float TEMPERATURE_SCALE_EXT = 1.0f / 16.0f;
        
        /// <summary>
        /// The status values are single-bit flags in one byte, so several can be set at once and
        /// each is tested on its own.
        /// </summary>
        public const byte STATUS_SCAN_COMPLETED = 0b0000_0001;

        internal const byte STATUS_LED_ANALOG_SAT = 0b0000_0010;
        
        internal const byte STATUS_LED_DIGITAL_SAT = 0b0000_0100;
        
        internal const byte STATUS_PIXEL_SAT = 0b0000_1000;

        public const byte STATUS_AMBIENT_LIGHT_DETECTED = 0b0001_0000;

        internal const byte STATUS_LOW_POWER = 0b0010_0000;
        
        /// <summary>
        /// Version 0 unlock application bytes.
        /// </summary>
        public static readonly byte[] UNLOCK_APPLICATION = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// Version 0 unlock debug bytes.
        /// </summary>
        public static readonly byte[] UNLOCK_DEBUG = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// Serial command opcodes: the plain names are the legacy commands, the _2 names the new ones.
        /// </summary>
        public const byte START_GET_PARAMETER = (byte)CommandTypeB.GET_PARAMETER;
        public const byte START_SET_PARAMETER = (byte)CommandTypeB.SET_PARAMETER;
        public const byte START_SYNC_FLASH = (byte)CommandTypeB.SYNC_FLASH;
        public const byte START_SET_PARAMETER_BATCH = (byte)CommandTypeB.SET_PARAMETER_BATCH;
        public const byte START_SCAN = (byte)CommandTypeB.START_SCAN_LEGACY;
        public const byte START_GET_SPECTRAL_DATA = (byte)CommandTypeB.GET_SPECTRAL_DATA_LEGACY;
        public const byte START_GET_TEMPERATURE = (byte)CommandTypeB.GET_TEMPERATURE_DATA_LEGACY;
        public const byte START_GET_SCAN_SETTINGS = (byte)CommandTypeB.GET_SCAN_SETTINGS_LEGACY;
        public const byte START_FIELD_CALIBRATION = (byte)CommandTypeB.SPECTRO_FIELD_CAL_LEGACY;
        public const byte START_SCAN_2 = (byte)CommandTypeB.START_SCAN;
        public const byte START_GET_SPECTRAL_DATA_2 = (byte)CommandTypeB.GET_SPECTRAL_DATA;
        public const byte START_GET_TEMPERATURE_2 = (byte)CommandTypeB.GET_TEMPERATURE_DATA;
        public const byte START_GET_SCAN_SETTINGS_2 = (byte)CommandTypeB.GET_SCAN_SETTINGS;
        public const byte START_2_FIELD_CALIBRATION = (byte)CommandTypeB.SPECTRO_FIELD_CAL;
        public const byte START_SAVE_FIELD_CALIBRATION = (byte)CommandTypeB.MINI_SAVE_FIELD_CAL;
        public const byte START_UNLOCK = (byte)CommandTypeB.DEVICE_UNLOCK;
        public const byte START_FB_TEST = (byte)CommandTypeB.FEEDBACK_TEST;

        /// <summary>
        /// Reply lengths: 31 float32 reflectance values; 4 (legacy) or 3 bytes of scan settings.
        /// </summary>
        public const uint RESPONSE_LENGTH_GET_SPECTRAL_DATA = 31 * sizeof(float);
        public const uint RESPONSE_LENGTH_GET_SCAN_SETTINGS = 4;
        public const uint RESPONSE_LENGTH_GET_SCAN_SETTINGS_2 = 3;

        /// <summary>
        /// Identification parameters; the version strings have no fixed length.
        /// </summary>
        public const ushort PARAMETER_NOTE = DeviceParameter.Consts.CONFIG_NOTE_KEY;
        public const ushort PARAMETER_SERIAL = DeviceParameter.Consts.PIXEL_SERIAL_KEY;
        public const ushort PARAMETER_SERIAL_SPECTRO2 = DeviceParameter.Consts.CALIBRATION_SERIAL_KEY;
        public const ushort PARAMETER_HARDWARE = 0xC002;
        public const ushort PARAMETER_FIRMWARE = 0xC003;
        public const ushort PARAMETER_SOFTWARE = 0xC004;

        #endregion
        
        #region "EXTENSION METHODS"

        /// <summary>
        /// Whether this device type is compatible with this SDK layer.
        /// </summary>
        /// <param name="type">The DeviceType to check.</param>
        /// <returns>True if compatible, false otherwise.</returns>
        public static bool IsCompatible(DeviceType type)
        {
            return
                type == DeviceType.Spectro2 ||
                type == DeviceType.Mini3 ||
                type == DeviceType.SpectroL;
        }

        /// <summary>
        /// Determine if completed value is indicated.
        /// </summary>
        /// <param name="status">The status byte.</param>
        /// <returns>True if indicated, false otherwise.</returns>
        public static bool IsScanCompleted(this byte? status)
        {
            // The status is a byte?, so with null the lifted & yields null, the comparison is
            // false and every flag test returns false.
            return (STATUS_SCAN_COMPLETED & status) == STATUS_SCAN_COMPLETED;
        }
        
        /// <summary>
        /// Determine if analog LED saturated value is indicated.
        /// </summary>
        /// <param name="status">The status byte.</param>
        /// <returns>True if indicated, false otherwise.</returns>
        public static bool IsLedMeasurementSaturatedAnalog(this byte? status)
        {
            return (STATUS_LED_ANALOG_SAT & status) == STATUS_LED_ANALOG_SAT;

        }

        /// <summary>
        /// Determine if digital LED saturated value is indicated.
        /// </summary>
        /// <param name="status">The status byte.</param>
        /// <returns>True if indicated, false otherwise.</returns>
        public static bool IsLedMeasurementSaturatedDigital(this byte? status)
        {
           return (STATUS_LED_DIGITAL_SAT & status) == STATUS_LED_DIGITAL_SAT;
        }

        /// <summary>
        /// Determine if pixel saturated value is indicated.
        /// </summary>
        /// <param name="status">The status byte.</param>
        /// <returns>True if indicated, false otherwise.</returns>
        public static bool IsPixelMeasurementSaturated(this byte? status)
        {
            return (STATUS_PIXEL_SAT & status) == STATUS_PIXEL_SAT;
        }
        
        /// <summary>
        /// Determine if ambient light detected value is indicated.
        /// </summary>
        /// <param name="status">The status byte.</param>
        /// <returns>True if indicated, false otherwise.</returns>
        public static bool IsAmbientLightDetected(this byte? status)
        {
            return (STATUS_AMBIENT_LIGHT_DETECTED & status) == STATUS_AMBIENT_LIGHT_DETECTED;
        }
        
        /// <summary>
        /// Determine if low power state value is indicated.
        /// </summary>
        /// <param name="status">The status byte.</param>
        /// <returns>True if indicated, false otherwise.</returns>
        public static bool IsPowerStateLow(this byte? status)
        {
            return (STATUS_LOW_POWER & status) == STATUS_LOW_POWER;
        }

        /// <summary>
        /// Map a status byte to a command status.
        /// </summary>
        /// <param name="status">The status byte</param>
        /// <returns>The command status.</returns>
        public static CommandStatus GetCommandStatus(this byte? status)
        {
            // Success requires the status to equal the completed bit exactly. Completed together
            // with any other flag falls through to the checks below. Low power is checked before
            // ambient light, so when both are set the result is ErrorLowPower.
            if (status == null) return CommandStatus.ErrorTimeout;
            else if (status == STATUS_SCAN_COMPLETED) return CommandStatus.Success;
            else if (status.IsPowerStateLow()) return CommandStatus.ErrorLowPower;
            else if (status.IsAmbientLightDetected()) return CommandStatus.ErrorAmbientLight;
            else return CommandStatus.ErrorInternal;
        }

        /// <summary>
        /// Retrieve a single device parameter.
        /// </summary>
        /// <param name="device">The device to retrieve the value from.</param>
        /// <param name="key">The parameter's key.</param>
        /// <remarks>
        /// This is a convenience wrapper for a constructor, such as:
        /// </remarks>
        /// <example>
        /// <code>
        /// return await device.GetParameterAsync(new DeviceParameter(key));
        /// </code>
        /// </example>
        public static async Task<DeviceParameter> GetParameterAsync(this IDeviceTypeB device, ushort key)
        {
            // The parameter is created with no index and no value, which makes this a plain read.
            return await device.GetParameterAsync(new DeviceParameter(key));
        }

        /// <summary>
        /// Test if a tile key is the same as a device's tile.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="tileKey">The tile key string.</param>
        /// <returns>True if the tile key matches the device, false otherwise.</returns>
        public static bool IsTileKeyValid(this IDeviceTypeB device, string tileKey)
        {
            // A serial shorter than 5 characters can never match. A null serial number or a null
            // tileKey would throw here.
            if (device.SerialNumber == string.Empty || device.SerialNumber.Length < 5)
            {
                return false;
            }
            
            // The tile key is compared with the last 5 characters of the serial, ignoring case.
            // For example, serial "...A1B2C" matches "a1b2c".
            return tileKey.Equals(device.SerialNumber.Substring(device.SerialNumber.Length - 5),
                StringComparison.OrdinalIgnoreCase);
        }
        
        #endregion
    }
    
    /// <summary>
    /// A device parameter wrapper.
    /// </summary>
    internal class DeviceParameter
    {
        #region "CONSTANTS & TYPES"

        /// <summary>
        /// Device parameter constants.
        /// </summary>
        public static class Consts
        {
            #region "CONSTANTS & TYPES"

            /// <summary>
            /// The parameter key for the factory spectro temperature.
            /// </summary>
            public const ushort FACTORY_TEMPERATURE_SPECTRO_KEY = 0x107;

            /// <summary>
            /// The parameter key for the field spectro temperature.
            /// </summary>
            public const ushort FIELD_TEMPERATURE_SPECTRO_KEY = 0x207;

            /// <summary>
            /// The parameter key for the factory mini temperature.
            /// </summary>
            public const ushort FACTORY_TEMPERATURE_MINI_KEY = 0x1101;

            /// <summary>
            /// The parameter key for the field mini temperature.
            /// </summary>
            public const ushort FIELD_TEMPERATURE_MINI_KEY = 0x1102;
        
            /// <summary>
            /// The parameter key for the 0x65 tile M2 reference.
            /// </summary>
            public const ushort FIELD_TILE_REFERENCE_M2_KEY = 0x1104;

            /// <summary>
            /// The parameter key for the 0x65 tile ID.
            /// </summary>
            public const ushort FIELD_TILE_REFERENCE_ID_MINI_KEY = 0x1105;
        
            /// <summary>
            /// The parameter key for the 0x65 tile M0 reference.
            /// </summary>
            public const ushort FIELD_TILE_REFERENCE_M0_KEY = 0x1107;   
            
            /// <summary>
            /// The parameter key for the 0x65 tile M1 reference.
            /// </summary>
            public const ushort FIELD_TILE_REFERENCE_M1_KEY = 0x1108;
        
            /// <summary>
            /// The parameter key for the factory LED tick count.
            /// </summary>
            public const ushort FACTORY_TICKS_KEY = 0x2001;

            /// <summary>
            /// The parameter key for the field LED tick count.
            /// </summary>
            public const ushort FIELD_TICKS_KEY = 0x2002;

            /// <summary>
            /// The parameter key for the device's scan lifetime count.
            /// </summary>
            public const ushort SCAN_COUNT_LIFETIME_KEY = 0x2003;

            /// <summary>
            /// The parameter key for the device's factory scan calibration index.
            /// </summary>
            /// <remarks>
            /// Corresponds to T-calc0
            /// </remarks>
            public const ushort FACTORY_CAL_SCAN_INDEX_KEY = 0x2004;

            /// <summary>
            /// The parameter key for the device's field scan calibration index.
            /// </summary>
            /// <remarks>
            /// Corresponds to T-calc1
            /// </remarks>
            public const ushort FIELD_CAL_SCAN_INDEX_KEY = 0x2005;

            /// <summary>
            /// The parameter key for the device's calibration serial number.
            /// </summary>
            public const ushort CALIBRATION_SERIAL_KEY = 0x2102;

            /// <summary>
            /// The parameter key for the device's haptic enable state.
            /// </summary>
            public const ushort HAPTIC_ENABLED_KEY = 0x210D;

            /// <summary>
            /// The parameter key for the device's rgb led enable state.
            /// </summary>
            public const ushort RGB_ENABLED_KEY = 0x210E;

            /// <summary>
            /// The parameter key for the device's scan white tile value.
            /// </summary>
            public const ushort SCAN_OPTION_WHITE_TILE_KEY = 0x2204;

            /// <summary>
            /// The parameter key for the device's temperature compensation mode.
            /// </summary>

            public const ushort SCAN_OPTION_TEMP_COMP_MODE_KEY = 0x2208;

            /// <summary>
            /// The parameter key for the device's factory mode 1 standard deviation value.
            /// </summary>
            public const ushort FACTORY_PIXEL_UV_MODE1_KEY = 0x101;

            /// <summary>
            /// The parameter key for the device's factory mode 1 standard deviation value.
            /// </summary>
            public const ushort FACTORY_PIXEL_VIS_MODE1_KEY = 0x102;

            /// <summary>
            /// The parameter key for the device's factory mode 2 standard deviation value.
            /// </summary>
            public const ushort FACTORY_PIXEL_UV_MODE2_KEY = 0x103;

            /// <summary>
            /// The parameter key for the device's factory mode 2 standard deviation value.
            /// </summary>
            public const ushort FACTORY_PIXEL_VIS_MODE2_KEY = 0x104;

            /// <summary>
            /// The parameter key for the device's factory mode 1 stability value.
            /// </summary>
            public const ushort FACTORY_LED_MODE1_KEY = 0x105;

            /// <summary>
            /// The parameter key for the device's factory mode 2 stability value.
            /// </summary>
            public const ushort FACTORY_LED_MODE2_KEY = 0x106;

            /// <summary>
            /// The parameter key for the device's field mode 1 standard deviation value.
            /// </summary>
            public const ushort FIELD_PIXEL_UV_MODE1_KEY = 0x201;

            /// <summary>
            /// The parameter key for the device's field mode 1 standard deviation value.
            /// </summary>
            public const ushort FIELD_PIXEL_VIS_MODE1_KEY = 0x202;

            /// <summary>
            /// The parameter key for the device's field mode 2 standard deviation value.
            /// </summary>
            public const ushort FIELD_PIXEL_UV_MODE2_KEY = 0x203;

            /// <summary>
            /// The parameter key for the device's field mode 2 standard deviation value.
            /// </summary>
            public const ushort FIELD_PIXEL_VIS_MODE2_KEY = 0x204;

            /// <summary>
            /// The parameter key for the device's field mode 1 stability value.
            /// </summary>
            public const ushort FIELD_LED_MODE1_KEY = 0x205;

            /// <summary>
            /// The parameter key for the device's field mode 2 stability value.
            /// </summary>
            public const ushort FIELD_LED_MODE2_KEY = 0x206;

            /// <summary>
            /// The parameter key for the device's calibration version.
            /// </summary>
            public const ushort CONFIG_VERSION_KEY = 0x2101;

            /// <summary>
            /// The parameter key for the device's calibration note.
            /// </summary>
            public const ushort CONFIG_NOTE_KEY = 0x2103;

            /// <summary>
            /// The parameter key for the device's pixel serial number.
            /// </summary>
            public const ushort PIXEL_SERIAL_KEY = 0x2104;

            /// <summary>
            /// The parameter key for the device's ambient light short-term threshold.
            /// </summary>
            public const ushort AMBIENT_THRESHOLD_SHORT_KEY = 0x2109;

            /// <summary>
            /// The parameter key for the device's ambient light long-term threshold.
            /// </summary>
            public const ushort AMBIENT_THRESHOLD_LONG_KEY = 0x210A;

            /// <summary>
            /// The parameter key for the device's number of sample to average.
            /// </summary>
            public const ushort SCAN_OPTION_AVERAGING_KEY = 0x2201;

            /// <summary>
            /// The parameter key for the device's scan mode.
            /// </summary>
            public const ushort SCAN_OPTION_MODE_KEY = 0x2202;

            /// <summary>
            /// The parameter key for the device's ambient light mode.
            /// </summary>
            public const ushort SCAN_OPTION_AMBIENT_KEY = 0x2203;

            /// <summary>
            /// The parameter key for the device's fetchable reference illuminant.
            /// </summary>
            public const ushort SCAN_OPTION_REF_ILLUM_KEY = 0x2205;

            /// <summary>
            /// The parameter key for the device's fetchable reference observer.
            /// </summary>
            public const ushort SCAN_OPTION_REF_OBSER_KEY = 0x2206;

            /// <summary>
            /// The parameter key for the device's LED mode.
            /// </summary>
            public const ushort SCAN_OPTION_LED_MODE_KEY = 0x2207;

            /// <summary>
            /// The parameter key for the device's reflective mode.
            /// </summary>
            public const ushort SCAN_OPTION_LED_MEASURE_MODE_KEY = 0x2209;

            /// <summary>
            /// The parameter key for the device's hardware version.
            /// </summary>
            public const ushort HARDWARE_VERSION_KEY = 0xC002;

            /// <summary>
            /// The parameter key for the device's firmware version.
            /// </summary>
            public const ushort FIRMWARE_VERSION_KEY = 0xC003;

            /// <summary>
            /// The parameter key for the device's software version.
            /// </summary>
            public const ushort SOFTWARE_VERSION_KEY = 0xC004;

            #endregion

            #region "METHODS"

            /// <summary>
            /// The expected length of the value corresponding to a specific parameter key.
            /// </summary>
            /// <param name="key">The key value.</param>
            /// <returns>The expected length in bytes, or null if unknown.</returns>
            public static uint? ExpectedByteLength(ushort key)
            {
                // This returns null for keys with no fixed size, which includes every version,
                // mode and threshold key below. Callers must not treat null as zero.
                switch (key)
                {
                    case FACTORY_TEMPERATURE_SPECTRO_KEY:
                    case FIELD_TEMPERATURE_SPECTRO_KEY:
                    case FACTORY_TEMPERATURE_MINI_KEY:
                    case FIELD_TEMPERATURE_MINI_KEY:
                        return 2;
                    case FACTORY_TICKS_KEY:
                    case FIELD_TICKS_KEY:
                        return 8;
                    case SCAN_COUNT_LIFETIME_KEY:
                    case FACTORY_CAL_SCAN_INDEX_KEY:
                    case FIELD_CAL_SCAN_INDEX_KEY:
                        return 4;
                    case HAPTIC_ENABLED_KEY:
                    case RGB_ENABLED_KEY:
                    case SCAN_OPTION_WHITE_TILE_KEY:
                    case SCAN_OPTION_TEMP_COMP_MODE_KEY:
                        return 1;
                    case PIXEL_SERIAL_KEY:
                        // The pixel serial has an odd length of 9 bytes, unlike the 20-byte text
                        // fields.
                        return 9;
                    case CALIBRATION_SERIAL_KEY:
                    case CONFIG_NOTE_KEY:
                        return 20;
                    default:
                        return null;
                }
            }

            #endregion
        }

        #endregion

        #region "FIELDS & PROPERTIES"

        /// <summary>
        /// The parameter key.
        /// </summary>
        public readonly ushort Key;

        /// <summary>
        /// The parameter index.
        /// </summary>
        public readonly ushort? Index;

        /// <summary>
        /// The original byte array.
        /// </summary>
        public readonly byte[] RawValue;

        #endregion

        #region "CONSTRUCTORS & DESTRUCTORS"

        /// <summary>
        /// Construct a DeviceParameter instance.
        /// </summary>
        /// <param name="key">The key that corresponds to the parameter.</param>
        /// <param name="index">The index that corresponds to the parameter.</param>
        /// <param name="rawValue">The raw value bytes that represent the parameter (on write).</param>
        public DeviceParameter(ushort key, ushort? index = null, byte[] rawValue = null)
        {
            // A parameter with a null RawValue is a read request. The typed getters below decode
            // RawValue, so they depend on a value having been filled in first.
            Key = key;
            Index = index;
            RawValue = rawValue;
        }

        #endregion

        #region "COMPUTED PROPERTIES"

        /// <summary>
        /// Get the expected byte length.
        /// </summary>
        public uint? ExpectedByteLength =>
            Consts.ExpectedByteLength(Key);

        /// <summary>
        /// Get the raw value as a Float.
        /// </summary>
        public float FloatValue =>
            DataUtils.AsFloat(RawValue);

        /// <summary>
        /// Get the raw value as a Byte.
        /// </summary>
        public byte ByteValue =>
            DataUtils.AsByte(RawValue);

        /// <summary>
        /// Get the raw value as a Boolean.
        /// </summary>
        public bool BoolValue =>
            DataUtils.AsBool(RawValue);

        /// <summary>
        /// Get the raw value as a Short.
        /// </summary>
        public short ShortValue =>
            DataUtils.AsShort(RawValue);

        /// <summary>
        /// Get the raw value as a UShort.
        /// </summary>
        public ushort UShortValue =>
            DataUtils.AsUShort(RawValue);

        /// <summary>
        /// Get the raw value as an Int.
        /// </summary>
        public int IntValue =>
            DataUtils.AsInt(RawValue);

        /// <summary>
        /// Get the raw value as an UInt.
        /// </summary>
        public uint UIntValue =>
            DataUtils.AsUInt(RawValue);

        /// <summary>
        /// Get the raw value as a Long.
        /// </summary>
        public long LongValue =>
            DataUtils.AsLong(RawValue);

        /// <summary>
        /// Get the raw value as a ULong.
        /// </summary>
        public ulong ULongValue =>
            DataUtils.AsULong(RawValue);

        /// <summary>
        /// Get the raw value as a date.
        /// </summary>
        public DateTime DateTimeValue =>
            DataUtils.AsDateTime(DataUtils.AsULong(RawValue));

        /// <summary>
        /// Get the raw value as a string.
        /// </summary>
        public string HexStringValue =>
            DataUtils.AsHexString(RawValue);

        /// <summary>
        /// Get the raw value as a string.
        /// </summary>
        public string StringValue =>
        DataUtils.AsString(RawValue);

        #endregion
    }

    /// <summary>Interface for generic functionality in a type B devices.</summary>
    /// <remarks>Type B devices are everything else, both covert and ivory.</remarks>
    internal interface IDeviceTypeB : IDeviceCommon, IInternalDeviceStateEvents
    {
        /// <summary>True if the device supports only the legacy spectral mode: DEVICE_DEFAULT, M0, M1, NA.</summary>
        bool UsesLegacyMode { get; }

        /// <summary>Query the device for a parameter.</summary>
        Task<DeviceParameter> GetParameterAsync(DeviceParameter param);
        /// <summary>Set a device parameter.</summary>
        Task<bool?> SetParameterAsync(DeviceParameter param);
        /// <summary>Write any parameter values back to the flash storage. This accesses a special configuration UUID which is only accessed under specific compile time authentication.</summary>
        Task<bool?> SyncFlashAsync(ushort? key = null);
        /// <summary>Run a haptic/visual output test.</summary>
        Task<bool?> FeedbackTestAsync(DeviceTypeBFeedbackEvent feedbackId);
        /// <summary>Start a single legacy scan.</summary>
        Task<byte?> StartScanLegacyAsync(ScanModeLegacy mode);
        /// <summary>Get raw spectral data after a scan.</summary>
        Task<byte[]?> GetSpectralDataLegacyAsync();
        /// <summary>Get raw temperature data after a scan.</summary>
        Task<float[]?> GetTemperatureDataLegacyAsync();
        /// <summary>Get raw scan settings data after a scan.</summary>
        Task<byte[]?> GetScanSettingsLegacyAsync();
        /// <summary>Perform field calibration in legacy mode.</summary>
        Task<byte?> SpectroFieldCalibrationLegacyAsync(string tileKey);

        /// <summary>Start a single scan.</summary>
        Task<byte?> StartScanAsync();
        /// <summary>Get raw spectral data after a scan.</summary>
        Task<byte[]?> GetSpectralDataAsync(ScanMode mode);
        /// <summary>Get raw temperature data after a scan.</summary>
        Task<float[]?> GetTemperatureDataAsync();
        /// <summary>Get raw scan settings data after a scan.</summary>
        Task<byte[]?> GetScanSettingsAsync();
        /// <summary>Perform field calibration.</summary>
        Task<byte?> SpectroFieldCalibrationAsync(string tileKey);
        /// <summary>Write a multitude of 32 byte parameters to the flash storage. This accesses a special configuration UUID which is only accessed under specific compile time authentication.</summary>
        /// <remarks>This method exists because of BLE packet and BlueGiga driver performance constraints. Baud rates may be as low as 115200s.</remarks>
        Task<bool?> SetParameterBatchAsync(DeviceParameter param, byte offset);
        /// <summary>Save calibration data to enforce days until due.</summary>
        Task<bool?> SaveFieldCalibrationAsync(ulong time);
    }
}
