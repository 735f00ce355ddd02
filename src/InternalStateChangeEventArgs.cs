using System;

namespace NordeLix
{
    /// <summary>
    /// Event data for internal state change events.
    /// </summary>
    /// <remarks>
    /// Used internally by classes to bubble volatile state changes.
    /// </remarks>
    internal sealed class InternalStateChangeEventArgs : EventArgs
    {
        /// <summary>
        /// The new state.
        /// </summary>
        public DeviceState NewState;

        /// <summary>
        /// The current connection status.
        /// </summary>
        /// <remarks>
        /// Used by <see cref="DeviceState.Disconnected"/> for dependency management.
        /// </remarks>
        public DeviceStatus Status;

        /// <summary>
        /// Create an InternalDeviceStateChangeEventArgs instance.
        /// </summary>
        /// <param name="newState">The new state.</param>
        /// <param name="status">The connection status.</param>
        internal InternalStateChangeEventArgs(DeviceState newState,
            DeviceStatus status = DeviceStatus.Success)
        {
            // Status defaults to Success, so only a caller reporting a disconnect needs to pass a
            // real status. The fields stay public and mutable, so a handler that changes them
            // alters what later handlers see.
            NewState = newState;
            Status = status;
        }
    }
}
