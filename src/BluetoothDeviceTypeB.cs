/*
 * Drives a Bluetooth LE device over GATT. It covers connection setup, commands with one-byte
 * replies, parameter reads and writes, scans, and reads of spectral data, temperatures and scan
 * settings. Commands are built with a DataWriter as an opcode byte plus arguments.
 * WriteCommandAsync writes them to one control characteristic, and RunCommandAsync waits up to
 * five seconds for a reply on a notifying characteristic. The device operations return early
 * unless State is Idle and set a Busy state while they work, so calls must be awaited one at a
 * time. Operations are grouped into legacy and current firmware sets, chosen by UsesLegacyMode
 * from the characteristics found at connect time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace NordeLix
{
    using static IDeviceTypeBConst;

    /// <summary>
    /// Adds device-specific GATT handling to the shared connection logic in BluetoothDeviceCommon
    /// and implements IDeviceTypeB on top of it.
    /// </summary>
    internal class BluetoothDeviceTypeB : BluetoothDeviceCommon, IDeviceTypeB
    {
        private const string LOG_PREFIX = "BluetoothDeviceTypeB/";

        /// <summary>
        /// Both constructors forward the address, given as a number or a string, and the device
        /// type unchanged to the base class.
        /// </summary>
        internal BluetoothDeviceTypeB(UInt64 address, DeviceType type) : base(address, type) { }

        internal BluetoothDeviceTypeB(string address, DeviceType type) : base(address, type) { }

#region IDeviceTypeB

        /// <summary>
        /// True when the characteristic that GetSpectralDataAsync reads for ScanMode.M2 was not
        /// discovered. Every current-firmware method returns null or an empty array while this is
        /// true.
        /// </summary>
        public bool UsesLegacyMode => !Characteristics.ContainsKey(new Guid("72d51108-b0da-4368-952f-dd2a64db5b61"));

        /// <summary>
        /// Connects in a fixed order, and each failure disconnects with the status it returns.
        /// First the type and service check, then notifications, which must come before any
        /// RunCommandAsync so replies are seen. Then device info, then unlock, which runs before
        /// the note parameter is read, then the access check.
        /// </summary>
        public override async Task<DeviceStatus> ConnectAsync()
        {
            var status = await base.ConnectAsync();
            if (status != DeviceStatus.Success) { return status; }

            bool hasMatchingProduct = IDeviceTypeBConst.IsCompatible(Type);
            bool hasType02Service = Services.ContainsKey(new Guid("72d51000-b0da-4368-952f-dd2a64db5b61"));
            if (!hasMatchingProduct || !hasType02Service)
            {
                Disconnect(DeviceStatus.ErrorUnsupportedDevice);
                return DeviceStatus.ErrorUnsupportedDevice;
            }

            bool dataAvailable = await SubscribeToCharacteristicsAsync();
            if (!dataAvailable)
            {
                Disconnect(DeviceStatus.ErrorInternal);
                return DeviceStatus.ErrorInternal;
            }
            bool infoAvailable = await ReadDeviceCharacteristicInfoAsync();
            if (!infoAvailable)
            {
                Disconnect(DeviceStatus.ErrorUnsupportedDevice);
                return DeviceStatus.ErrorUnsupportedDevice;
            }
            var unlockStatus = await UnlockAsync();
            // A missing reply (null) and a zero reply are both treated as a failed unlock.
            if (unlockStatus.GetValueOrDefault() == 0)
            {
                Disconnect(DeviceStatus.ErrorInternal);
                return DeviceStatus.ErrorInternal;
            }
            // This is a full command round trip, so it relies on the subscriptions and the unlock
            // done above. A null result ends the connection.
            var noteParam = await IDeviceTypeBConst.GetParameterAsync(this, PARAMETER_NOTE);
            if (noteParam == null)
            {
                Disconnect(DeviceStatus.ErrorInternal);
                return DeviceStatus.ErrorInternal;
            }
            _Note = noteParam.StringValue;
            bool hasUserAccess = await AccessUtils.CanUseDeviceAsync(this);
            if (!hasUserAccess)
            {
                Disconnect(DeviceStatus.ErrorUnauthorized);
                return DeviceStatus.ErrorUnauthorized;
            }
            return DeviceStatus.Success;
        }

        /// <summary>
        /// Unlock frame: the START_UNLOCK opcode followed by the UNLOCK_APPLICATION bytes. It
        /// returns the raw reply byte, or null when the write fails or no reply arrives within five
        /// seconds.
        /// </summary>
        public override async Task<byte?> UnlockAsync()
        {
            var dataWriter = new DataWriter();
            dataWriter.WriteByte(START_UNLOCK);
            dataWriter.WriteBytes(UNLOCK_APPLICATION);
            return await RunCommandAsync(dataWriter.DetachBuffer(), new Guid("72d513ff-b0da-4368-952f-dd2a64db5b61"));
        }

        /// <summary>
        /// Gets a parameter in two steps: a command asks the device to publish the parameter, then
        /// ReadParameterCharacteristicsAsync reads its key, index and value back from three
        /// characteristics.
        /// </summary>
        public async Task<DeviceParameter?> GetParameterAsync(DeviceParameter param)
        {
            if (param == null) { return null; }

            var dataWriter = new DataWriter();
            dataWriter.WriteByte(START_GET_PARAMETER);
            dataWriter.WriteBytes(DataUtils.AsByteArray(param.Key));
            // The index is optional on a read. Without it the frame is only the opcode plus the
            // key bytes.
            if (param.Index.HasValue)
            {
                dataWriter.WriteBytes(DataUtils.AsByteArray((ushort)param.Index));
            }
            byte? result = await RunCommandAsync(dataWriter.DetachBuffer(), new Guid("72d513ff-b0da-4368-952f-dd2a64db5b61"));
            // A zero reply is treated like no reply, so the characteristics are not read at all.
            if (!result.HasValue || result == 0) { return null; }

            return await ReadParameterCharacteristicsAsync();
        }

        /// <summary>
        /// Returns null when no reply arrives, and otherwise true for a nonzero reply byte. Unlike
        /// a read, the index is always sent, as 0 when param.Index is null.
        /// </summary>
        public async Task<bool?> SetParameterAsync(DeviceParameter param)
        {
            if (param == null) { return null; }

            var dataWriter = new DataWriter();
            dataWriter.WriteByte(START_SET_PARAMETER);
            dataWriter.WriteBytes(DataUtils.AsByteArray(param.Key));
            ushort index = param.Index ?? 0;
            dataWriter.WriteBytes(DataUtils.AsByteArray(index));
            dataWriter.WriteBytes(param.RawValue);
            byte? result = await RunCommandAsync(dataWriter.DetachBuffer(), new Guid("72d513ff-b0da-4368-952f-dd2a64db5b61"));
            if (!result.HasValue) { return null; }

            return result > 0;
        }

        /// <summary>
        /// The key is optional. Without it only the START_SYNC_FLASH opcode is sent. The result
        /// follows the same null/true/false rule as SetParameterAsync.
        /// </summary>
        public async Task<bool?> SyncFlashAsync(ushort? key = null)
        {
            var dataWriter = new DataWriter();
            dataWriter.WriteByte(START_SYNC_FLASH);
            if (key.HasValue)
            {
                dataWriter.WriteBytes(DataUtils.AsByteArray((ushort)key));
            }
            byte? result = await RunCommandAsync(dataWriter.DetachBuffer(), new Guid("72d513ff-b0da-4368-952f-dd2a64db5b61"));
            if (!result.HasValue) { return null; }

            return result > 0;
        }

        /// <summary>
        /// Only writes the two-byte frame and waits for no reply. The result reports just whether
        /// the GATT write succeeded within five seconds.
        /// </summary>
        public async Task<bool?> FeedbackTestAsync(DeviceTypeBFeedbackEvent feedbackId)
        {
            var dataWriter = new DataWriter();
            dataWriter.WriteBytes(new byte[] { START_FB_TEST, (byte)feedbackId });
            return await WriteCommandAsync(dataWriter.DetachBuffer());
        }

#region Legacy firmware

        /// <summary>
        /// Starts a scan with the chosen mode byte and waits for the reply on the scan response
        /// characteristic rather than the general command response characteristic.
        /// </summary>
        public async Task<byte?> StartScanLegacyAsync(ScanModeLegacy mode = ScanModeLegacy.DEVICE_DEFAULT)
        {
            var dataWriter = new DataWriter();
            dataWriter.WriteBytes(new byte[] { START_SCAN, (byte)mode });
            return await RunCommandAsync(dataWriter.DetachBuffer(), new Guid("72d511fe-b0da-4368-952f-dd2a64db5b61"));
        }

        /// <summary>
        /// Reads the spectral data characteristic uncached, bypassing any cached value. An empty
        /// array means the device was busy, the characteristic is missing, or the read timed out
        /// after five seconds. In the last case State returns to Idle with ErrorTimeout.
        /// </summary>
        public async Task<byte[]> GetSpectralDataLegacyAsync()
        {
            if (State != DeviceState.Idle) { return Array.Empty<byte>(); }

            if (!Characteristics.TryGetValue(new Guid("72d51101-b0da-4368-952f-dd2a64db5b61"), out var characteristic))
            {
                return Array.Empty<byte>();
            }

            SetState(DeviceState.BusyDataTransfer, DeviceStatus.Success);
            var readResult = await WindowsUtils.AsyncOperationWithTimeout(
                characteristic.ReadValueAsync(cacheMode: BluetoothCacheMode.Uncached),
                TimeSpan.FromMilliseconds(5000),
                null,
                true
            );
            var status = DeviceStatus.ErrorTimeout;
            var resultBytes = Array.Empty<byte>();
            if (readResult != null)
            {
                status = DeviceStatus.Success;
                DataReader reader = DataReader.FromBuffer(readResult.Value);
                resultBytes = new byte[reader.UnconsumedBufferLength];
                reader.ReadBytes(resultBytes);
            }
            SetState(DeviceState.Idle, status);
            return resultBytes;
        }

        /// <summary>
        /// Reads the temperature characteristic as an array of shorts and scales them into floats.
        /// </summary>
        public async Task<float[]> GetTemperatureDataLegacyAsync()
        {
            if (State != DeviceState.Idle) { return Array.Empty<float>(); }

            if (!Characteristics.TryGetValue(new Guid("72d51103-b0da-4368-952f-dd2a64db5b61"), out var characteristic))
            {
                return Array.Empty<float>();
            }

            SetState(DeviceState.BusyDataTransfer, DeviceStatus.Success);
            var readResult = await WindowsUtils.AsyncOperationWithTimeout(
                characteristic.ReadValueAsync(cacheMode: BluetoothCacheMode.Uncached),
                TimeSpan.FromMilliseconds(5000),
                null,
                true
            );
            var status = DeviceStatus.ErrorTimeout;
            var tempsArray = Array.Empty<float>();
            if (readResult != null)
            {
                status = DeviceStatus.Success;
                var resultReader = DataReader.FromBuffer(readResult.Value);
                var resultBytes = new byte[resultReader.UnconsumedBufferLength];
                resultReader.ReadBytes(resultBytes);

                var tempsShortArray = DataUtils.AsShortArray(resultBytes);
                tempsArray = new float[tempsShortArray.Length];

                for (int i = 0; i < tempsShortArray.Length; i++)
                {
                    // Element 0 uses TEMPERATURE_SCALE_SOC and all later elements use
                    // TEMPERATURE_SCALE_EXT. For example, shorts [a, b, c] become [a*SOC, b*EXT,
                    // c*EXT].
                    float multiplier = (i == 0) ? TEMPERATURE_SCALE_SOC : TEMPERATURE_SCALE_EXT;
                    tempsArray[i] = multiplier * tempsShortArray[i];
                }
            }
            SetState(DeviceState.Idle, status);
            return tempsArray;
        }

        /// <summary>
        /// Builds a scan settings buffer. Index 0 holds the motion config (read as parameter 8705
        /// only for Spectro2, otherwise left 0), and indices 1 to 3 hold three characteristic
        /// values. The buffer is returned even after a timeout or failed read, with unfilled slots
        /// left at zero. The outcome is reported only through the status passed to SetState.
        /// </summary>
        public async Task<byte[]> GetScanSettingsLegacyAsync()
        {
            if (State != DeviceState.Idle) { return Array.Empty<byte>(); }

            byte[] result = new byte[RESPONSE_LENGTH_GET_SCAN_SETTINGS];
            // Init result to prevent null values when accessing an empty buffer
            for (int i = 0; i < result.Length; i++) { result[0] = 0; }

            if (Type == DeviceType.Spectro2)
            {
                // Method of retrieving motion config value is different on Spectro II,
                // so the value must be retrieved first and then stored in the correct buffer index
                var motionConfigParam = await IDeviceTypeBConst.GetParameterAsync(this, 8705);
                result[0] = motionConfigParam?.ByteValue ?? 0;
            }

            // Each read writes only its own index of the shared result buffer, so the concurrent
            // reads below do not overlap. An unknown UUID or a failed read returns false.
            async Task<bool> readScanSettingCharacteristicAsync(Guid uuid, BluetoothCacheMode cacheMode = BluetoothCacheMode.Uncached)
            {
                byte[]? valueBytes = await ReadCharacteristicValueAsync(uuid, cacheMode);
                if (valueBytes == null) { return false; }

                // Store values to the result buffer based off characteristic UUID
                if (uuid == new Guid("72d51102-b0da-4368-952f-dd2a64db5b61")) { result[1] = DataUtils.AsByte(valueBytes); }
                else if (uuid == new Guid("72d51104-b0da-4368-952f-dd2a64db5b61")) { result[2] = DataUtils.AsByte(valueBytes); }
                else if (uuid == new Guid("72d51105-b0da-4368-952f-dd2a64db5b61")) { result[3] = DataUtils.AsByte(valueBytes); }
                else { return false; }

                return true;
            }

            // Reads all defined parameters through separate GATT characteristics
            var charUuids = new List<Guid> {
                new Guid("72d51102-b0da-4368-952f-dd2a64db5b61"),
                new Guid("72d51104-b0da-4368-952f-dd2a64db5b61"),
                new Guid("72d51105-b0da-4368-952f-dd2a64db5b61"),
            };
            var tasks = new List<Task<bool>>();

            SetState(DeviceState.BusyDataTransfer, DeviceStatus.Success);

            foreach (Guid uuid in charUuids)
            {
                tasks.Add(readScanSettingCharacteristicAsync(uuid));
            }
            // Waits for all reads together, with one five-second limit. A null array means the
            // limit was hit. Any false entry means at least one read failed.
            bool[]? readStatusArray = await TaskUtils.TaskWithTimeout(Task.WhenAll(tasks), TimeSpan.FromMilliseconds(5000), null);
            DeviceStatus status;
            if (readStatusArray == null)
            {
                status = DeviceStatus.ErrorTimeout;
            }
            else if (readStatusArray.Contains(false))
            {
                status = DeviceStatus.ErrorInternal;
            }
            else
            {
                status = DeviceStatus.Success;
            }

            SetState(DeviceState.Idle, status);

            return result;
        }

        /// <summary>
        /// The tile key must pass IsTileKeyValid. It is then sent as ASCII bytes after the legacy
        /// calibration opcode. Returns the raw reply byte, or null.
        /// </summary>
        public async Task<byte?> SpectroFieldCalibrationLegacyAsync(string tileKey)
        {
            if (!this.IsTileKeyValid(tileKey)) { return null; }

            var dataWriter = new DataWriter();
            dataWriter.WriteByte(START_FIELD_CALIBRATION);
            dataWriter.WriteBytes(Encoding.ASCII.GetBytes(tileKey));
            return await RunCommandAsync(dataWriter.DetachBuffer(), new Guid("72d513ff-b0da-4368-952f-dd2a64db5b61"));
        }

#endregion

#region Current firmware

        /// <summary>
        /// Current-firmware scan start. It sends only the START_SCAN_2 opcode with no mode byte and
        /// waits on the same scan response characteristic as the legacy version.
        /// </summary>
        public async Task<byte?> StartScanAsync()
        {
            if (UsesLegacyMode) { return null; }

            var dataWriter = new DataWriter();
            dataWriter.WriteByte(START_SCAN_2);
            return await RunCommandAsync(dataWriter.DetachBuffer(), new Guid("72d511fe-b0da-4368-952f-dd2a64db5b61"));
        }

        /// <summary>
        /// The scan mode selects which of three data characteristics is read. Any other mode value
        /// returns an empty array without changing State.
        /// </summary>
        public async Task<byte[]> GetSpectralDataAsync(ScanMode mode)
        {
            if (UsesLegacyMode) { return Array.Empty<byte>(); }

            if (State != DeviceState.Idle) { return Array.Empty<byte>(); }

            Guid charGuid;
            switch (mode)
            {
                case ScanMode.M0:
                    charGuid = new Guid("72d51106-b0da-4368-952f-dd2a64db5b61");
                    break;
                case ScanMode.M1:
                    charGuid = new Guid("72d51107-b0da-4368-952f-dd2a64db5b61");
                    break;
                case ScanMode.M2:
                    charGuid = new Guid("72d51108-b0da-4368-952f-dd2a64db5b61");
                    break;
                default:
                    return Array.Empty<byte>();
            }

            if (!Characteristics.TryGetValue(charGuid, out var characteristic))
            {
                return Array.Empty<byte>();
            }
            SetState(DeviceState.BusyDataTransfer, DeviceStatus.Success);
            var readResult = await WindowsUtils.AsyncOperationWithTimeout(
                characteristic.ReadValueAsync(cacheMode: BluetoothCacheMode.Uncached),
                TimeSpan.FromMilliseconds(5000),
                null,
                true
            );
            var status = DeviceStatus.ErrorTimeout;
            var resultBytes = Array.Empty<byte>();
            if (readResult != null)
            {
                status = DeviceStatus.Success;
                DataReader reader = DataReader.FromBuffer(readResult.Value);
                resultBytes = new byte[reader.UnconsumedBufferLength];
                reader.ReadBytes(resultBytes);
            }
            SetState(DeviceState.Idle, status);
            return resultBytes;
        }

        /// <summary>
        /// Current firmware uses the same temperature characteristic and scaling. This wrapper only
        /// refuses to run in legacy mode.
        /// </summary>
        public async Task<float[]> GetTemperatureDataAsync()
        {
            if (UsesLegacyMode) { return Array.Empty<float>(); }

            return await GetTemperatureDataLegacyAsync();
        }

        /// <summary>
        /// Same procedure as GetScanSettingsLegacyAsync, but with a shorter buffer. Index 0 is the
        /// Spectro2 motion config, and indices 1 and 2 come from two characteristics. The
        /// characteristic the legacy layout stores at index 1 is not read here.
        /// </summary>
        public async Task<byte[]> GetScanSettingsAsync()
        {
            if (UsesLegacyMode) { return Array.Empty<byte>(); }

            if (State != DeviceState.Idle) { return Array.Empty<byte>(); }

            byte[] result = new byte[RESPONSE_LENGTH_GET_SCAN_SETTINGS_2];
            // Init result to prevent null values when accessing an empty buffer
            for (int i = 0; i < result.Length; i++) { result[0] = 0; }

            if (Type == DeviceType.Spectro2)
            {
                // Method of retrieving motion config value is different on Spectro II,
                // so the value must be retrieved first and then stored in the correct buffer index
                var motionConfigParam = await IDeviceTypeBConst.GetParameterAsync(this, 8705);
                result[0] = motionConfigParam?.ByteValue ?? 0;
            }

            async Task<bool> readScanSettingCharacteristicAsync(Guid uuid, BluetoothCacheMode cacheMode = BluetoothCacheMode.Uncached)
            {
                byte[]? valueBytes = await ReadCharacteristicValueAsync(uuid, cacheMode);
                if (valueBytes == null) { return false; }

                // Store values to the result buffer based off characteristic UUID
                if (uuid == new Guid("72d51104-b0da-4368-952f-dd2a64db5b61")) { result[1] = DataUtils.AsByte(valueBytes); }
                else if (uuid == new Guid("72d51105-b0da-4368-952f-dd2a64db5b61")) { result[2] = DataUtils.AsByte(valueBytes); }
                else { return false; }

                return true;
            }

            // Reads all defined parameters through separate GATT characteristics
            var charUuids = new List<Guid> {
                new Guid("72d51104-b0da-4368-952f-dd2a64db5b61"),
                new Guid("72d51105-b0da-4368-952f-dd2a64db5b61"),
            };
            var tasks = new List<Task<bool>>();


            SetState(DeviceState.BusyDataTransfer, DeviceStatus.Success);
            foreach (Guid uuid in charUuids)
            {
                tasks.Add(readScanSettingCharacteristicAsync(uuid));
            }
            bool[]? readStatusArray = await TaskUtils.TaskWithTimeout(Task.WhenAll(tasks), TimeSpan.FromMilliseconds(5000), null);
            DeviceStatus status;
            if (readStatusArray == null)
            {
                status = DeviceStatus.ErrorTimeout;
            }
            else if (readStatusArray.Contains(false))
            {
                status = DeviceStatus.ErrorInternal;
            }
            else
            {
                status = DeviceStatus.Success;
            }
            SetState(DeviceState.Idle, status);

            return result;
        }

        /// <summary>
        /// Differs from the legacy calibration only in its opcode, and it returns null in legacy
        /// mode.
        /// </summary>
        public async Task<byte?> SpectroFieldCalibrationAsync(string tileKey)
        {
            if (UsesLegacyMode) { return null; }

            if (!this.IsTileKeyValid(tileKey)) { return null; }

            var dataWriter = new DataWriter();
            dataWriter.WriteByte(START_2_FIELD_CALIBRATION);
            dataWriter.WriteBytes(Encoding.ASCII.GetBytes(tileKey));
            return await RunCommandAsync(dataWriter.DetachBuffer(), new Guid("72d513ff-b0da-4368-952f-dd2a64db5b61"));
        }

#endregion

        /// <summary>
        /// Frame: opcode, key bytes, one offset byte, then exactly 16 value bytes. Any other value
        /// length returns null without contacting the device.
        /// </summary>
        public async Task<bool?> SetParameterBatchAsync(DeviceParameter param, byte offset)
        {
            // Only these device types accept batch writes and saving field calibration. Other
            // types get null without contacting the device.
            bool typeBFirmware = (Type == DeviceType.Spectro2 || Type == DeviceType.Mini3 || Type == DeviceType.SpectroL);
            if (!typeBFirmware) { return null; }

            if (param.RawValue.Length != 16) { return null; }

            var dataWriter = new DataWriter();
            dataWriter.WriteByte(START_SET_PARAMETER_BATCH);
            dataWriter.WriteBytes(DataUtils.AsByteArray(param.Key));
            dataWriter.WriteByte(offset);
            dataWriter.WriteBytes(param.RawValue);
            byte? result = await RunCommandAsync(dataWriter.DetachBuffer(), new Guid("72d513ff-b0da-4368-952f-dd2a64db5b61"));
            if (!result.HasValue) { return null; }

            return result.GetValueOrDefault() > 0;
        }

        /// <summary>
        /// Sends the given time value, converted by DataUtils.AsByteArray, after the save opcode.
        /// It is limited to the same device types as batch writes.
        /// </summary>
        public async Task<bool?> SaveFieldCalibrationAsync(ulong time)
        {
            bool typeBFirmware = (Type == DeviceType.Spectro2 || Type == DeviceType.Mini3 || Type == DeviceType.SpectroL);
            if (!typeBFirmware) { return null; }

            var dataWriter = new DataWriter();
            dataWriter.WriteByte(START_SAVE_FIELD_CALIBRATION);
            dataWriter.WriteBytes(DataUtils.AsByteArray(time));
            byte? result = await RunCommandAsync(dataWriter.DetachBuffer(), new Guid("72d513ff-b0da-4368-952f-dd2a64db5b61"));
            if (!result.HasValue) { return null; }

            return result.GetValueOrDefault() > 0;
        }

#endregion

#region Read Initial Values

        /// <summary>
        /// Reads the standard Bluetooth Serial Number, Firmware, Hardware and Software Revision and
        /// Battery Level characteristics, plus the external power characteristic. They are read
        /// concurrently, with one five-second limit. Returns true only if every read succeeds in
        /// time.
        /// </summary>
        private async Task<bool> ReadDeviceCharacteristicInfoAsync()
        {
            var charsToRead = new List<Guid> {
                new Guid("00002a25-0000-1000-8000-00805f9b34fb"),
                new Guid("00002a26-0000-1000-8000-00805f9b34fb"),
                new Guid("00002a27-0000-1000-8000-00805f9b34fb"),
                new Guid("00002a28-0000-1000-8000-00805f9b34fb"),
                new Guid("00002a19-0000-1000-8000-00805f9b34fb"),
                new Guid("72d51001-b0da-4368-952f-dd2a64db5b61"),
            };

            // BusyDataTransfer covers the whole batch. It is set back to Idle with the combined
            // status whether or not the reads succeed.
            SetState(DeviceState.BusyDataTransfer, DeviceStatus.Success);
            var tasks = new List<Task<bool>>();
            foreach (Guid uuid in charsToRead)
            {
                tasks.Add(ReadAndHandleCharacteristicValueAsync(uuid, BluetoothCacheMode.Uncached));
            }
            bool[]? readStatusArray = await TaskUtils.TaskWithTimeout(Task.WhenAll(tasks), TimeSpan.FromMilliseconds(5000), null);
            DeviceStatus status;
            if (readStatusArray == null)
            {
                status = DeviceStatus.ErrorTimeout;
            }
            else if (readStatusArray.Contains(false))
            {
                status = DeviceStatus.ErrorInternal;
            }
            else
            {
                status = DeviceStatus.Success;
            }
            SetState(DeviceState.Idle, status);
            return status == DeviceStatus.Success;
        }

        /// <summary>
        /// Stores each recognized value. The string fields come from the Device Information reads,
        /// and battery levels are queued instead of stored in a field. Returns false for any UUID
        /// not listed here, after the base class has seen it.
        /// </summary>
        protected override bool HandleCharacteristicValue(Guid uuid, byte[] bytes)
        {
            base.HandleCharacteristicValue(uuid, bytes);

            if (uuid == new Guid("00002a25-0000-1000-8000-00805f9b34fb")) { _SerialNumber = DataUtils.AsString(bytes, null); }
            else if (uuid == new Guid("00002a26-0000-1000-8000-00805f9b34fb")) { _FirmwareVersion = DataUtils.AsString(bytes, null); }
            else if (uuid == new Guid("00002a27-0000-1000-8000-00805f9b34fb")) { _HardwareVersion = DataUtils.AsString(bytes, null); }
            else if (uuid == new Guid("00002a28-0000-1000-8000-00805f9b34fb")) { _SoftwareVersion = DataUtils.AsString(bytes, null); }
            else if (uuid == new Guid("00002a19-0000-1000-8000-00805f9b34fb")) { BatteryQueue.Enqueue(DataUtils.AsByte(bytes)); }
            else if (uuid == new Guid("72d51001-b0da-4368-952f-dd2a64db5b61")) { _ExtPowerState = DataUtils.AsBool(bytes); }
            else { return false; }

            return true;
        }

#endregion

#region Subscribe to Notifications

        /// <summary>
        /// Subscribes to battery, external power and both command response characteristics.
        /// RunCommandAsync depends on the response subscriptions to receive replies.
        /// </summary>
        private async Task<bool> SubscribeToCharacteristicsAsync()
        {
            var charsToNotify = new List<Guid> {
                new Guid("00002a19-0000-1000-8000-00805f9b34fb"),
                new Guid("72d51001-b0da-4368-952f-dd2a64db5b61"),
                new Guid("72d511fe-b0da-4368-952f-dd2a64db5b61"),
                new Guid("72d513ff-b0da-4368-952f-dd2a64db5b61"),
            };

            return await SubscribeToCharacteristicsAsync(charsToNotify);
        }

        /// <summary>
        /// Turns external power and battery notifications into events. Command response
        /// notifications get no handling here, because RunCommandAsync attaches its own temporary
        /// handler for each command.
        /// </summary>
        protected override void OnCharacteristicValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            base.OnCharacteristicValueChanged(sender, args);

            if (sender.Uuid == new Guid("72d51001-b0da-4368-952f-dd2a64db5b61"))
            {
                DataReader reader = DataReader.FromBuffer(args.CharacteristicValue);
                byte[] bytes = new byte[reader.UnconsumedBufferLength];
                reader.ReadBytes(bytes);
                OnExtPowerStateChanged(DataUtils.AsBool(bytes));
            }
            else if (sender.Uuid == new Guid("00002a19-0000-1000-8000-00805f9b34fb"))
            {
                DataReader reader = DataReader.FromBuffer(args.CharacteristicValue);
                byte[] bytes = new byte[reader.UnconsumedBufferLength];
                reader.ReadBytes(bytes);
                OnBatteryStateChanged(DataUtils.AsByte(bytes));
            }
        }

#endregion

#region Responses

        /// <summary>
        /// Writes the command frame to the control characteristic. A timeout yields
        /// GattCommunicationStatus.Unreachable, which counts as failure. State is
        /// BusyRunningCommand only during the write and returns to Idle before any reply arrives.
        /// </summary>
        private async Task<bool> WriteCommandAsync(IBuffer commandBuffer)
        {
            if (State != DeviceState.Idle) { return false; }

            if (!Characteristics.TryGetValue(new Guid("72d51f01-b0da-4368-952f-dd2a64db5b61"), out var characteristic))
            {
                return false;
            }

            SetState(DeviceState.BusyRunningCommand, DeviceStatus.Success);

            var writeResult = await WindowsUtils.AsyncOperationWithTimeout(
                characteristic.WriteValueAsync(commandBuffer),
                TimeSpan.FromMilliseconds(5000),
                GattCommunicationStatus.Unreachable,
                true
            );

            bool success = writeResult == GattCommunicationStatus.Success;

            SetState(DeviceState.Idle, success ? DeviceStatus.Success : DeviceStatus.ErrorInternal);

            return success;
        }

        /// <summary>
        /// Sends one command and waits for its one-byte reply. The handler is attached before the
        /// write so that an early reply is not missed. Each exit path detaches it.
        /// </summary>
        private async Task<byte?> RunCommandAsync(IBuffer commandBuffer, Guid notifyGuid)
        {
            // Check if device has ready state before trying to write command
            if (State != DeviceState.Idle) { return null; }

            // Get notify characteristic which indicates command has finished
            if (!Characteristics.TryGetValue(notifyGuid, out var notifyCharacteristic))
            {
                return null;
            }
            // Create a task completion source which will be completed once a response is received
            var completionSource = new TaskCompletionSource<byte?>(TaskCreationOptions.RunContinuationsAsynchronously);

            void onResponseValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
            {
                // The handler detaches itself after the first notification, so a command takes
                // exactly one reply. TrySetResult ignores any later result once the task has
                // completed.
                notifyCharacteristic.ValueChanged -= onResponseValueChanged;

                DataReader reader = DataReader.FromBuffer(args.CharacteristicValue);
                byte[] bytes = new byte[reader.UnconsumedBufferLength];
                reader.ReadBytes(bytes);

                completionSource.TrySetResult(DataUtils.AsByte(bytes));
            }

            // Subscribe to value changed on command response characteristic
            notifyCharacteristic.ValueChanged += onResponseValueChanged;

            // Write the command to the control characteristic
            if (!await WriteCommandAsync(commandBuffer))
            {
                // Unsubscribe from notifications
                notifyCharacteristic.ValueChanged -= onResponseValueChanged;
                return null;
            }
            // Await for response from the notify characteristic; a missing reply gives null
            byte? result = await TaskUtils.TaskWithTimeout(completionSource.Task, TimeSpan.FromMilliseconds(5000), null);
            notifyCharacteristic.ValueChanged -= onResponseValueChanged;
            SetState(DeviceState.Idle, result.HasValue ? DeviceStatus.Success : DeviceStatus.ErrorTimeout);
            return result;
        }

        /// <summary>
        /// Reads the key, index and value characteristics that the device fills after a
        /// get-parameter command. The local variables are shared with the concurrent reads below.
        /// </summary>
        private async Task<DeviceParameter?> ReadParameterCharacteristicsAsync()
        {
            if (State != DeviceState.Idle) { return null; }

            // Token parameters to be read
            ushort paramKey = 0;
            // Stays null unless the index characteristic is read. On success it always holds a
            // value, even if the parameter has no index.
            ushort? paramIndex = null;
            byte[]? paramValue = null;

            var charUuids = new List<Guid> {
                new Guid("72d51301-b0da-4368-952f-dd2a64db5b61"),
                new Guid("72d51303-b0da-4368-952f-dd2a64db5b61"),
                new Guid("72d51302-b0da-4368-952f-dd2a64db5b61"),
            };
            var tasks = new List<Task<bool>>();

            // Process the data received from the notifying characteristics
            async Task<bool> handleCharacteristicValueAsync(Guid uuid, BluetoothCacheMode cacheMode = BluetoothCacheMode.Uncached)
            {
                byte[]? bytes = await ReadCharacteristicValueAsync(uuid, cacheMode);
                if (bytes == null) { return false; }

                if (uuid == new Guid("72d51301-b0da-4368-952f-dd2a64db5b61")) { paramKey = DataUtils.AsUShort(bytes); }
                else if (uuid == new Guid("72d51303-b0da-4368-952f-dd2a64db5b61")) { paramIndex = DataUtils.AsUShort(bytes); }
                else if (uuid == new Guid("72d51302-b0da-4368-952f-dd2a64db5b61")) { paramValue = bytes; }
                else { return false; }

                return true;
            }

            SetState(DeviceState.BusyDataTransfer, DeviceStatus.Success);

            foreach (Guid uuid in charUuids)
            {
                tasks.Add(handleCharacteristicValueAsync(uuid));
            }
            bool[]? readStatusArray = await TaskUtils.TaskWithTimeout(Task.WhenAll(tasks), TimeSpan.FromMilliseconds(5000), null);
            DeviceStatus status;
            if (readStatusArray == null)
            {
                status = DeviceStatus.ErrorTimeout;
            }
            else if (readStatusArray.Contains(false))
            {
                status = DeviceStatus.ErrorInternal;
            }
            else
            {
                status = DeviceStatus.Success;
            }

            SetState(DeviceState.Idle, status);

            // A parameter is built only when all three reads succeed in time. Otherwise the partly
            // filled locals are discarded.
            if (status == DeviceStatus.Success)
            {
                return new DeviceParameter(paramKey, paramIndex, paramValue);
            }
            return null;
        }

#endregion
    }
}
