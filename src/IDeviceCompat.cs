using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NordeLix;

/// <summary>Interface to abstract device communication and functionality.</summary>
public interface IDeviceCompat : IDeviceCompatEvents, IComparable
{
    /// <summary>Unique hardware identifier.</summary>
    string Id { get; }
    /// <summary>Received signal strength indication.</summary>
    int Rssi { get; }
    /// <summary>Operational state of the device.</summary>
    DeviceState State { get; }
    /// <summary>Device type (covert/ivory).</summary>
    DeviceType Type { get; }
    /// <summary>Physical interface used to communicate with the device.</summary>
    InterfaceType InterfaceType { get; }
    /// <summary>User assigned name of the device.</summary>
    string Name { get; }
    /// <summary>User assigned notes about the device.</summary>
    string Note { get; }
    /// <summary>Device hardware serial number.</summary>
    string SerialNumber { get; }
    /// <summary>Device firmware version.</summary>
    DeviceVersion FirmwareVersion { get; }
    /// <summary>Device hardware version.</summary>
    DeviceVersion HardwareVersion { get; }
    /// <summary>Device software version.</summary>
    DeviceVersion SoftwareVersion { get; }
    /// <summary>Battery charge level normalized from 0-3.</summary>
    int? BatteryLevel { get; }
    /// <summary>Power state of device.</summary>
    bool PowerState { get; }
    /// <summary>Connection status for device with external power support.</summary>
    bool ExtPowerState { get; }
    /// <summary>Temperature during last scan.</summary>
    float? ScanTemperature { get; }
    /// <summary>Reference temperature for calibration.</summary>
    float? ReferenceTemperature { get; }
    /// <summary>Time of reference calibration.</summary>
    DateTime? ReferenceDate { get; }
    /// <summary>Number of scans performed by the device.</summary>
    uint? ScanCount { get; }
    /// <summary>Identifier of SDK instance to disambiguate between two physical devices with the same Id.</summary>
    string SdkId { get; }

    /// <summary>Attempt to connect to the device.</summary>
    Task<DeviceStatus> ConnectAsync();
    /// <summary>Disconnect from the device.</summary>
    void Disconnect();
    /// <summary>Run an LED test on the device.</summary>
    Task<DeviceResult> LedTestAsync();
    /// <summary>Run the given measurement modes on the device.</summary>
    Task<DeviceResult> MeasureAsync(params ScanMode[] modes);
    /// <summary>Perform a field calibration with the given tile string.</summary>
    Task<DeviceResult> RunFieldCalibrationAsync(string tileString);
    /// <summary>Zero the field calibration, returing the device to factory calibration.</summary>
    Task<DeviceResult> InvalidateFieldCalibrationAsync();
    /// <summary>Checks if the tile string is valid.</summary>
    bool? IsTileStringValid(string tileString);

    /// <summary>Modes which are provided to scan on the device.</summary>
    IEnumerable<ScanMode> SupportedModes { get; }
    /// <summary>True if the device can provide spectral data.</summary>
    bool ProvidesSpectral { get; }
    /// <summary>True if the device can provide spectral density data.</summary>
    bool ProvidesDensity { get; }
    /// <summary>References for which are provided to interpret spectral data on the device.</summary>
    IEnumerable<ReferenceWhite> SupportedReferences { get; }

    /// <summary>True if the device supports field calibration.</summary>
    bool SupportsFieldCalibration { get; }
    /// <summary>True if the device's field calibration cannot be guaranteed to be accurate.</summary>
    bool FieldCalibrationDue { get; }
    /// <summary>Maximum allowable average error between white tile calibration saved in the device factory and expected.</summary>
    double FieldCalibrationMaxDelta { get; set; }
    /// <summary>True if the device has field calibration enabled.</summary>
    bool FieldCalibrationEnabled { get; }
    /// <summary>Attempt to enable field calibration on the device.</summary>
    Task<DeviceResult> SetFieldCalibrationEnabledAsync(bool enabled);
    /// <summary>True if the device supports temperature compensation.</summary>
    bool SupportsTemperatureCompensation { get; }
    /// <summary>True if the device has temperature compensation enabled.</summary>
    bool TemperatureCompensationEnabled { get; }
    /// <summary>Attempt to enable temperature compensation on the device.</summary>
    Task<DeviceResult> SetTemperatureCompensationEnabledAsync(bool enabled);
    /// <summary>True if the device supports haptic feedback (scan indication).</summary>
    bool SupportsHapticFeedback { get; }
    /// <summary>True if the device has haptic (scan indication) enabled.</summary>
    bool HapticFeedbackEnabled { get; }
    /// <summary>Attempt to enable haptic feedback (scan indication) on the device.</summary>
    Task<DeviceResult> SetHapticFeedbackEnabledAsync(bool enabled);
    /// <summary>True if the device supports RGB feedback.</summary>
    bool SupportsRgbFeedback { get; }
    /// <summary>True if the device has RGB feedback enabled.</summary>
    bool RgbFeedbackEnabled { get; }
    /// <summary>Attempt to enable RGB feedback on the device.</summary>
    Task<DeviceResult> SetRgbFeedbackEnabledAsync(bool enabled);
}
