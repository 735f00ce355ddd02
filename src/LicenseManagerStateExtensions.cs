namespace NordeLix
{
    /// <summary>
    /// License state of the SDK.
    /// </summary>
    internal static class LicenseManagerStateExtensions
    {
        public static bool CanReportFeatures(this LicenseManagerState state)
        {
            // An expired license can still report features. Other error states cannot.
            return state == LicenseManagerState.Active || state == LicenseManagerState.ErrorLicenseExpired;
        }
    }
}
