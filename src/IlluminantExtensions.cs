/*
 * Converts Illuminant values to and from their enum names and raw byte codes, falling back to
 * Illuminant.None whenever a name or byte matches no member.
 */
using System;

namespace NordeLix
{
    public static class IlluminantExtensions
    {
        public static string GetFullName(this Illuminant illuminant) => Enum.GetName(typeof(Illuminant), illuminant);

        /// <summary>
        /// Null skips the search; otherwise the enum name is matched ignoring case.
        /// </summary>
        public static Illuminant GetIlluminant(this string name)
        {
            if (name != null)
            {
                foreach (var illuminant in Enum.GetValues(typeof(Illuminant)))
                {
                    if (GetFullName((Illuminant)illuminant).Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return (Illuminant)illuminant;
                    }
                }
            }
            return Illuminant.None;
        }

        /// <summary>
        /// Matches on each member's underlying value; unmatched bytes give None.
        /// </summary>
        public static Illuminant GetIlluminant(this byte value)
        {
            foreach (var illuminant in Enum.GetValues(typeof(Illuminant)))
            {
                if ((byte)illuminant == value)
                {
                    return (Illuminant)illuminant;
                }
            }
            return Illuminant.None;
        }
    }
}
