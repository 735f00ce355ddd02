using System;

namespace NordeLix
{
    /// <summary>
    /// Identifies density status of a reading.
    /// </summary>
    public static class DensityStatusExtensions
    {
        /// <summary>
        /// None returns "" rather than its enum name, so looking up "" by name finds None.
        /// </summary>
        public static string GetFullName(this DensityStatus status)
        {
            // None is the status with an empty name.
            if (status == DensityStatus.None)
            {
                return "";
            }
            else
            {
                return Enum.GetName(typeof(DensityStatus), status);
            }
        }

        /// <summary>
        /// Falls back to None for any value that matches no member.
        /// </summary>
        public static DensityStatus GetDensityStatus(int value)
        {
            foreach (var status in Enum.GetValues(typeof(DensityStatus)))
            {
                if ((int)status == value)
                {
                    return (DensityStatus)status;
                }
            }
            return DensityStatus.None;
        }

        public static DensityStatus GetDensityStatus(string name)
        {
            // Null maps to None. An empty string matches None as well.
            if (name == null)
            {
                return DensityStatus.None;
            }
            foreach (var status in Enum.GetValues(typeof(DensityStatus)))
            {
                if (GetFullName((DensityStatus)status).Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return (DensityStatus)status;
                }
            }
            return DensityStatus.None;
        }

        internal static SpectralWeightTableDensity GetSpectralWeightTable10(this DensityStatus status)
        {
            return new(status);
        }
    }
}
