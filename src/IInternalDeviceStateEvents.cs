using System;

namespace NordeLix;

/// <summary>Device state events that internal logic may respond to.</summary>
internal interface IInternalDeviceStateEvents
{
    /// <summary>
    /// Some commands cause the device to accept a number of specific responses before resuming normal operation.
    /// State operations are asynchronous. They may have successfully or failed internally and will notify users
    /// of this result here.
    /// </summary>
    event EventHandler<InternalStateChangeEventArgs> InternalStateChanged;
    /// <summary>Internal event indicating device battery level has changed.</summary>
    event EventHandler<BatteryStateEventArgs> InternalBatteryStateChanged;
    /// <summary>Event indicating device external power state has changed.</summary>
    event EventHandler<ExtPowerStateEventArgs> InternalExtPowerStateChanged;
}
