/*
 * Drives a device of type SpectroL through an IDeviceTypeB connection and adapts it to the IDriver
 * contract. ConnectAsync subscribes to device events, connects, and then fills the cached stats
 * and option fields through ReadParamsAsync and HandleParamValue. The public properties answer
 * from those caches. Option setters write one parameter and update the cache from the value that
 * was sent. MeasureAsync validates the requested modes and delegates to MeasureNormalAsync.
 * RunFieldCalibrationAsync chains the option setters, a measurement across all modes, a CIEDE2000
 * comparison against the tile, a batched reference upload and a save, and restores the user's
 * feedback options on every exit path.
 */
#nullable enable

using NordeLix.Driver.SpectroLExtensions;

namespace NordeLix.Driver;

internal class SpectroL : IDriver
{
    /// <summary>
    /// Prepended to the exception messages thrown by the constructor.
    /// </summary>
    private const string LOG_PREFIX = "DriverSpectroL/";
    private const DeviceType SUPPORTED_DEVICE = DeviceType.SpectroL;

    /// <summary>
    /// Initial value of FieldCalibrationMaxDelta; a calibration whose worst mode differs from the
    /// tile by more than this is rejected with ErrorScanDelta.
    /// </summary>
    private const double DEFAULT_TILE_MAX_DELTA_E = 5.0;
    /// <summary>
    /// Below this worst-mode difference the device's tile correction is switched off after
    /// calibration; at or above it, the correction is switched on.
    /// </summary>
    private const double TILE_MIN_DELTA_E = 0.4;

    /// <summary>
    /// Exact decoded length a tile string must have, checked both by RunFieldCalibrationAsync and
    /// by IsTileStringValid.
    /// </summary>
    internal const int TILE_BYTE_COUNT = 194;
    /// <summary>
    /// Minimum number of values each reference subset must contain before it is uploaded.
    /// </summary>
    internal const int BULK_UPLOAD_COUNT = 4;
    /// <summary>
    /// Number of indexed batch writes per scan mode, so a full upload of three modes takes 3 × 8 =
    /// 24 batch writes.
    /// </summary>
    internal const int BULK_UPLOAD_SETS = 8;

    private double _FieldCalibrationMaxDelta = DEFAULT_TILE_MAX_DELTA_E;

    private readonly IDeviceTypeB Device;

    /// <summary>
    /// Set from the last measurement of a scan; until then ScanTemperature falls back to
    /// ReferenceTemperature.
    /// </summary>
    private float? _ScanTemperature;
    private short? _FieldTemperature;
    private ulong? _FieldCalibrationTicks;
    private uint _ScanCount;

    /// <summary>
    /// The nullable option caches stay null until ConnectAsync reads them, and their properties
    /// report false while null.
    /// </summary>
    private bool? _FieldCalibrationEnabled;
    private bool? _TemperatureCompensationEnabled;
    private bool? _HapticFeedbackEnabled;
    private bool? _RgbFeedbackEnabled;

    #region Initialization

    /// <summary>
    /// Rejects a null device and any device whose Type is not SpectroL.
    /// </summary>
    internal SpectroL(IDeviceTypeB device)
    {
        if (device == null)
        {
            throw new ArgumentNullException($"{LOG_PREFIX}Device is null");
        }

        if (device.Type != SUPPORTED_DEVICE)
        {
            throw new NotSupportedException($"{LOG_PREFIX}Only supports {SUPPORTED_DEVICE.GetFullName()} devices");
        }

        Device = device;
    }

    /// <summary>
    /// Works only in the Idle state. A null result from the device maps to ErrorTimeout and false
    /// maps to ErrorInternal. On success the cache is updated from the parameter that was sent, not
    /// from a read-back, so the matching property reflects the requested value immediately.
    /// </summary>
    private async Task<DeviceResult> SetDeviceOptionBoolean(bool enabled, ushort key)
    {
        if (State != DeviceState.Idle)
        {
            return new DeviceResult(status: CommandStatus.ErrorNotReady);
        }

        var param = new DeviceParameter(key, 0, DataUtils.AsByteArray(enabled));

        switch (await Device?.SetParameterAsync(param))
        {
            case null:
                return new DeviceResult(status: CommandStatus.ErrorTimeout);
            case false:
                return new DeviceResult(status: CommandStatus.ErrorInternal);
        }

        HandleParamValue(param);

        return new DeviceResult(status: CommandStatus.Success);
    }

    /// <summary>
    /// Keeps reading after a failed key so that every readable value still reaches the cache. For
    /// example, with three keys and one null reply, 2 != 3 and the result is false. A key that
    /// HandleParamValue does not recognise still counts as read.
    /// </summary>
    private async Task<bool> ReadParamsAsync(List<ushort> keys)
    {
        var readCount = 0;
        foreach (var key in keys)
        {
            var param = await Device.GetParameterAsync(key);

            if (param != null)
            {
                HandleParamValue(param);
                readCount++;
            }
        }

        return readCount == keys.Count;
    }

    private Task<bool> ReadStatsAsync()
    {
        var keys = new List<ushort>
        {
            DeviceParameter.Consts.SCAN_COUNT_LIFETIME_KEY,
            DeviceParameter.Consts.FIELD_TEMPERATURE_SPECTRO_KEY,
            DeviceParameter.Consts.FIELD_TICKS_KEY
        };

        return ReadParamsAsync(keys);
    }

    private Task<bool> ReadOptionsAsync()
    {
        var keys = new List<ushort>
        {
            DeviceParameter.Consts.SCAN_OPTION_WHITE_TILE_KEY,
            DeviceParameter.Consts.SCAN_OPTION_TEMP_COMP_MODE_KEY,
            DeviceParameter.Consts.HAPTIC_ENABLED_KEY,
            DeviceParameter.Consts.RGB_ENABLED_KEY
        };

        return ReadParamsAsync(keys);
    }

    /// <summary>
    /// Routes a parameter into its cache field by key, using the typed accessor that matches that
    /// field. It returns false only for keys it does not handle, and the callers shown here ignore
    /// that result.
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

    #endregion

    /// <summary>
    /// Proceeds only when UsesLegacyMode is exactly false; a null device or legacy mode gives
    /// ErrorNotSupported. If the status byte does not report a completed scan, its command status
    /// is returned with no measurements. Otherwise scan settings, temperatures and per-mode
    /// spectral data are fetched. A mode whose data comes back empty is left out, so the result can
    /// hold fewer modes than were requested.
    /// </summary>
    private async Task<DeviceResult> MeasureNormalAsync(IEnumerable<ScanMode> modes)
    {
        if (Device?.UsesLegacyMode != false)
        {
            return new DeviceResult(status: CommandStatus.ErrorNotSupported);
        }

        var measureStatusByte = await Device?.StartScanAsync();
        var measureStatus = IDeviceTypeBConst.GetCommandStatus(measureStatusByte);
        if (!IDeviceTypeBConst.IsScanCompleted(measureStatusByte))
        {
            return new DeviceResult(status: measureStatus);
        }

        // Missing settings or temperature arrays become empty, and the length checks below then
        // supply NaN or false instead of indexing past the end.
        var settings = await Device?.GetScanSettingsAsync() ?? [];

        var temperatures = await Device?.GetTemperatureDataAsync() ?? [];

        var measurementRawValues = new Dictionary<ScanMode, byte[]>();
        foreach (var mode in modes)
        {
            var bytes = await Device?.GetSpectralDataAsync(mode) ?? [];

            if (bytes.Length > 0)
            {
                measurementRawValues[mode] = bytes;
            }
        }

        var measurements = new Dictionary<ScanMode, IMeasurementData>();
        // Each measurement receives the same status byte, reference temperature, second
        // temperature entry and the two flags taken from settings entries 2 and 1 (each true when
        // greater than zero); only the raw bytes and the mode differ.
        foreach (var mode in measurementRawValues.Keys)
        {
            measurements[mode] = new MeasurementData.SpectroL(
                measureStatusByte ?? 0, measurementRawValues[mode], mode,
                ReferenceTemperature ?? float.NaN,
                temperatures.Length > 1 ? temperatures[1] : float.NaN,
                settings.Length > 2 && settings[2] > 0,
                settings.Length > 1 && settings[1] > 0
            );
        }

        return new DeviceResult(status: measureStatus, measurements: measurements);
    }

    #region Device basic properties

    public override DeviceState State => Device?.State ?? DeviceState.Disconnected;

    public override DeviceType Type => Device?.Type ?? DeviceType.Unknown;

    public override string Note => Device?.Note ?? string.Empty;

    public override string SerialNumber => Device?.SerialNumber ?? string.Empty;

    public override DeviceVersion FirmwareVersion => Device?.FirmwareVersion ?? new DeviceVersion(string.Empty);

    public override DeviceVersion HardwareVersion => Device?.HardwareVersion ?? new DeviceVersion(string.Empty);

    public override DeviceVersion SoftwareVersion => Device?.SoftwareVersion ?? new DeviceVersion(string.Empty);

    public override int? BatteryLevel => Device?.BatteryLevel;

    /// <summary>
    /// BatteryLevel is nullable, and a comparison with null is false, so an unknown battery level
    /// counts as powered only when external power is present.
    /// </summary>
    public override bool PowerState => BatteryLevel > BATTERY_LEVEL_LOW || ExtPowerState;

    public override bool ExtPowerState => Device?.ExtPowerState ?? false;

    #endregion

    #region Device state properties

    public override float? ScanTemperature => _ScanTemperature ?? ReferenceTemperature;

    /// <summary>
    /// Scales the raw field temperature by TEMPERATURE_SCALE_EXT. Before the stats have been read,
    /// short.MinValue is used as the raw value.
    /// </summary>
    public override float? ReferenceTemperature => (_FieldTemperature ?? short.MinValue) * IDeviceTypeBConst.TEMPERATURE_SCALE_EXT;

    public override DateTime? ReferenceDate => DataUtils.AsDateTime(_FieldCalibrationTicks ?? 0);

    public override uint? ScanCount => _ScanCount;

    public override bool SupportsFieldCalibration => true;
    public override bool FieldCalibrationDue => false;
    public override double FieldCalibrationMaxDelta { get => _FieldCalibrationMaxDelta; set => _FieldCalibrationMaxDelta = value; }

    public override bool FieldCalibrationEnabled => _FieldCalibrationEnabled ?? false;

    public override async Task<DeviceResult> SetFieldCalibrationEnabledAsync(bool enabled)
    {
        return await SetDeviceOptionBoolean(enabled, DeviceParameter.Consts.SCAN_OPTION_WHITE_TILE_KEY);
    }

    public override bool SupportsTemperatureCompensation => true;

    public override bool TemperatureCompensationEnabled => _TemperatureCompensationEnabled ?? false;

    public override async Task<DeviceResult> SetTemperatureCompensationEnabledAsync(bool enabled)
    {
        return await SetDeviceOptionBoolean(enabled, DeviceParameter.Consts.SCAN_OPTION_TEMP_COMP_MODE_KEY);
    }

    public override bool SupportsHapticFeedback => true;

    public override bool HapticFeedbackEnabled => _HapticFeedbackEnabled ?? false;

    public override async Task<DeviceResult> SetHapticFeedbackEnabledAsync(bool enabled)
    {
        return await SetDeviceOptionBoolean(enabled, DeviceParameter.Consts.HAPTIC_ENABLED_KEY);
    }

    public override bool SupportsRgbFeedback => true;

    public override bool RgbFeedbackEnabled => _RgbFeedbackEnabled ?? false;

    public override async Task<DeviceResult> SetRgbFeedbackEnabledAsync(bool enabled)
    {
        return await SetDeviceOptionBoolean(enabled, DeviceParameter.Consts.RGB_ENABLED_KEY);
    }

    #endregion

    #region Event handlers

    /// <summary>
    /// Handlers are attached before connecting so that state changes raised during the connect are
    /// seen. Stats and options must both be read before OnConnected runs; if either read is
    /// incomplete, the device is disconnected with ErrorInternal.
    /// </summary>
    public override async Task<DeviceStatus> ConnectAsync()
    {
        if (Device == null)
        {
            return DeviceStatus.ErrorInternal;
        }

        Device.InternalStateChanged += OnInternalStateChanged;
        Device.InternalBatteryStateChanged += OnInternalBatteryStateChanged;
        Device.InternalExtPowerStateChanged += OnInternalExtPowerStateChanged;

        var connectStatus = await Device.ConnectAsync();
        if (connectStatus != DeviceStatus.Success)
        {
            return connectStatus;
        }

        if (!await ReadStatsAsync())
        {
            Device?.Disconnect(status: DeviceStatus.ErrorInternal);
            return DeviceStatus.ErrorInternal;
        }

        if (!await ReadOptionsAsync())
        {
            Device?.Disconnect(status: DeviceStatus.ErrorInternal);
            return DeviceStatus.ErrorInternal;
        }

        OnConnected();
        return DeviceStatus.Success;
    }

    /// <summary>
    /// On disconnect the three handlers are removed, so a later ConnectAsync can attach them again
    /// without doubling the subscriptions. The base handler still runs for every state change.
    /// </summary>
    public override void OnInternalStateChanged(object? sender, InternalStateChangeEventArgs args)
    {
        if (args.NewState == DeviceState.Disconnected && Device != null)
        {
            Device.InternalStateChanged -= OnInternalStateChanged;
            Device.InternalBatteryStateChanged -= OnInternalBatteryStateChanged;
            Device.InternalExtPowerStateChanged -= OnInternalExtPowerStateChanged;
        }

        base.OnInternalStateChanged(sender, args);
    }

    public override void Disconnect(DeviceStatus status)
    {
        Device?.Disconnect(status);
    }

    #endregion

    #region Device commands

    /// <summary>
    /// Checks state and power first, so a disconnected or low-power device never receives the
    /// feedback command. Anything other than a true reply maps to ErrorInternal.
    /// </summary>
    public override async Task<DeviceResult> LedTestAsync()
    {
        if (State != DeviceState.Idle)
        {
            return new DeviceResult(status: CommandStatus.ErrorNotReady);
        }

        if (!PowerState)
        {
            return new DeviceResult(status: CommandStatus.ErrorLowPower);
        }

        if (await Device?.FeedbackTestAsync(DeviceTypeBFeedbackEvent.FEEDBACK_TEST_MODE) != true)
        {
            return new DeviceResult(status: CommandStatus.ErrorInternal);
        }

        return new DeviceResult(status: CommandStatus.Success);
    }

    #endregion

    #region Measurement

    public override IEnumerable<ScanMode> SupportedModes => [ScanMode.M0, ScanMode.M1, ScanMode.M2];

    public override IEnumerable<ReferenceWhite> SupportedReferences => MeasurementData.Spectro2.SUPPORTED_REFERENCES;

    /// <summary>
    /// Checks that the device is Idle, that at least one mode was given and that every distinct
    /// mode is supported before scanning. Duplicate modes are collapsed, so passing M1 twice scans
    /// M1 once.
    /// </summary>
    public override async Task<DeviceResult> MeasureAsync(params ScanMode[] modes)
    {
        if (State != DeviceState.Idle)
        {
            return new DeviceResult(status: CommandStatus.ErrorNotReady);
        }

        if (modes.Length == 0)
        {
            return new DeviceResult(status: CommandStatus.ErrorInvalidArgument);
        }

        var distinctModes = modes.Distinct();
        foreach (var mode in distinctModes)
        {
            if (!this.IsModeSupported(mode))
            {
                return new DeviceResult(status: CommandStatus.ErrorNotSupported);
            }
        }

        var normalMeasurement = await MeasureNormalAsync(distinctModes);

        // Takes TScan from the last measurement in the dictionary, and only when at least one
        // measurement came back.
        var measurement = normalMeasurement.Measurements?.Values.LastOrDefault();
        if (measurement != null)
        {
            _ScanTemperature = measurement.TScan;
        }

        // The local count goes up for every call that passes validation, whether or not the scan
        // succeeded, until ReadStatsAsync reloads the lifetime count from the device.
        _ScanCount++;

        return normalMeasurement;
    }

    #endregion

    #region Field calibration

    /// <summary>
    /// Prepares the device in a fixed order: haptics off, tile correction off if it is on, the
    /// scan-started feedback, then RGB off. The first failing step's result is returned, and the
    /// caller then restores the saved options.
    /// </summary>
    private async Task<DeviceResult> OnFieldCalibrationStartAsync()
    {
        var hapticResult = await SetHapticFeedbackEnabledAsync(false);
        if (hapticResult.Status != CommandStatus.Success)
        {
            return hapticResult;
        }

        if (FieldCalibrationEnabled)
        {
            var enabledResult = await SetFieldCalibrationEnabledAsync(false);
            if (enabledResult.Status != CommandStatus.Success)
            {
                return enabledResult;
            }
        }

        if (await Device?.FeedbackTestAsync(DeviceTypeBFeedbackEvent.FEEDBACK_SCAN_STARTED) != true)
        {
            return new DeviceResult(status: CommandStatus.ErrorInternal);
        }

        return await SetRgbFeedbackEnabledAsync(false);
    }

    /// <summary>
    /// Restores the three options and then plays the success or error feedback. The results of
    /// these calls are not checked, so a failed restore does not change the status the caller
    /// returns.
    /// </summary>
    private async Task OnFieldCalibrationExitAsync(CommandStatus exitStatus, bool rgbEnabled, bool hapticEnabled, bool tileEnabled)
    {
        var feedbackId =
            (exitStatus == CommandStatus.Success)
            ? DeviceTypeBFeedbackEvent.FEEDBACK_SCAN_SUCCESS
            : DeviceTypeBFeedbackEvent.FEEDBACK_SCAN_ERROR;

        await SetFieldCalibrationEnabledAsync(tileEnabled);
        await SetHapticFeedbackEnabledAsync(hapticEnabled);
        await SetRgbFeedbackEnabledAsync(rgbEnabled);
        await Device?.FeedbackTestAsync(feedbackId);
    }

    /// <summary>
    /// Decodes and checks the tile and builds reference spectra for M0, M1 and M2 before touching
    /// the device, so bad input returns ErrorInvalidArgument with the options untouched. The
    /// current feedback options are saved, the device is prepared, all modes are measured, and the
    /// CIEDE2000 difference is compared per mode in CIEXYZ under D50_2. The references are then
    /// uploaded, the tile version is written and the calibration is saved.
    /// </summary>
    public override async Task<DeviceResult> RunFieldCalibrationAsync(string tileString)
    {
        var tileBytes = tileString.GetTileBytes();

        if (tileBytes == null || tileBytes.Length != TILE_BYTE_COUNT)
        {
            return new DeviceResult(status: CommandStatus.ErrorInvalidArgument);
        }

        var referenceValues = new Dictionary<ScanMode, ISpectralData>();
        foreach (var mode in SupportedModes)
        {
            var tileSpectralData = tileBytes.GetTileSpectralData(mode);
            if (tileSpectralData == null)
            {
                return new DeviceResult(status: CommandStatus.ErrorInvalidArgument);
            }

            referenceValues[mode] = tileSpectralData;
        }

        // Snapshots taken before OnFieldCalibrationStartAsync changes these options, so every exit
        // path can put them back.
        var hapticEnabled = HapticFeedbackEnabled;
        var rgbEnabled = RgbFeedbackEnabled;
        var tileEnabled = FieldCalibrationEnabled;

        var startResult = await OnFieldCalibrationStartAsync();
        if (startResult.Status != CommandStatus.Success)
        {
            await OnFieldCalibrationExitAsync(startResult.Status, rgbEnabled, hapticEnabled, tileEnabled);
            return startResult;
        }

        var measureResult = await MeasureAsync([.. SupportedModes]);
        if (measureResult.Status != CommandStatus.Success)
        {
            await OnFieldCalibrationExitAsync(measureResult.Status, rgbEnabled, hapticEnabled, tileEnabled);
            return measureResult;
        }

        var maxDelta = 0.0;
        foreach (var mode in SupportedModes)
        {
            if (!referenceValues.TryGetValue(mode, out var reference))
            {
                var errorStatus = CommandStatus.ErrorInternal;
                await OnFieldCalibrationExitAsync(errorStatus, rgbEnabled, hapticEnabled, tileEnabled);

                return new DeviceResult(status: errorStatus, measurements: measureResult.Measurements);
            }

            var referenceColor = reference.ToColorData(ReferenceWhite.D50_2, ColorType.CIEXYZ);

            if (referenceColor == null)
            {
                var errorStatus = CommandStatus.ErrorInternal;
                await OnFieldCalibrationExitAsync(errorStatus, rgbEnabled, hapticEnabled, tileEnabled);

                return new DeviceResult(status: errorStatus, measurements: measureResult.Measurements);
            }

            if (measureResult.Measurements?.TryGetValue(mode, out var measurement) != true)
            {
                var errorStatus = CommandStatus.ErrorInternal;
                await OnFieldCalibrationExitAsync(errorStatus, rgbEnabled, hapticEnabled, tileEnabled);

                return new DeviceResult(status: errorStatus, measurements: measureResult.Measurements);
            }

            var measureColor = measurement.ToColorData(ReferenceWhite.D50_2, ColorType.CIEXYZ);

            if (measureColor == null)
            {
                var errorStatus = CommandStatus.ErrorInternal;
                await OnFieldCalibrationExitAsync(errorStatus, rgbEnabled, hapticEnabled, tileEnabled);

                return new DeviceResult(status: errorStatus, measurements: measureResult.Measurements);
            }

            // The worst mode decides the outcome. For example, deltas of 0.2, 0.35 and 0.3 give
            // maxDelta 0.35, which is below 0.4, so tile correction is left off.
            var delta = referenceColor.CompareTo(measureColor, ColorDifferenceType.CIE2000);

            // The per-mode difference is also stored on the returned measurement for the caller to
            // inspect.
            if (measurement is MeasurementData.SpectroL spectroL)
            {
                spectroL.TileDelta = delta;
            }

            if (delta > maxDelta)
            {
                maxDelta = delta;
            }
        }

        //If the Spectro is reasonably close to the tile (below 0.4 dE) field calibration is left disabled.
        tileEnabled = maxDelta >= TILE_MIN_DELTA_E;

        // By this point tileEnabled holds the computed value rather than the snapshot. For
        // example, maxDelta 6.0 exceeds the default 5.0 and returns ErrorScanDelta, while tile
        // correction is still restored as enabled because 6.0 ≥ 0.4.
        if (maxDelta > FieldCalibrationMaxDelta)
        {
            var maxDeltaStatus = CommandStatus.ErrorScanDelta;
            await OnFieldCalibrationExitAsync(maxDeltaStatus, rgbEnabled, hapticEnabled, tileEnabled);

            return new DeviceResult(status: maxDeltaStatus, measurements: measureResult.Measurements);
        }

        //Upload reference values:

        foreach (var mode in SupportedModes)
        {
            // Each mode's reference spectrum is written as 8 indexed subsets through
            // SetParameterBatchAsync. A short subset or a failed write aborts the upload midway
            // and restores the options.
            for (var index = 0; index < BULK_UPLOAD_SETS; index++)
            {
                var subset = referenceValues[mode].Value.GetSubset(index);

                if (subset.Length < BULK_UPLOAD_COUNT)
                {
                    var errorStatus = CommandStatus.ErrorInternal;
                    await OnFieldCalibrationExitAsync(errorStatus, rgbEnabled, hapticEnabled, tileEnabled);

                    return new DeviceResult(status: errorStatus, measurements: measureResult.Measurements);
                }

                // Any mode other than M0 or M1 uses the M2 key, which covers the three supported
                // modes.
                var key = mode switch
                {
                    ScanMode.M0 => DeviceParameter.Consts.FIELD_TILE_REFERENCE_M0_KEY,
                    ScanMode.M1 => DeviceParameter.Consts.FIELD_TILE_REFERENCE_M1_KEY,
                    _ => DeviceParameter.Consts.FIELD_TILE_REFERENCE_M2_KEY
                };

                var param = new DeviceParameter(key, 0, DataUtils.AsByteArray(subset));
                if (await Device?.SetParameterBatchAsync(param, (byte)index) != true)
                {
                    var errorStatus = CommandStatus.ErrorInternal;
                    await OnFieldCalibrationExitAsync(errorStatus, rgbEnabled, hapticEnabled, tileEnabled);

                    return new DeviceResult(status: errorStatus, measurements: measureResult.Measurements);
                }
            }
        }

        //Final calibration step:

        var version = tileBytes.GetTileVersion();
        // A missing tile version is written as 0.
        var finalParam = new DeviceParameter(DeviceParameter.Consts.FIELD_TILE_REFERENCE_ID_MINI_KEY, 0, DataUtils.AsByteArray(version ?? 0));
        if (await Device?.SetParameterAsync(finalParam) != true)
        {
            var errorStatus = CommandStatus.ErrorInternal;
            await OnFieldCalibrationExitAsync(errorStatus, rgbEnabled, hapticEnabled, tileEnabled);

            return new DeviceResult(status: errorStatus, measurements: measureResult.Measurements);
        }

        // The options are restored with success feedback before the save. A failed save therefore
        // returns ErrorInternal after the success feedback has already played.
        await OnFieldCalibrationExitAsync(CommandStatus.Success, rgbEnabled, hapticEnabled, tileEnabled);

        if (await Device?.SaveFieldCalibrationAsync(DataUtils.CurrentTimeMillis()) != true)
        {
            return new DeviceResult(status: CommandStatus.ErrorInternal, measurements: measureResult.Measurements);
        }

        // Reloads the scan count, field temperature and calibration ticks so the properties
        // reflect the saved calibration; a failed reload does not change the result.
        await ReadStatsAsync();

        return new DeviceResult(status: CommandStatus.Success, measurements: measureResult.Measurements);
    }

    /// <summary>
    /// The comparison is false when the decoded bytes are null, so this returns false rather than
    /// null for an unreadable string.
    /// </summary>
    public override bool? IsTileStringValid(string tileString) => tileString.GetTileBytes()?.Length == TILE_BYTE_COUNT;

    #endregion
}
