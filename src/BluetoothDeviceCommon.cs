using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace NordeLix;

internal class BluetoothDeviceCommon : IDeviceCommon, IInternalDeviceStateEvents
{
    private const string LOG_PREFIX = $"{nameof(BluetoothDeviceCommon)}/";

    /// <summary>
    /// Maximum time in milliseconds that a connect atempt takes.
    /// </summary>
    protected const long CONNECT_TIMEOUT_MS = 5000;

    /// <summary>
    /// Maximum time in milliseconds that a service discovery takes.
    /// </summary>
    protected const long DISCOVER_TIMEOUT_MS = 20000;


    /// <summary>
    /// Maximum time in milliseconds that a characteristics discovery takes.
    /// </summary>
    protected const long CHARACTERISTIC_TIMEOUT_MS = 10000;

    /// <summary>
    /// Maximum time in milliseconds that a subscribe operation takes.
    /// </summary>
    protected const long SUBSCRIBE_TIMEOUT_MS = 5000;

    /// <summary>
    /// Maximum time in milliseconds that a query takes.
    /// </summary>
    protected const long QUERY_TIMEOUT_MS = 5000;


    /// <summary>
    /// Maximum time in milliseconds to wait for the null service
    /// to be returned by the connection attempt.
    /// </summary>
    protected const long DISCOVER_NULL_DISPOSE_DELAY_MS = 10000;


    /// <summary>
    /// Maximum number of connection attempts that can be made
    /// by the connect operation, before returning failure.
    /// </summary>
    protected const int MAX_CONNECT_ATTEMPTS = 2;


    /*
     * connection parameter
     */
#if DEBUG
    [SuppressMessage("Minor Code Smell", "S3459:Unassigned members should be removed")]
#endif
    private const int MinVerMajorConnectionParameter = 10;
#if DEBUG
    [SuppressMessage("Minor Code Smell", "S3459:Unassigned members should be removed")]
#endif
    private const int MinVerMinorConnectionParameter = 0;
    private const int MinVerBuildConnectionParameter = 22000;

    // state
    private DeviceState _State  = DeviceState.Disconnected;
    public DeviceState State => _State;
    protected void SetState(DeviceState state, DeviceStatus status = DeviceStatus.Success)
    {
        this._State = state;
        this.InternalStateChanged?.Invoke(this, new InternalStateChangeEventArgs(state, status));
    }
    public event EventHandler<InternalStateChangeEventArgs>? InternalStateChanged;

    // type
    private readonly DeviceType _Type;
    public DeviceType Type => _Type;

    // note
    protected string _Note = string.Empty;
    public string Note => _Note;

    // serial number
    protected string _SerialNumber = string.Empty;
    public string SerialNumber => _SerialNumber;

    // version (firmware)
    protected string _FirmwareVersion = string.Empty;
    public DeviceVersion FirmwareVersion => new DeviceVersion(_FirmwareVersion);

    // version (hardware)
    protected string _HardwareVersion = string.Empty;
    public DeviceVersion HardwareVersion => new DeviceVersion(_HardwareVersion);

    // version (software)
    protected string _SoftwareVersion = string.Empty;
    public DeviceVersion SoftwareVersion => new DeviceVersion(_SoftwareVersion);

    // battery state
    public event EventHandler<BatteryStateEventArgs>? InternalBatteryStateChanged;
    private ConcurrentCircularBuffer<int> _BatteryQueue = new ConcurrentCircularBuffer<int>(IDeviceConst.BatteryQueueSize);
    public ConcurrentCircularBuffer<int> BatteryQueue => _BatteryQueue;
    public int? BatteryLevel { get { return _BatteryQueue.TryPeek(out int value) ? value : null; } }

    // ext power state
    protected bool _ExtPowerState = false;
    public bool ExtPowerState => _ExtPowerState;
    public event EventHandler<ExtPowerStateEventArgs>? InternalExtPowerStateChanged;

    protected readonly ulong Address;

    protected BluetoothLEDevice? NativeDevice;
    protected ConcurrentDictionary<Guid, GattDeviceService>?        Services;
    protected ConcurrentDictionary<Guid, GattCharacteristic>?       Characteristics;

    // constructor / destructor

    internal BluetoothDeviceCommon(ulong address, DeviceType type)
    {
        this.Address    = address;
        this._Type      = type;
    }

    internal BluetoothDeviceCommon(string address, DeviceType type)
    {
        ArgumentNullException.ThrowIfNull
            (
                argument: DataUtils.AsAddressULong(address),
                paramName: $"'{address}' is not a valid hardware ID"
            );

        this.Address    = DataUtils.AsAddressULong(address)!.Value;
        this._Type      = type;
    }

    // operations

    public virtual async Task<DeviceStatus> ConnectAsync()
    {
        // 1. check state
        switch (this.State)
        {
            case DeviceState.Disconnected:      break; // OK
            case DeviceState.Idle:              return DeviceStatus.Success; // OK
            default:                            return DeviceStatus.ErrorInternal;
        }

        this.SetState(DeviceState.BusyConnecting);

        // 2. get device
        NativeDevice = await WindowsUtils.AsyncOperationWithTimeout
            (
                operation: BluetoothLEDevice.FromBluetoothAddressAsync(this.Address),
                timeout: TimeSpan.FromMilliseconds(CONNECT_TIMEOUT_MS)
            );
        if (NativeDevice == null)
        {
            Disconnect(DeviceStatus.ErrorInternal);
            return DeviceStatus.ErrorInternal;
        }

        // 2.5
        TryRequestConnectionParameters();

        // 3-4. get services
        GattDeviceServicesResult? servicesResult = null;

        for (int attempt = 0; attempt < MAX_CONNECT_ATTEMPTS; attempt++)
        {
            servicesResult = await WindowsUtils.AsyncOperationWithTimeout
                (
                    operation: NativeDevice.GetGattServicesAsync(BluetoothCacheMode.Uncached),
                    timeout: TimeSpan.FromMilliseconds(DISCOVER_TIMEOUT_MS)
                );

            if (servicesResult == null)
            {
                continue;
            }

            // a platform/driver issue can cause service discovery to time out (status 1)
            // driver update may be necessary for device or computer
            if (servicesResult.Status != GattCommunicationStatus.Success)
            {
                continue;
            }

            // success
            break;
        }

        // throw exception if last attempt has failed
        if (servicesResult == null)
        {
            Disconnect(DeviceStatus.ErrorTimeout, delayDisposal: true);
            return DeviceStatus.ErrorTimeout;
        }
        if (servicesResult.Status != GattCommunicationStatus.Success)
        {
            Disconnect(DeviceStatus.ErrorMaxAttempts);
            return DeviceStatus.ErrorMaxAttempts;
        }

        // 5-7. get characteristics
        this.Services = new ConcurrentDictionary<Guid, GattDeviceService>();
        this.Characteristics = new ConcurrentDictionary<Guid, GattCharacteristic>();

        List<IAsyncOperation<GattCharacteristicsResult>> asyncOperations = new List<IAsyncOperation<GattCharacteristicsResult>>();
        foreach (GattDeviceService service in servicesResult.Services)
        {
            this.Services[service.Uuid] = service;
            asyncOperations.Add(service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached));
        }

        GattCharacteristicsResult?[] allCharacteristicsResults = await WindowsUtils.AsyncOperationsWithTimeout
            (
                operations: asyncOperations,
                timeout: TimeSpan.FromMilliseconds(CHARACTERISTIC_TIMEOUT_MS),
                fallback: []
            );

        if (allCharacteristicsResults.Length == 0)
        {
            Disconnect(DeviceStatus.ErrorTimeout);
            return DeviceStatus.ErrorTimeout;
        }

        foreach (GattCharacteristicsResult? result in allCharacteristicsResults)
        {
            if (result?.Status != GattCommunicationStatus.Success)
            {
                Disconnect(DeviceStatus.ErrorInternal);
                return DeviceStatus.ErrorInternal;
            }

            foreach (GattCharacteristic characteristic in result.Characteristics)
            {
                this.Characteristics[characteristic.Uuid] = characteristic;
            }
        }

        // 8. subscribe to ble connection status change
        
        NativeDevice.ConnectionStatusChanged += OnBLEConnectionStatusChanged;

        // 10. connected
        this.SetState(DeviceState.BusySubscribing);

        return DeviceStatus.Success;
    }

    public virtual Task<byte?>? UnlockAsync()
    {
        return null;
    }

    private void CloseNativeDevice()
    {
        ICollection<GattDeviceService>? serviceValues = Services?.Values;
        if (serviceValues != null)
        {
            foreach(GattDeviceService? service in serviceValues)
            {
                service?.Dispose();
            }
        }
        NativeDevice?.Dispose();
        NativeDevice = null;
    }

    private void Disconnect(DeviceStatus status = DeviceStatus.Success, bool delayDisposal = false)
    {
        this._BatteryQueue = new ConcurrentCircularBuffer<int>(IDeviceConst.BatteryQueueSize);

        if (NativeDevice != null)
        {
            NativeDevice.ConnectionStatusChanged -= OnBLEConnectionStatusChanged;
        }

        if (delayDisposal)
        {
            Task.Run
                (
                    async () =>
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(DISCOVER_NULL_DISPOSE_DELAY_MS));
                        CloseNativeDevice();
                    }
                );
        }
        else
        {
            CloseNativeDevice();
        }

        SetState(DeviceState.Disconnected, status);
    }

    public void Disconnect(DeviceStatus status = DeviceStatus.Success)
    {
        Disconnect(status: status, delayDisposal: false);
    }

    private void OnBLEConnectionStatusChanged(BluetoothLEDevice sender, object args)
    {
        if (sender != NativeDevice)
        {
            return;
        }

        if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
        {
            Disconnect(DeviceStatus.ErrorDroppedConnection);
            return;
        }
    }

    // subscribe to all characteristics
    protected async Task<bool> SubscribeToCharacteristicsAsync(List<Guid> uuids)
    {
        foreach (Guid uuid in uuids)
        {
            // get characteristic
            if (!Characteristics!.TryGetValue(uuid, out GattCharacteristic? characteristic))
            {
                return false;
            }

            // subscribe to notification
            characteristic.ValueChanged += OnCharacteristicValueChanged;
            GattCommunicationStatus result = await WindowsUtils.AsyncOperationWithTimeout
            (
                operation: characteristic.WriteClientCharacteristicConfigurationDescriptorAsync
                    (
                        GattClientCharacteristicConfigurationDescriptorValue.Notify
                    ),
                timeout: TimeSpan.FromMilliseconds(SUBSCRIBE_TIMEOUT_MS),
                fallback: GattCommunicationStatus.Unreachable
            );
            if (result != GattCommunicationStatus.Success)
            {
                return false;
            }
        }
        return true;
    }

    // Implementation should parse the byte array and handle the state/property change
    // Returns true when the characteristic is recognised and handled.
    // Else, returns false
    protected virtual bool HandleCharacteristicValue(Guid uuid, byte[] bytes)
    { 
        return false;
    }

    // Read a single characteristic and return its raw value.
    // Returns null when the characteristic is unknown or cannot be read.
    protected async Task<byte[]?> ReadCharacteristicValueAsync(Guid uuid, BluetoothCacheMode cacheMode = BluetoothCacheMode.Uncached)
    {
        if (!Characteristics!.TryGetValue(uuid, out GattCharacteristic? characteristic))
        {
            return null;
        }

        GattReadResult result = await WindowsUtils.AsyncOperationWithTimeout
            (
                operation: characteristic.ReadValueAsync(cacheMode),
                timeout: TimeSpan.FromMilliseconds(QUERY_TIMEOUT_MS),
                fallback: null
            );
        if (result == null || result.Status != GattCommunicationStatus.Success)
        {
            return null;
        }

        using DataReader reader = DataReader.FromBuffer(result.Value);
        byte[] bytes = new byte[reader.UnconsumedBufferLength];
        reader.ReadBytes(bytes);
        return bytes;
    }

    // Read a single characteristic and immediately parse the value.
    // Returns true when the characteristic is recognised and handled.
    // Else, returns false
    protected async Task<bool> ReadAndHandleCharacteristicValueAsync(Guid uuid, BluetoothCacheMode cacheMode = BluetoothCacheMode.Uncached)
    {
        byte[]? bytes = await ReadCharacteristicValueAsync(uuid, cacheMode);

        if (bytes == null)
        {
            return false;
        }

        return HandleCharacteristicValue(uuid, bytes);
    }

    // when characteristic value change, just extract bytes
    // and leave it to parsing function to handle.
    protected virtual void OnCharacteristicValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
    }


    protected void OnBatteryStateChanged(int newState)
    {
        this.BatteryQueue.Enqueue(newState);
        this.InternalBatteryStateChanged?.Invoke(this, new BatteryStateEventArgs(newState));
    }

    protected void OnExtPowerStateChanged(bool newState)
    {
        this.InternalExtPowerStateChanged?.Invoke(this, new ExtPowerStateEventArgs(newState));
        this._ExtPowerState = newState;
    }

    [RequiresUnreferencedCode("Bluetooth throughput may be limited. Refer to the Contoso Universal SDK documentation for a suggested workaround.")]
    private void TryRequestConnectionParameters()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(MinVerMajorConnectionParameter, MinVerMinorConnectionParameter, MinVerBuildConnectionParameter))
        {
            // runtime check -- depends on OS build, eg. cannot be determined via TFM
            return;
        }
        try
        {
            MethodInfo? method = NativeDevice?.GetType()?.GetMethod("RequestPreferredConnectionParameters");
            if (method is null)
            {
                // member does not exist
                return;
            }
      
            Type? type = NativeDevice?.GetType()?.Assembly.GetType("Windows.Devices.Bluetooth.BluetoothLEPreferredConnectionParameters");

            PropertyInfo? property = type?.GetProperty("ThroughputOptimized");
            object? value = property?.GetValue(obj: null, index: null);

            method.Invoke(obj: NativeDevice, parameters: new[] { value });
        }
        catch (Exception)
        {
        } 
    }
}    
