/*
 * Drives a Spectro2 device through an IDeviceTypeB link, keeping its statistics and option flags
 * in fields that ConnectAsync fills by reading device parameters once the link is up. Option
 * setters write one parameter and, on success, pass that same parameter through HandleParamValue,
 * so the cached flag matches the device without reading it back. MeasureAsync checks state and
 * modes, then runs either one legacy scan per mode or one scan followed by a spectral read per
 * mode, and updates the cached scan temperature and scan count. RunFieldCalibrationAsync chains
 * tile calibration, two M1 scans with the tile correction off and then on, and a colour-difference
 * check. Each of its exits restores the feedback options and writes the calibration timestamp
 * through OnFieldCalibrationExitAsync.
 */
using NordeLix.Driver.Spectro2Extensions;

namespace NordeLix.Driver
{
    internal class Spectro2 : IDriver
    {
        private const string LOG_PREFIX = "DriverSpectro2/";
        private const DeviceType SUPPORTED_DEVICE = DeviceType.Spectro2;

        /// <summary>
        /// Default upper bound for the CIEDE2000 difference between the uncorrected and corrected
        /// M1 scans in RunFieldCalibrationAsync; FieldCalibrationMaxDelta starts at this value and
        /// can be overridden.
        /// </summary>
        private const double DEFAULT_TILE_MAX_DELTA_E = 5;
        /// <summary>
        /// Seven days in milliseconds: 7 × 24 × 60 × 60 × 1000 = 604,800,000. The long suffix keeps
        /// the product in 64-bit arithmetic.
        /// </summary>
        private const long FIELD_CALIBRATION_INTERVAL_MS = 7 * 24 * 60 * 60 * 1000L;
        /// <summary>
        /// Largest allowed gap between the scan temperature and the reference temperature before
        /// FieldCalibrationDueTemperature reports that calibration is due.
        /// </summary>
        private const float FIELD_CALIBRATION_TEMPERATURE_DELTA = 10;

        private readonly IDeviceTypeB Device;

        /// <summary>
        /// Holds the TScan of the most recent measurement taken through MeasureAsync. It stays null
        /// until the first scan, and until then ScanTemperature falls back to ReferenceTemperature.
        /// </summary>
        private float? _ScanTemperature = null;
        /// <summary>
        /// Raw device value, scaled by TEMPERATURE_SCALE_EXT in ReferenceTemperature. It is
        /// refreshed by ReadStatsAsync, both at connect and after every calibration time write.
        /// </summary>
        private short? _FieldTemperature = null;
        /// <summary>
        /// Millisecond timestamp of the last field calibration, compared against CurrentTimeMillis.
        /// Zero is written on failure or invalidation, which makes FieldCalibrationDueTime report
        /// due.
        /// </summary>
        private ulong? _FieldCalibrationTicks = null;

        /// <summary>
        /// Starts from the lifetime counter read at connect and is then increased locally once per
        /// MeasureAsync call that passes its argument checks.
        /// </summary>
        private uint _ScanCount = 0;

        private double _FieldCalibrationMaxDelta = DEFAULT_TILE_MAX_DELTA_E;
        /// <summary>
        /// The cached option flags below are null until ReadOptionsAsync or a successful setter
        /// fills them, and their public getters report false while they are null.
        /// </summary>
        private bool? _FieldCalibrationEnabled = null;

        private bool? _TemperatureCompensationEnabled = null;

        private bool? _HapticFeedbackEnabled = null;
        private bool? _RgbFeedbackEnabled = null;

        internal Spectro2(IDeviceTypeB device)
        {
            // Both checks run before Device is assigned, so an instance only ever wraps a non-null
            // device whose type matched Spectro2 at construction.
            if (device == null)
            {
                throw new ArgumentNullException($"{LOG_PREFIX}Device is null");
            }
            if (device.Type != DeviceType.Spectro2)
            {
                throw new NotSupportedException($"{LOG_PREFIX}Only supports {DeviceType.Spectro2.GetFullName()} devices");
            }

            Device = device;
        }

        /// <summary>
        /// Shared by all four option setters. It refuses unless the device is Idle; a null reply
        /// from SetParameterAsync maps to ErrorTimeout and a false reply maps to ErrorInternal.
        /// </summary>
        private async Task<DeviceResult> SetDeviceOptionBoolean(bool enabled, ushort key)
        {
            if (State != DeviceState.Idle)
            {
                return new DeviceResult(CommandStatus.ErrorNotReady);
            }

            var param = new DeviceParameter(key, 0, DataUtils.AsByteArray(enabled));
            bool? paramRet = await Device?.SetParameterAsync(param);
            if (!paramRet.HasValue)
            {
                return new DeviceResult(CommandStatus.ErrorTimeout);
            }
            else if (paramRet == false)
            {
                return new DeviceResult(CommandStatus.ErrorInternal);
            }

            // Updates the cached flag from the value just written, so the matching getter reflects
            // the change without a device read.
            HandleParamValue(param);
            return new DeviceResult(CommandStatus.Success);
        }

        /// <summary>
        /// Reads the keys one at a time, in order. A key that returns null is skipped and the loop
        /// goes on, so a single failure leaves the other cached fields updated while the method
        /// still returns false. An empty list returns true.
        /// </summary>
        private async Task<bool> ReadParamsAsync(List<ushort> keys)
        {
            int readCount = 0;
            foreach (var key in keys)
            {
                var param = await Device?.GetParameterAsync(key);
                if (param != null)
                {
                    HandleParamValue(param);
                    readCount++;
                }
            }
            return readCount == keys.Count;
        }

        private async Task<bool> ReadStatsAsync()
        {
            var keys = new List<ushort>
            {
                DeviceParameter.Consts.SCAN_COUNT_LIFETIME_KEY,
                DeviceParameter.Consts.FIELD_TEMPERATURE_SPECTRO_KEY,
                DeviceParameter.Consts.FIELD_TICKS_KEY,
            };
            // A false result here makes ConnectAsync disconnect. WriteCalibrationTimeAsync calls
            // this too but ignores the result.
            return await ReadParamsAsync(keys);
        }

        private async Task<bool> ReadOptionsAsync()
        {
            var keys = new List<ushort>
            {
                DeviceParameter.Consts.SCAN_OPTION_WHITE_TILE_KEY,
                DeviceParameter.Consts.SCAN_OPTION_TEMP_COMP_MODE_KEY,
                DeviceParameter.Consts.HAPTIC_ENABLED_KEY,
                DeviceParameter.Consts.RGB_ENABLED_KEY,
            };
            return await ReadParamsAsync(keys);
        }

        /// <summary>
        /// Routes a parameter to the matching cache field by key. An unrecognised key changes
        /// nothing and returns false.
        /// </summary>
        private bool HandleParamValue(DeviceParameter param)
        {
            switch (param.Key)
            {
                case DeviceParameter.Consts.SCAN_COUNT_LIFETIME_KEY:
                    _ScanCount = param.UIntValue;
                    break;
                case DeviceParameter.Consts.FIELD_TEMPERATURE_SPECTRO_KEY:
                    _FieldTemperature = param.ShortValue;
                    break;
                case DeviceParameter.Consts.FIELD_TICKS_KEY:
                    _FieldCalibrationTicks = param.ULongValue;
                    break;
                case DeviceParameter.Consts.SCAN_OPTION_WHITE_TILE_KEY:
                    _FieldCalibrationEnabled = param.BoolValue;
                    break;
                case DeviceParameter.Consts.SCAN_OPTION_TEMP_COMP_MODE_KEY:
                    _TemperatureCompensationEnabled = param.BoolValue;
                    break;
                case DeviceParameter.Consts.HAPTIC_ENABLED_KEY:
                    _HapticFeedbackEnabled = param.BoolValue;
                    break;
                case DeviceParameter.Consts.RGB_ENABLED_KEY:
                    _RgbFeedbackEnabled = param.BoolValue;
                    break;
                default:
                    return false;
            }
            return true;
        }

        private async Task<DeviceResult> MeasureSingleLegacyAsync(ScanMode mode)
        {
            // The requested mode is translated to its legacy code. If the status byte does not
            // show a completed scan, only the command status is returned, with no measurement.
            var scanStatusByte = await Device?.StartScanLegacyAsync(mode.GetScanModeLegacy());
            CommandStatus commandStatus = scanStatusByte.GetCommandStatus();
            if (!scanStatusByte.IsScanCompleted())
            {
                return new DeviceResult(commandStatus);
            }

            // Each of the three reads falls back to an empty array when it yields null, so the
            // index checks below pick NaN or false rather than failing.
            var scanSettings = await Device?.GetScanSettingsLegacyAsync() ?? Array.Empty<byte>();
            var temperatures = await Device?.GetTemperatureDataLegacyAsync() ?? Array.Empty<float>();
            var spectralData = await Device?.GetSpectralDataLegacyAsync() ?? Array.Empty<byte>();

            // The dictionary key is the mode the device reports in settings byte 1, not the mode
            // requested. MeasureAsync looks the result up by the requested mode, so a mismatch
            // drops the measurement.
            ScanMode reportedMode = (scanSettings?.Length > 1 ? scanSettings[1].GetScanModeLegacy() : ScanModeLegacy.NA).GetScanMode();
            // Temperature index 1 is passed as the scan temperature when present, otherwise NaN.
            // The two flags come from settings bytes 3 and 2, each true when the byte is present
            // and above zero.
            IMeasurementData measurementData = new MeasurementData.Spectro2(scanStatusByte.GetValueOrDefault(), spectralData, reportedMode, ReferenceTemperature.GetValueOrDefault(float.NaN), temperatures.Length > 1 ? temperatures[1] : float.NaN, scanSettings.Length > 3 && scanSettings[3] > 0, scanSettings.Length > 2 && scanSettings[2] >0, DeviceType.Spectro2);

            var measurementDict = new Dictionary<ScanMode, IMeasurementData> { { reportedMode, measurementData } };
            return new DeviceResult(commandStatus, measurementDict);
        }

        private async Task<DeviceResult> MeasureNormalAsync(IEnumerable<ScanMode> modes)
        {
            // A null Device also counts as legacy here, because of the ?? true, and is rejected as
            // ErrorNotSupported.
            if (Device?.UsesLegacyMode ?? true)
            {
                return new DeviceResult(CommandStatus.ErrorNotSupported);
            }

            // A single scan covers all requested modes; the spectral data for each mode is then
            // fetched separately from that scan.
            var measureStatusByte = await Device?.StartScanAsync();
            CommandStatus measureStatus = measureStatusByte.GetCommandStatus();
            if (!measureStatusByte.IsScanCompleted())
            {
                return new DeviceResult(measureStatus);
            }

            var settings = await Device?.GetScanSettingsAsync() ?? Array.Empty<byte>();
            var temperatures = await Device?.GetTemperatureDataAsync() ?? Array.Empty<float>();

            Dictionary<ScanMode, byte[]> measurementRawValues = new();
            foreach (ScanMode mode in modes)
            {
                var rawValue = await Device?.GetSpectralDataAsync(mode) ?? Array.Empty<byte>();
                // A mode whose spectral read comes back empty or null is left out of the result,
                // while the status still reflects the scan.
                if (rawValue.Length > 0)
                {
                    measurementRawValues[mode] = rawValue;
                }
            }

            var measurementDict = new Dictionary<ScanMode, IMeasurementData>();
            foreach (ScanMode mode in measurementRawValues.Keys)
            {
                // In this path the two flags come from settings bytes 2 and 1, one position lower
                // than in the legacy path, with the same present-and-above-zero test.
                measurementDict[mode] = new MeasurementData.Spectro2(measureStatusByte.GetValueOrDefault(), measurementRawValues[mode], mode, ReferenceTemperature.GetValueOrDefault(float.NaN), temperatures.Length > 1 ? temperatures[1] : float.NaN, settings.Length > 2 && settings[2] > 0, settings.Length > 1 && settings[1] > 0, DeviceType.Spectro2);
            }

            return new DeviceResult(measureStatus, measurementDict);
        }

        public override DeviceState State => Device?.State ?? DeviceState.Disconnected;
        public override DeviceType Type => Device?.Type ?? DeviceType.Unknown;
        public override string Note => Device?.Note ?? string.Empty;
        public override string SerialNumber => Device?.SerialNumber ?? string.Empty;
        public override DeviceVersion FirmwareVersion => Device?.FirmwareVersion ?? new DeviceVersion(string.Empty);
        public override DeviceVersion HardwareVersion => Device?.HardwareVersion ?? new DeviceVersion(string.Empty);
        public override DeviceVersion SoftwareVersion => Device?.SoftwareVersion ?? new DeviceVersion(string.Empty);
        public override int? BatteryLevel => Device?.BatteryLevel;
        /// <summary>
        /// If BatteryLevel is null, the lifted comparison is false, so the result depends only on
        /// external power.
        /// </summary>
        public override bool PowerState => BatteryLevel > BATTERY_LEVEL_LOW || ExtPowerState;
        public override bool ExtPowerState => Device?.ExtPowerState ?? false;

        public override float? ScanTemperature => _ScanTemperature ?? ReferenceTemperature;
        /// <summary>
        /// GetValueOrDefault always yields a number, so this property is never null. A device that
        /// never reported a field temperature gives short.MinValue times the scale.
        /// </summary>
        public override float? ReferenceTemperature => _FieldTemperature.GetValueOrDefault(short.MinValue) * IDeviceTypeBConst.TEMPERATURE_SCALE_EXT;
        public override DateTime? ReferenceDate => DataUtils.AsDateTime(_FieldCalibrationTicks.GetValueOrDefault());
        public override uint? ScanCount => _ScanCount;

        public override bool SupportsFieldCalibration => true;
        private bool FieldCalibrationDueTime
        {
            get
            {
                // Both operands are unsigned, so a stored timestamp later than now wraps around
                // and, after the cast to long, becomes negative; that case counts as due. A stored
                // 0 gives msDiff equal to the current time, far above 604,800,000, so it is due as
                // well.
                var msDiff = (long)(DataUtils.CurrentTimeMillis() - _FieldCalibrationTicks.GetValueOrDefault());
                return msDiff < 0 || msDiff > FIELD_CALIBRATION_INTERVAL_MS;
            }
        }
        private bool FieldCalibrationDueTemperature
        {
            get
            {
                // Example: reference 25 and last scan 36 give |36 − 25| = 11 > 10, so calibration
                // is due. With no scan yet, ScanTemperature equals the reference and the
                // difference is 0.
                var referenceTemperature = ReferenceTemperature.GetValueOrDefault(-2048f);
                return Math.Abs(ScanTemperature.GetValueOrDefault(referenceTemperature) - referenceTemperature) > FIELD_CALIBRATION_TEMPERATURE_DELTA;
            }
        }
        public override bool FieldCalibrationDue => FieldCalibrationDueTime || FieldCalibrationDueTemperature;
        public override double FieldCalibrationMaxDelta { get => _FieldCalibrationMaxDelta; set => _FieldCalibrationMaxDelta = value; }
        public override bool FieldCalibrationEnabled => _FieldCalibrationEnabled.GetValueOrDefault();
        public override async Task<DeviceResult> SetFieldCalibrationEnabledAsync(bool enabled) => await SetDeviceOptionBoolean(enabled, DeviceParameter.Consts.SCAN_OPTION_WHITE_TILE_KEY);

        public override bool SupportsTemperatureCompensation => true;
        public override bool TemperatureCompensationEnabled => _TemperatureCompensationEnabled.GetValueOrDefault();
        public override async Task<DeviceResult> SetTemperatureCompensationEnabledAsync(bool enabled) => await SetDeviceOptionBoolean(enabled, DeviceParameter.Consts.SCAN_OPTION_TEMP_COMP_MODE_KEY);

        public override bool SupportsHapticFeedback => true;
        public override bool HapticFeedbackEnabled => _HapticFeedbackEnabled.GetValueOrDefault();
        public override async Task<DeviceResult> SetHapticFeedbackEnabledAsync(bool enabled) => await SetDeviceOptionBoolean(enabled, DeviceParameter.Consts.HAPTIC_ENABLED_KEY);
        public override bool SupportsRgbFeedback => true;
        public override bool RgbFeedbackEnabled => _RgbFeedbackEnabled.GetValueOrDefault();
        public override async Task<DeviceResult> SetRgbFeedbackEnabledAsync(bool enabled) => await SetDeviceOptionBoolean(enabled, DeviceParameter.Consts.RGB_ENABLED_KEY);

        public override async Task<DeviceStatus> ConnectAsync()
        {
            if (Device == null)
            {
                return DeviceStatus.ErrorInternal;
            }

            // Handlers are attached before the link connects so that state, battery and power
            // changes raised during connection reach this driver. They are detached in
            // OnInternalStateChanged on Disconnected.
            Device.InternalStateChanged += OnInternalStateChanged;
            Device.InternalBatteryStateChanged += OnInternalBatteryStateChanged;
            Device.InternalExtPowerStateChanged += OnInternalExtPowerStateChanged;

            DeviceStatus deviceStatus = await Device.ConnectAsync();
            if (deviceStatus != DeviceStatus.Success)
            {
                return deviceStatus;
            }

            // Statistics are read before options. Either failure drops the link with
            // ErrorInternal, so OnConnected only runs once every cache field was read.
            if (!await ReadStatsAsync())
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return DeviceStatus.ErrorInternal;
            }

            if (!await ReadOptionsAsync())
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return DeviceStatus.ErrorInternal;
            }

            OnConnected();
            return DeviceStatus.Success;
        }

        public override void OnInternalStateChanged(object sender, InternalStateChangeEventArgs args)
        {
            // Detaching on Disconnected lets a later ConnectAsync attach the handlers again
            // without registering them twice. The base handler still sees every state change.
            if (args.NewState == DeviceState.Disconnected && Device != null)
            {
                Device.InternalStateChanged -= OnInternalStateChanged;
                Device.InternalBatteryStateChanged -= OnInternalBatteryStateChanged;
                Device.InternalExtPowerStateChanged -= OnInternalExtPowerStateChanged;
            }
            base.OnInternalStateChanged(sender, args);
        }

        public override void Disconnect(DeviceStatus status) => Device?.Disconnect(status);

        public override async Task<DeviceResult> LedTestAsync()
        {
            if (State != DeviceState.Idle)
            {
                return new DeviceResult(CommandStatus.ErrorNotReady);
            }
            if (PowerState == false)
            {
                return new DeviceResult(CommandStatus.ErrorLowPower);
            }
            // A null reply and a false reply both map to ErrorInternal.
            var ret = await Device?.FeedbackTestAsync(DeviceTypeBFeedbackEvent.FEEDBACK_TEST_MODE);
            return new DeviceResult(ret == true ? CommandStatus.Success : CommandStatus.ErrorInternal);
        }

        /// <summary>
        /// With a null Device the ?? false picks the three-mode list; only a device in legacy mode
        /// is limited to M0 and M1.
        /// </summary>
        public override IEnumerable<ScanMode> SupportedModes => !(Device?.UsesLegacyMode ?? false) ?
                                                                                                   new List<ScanMode>() { ScanMode.M0, ScanMode.M1, ScanMode.M2 } :
                                                                                                   new List<ScanMode>() { ScanMode.M0, ScanMode.M1 };
        public override IEnumerable<ReferenceWhite> SupportedReferences => MeasurementData.Spectro2.SUPPORTED_REFERENCES;
        public override async Task<DeviceResult> MeasureAsync(params ScanMode[] modes)
        {
            if (State != DeviceState.Idle)
            {
                return new DeviceResult(CommandStatus.ErrorNotReady);
            }
            if (modes.Length == 0)
            {
                return new DeviceResult(CommandStatus.ErrorInvalidArgument);
            }

            // Duplicate modes are collapsed, so M1, M1 runs one scan. The earlier length check
            // guarantees at least one mode.
            var modeSet = modes.Distinct();

            foreach (ScanMode scanMode in modeSet)
            {
                if (!this.IsModeSupported(scanMode))
                {
                    return new DeviceResult(CommandStatus.ErrorNotSupported);
                }
            }

            DeviceResult ret;
            if (Device?.UsesLegacyMode ?? false)
            {
                // Legacy scans run one at a time, from the highest mode byte value down. Each scan
                // overwrites commandStatus, so the returned status is the status of the last scan,
                // even when an earlier one failed.
                var setOrdered = modeSet.OrderByDescending(x => (byte)x);

                CommandStatus commandStatus = CommandStatus.ErrorInternal;
                var measurements = new Dictionary<ScanMode, IMeasurementData>();
                foreach (ScanMode mode in setOrdered)
                {
                    var singleRet = await MeasureSingleLegacyAsync(mode);
                    commandStatus = singleRet.Status;
                    if (singleRet.Measurements.TryGetValue(mode, out var measurement))
                    {
                        measurements[mode] = measurement;
                    }
                }
                ret = new DeviceResult(commandStatus, measurements);
            }
            else
            {
                ret = await MeasureNormalAsync(modeSet);
            }
            // The cached scan temperature comes from the last measurement that the dictionary
            // enumerates. When no measurement was produced, the previous value is kept.
            IMeasurementData scanData = ret.Measurements?.Values.LastOrDefault();
            if (scanData != null)
            {
                _ScanTemperature = scanData.TScan;
            }

            // Counts one per call that reached the device, whatever its status and however many
            // modes were scanned.
            _ScanCount++;
            return ret;
        }

        /// <summary>
        /// Turns haptics off first and stops at the first failure. It then plays the scan-started
        /// feedback, and turns RGB off only after that feedback. Because the option setters need
        /// the Idle state, this is run only after RunFieldCalibrationAsync's Idle check.
        /// </summary>
        private async Task<DeviceResult> OnFieldCalibrationStartAsync()
        {
            var hapticRet = await SetHapticFeedbackEnabledAsync(false);
            if (hapticRet.Status != CommandStatus.Success)
            {
                return hapticRet;
            }
            var scanStartedRet = await Device?.FeedbackTestAsync(DeviceTypeBFeedbackEvent.FEEDBACK_SCAN_STARTED);
            if (scanStartedRet != true)
            {
                return new DeviceResult(CommandStatus.ErrorInternal);
            }
            return await SetRgbFeedbackEnabledAsync(false);
        }

        /// <summary>
        /// The value is in milliseconds: either CurrentTimeMillis or 0. Whatever the write result,
        /// ReadStatsAsync then reloads the statistics, so _FieldCalibrationTicks holds what the
        /// device now stores.
        /// </summary>
        private async Task<DeviceResult> WriteCalibrationTimeAsync(ulong javaTicks)
        {
            var tileTimeParam = new DeviceParameter(DeviceParameter.Consts.FIELD_TICKS_KEY, 0, DataUtils.AsByteArray(javaTicks));
            var tileTimeRet = await Device?.SetParameterAsync(tileTimeParam);
            // true maps to Success and false to ErrorInternal; a null reply is then turned into
            // ErrorTimeout.
            CommandStatus status = tileTimeRet == true ? CommandStatus.Success : CommandStatus.ErrorInternal;
            if (!tileTimeRet.HasValue)
            {
                status = CommandStatus.ErrorTimeout;
            }
            await ReadStatsAsync();
            return new DeviceResult(status);
        }

        private async Task OnFieldCalibrationExitAsync(CommandStatus exitStatus, bool rgbEnabled, bool hapticEnabled)
        {
            // Only Success plays the success feedback. WarningTemperature still stamps the time
            // and enables the tile, but plays the error feedback.
            DeviceTypeBFeedbackEvent feedbackId = exitStatus == CommandStatus.Success ? DeviceTypeBFeedbackEvent.FEEDBACK_SCAN_SUCCESS : DeviceTypeBFeedbackEvent.FEEDBACK_SCAN_ERROR;
            ulong currentTimeMs;
            bool tileEnabled;
            switch (exitStatus)
            {
                case CommandStatus.Success:
                case CommandStatus.WarningTemperature:
                    tileEnabled = true;
                    currentTimeMs = DataUtils.CurrentTimeMillis();
                    break;

                default:
                    tileEnabled = false;
                    currentTimeMs = 0;
                    break;
            }

            // The results of these calls are ignored, so a partial restore is not reported. Flash
            // is synced after all four writes and before the final feedback.
            await WriteCalibrationTimeAsync(currentTimeMs);
            await SetFieldCalibrationEnabledAsync(tileEnabled);
            await SetHapticFeedbackEnabledAsync(hapticEnabled);
            await SetRgbFeedbackEnabledAsync(rgbEnabled);
            await Device?.SyncFlashAsync();

            await Device?.FeedbackTestAsync(feedbackId);
        }

        public override async Task<DeviceResult> RunFieldCalibrationAsync(string tileString)
        {
            string key = string.Empty;
            // A null from IsTileStringValid, meaning a key too short to judge, is rejected the
            // same way as false.
            if (IsTileStringValid(tileString) != true)
            {
                return new DeviceResult(CommandStatus.ErrorInvalidArgument);
            }

            key = Spectro2Extensions.Utils.ParseTileKey(tileString);
            if (State != DeviceState.Idle)
            {
                return new DeviceResult(CommandStatus.ErrorNotReady);
            }

            // The feedback flags are captured before OnFieldCalibrationStartAsync turns them off,
            // so every exit path can restore the user's settings.
            bool hapticEnabled = HapticFeedbackEnabled;
            bool rgbEnabled = RgbFeedbackEnabled;

            var startResult = await OnFieldCalibrationStartAsync();
            if (startResult.Status != CommandStatus.Success)
            {
                await OnFieldCalibrationExitAsync(startResult.Status, rgbEnabled, hapticEnabled);
                return startResult;
            }

            byte? statusByte = await Device?.SpectroFieldCalibrationLegacyAsync(key);
            CommandStatus calStatus = statusByte.GetCommandStatus();
            if (calStatus != CommandStatus.Success)
            {
                await OnFieldCalibrationExitAsync(calStatus, rgbEnabled, hapticEnabled);
                return new DeviceResult(calStatus);
            }

            // The tile correction is switched off for the first M1 scan and on for the second.
            // These two scans increase the scan count by two.
            var disableRet = await SetFieldCalibrationEnabledAsync(false);
            if (disableRet.Status != CommandStatus.Success)
            {
                await OnFieldCalibrationExitAsync(disableRet.Status, rgbEnabled, hapticEnabled);
                return disableRet;
            }

            var bypassRet = await MeasureAsync(ScanMode.M1);
            if (bypassRet.Status != CommandStatus.Success)
            {
                await OnFieldCalibrationExitAsync(bypassRet.Status, rgbEnabled, hapticEnabled);
                return bypassRet;
            }

            var enableRet = await SetFieldCalibrationEnabledAsync(true);
            if (enableRet.Status != CommandStatus.Success)
            {
                await OnFieldCalibrationExitAsync(enableRet.Status, rgbEnabled, hapticEnabled);
                return new DeviceResult(enableRet.Status, bypassRet.Measurements);
            }

            var appliedRet = await MeasureAsync(ScanMode.M1);
            if (appliedRet.Status != CommandStatus.Success)
            {
                await OnFieldCalibrationExitAsync(appliedRet.Status, rgbEnabled, hapticEnabled);
                return new DeviceResult(appliedRet.Status, bypassRet.Measurements);
            }

            // Stays at positive infinity unless both scans produce M1 data that converts to CIELAB
            // under D50/2°. Example with the default limit of 5: a delta of 3.2 gives Success and
            // a delta of 6.1 gives ErrorScanDelta.
            double tileDelta = double.PositiveInfinity;
            if (bypassRet.Measurements != null && appliedRet.Measurements != null &&
                bypassRet.Measurements.TryGetValue(ScanMode.M1, out var bypassed) && bypassed.ToColorData(ReferenceWhite.D50_2, ColorType.CIELAB) is IColorData bypassedData &&
                appliedRet.Measurements.TryGetValue(ScanMode.M1, out var applied) && applied.ToColorData(ReferenceWhite.D50_2, ColorType.CIELAB) is IColorData appliedData)
            {
                tileDelta = appliedData.CompareTo(bypassedData, ColorDifferenceType.CIE2000);
            }

            // The delta, infinity included, is stored on the uncorrected measurement, which is the
            // measurement set returned to the caller.
            if (bypassRet?.Measurements?.TryGetValue(ScanMode.M1, out var bypassedM1) == true && bypassedM1 is MeasurementData.Spectro2 measurement)
            {
                measurement.TileDelta = tileDelta;
            }

            // The tile passes only when the CIEDE2000 difference stays within
            // FieldCalibrationMaxDelta. If either measurement is missing or could not be converted,
            // tileDelta stays at positive infinity, so the result is always ErrorScanDelta.
            CommandStatus scanStatus = tileDelta > FieldCalibrationMaxDelta ? CommandStatus.ErrorScanDelta : CommandStatus.Success;
            await OnFieldCalibrationExitAsync(scanStatus, rgbEnabled, hapticEnabled);
            return new DeviceResult(scanStatus, bypassRet.Measurements);
        }

        /// <summary>
        /// Writing 0 makes FieldCalibrationDueTime report due. It neither checks for Idle nor
        /// changes the tile option, and it returns the status of the time write.
        /// </summary>
        public override async Task<DeviceResult> InvalidateFieldCalibrationAsync()
        {
            var timeRet = await WriteCalibrationTimeAsync(0);
            await Device?.SyncFlashAsync();
            return timeRet;
        }

        public override bool? IsTileStringValid(string tileString)
        {
            // Only a key of exactly five characters can match, because it is compared with the
            // last five characters of the serial number, ignoring case. Example: a serial ending
            // in AB12C matches the key ab12c.
            string key = Spectro2Extensions.Utils.ParseTileKey(tileString).ToLower();
            if (key.Length < 5)
            {
                return null;
            }
            return key.Equals(SerialNumber[^5..], StringComparison.OrdinalIgnoreCase);
        }
    }
}
