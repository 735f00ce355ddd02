using System;

namespace NordeLix
{
    /// <summary>
    /// Device state that can be used to determine if a device is safe to use.
    /// </summary>
    public static class DeviceStateExtensions
    {
        /// <summary>
        /// Returns null for undefined values.
        /// </summary>
        public static string GetName(this DeviceState value)
        {
            return Enum.GetName(typeof(DeviceState), value);
        }
    }
}
