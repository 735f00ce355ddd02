/*
 * Drives one kind of Bluetooth LE measuring device over GATT. ConnectAsync runs the base
 * connection, checks the device type and a specific service, reads serial number and note, asks
 * AccessUtils whether the device may be used, reads version, battery, power, calibration and
 * temperature characteristics, then subscribes to notifications. Values read or notified are
 * decoded in HandleCharacteristicValue into nullable private fields, and the public properties
 * (coefficient map, temperatures, readiness) are derived from those fields. The LED and scan
 * commands need the Idle state, set BusyRunningCommand while the write is pending, and return to
 * Idle with a status. A scan writes a trigger byte to one characteristic and waits for a
 * notification on another, which a per-call handler turns into three integers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace NordeLix
{
    internal class BluetoothDeviceTypeA
        : BluetoothDeviceCommon
        , IDeviceTypeA
    {
        private const string LOG_PREFIX = "BluetoothDeviceTypeA/";

        #region Public
        internal BluetoothDeviceTypeA(ulong address, DeviceType type)
            : base(address, type)
        {
        }

        internal BluetoothDeviceTypeA(string address, DeviceType type)
            : base(address, type)
        {
        }

        /// <summary>
        /// Maps a calibration slot to its three stored arrays. It returns true and a new
        /// CalibrationCoefficients only when all three arrays of that slot have been read. An
        /// incomplete slot, or any slot number other than the two handled, gives false and null.
        /// </summary>
        private bool TryGetCoeff(int slot, out CalibrationCoefficients coeff)
        {
            coeff = null;
            switch (slot)
            {
                case IDeviceTypeAConst.COEFF_SLOT_D50_2:
                    if (_XC0 != null && _YC0 != null && _ZC0 != null)
                    {
                        coeff = new CalibrationCoefficients(_XC0, _YC0, _ZC0);
                    }
                    break;
                case IDeviceTypeAConst.COEFF_SLOT_D65_10:
                    if (_XC1 != null && _YC1 != null && _ZC1 != null)
                    {
                        coeff = new CalibrationCoefficients(_XC1, _YC1, _ZC1);
                    }
                    break;
            }
            return coeff != null;
        }

        /// <summary>
        /// Builds a new map on every get. Slot 0 maps to D50_2 and slot 1 to D65_10; a slot with
        /// incomplete data has no entry, so the map may be empty.
        /// </summary>
        public Dictionary<ReferenceWhite, CalibrationCoefficients> CoefficientMap
        {
            get
            {
                Dictionary<ReferenceWhite, CalibrationCoefficients> map = new Dictionary<ReferenceWhite, CalibrationCoefficients>();
                if (TryGetCoeff(IDeviceTypeAConst.COEFF_SLOT_D50_2, out CalibrationCoefficients coeff0))
                {
                    map[ReferenceWhite.D50_2] = coeff0;
                }
                if (TryGetCoeff(IDeviceTypeAConst.COEFF_SLOT_D65_10, out CalibrationCoefficients coeff1))
                {
                    map[ReferenceWhite.D65_10] = coeff1;
                }
                return map;
            }
        }

        /// <summary>
        /// Returns -32768 (Int16.MinValue) until the factory temperature characteristic has been
        /// read, so callers can tell a missing reading from a stored one.
        /// </summary>
        public int FactoryTemperature => _FactoryTemperature ?? Int16.MinValue;

        /// <summary>
        /// Falls back to FactoryTemperature when no field temperature has arrived, so with neither
        /// value present it also yields -32768. Field temperature is not in the initial reads; in
        /// this class it is filled from its notifications.
        /// </summary>
        public int FieldTemperature => _FieldTemperature ?? FactoryTemperature;

        /// <summary>
        /// The steps run in a fixed order: base connection, type and service check,
        /// pre-authentication reads, the access check, the info reads, and subscriptions last. Each
        /// failure after the base step disconnects with the status it returns. A base failure is
        /// returned as is, without a Disconnect call here.
        /// </summary>
        public override async Task<DeviceStatus> ConnectAsync()
        {
            DeviceStatus status = await base.ConnectAsync();
            if (status != DeviceStatus.Success)
            {
                return status;
            }

            // Both the compatible type and this service UUID among the discovered services are
            // required; if either is missing, the device is reported as unsupported.
            bool isCompatible = IDeviceTypeAConst.IsCompatible(Type);
            bool hasService = Services.ContainsKey(new Guid("bebc4000-c4ba-e4a6-4422-dbb176d3a537"));
            if (!isCompatible || !hasService)
            {
                Disconnect(DeviceStatus.ErrorUnsupportedDevice);
                return DeviceStatus.ErrorUnsupportedDevice;
            }

            // Serial number and note are read before AccessUtils.CanUseDeviceAsync is called, so
            // whichever of them the device exposes is already stored when the access check runs.
            if (!await PrepareForAuthenticationAsync())
            {
                Disconnect(DeviceStatus.ErrorUnsupportedDevice);
                return DeviceStatus.ErrorUnsupportedDevice;
            }

            if (!await AccessUtils.CanUseDeviceAsync(this))
            {
                Disconnect(DeviceStatus.ErrorUnauthorized);
                return DeviceStatus.ErrorUnauthorized;
            }

            // A timeout or any failed read here is reported as ErrorUnsupportedDevice, not as a
            // timeout.
            if (!await ReadDeviceCharacteristicInfoAsync())
            {
                Disconnect(DeviceStatus.ErrorUnsupportedDevice);
                return DeviceStatus.ErrorUnsupportedDevice;
            }
            
            // A failure to subscribe is reported as ErrorInternal, after all initial values have
            // already been read.
            if (!await SubscribeToCharacteristicsAsync())
            {
                Disconnect(DeviceStatus.ErrorInternal);
                return DeviceStatus.ErrorInternal;
            }

            return DeviceStatus.Success;
        }

        /// <summary>
        /// Writes one command byte to the LED characteristic. It returns false at once, without
        /// queuing, when the device is not Idle or the characteristic is absent.
        /// </summary>
        public async Task<bool> SetLedAsync(byte command)
        {
            if (State != DeviceState.Idle)
            {
                return false;
            }

            if (!Characteristics.TryGetValue(new Guid("bebc4003-c4ba-e4a6-4422-dbb176d3a537"), out GattCharacteristic? characteristic))
            {
                return false;
            }

            DataWriter writer = new DataWriter();
            writer.WriteByte(command);

            SetState(DeviceState.BusyRunningCommand, DeviceStatus.Success);
            // The write is given five seconds, with Unreachable passed as the fallback result. Any
            // non-success outcome, whether a timeout or a GATT error, ends in Idle with
            // ErrorTimeout.
            var perfomedStatus = await WindowsUtils.AsyncOperationWithTimeout(
                characteristic.WriteValueAsync(writer.DetachBuffer()),
                TimeSpan.FromMilliseconds(5000),
                GattCommunicationStatus.Unreachable,
                true);
            if (perfomedStatus == GattCommunicationStatus.Success)
            {
                SetState(DeviceState.Idle, DeviceStatus.Success);
                return true;
            }
            SetState(DeviceState.Idle, DeviceStatus.ErrorTimeout);
            return false;
        }

        /// <summary>
        /// Returns an empty array on every failure path: not Idle, not ready, a missing data or
        /// trigger characteristic, a failed write, no notification within the wait, or a payload of
        /// the wrong size. A successful scan returns three values.
        /// </summary>
        public async Task<int[]> RequestScanAsync()
        {
            if ((State != DeviceState.Idle) || !IsReady)
            {
                return Array.Empty<int>();
            }
            
            if (!Characteristics.TryGetValue(new Guid("bebc4002-c4ba-e4a6-4422-dbb176d3a537"), out GattCharacteristic? dataCharacteristic))
            {
                return Array.Empty<int>();
            }

            // RunContinuationsAsynchronously stops the code awaiting this task from running inline
            // on the thread that raises ValueChanged and calls TrySetResult.
            TaskCompletionSource<int[]> completionSource = new TaskCompletionSource<int[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // This handler is attached for one scan, alongside the class-wide
            // OnCharacteristicValueChanged. TrySetResult means only the first notification counts,
            // and later ones do not throw.
            TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> onValueChanged = (sender, args) =>
            {
                DataReader dataReader = DataReader.FromBuffer(args.CharacteristicValue);
                byte[] bytes = new byte[dataReader.UnconsumedBufferLength];
                dataReader.ReadBytes(bytes);
                int[] value = Array.Empty<int>();
                ushort[] ushortArray = DataUtils.AsUShortArray(bytes);
                // The payload must decode to exactly four ushorts. Element 0 is dropped and the
                // rest are reordered, so [a, b, c, d] becomes [b, d, c]. Any other length yields
                // an empty array, which the caller reports as ErrorTimeout.
                if (ushortArray.Length == 4)
                {
                    value = new int[3];
                    value[0] = ushortArray[1];
                    value[1] = ushortArray[3];
                    value[2] = ushortArray[2];
                }
                completionSource.TrySetResult(value);
            };
            // The handler is attached before the trigger write so a notification sent right after
            // the write cannot be missed. Each exit path below detaches it again.
            dataCharacteristic.ValueChanged += onValueChanged;
            
            if (!Characteristics.TryGetValue(new Guid("bebc4001-c4ba-e4a6-4422-dbb176d3a537"), out GattCharacteristic? characteristic))
            {
                dataCharacteristic.ValueChanged -= onValueChanged;
                return Array.Empty<int>();
            }

            DataWriter writer = new DataWriter();
            writer.WriteByte(255);

            SetState(DeviceState.BusyRunningCommand, DeviceStatus.Success);
            var writeTask = WindowsUtils.AsyncOperationWithTimeout(
                characteristic.WriteValueAsync(writer.DetachBuffer()),
                TimeSpan.FromMilliseconds(5000),
                GattCommunicationStatus.Unreachable,
                true);
            // A failed or timed-out write detaches the handler and ends in ErrorTimeout without
            // waiting for data.
            if (await writeTask != GattCommunicationStatus.Success)
            {
                dataCharacteristic.ValueChanged -= onValueChanged;
                SetState(DeviceState.Idle, DeviceStatus.ErrorTimeout);
                return Array.Empty<int>();
            }

            // A second five-second wait for the notification, separate from the write timeout, so
            // a scan can take about ten seconds in all. On timeout, the empty fallback array is
            // returned.
            int[] values = await TaskUtils.TaskWithTimeout(
                completionSource.Task,
                TimeSpan.FromMilliseconds(5000),
                Array.Empty<int>());
            dataCharacteristic.ValueChanged -= onValueChanged;
            // An empty result, whether from a timeout or a malformed payload, is reported as
            // ErrorTimeout.
            SetState(DeviceState.Idle, values.Length == 0 ? DeviceStatus.ErrorTimeout : DeviceStatus.Success);
            return values;
        }

        /// <summary>
        /// False until the IsReady characteristic has been read or notified.
        /// </summary>
        public bool IsReady => _IsReady ?? false;
        #endregion

        #region Private
        /// <summary>
        /// Calibration arrays for slot 0 (X, Y, Z), each null until its characteristic is handled.
        /// TryGetCoeff needs all three arrays of a slot.
        /// </summary>
        private double[]? _XC0;
        private double[]? _YC0;
        private double[]? _ZC0;
        /// <summary>
        /// Calibration arrays for slot 1, with the same all-three rule.
        /// </summary>
        private double[]? _XC1;
        private double[]? _YC1;
        private double[]? _ZC1;
        /// <summary>
        /// Null until handled; FactoryTemperature and FieldTemperature supply the fallbacks.
        /// </summary>
        private int? _FactoryTemperature;
        private int? _FieldTemperature;
        private bool? _IsReady;

        /// <summary>
        /// Reads serial number and note uncached and in parallel under one five-second timeout,
        /// skipping any the device lacks. A timeout gives ErrorTimeout and any false result gives
        /// ErrorInternal. With neither characteristic present, WhenAll over an empty list completes
        /// at once with no results and counts as success. The state is BusyDataTransfer during the
        /// reads and Idle with the outcome afterwards.
        /// </summary>
        private async Task<bool> PrepareForAuthenticationAsync()
        {
            List<Guid> preAuthenticateCharacteristicList = new List<Guid>
            {
                new Guid("bebc400e-c4ba-e4a6-4422-dbb176d3a537"),           // SerialNumber
                new Guid("bebc401a-c4ba-e4a6-4422-dbb176d3a537")            // Note
            };
            List<Task<bool>> taskList = new List<Task<bool>>();
            SetState(DeviceState.BusyDataTransfer, DeviceStatus.Success);
            foreach (Guid uuid in preAuthenticateCharacteristicList)
            {
                if (Characteristics.ContainsKey(uuid))
                {
                    taskList.Add(ReadAndHandleCharacteristicValueAsync(uuid, BluetoothCacheMode.Uncached));
                }
            }
            bool[]? returnValues = await TaskUtils.TaskWithTimeout(Task.WhenAll(taskList), TimeSpan.FromMilliseconds(5000), null);
            DeviceStatus status;
            if (returnValues == null)
            {
                status = DeviceStatus.ErrorTimeout;
            }
            else if (returnValues.Contains(false))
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
        /// Same pattern as PrepareForAuthenticationAsync, applied to readiness, versions, battery,
        /// external power, both calibration sets and factory temperature. Characteristics the
        /// device lacks are skipped rather than failing the connection. HandleCharacteristicValue
        /// has a branch for each UUID listed here.
        /// </summary>
        private async Task<bool> ReadDeviceCharacteristicInfoAsync()
        {
            List<Guid> allCandidateCharacteristicList = new List<Guid>
            {
                new Guid("bebc4005-c4ba-e4a6-4422-dbb176d3a537"),           // IsReady
                new Guid("00002a26-0000-1000-8000-00805f9b34fb"),           // FirmwareVersion
                new Guid("00002a27-0000-1000-8000-00805f9b34fb"),           // HardwareVersion
                new Guid("00002a28-0000-1000-8000-00805f9b34fb"),           // SoftwareVersion
                new Guid("00002a19-0000-1000-8000-00805f9b34fb"),           // Battery
                new Guid("bebc4004-c4ba-e4a6-4422-dbb176d3a537"),           // ExtPowerState
                new Guid("bebc400b-c4ba-e4a6-4422-dbb176d3a537"),           // Coeff0
                new Guid("bebc400c-c4ba-e4a6-4422-dbb176d3a537"),
                new Guid("bebc400d-c4ba-e4a6-4422-dbb176d3a537"),
                new Guid("bebc400f-c4ba-e4a6-4422-dbb176d3a537"),           // Coeff1
                new Guid("bebc4010-c4ba-e4a6-4422-dbb176d3a537"),
                new Guid("bebc4011-c4ba-e4a6-4422-dbb176d3a537"),
                new Guid("bebc4019-c4ba-e4a6-4422-dbb176d3a537"),           // FactoryTemperature
            };
            List<Guid> candidateCharacteristicList = new List<Guid>();
            foreach (Guid uuid in allCandidateCharacteristicList)
            {
                if (Characteristics.ContainsKey(uuid))
                {
                    candidateCharacteristicList.Add(uuid);
                }
            }

            List<Task<bool>> taskList = new List<Task<bool>>();
            SetState(DeviceState.BusyDataTransfer, DeviceStatus.Success);
            foreach (Guid uuid in candidateCharacteristicList)
            {
                if (Characteristics.ContainsKey(uuid))
                {
                    taskList.Add(ReadAndHandleCharacteristicValueAsync(uuid, BluetoothCacheMode.Uncached));
                }
            }
            bool[]? returnValues = await TaskUtils.TaskWithTimeout(Task.WhenAll(taskList), TimeSpan.FromMilliseconds(5000), null);
            DeviceStatus status;
            if (returnValues == null)
            {
                status = DeviceStatus.ErrorTimeout;
            }
            else if (returnValues.Contains(false))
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
        /// Calls the base handler first, then decodes the value for the UUIDs this class knows. It
        /// returns true for those and false for any other UUID, whatever the base did with it.
        /// </summary>
        protected override bool HandleCharacteristicValue(Guid uuid, byte[] bytes)
        {
            base.HandleCharacteristicValue(uuid, bytes);
            if (uuid == new Guid("bebc400e-c4ba-e4a6-4422-dbb176d3a537"))
            {
                _SerialNumber = DataUtils.AsHexString(bytes);
            }
            else if (uuid == new Guid("bebc401a-c4ba-e4a6-4422-dbb176d3a537"))
            {
                _Note = DataUtils.AsString(bytes);
            }
            else if (uuid == new Guid("bebc4005-c4ba-e4a6-4422-dbb176d3a537"))
            {
                _IsReady = DataUtils.AsBool(bytes);
            }
            else if (uuid == new Guid("00002a26-0000-1000-8000-00805f9b34fb"))
            {
                _FirmwareVersion = DataUtils.AsString(bytes);
            }
            else if (uuid == new Guid("00002a27-0000-1000-8000-00805f9b34fb"))
            {
                _HardwareVersion = DataUtils.AsString(bytes);
            }
            else if (uuid == new Guid("00002a28-0000-1000-8000-00805f9b34fb"))
            {
                _SoftwareVersion = DataUtils.AsString(bytes);
            }
            else if (uuid == new Guid("00002a19-0000-1000-8000-00805f9b34fb"))
            {
                // Each battery reading is appended to BatteryQueue instead of overwriting a field,
                // so every read adds an entry.
                BatteryQueue.Enqueue(DataUtils.AsByte(bytes));
            }
            else if (uuid == new Guid("bebc4004-c4ba-e4a6-4422-dbb176d3a537"))
            {
                _ExtPowerState = DataUtils.AsBool(bytes);
            }
            
            else if (uuid == new Guid("bebc400b-c4ba-e4a6-4422-dbb176d3a537"))
            {
                _XC0 = DataUtils.AsDoubleArray(bytes);
            }
            else if (uuid == new Guid("bebc400c-c4ba-e4a6-4422-dbb176d3a537"))
            {
                _YC0 = DataUtils.AsDoubleArray(bytes);
            }
            else if (uuid == new Guid("bebc400d-c4ba-e4a6-4422-dbb176d3a537"))
            {
                _ZC0 = DataUtils.AsDoubleArray(bytes);
            }
            else if (uuid == new Guid("bebc400f-c4ba-e4a6-4422-dbb176d3a537"))
            {
                _XC1 = DataUtils.AsDoubleArray(bytes);
            }
            else if (uuid == new Guid("bebc4010-c4ba-e4a6-4422-dbb176d3a537"))
            {
                _YC1 = DataUtils.AsDoubleArray(bytes);
            }
            else if (uuid == new Guid("bebc4011-c4ba-e4a6-4422-dbb176d3a537"))
            {
                _ZC1 = DataUtils.AsDoubleArray(bytes);
            }
            else if (uuid == new Guid("bebc4019-c4ba-e4a6-4422-dbb176d3a537"))
            {
                // Field temperature in the next branch uses the same decoding. It is reached
                // through OnCharacteristicValueChanged, since it is not among the initial reads.
                _FactoryTemperature = DataUtils.AsUShort(bytes);
            }
            else if (uuid == new Guid("bebc4018-c4ba-e4a6-4422-dbb176d3a537"))
            {
                _FieldTemperature = DataUtils.AsUShort(bytes);
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Subscribes to battery, external power, scan data and IsReady, passing those four on
        /// whether or not the device exposes them. Field temperature is added only when its
        /// characteristic exists.
        /// </summary>
        private async Task<bool> SubscribeToCharacteristicsAsync()
        {
            List<Guid> characteristicList = new List<Guid>
            {
                new Guid("00002a19-0000-1000-8000-00805f9b34fb"),
                new Guid("bebc4004-c4ba-e4a6-4422-dbb176d3a537"),
                new Guid("bebc4002-c4ba-e4a6-4422-dbb176d3a537"),
                new Guid("bebc4005-c4ba-e4a6-4422-dbb176d3a537")
            };
            Guid fieldTemperatureUuid = new Guid("bebc4018-c4ba-e4a6-4422-dbb176d3a537");
            if (Characteristics.ContainsKey(fieldTemperatureUuid))
            {
                characteristicList.Add(fieldTemperatureUuid);
            }
            return await SubscribeToCharacteristicsAsync(characteristicList);
        }

        /// <summary>
        /// Field temperature and ready notifications update the stored value; power and battery notifications
        /// are passed to their change handlers. Scan data notifications are handled by the per-scan
        /// handler in RequestScanAsync.
        /// </summary>
        protected override void OnCharacteristicValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            base.OnCharacteristicValueChanged(sender, args);
            if (sender.Uuid == new Guid("bebc4018-c4ba-e4a6-4422-dbb176d3a537") || sender.Uuid == new Guid("bebc4005-c4ba-e4a6-4422-dbb176d3a537"))
            {
                DataReader dataReader = DataReader.FromBuffer(args.CharacteristicValue);
                byte[] bytes = new byte[dataReader.UnconsumedBufferLength];
                dataReader.ReadBytes(bytes);
                HandleCharacteristicValue(sender.Uuid, bytes);
            }
            else if (sender.Uuid == new Guid("bebc4004-c4ba-e4a6-4422-dbb176d3a537"))
            {
                DataReader dataReader = DataReader.FromBuffer(args.CharacteristicValue);
                byte[] bytes = new byte[dataReader.UnconsumedBufferLength];
                dataReader.ReadBytes(bytes);
                // Power notifications go to OnExtPowerStateChanged without updating _ExtPowerState
                // here, so that field keeps the value from the initial read.
                OnExtPowerStateChanged(DataUtils.AsBool(bytes));
            }
            else if (sender.Uuid == new Guid("00002a19-0000-1000-8000-00805f9b34fb"))
            {
                DataReader dataReader = DataReader.FromBuffer(args.CharacteristicValue);
                byte[] bytes = new byte[dataReader.UnconsumedBufferLength];
                dataReader.ReadBytes(bytes);
                // Battery notifications go to OnBatteryStateChanged rather than through
                // HandleCharacteristicValue, so they are not enqueued here.
                OnBatteryStateChanged(DataUtils.AsByte(bytes));
            }
        }
        #endregion
    }
}
