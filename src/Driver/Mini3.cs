using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NordeLix.Driver.Mini3Extensions;

namespace NordeLix.Driver
{
	/// <summary>
	/// Implementation of driver for Mini3 device.
	/// </summary>
	internal class Mini3 : IDriver
	{
		/// <summary>
		/// Prefix used for messages of this driver.
		/// </summary>
		const string LOG_PREFIX = "DriverMini3/";

		/// <summary>
		/// The supported device of the driver.
		/// </summary>
		const DeviceType SUPPORTED_DEVICE = DeviceType.Mini3;

		/// <summary>
		/// Default maximum allowed delta between tile and measured reference data.
		/// </summary>
		const double DEFAULT_TILE_MAX_DELTA_E = 5d;

		/// <summary>
		/// Minimum delta from which field calibration gets enabled.
		/// </summary>
		const double TILE_MIN_DELTA_E = 0.4;

		/// <summary>
		/// Number of bytes of a valid tile string.
		/// </summary>
		internal const int TILE_BYTE_COUNT = 70;

		/// <summary>
		/// Number of values in one bulk upload set.
		/// </summary>
		internal const int BULK_UPLOAD_COUNT = 4;

		/// <summary>
		/// Number of bulk upload sets.
		/// </summary>
		internal const int BULK_UPLOAD_SETS = 8;

		/// <summary>
		/// Internal device instance.
		/// </summary>
		readonly IDeviceTypeB? Device;

		/// <summary>
		/// Scan temperature.
		/// </summary>
		float? _ScanTemperature = null;

		/// <summary>
		/// Reference temperature.
		/// </summary>
		short? _FieldTemperature = null;

		/// <summary>
		/// Reference calibration time.
		/// </summary>
		ulong? _FieldCalibrationTicks = null;

		/// <summary>
		/// Scan counter.
		/// </summary>
		uint _ScanCount = 0;

		/// <summary>
		/// Field calibration max. delta value.
		/// </summary>
		double _FieldCalibrationMaxDelta = DEFAULT_TILE_MAX_DELTA_E;

		/// <summary>
		/// Field calibration state.
		/// </summary>
		bool? _FieldCalibrationEnabled = null;

		/// <summary>
		/// Temperature compensation state.
		/// </summary>
		bool? _TemperatureCompensationEnabled = null;

		/// <summary>
		/// RGB feedback state.
		/// </summary>
		bool? _RgbFeedbackEnabled = null;

		/// <summary>
		/// A <c>Mini3</c> drvier instance that drives the specified device.
		/// </summary>
		/// <exception cref="ArgumentNullException">Throws when the specified device is <c>null</c>.</exception>
		/// <exception cref="NotSupportedException">Throws when the device type is not specified.</exception>
		internal Mini3(IDeviceTypeB device)
		{
			// The driver accepts only a non-null device of the Mini3 type.
			if (device == null) throw new ArgumentNullException($"DriverMini3/Device is null");
			if (device.Type != SUPPORTED_DEVICE) throw new NotSupportedException($"DriverMini3/Only supports {SUPPORTED_DEVICE.GetFullName()} devices");

			Device = device;
		}

		/// <summary>
		/// Sets field calibration / temperature comp. / RGB feedback.
		/// </summary>
		async Task<DeviceResult> SetDeviceOptionBoolean(bool enabled, ushort key)
		{
			// Options are only written while the device is idle.
			if (State != DeviceState.Idle)
			{
				return new DeviceResult(CommandStatus.ErrorNotReady);
			}

			var param = new DeviceParameter(key, 0, enabled.AsByteArray());
			// A null result from the device is treated as a timeout, false as a device-side
			// failure.
			var setResult = await Device?.SetParameterAsync(param);
			if (setResult == null)
			{
				return new DeviceResult(CommandStatus.ErrorTimeout);
			}
			if (setResult == false)
			{
				return new DeviceResult(CommandStatus.ErrorInternal);
			}
			// The cached option is updated from the sent parameter only after the device accepted
			// it, so the getters never show an unconfirmed value.
			HandleParamValue(param);
			return new DeviceResult(CommandStatus.Success);
		}

		/// <summary>
		/// Reads multiple parameters from the device.
		/// </summary>
		async Task<bool> ReadParamsAsync(List<ushort> keys)
		{
			var readCount = 0;
			foreach (var key in keys)
			{
				// Every key is read even after a failure, and each value read is cached; the
				// result is true only when all keys returned a value.
				var param = await Device?.GetParameterAsync(key);
				if (param is not null) HandleParamValue(param);
				readCount += param is null ? 0 : 1;
			}
			return readCount == keys.Count;
		}

		/// <summary>
		/// Reads statistics from the device.
		/// </summary>
		async Task<bool> ReadStatsAsync()
		{
			var keys = new List<ushort>
			{
				DeviceParameter.Consts.SCAN_COUNT_LIFETIME_KEY,

				DeviceParameter.Consts.FIELD_TEMPERATURE_MINI_KEY,
				DeviceParameter.Consts.FIELD_TICKS_KEY,
			};
			return await ReadParamsAsync(keys);
		}

		/// <summary>
		/// Reads current options from the device.
		/// </summary>
		async Task<bool> ReadOptionsAsync()
		{
			var keys = new List<ushort>
			{
				DeviceParameter.Consts.SCAN_OPTION_WHITE_TILE_KEY,
				DeviceParameter.Consts.SCAN_OPTION_TEMP_COMP_MODE_KEY,
				DeviceParameter.Consts.RGB_ENABLED_KEY,
			};
			return await ReadParamsAsync(keys);
		}

		/// <summary>
		/// Handles a particular parameter value.
		/// </summary>
		bool HandleParamValue(DeviceParameter param)
		{
			switch (param.Key)
			{
				case DeviceParameter.Consts.SCAN_COUNT_LIFETIME_KEY: _ScanCount = param.UIntValue; break;

				case DeviceParameter.Consts.FIELD_TEMPERATURE_MINI_KEY: _FieldTemperature = param.ShortValue; break;
				case DeviceParameter.Consts.FIELD_TICKS_KEY: _FieldCalibrationTicks = param.ULongValue; break;

				case DeviceParameter.Consts.SCAN_OPTION_WHITE_TILE_KEY: _FieldCalibrationEnabled = param.BoolValue; break;
				case DeviceParameter.Consts.SCAN_OPTION_TEMP_COMP_MODE_KEY: _TemperatureCompensationEnabled = param.BoolValue; break;
				case DeviceParameter.Consts.RGB_ENABLED_KEY: _RgbFeedbackEnabled = param.BoolValue; break;

				default: return false;
			}
			return true;
		}

		#region Core
		/// <summary>
		/// Gets the internal device state.
		/// </summary>
		public override DeviceState State => Device?.State ?? DeviceState.Disconnected;

		/// <summary>
		/// Gets the internal device type.
		/// </summary>
		public override DeviceType Type => Device?.Type ?? DeviceType.Unknown;

		/// <summary>
		/// Gets the internal device note.
		/// </summary>
		public override string Note => Device?.Note ?? string.Empty;

		/// <summary>
		/// Gets the internal device serial number.
		/// </summary>
		public override string SerialNumber => Device?.SerialNumber ?? string.Empty;

		/// <summary>
		/// Gets the internal device firmware version.
		/// </summary>
		public override DeviceVersion FirmwareVersion => Device?.FirmwareVersion ?? new DeviceVersion(string.Empty);

		/// <summary>
		/// Gets the internal device hardware version.
		/// </summary>
		public override DeviceVersion HardwareVersion => Device?.HardwareVersion ?? new DeviceVersion(string.Empty);

		/// <summary>
		/// Gets the internal device software version.
		/// </summary>
		public override DeviceVersion SoftwareVersion => Device?.SoftwareVersion ?? new DeviceVersion(string.Empty);

		/// <summary>
		/// Gets the internal device battery level.
		/// </summary>
		public override int? BatteryLevel => Device?.BatteryLevel;

		/// <summary>
		/// Gets a value indicating whether the device can be operated.
		/// </summary>
		public override bool PowerState => BatteryLevel > BATTERY_LEVEL_LOW || ExtPowerState;

		/// <summary>
		/// Gets a value indicating whether the external power source is applied.
		/// </summary>
		public override bool ExtPowerState => Device?.ExtPowerState ?? false;
		#endregion

		#region Options
		/// <summary>
		/// Gets the temperature of the most recent scan.
		/// </summary>
		public override float? ScanTemperature => _ScanTemperature ?? ReferenceTemperature;

		/// <summary>
		/// Gets the reference temperature of the last field calibration.
		/// </summary>
		public override float? ReferenceTemperature => (_FieldTemperature ?? short.MinValue) * 0.25f;

		/// <summary>
		/// Gets the reference time of the last field calibration.
		/// </summary>
		public override DateTime? ReferenceDate => (_FieldCalibrationTicks ?? 0).AsDateTime();

		/// <summary>
		/// Gets the counter for the recorded scans.
		/// </summary>
		public override uint? ScanCount => _ScanCount;

		/// <summary>
		/// Gets a value indicating whether the driver supports field calibration.
		/// </summary>
		public override bool SupportsFieldCalibration => true;

		/// <summary>
		/// Gets a value indicating whether the connected device has a field calibration due.
		/// </summary>
		public override bool FieldCalibrationDue => false;

		/// <summary>
		/// Gets the maximum allowed delta value between a tile, and reference data measured by the device.
		/// </summary>
		public override double FieldCalibrationMaxDelta
		{
			get => _FieldCalibrationMaxDelta;
			set { _FieldCalibrationMaxDelta = value; }
		}

		/// <summary>
		/// Gets a value indicating whether field calibration is enabled.
		/// </summary>
		public override bool FieldCalibrationEnabled => _FieldCalibrationEnabled ?? false;

		/// <summary>
		/// Sets a value indicating whether field calibration should be enabled.
		/// </summary>
		public override async Task<DeviceResult> SetFieldCalibrationEnabledAsync(bool enabled) => await SetDeviceOptionBoolean(enabled, DeviceParameter.Consts.SCAN_OPTION_WHITE_TILE_KEY);

		/// <summary>
		/// Gets a value whether the driver supports temperature compensation.
		/// </summary>
		public override bool SupportsTemperatureCompensation => true;

		/// <summary>
		/// Gets a value indicating whether temperature compensation is enabled.
		/// </summary>
		public override bool TemperatureCompensationEnabled => _TemperatureCompensationEnabled ?? false;

		/// <summary>
		/// Sets a value indicating whether temperature compensation should be enabled.
		/// </summary>
		public override async Task<DeviceResult> SetTemperatureCompensationEnabledAsync(bool enabled) => await SetDeviceOptionBoolean(enabled, DeviceParameter.Consts.SCAN_OPTION_TEMP_COMP_MODE_KEY);

		/// <summary>
		/// Gets a value whether the driver supports RGB feedback LED.
		/// </summary>
		public override bool SupportsRgbFeedback => true;

		/// <summary>
		/// Gets a value indicating whether RGB feedback LED is enabled.
		/// </summary>
		public override bool RgbFeedbackEnabled => _RgbFeedbackEnabled ?? false;

		/// <summary>
		/// Sets a value indicating whether RGB feedback LED should be enabled.
		/// </summary>
		public override async Task<DeviceResult> SetRgbFeedbackEnabledAsync(bool enabled) => await SetDeviceOptionBoolean(enabled, DeviceParameter.Consts.RGB_ENABLED_KEY);
		#endregion

		#region Device lifecycle
		/// <inheritdoc />
		public override async Task<DeviceStatus> ConnectAsync()
		{
			if (Device == null) return DeviceStatus.ErrorInternal;

			// Handlers are attached before connecting and detached again when the device reports
			// Disconnected.
			Device.InternalStateChanged += OnInternalStateChanged;
			Device.InternalBatteryStateChanged += OnInternalBatteryStateChanged;
			Device.InternalExtPowerStateChanged += OnInternalExtPowerStateChanged;

			var statusResult = await Device.ConnectAsync();
			if (statusResult != DeviceStatus.Success)
			{
				return statusResult;
			}

			// Statistics and options must both be read for the connection to count; either failure
			// disconnects the device with ErrorInternal.
			var statsResult = await ReadStatsAsync();
			if (statsResult == false)
			{
				Device?.Disconnect(DeviceStatus.ErrorInternal);
				return DeviceStatus.ErrorInternal;
			}

			var optsResult = await ReadOptionsAsync();
			if (optsResult == false)
			{
				Device?.Disconnect(DeviceStatus.ErrorInternal);
				return DeviceStatus.ErrorInternal;
			}

			// Connected is only signalled after both reads succeed.
			OnConnected();
			return DeviceStatus.Success;
		}

		/// <inheritdoc />
		public override void OnInternalStateChanged(object? sender, InternalStateChangeEventArgs args)
		{
			// Disconnect.
			if (args.NewState == DeviceState.Disconnected && Device != null)
			{
				Device.InternalStateChanged -= OnInternalStateChanged;
				Device.InternalBatteryStateChanged -= OnInternalBatteryStateChanged;
				Device.InternalExtPowerStateChanged -= OnInternalExtPowerStateChanged;
			}

			// Finish.
			base.OnInternalStateChanged(sender, args);
		}

		/// <inheritdoc />
		public override void Disconnect(DeviceStatus status) => Device?.Disconnect(status);
		#endregion

		#region Measurement operations
		/// <summary>
		/// Runs the LED feedback test to identify device operation.
		/// </summary>
		public override async Task<DeviceResult> LedTestAsync()
		{
			if (State != DeviceState.Idle)
			{
				return new DeviceResult(CommandStatus.ErrorNotReady);
			}

			if (!PowerState)
			{
				return new DeviceResult(CommandStatus.ErrorLowPower);
			}

			// A null result from the feedback test counts as failure.
			return new DeviceResult((await Device?.FeedbackTestAsync(DeviceTypeBFeedbackEvent.FEEDBACK_TEST_MODE)).GetValueOrDefault() ? CommandStatus.Success : CommandStatus.ErrorInternal);
		}

		/// <inheritdoc />
		public override IEnumerable<ScanMode> SupportedModes => new List<ScanMode>
		{
			ScanMode.M2,
		};

		/// <inheritdoc />
		public override IEnumerable<ReferenceWhite> SupportedReferences => MeasurementData.Spectro2.SUPPORTED_REFERENCES;

		/// <summary>
		/// Measures samples using specified modes.
		/// </summary>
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

			// Validate modes.
			var distinctModes = modes.Distinct();
			foreach (var mode in distinctModes)
			{
				if (this.IsModeSupported(mode) == false)
				{
					return new DeviceResult(CommandStatus.ErrorNotSupported);
				}
			}

			// Measure.
			var measureStatusByte = await Device?.StartScanAsync();
			var measureStatus = IDeviceTypeBConst.GetCommandStatus(measureStatusByte);
			// When the scan did not complete, its status is returned with no measurements and the
			// scan counter is left unchanged.
			if (IDeviceTypeBConst.IsScanCompleted(measureStatusByte) == false)
			{
				return new DeviceResult(measureStatus);
			}

			// Read measurement values.
			var settings = await Device?.GetScanSettingsAsync() ?? Array.Empty<byte>();
			var temperatures = await Device?.GetTemperatureDataAsync() ?? Array.Empty<float>();
			var measurementRawValues = new Dictionary<ScanMode, byte[]>();
			foreach (var mode in distinctModes)
			{
				var rawValue = await Device?.GetSpectralDataAsync(mode) ?? Array.Empty<byte>();
				// Modes for which the device returns no spectral data are left out of the result
				// rather than failing the call.
				if (rawValue.Length > 0)
				{
					measurementRawValues[mode] = rawValue;
				}
			}

			var measurements = new Dictionary<ScanMode, IMeasurementData>();
			foreach (var mode in measurementRawValues.Keys)
			{
				measurements[mode] = new MeasurementData.Mini3(
					measureStatusByte.GetValueOrDefault(),
					measurementRawValues[mode],
					ReferenceTemperature.GetValueOrDefault(float.NaN),
					temperatures.Length > 0 ? temperatures[0] : float.NaN,
					settings.Length > 2 ? settings[2] > 0 : false,
					settings.Length > 1 ? settings[1] > 0 : false);
			}

			if (temperatures.Length > 0)
			{
				_ScanTemperature = temperatures[0];
			}
			// The local scan counter is advanced here instead of being read back from the device.
			_ScanCount = _ScanCount + 1;
			return new DeviceResult(measureStatus, measurements);
		}
		#endregion

		#region Device parameters
		/// <inheritdoc />
		public override async Task<DeviceResult> RunFieldCalibrationAsync(string tileString)
		{
			// Validate the tiling. We must get measurement from a pre-flashed tile.
			var tileBytes = Utils.GetTileBytes(tileString);
			// A tile string counts as valid only when it decodes to exactly TILE_BYTE_COUNT (70)
			// bytes.
			if (tileBytes == null || tileBytes.Length != TILE_BYTE_COUNT)
			{
				return new DeviceResult(CommandStatus.ErrorInvalidArgument);
			}

			var referenceValue = Utils.GetTileSpectralData(tileBytes);
			if (referenceValue == null)
			{
				return new DeviceResult(CommandStatus.ErrorInvalidArgument);
			}

			// Set FIELDCAL False.
			if (FieldCalibrationEnabled)
			{
				var setFieldCalibrationEnabledFalse = await SetFieldCalibrationEnabledAsync(false);
				if (setFieldCalibrationEnabledFalse.Status != CommandStatus.Success)
				{
					return setFieldCalibrationEnabledFalse;
				}
			}

			// Measure with M2.
			var measureResult = await MeasureAsync(ScanMode.M2);
			if (measureResult.Status != CommandStatus.Success)
			{
				return measureResult;
			}

			var referenceValueColor = referenceValue.ToColorData(ReferenceWhite.D50_2, ColorType.CIEXYZ);
			if (referenceValueColor == null)
			{
				return new DeviceResult(CommandStatus.ErrorInternal, measureResult.Measurements);
			}

			if (measureResult.Measurements?.TryGetValue(ScanMode.M2, out IMeasurementData? measuredValue) != true)
			{
				return new DeviceResult(CommandStatus.ErrorInternal, measureResult.Measurements);
			}

			var measuredValueColor = measuredValue.ToColorData(ReferenceWhite.D50_2, ColorType.CIEXYZ);
			if (measuredValueColor == null)
			{
				return new DeviceResult(CommandStatus.ErrorInternal, measureResult.Measurements);
			}

			// Calculate delta from reference tile (path flash).
			var delta = referenceValueColor.CompareTo(measuredValueColor, ColorDifferenceType.CIE2000);
			// The tile delta is stored on the returned measurement only when it is a Mini3
			// measurement.
			var mini3Measurement = measuredValue as MeasurementData.Mini3;
			if (mini3Measurement != null) mini3Measurement.TileDelta = delta;
			// Field calibration is switched on only when the measured scan differs from the tile
			// by at least TILE_MIN_DELTA_E (0.4); a smaller delta, for example 0.3, writes false
			// to the device.
			var fieldCalEnabled = delta >= TILE_MIN_DELTA_E;

			// Set FIELDCAL enabled state.
			var setFieldCalibrationEnabled = await SetFieldCalibrationEnabledAsync(fieldCalEnabled);
			if (setFieldCalibrationEnabled.Status != CommandStatus.Success)
			{
				return new DeviceResult(setFieldCalibrationEnabled.Status, measureResult.Measurements);
			}

			// Tile difference is too high. Return early.
			if (delta > FieldCalibrationMaxDelta)
			{
				return new DeviceResult(CommandStatus.ErrorScanDelta, measureResult.Measurements);
			}

			// Write bulk parameters, sets the ZMOT data of the device.
			for (var i = 0; i < BULK_UPLOAD_SETS; i++)
			{
				var setOfData = Utils.GetSubset(referenceValue.Value, i);
				if (setOfData.Length < BULK_UPLOAD_COUNT)
				{
					return new DeviceResult(CommandStatus.ErrorInternal, measureResult.Measurements);
				}

				var referenceParam = new DeviceParameter(DeviceParameter.Consts.FIELD_TILE_REFERENCE_M2_KEY, 0, setOfData.AsByteArray());
				var referenceSetResult = await Device?.SetParameterBatchAsync(referenceParam, (byte)i);
				if (referenceSetResult != true)
				{
					return new DeviceResult(CommandStatus.ErrorInternal, measureResult.Measurements);
				}
			}

			// Write TILE bulk parameter, sets the TILE version of the profile.
			var tileVersionParam = new DeviceParameter(DeviceParameter.Consts.FIELD_TILE_REFERENCE_ID_MINI_KEY, 0, Utils.GetTileVersion(tileBytes).GetValueOrDefault().AsByteArray());
			var tileVersionSetResult = await Device?.SetParameterAsync(tileVersionParam);
			if (tileVersionSetResult != true)
			{
				return new DeviceResult(CommandStatus.ErrorInternal, measureResult.Measurements);
			}

			// Write calibration date.
			var saveResult = await Device?.SaveFieldCalibrationAsync(DataUtils.CurrentTimeMillis());
			if (saveResult != true)
			{
				return new DeviceResult(CommandStatus.ErrorInternal, measureResult.Measurements);
			}

			// Sync to flash memory.
			await Device?.SyncFlashAsync(8704);
			// A failed stats read here does not change the returned Success.
			await ReadStatsAsync();
			return new DeviceResult(CommandStatus.Success, measureResult.Measurements);
		}

		/// <inheritdoc />
		public override bool? IsTileStringValid(string tileString) => Utils.GetTileBytes(tileString)?.Length == TILE_BYTE_COUNT;
		#endregion
	}
}
