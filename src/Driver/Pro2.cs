/*
 * Drives a Pro2 device through the IDriver contract by wrapping one IDeviceTypeA instance. It uses
 * the same connect, event and property scheme as the Pro driver, but with two light sources and
 * temperature compensation. MeasureAsync validates state, power and modes in CheckStatus and
 * gathers temperature and calibration coefficients for D50_2 and D65_10. It then takes a dark scan
 * in MeasureAmbient and two lit scans, 5000K then 6500K, in MeasureRaw. CalibrateData optionally
 * temperature-compensates the pair of scans using field and factory temperatures before
 * calibrating them; the compensation switch is an in-memory flag that defaults to on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using NordeLix.Driver.Pro2Extensions;

namespace NordeLix.Driver
{
    internal class Pro2 : IDriver
    {
        private const string LOG_PREFIX = "DriverPro2/";

        private const DeviceType SUPPORTED_DEVICE = DeviceType.Pro2;

        private readonly IDeviceTypeA Device;

        /// <summary>
        /// Held only by this driver instance; it starts true and is not written to the device.
        /// </summary>
        private bool _TemperatureCompensationEnabled = true;

        /// <summary>
        /// Throws instead of returning a status, so a constructed Pro2 never holds a null device or
        /// one of another type.
        /// </summary>
        internal Pro2(IDeviceTypeA device)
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

        /// <summary>
        /// Shared precondition check that returns the first failing status, checked in this order:
        /// missing device, not Idle, low power, empty mode list, then any unsupported mode.
        /// Duplicate modes are checked only once via Distinct.
        /// </summary>
        private CommandStatus CheckStatus(params ScanMode[] modes)
        {
            if (Device == null)
            {
                return CommandStatus.ErrorInternal;
            }

            if (State != DeviceState.Idle)
            {
                return CommandStatus.ErrorNotReady;
            }

            if (!PowerState)
            {
                return CommandStatus.ErrorLowPower;
            }

            if (modes.Length == 0)
            {
                return CommandStatus.ErrorInvalidArgument;
            }

            foreach (ScanMode mode in modes.Distinct())
            {
                if (!this.IsModeSupported(mode))
                {
                    return CommandStatus.ErrorNotSupported;
                }
            }

            return CommandStatus.Success;
        }

        /// <summary>
        /// Switches the LED off and takes one scan. Light seen with the LED off maps to
        /// ErrorAmbientLight, which MeasureAsync treats as a flag rather than a stop. LED or scan
        /// failures disconnect the device and return ErrorInternal.
        /// </summary>
        private async Task<CommandStatus> MeasureAmbient()
        {
            if (await Device?.SetLedAsync(IDeviceTypeAConst.LED_VALUE_OFF) != true)
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return CommandStatus.ErrorInternal;
            }

            int[] ambientRaw = await Device?.RequestScanAsync();
            if (ambientRaw == null || ambientRaw.Length == 0)
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return CommandStatus.ErrorInternal;
            }

            return IDeviceTypeAConst.IsAmbientLightDetected(ambientRaw) ? CommandStatus.ErrorAmbientLight : CommandStatus.Success;
        }

        /// <summary>
        /// Returns the 5000K scan as Item1 and the 6500K scan as Item2, each taken LED_WARMUP_MS
        /// after its LED change, and ends with the LED off. Any failed LED command or empty scan
        /// disconnects the device with ErrorInternal and returns null, which MeasureAsync turns
        /// into ErrorInternal.
        /// </summary>
        private async Task<Tuple<int[], int[]>> MeasureRaw()
        {
            if (await Device?.SetLedAsync(IDeviceTypeAConst.LED_VALUE_ON_5000K) != true)
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return null;
            }

            await Task.Delay(IDeviceTypeAConst.LED_WARMUP_MS);

            int[] rawA = await Device?.RequestScanAsync();
            if (rawA == null || rawA.Length == 0)
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return null;
            }

            if (await Device?.SetLedAsync(IDeviceTypeAConst.LED_VALUE_ON_6500K) != true)
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return null;
            }

            await Task.Delay(IDeviceTypeAConst.LED_WARMUP_MS);

            int[] rawB = await Device?.RequestScanAsync();
            if (rawB == null || rawB.Length == 0)
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return null;
            }

            if (await Device?.SetLedAsync(IDeviceTypeAConst.LED_VALUE_OFF) != true)
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return null;
            }

            return new Tuple<int[], int[]>(rawA, rawB);
        }

        public async override Task<DeviceStatus> ConnectAsync()
        {
            if (Device == null)
            {
                return DeviceStatus.ErrorInternal;
            }

            // Follows the same sequence as the Pro driver: subscribe, connect, run an LED test
            // whose result is not checked, then call OnConnected.
            Device.InternalStateChanged += OnInternalStateChanged;
            Device.InternalBatteryStateChanged += OnInternalBatteryStateChanged;
            Device.InternalExtPowerStateChanged += OnInternalExtPowerStateChanged;

            DeviceStatus ret = await Device.ConnectAsync();
            if (ret != DeviceStatus.Success)
            {
                return ret;
            }

            // Ensure LED unit functions as expected
            await LedTestAsync();

            OnConnected();
            return DeviceStatus.Success;
        }

        /// <summary>
        /// Unsubscribes the handlers added in ConnectAsync once the device reports Disconnected, so
        /// a reconnect does not attach them a second time, then forwards to the base handler.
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

        /// <summary>
        /// Taken from the device's battery queue as reported, without the rounding to tens that the
        /// Pro driver applies.
        /// </summary>
        public override int? BatteryLevel
        { get => Device?.BatteryQueue?.GetBatteryState(); }

        /// <summary>
        /// True when the battery level exceeds BATTERY_LEVEL_LOW or external power is present; a
        /// null level counts as 0.
        /// </summary>
        public override bool PowerState
        { get => BatteryLevel.GetValueOrDefault() > BATTERY_LEVEL_LOW || ExtPowerState; }

        public override bool ExtPowerState
        { get => Device?.ExtPowerState == true; }

        /// <summary>
        /// With no device these return 0 rather than null, because the ?? fallback applies to the
        /// nullable result.
        /// </summary>
        public override float? ScanTemperature
        { get => Device?.FieldTemperature ?? 0; }

        public override float? ReferenceTemperature
        { get => Device?.FactoryTemperature ?? 0; }

        public override bool SupportsTemperatureCompensation
        { get => true; }

        public override bool TemperatureCompensationEnabled
        { get => _TemperatureCompensationEnabled; }

        /// <summary>
        /// Completes synchronously and always reports Success. The flag is read when MeasureAsync
        /// builds the calibrated data.
        /// </summary>
        public override Task<DeviceResult> SetTemperatureCompensationEnabledAsync(bool enabled)
        {
            _TemperatureCompensationEnabled = enabled;

            return Task.FromResult(new DeviceResult(CommandStatus.Success));
        }

        /// <summary>
        /// Cycles the LED through 5000K and 6500K for 250 ms each, then switches it off. The result
        /// is Success only if all three commands report true.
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

            bool first = await Device?.SetLedAsync(IDeviceTypeAConst.LED_VALUE_ON_5000K);
            await Task.Delay(250);
            bool second = await Device?.SetLedAsync(IDeviceTypeAConst.LED_VALUE_ON_6500K);
            await Task.Delay(250);
            bool off = await Device?.SetLedAsync(IDeviceTypeAConst.LED_VALUE_OFF);

            return new DeviceResult(first && second && off ? CommandStatus.Success : CommandStatus.ErrorInternal);
        }

        public override IEnumerable<ScanMode> SupportedModes
        { get => new List<ScanMode>() { ScanMode.M2 }; }

        public override IEnumerable<ReferenceWhite> SupportedReferences
        { get => MeasurementData.QC.SUPPORTED_REFERENCES; }

        /// <summary>
        /// After CheckStatus, both D50_2 and D65_10 temperature and calibration coefficients must
        /// be present; otherwise ErrorInternal is returned before any scan. Item1 of each pair
        /// holds D50_2 and Item2 holds D65_10, in the same positions as the 5000K and 6500K scans.
        /// </summary>
        public async override Task<DeviceResult> MeasureAsync(params ScanMode[] modes)
        {
            CommandStatus status = CheckStatus(modes);
            if (status != CommandStatus.Success)
            {
                return new DeviceResult(status);
            }

            TemperatureCoefficients? tCoeffA = Device?.GetTemperatureCoefficients(ReferenceWhite.D50_2);
            TemperatureCoefficients? tCoeffB = Device?.GetTemperatureCoefficients(ReferenceWhite.D65_10);
            if (tCoeffA == null || tCoeffB == null)
            {
                return new DeviceResult(CommandStatus.ErrorInternal);
            }

            // The casts unwrap the nullable structs, which the null check above guarantees hold
            // values.
            var tCoeff = new Tuple<TemperatureCoefficients, TemperatureCoefficients>((TemperatureCoefficients)tCoeffA, (TemperatureCoefficients)tCoeffB);

            CalibrationCoefficients cCoeffA = default, cCoeffB = default;
            if (Device?.CoefficientMap.TryGetValue(ReferenceWhite.D50_2, out cCoeffA) != true)
            {
                return new DeviceResult(CommandStatus.ErrorInternal);
            }
            if (Device?.CoefficientMap.TryGetValue(ReferenceWhite.D65_10, out cCoeffB) != true)
            {
                return new DeviceResult(CommandStatus.ErrorInternal);
            }

            var cCoeff = new Tuple<CalibrationCoefficients, CalibrationCoefficients>(cCoeffA, cCoeffB);

            // Success and ErrorAmbientLight both go on to the lit scans. Any other status, such as
            // ErrorInternal from a failed dark scan, is returned directly.
            CommandStatus ambientStatus = await MeasureAmbient();

            switch (ambientStatus)
            {
                case CommandStatus.Success:
                case CommandStatus.ErrorAmbientLight:
                    Tuple<int[], int[]> raw = await MeasureRaw();
                    if (raw == null)
                    {
                        return new DeviceResult(CommandStatus.ErrorInternal);
                    }

                    // Item1 is the field temperature, also exposed as ScanTemperature, and Item2
                    // the factory temperature. With a missing device each falls back to
                    // short.MinValue, which is -32768.
                    var rawTemperatures = new Tuple<int, int>(Device?.FieldTemperature ?? short.MinValue,
                                                              Device?.FactoryTemperature ?? short.MinValue);

                    // Ambient light becomes an extra flag OR-ed into the scan-completed byte, and
                    // GetCommandStatus derives the final status from the combined byte. The scan
                    // data is therefore still attached when ambient light was seen, provided
                    // IsScanCompleted accepts the byte.
                    byte? apiCode = IDeviceTypeBConst.STATUS_SCAN_COMPLETED;
                    if (ambientStatus == CommandStatus.ErrorAmbientLight)
                    {
                        apiCode |= IDeviceTypeBConst.STATUS_AMBIENT_LIGHT_DETECTED;
                    }

                    status = IDeviceTypeBConst.GetCommandStatus(apiCode);
                    return !IDeviceTypeBConst.IsScanCompleted(apiCode) ? new DeviceResult(status) : new DeviceResult(status, new Dictionary<ScanMode, IMeasurementData>()
                    {
                        {
                            ScanMode.M2, CalibrateData(apiCode.GetValueOrDefault(), raw, TemperatureCompensationEnabled, rawTemperatures, tCoeff, cCoeff)
                        }
                    });
                default:
                    return new DeviceResult(ambientStatus);
            }
        }

        /// <summary>
        /// When enabled, temperature compensation runs first on the raw pair, using field then
        /// factory temperature and the paired temperature coefficients; calibration is applied
        /// afterwards in either case. MeasurementData.Pro2 receives the factory temperature before
        /// the field temperature, the reverse of the tuple's order, plus the flag recording whether
        /// compensation was used.
        /// </summary>
        private static MeasurementData.Pro2 CalibrateData
        (
            byte status,
            Tuple<int[], int[]> raw,
            bool tCompEnabled,
            Tuple<int, int> temperatures,
            Tuple<TemperatureCoefficients, TemperatureCoefficients> tCoeff,
            Tuple<CalibrationCoefficients, CalibrationCoefficients> cCoeff
        )
        {
            var val = (tCompEnabled ? raw.ApplyTemperatureCompensation(temperatures.Item1, temperatures.Item2, tCoeff) : raw)
                         .ApplyCalibration(cCoeff);

            return new MeasurementData.Pro2(status, val.Item1, val.Item2, temperatures.Item2, temperatures.Item1, tCompEnabled);
        }
    }
}
