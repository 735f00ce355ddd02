using System.Threading.Tasks;

namespace NordeLix;

/// <summary>Interface for generic functionality in a type B devices.</summary>
/// <remarks>Type B devices are everything else, both covert and ivory.</remarks>
internal interface IDeviceTypeB : IDeviceCommon, IInternalDeviceStateEvents
{
    /// <summary>True if the device supports only the legacy spectral mode: DEVICE_DEFAULT, M0, M1, NA.</summary>
    bool UsesLegacyMode { get; }

    /// <summary>Query the device for a parameter.</summary>
    Task<DeviceParameter> GetParameterAsync(DeviceParameter param);
    /// <summary>Set a device parameter.</summary>
    Task<bool?> SetParameterAsync(DeviceParameter param);
    /// <summary>Write any parameter values back to the flash storage. This accesses a special configuration UUID which is only accessed under specific compile time authentication.</summary>
    Task<bool?> SyncFlashAsync(ushort? key = null);
    /// <summary>Run a haptic/visual output test.</summary>
    Task<bool?> FeedbackTestAsync(DeviceTypeBFeedbackEvent feedbackId);
    /// <summary>Start a single legacy scan.</summary>
    Task<byte?> StartScanLegacyAsync(ScanModeLegacy mode);
    /// <summary>Get raw spectral data after a scan.</summary>
    Task<byte[]?> GetSpectralDataLegacyAsync();
    /// <summary>Get raw temperature data after a scan.</summary>
    Task<float[]?> GetTemperatureDataLegacyAsync();
    /// <summary>Get raw scan settings data after a scan.</summary>
    Task<byte[]?> GetScanSettingsLegacyAsync();
    /// <summary>Perform field calibration in legacy mode.</summary>
    Task<byte?> SpectroFieldCalibrationLegacyAsync(string tileKey);

    /// <summary>Start a single scan.</summary>
    Task<byte?> StartScanAsync();
    /// <summary>Get raw spectral data after a scan.</summary>
    Task<byte[]?> GetSpectralDataAsync(ScanMode mode);
    /// <summary>Get raw temperature data after a scan.</summary>
    Task<float[]?> GetTemperatureDataAsync();
    /// <summary>Get raw scan settings data after a scan.</summary>
    Task<byte[]?> GetScanSettingsAsync();
    /// <summary>Perform field calibration.</summary>
    Task<byte?> SpectroFieldCalibrationAsync(string tileKey);
    /// <summary>Write a multitude of 32 byte parameters to the flash storage. This accesses a special configuration UUID which is only accessed under specific compile time authentication.</summary>
    /// <remarks>This method exists because of BLE packet and BlueGiga driver performance constraints. Baud rates may be as low as 115200s.</remarks>
    Task<bool?> SetParameterBatchAsync(DeviceParameter param, byte offset);
    /// <summary>Save calibration data to enforce days until due.</summary>
    Task<bool?> SaveFieldCalibrationAsync(ulong time);
}
