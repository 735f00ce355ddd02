/*
 * Decides whether a licensed device may be used by checking, in order, the license state, the
 * enforcement flag, allocation strings matched against the device note, a remote serial lookup,
 * and finally a locally saved approval timestamp. A remote yes stores the current UTC ticks under
 * a hashed alias in configuration, and a remote no clears that entry. The saved value therefore
 * works as a 30-day offline grace period when the lookup cannot answer. The file also provides the
 * hashing helpers used for that alias and for analytics.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace NordeLix
{
    internal static class AccessUtils
    {
        private const string LogPrefix = "AccessUtils/";

        private const string AuthenticationAliasSuffix = "_web_auth";

        /// <summary>
        /// 30 days in ticks: 30 × 864,000,000,000 = 25,920,000,000,000.
        /// </summary>
        private const long AuthenticationExpiryTicks = TimeSpan.TicksPerDay * 30L;

        internal static string HashMD5(this string text)
        {
            using var md5 = MD5.Create();
            // Hex digest of the ASCII bytes of text with no separator; characters outside ASCII
            // become '?' before hashing.
            return DataUtils.AsHexString(md5.ComputeHash(Encoding.ASCII.GetBytes(text)), "");
        }

        internal static string HashSHA256(string text)
        {
            using var sha256 = SHA256.Create();
            // Unlike HashMD5, this hashes the UTF-8 bytes and forces the hex output to lower case.
            return DataUtils.AsHexString(sha256.ComputeHash(Encoding.UTF8.GetBytes(text)), "").ToLower();
        }

        private static bool GetAllocationAccess(IDeviceCommon device)
        {
            if (LicenseManager.State != LicenseManagerState.Active)
                return false;

            // Grants access if any allocation string occurs as a substring of the device note.
            foreach (var item in LicenseManager.Allocations)
                if (device?.Note.Contains(item) == true)
                    return true;

            return false;
        }

        private static async Task<bool?> GetRemoteSerialAccessAsync(IDeviceCommon device)
        {
            if (LicenseManager.State != LicenseManagerState.Active)
                return false;

            // These ServicePointManager settings are process-wide and are applied before the
            // lookup.
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            var url = $"https://device-licensing.example/serial/SerialCheck.php?UUID={LicenseManager.Uuid}&SERIAL={device.SerialNumber}";

            try
            {
                var result = await HttpUtils.HttpGetAsync(url);
                // The response is matched as text. The approval marker wins if both markers
                // appear, and a response with neither yields null, the same as a network failure.
                if (result.Contains("APPROVED: True"))
                    return true;
                if (result.Contains("APPROVED: False"))
                    return false;
            }
            catch (Exception)
            {
                // No internet access, give it a chance
                return null;
            }
            return null;
        }

        private static bool GetSavedSerialAccess(IDeviceCommon device)
        {
            if (device == null)
                return false;

            if (LicenseManager.State != LicenseManagerState.Active)
                return false;

            // The alias is the MD5 of UUID, serial and suffix, so each license and device pair has
            // its own entry; a missing entry means no saved approval.
            if (!ConfigurationUtils.TryLoadOption(HashMD5(LicenseManager.Uuid + device.SerialNumber + AuthenticationAliasSuffix), out var value))
                return false;

            try
            {
                var timeSaved = DataUtils.AsLong(Convert.FromBase64String(value));
                // Example: a value saved ten days ago gives elapsed = 8,640,000,000,000 ticks,
                // which is under the limit, so the result is true. A saved time in the future
                // makes elapsed negative and fails.
                var elapsed = DateTime.UtcNow.Ticks - timeSaved;
                return elapsed > 0 && elapsed < AuthenticationExpiryTicks;
            }
            catch (Exception)
            {
                // An unreadable base64 string or byte value counts as no approval.
                return false;
            }
        }

        private static bool SetSavedSerialAccess(IDeviceCommon device)
        {
            if (device == null)
                return false;

            if (LicenseManager.State != LicenseManagerState.Active)
                return false;

            var alias = HashMD5(LicenseManager.Uuid + device.SerialNumber + AuthenticationAliasSuffix);
            // Stores the current UTC ticks as base64 bytes, the form GetSavedSerialAccess decodes.
            var b64Time = Convert.ToBase64String(DataUtils.AsByteArray(DateTime.UtcNow.Ticks));

            return ConfigurationUtils.SaveOption(alias, b64Time);
        }

        private static bool ClearSavedSerialAccess(IDeviceCommon device)
        {
            if (device == null)
                return false;

            if (LicenseManager.State != LicenseManagerState.Active)
                return false;

            return ConfigurationUtils.ClearOption(HashMD5(LicenseManager.Uuid + device.SerialNumber + AuthenticationAliasSuffix));
        }

        public static async Task<bool> CanUseDeviceAsync(this IDeviceCommon device)
        {
            if (LicenseManager.State != LicenseManagerState.Active)
                return false;

            if (device == null)
                return false;

            // With enforcement off, any non-null device is allowed once the license is active.
            if (!LicenseManager.EnforceAuth)
                return true;

            if (GetAllocationAccess(device))
                return true;

            // A null result means the remote check could not decide; only then does the saved
            // timestamp matter.
            var remote = await GetRemoteSerialAccessAsync(device);
            if (remote != null)
            {
                if ((bool)remote)
                    _ = SetSavedSerialAccess(device);
                else
                    _ = ClearSavedSerialAccess(device);

                return (bool)remote;
            }

            return GetSavedSerialAccess(device);
        }
    }
}
