// Stand-in for the Windows Runtime API (Windows.Devices.Bluetooth, .GenericAttributeProfile, .Advertisement): a Windows-only system component that cannot run here.
using Stubs.Simulation;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    /// <summary>
    /// Reflects the simulated peripherals to Windows API callers. Each BluetoothLEDevice groups its
    /// peripheral's table into services and characteristics once, when it is created. Every GATT
    /// call first checks Reachable, which is false once the device is disposed or the peripheral is
    /// unplugged; that check gives Unreachable. While it is true, the check marks the device
    /// Connected. A characteristic raises ValueChanged only after Notify has been written to it.
    /// The watcher polls the plugged-in peripherals every 100 ms until it is stopped.
    /// </summary>
    public enum BluetoothCacheMode
    {
        Uncached = 1,
    }

    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1,
    }

    /// <summary>The machine's radio: always present here.</summary>
    public sealed class BluetoothAdapter
    {
        public static IAsyncOperation<BluetoothAdapter> GetDefaultAsync() => AsyncOperation.Run(() => new BluetoothAdapter());
    }

    /// <summary>
    /// A peripheral seen through the stand-in: its GATT operations answer while the simulated peripheral is
    /// plugged in; unplugging it sets ConnectionStatus to Disconnected and raises ConnectionStatusChanged.
    /// </summary>
    public sealed class BluetoothLEDevice : IDisposable
    {
        internal readonly SimulatedPeripheral Peripheral;
        internal readonly List<GattCharacteristic> Characteristics = [];
        private readonly List<GattDeviceService> services = [];
        private bool disposed;

        private BluetoothLEDevice(SimulatedPeripheral peripheral)
        {
            this.Peripheral = peripheral;
            foreach (var group in peripheral.Table.GroupBy(entry => entry.Service))
            {
                var characteristics = group.Select(entry => new GattCharacteristic(this, entry)).ToList();
                this.Characteristics.AddRange(characteristics);
                this.services.Add(new GattDeviceService(this, group.Key, characteristics));
            }
        }

        /// <summary>Null when no simulated peripheral with this address is plugged in.</summary>
        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress) => AsyncOperation.Run(() =>
            SimulatedPeripheral.Plugged.TryGetValue(bluetoothAddress, out var peripheral) ? peripheral.Attach(new BluetoothLEDevice(peripheral)) : null!);

        public BluetoothConnectionStatus ConnectionStatus { get; private set; }

        public event TypedEventHandler<BluetoothLEDevice, object>? ConnectionStatusChanged;

        /// <summary>
        /// The cache mode is ignored here: Uncached makes the real API query the device, while this
        /// stub always returns the service list built in the constructor.
        /// </summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode) => AsyncOperation.Run(() =>
            this.Reachable ? new GattDeviceServicesResult(GattCommunicationStatus.Success, this.services) : new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, []));

        public void Dispose()
        {
            this.disposed = true;
            this.Peripheral.Detach(this);
        }

        /// <summary>True while the peripheral answers; an answer (re)connects, as the real API connects on use.</summary>
        internal bool Reachable
        {
            get
            {
                bool reachable = !this.disposed && this.Peripheral.IsPlugged;
                if (reachable)
                {
                    this.SetConnectionStatus(BluetoothConnectionStatus.Connected);
                }
                return reachable;
            }
        }

        internal void SetConnectionStatus(BluetoothConnectionStatus status)
        {
            if (this.ConnectionStatus != status)
            {
                this.ConnectionStatus = status;
                this.Peripheral.Enqueue(() => this.ConnectionStatusChanged?.Invoke(this, null!));
            }
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1,
        ProtocolError = 2,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None = 0,
        Notify = 1,
    }

    public sealed class GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
    {
        public GattCommunicationStatus Status => status;
        public IReadOnlyList<GattDeviceService> Services => services;
    }

    public sealed class GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
    {
        public GattCommunicationStatus Status => status;
        public IReadOnlyList<GattCharacteristic> Characteristics => characteristics;
    }

    /// <summary>Value is null unless Status is Success, as in the real API.</summary>
    public sealed class GattReadResult(GattCommunicationStatus status, IBuffer value)
    {
        public GattCommunicationStatus Status => status;
        public IBuffer Value => value;
    }

    public sealed class GattValueChangedEventArgs(IBuffer characteristicValue)
    {
        public IBuffer CharacteristicValue => characteristicValue;
    }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly BluetoothLEDevice device;
        private readonly IReadOnlyList<GattCharacteristic> characteristics;

        internal GattDeviceService(BluetoothLEDevice device, Guid uuid, IReadOnlyList<GattCharacteristic> characteristics)
        {
            this.device = device;
            this.Uuid = uuid;
            this.characteristics = characteristics;
        }

        public Guid Uuid { get; }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode) => AsyncOperation.Run(() =>
            this.device.Reachable
                ? new GattCharacteristicsResult(GattCommunicationStatus.Success, this.characteristics)
                : new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, []));

        /// <summary>
        /// This does nothing in the stub, unlike the real Dispose, which closes the service.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Reads and writes go to the simulated peripheral's handlers (ProtocolError where it has none);
    /// ValueChanged fires once the client has written Notify to the configuration descriptor.
    /// </summary>
    public sealed class GattCharacteristic
    {
        internal readonly BluetoothLEDevice Device;
        internal readonly GattEntry Entry;
        internal volatile bool Notifying;

        internal GattCharacteristic(BluetoothLEDevice device, GattEntry entry)
        {
            this.Device = device;
            this.Entry = entry;
        }

        public Guid Uuid => this.Entry.Uuid;

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

        /// <summary>
        /// The cache mode is ignored here too, so every read calls the peripheral's read handler.
        /// </summary>
        public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode) => AsyncOperation.Run(() =>
        {
            var status = this.Status(this.Entry.Read != null);
            return new GattReadResult(status, status == GattCommunicationStatus.Success ? new ByteBuffer(this.Entry.Read!()) : null!);
        });

        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value) => AsyncOperation.Run(() =>
        {
            var status = this.Status(this.Entry.Write != null);
            if (status == GattCommunicationStatus.Success)
            {
                this.Entry.Write!(value.Bytes);
            }
            return status;
        });

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue) => AsyncOperation.Run(() =>
        {
            var status = this.Status(this.Entry.Notify);
            if (status == GattCommunicationStatus.Success)
            {
                this.Notifying = clientCharacteristicConfigurationDescriptorValue != GattClientCharacteristicConfigurationDescriptorValue.None;
            }
            return status;
        });

        internal void RaiseValueChanged(byte[] value) => this.ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(value)));

        private GattCommunicationStatus Status(bool permitted) =>
            !this.Device.Reachable ? GattCommunicationStatus.Unreachable : permitted ? GattCommunicationStatus.Success : GattCommunicationStatus.ProtocolError;
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Active = 1,
    }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; internal init; } = string.Empty;
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; internal init; }
        public short RawSignalStrengthInDBm { get; internal init; }
        public BluetoothLEAdvertisement Advertisement { get; internal init; } = new();
    }

    /// <summary>While started, every plugged-in simulated peripheral advertises every 100 ms.</summary>
    public sealed class BluetoothLEAdvertisementWatcher
    {
        private CancellationTokenSource? running;

        /// <summary>
        /// ScanningMode is stored but never read. Peripherals advertise the same way in any mode,
        /// whereas the real watcher sends scan requests only in Active mode.
        /// </summary>
        public BluetoothLEScanningMode ScanningMode { get; set; }

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;

        public void Start()
        {
            if (this.running != null)
            {
                return;
            }
            var running = this.running = new CancellationTokenSource();
            Task.Run(async () =>
            {
                while (!running.IsCancellationRequested)
                {
                    foreach (var peripheral in SimulatedPeripheral.Plugged.Values)
                    {
                        this.Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs
                        {
                            BluetoothAddress = peripheral.Address,
                            RawSignalStrengthInDBm = peripheral.RawSignalStrengthInDBm,
                            Advertisement = new BluetoothLEAdvertisement { LocalName = peripheral.LocalName },
                        });
                    }
                    await Task.Delay(100, running.Token).ContinueWith(_ => { });
                }
            });
        }

        public void Stop()
        {
            this.running?.Cancel();
            this.running = null;
        }
    }
}
