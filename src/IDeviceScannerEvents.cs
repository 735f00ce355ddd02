using System;

namespace NordeLix;

/// <summary>Events which devices scanner can generate for consumers of the compat API.</summary>
public interface IDeviceScannerEvents
{
    /// <summary>Event indicating the scanner has been created.</summary>
    event EventHandler<ScannerCreatedEventArgs> ScannerCreated;
    /// <summary>Event indicating the scanner has been started.</summary>
    event EventHandler ScannerStarted;
    /// <summary>Event indicating the scanner has been stopped.</summary>
    event EventHandler ScannerStopped;
    /// <summary>Event indicating a device been found.</summary>
    event EventHandler<ScanResultEventArgs> ScanResult;
}
