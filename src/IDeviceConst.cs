namespace NordeLix;

/// <summary>Compile time device constants.</summary>
internal static class IDeviceConst
{
    /// <summary>Temperature value representing out of range/error.</summary>
    internal const int TemperatureError = -0x8000;
    /// <summary>Maximum number of battery level states cached for prediction.</summary>
    internal const int BatteryQueueSize = 10;
}
