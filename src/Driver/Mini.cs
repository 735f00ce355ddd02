/*
 * Wraps a Mini-type IDeviceTypeA device as an IDriver. Status properties read straight from the
 * wrapped device and fall back to fixed values when it is absent. ConnectAsync subscribes to the
 * device's state, battery and external-power events, connects, and blinks the LED. MeasureAsync
 * takes one scan with the LED off to detect ambient light and one with it on. It then calibrates
 * the lit scan with the D50_2 coefficient set and returns it as a single M2 result, with the
 * ambient flag carried in the status byte.
 */
using NordeLix.Driver.Pro2Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NordeLix.Driver
{
    /// <summary>
    /// Driver for the Welrevan Mini spectrophotometer
    /// </summary>
    internal class Mini : IDriver
    {
        const string LOG_PREFIX = "DriverMini/";
        const NordeLix.DeviceType SUPPORTED_DEVICE = NordeLix.DeviceType.Mini;

        /// <summary>
        /// Non-null for the life of the driver, because the constructor throws on null and the
        /// field is readonly.
        /// </summary>
        readonly IDeviceTypeA Device;

        internal Mini(IDeviceTypeA device) : base()
        {
            // Only a non-null device whose Type is Mini is accepted, so an instance never wraps
            // another model.
            if (device == null)
                throw new ArgumentNullException($"DriverMini/Device is null");

            if (device.Type != SUPPORTED_DEVICE)
                throw new NotSupportedException($"DriverMini/Only supports {SUPPORTED_DEVICE.GetFullName()} devices");

            Device = device;
        }

        #region Status properties
        public override DeviceState State => Device?.State ?? DeviceState.Disconnected;
        public override DeviceType Type => Device?.Type ?? DeviceType.Unknown;
        public override string Note => Device?.Note ?? string.Empty;
        public override string SerialNumber => Device?.SerialNumber ?? string.Empty;
        public override DeviceVersion FirmwareVersion => Device?.FirmwareVersion ?? new DeviceVersion(string.Empty);
        public override DeviceVersion HardwareVersion => Device?.HardwareVersion ?? new DeviceVersion(string.Empty);
        public override DeviceVersion SoftwareVersion => Device?.SoftwareVersion ?? new DeviceVersion(string.Empty);
        /// <summary>
        /// Null when the device has no battery queue; PowerState then counts the device as powered.
        /// </summary>
        public override int? BatteryLevel => Device?.BatteryQueue?.GetBatteryState();
        /// <summary>
        /// The comparison is strict, so a level exactly equal to BATTERY_LEVEL_LOW already counts
        /// as low power and blocks LED tests and measurements.
        /// </summary>
        public override bool PowerState => BatteryLevel != null ? BatteryLevel > BATTERY_LEVEL_LOW : true;
        public override bool ExtPowerState => Device?.ExtPowerState ?? false;
        public override async Task<DeviceStatus> ConnectAsync()
        {
            if (Device == null)
                return DeviceStatus.ErrorInternal;

            // The handlers are attached before the connection is awaited, so state changes raised
            // while connecting reach this driver; if the connection fails they stay attached.
            Device.InternalStateChanged += OnInternalStateChanged;
            Device.InternalBatteryStateChanged += OnInternalBatteryStateChanged;
            Device.InternalExtPowerStateChanged += OnInternalExtPowerStateChanged;

            var connectStatus = await Device.ConnectAsync();
            if (connectStatus != DeviceStatus.Success)
                return connectStatus;

            // The result of the LED blink is not checked, so a failed blink does not stop the
            // connection from reporting Success.
            await LedTestAsync();
            OnConnected();

            return DeviceStatus.Success;
        }
        public override void OnInternalStateChanged(object sender, InternalStateChangeEventArgs args)
        {
            // The device's handlers are detached only when the device reports Disconnected, and
            // base handling runs in every case after that.
            if (args.NewState == DeviceState.Disconnected && Device != null)
            {
                Device.InternalStateChanged -= OnInternalStateChanged;
                Device.InternalBatteryStateChanged -= OnInternalBatteryStateChanged;
                Device.InternalExtPowerStateChanged -= OnInternalExtPowerStateChanged;
            }

            base.OnInternalStateChanged(sender, args);
        }
        public override void Disconnect(DeviceStatus status) => Device?.Disconnect(status);
        #endregion

        #region Device control
        /// <summary>
        /// Requires the Idle state and enough power, then drives the LED to full and back to zero
        /// with LED_TEST_MS between; both set calls must report true for Success.
        /// </summary>
        public override async Task<DeviceResult> LedTestAsync()
        {
            if (State != DeviceState.Idle)
                return new DeviceResult(CommandStatus.ErrorNotReady);
            if (!PowerState)
                return new DeviceResult(CommandStatus.ErrorLowPower);

            bool on = await (Device?.SetLedAsync(byte.MaxValue));
            await Task.Delay(IDeviceTypeAConst.LED_TEST_MS);
            bool off = await (Device?.SetLedAsync(byte.MinValue));

            return new DeviceResult(on && off ? CommandStatus.Success : CommandStatus.ErrorInternal);
        }
        #endregion

        #region Measurement
        public override IEnumerable<ScanMode> SupportedModes
            => new List<ScanMode>()
            {
                ScanMode.M2,
            };
        public override IEnumerable<ReferenceWhite> SupportedReferences
            => MeasurementData.Pro.SUPPORTED_REFERENCES;
        /// <summary>
        /// Checks run in a fixed order and the first failure wins: Idle state, power, a D50_2
        /// calibration set, a non-empty mode list, then each distinct mode. Because only M2 is
        /// supported, calls such as (M2, M2) pass while any other mode gives ErrorNotSupported; the
        /// result always holds just M2.
        /// </summary>
        public override async Task<DeviceResult> MeasureAsync(params ScanMode[] modes)
        {
            if (State != DeviceState.Idle)
                return new DeviceResult(CommandStatus.ErrorNotReady);
            if (!PowerState)
                return new DeviceResult(CommandStatus.ErrorLowPower);
            if (!Device.CoefficientMap.TryGetValue(ReferenceWhite.D50_2, out var cCoeff))
                return new DeviceResult(CommandStatus.ErrorInternal);

            if (modes.Length == 0)
                return new DeviceResult(CommandStatus.ErrorInvalidArgument);

            foreach (var mode in modes.Distinct())
            {
                if (!this.IsModeSupported(mode))
                    return new DeviceResult(CommandStatus.ErrorNotSupported);
            }

            #region Ambient light sample
            // Each hardware failure below disconnects the device with ErrorInternal as well as
            // returning ErrorInternal, so the caller also sees a state change.
            if (!await (Device?.SetLedAsync(byte.MinValue)))
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return new DeviceResult(CommandStatus.ErrorInternal);
            }
            var ambient = await (Device?.RequestScanAsync());
            if (ambient == null || ambient.Length == 0)
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return new DeviceResult(CommandStatus.ErrorInternal);
            }
            // The ambient scan only sets this flag; it is not subtracted from the lit scan.
            bool ambientLightDetected = IDeviceTypeAConst.IsAmbientLightDetected(ambient);
            #endregion

            #region Light-on sample
            if (!await (Device?.SetLedAsync(byte.MaxValue)))
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return new DeviceResult(CommandStatus.ErrorInternal);
            }
            // The lit scan starts only after LED_WARMUP_MS has passed since the LED was switched
            // on.
            await Task.Delay(IDeviceTypeAConst.LED_WARMUP_MS);
            var raw = await (Device?.RequestScanAsync());
            if (raw == null || raw.Length == 0)
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return new DeviceResult(CommandStatus.ErrorInternal);
            }
            // Failing to switch the LED off again discards the scan that was already read.
            if (!await (Device?.SetLedAsync(byte.MinValue)))
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return new DeviceResult(CommandStatus.ErrorInternal);
            }
            #endregion

            // Ambient light does not stop the measurement; it is only ORed into the status byte,
            // and the data is still returned whenever IsScanCompleted accepts that byte.
            byte status = IDeviceTypeBConst.STATUS_SCAN_COMPLETED;
            if (ambientLightDetected)
                status |= IDeviceTypeBConst.STATUS_AMBIENT_LIGHT_DETECTED;

            // Calibration runs before the completion check, so its result is discarded when the
            // status byte is not a completed scan.
            var measurement = CalibrateData(status, raw, cCoeff);
            var commandStatus = IDeviceTypeBConst.GetCommandStatus(status);

            if (!IDeviceTypeBConst.IsScanCompleted(status))
                return new DeviceResult(commandStatus);

            return new DeviceResult(
                commandStatus,
                new Dictionary<ScanMode, IMeasurementData>()
                {
                    { ScanMode.M2, measurement }
                });
        }
        /// <summary>
        /// Applies the given coefficients to the raw scan, and a null or empty result is replaced
        /// by ERROR_ARRAY, so the measurement always carries an array.
        /// </summary>
        private static MeasurementData.Mini CalibrateData(byte status, int[] raw, CalibrationCoefficients Coeffs)
        {
            var cal = Coeffs.ApplyToRaw(raw);
            if (cal == null || cal.Length == 0)
                cal = CalibrationCoefficients.ERROR_ARRAY;

            return new MeasurementData.Mini(status, cal);
        }
        #endregion
    }
}
