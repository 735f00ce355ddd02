using System;

namespace NordeLix
{
    /// <summary>
    /// Identifies different formulas for calculating the color-difference.
    /// </summary>
    public static class ColorDifferenceTypeExtensions
    {
        /// <summary>
        /// Returns null for values not defined in the enum.
        /// </summary>
        public static string GetName(this ColorDifferenceType value)
        {
            return Enum.GetName(typeof(ColorDifferenceType), value);
        }
    }
}
