using System;
using System.Linq;

namespace NordeLix
{
    /// <summary>
    /// Extension methods for device compatibility checks.
    /// </summary>
    public static class IDeviceCompatExtensions
    {
        /// <summary>
        /// Does this device support a license feature?
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="feature">The feature.</param>
        /// <returns>True if the device supports the specific license feature.</returns>
        public static bool IsFeatureSupported(this IDeviceCompat device, LicenseFeature feature)
        {
            // The answer depends only on the device type, not on the connected unit, so two
            // devices of one type always agree.
            return device.Type.IsFeatureSupported(feature);
        }

        /// <summary>
        /// Does this device support a scan mode?
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="mode">The mode.</param>
        /// <returns>True if the device supports the specific scan mode.</returns>
        public static bool IsModeSupported(this IDeviceCompat device, ScanMode mode)
        {
            // A device whose SupportedModes is empty supports no mode at all.
            return device.SupportedModes.Contains(mode);
        }

        /// <summary>
        /// Does this device directly provide a color value via the requested reference white?
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="reference">The requested reference white.</param>
        /// <returns>True of the device provides the requested reference white.</returns>
        public static bool ProvidesColor(this IDeviceCompat device, ReferenceWhite reference)
        {
            // This asks only whether the device reports that reference white itself. A false
            // result does not mean the colour cannot be worked out some other way.
            return device.SupportedReferences.Contains(reference);
        }

        /// <summary>
        /// Does this device directly provide a color value via the requested reference white?
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="illuminant">The requested illuminant.</param>
        /// <param name="observer">The requested observer angle.</param>
        /// <returns>True of the device provides the requested reference white.</returns>
        public static bool ProvidesColor(this IDeviceCompat device, Illuminant illuminant, Observer observer)
        {
            // The illuminant and observer pair is first reduced to one ReferenceWhite, so the
            // result always matches the overload that takes a reference.
            return ProvidesColor(device, illuminant.Select(observer));
        }

        /// <summary>
        /// Does this device have at least one scan option available?
        /// </summary>
        /// <param name="device">The device.</param>
        /// <returns>True of the device has at least one scan option.</returns>
        public static bool HasOptions(this IDeviceCompat device)
        {
            // This is true if any single option is supported. It is false only when all four
            // capability flags are off.
            return device.SupportsFieldCalibration ||
                device.SupportsTemperatureCompensation ||
                device.SupportsHapticFeedback ||
                device.SupportsRgbFeedback;
        }
    }

    /// <summary>
    /// Event data for device status events.
    /// </summary>
    public sealed class DeviceStatusArgs : EventArgs
    {
        /// <summary>
        /// The result status.
        /// </summary>
        public DeviceStatus Status { get; }

        /// <summary>
        /// Create a DeviceStatusArgs instance.
        /// </summary>
        /// <param name="status">The status.</param>
        internal DeviceStatusArgs(DeviceStatus status)
        {
            // The status is set once here and exposed as a get-only property, so handlers cannot
            // change it.
            Status = status;
        }
    }
    
    /// <summary>
    /// Event data for battery state events.
    /// </summary>
    public sealed class BatteryStateEventArgs : EventArgs
    {
        /// <summary>
        /// The new value
        /// </summary>
        public int NewState { get; }

        /// <summary>
        /// Create a BatteryStateEventArgs instance.
        /// </summary>
        /// <param name="newState">The new battery state</param>
        internal BatteryStateEventArgs(int newState)
        {
            // This is the raw integer from the event source. Its unit and range are not fixed in
            // this class.
            NewState = newState;
        }
    }
    
    /// <summary>
    /// Event data for external power state events.
    /// </summary>
    public sealed class ExtPowerStateEventArgs : EventArgs
    {
        /// <summary>
        /// The new value
        /// </summary>
        public bool NewState { get; }

        /// <summary>
        /// Create an ExtPowerStateEventArgs instance.
        /// </summary>
        /// <param name="newState">The new external power state</param>
        internal ExtPowerStateEventArgs(bool newState)
        {
            NewState = newState;
        }
    }

    /// <summary>
    /// Event data for scanner created events.
    /// </summary>
    public sealed class ScannerCreatedEventArgs : EventArgs
    {
        /// <summary>
        /// The new value
        /// </summary>
        public DeviceScannerState State { get; }

        /// <summary>
        /// Create a ScannerCreatedEventArgs instance.
        /// </summary>
        /// <param name="state">The new scanner state</param>
        internal ScannerCreatedEventArgs(DeviceScannerState state)
        {
            State = state;
        }
    }

    /// <summary>
    /// Event data for scan result events.
    /// </summary>
    public sealed class ScanResultEventArgs : EventArgs
    {
        /// <summary>
        /// The device that produced the event.
        /// </summary>
        public IDeviceCompat Device { get; }
        
        /// <summary>
        /// Create a ScanResultEventArgs instance.
        /// </summary>
        /// <param name="device">The device</param>
        internal ScanResultEventArgs(IDeviceCompat device)
        {
            // The device is passed by reference, so handlers read its current state and not a
            // snapshot taken when the scan finished.
            Device = device;
        }
    }
}
