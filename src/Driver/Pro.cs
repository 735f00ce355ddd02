/*
 * Drives a Pro device through the IDriver contract by wrapping one IDeviceTypeA instance supplied
 * at construction. ConnectAsync subscribes to the device's state, battery and external-power
 * events, connects, runs an LED test and then calls OnConnected. The state handler removes those
 * subscriptions once the device reports Disconnected. Status properties read straight from the
 * device, with fixed fallbacks when it is absent. MeasureAsync takes one dark scan to detect
 * ambient light and one lit scan with the 5000K LED, then calibrates the lit scan with the D50_2
 * coefficients into a single M2 result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NordeLix.Driver
{
    /// <summary>
    /// Holds no measurement data of its own; every property and command goes through Device.
    /// </summary>
    internal class Pro : IDriver
    {
        private const string LOG_PREFIX = "DriverPro/";

        /// <summary>
        /// The constructor rejects any device whose Type differs from this value, so other device
        /// types cannot be wrapped by this driver.
        /// </summary>
        private const DeviceType SUPPORTED_DEVICE = DeviceType.Pro;

        private readonly IDeviceTypeA Device;

        /// <summary>
        /// Throws instead of returning a status, so a constructed Pro never holds a null device or
        /// one of another type.
        /// </summary>
        internal Pro(IDeviceTypeA device)
        {
            if (device == null)
            {
                throw new ArgumentNullException(LOG_PREFIX + "Device is null");
            }

            if (device.Type != SUPPORTED_DEVICE)
            {
                throw new NotSupportedException(LOG_PREFIX + "Only supports " + DeviceTypeExtensions.GetFullName(SUPPORTED_DEVICE) + " devices");
            }
            
            this.Device = device;
        }

        public async override Task<DeviceStatus> ConnectAsync()
        {
            if (Device == null)
            {
                return DeviceStatus.ErrorInternal;
            }

            // Handlers are attached before the connect call, so state, battery and power changes
            // raised while connecting already reach the driver. OnInternalStateChanged detaches
            // them on disconnect, which keeps a later reconnect from attaching them twice.
            Device.InternalStateChanged += OnInternalStateChanged;
            Device.InternalBatteryStateChanged += OnInternalBatteryStateChanged;
            Device.InternalExtPowerStateChanged += OnInternalExtPowerStateChanged;

            // A failed connect returns the device's own status unchanged and skips both the LED
            // test and OnConnected.
            DeviceStatus ret = await Device.ConnectAsync();
            if (ret != DeviceStatus.Success)
            {
                return ret;
            }

            // Ensure LED unit functions as expected
            await LedTestAsync();

            // The LED test result is not checked, so a failed test still leads to OnConnected and
            // Success.
            OnConnected();
            return DeviceStatus.Success;
        }

        /// <summary>
        /// Detaches the three handlers added in ConnectAsync before forwarding to the base handler,
        /// so they do not stay attached after the connection ends.
        /// </summary>
        public override void OnInternalStateChanged(object sender, InternalStateChangeEventArgs args)
        {
            if (args.NewState == DeviceState.Disconnected)
            {
                if (Device != null)
                {
                    Device.InternalStateChanged -= OnInternalStateChanged;
                    Device.InternalBatteryStateChanged -= OnInternalBatteryStateChanged;
                    Device.InternalExtPowerStateChanged -= OnInternalExtPowerStateChanged;
                }
            }

            base.OnInternalStateChanged(sender, args);
        }

        public override void Disconnect(DeviceStatus status)
        {
            Device?.Disconnect(status);
        }

        /// <summary>
        /// Without a device these report Disconnected, Unknown, empty strings and empty versions
        /// instead of throwing.
        /// </summary>
        public override DeviceState State
        { get => Device?.State ?? DeviceState.Disconnected; }
        public override DeviceType Type
        { get => Device?.Type ?? DeviceType.Unknown; }
        public override string Note
        { get => Device?.Note ?? String.Empty; }

        public override string SerialNumber
        { get => Device?.SerialNumber ?? String.Empty; }

        public override DeviceVersion FirmwareVersion
        { get => Device?.FirmwareVersion ?? new DeviceVersion(String.Empty); }

        public override DeviceVersion HardwareVersion
        { get => Device?.HardwareVersion ?? new DeviceVersion(String.Empty); }

        public override DeviceVersion SoftwareVersion
        { get => Device?.SoftwareVersion ?? new DeviceVersion(String.Empty); }

        public override int? BatteryLevel
        {
            // Rounds the raw level to the nearest ten using Math.Round's default
            // round-half-to-even rule. For example, 67 gives 70, 65 gives 60 because 6.5 rounds to
            // 6, and 75 gives 80. A missing level stays null.
            get => Device?.BatteryLevel.HasValue == true ? (int?)((int)Math.Round(Device.BatteryLevel.Value / 10d) * 10) : null;
        }

        /// <summary>
        /// True when the rounded battery level exceeds BATTERY_LEVEL_LOW or external power is
        /// present. A null level counts as 0, so an unknown battery relies on external power alone.
        /// </summary>
        public override bool PowerState
        { get => BatteryLevel.GetValueOrDefault() > BATTERY_LEVEL_LOW || ExtPowerState; }

        public override bool ExtPowerState
        { get => Device?.ExtPowerState == true; }

        /// <summary>
        /// Requires Idle state and enough power, then lights the LED at 5000K for LED_TEST_MS and
        /// switches it off. The result is Success only if both LED commands report true.
        /// </summary>
        public async override Task<DeviceResult> LedTestAsync()
        {
            if (State != DeviceState.Idle)
            {
                return new DeviceResult(CommandStatus.ErrorNotReady);
            }

            if (!PowerState)
            {
                return new DeviceResult(CommandStatus.ErrorLowPower);
            }

            bool on = await Device?.SetLedAsync(IDeviceTypeAConst.LED_VALUE_ON_5000K);
            await Task.Delay(IDeviceTypeAConst.LED_TEST_MS);
            bool off = await Device?.SetLedAsync(IDeviceTypeAConst.LED_VALUE_OFF);

            return new DeviceResult(on && off ? CommandStatus.Success : CommandStatus.ErrorInternal);
        }

        public override IEnumerable<ScanMode> SupportedModes
        { get => new List<ScanMode>() { ScanMode.M2 }; }

        public override IEnumerable<ReferenceWhite> SupportedReferences
        { get => MeasurementData.Pro.SUPPORTED_REFERENCES; }

        /// <summary>
        /// Checks run in this order: Idle state, power, presence of D50_2 calibration coefficients,
        /// a non-empty mode list, then support for each distinct mode. The first failure decides
        /// the returned status, and the hardware is not touched before all checks pass.
        /// </summary>
        public async override Task<DeviceResult> MeasureAsync(params ScanMode[] modes)
        {
            CalibrationCoefficients cCoeff = default;

            if (State != DeviceState.Idle)
            {
                return new DeviceResult(CommandStatus.ErrorNotReady);
            }

            if (!PowerState)
            {
                return new DeviceResult(CommandStatus.ErrorLowPower);
            }

            if (Device?.CoefficientMap.TryGetValue(ReferenceWhite.D50_2, out cCoeff) != true)
            {
                return new DeviceResult(CommandStatus.ErrorInternal);
            }

            if (modes.Length == 0)
            {
                return new DeviceResult(CommandStatus.ErrorInvalidArgument);
            }

            foreach (ScanMode mode in modes.Distinct())
            {
                if (!this.IsModeSupported(mode))
                {
                    return new DeviceResult(CommandStatus.ErrorNotSupported);
                }
            }

            // The LED is switched off first so that this scan sees only ambient light. Every
            // failed hardware step below disconnects the device with ErrorInternal before
            // returning ErrorInternal.
            if (await Device?.SetLedAsync(IDeviceTypeAConst.LED_VALUE_OFF) != true)
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return new DeviceResult(CommandStatus.ErrorInternal);
            }

            int[] ambientRaw = await Device?.RequestScanAsync();
            if (ambientRaw == null || ambientRaw.Length == 0)
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return new DeviceResult(CommandStatus.ErrorInternal);
            }

            // Ambient light is only recorded here; the measurement continues, and the finding is
            // folded into the status byte below.
            bool ambientLightDetected = IDeviceTypeAConst.IsAmbientLightDetected(ambientRaw);

            if (await Device?.SetLedAsync(IDeviceTypeAConst.LED_VALUE_ON_5000K) != true)
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return new DeviceResult(CommandStatus.ErrorInternal);
            }

            // Waits LED_WARMUP_MS after switching the LED on before taking the lit scan.
            await Task.Delay(IDeviceTypeAConst.LED_WARMUP_MS);

            int[] rawA = await Device?.RequestScanAsync();
            if (rawA == null || rawA.Length == 0)
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return new DeviceResult(CommandStatus.ErrorInternal);
            }

            // The LED must be switched off again after the lit scan; if that command fails, the
            // scan is discarded.
            if (await Device?.SetLedAsync(IDeviceTypeAConst.LED_VALUE_OFF) != true)
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return new DeviceResult(CommandStatus.ErrorInternal);
            }

            // Builds the status byte by OR-ing flags: either scan-completed alone, or
            // scan-completed plus ambient-light-detected. GetCommandStatus and IsScanCompleted
            // then read this combined byte.
            byte? apiCode = IDeviceTypeBConst.STATUS_SCAN_COMPLETED;
            if (ambientLightDetected)
            {
                apiCode |= IDeviceTypeBConst.STATUS_AMBIENT_LIGHT_DETECTED;
            }

            MeasurementData.Pro measurementData = CalibrateData(apiCode.GetValueOrDefault(), rawA, cCoeff);
            CommandStatus status = IDeviceTypeBConst.GetCommandStatus(apiCode);
            // The calibrated M2 data is attached only when the byte reports a completed scan;
            // otherwise the result carries the status alone.
            return !(IDeviceTypeBConst.IsScanCompleted(apiCode)) ?
                                                new DeviceResult(status)
                                                :
                                                new DeviceResult
                                                (
                                                    status,
                                                    new Dictionary<ScanMode, IMeasurementData>() { { ScanMode.M2, measurementData } }
                                                );
        }

        /// <summary>
        /// Applies the D50_2 calibration coefficients to the lit scan. A null or empty result is
        /// replaced by ERROR_ARRAY, so a failed calibration still yields a MeasurementData.Pro.
        /// </summary>
        private static MeasurementData.Pro CalibrateData(byte status, int[] raw, CalibrationCoefficients Coeffs)
        {
            double[] val = Coeffs.ApplyToRaw(raw);
            if (val == null || val.Length == 0)
            {
                val = CalibrationCoefficients.ERROR_ARRAY;
            }

            return new MeasurementData.Pro(status, val, DeviceType.Pro);
        }
    }
}
