using System.Collections.Generic;
using System.Threading.Tasks;

namespace NordeLix;

/// <summary>Interface to abstraction the generic mechanisms by which devices are discovered.</summary>
public interface IDeviceScanner : IDeviceScannerEvents
{
    /// <summary>Current inialization and operational state of the scanner.</summary>
    DeviceScannerState State { get; }

    /// <summary>Attempt to initialize the device scanner.</summary>
    Task<DeviceScannerState> InitializeAsync();
    /// <summary>Start to look for nearby devices.</summary>
    void Start(long scanPeriodMs = 20000);
    /// <summary>Start to look for a specific device id. Notice: This may take a long to complete.</summary>
    Task<IDeviceCompat> SearchForIdAsync(string id, long scanPeriodMs = 10000);
    /// <summary>Stop looking for nearby devices.</summary>
    void Stop();

    /// <summary>Find all USB devices.</summary>
    Task<IEnumerable<IDeviceCompat>> ListUsbDevicesAsync();
}
