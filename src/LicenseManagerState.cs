/*
 * Lists the license verification outcomes, one inactive, one active, and four error states.
 */
namespace NordeLix;

/// <summary>Possible states of license verification.</summary>
public enum LicenseManagerState
{
    Inactive = 0x00,
    Active = 0x01,
    ErrorLicenseBadSignature = 0x02,
    ErrorLicenseInvalidOptions = 0x03,
    ErrorLicenseExpired = 0x04,

    /// <summary>
    /// Only negative value, set apart from the license outcomes numbered upward from zero.
    /// </summary>
    ErrorInternal = -0x01
}
