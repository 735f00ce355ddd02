/*
 * Drives a QC color measurement device through an IDeviceTypeA connection and exposes it as an
 * IDriver. A measurement first scans with the LED off to detect ambient light. It then scans under
 * the 5000K and 6500K LED settings, and CalibrateData turns that raw pair into measurement data by
 * temperature compensation, optional per-channel field gain and the device's factory calibration
 * coefficients. Field calibration compares a scan of a reference tile, given as JSON, with the
 * tile's stored counts. It saves the per-channel gain ratios as a CalibrationRecord in
 * configuration keyed by the device serial. The record loaded on connect lives in _FieldRecord and
 * is applied to later measurements while field calibration is enabled.
 */
using NordeLix.Driver.Pro2Extensions;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NordeLix.Driver
{

    /// <summary>
    /// The max delta and the two enable flags are kept only in memory by this class, while the
    /// field record is also written to configuration per serial number.
    /// </summary>
    internal class QC : IDriver
    {

        const string LOG_PREFIX = "DriverQC/";

        const DeviceType SUPPORTED_DEVICE = DeviceType.QC;

        /// <summary>
        /// Appended to the serial number before hashing, to build the configuration key under which
        /// a device's field record is stored.
        /// </summary>
        const string QC_CALIBRATION_SUFFIX = "_field_cal";

        /// <summary>
        /// Starting CIE2000 limit for the tile comparison in RunFieldCalibrationAsync;
        /// FieldCalibrationMaxDelta replaces it at run time.
        /// </summary>
        const double DEFAULT_TILE_MAX_DELTA_E = 5;

        /// <summary>
        /// Works out to 43,200,000 ms; IsExpired compares a record's age against it.
        /// </summary>
        const long FIELD_CALIBRATION_INTERVAL_MS = 12 * 60 * 60 * 1000; // 12 hours

        readonly IDeviceTypeA Device;

        /// <summary>
        /// Stays null until ConnectAsync loads a record; readers go through FieldRecord, which
        /// substitutes a default.
        /// </summary>
        CalibrationRecord? _FieldRecord = null;

        double _FieldCalibrationMaxDelta = DEFAULT_TILE_MAX_DELTA_E;

        bool _FieldCalibrationEnabled = true;

        bool _TemperatureCompensationEnabled = true;

        internal QC(IDeviceTypeA device)
        {
            // A null device and a device of any other type are both rejected here, so Device is
            // set once and only to a QC device.
            if (device == null)
            {
                throw new ArgumentNullException($"{LOG_PREFIX}Device is null");
            }
            else if (device.Type != SUPPORTED_DEVICE)
            {
                throw new NotSupportedException($"{LOG_PREFIX}Only supports {SUPPORTED_DEVICE.GetFullName()} devices");
            }

            this.Device = device;
        }

        /// <summary>
        /// With no loaded record, each read builds a fresh default whose Time is 0 and TempWarning
        /// is true, so FieldCalibrationDue reports true until a calibration is saved.
        /// </summary>
        internal CalibrationRecord FieldRecord => _FieldRecord ?? CalibrationRecord.Default();

        /// <summary>
        /// Checks run in a fixed order, and the first failure wins: the device must exist, be Idle
        /// and have power, and at least one mode must be requested.
        /// </summary>
        CommandStatus CheckStatus(params ScanMode[] modes)
        {
            if (Device == null)
            {
                return CommandStatus.ErrorInternal;
            }
            else if (State != DeviceState.Idle)
            {
                return CommandStatus.ErrorNotReady;
            }
            else if (!PowerState)
            {
                return CommandStatus.ErrorLowPower;
            }
            else if (modes.Length == 0)
            {
                return CommandStatus.ErrorInvalidArgument;
            }

            // Duplicates are checked once; a single unsupported mode fails the whole request.
            foreach (var mode in modes.Distinct())
            {
                if (!this.IsModeSupported(mode))
                {
                    return CommandStatus.ErrorNotSupported;
                }
            }

            return CommandStatus.Success;
        }

        /// <summary>
        /// Scans with the LED off so that only outside light reaches the sensor. A failed LED
        /// switch or an empty scan disconnects the device with ErrorInternal.
        /// </summary>
        async Task<CommandStatus> MeasureAmbient()
        {
            if (!await (Device?.SetLedAsync(IDeviceTypeAConst.LED_VALUE_OFF) ?? Task.FromResult(false)))
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return CommandStatus.ErrorInternal;
            }

            var raw = await (Device?.RequestScanAsync() ?? Task.FromResult<int[]?>(null));
            if (raw == null || raw.Length == 0)
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return CommandStatus.ErrorInternal;
            }

            // Reports ambient light as its own status, so each caller decides whether to go on
            // with it.
            return IDeviceTypeAConst.IsAmbientLightDetected(raw)
                    ? CommandStatus.ErrorAmbientLight
                    : CommandStatus.Success;
        }

        /// <summary>
        /// Takes one scan per LED setting and returns them as (5000K, 6500K). Callers pair Item1
        /// with the D50 coefficients and Item2 with the D65 ones. Any failed step disconnects the
        /// device and yields null.
        /// </summary>
        async Task<Tuple<int[], int[]>?> MeasureRaw()
        {
            if (!await (Device?.SetLedAsync(IDeviceTypeAConst.LED_VALUE_ON_5000K) ?? Task.FromResult(false)))
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return null;
            }

            // Waits for the LED to settle after switching, before the scan is requested.
            await Task.Delay(IDeviceTypeAConst.LED_WARMUP_MS);
            var rawWhite = await (Device?.RequestScanAsync() ?? Task.FromResult<int[]?>(null));
            if (rawWhite == null || rawWhite.Length == 0)
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return null;
            }

            if (!await (Device?.SetLedAsync(IDeviceTypeAConst.LED_VALUE_ON_6500K) ?? Task.FromResult(false)))
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return null;
            }

            await Task.Delay(IDeviceTypeAConst.LED_WARMUP_MS);
            var rawExtWhite = await (Device?.RequestScanAsync() ?? Task.FromResult<int[]?>(null));
            if (rawExtWhite == null || rawExtWhite.Length == 0)
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return null;
            }

            // The LED is switched off after both scans; if that fails, the two scans already taken
            // are discarded.
            if (!await (Device?.SetLedAsync(IDeviceTypeAConst.LED_VALUE_OFF) ?? Task.FromResult(false)))
            {
                Device?.Disconnect(DeviceStatus.ErrorInternal);
                return null;
            }

            return new Tuple<int[], int[]>(rawWhite, rawExtWhite);
        }

        #region Base Implementation

        /// <summary>
        /// These pass-throughs give neutral defaults (Disconnected, Unknown, empty strings or
        /// versions) when there is no device.
        /// </summary>
        public override DeviceState State => Device?.State ?? DeviceState.Disconnected;

        public override DeviceType Type => Device?.Type ?? DeviceType.Unknown;

        public override string Note => Device?.Note ?? string.Empty;

        public override string SerialNumber => Device?.SerialNumber ?? string.Empty;

        public override DeviceVersion FirmwareVersion => Device?.FirmwareVersion ?? new DeviceVersion(string.Empty);

        public override DeviceVersion HardwareVersion => Device?.HardwareVersion ?? new DeviceVersion(string.Empty);

        public override DeviceVersion SoftwareVersion => Device?.SoftwareVersion ?? new DeviceVersion(string.Empty);

        public override int? BatteryLevel
        {
            get
            {
                var queue = Device?.BatteryQueue;
                // Null when the device has no battery queue; otherwise the level comes from
                // Utils.GetBatteryState over that queue.
                return queue == null ? null : Utils.GetBatteryState(queue);
            }
        }

        /// <summary>
        /// A null BatteryLevel makes the lifted comparison false, so without a battery reading only
        /// external power counts as powered.
        /// </summary>
        public override bool PowerState => BatteryLevel > BATTERY_LEVEL_LOW || ExtPowerState;

        public override bool ExtPowerState => Device?.ExtPowerState ?? false;

        /// <summary>
        /// Maps the device's field temperature; 0 when there is no device.
        /// </summary>
        public override float? ScanTemperature => Device?.FieldTemperature ?? 0;

        public override float? ReferenceTemperature => Device?.FactoryTemperature ?? 0;

        public override DateTime? ReferenceDate => FieldRecord.GetDateTime();

        public override bool SupportsFieldCalibration => true;

        /// <summary>
        /// Due when the record is older than the interval, dated in the future, or flagged for
        /// temperature.
        /// </summary>
        public override bool FieldCalibrationDue => FieldRecord.IsExpired() || FieldRecord.TempWarning;

        public override double FieldCalibrationMaxDelta
        {
            get
            {
                return this._FieldCalibrationMaxDelta;
            }
            set
            {
                this._FieldCalibrationMaxDelta = value;
            }
        }

        public override bool FieldCalibrationEnabled => this._FieldCalibrationEnabled;

        /// <summary>
        /// Only flips the flag and completes at once; MeasureAsync reads it on its next call.
        /// </summary>
        public override Task<DeviceResult> SetFieldCalibrationEnabledAsync(bool enabled)
        {
            this._FieldCalibrationEnabled = enabled;
            return Task.FromResult(new DeviceResult(CommandStatus.Success, null));
        }

        public override bool SupportsTemperatureCompensation => true;

        public override bool TemperatureCompensationEnabled => this._TemperatureCompensationEnabled;

        public override Task<DeviceResult> SetTemperatureCompensationEnabledAsync(bool enabled)
        {
            this._TemperatureCompensationEnabled = enabled;
            return Task.FromResult(new DeviceResult(CommandStatus.Success, null));
        }

        /// <summary>
        /// Subscribes to the device events before connecting, so state changes raised during the
        /// connect are already handled.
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

            var status = await Device.ConnectAsync();
            if (status != DeviceStatus.Success)
            {
                return status;
            }

            // The field record is loaded only after a successful connect, because its key needs
            // the device serial number.
            this._FieldRecord = CalibrationRecord.LoadForDevice(Device);

            // The LED test result is not checked, so a failed flash does not fail the connection.
            await LedTestAsync();
            OnConnected();

            return DeviceStatus.Success;
        }

        public override void OnInternalStateChanged(object? sender, InternalStateChangeEventArgs args)
        {
            // Unsubscribing on disconnect keeps the next ConnectAsync, which subscribes again,
            // from attaching the handlers twice.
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

        public override async Task<DeviceResult> LedTestAsync()
        {
            // Unlike CheckStatus, this only requires Idle and power, with no mode argument.
            if (State != DeviceState.Idle)
            {
                return new(CommandStatus.ErrorNotReady, null);
            }
            else if (!PowerState)
            {
                return new(CommandStatus.ErrorLowPower, null);
            }

            // This flashes both LED levels for a quarter second each, then turns the LED off. A
            // switch the device refuses makes the test fail.
            bool first = await (Device?.SetLedAsync(IDeviceTypeAConst.LED_VALUE_ON_5000K) ?? Task.FromResult(false));
            await Task.Delay(250);

            bool second = await (Device?.SetLedAsync(IDeviceTypeAConst.LED_VALUE_ON_6500K) ?? Task.FromResult(false));
            await Task.Delay(250);

            bool off = await (Device?.SetLedAsync(IDeviceTypeAConst.LED_VALUE_OFF) ?? Task.FromResult(false));

            return new(first && second && off ? CommandStatus.Success : CommandStatus.ErrorInternal, null);
        }

        /// <summary>
        /// M2 is the only mode listed, and it is the only key MeasureAsync puts in its result.
        /// </summary>
        public override IEnumerable<ScanMode> SupportedModes => new List<ScanMode> { ScanMode.M2 };

        public override IEnumerable<ReferenceWhite> SupportedReferences => MeasurementData.QC.SUPPORTED_REFERENCES;

        /// <summary>
        /// Gathers temperature and calibration coefficients for both channels before touching the
        /// LED, so missing coefficients fail without a scan. It then runs ambient and raw scans and
        /// returns M2 data built with the current field record and flags.
        /// </summary>
        public override async Task<DeviceResult> MeasureAsync(params ScanMode[] modes)
        {
            var status = CheckStatus(modes);
            if (status != CommandStatus.Success)
            {
                return new(status, null);
            }

            // Channel 1 uses the D50_2 coefficients and channel 2 the D65_10 ones, matching the
            // order of MeasureRaw's pair.
            var ch1Temp = Device?.GetTemperatureCoefficients(ReferenceWhite.D50_2);
            var ch2Temp = Device?.GetTemperatureCoefficients(ReferenceWhite.D65_10);
            if (ch1Temp == null || ch2Temp == null)
            {
                return new(CommandStatus.ErrorInternal, null);
            }

            var tCoeff = new Tuple<TemperatureCoefficients, TemperatureCoefficients>(
                ch1Temp ?? TemperatureCoefficients.NONE,
                ch2Temp ?? TemperatureCoefficients.NONE);

            CalibrationCoefficients ch1Cal = default, ch2Cal = default;
            // Comparing to true treats a missing device, which yields null, the same as a missing
            // key.
            if (Device?.CoefficientMap.TryGetValue(ReferenceWhite.D50_2, out ch1Cal) != true)
            {
                return new(CommandStatus.ErrorInternal, null);
            }
            if (Device?.CoefficientMap.TryGetValue(ReferenceWhite.D65_10, out ch2Cal) != true)
            {
                return new(CommandStatus.ErrorInternal, null);
            }

            var cCoeff = new Tuple<CalibrationCoefficients, CalibrationCoefficients>(ch1Cal, ch2Cal);

            var ambientStatus = await MeasureAmbient();
            switch (ambientStatus)
            {
                case CommandStatus.Success:
                // Ambient light does not stop a measurement. It only adds the ambient bit to the
                // scan state, which then shapes the returned status.
                case CommandStatus.ErrorAmbientLight:
                    {
                        var rawPair = await MeasureRaw();
                        if (rawPair == null)
                        {
                            return new(CommandStatus.ErrorInternal, null);
                        }

                        // Item1 is the field temperature and Item2 the factory temperature.
                        // Int16.MinValue stands in when there is no device.
                        var temps = new Tuple<int, int>(Device?.FieldTemperature ?? Int16.MinValue, Device?.FactoryTemperature ?? Int16.MinValue);

                        // Starts from a completed scan; the ambient bit is ORed in below when
                        // needed.
                        var scanState = (byte?)IDeviceTypeBConst.STATUS_SCAN_COMPLETED;
                        if (ambientStatus == CommandStatus.ErrorAmbientLight)
                        {
                            scanState |= IDeviceTypeBConst.STATUS_AMBIENT_LIGHT_DETECTED;
                        }

                        var scanStatus = IDeviceTypeBConst.GetCommandStatus(scanState);
                        // Returns without data if the combined state does not read as a completed
                        // scan.
                        if (!IDeviceTypeBConst.IsScanCompleted(scanState))
                        {
                            return new(scanStatus, null);
                        }

                        // The field record is passed even when disabled; CalibrateData applies its
                        // gain only if the flag is true.
                        var data = CalibrateData(scanState.GetValueOrDefault(),
                                                 rawPair,
                                                 this.FieldCalibrationEnabled,
                                                 this.FieldRecord,
                                                 this.TemperatureCompensationEnabled,
                                                 temps,
                                                 tCoeff,
                                                 cCoeff);

                        return new(scanStatus, new Dictionary<ScanMode, IMeasurementData>()
                        {
                            [ScanMode.M2] = data
                        });
                    }
                // Any other ambient result, such as a failed LED switch or scan, is returned
                // unchanged.
                default:
                    return new(ambientStatus, null);
            }
        }

        /// <summary>
        /// Computes per-channel gains that map the device's own temperature-compensated counts onto
        /// a reference tile's stored counts. It checks the tile's serial against the device,
        /// requires a scan with no ambient light, and rejects the run if any reference differs by
        /// more than FieldCalibrationMaxDelta. Measured data is returned with most results, so
        /// callers can show the scan behind the decision.
        /// </summary>
        public override async Task<DeviceResult> RunFieldCalibrationAsync(string tileString)
        {
            var status = CheckStatus(ScanMode.M2);
            if (status != CommandStatus.Success)
            {
                return new(status, null);
            }

            var ch1Temp = Device?.GetTemperatureCoefficients(ReferenceWhite.D50_2);
            var ch2Temp = Device?.GetTemperatureCoefficients(ReferenceWhite.D65_10);
            if (ch1Temp == null || ch2Temp == null)
            {
                return new(CommandStatus.ErrorInternal, null);
            }

            var tCoeff = new Tuple<TemperatureCoefficients, TemperatureCoefficients>(
                ch1Temp ?? TemperatureCoefficients.NONE,
                ch2Temp ?? TemperatureCoefficients.NONE);

            CalibrationCoefficients ch1Cal = default, ch2Cal = default;
            if (Device?.CoefficientMap.TryGetValue(ReferenceWhite.D50_2, out ch1Cal) != true)
            {
                return new(CommandStatus.ErrorInternal, null);
            }
            if (Device?.CoefficientMap.TryGetValue(ReferenceWhite.D65_10, out ch2Cal) != true)
            {
                return new(CommandStatus.ErrorInternal, null);
            }

            var cCoeff = new Tuple<CalibrationCoefficients, CalibrationCoefficients>(ch1Cal, ch2Cal);

            // Comparing to true rejects both an unparsable tile (null) and one for another serial
            // (false).
            if (this.IsTileStringValid(tileString) != true)
            {
                return new(CommandStatus.ErrorInvalidArgument, null);
            }

            var ambientStatus = await MeasureAmbient();
            // Stricter than MeasureAsync: any ambient light aborts calibration, because the gains
            // would absorb it.
            if (ambientStatus != CommandStatus.Success)
            {
                return new(ambientStatus, null);
            }

            var rawPair = await MeasureRaw();
            if (rawPair == null)
            {
                return new(CommandStatus.ErrorInternal, null);
            }

            var temps = new Tuple<int, int>(Device?.FieldTemperature ?? Int16.MinValue, Device?.FactoryTemperature ?? Int16.MinValue);
            // These compensated counts form the denominator of the gain ratio below.
            var measuredCounts = rawPair.ApplyTemperatureCompensation(temps.Item1, temps.Item2, tCoeff);

            // Calibrated without field gain and with compensation forced on, so the comparison
            // uses the current record neither way.
            var data = CalibrateData(IDeviceTypeBConst.STATUS_SCAN_COMPLETED,
                                     rawPair,
                                     false,
                                     CalibrationRecord.Default(),
                                     true,
                                     temps,
                                     tCoeff,
                                     cCoeff);

            var modeData = new Dictionary<ScanMode, IMeasurementData>()
            {
                [ScanMode.M2] = data
            };

            // Parsed again even though IsTileStringValid already parsed it; a null here still
            // returns the measured data.
            var tile = ReferenceTile.FromJson(tileString!);
            if (tile == null)
            {
                return new(CommandStatus.ErrorInvalidArgument, modeData);
            }

            // Compensates the tile counts from the tile's own scan temperature to the factory
            // temperature, forming the numerator of the gain ratio.
            var tileCounts = tile.GetRawPair().ApplyTemperatureCompensation(tile.scanTemp, temps.Item2, tCoeff);
            // The tile is calibrated at its own scan temperature. temps keeps the device's, which
            // the record fields written below store.
            var scanData = CalibrateData(IDeviceTypeBConst.STATUS_SCAN_COMPLETED, tile.GetRawPair(), false, CalibrationRecord.Default(), true, new(tile.scanTemp, temps.Item2), tCoeff, cCoeff);

            // Each supported reference white is compared in CIEXYZ with the CIE2000 difference.
            foreach (var reference in this.SupportedReferences)
            {
                var expectedData = scanData.ToColorData(reference, ColorType.CIEXYZ);
                var measuredData = data.ToColorData(reference, ColorType.CIEXYZ);

                // When either color is missing the delta is NaN, and NaN compares false against
                // the limit, so it does not end the loop.
                var delta = (expectedData == null || measuredData == null)
                            ? Double.NaN
                            : expectedData.CompareTo(measuredData, ColorDifferenceType.CIE2000);

                // Overwritten for every reference, so after the loop it holds the last reference's
                // delta.
                data.TileDelta = delta;
                if (delta > this.FieldCalibrationMaxDelta)
                {
                    return new(CommandStatus.ErrorScanDelta, modeData);
                }
            }

            // Starts from the default so that the three-element gain arrays exist before they are
            // filled.
            var record = CalibrationRecord.Default();

            record.Time = DataUtils.CurrentTimeMillis();
            record.ScanTemp = temps!.Item1;
            // Flags the record when the field temperature falls outside the range that
            // IsTemperatureOutOfRange allows around the factory temperature; the flag alone makes
            // calibration due.
            record.TempWarning = temps!.Item1.IsTemperatureOutOfRange(temps!.Item2);

            // Each gain is tile count over measured count. For example, a tile count of 1020
            // against a measured 1000 gives 1.02. A zero measured count yields an infinite or NaN
            // gain, which ApplyGain later turns into 0.
            for (int i = 0; i < record.GainCh1.Length; i++)
            {
                record.GainCh1[i] = (double)tileCounts.Item1[i] / measuredCounts.Item1[i];
                record.GainCh2[i] = (double)tileCounts.Item2[i] / measuredCounts.Item2[i];
            }

            // The in-memory record is replaced only after a successful save, so a failed save
            // keeps the previous one.
            if (record.SaveForDevice(this.Device))
            {
                this._FieldRecord = record;
                return new(record.TempWarning ? CommandStatus.WarningTemperature : CommandStatus.Success, modeData);
            }
            else
            {
                return new(CommandStatus.ErrorInternal, modeData);
            }
        }

        /// <summary>
        /// Zeroing Time makes IsExpired true, so calibration becomes due while the gains stay
        /// stored. With no loaded record, it returns Success without saving anything.
        /// </summary>
        public override Task<DeviceResult> InvalidateFieldCalibrationAsync()
        {
            var status = CommandStatus.Success;
            var record = this._FieldRecord;

            if (record != null)
            {
                record.Time = 0;
                if (record.SaveForDevice(this.Device))
                {
                    this._FieldRecord = record;
                    status = record.TempWarning ? CommandStatus.WarningTemperature : CommandStatus.Success;
                }
                else
                {
                    status = CommandStatus.ErrorInternal;
                }
            }

            return Task.FromResult(new DeviceResult(status, null));
        }

        /// <summary>
        /// Returns null when the JSON does not parse, and otherwise whether the tile's serial
        /// matches the device's, ignoring case.
        /// </summary>
        public override bool? IsTileStringValid(string tileString)
        {
            var tile = ReferenceTile.FromJson(tileString!);
            if (tile is null)
            {
                return null;
            }

            return this.SerialNumber.Equals(tile.serial, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applies the steps in a fixed order: temperature compensation from temperatures.Item1 to
        /// Item2, then field gain, then factory calibration. Each step is skipped when its flag is
        /// false, except the factory calibration, which always runs.
        /// </summary>
        static MeasurementData.QC CalibrateData(byte status,
                                                Tuple<int[], int[]> raw,
                                                bool tileEnabled,
                                                CalibrationRecord? tileRecord,
                                                bool tCompEnabled,
                                                Tuple<int, int> temperatures,
                                                Tuple<TemperatureCoefficients, TemperatureCoefficients> tCoeff,
                                                Tuple<CalibrationCoefficients, CalibrationCoefficients> cCoeff)
        {

            // A null record falls back to unit gains.
            tileRecord = tileRecord ?? CalibrationRecord.Default();

            var tCalData = tCompEnabled ? raw.ApplyTemperatureCompensation(temperatures.Item1, temperatures.Item2, tCoeff) : raw;
            var calTCalData = (tileEnabled ? tileRecord.ApplyGain(tCalData) : tCalData).ApplyCalibration(cCoeff);

            // The factory temperature is passed before the field temperature, the reverse of the
            // tuple's order.
            return new(status, calTCalData.Item1, calTCalData.Item2, temperatures.Item2, temperatures.Item1, tCompEnabled, tileEnabled, SUPPORTED_DEVICE);
        }

        #endregion Base Implementation

        /// <summary>
        /// Reference tile as read from JSON: the serial it belongs to, the temperature it was
        /// scanned at, and raw counts for each channel. The lowercase property names are the JSON
        /// keys.
        /// </summary>
        internal class ReferenceTile
        {
            public string? serial { get; set; }
            public int scanTemp { get; set; }
            public int xD50 { get; set; }
            public int yD50 { get; set; }
            public int zD50 { get; set; }
            public int xD65 { get; set; }
            public int yD65 { get; set; }
            public int zD65 { get; set; }

            /// <summary>
            /// Orders the counts as (D50, D65) to match MeasureRaw's (5000K, 6500K) pair.
            /// </summary>
            public Tuple<int[], int[]> GetRawPair() => new(new int[] { xD50, yD50, zD50 }, new int[] { xD65, yD65, zD65 });

            /// <summary>
            /// Any deserialization error yields null, which callers treat as an invalid tile.
            /// </summary>
            public static ReferenceTile? FromJson(string jsonString)
            {
                try
                {
                    jsonString = jsonString ?? string.Empty;
                    return JsonUtils.Deserialize<ReferenceTile>(jsonString);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            /// <summary>
            /// Returns an empty string if serialization throws.
            /// </summary>
            public string ToJson()
            {
                try
                {
                    return JsonUtils.Serialize(this);
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Field calibration state for one device: three gains per channel, the field temperature
        /// at calibration, a millisecond timestamp, and a temperature warning flag.
        /// </summary>
        internal class CalibrationRecord
        {
            public double[] GainCh1 { get; set; } = null!;
            public double[] GainCh2 { get; set; } = null!;
            public int ScanTemp { get; set; }
            public ulong Time { get; set; }
            public bool TempWarning { get; set; }

            /// <summary>
            /// Unit gains leave counts unchanged. Time 0 and TempWarning true make a default record
            /// count as due.
            /// </summary>
            public static CalibrationRecord Default()
            {
                return new()
                {
                    GainCh1 = new double[] { 1, 1, 1 },
                    GainCh2 = new double[] { 1, 1, 1 },
                    ScanTemp = 0,
                    Time = 0,
                    TempWarning = true
                };
            }

            /// <summary>
            /// A parse failure yields a default record rather than an exception.
            /// </summary>
            private static CalibrationRecord FromJson(byte[] bytes)
            {
                try
                {
                    bytes = bytes ?? Array.Empty<byte>();
                    return JsonUtils.Deserialize<CalibrationRecord>(bytes);
                }
                catch (Exception)
                {
                    return Default();
                }
            }

            private static CalibrationRecord FromJson(string jsonString)
            {
                try
                {
                    jsonString = jsonString ?? string.Empty;
                    return JsonUtils.Deserialize<CalibrationRecord>(jsonString);
                }
                catch (Exception)
                {
                    return Default();
                }
            }

            /// <summary>
            /// Stored values are Base64 text of UTF-8 JSON; a key that is absent yields a default
            /// record.
            /// </summary>
            public static CalibrationRecord LoadForDevice(IDeviceTypeA? device)
            {
                if (device == null)
                {
                    return null!;
                }

                // Same key derivation as SaveForDevice, so a record saved for a serial is found
                // again by that serial.
                var key = (device.SerialNumber + QC_CALIBRATION_SUFFIX).HashMD5();
                if (ConfigurationUtils.TryLoadOption(key, out var value))
                {
                    var bytes = Convert.FromBase64String(value);
                    return FromJson(bytes);
                }
                else
                {
                    return Default();
                }
            }

            private string ToJsonString()
            {
                try
                {
                    return JsonUtils.Serialize(this);
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }

            private byte[] ToJsonBytes()
            {
                try
                {
                    return JsonUtils.SerializeToUtf8Bytes(this);
                }
                catch (Exception)
                {
                    return Array.Empty<byte>();
                }
            }

            /// <summary>
            /// Returns false for a missing device or an empty serialization; otherwise it returns
            /// the result of ConfigurationUtils.SaveOption.
            /// </summary>
            public bool SaveForDevice(IDeviceTypeA? device)
            {
                if (device == null)
                {
                    return false;
                }

                var key = (device.SerialNumber + QC_CALIBRATION_SUFFIX).HashMD5();
                var bytes = this.ToJsonBytes();
                if (bytes.Length == 0)
                {
                    return false;
                }

                var value = Convert.ToBase64String(bytes);
                return ConfigurationUtils.SaveOption(key, value);
            }

            /// <summary>
            /// Subtracting in ulong then casting to long turns a Time later than now into a
            /// negative age, which also counts as expired.
            /// </summary>
            public bool IsExpired()
            {
                // For example, Time 0 gives an age equal to the current epoch time, far over
                // 43,200,000 ms, so it is expired.
                var elapsed = (long)(DataUtils.CurrentTimeMillis() - Time);
                return elapsed < 0 || elapsed > FIELD_CALIBRATION_INTERVAL_MS;
            }

            public DateTime GetDateTime()
            {
                return DataUtils.AsDateTime(Time);
            }

            #region Calibration

            /// <summary>
            /// Channel 1 and 2 select their stored gains; any other channel uses unit gains. The
            /// loop runs over the gain length (three), so raw needs at least that many entries.
            /// </summary>
            public int[] ApplyGain(int[] raw, int channel)
            {
                var gain = (channel == 1) ? this.GainCh1
                          : (channel == 2) ? this.GainCh2 : new double[] { 1, 1, 1 };

                var calVal = new int[raw.Length];
                for (int i = 0; i < gain.Length; i++)
                {
                    var xraw = gain[i] * raw[i];
                    // Each product is rounded to the nearest int, so a gain of 1.02 on 1000 gives
                    // 1020. An infinite or NaN product becomes 0.
                    calVal[i] = double.IsFinite(xraw) ? (int)Math.Round(xraw) : 0;
                }

                return calVal;
            }

            /// <summary>
            /// Applies channel 1 gains to Item1 and channel 2 gains to Item2.
            /// </summary>
            public Tuple<int[], int[]> ApplyGain(Tuple<int[], int[]> raw) => new(ApplyGain(raw.Item1, 1), ApplyGain(raw.Item2, 2));

            #endregion Calibration
        }
    }
}
