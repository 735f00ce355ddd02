namespace NordeLix;

/// <summary>Events which devices expose for internal consumption.</summary>
internal interface IInternalDeviceEventListener
{
    /// <summary>Internal event indicating device mode has changed.</summary>
    void OnInternalStateChanged(object sender, InternalStateChangeEventArgs args);
    /// <summary>Internal event indicating device battery level has changed.</summary>
    void OnInternalBatteryStateChanged(object sender, BatteryStateEventArgs args);
    /// <summary>Event indicating device external power state has changed.</summary>
    void OnInternalExtPowerStateChanged(object sender, ExtPowerStateEventArgs args);
}
