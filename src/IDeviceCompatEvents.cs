using System;

namespace NordeLix;

/// <summary>Events which devices expose for consumers of the compat API.</summary>
public interface IDeviceCompatEvents
{
    /// <summary>Event indicating device has connected.</summary>
    event EventHandler Connected;
    /// <summary>Event indicating device had disconnected and reason.</summary>
    event EventHandler<DeviceStatusArgs> Disconnected;
    /// <summary>Event indicating battery level of device has changed.</summary>
    event EventHandler<BatteryStateEventArgs> BatteryStateChanged;
    /// <summary>Event indicating external power state of device has changed.</summary>
    event EventHandler<ExtPowerStateEventArgs> ExtPowerStateChanged;
}
