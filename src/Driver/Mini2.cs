/*
 * Drives a Mini2-type device the same way as the Mini driver for status, connection and the LED
 * blink, and adds temperature compensation and a second calibration set. MeasureAsync validates
 * the device and modes through CheckStatus and requires temperature coefficients plus the D50_2
 * and D65_10 sets. It then runs MeasureAmbient with the LED off and MeasureRaw with the LED on,
 * and a failing hardware step disconnects the device with ErrorInternal. The raw scan is
 * optionally compensated with the field and factory temperatures read from the device, then
 * calibrated against both references into one M2 result. The compensation switch lives only in
 * this driver and defaults to on.
 */
using NordeLix.Driver.Mini2Extensions;
using NordeLix.Driver.Pro2Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NordeLix.Driver
{
    /// <summary>
    /// Driver for the Welrevan Mini 2 spectrophotometer
    /// </summary>
    class Mini2 : IDriver
    {
        const string LOG_PREFIX = "DriverMini2/";
        const NordeLix.DeviceType SUPPORTED_DEVICE = NordeLix.DeviceType.Mini2;

        readonly IDeviceTypeA Device;
        /// <summary>
        /// Read by MeasureAsync at calibration time and changed only through
        /// SetTemperatureCompensationEnabledAsync.
        /// </summary>
        bool _TemperatureCompensationEnabled = true;

        internal Mini2(IDeviceTypeA device) : base()
        {
            // Like the Mini driver, accepts only a non-null device whose Type is Mini2.
            if (device == null)
                throw new ArgumentNullException($"DriverMini2/Device is null");

            if (device.Type != SUPPORTED_DEVICE)
                throw new NotSupportedException($"DriverMini2/Only supports {SUPPORTED_DEVICE.GetFullName()} devices");

            Device = device;
        }

        /// <summary>
        /// The first failing check decides the result; for example a busy device called with no
        /// modes gives ErrorNotReady, not ErrorInvalidArgument.
        /// </summary>
        private CommandStatus CheckStatus(params ScanMode[] modes)
        {
            if (Device == null)
                return CommandStatus.ErrorInternal;
            if (State != DeviceState.Idle)
                return CommandStatus.ErrorNotReady;
            if (!PowerState)
                return CommandStatus.ErrorLowPower;

            if (modes.Length == 0)
                return CommandStatus.ErrorInvalidArgument;

            foreach (var mode in modes.Distinct())
            {
                if (!this.IsModeSupported(mode))
                    return CommandStatus.ErrorNotSupported;
            }

            return CommandStatus.Success;
        }
        /// <summary>
        /// Ambient light is reported as ErrorAmbientLight rather than treated as a failure; only
        /// failures to set the LED or read a scan disconnect the device.
        /// </summary>
        private async Task<CommandStatus> MeasureAmbient()
        {
            if (!await (Device?.SetLedAsync(byte.MinValue)))
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return CommandStatus.ErrorInternal;
            }
            var ambient = await (Device?.RequestScanAsync());
            if (ambient == null || ambient.Length == 0)
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return CommandStatus.ErrorInternal;
            }
            if (IDeviceTypeAConst.IsAmbientLightDetected(ambient))
                return CommandStatus.ErrorAmbientLight;
            return CommandStatus.Success;
        }
        /// <summary>
        /// Every failure disconnects the device and returns an empty array, which is the only
        /// failure signal MeasureAsync checks for.
        /// </summary>
        private async Task<int[]> MeasureRaw()
        {
            if (!await (Device?.SetLedAsync(byte.MaxValue)))
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return Array.Empty<int>();
            }
            await Task.Delay(IDeviceTypeAConst.LED_WARMUP_MS);
            var raw = await (Device?.RequestScanAsync());
            if (raw == null || raw.Length == 0)
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return Array.Empty<int>();
            }
            if (!await (Device?.SetLedAsync(byte.MinValue)))
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return Array.Empty<int>();
            }
            return raw;
        }

        #region Status properties
        public override DeviceState State => Device?.State ?? DeviceState.Disconnected;
        public override DeviceType Type => Device?.Type ?? DeviceType.Unknown;
        public override string Note => Device?.Note ?? string.Empty;
        public override string SerialNumber => Device?.SerialNumber ?? string.Empty;
        public override DeviceVersion FirmwareVersion => Device?.FirmwareVersion ?? new DeviceVersion(string.Empty);
        public override DeviceVersion HardwareVersion => Device?.HardwareVersion ?? new DeviceVersion(string.Empty);
        public override DeviceVersion SoftwareVersion => Device?.SoftwareVersion ?? new DeviceVersion(string.Empty);
        public override int? BatteryLevel => Device?.BatteryQueue?.GetBatteryState();
        public override bool PowerState => BatteryLevel != null ? BatteryLevel > BATTERY_LEVEL_LOW : true;
        public override bool ExtPowerState => Device?.ExtPowerState ?? false;
        /// <summary>
        /// Both temperatures read as 0 rather than null when there is no device.
        /// </summary>
        public override float? ScanTemperature => Device?.FieldTemperature ?? 0;
        public override float? ReferenceTemperature => Device?.FactoryTemperature ?? 0;
        #endregion

        #region Temperature compensation
        public override bool SupportsTemperatureCompensation => true;
        public override bool TemperatureCompensationEnabled => _TemperatureCompensationEnabled;
        /// <summary>
        /// Completes synchronously with Success, sends nothing to the device and ignores the device
        /// state; only later MeasureAsync calls see the new value.
        /// </summary>
        public override Task<DeviceResult> SetTemperatureCompensationEnabledAsync(bool enabled)
        {
            _TemperatureCompensationEnabled = enabled;
            return Task.FromResult(new DeviceResult(CommandStatus.Success));
        }
        #endregion

        #region Connect / disconnect
        public override async Task<DeviceStatus> ConnectAsync()
        {
            if (Device == null)
                return DeviceStatus.ErrorInternal;

            // Handlers are attached before the connection is awaited and stay attached if it
            // fails.
            Device.InternalStateChanged += OnInternalStateChanged;
            Device.InternalBatteryStateChanged += OnInternalBatteryStateChanged;
            Device.InternalExtPowerStateChanged += OnInternalExtPowerStateChanged;

            var connectStatus = await Device.ConnectAsync();
            if (connectStatus != DeviceStatus.Success)
                return connectStatus;
            
            // The blink's result is ignored, so connection success does not depend on it.
            await LedTestAsync();
            OnConnected();

            return DeviceStatus.Success;
        }
        public override void OnInternalStateChanged(object sender, InternalStateChangeEventArgs args)
        {
            // Detaches the device's handlers only on Disconnected, then always forwards to base
            // handling.
            if(args.NewState == DeviceState.Disconnected && Device != null)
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
        /// Needs the Idle state and enough power; the LED goes full on, stays on for LED_TEST_MS,
        /// then off, and both set calls must succeed.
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
            => MeasurementData.QC.SUPPORTED_REFERENCES;
        public override async Task<DeviceResult> MeasureAsync(params ScanMode[] modes)
        {
            CommandStatus messageStatus = CheckStatus(modes);
            if (messageStatus != CommandStatus.Success)
                return new DeviceResult(messageStatus);

            // Temperature coefficients and both calibration sets (D50_2 and D65_10) must exist before
            // the LED is touched, so missing calibration data fails without using the device.
            var tCoeffD50 = Device?.GetTemperatureCoefficients(ReferenceWhite.D50_2);
            if (tCoeffD50 == null)
                return new DeviceResult(CommandStatus.ErrorInternal);
            if (!Device.CoefficientMap.TryGetValue(ReferenceWhite.D50_2, out var cCoeffD50))
                return new DeviceResult(CommandStatus.ErrorInternal);
            if (!Device.CoefficientMap.TryGetValue(ReferenceWhite.D65_10, out var cCoeffD65))
                return new DeviceResult(CommandStatus.ErrorInternal);

            // The order matters: Item1 (D50_2) becomes the first calibrated array and Item2
            // (D65_10) the second in MeasurementData.Mini2.
            var cCoeff = new Tuple<CalibrationCoefficients, CalibrationCoefficients>(cCoeffD50, cCoeffD65);

            var ambientStatus = await MeasureAmbient();
            // Both Success and ErrorAmbientLight go on to the lit scan; any other status,
            // including ErrorInternal after MeasureAmbient has disconnected the device, is
            // returned as is.
            switch (ambientStatus)
            {
                case CommandStatus.Success:
                case CommandStatus.ErrorAmbientLight:
                    {
                        var raw = await MeasureRaw();
                        if (raw == null || raw.Length == 0)
                            return new DeviceResult(CommandStatus.ErrorInternal);

                        // Item1 is the field temperature and Item2 the factory temperature;
                        // short.MinValue stands in for either one when there is no device.
                        var temp = new Tuple<int, int>(Device?.FieldTemperature ?? short.MinValue, Device?.FactoryTemperature ?? short.MinValue);
                        // The byte always has a value here, so GetValueOrDefault below passes the
                        // same bits.
                        byte? status = IDeviceTypeBConst.STATUS_SCAN_COMPLETED;
                        if (ambientStatus == CommandStatus.ErrorAmbientLight)
                            status |= IDeviceTypeBConst.STATUS_AMBIENT_LIGHT_DETECTED;

                        var commandStatus = IDeviceTypeBConst.GetCommandStatus(status);
                        if (!IDeviceTypeBConst.IsScanCompleted(status))
                            return new DeviceResult(commandStatus);

                        // Unlike the Mini driver, calibration runs only after the completion
                        // check. The NONE fallback is not reached because a null tCoeffD50 has
                        // already returned.
                        var measurement = CalibrateData(status.GetValueOrDefault(), raw, TemperatureCompensationEnabled, temp, tCoeffD50.GetValueOrDefault(TemperatureCoefficients.NONE), cCoeff);

                        return new DeviceResult(
                            commandStatus,
                            new Dictionary<ScanMode, IMeasurementData>()
                            {
                                { ScanMode.M2, measurement }
                            });
                    }
                default:
                    return new DeviceResult(ambientStatus);
            }
        }
        /// <summary>
        /// Compensation is applied to the raw scan first when enabled, then the same compensated
        /// data is calibrated twice: once with the D50_2 set and once with the D65_10 set.
        /// </summary>
        private static MeasurementData.Mini2 CalibrateData(byte status, int[] raw, bool tCompEnabled, Tuple<int, int> temperatures, TemperatureCoefficients tCoeff, Tuple<CalibrationCoefficients, CalibrationCoefficients> cCoeff)
        {
            // With compensation off, the raw scan is calibrated unchanged; with it on, the field
            // (Item1) and factory (Item2) temperatures are passed in that order.
            var comp = tCompEnabled ? raw.ApplyTemperatureCompensation(temperatures.Item1, temperatures.Item2, tCoeff) : raw;

            var calRef1 = cCoeff.Item1.ApplyToRaw(comp);
            var calRef2 = cCoeff.Item2.ApplyToRaw(comp);
            // An empty result is replaced by the error array, as Mini and Pro do.
            if (calRef1.Length == 0)
                calRef1 = CalibrationCoefficients.ERROR_ARRAY;
            if (calRef2.Length == 0)
                calRef2 = CalibrationCoefficients.ERROR_ARRAY;

            // The measurement takes the factory temperature before the field temperature, the
            // reverse of the tuple order, and records whether compensation was applied.
            return new MeasurementData.Mini2(status, calRef1, calRef2, temperatures.Item2, temperatures.Item1, tCompEnabled);
        }
        #endregion
    }
}
