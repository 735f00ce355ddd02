using System.Collections.Concurrent;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Enumeration;
using Windows.Devices.SerialCommunication;

namespace NordeLix;

/// <summary>
/// Finds instruments: Bluetooth LE advertisements whose local name is a known device type, and
/// the USB serial ports of the vendor's devices. Scanning needs an active licence.
/// </summary>
public class DeviceScanner : IDeviceScanner
{
    private readonly BluetoothLEAdvertisementWatcher _Watcher = new() { ScanningMode = BluetoothLEScanningMode.Active };

    /// <summary>
    /// One device per address and scan, so an instrument that keeps advertising is reported once.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, DeviceCompat> _Found = new();

    private CancellationTokenSource? _PeriodCancellation;

    public DeviceScanner()
    {
        this._Watcher.Received += this.OnAdvertisementReceived;
    }

    public DeviceScannerState State { get; private set; } = DeviceScannerState.Cold;

    public event EventHandler<ScannerCreatedEventArgs>? ScannerCreated;
    public event EventHandler? ScannerStarted;
    public event EventHandler? ScannerStopped;
    public event EventHandler<ScanResultEventArgs>? ScanResult;

    /// <summary>
    /// Refuses with ErrorLicense while the licence is not active, else readies the Bluetooth
    /// adapter. Raises ScannerCreated with the resulting state.
    /// </summary>
    public async Task<DeviceScannerState> InitializeAsync()
    {
        if (LicenseManager.State == LicenseManagerState.Active)
        {
            await this.InitializeAdapterAsync();
        }
        else
        {
            this.State = DeviceScannerState.ErrorLicense;
        }
        this.ScannerCreated?.Invoke(this, new ScannerCreatedEventArgs(this.State));
        return this.State;
    }

    private async Task InitializeAdapterAsync()
    {
        var adapter = await BluetoothAdapter.GetDefaultAsync();
        this.State = adapter == null ? DeviceScannerState.ErrorBluetoothUnavailable : DeviceScannerState.Idle;
    }

    /// <summary>
    /// Scans for the given period, then stops. Does nothing unless the scanner is Idle.
    /// </summary>
    public void Start(long scanPeriodMs = 20000)
    {
        if (this.State != DeviceScannerState.Idle)
        {
            return;
        }

        this._Found.Clear();
        this.State = DeviceScannerState.Scanning;
        this._PeriodCancellation = new CancellationTokenSource();
        this._Watcher.Start();
        this.ScannerStarted?.Invoke(this, EventArgs.Empty);
        Task.Delay(TimeSpan.FromMilliseconds(scanPeriodMs), this._PeriodCancellation.Token)
            .ContinueWith(_ => this.Stop(), TaskContinuationOptions.OnlyOnRanToCompletion);
    }

    public void Stop()
    {
        if (this.State != DeviceScannerState.Scanning)
        {
            return;
        }

        this._PeriodCancellation?.Cancel();
        this._Watcher.Stop();
        this.State = DeviceScannerState.Idle;
        this.ScannerStopped?.Invoke(this, EventArgs.Empty);
    }

    private void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
    {
        var type = args.Advertisement.LocalName.GetDeviceType();
        if (this.State != DeviceScannerState.Scanning || type == DeviceType.Unknown)
        {
            return;
        }

        var device = new DeviceCompat(args.BluetoothAddress, type, args.RawSignalStrengthInDBm);
        if (this._Found.TryAdd(args.BluetoothAddress, device))
        {
            this.ScanResult?.Invoke(this, new ScanResultEventArgs(device));
        }
    }

    /// <summary>
    /// Scans until a device with the given id turns up; null when the period ends first.
    /// </summary>
    public async Task<IDeviceCompat> SearchForIdAsync(string id, long scanPeriodMs = 10000)
    {
        var found = new TaskCompletionSource<IDeviceCompat?>(TaskCreationOptions.RunContinuationsAsynchronously);
        void onResult(object? sender, ScanResultEventArgs args)
        {
            if (args.Device.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
            {
                found.TrySetResult(args.Device);
            }
        }
        void onStopped(object? sender, EventArgs args) => found.TrySetResult(null);

        this.ScanResult += onResult;
        this.ScannerStopped += onStopped;
        this.Start(scanPeriodMs);
        if (this.State != DeviceScannerState.Scanning)
        {
            found.TrySetResult(null);
        }

        var device = await found.Task;
        this.ScanResult -= onResult;
        this.ScannerStopped -= onStopped;
        this.Stop();
        return device!;
    }

    /// <summary>
    /// The serial devices of the vendor's USB id whose product id is a known device type.
    /// </summary>
    public async Task<IEnumerable<IDeviceCompat>> ListUsbDevicesAsync()
    {
        var devices = new List<IDeviceCompat>();
        foreach (var info in await DeviceInformation.FindAllAsync(SerialDevice.GetDeviceSelector()))
        {
            using var serial = await SerialDevice.FromIdAsync(info.Id);
            var type = serial == null ? DeviceType.Unknown : DeviceTypeExtensions.GetDeviceType(serial.UsbVendorId, serial.UsbProductId);
            if (type != DeviceType.Unknown)
            {
                devices.Add(new DeviceCompat(serial!.PortName, type));
            }
        }
        return devices;
    }
}
