using System.Collections.Generic;

namespace NordeLix
{
    /// <summary>
    /// Represents the result of a device action.
    /// </summary>
    public sealed class DeviceResult
    {
        /// <remarks>
        /// <para>Use an initializer to ensure <paramref name="measurements"/> does not have a value of <c>null</c>.</para>
        /// </remarks>
        /// <param name="status">The advertised status of the device at the time the result was delivered.</param>
        /// <param name="measurements">The measurement read, if any.</param>
        internal DeviceResult(CommandStatus status, IDictionary<ScanMode, IMeasurementData> measurements = null)
        {
            // Status is kept as advertised, even when no measurement came back.
            Status = status;
            // Substituting an empty dictionary means callers can enumerate Measurements without a
            // null check.
            Measurements = measurements ?? new Dictionary<ScanMode, IMeasurementData>();
        }

        /// <summary>
        /// The advertised status of the device at the time the result was delivered.
        /// </summary>
        public CommandStatus Status { get; }

        /// <summary>
        /// A dictionary, with keys of <see cref="ScanMode"/> and values of <see cref="IMeasurementData"/>.
        /// Empty if no measurement was read.
        /// </summary>
        public IDictionary<ScanMode, IMeasurementData> Measurements { get; }
    }
}
