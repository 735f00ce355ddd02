namespace NordeLix;

using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Web;

public class LicenseManager
{
    private const string LogPrefix = "LicenseManager/";

    private const string PublicKeyDer = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEbQbLS5QW3sMx0sN/wwUaGAGm/c0y2Hf+VzXBskyk6+ikJLR5f7U7V+ubJeR5Ge6xxclbboPb0m22O1Otfhtjkg==";

    private static readonly string UuidDefault = string.Empty;

    private const string OptionsKeyAllocationCode = "a";
    private const string OptionsKeyDeviceType = "d";
    private const string OptionsKeyEnforceAuth = "e";
    private const string OptionsKeyFeature = "f";
    private const string OptionsKeyDemo = "n";
    private const string OptionsKeyEnableTracking = "r";
    private const string OptionsKeyExpiry = "t";
    private const string OptionsKeyUuid = "u";

    private const bool EnableTrackingDefault = true;
    private const bool EnforceAuthDefault = true;
    private const bool IsDemoDefault = false;
    private const long ExpirySecDefault = 4102444800; // 2100-01-01T00:00:00Z

    private static LicenseManager? Instance = null;

    private readonly bool _IsSignatureValid;
    private readonly long _SessionId = (long)(DataUtils.CurrentTimeMillis() / 1000);

    private ICollection<string>? _Allocations = null;
    private ISet<DeviceType>? _AllowedDeviceTypes = null;
    private bool? _EnableTracking = null;
    private bool? _EnforceAuth = null;
    private long? _Expiry = null;
    private ISet<LicenseFeature>? _Features = null;
    private bool? _IsDemo = null;
    private string? _Uuid = null;

    private LicenseManager(string options, string signature)
    {
        _IsSignatureValid = ValidateSignature(options, signature);
        if (_IsSignatureValid)
        {
            ParseOptions(options);
        }
    }

    private bool _IsExpired => (_Expiry ?? 0) < (long)(DataUtils.CurrentTimeMillis() / 1000);

    private void ParseOptions(string options)
    {
        options ??= string.Empty;
        var optionSet = HttpUtility.ParseQueryString(options);

        var allocations = new List<string>();
        var allowedDeviceTypes = new HashSet<DeviceType>();
        var features = new HashSet<LicenseFeature>();

        foreach (var key in optionSet.AllKeys)
        {
            var values = optionSet.GetValues(key);
            if (values == null)
            {
                continue;
            }
            switch (key)
            {
                case OptionsKeyAllocationCode:
                    allocations.AddRange(values);
                    break;
                case OptionsKeyDeviceType:
                    foreach (var val in values)
                    {
                        if (!byte.TryParse(val, out var typeVal))
                        {
                            typeVal = byte.MaxValue;
                        }
                        DeviceType type = typeVal.GetDeviceType();
                        if (type != DeviceType.Unknown)
                        {
                            allowedDeviceTypes.Add(type);
                        }
                    }
                    break;
                case OptionsKeyEnforceAuth:
                    if (!int.TryParse(values[0], out var enforceAuthVal))
                    {
                        enforceAuthVal = 1;
                    }
                    _EnforceAuth = enforceAuthVal != 0;
                    break;
                case OptionsKeyFeature:
                    foreach (var val in values)
                    {
                        if (int.TryParse(val, out var featureVal))
                        {
                            if (featureVal.GetLicenseFeature() is LicenseFeature feature)
                            {
                                features.Add(feature);
                            }
                        }
                    }
                    break;
                case OptionsKeyDemo:
                    if (!int.TryParse(values[0], out var incognitoVal))
                    {
                        incognitoVal = 1;
                    }
                    _IsDemo = incognitoVal != 0;
                    break;
                case OptionsKeyEnableTracking:
                    if (!int.TryParse(values[0], out var enableTrackingVal))
                    {
                        enableTrackingVal = 1;
                    }
                    _EnableTracking = enableTrackingVal != 0;
                    break;
                case OptionsKeyExpiry:
                    if (!long.TryParse(values[0], out var expiryVal))
                    {
                        expiryVal = 0;
                    }
                    _Expiry = expiryVal;
                    break;
                case OptionsKeyUuid:
                    _Uuid = values[0];
                    break;
            }
        }

        _Expiry ??= ExpirySecDefault;
        if (features.Count > 0)
        {
            features.Add(LicenseFeature.BasicData); // always enable "basic data" feature if others are enabled
        }

        _Allocations = allocations.Count == 0 ? null : allocations;
        _AllowedDeviceTypes = allowedDeviceTypes.Count == 0 ? null : allowedDeviceTypes;
        _Features = features.Count == 0 ? null : features;
    }

    private static void DebugWriteParsedOptions()
    {
#if DEBUG
        var state = State;
        Debug.WriteLine($"{LogPrefix} State: {state} ({(int)state})");
        if (state == LicenseManagerState.Active)
        {
            var allocString = Allocations.Count == 0 ? "(none)" : $"{string.Join(", ", Allocations)}";
            var typeString = AllowedDeviceTypes.Count == 0 ? "(none)" : $"{string.Join(", ", AllowedDeviceTypes)}";
            var featureString = Features.Count == 0 ? "(none)" : $"{string.Join(", ", Features)}";
            Debug.WriteLine($"{LogPrefix} Allocation codes: {allocString}");
            Debug.WriteLine($"{LogPrefix} Allowed module device types: {typeString}");
            Debug.WriteLine($"{LogPrefix} Enabled features: {featureString}");
            Debug.WriteLine($"{LogPrefix} Enable tracking: {EnableTracking}");
            Debug.WriteLine($"{LogPrefix} Enforce authentication: {EnforceAuth}");
            Debug.WriteLine($"{LogPrefix} Expiry: {Expiry}");
            Debug.WriteLine($"{LogPrefix} License is demo: {IsDemo}");
        }
#endif
    }

    public static LicenseManagerState State
    {
        get
        {
            if (Instance is LicenseManager instance)
            {
                if (!instance._IsSignatureValid)
                {
                    return LicenseManagerState.ErrorLicenseBadSignature;
                }
                if (string.IsNullOrEmpty(instance._Uuid))
                {
                    return LicenseManagerState.ErrorLicenseInvalidOptions;
                }
                if (instance._IsExpired)
                {
                    return LicenseManagerState.ErrorLicenseExpired;
                }
                return LicenseManagerState.Active;
            }
            return LicenseManagerState.Inactive;
        }
    }

    internal static string SessionId => (Instance?._SessionId ?? 0).ToString();

    public static ICollection<string> Allocations => Instance?._Allocations ?? new List<string>();

    public static ISet<DeviceType> AllowedDeviceTypes
    {
        get
        {
            if (!State.CanReportFeatures())
            {
                return new HashSet<DeviceType>();
            }
            return Instance?._AllowedDeviceTypes ?? DeviceTypeExtensions.AllowedTypesDefault;
        }
    }

    internal static bool EnableTracking => Instance?._EnableTracking ?? EnableTrackingDefault;

    internal static bool EnforceAuth => Instance?._EnforceAuth ?? EnforceAuthDefault;

    public static DateTime Expiry => DataUtils.AsDateTime((ulong)((Instance?._Expiry ?? 0) * 1000));

    public static ISet<LicenseFeature> Features
    {
        get
        {
            if (!State.CanReportFeatures())
            {
                return new HashSet<LicenseFeature>();
            }
            return Instance?._Features ?? LicenseFeatureExtensions.DefaultFeatureSet;
        }
    }

    internal static bool IsDemo => Instance?._IsDemo ?? IsDemoDefault;

    public static string Uuid => Instance?._Uuid ?? UuidDefault;

    public static string LibraryVersion => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.ToString() ?? string.Empty;

    public static bool IsDeviceTypeSupported(DeviceType type) => AllowedDeviceTypes.Contains(type);

    public static bool IsFeatureEnabled(LicenseFeature? feature)
    {
        if (feature is LicenseFeature licenseFeature)
        {
            return Features.Contains(licenseFeature);
        }
        return false;
    }

    public static LicenseManagerState Activate(string options, string signature)
    {
        options ??= string.Empty;
        signature ??= string.Empty;
        Instance = new LicenseManager(options, signature);
        DebugWriteParsedOptions();
        return State;
    }

    public static void Deactivate() => Instance = null;

    private static bool ValidateSignature(string message, string signature)
    {
        message ??= string.Empty;
        signature ??= string.Empty;

        if (!LicenseUtils.TryParsePublicKeyDer(PublicKeyDer, out var publicKeyParams) ||
            !LicenseUtils.TryParseSignatureDer(signature, out var r, out var s))
        {
            return false;
        }

        try
        {
            var ecDsa = System.Security.Cryptography.ECDsa.Create();
            ecDsa.ImportParameters(publicKeyParams);
            var result = ecDsa.VerifyData(Encoding.UTF8.GetBytes(message), r.Concat(s).ToArray(), System.Security.Cryptography.HashAlgorithmName.SHA256);
            return result;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
