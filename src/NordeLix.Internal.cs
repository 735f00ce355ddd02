/*
 * Shared internal definitions. These are the Bluetooth GATT UUIDs for the standard and vendor
 * services, the command opcodes for two device protocol families (A and B), and the feedback event
 * codes. They also include the status and state enums returned through the public API, the device
 * type codes, and the internal interface each device implementation provides.
 */
using System;

using Tasks = System.Threading.Tasks;

namespace NordeLix {
    #region Bluetooth
    /// <summary>
    /// The standard entries use the Bluetooth base UUID, 0000xxxx-0000-1000-8000-00805f9b34fb,
    /// where xxxx is the 16-bit assigned number. For example, 180f is the Battery Service and 2a19
    /// is its Battery Level characteristic.
    /// </summary>
    internal static class GattAttributes {
        /*
         * https://www.bluetooth.com/specifications/gatt/services/
         */
        public const string GENERIC_ACCESS = "00001800-0000-1000-8000-00805f9b34fb";
        /// <summary>
        /// 1800 is the Generic Access service and 2a00 its Device Name characteristic.
        /// </summary>
        public const string GENERIC_DEVICE_NAME_CHARACTERISTIC = "00002a00-0000-1000-8000-00805f9b34fb";

        /// <summary>
        /// 180a is the standard Device Information service; 2a25 to 2a29 below are its serial,
        /// firmware, hardware, software and manufacturer strings.
        /// </summary>
        public const string DEVICE_INFO_SERVICE = "0000180a-0000-1000-8000-00805f9b34fb";
        public const string DEVICE_INFO_SERIAL_CHARACTERISTIC = "00002a25-0000-1000-8000-00805f9b34fb";
        public const string DEVICE_INFO_FIRMWARE_CHARACTERISTIC = "00002a26-0000-1000-8000-00805f9b34fb";
        public const string DEVICE_INFO_HARDWARE_CHARACTERISTIC = "00002a27-0000-1000-8000-00805f9b34fb";
        public const string DEVICE_INFO_SOFTWARE_CHARACTERISTIC = "00002a28-0000-1000-8000-00805f9b34fb";
        public const string DEVICE_INFO_MANUFACTURER_CHARACTERISTIC = "00002a29-0000-1000-8000-00805f9b34fb";

        public const string BATTERY_SERVICE = "0000180f-0000-1000-8000-00805f9b34fb";
        public const string BATTERY_LEVEL_CHARACTERISTIC = "00002a19-0000-1000-8000-00805f9b34fb";

        /// <summary>
        /// The Client Characteristic Configuration descriptor (2902); writing it turns
        /// notifications or indications on or off for a characteristic.
        /// </summary>
        public const string CLIENT_CHARACTERISTIC_CONFIGURATION = "00002902-0000-1000-8000-00805f9b34fb";

        /*
         * Vendor specifics
         */

        public const string COLOR_SERVICE = "bebc4000-c4ba-e4a6-4422-dbb176d3a537";
        /// <summary>
        /// Colour service characteristics share one base and differ only in the 16-bit field after
        /// "bebc". The entries are not listed in numeric order (400e, 4018 and 401a come late), so
        /// check the UUID itself, not its place in the list, before adding one.
        /// </summary>
        public const string COLOR_INIT_SCAN_CHARACTERISTIC = "bebc4001-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_DATA_CHARACTERISTIC = "bebc4002-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_SET_LED_CHARACTERISTIC = "bebc4003-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_USB_CONNECTION_CHARACTERISTIC = "bebc4004-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_READY_CHARACTERISTIC = "bebc4005-c4ba-e4a6-4422-dbb176d3a537";
        /// <summary>
        /// Calibration sets are X, Y and Z in four groups (no suffix, 2, 3, 4), plus I3 and I4 for
        /// groups 3 and 4 only.
        /// </summary>
        public const string COLOR_CALIBRATION_X_CHARACTERISTIC = "bebc400b-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_CALIBRATION_Y_CHARACTERISTIC = "bebc400c-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_CALIBRATION_Z_CHARACTERISTIC = "bebc400d-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_CALIBRATION_X2_CHARACTERISTIC = "bebc400f-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_CALIBRATION_Y2_CHARACTERISTIC = "bebc4010-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_CALIBRATION_Z2_CHARACTERISTIC = "bebc4011-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_CALIBRATION_X3_CHARACTERISTIC = "bebc4012-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_CALIBRATION_Y3_CHARACTERISTIC = "bebc4013-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_CALIBRATION_Z3_CHARACTERISTIC = "bebc4014-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_CALIBRATION_X4_CHARACTERISTIC = "bebc4015-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_CALIBRATION_Y4_CHARACTERISTIC = "bebc4016-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_CALIBRATION_Z4_CHARACTERISTIC = "bebc4017-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_CALIBRATION_I3_CHARACTERISTIC = "bebc4020-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_CALIBRATION_I4_CHARACTERISTIC = "bebc4021-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_SERIAL_NUMBER_CHARACTERISTIC = "bebc400e-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_TEMP_CALIBRATION_CHARACTERISTIC = "bebc4019-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_TEMP_LEVEL_CHARACTERISTIC = "bebc4018-c4ba-e4a6-4422-dbb176d3a537";
        public const string TILE_CALIBRATION_CHARACTERISTIC = "bebc401c-c4ba-e4a6-4422-dbb176d3a537";
        public const string TILE_CALIBRATION_LAST_CHARACTERISTIC = "bebc401d-c4ba-e4a6-4422-dbb176d3a537";
        public const string COLOR_NOTES_CHARACTERISTIC = "bebc401a-c4ba-e4a6-4422-dbb176d3a537";

        /// <summary>
        /// Spectro UUIDs are grouped by their middle digits: 510xx power, 511xx scan, 512xx colour,
        /// 513xx settings and 51fxx commands.
        /// </summary>
        public const string SPECTRO_SERVICE = "72d51000-b0da-4368-952f-dd2a64db5b61";
        public const string SPECTRO_POWER_STATE_CHARACTERISTIC = "72d51001-b0da-4368-952f-dd2a64db5b61";
        public const string SPECTRO_SCAN_SPEC_VAR_CHARACTERISTIC = "72d51101-b0da-4368-952f-dd2a64db5b61";
        public const string SPECTRO_SCAN_MODE_VAR_CHARACTERISTIC = "72d51102-b0da-4368-952f-dd2a64db5b61";
        public const string SPECTRO_SCAN_TEMP_CHARACTERISTIC = "72d51103-b0da-4368-952f-dd2a64db5b61";
        public const string SPECTRO_SCAN_RSNC_CHARACTERISTIC = "72d51104-b0da-4368-952f-dd2a64db5b61";
        public const string SPECTRO_SCAN_TC_CHARACTERISTIC = "72d51105-b0da-4368-952f-dd2a64db5b61";
        public const string SPECTRO_SCAN_SPEC_M0_CHARACTERISTIC = "72d51106-b0da-4368-952f-dd2a64db5b61";
        public const string SPECTRO_SCAN_SPEC_M1_CHARACTERISTIC = "72d51107-b0da-4368-952f-dd2a64db5b61";
        public const string SPECTRO_SCAN_SPEC_M2_CHARACTERISTIC = "72d51108-b0da-4368-952f-dd2a64db5b61";
        /// <summary>
        /// The scan group's status ends in fe, while the colour and settings status characteristics
        /// end in ff.
        /// </summary>
        public const string SPECTRO_SCAN_STATUS_CHARACTERISTIC = "72d511fe-b0da-4368-952f-dd2a64db5b61";
        public const string SPECTRO_COLOR_XYZ_CHARACTERISTIC = "72d51201-b0da-4368-952f-dd2a64db5b61";
        public const string SPECTRO_COLOR_LAB_CHARACTERISTIC = "72d51202-b0da-4368-952f-dd2a64db5b61";
        public const string SPECTRO_COLOR_ILLUMINANT_CHARACTERISTIC = "72d51203-b0da-4368-952f-dd2a64db5b61";
        public const string SPECTRO_COLOR_OBSERVER_CHARACTERISTIC = "72d51204-b0da-4368-952f-dd2a64db5b61";
        public const string SPECTRO_COLOR_STATUS_CHARACTERISTIC = "72d512ff-b0da-4368-952f-dd2a64db5b61";
        public const string SPECTRO_SETTING_KEY_CHARACTERISTIC = "72d51301-b0da-4368-952f-dd2a64db5b61";
        public const string SPECTRO_SETTING_VALUE_CHARACTERISTIC = "72d51302-b0da-4368-952f-dd2a64db5b61";
        public const string SPECTRO_SETTING_INDEX_CHARACTERISTIC = "72d51303-b0da-4368-952f-dd2a64db5b61";
        public const string SPECTRO_SETTING_STATUS_CHARACTERISTIC = "72d513ff-b0da-4368-952f-dd2a64db5b61";
        public const string SPECTRO_COMMAND_CHARACTERISTIC = "72d51f01-b0da-4368-952f-dd2a64db5b61";
    }
    #endregion Bluetooth

    #region Commands
    /// <summary>
    /// Single-byte opcodes for the A command family; the values have gaps, such as 0x04 and 0x06 to
    /// 0x12.
    /// </summary>
    internal enum CommandTypeA : byte {
        SET_LED = 0x01,
        REQUEST_SCAN = 0x02,
        IDENTIFY_DEVICE = 0x03,
        READ_SLOT_1 = 0x05,
        READ_SERIAL = 0x13,
        READ_VERSION = 0x19,
        READ_AMBIENT_TEMPERATURE = 0x20,
        READ_SAVED_TEMPERATURE = 0x22,
        DEVICE_UNLOCK = 0x23,
        READ_NOTES = 0x25,
        READ_SLOT_2 = 0x30,
    }

    /// <summary>
    /// B family opcodes. Each legacy 0xBx command has a newer 0xCx counterpart with the same low
    /// nibble: START_SCAN is B0 and C0, GET_SPECTRAL_DATA is B1 and C1, and so on up to field
    /// calibration at B7 and C7.
    /// </summary>
    internal enum CommandTypeB : byte {
        GET_PARAMETER = 0xA0,
        SET_PARAMETER = 0xA1,
        SYNC_FLASH = 0xA2,
        SET_PARAMETER_BATCH = 0xA6,
        START_SCAN_LEGACY = 0xB0,
        GET_SPECTRAL_DATA_LEGACY = 0xB1,
        GET_TEMPERATURE_DATA_LEGACY = 0xB4,
        GET_SCAN_SETTINGS_LEGACY = 0xB5,
        SPECTRO_FIELD_CAL_LEGACY = 0xB7,
        START_SCAN = 0xC0,
        GET_SPECTRAL_DATA = 0xC1,
        GET_TEMPERATURE_DATA = 0xC4,
        GET_SCAN_SETTINGS = 0xC5,
        SPECTRO_FIELD_CAL = 0xC7,
        MINI_SAVE_FIELD_CAL = 0xC8,
        DEVICE_UNLOCK = 0xF0,
        FEEDBACK_TEST = 0xF1,
        /// <summary>
        /// Zero is this enum's default value, so an uninitialized CommandTypeB reads as NONE.
        /// </summary>
        NONE = 0x00,
    }

    /// <summary>
    /// Event codes 0 to 10 are contiguous; the test mode code is placed at the top of the byte
    /// range, 255.
    /// </summary>
    internal enum DeviceTypeBFeedbackEvent : byte {
        FEEDBACK_CHARGING_STARTED = 0,
        FEEDBACK_CHARGING_STOPPED = 1,
        FEEDBACK_CDC_CONNECTED = 2,
        FEEDBACK_CDC_DISCONNECTED = 3,
        FEEDBACK_BLE_CONNECTED = 4,
        FEEDBACK_BLE_DISCONNECTED = 5,
        FEEDBACK_SCAN_STARTED = 6,
        FEEDBACK_SCAN_SUCCESS = 7,
        FEEDBACK_SCAN_ERROR = 8,
        FEEDBACK_CHARGING_ERROR = 9,
        FEEDBACK_CHARGING_WARNING = 10,
        FEEDBACK_TEST_MODE = Byte.MaxValue,
    }

    /// <summary>
    /// Which temperatures a type B temperature read asks for.
    /// </summary>
    internal enum TemperatureType : byte {
        /// <summary>
        /// The only defined value is zero, which is also the enum's default.
        /// </summary>
        SENSOR = 0x00,
    }
    #endregion Commands

    #region Errors
    /// <summary>
    /// Success is zero and so the default value. ErrorNotSupported is the value that IDriver's
    /// default command methods return.
    /// </summary>
    public enum CommandStatus {
        Success,
        ErrorNotReady,
        ErrorNotSupported,
        ErrorInvalidArgument,
        ErrorLowPower,
        ErrorTimeout,
        ErrorAmbientLight,
        ErrorScanDelta,
        ErrorInternal,
        WarningTemperature,
        ErrorLicense,
    }
    #endregion Errors

    #region Drivers
    /// <summary>
    /// Cold is set to -1 so that Idle is zero; a default(DeviceScannerState) therefore reads as
    /// Idle, not Cold.
    /// </summary>
    public enum DeviceScannerState {
        Cold = -1,
        Idle,
        Scanning,
        ErrorBluetoothPermissions,
        ErrorBluetoothDisabled,
        ErrorBluetoothUnavailable,
        ErrorInvalidHardwareId,
        ErrorInternal,
        ErrorLicense,
    }
    #endregion Drivers

    #region IDeviceCompat
    /// <summary>
    /// Disconnected is zero, the default value. IDriver reports it by default and raises its
    /// Disconnected event only on a move into this state.
    /// </summary>
    public enum DeviceState {
        Disconnected,
        BusyConnecting,
        BusyDiscovering,
        BusySubscribing,
        BusyDataTransfer,
        BusyRunningCommand,
        Idle,
    }

    /// <summary>
    /// Success is zero and is what IDriver's parameterless Disconnect passes on.
    /// </summary>
    public enum DeviceStatus {
        Success,
        ErrorMaxAttempts,
        ErrorTimeout,
        ErrorUnsupportedDevice,
        ErrorDroppedConnection,
        ErrorUnauthorized,
        ErrorInternal,
        ErrorLicense,
        ErrorLicenseSession,
    }

    /// <summary>
    /// Byte codes 0 to 7, with 0xFF for Unknown, the value IDriver reports by default. Because Mini
    /// is zero, default(DeviceType) is Mini, not Unknown.
    /// </summary>
    public enum DeviceType : byte {
        Mini = 0x00,
        Mini2 = 0x01,
        Pro = 0x02,
        Pro2 = 0x03,
        QC = 0x04,
        Spectro2 = 0x05,
        Mini3 = 0x06,
        SpectroL = 0x07,
        Unknown = 0xFF,
    }

    /*
     * Internal Interfaces.
     */
    internal interface IDeviceCommon : IInternalDeviceStateEvents {
        // Device Common Properties
        DeviceState State { get; }
        DeviceType Type { get; }
        string Note { get; }
        string SerialNumber { get; }
        DeviceVersion FirmwareVersion { get; }
        DeviceVersion HardwareVersion { get; }
        DeviceVersion SoftwareVersion { get; }

        /// <summary>
        /// A buffer of raw battery samples; for a buffer of ints, the Pro2 GetBatteryState
        /// extension averages it into a percentage.
        /// </summary>
        ConcurrentCircularBuffer<int> BatteryQueue { get; }
        /// <summary>
        /// Nullable, so a missing reading is told apart from 0%; IDriver raises no battery event
        /// for null.
        /// </summary>
        int? BatteryLevel { get; }

        bool ExtPowerState { get; }

        Tasks.Task<DeviceStatus> ConnectAsync();
        Tasks.Task<byte?> UnlockAsync();
        /// <summary>
        /// Takes a status because callers pass the reason for disconnecting, which ends up in the
        /// Disconnected event args.
        /// </summary>
        void Disconnect(DeviceStatus status);
    }
    #endregion IDeviceCompat
}
