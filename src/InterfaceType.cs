namespace NordeLix;

/// <summary>Physical handle.</summary>
public enum InterfaceType
{
    /// <summary>Device has not yet communicated over either interface.</summary>
    Undefined = 0,
    /// <summary>Device is communicating over the BLE interface.</summary>
    Ble = 1,
    /// <summary>Device is communicating over the USB CDC interface.</summary>
    UsbCdc = 2
}
