using NordeLix.Driver;

namespace NordeLix;

/// <summary>
/// Wraps one instrument behind either a Bluetooth address or a serial port name, never both. Driver
/// events are re-raised on the caller's context, and sort order follows Rssi.
/// </summary>
public class DeviceCompat : IDeviceCompat, IDeviceCompatEvents, IComparable
{
    // Driver instance
    private readonly IDriver _Driver;

    // The unique UUID for this SDK build
    [Obsolete("Use LicenseManager.Uuid instead")]
    public readonly string BuildUuid = LicenseManager.Uuid;
    /// <summary>
    /// Captured once at construction. If the licence session changes later, IsLicenseActive stays
    /// false for this instance even while the licence itself is active.
    /// </summary>
    private readonly string _sessionId = LicenseManager.SessionId;

    // Context used to invoke event handlers
    private SynchronizationContext? _syncContext;
    /// <summary>
    /// Guards against subscribing to the driver events twice. A second subscription would raise
    /// every Connected, Disconnected and power event twice.
    /// </summary>
    private bool _IsStateListenerSet = false;

    // The available device components
    private readonly ulong? _BluetoothAddress;
    private readonly string? _SerialPortName;
    /// <summary>
    /// int.MinValue stands for an unknown signal strength on Bluetooth. USB devices are given 0
    /// instead.
    /// </summary>
    private int _Rssi = int.MinValue;

    // Device state
    private DeviceState _State;


    // Internal constructor
    internal DeviceCompat(ulong address, DeviceType type, int rssi = int.MinValue)
    {
        // Exactly one of the address and the port name is set, which is what InterfaceType relies
        // on.
        this._BluetoothAddress = address;
        this._SerialPortName = null;
        // Null for a device type that Utils does not map. Every member therefore tolerates a
        // missing driver.
        this._Driver = DeviceCompat.Utils.GetDriver(address, type);
        this._Rssi = rssi;
    }
    // Internal constructor
    internal DeviceCompat(string portName, DeviceType type)
    {
        this._BluetoothAddress = null;
        this._SerialPortName = portName;
        this._Driver = DeviceCompat.Utils.GetDriver(portName, type);
        // USB has no signal strength, so a fixed 0 keeps Rssi comparable in CompareTo.
        this._Rssi = 0;
    }


    // Simple property for checking license status
    private bool IsLicenseActive
    {
        // This getter has a side effect. When the licence check fails on a device that is not
        // Disconnected, it forces a disconnect with ErrorLicense.
        get
        {
            // Check the license status
            var lActive = LicenseManager.State == LicenseManagerState.Active && LicenseManager.SessionId.Equals(this._sessionId) && LicenseManager.IsDeviceTypeSupported(this.Type);
            if (!lActive && this.State != DeviceState.Disconnected)
                this._Driver?.Disconnect(DeviceStatus.ErrorLicense);

            return lActive;
        }
    }


    // Simple property for grabbing current or stored context
    private SynchronizationContext? SyncContext => this._syncContext ?? SynchronizationContext.Current;


    // Event delegate for device connected
    public event EventHandler? Connected;

    /// <summary>
    /// Fire-and-forget, so the driver's thread is not held while handlers run on the stored
    /// context.
    /// </summary>
    private async void InvokeConnected(EventArgs args) // [Yeah, I know, I know, I hear you telling me to never use async void.]
    {
        // Grab the sync context
        var lSyncContext = this.SyncContext;

        // Switch to the main thread
        await lSyncContext;

        // Invoke the event
        this.Connected?.Invoke(this, args);
    }


    // Event delegate for device disconnected
    public event EventHandler<DeviceStatusArgs>? Disconnected;

    /// <summary>
    /// The context is cleared only after handlers have run. The next public call then captures a
    /// fresh one.
    /// </summary>
    private async void InvokeDisconnected(DeviceStatusArgs args) // [Yeah, I know, I know, I hear you telling me to never use async void.]
    {
        // Grab the sync context
        var lSyncContext = this.SyncContext;

        // Switch to the main thread
        await lSyncContext;

        // Invoke the event
        this.Disconnected?.Invoke(this, args);

        // Clear the sync context
        this._syncContext = null;
    }


    // Event delegate for battery state changes
    public event EventHandler<BatteryStateEventArgs>? BatteryStateChanged;

    private async void InvokeBatteryStateChanged(BatteryStateEventArgs args) // [Yeah, I know, I know, I hear you telling me to never use async void.]
    {
        // Grab the sync context
        var lSyncContext = this.SyncContext;

        // Switch to the main thread
        await lSyncContext;

        // Invoke the event
        this.BatteryStateChanged?.Invoke(this, args);
    }


    // Event delegate for charger (extPower) state changes
    public event EventHandler<ExtPowerStateEventArgs>? ExtPowerStateChanged;

    private async void InvokeExtPowerStateChanged(ExtPowerStateEventArgs args) // [Yeah, I know, I know, I hear you telling me to never use async void.]
    {
        // Grab the sync context
        var lSyncContext = this.SyncContext;

        // Switch to the main thread
        await lSyncContext;

        // Invoke the event
        this.ExtPowerStateChanged?.Invoke(this, args);
    }


    // State change handler
    private void OnConnected(object? sender, EventArgs args)
    {
        // The State setter ignores Idle and keeps Disconnected while the driver still reports
        // Disconnected.
        this.State = DeviceState.Idle;
        // Handlers run later on the stored context, so analytics below may be recorded before they
        // do.
        this.InvokeConnected(args);

        // Analytics
        AnalyticsUtils.TrackDeviceConnected(this);
    }

    // State change handler
    private void OnDisconnected(object? sender, DeviceStatusArgs args)
    {
        // Listeners are removed last, so this Disconnected event still reaches the caller.
        // ConnectAsync subscribes again.
        this.State = DeviceState.Disconnected;
        this.InvokeDisconnected(args);
        this.SetStateListeners(false);
    }

    // State change handler
    private void OnBatteryStateChanged(object? sender, BatteryStateEventArgs args)
    {
        this.InvokeBatteryStateChanged(args);
    }

    // State change handler
    private void OnExtPowerChanged(object? sender, ExtPowerStateEventArgs args)
    {
        this.InvokeExtPowerStateChanged(args);
    }


    // Toggles state delegates
    private void SetStateListeners(bool value)
    {
        // Abort if the value is unchanged
        if (this._IsStateListenerSet.Equals(value))
            return;

        // Abort if the driver doesn't exist
        if (this._Driver == null)
            return;

        // Add handlers
        if (value == true)
        {
            // The two blocks must stay symmetric, or a handler would survive the unsubscribe and
            // fire on a later session.
            this._Driver.Connected += this.OnConnected;
            this._Driver.Disconnected += this.OnDisconnected;
            this._Driver.BatteryStateChanged += this.OnBatteryStateChanged;
            this._Driver.ExtPowerStateChanged += this.OnExtPowerChanged;
        }

        // Remove handlers
        else
        {
            this._Driver.Connected -= this.OnConnected;
            this._Driver.Disconnected -= this.OnDisconnected;
            this._Driver.BatteryStateChanged -= this.OnBatteryStateChanged;
            this._Driver.ExtPowerStateChanged -= this.OnExtPowerChanged;
        }


        // Set listening state
        this._IsStateListenerSet = value;
    }


    // Simple property for grabbing the address string
    private string? BluetoothAddressName => this._BluetoothAddress?.AsAddressString();

    // Simple property for grabbing a device identifier
    public string Id => this.InterfaceType switch
    {
        InterfaceType.Ble => this.BluetoothAddressName ?? string.Empty,
        InterfaceType.UsbCdc => this._SerialPortName ?? string.Empty,
        _ => string.Empty
    };

    // Property for returning estimated RSSI value or maximum value for valid USB
    public int Rssi => this._Rssi;

    // Simple property to grab the device interface
    public InterfaceType InterfaceType
    {
        get
        {
            // Constructors set exactly one of the two fields. Undefined only appears if that rule
            // is broken.
            if (this._BluetoothAddress != null && this._SerialPortName == null)
                return InterfaceType.Ble;

            if (this._BluetoothAddress == null && this._SerialPortName != null)
                return InterfaceType.UsbCdc;

            return InterfaceType.Undefined;
        }
    }

    // Property for returning device state
    public DeviceState State
    {
        get => this._State;

        // Callers can only request a state. The driver's connection state has the last word.
        private set // Automatically returns devices state if driver is present
        {
            // A missing driver counts as Disconnected, so a device with no driver always reports
            // Disconnected.
            if ((this._Driver?.State ?? DeviceState.Disconnected) == DeviceState.Disconnected)
                this._State = DeviceState.Disconnected;
            else
                this._State = value;
        }
    }

    // Simple property for grabbing the device type
    public DeviceType Type => this._Driver?.Type ?? DeviceType.Unknown;

    // Simple property for grabbing the full name
    public string Name => this.Type.GetFullName();

    // Simple property for grabbing the note (name)
    public string Note => this._Driver?.Note ?? string.Empty;

    // Simple property for grabbing the serial number
    public string SerialNumber => this._Driver?.SerialNumber ?? string.Empty;

    // Simple property for grabbing the firmware version
    public DeviceVersion FirmwareVersion => this._Driver?.FirmwareVersion ?? new DeviceVersion(string.Empty);

    // Simple property for reading the hardware version
    public DeviceVersion HardwareVersion => this._Driver?.HardwareVersion ?? new DeviceVersion(string.Empty);

    // Simple property for reading the software version
    public DeviceVersion SoftwareVersion => this._Driver?.SoftwareVersion ?? new DeviceVersion(string.Empty);


    // Simple property for grabbing the battery level
    public int? BatteryLevel => this._Driver?.BatteryLevel;

    // Simple property for grabbing the power state (i.e. is the light supply enabled)
    public bool PowerState => this._Driver?.PowerState ?? false;

    // Simple property for grabbing the external power state (i.e. is the charger connected)
    public bool ExtPowerState => this._Driver?.ExtPowerState ?? false;


    // Simple property for grabbing the current scan temperature
    public float? ScanTemperature => this._Driver?.ScanTemperature;

    // Simple property for grabbing the most recent white reference temperature
    public float? ReferenceTemperature => this._Driver?.ReferenceTemperature;

    // Simple property for grabbing the most recent white reference date
    public DateTime? ReferenceDate => this._Driver?.ReferenceDate;

    // Simple property for grabbing the component scan count
    public uint? ScanCount => this._Driver?.ScanCount;



    // Simple property to check what scan modes are supported
    public IEnumerable<ScanMode> SupportedModes => this._Driver?.SupportedModes ?? new List<ScanMode>();

    // Simple (convenient) property to check if device provides spectral data
    public bool ProvidesSpectral => this.IsFeatureSupported(LicenseFeature.SpectralData);

    // Simple (convenient) property to check if device provides density data
    public bool ProvidesDensity => this.IsFeatureSupported(LicenseFeature.DensityData);


    // Simple property to check what white reference types are supported
    public IEnumerable<ReferenceWhite> SupportedReferences => this._Driver?.SupportedReferences ?? new List<ReferenceWhite>();


    // Simple property to check if the device supports field calibration
    public bool SupportsFieldCalibration => this._Driver?.SupportsFieldCalibration ?? false;

    // Simple property to check if a field calibration is due
    public bool FieldCalibrationDue => this._Driver?.FieldCalibrationDue ?? false;

    // Simple property to check or set the field calibration max delta
    public double FieldCalibrationMaxDelta
    {
        // NaN, not 0, signals that there is no driver to read from.
        get => this._Driver?.FieldCalibrationMaxDelta ?? double.NaN;
        set
        {
            // Setting the value without a driver is silently ignored.
            if (this._Driver != null)
                this._Driver.FieldCalibrationMaxDelta = value;
        }
    }

    // Simple property to check if field calibration is enabled
    public bool FieldCalibrationEnabled => this._Driver?.FieldCalibrationEnabled ?? false;


    // Simple property to check if the device supports temperature compensation
    public bool SupportsTemperatureCompensation => this._Driver?.SupportsTemperatureCompensation ?? false;

    // Simple property to check if temperature compensation is enabled
    public bool TemperatureCompensationEnabled => this._Driver?.TemperatureCompensationEnabled ?? false;


    // Simple property to check if the device supports haptic feedback
    public bool SupportsHapticFeedback => this._Driver?.SupportsHapticFeedback ?? false;

    // Simple property to check if haptic feedback is enabled
    public bool HapticFeedbackEnabled => this._Driver?.HapticFeedbackEnabled ?? false;


    // Simple property to check if the device supports rgb feedback
    public bool SupportsRgbFeedback => this._Driver?.SupportsRgbFeedback ?? false;

    // Simple property to check if rgb feedback is enabled
    public bool RgbFeedbackEnabled => this._Driver?.RgbFeedbackEnabled ?? false;



    // Simple property to retrieve the current build sdk ID
    public string SdkId => LicenseManager.Uuid;



    /// <summary>
    /// Both factories use the same type mapping. Mini3, Spectro2 and SpectroL use the B transports,
    /// and the rest use A. A type added to one switch must be added to the other.
    /// </summary>
    private static class Utils
    {
        /// <summary>
        /// Returns null for Unknown or any unmapped type. The constructor then keeps a null driver.
        /// </summary>
        public static IDriver? GetDriver(ulong bluetoothAddress, DeviceType type) => type switch
        {
            DeviceType.Mini => new Mini(new BluetoothDeviceTypeA(bluetoothAddress, type)),
            DeviceType.Mini2 => new Mini2(new BluetoothDeviceTypeA(bluetoothAddress, type)),
            DeviceType.Mini3 => new Mini3(new BluetoothDeviceTypeB(bluetoothAddress, type)),
            DeviceType.Pro => new Pro(new BluetoothDeviceTypeA(bluetoothAddress, type)),
            DeviceType.Pro2 => new Pro2(new BluetoothDeviceTypeA(bluetoothAddress, type)),
            DeviceType.QC => new QC(new BluetoothDeviceTypeA(bluetoothAddress, type)),
            DeviceType.Spectro2 => new Spectro2(new BluetoothDeviceTypeB(bluetoothAddress, type)),
            DeviceType.SpectroL => new SpectroL(new BluetoothDeviceTypeB(bluetoothAddress, type)),

            // default:
            _ => null,
        };

        /// <summary>
        /// USB counterpart of the Bluetooth factory above, and it also returns null for unmapped
        /// types.
        /// </summary>
        public static IDriver? GetDriver(string portName, DeviceType type) => type switch
        {
            DeviceType.Mini => new Mini(new UsbDeviceTypeA(portName, type)),
            DeviceType.Mini2 => new Mini2(new UsbDeviceTypeA(portName, type)),
            DeviceType.Mini3 => new Mini3(new UsbDeviceTypeB(portName, type)),
            DeviceType.Pro => new Pro(new UsbDeviceTypeA(portName, type)),
            DeviceType.Pro2 => new Pro2(new UsbDeviceTypeA(portName, type)),
            DeviceType.QC => new QC(new UsbDeviceTypeA(portName, type)),
            DeviceType.Spectro2 => new Spectro2(new UsbDeviceTypeB(portName, type)),
            DeviceType.SpectroL => new SpectroL(new UsbDeviceTypeB(portName, type)),

            // default:
            _ => null,
        };
    }



    // Simple method to connect
    public async Task<DeviceStatus> ConnectAsync()
    {
        // Abort if driver doesn't exist
        // A null driver means the device type had no mapping in Utils.
        if (this._Driver == null)
            return DeviceStatus.ErrorInternal;


        // Store the calling context
        this._syncContext = SynchronizationContext.Current;


        // Abort if the license is not active
        Task<DeviceStatus>? lTask;
        // The licence is checked before listeners are attached, so a refused connect leaves the
        // driver unsubscribed. If the licence is Active but this check still fails, the session or
        // device type is the cause, which gives ErrorLicenseSession. Otherwise the result is
        // ErrorLicense.
        if (!this.IsLicenseActive)
        {
            // Determine error
            var lStatus = LicenseManager.State == LicenseManagerState.Active ? DeviceStatus.ErrorLicenseSession : DeviceStatus.ErrorLicense;


            // Set result for future UI updates
            this.InvokeDisconnected(new DeviceStatusArgs(lStatus));


            // Return error
            return lStatus;
        }


        // Toggle state change listeners
        this.SetStateListeners(true);


        // Connect
        lTask = this._Driver?.ConnectAsync();
        // Set after the driver call has started. BusyConnecting only sticks if the driver no
        // longer reports Disconnected.
        this.State = DeviceState.BusyConnecting;


        // Wait for completion then return
        return await lTask!;
    }

    // Simple method to disconnect
    public void Disconnect()
    {
        // Store the calling context
        this._syncContext = SynchronizationContext.Current;

        // Disconnect
        this._Driver?.Disconnect();
    }


    // Simple method to set confirmation (i.e. LEDs)
    public async Task<DeviceResult?> LedTestAsync()
    {
        // Store the calling context
        this._syncContext = SynchronizationContext.Current;


        // Update the current state
        this.State = DeviceState.BusyRunningCommand;


        // Send command
        var lResult = (this._Driver == null ? null : await this._Driver.LedTestAsync()) ?? new DeviceResult(CommandStatus.ErrorInternal);


        // Update the current state
        this.State = DeviceState.Idle;


        // Go to main thread
        var lSyncContext = this.SyncContext;
        // Resume on the caller's context so the result is handled on the thread that issued the
        // command.
        await lSyncContext;


        // Return result
        return lResult;
    }


    // Simple method to conduct a measurement (by one or more scan modes)
    public async Task<DeviceResult?> MeasureAsync(params ScanMode[] modes)
    {
        // Abort if the license is not active
        if (!this.IsLicenseActive)
            return new DeviceResult(CommandStatus.ErrorLicense);


        // Store the calling context
        this._syncContext = SynchronizationContext.Current;


        // Update the current state
        this.State = DeviceState.BusyRunningCommand;


        // Add the default mode if none were provided
        if (modes.Length == 0)
            modes = this.SupportedModes.ToArray();


        // Take the measurement
        var lResult = await this._Driver!.MeasureAsync(modes) ?? new DeviceResult(CommandStatus.ErrorInternal);


        // Update the current state
        this.State = DeviceState.Idle;


        // Track successful measurements
        if (lResult?.Status != null && lResult?.Status == CommandStatus.Success)
        {
            // Analytics
            if (lResult?.Measurements != null)
                AnalyticsUtils.TrackDeviceMeasurement(lResult);
        }


        // Go to main thread
        var lSyncContext = this.SyncContext;
        // Same hand-back to the caller's context as in LedTestAsync.
        await lSyncContext;


        // Return result
        return lResult;
    }


    // Simple method to conduct a field calibration
    public async Task<DeviceResult?> RunFieldCalibrationAsync(string tileString)
    {
        // Abort if the license is not active
        if (!this.IsLicenseActive)
            return new DeviceResult(CommandStatus.ErrorLicense);


        // Store the calling context
        this._syncContext = SynchronizationContext.Current;


        // Update the current state
        this.State = DeviceState.BusyRunningCommand;


        // Run calibration
        var lResult = await this._Driver!.RunFieldCalibrationAsync(tileString) ?? new DeviceResult(CommandStatus.ErrorInternal);


        // Update the current state
        this.State = DeviceState.Idle;


        // Analytics
        if (lResult?.Measurements != null)
            AnalyticsUtils.TrackDeviceFieldCalibration(lResult);


        // Go to main thread
        var lSyncContext = this.SyncContext;
        // Same hand-back to the caller's context as in LedTestAsync.
        await lSyncContext;


        // Return result
        return lResult;
    }


    // Simple method to invalidate the field calibration
    public async Task<DeviceResult?> InvalidateFieldCalibrationAsync()
    {
        // Store the calling context
        this._syncContext = SynchronizationContext.Current;


        // Update the current state
        this.State = DeviceState.BusyRunningCommand;


        // Invalidate
        var lResult = (this._Driver == null ? null : await this._Driver.InvalidateFieldCalibrationAsync()) ?? new DeviceResult(CommandStatus.ErrorInternal);


        // Update the current state
        this.State = DeviceState.Idle;


        // Go to main thread
        var lSyncContext = this.SyncContext;
        // Same hand-back to the caller's context as in LedTestAsync.
        await lSyncContext;


        // Return result
        return lResult;
    }


    // Simple method to check if a tile string is valid for a field calibration
    public bool? IsTileStringValid(string tileString) => this._Driver?.IsTileStringValid(tileString);


    // Simple method to toggle field calibration functionality
    public async Task<DeviceResult?> SetFieldCalibrationEnabledAsync(bool enabled)
    {
        // Store the calling context
        this._syncContext = SynchronizationContext.Current;


        // Update the current state
        this.State = DeviceState.BusyRunningCommand;


        // Update the setting
        var lResult = (this._Driver == null ? null : await this._Driver.SetFieldCalibrationEnabledAsync(enabled)) ?? new DeviceResult(CommandStatus.ErrorInternal);


        // Update the current state
        this.State = DeviceState.Idle;


        // Go to main thread
        var lSyncContext = this.SyncContext;
        // Same hand-back to the caller's context as in LedTestAsync.
        await lSyncContext;


        // Return result
        return lResult;
    }


    // Simple method to toggle temperature compensation
    public async Task<DeviceResult?> SetTemperatureCompensationEnabledAsync(bool enabled)
    {
        // Store the calling context
        this._syncContext = SynchronizationContext.Current;


        // Update the current state
        this.State = DeviceState.BusyRunningCommand;


        // Update the setting
        var lResult = (this._Driver == null ? null : await this._Driver.SetTemperatureCompensationEnabledAsync(enabled)) ?? new DeviceResult(CommandStatus.ErrorInternal);


        // Update the current state
        this.State = DeviceState.Idle;


        // Go to main thread
        var lSyncContext = this.SyncContext;
        // Same hand-back to the caller's context as in LedTestAsync.
        await lSyncContext;


        // Return result
        return lResult;
    }


    // Simple method to toggle haptic feedback
    public async Task<DeviceResult?> SetHapticFeedbackEnabledAsync(bool enabled)
    {
        // Store the calling context
        this._syncContext = SynchronizationContext.Current;


        // Update the current state
        this.State = DeviceState.BusyRunningCommand;


        // Update the setting
        var lResult = (this._Driver == null ? null : await this._Driver.SetHapticFeedbackEnabledAsync(enabled)) ?? new DeviceResult(CommandStatus.ErrorInternal);


        // Update the current state
        this.State = DeviceState.Idle;


        // Go to main thread
        var lSyncContext = this.SyncContext;
        // Same hand-back to the caller's context as in LedTestAsync.
        await lSyncContext;


        // Return result
        return lResult;
    }


    // Simple method to toggle rgb feedback
    public async Task<DeviceResult?> SetRgbFeedbackEnabledAsync(bool enabled)
    {
        // Store the calling context
        this._syncContext = SynchronizationContext.Current;


        // Update the current state
        this.State = DeviceState.BusyRunningCommand;


        // Update the setting
        var lResult = (this._Driver == null ? null : await this._Driver.SetRgbFeedbackEnabledAsync(enabled)) ?? new DeviceResult(CommandStatus.ErrorInternal);


        // Update the current state
        this.State = DeviceState.Idle;


        // Go to main thread
        var lSyncContext = this.SyncContext;
        // Same hand-back to the caller's context as in LedTestAsync.
        await lSyncContext;


        // Return result
        return lResult;
    }


    // Conform to interface for sorting based on rssi
    public int CompareTo(object? other) => this.Rssi.CompareTo((other as IDeviceCompat)!.Rssi);


}
