using System;

namespace NordeLix
{
    /// <summary>
    /// Device's command status is a parameter that indicates if the SDK can accept a new device scan.
    /// <para>It is updated with calls to <see cref="IDeviceScannable.UpdateCommandStatusAsync()"/> and through some acquisition functions. Device scanner's state is also affected by a device's command status.</para>
    /// <para>Command status is not applicable to devices that do not support the scan command.</para>
    /// </summary>
    public static class CommandStatusExtensions
    {
        /// <summary>
        /// Returns null for values outside the enum. The summary above says that command status
        /// does not apply to devices without the scan command.
        /// </summary>
        public static string GetName(this CommandStatus value)
        {
            return Enum.GetName(typeof(CommandStatus), value);
        }
    }
}
