using System;

namespace NordeLix
{
    /// <summary>
    /// Device error code defines the reason why a device state is erroneous.
    /// </summary>
    public static class DeviceStatusExtensions
    {
        /// <summary>
        /// Returns null for undefined values.
        /// </summary>
        public static string GetName(this DeviceStatus value)
        {
            return Enum.GetName(typeof(DeviceStatus), value);
        }
    }
}
