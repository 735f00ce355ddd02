using System;

namespace NordeLix
{
    /// <summary>
    /// Defines device scanner state, separate from device state. Commands cannot be called while scanner state is busy.
    /// </summary>
    public static class DeviceScannerStateExtensions
    {
        /// <summary>
        /// Returns null for undefined values. The summary above says that commands cannot be called
        /// while the scanner state is busy.
        /// </summary>
        public static string GetName(this DeviceScannerState value)
        {
            return Enum.GetName(typeof(DeviceScannerState), value);
        }
    }
}
