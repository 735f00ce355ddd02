using System.Collections.Generic;
using System.Threading.Tasks;

namespace NordeLix;

/// <summary>Interface for generic functionality in a type A devices.</summary>
/// <remarks>Type A devices are covert Pro2 and all REFLECTOR devices.</remarks>
internal interface IDeviceTypeA : IDeviceCommon, IInternalDeviceStateEvents
{
    /// <summary>Calibration data map.</summary>
    Dictionary<ReferenceWhite, CalibrationCoefficients> CoefficientMap { get; }
    /// <summary>Factory calibration temperature.</summary>
    int FactoryTemperature { get; }
    /// <summary>Field calibration temperature.</summary>
    int FieldTemperature { get; }

    /// <summary>Toggle the device indicator light.</summary>
    Task<bool> SetLedAsync(byte command);
    /// <summary>Get raw scan data.</summary>
    Task<int[]?> RequestScanAsync();
}
