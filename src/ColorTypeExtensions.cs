using System;

namespace NordeLix
{
    /// <summary>
    /// Identifies a density reading's current color naming system.
    /// </summary>
    public static class ColorTypeExtensions
    {
        /// <summary>
        /// Returns null for undefined values.
        /// </summary>
        public static string GetName(this ColorType value)
        {
            return Enum.GetName(typeof(ColorType), value);
        }
    }
}
