/*
 * Converts Observer values to and from a degree label, a field-of-view number and a raw byte code.
 * CIE1931 pairs with 2 and "2°", and CIE1964 with 10 and "10°". Every other member gets an empty
 * label and 0, and lookups with no match return Observer.None.
 */
using System;

namespace NordeLix
{
    public static class ObserverExtensions
    {
        public static string GetFullName(this Observer observer)
        {
            switch (observer)
            {
                case Observer.CIE1931:
                    return "2°";
                case Observer.CIE1964:
                    return "10°";
                default:
                    return "";
            }
        }

        public static int GetFOV(this Observer observer)
        {
            switch (observer)
            {
                case Observer.CIE1931:
                    return 2;
                case Observer.CIE1964:
                    return 10;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Compares labels ignoring case; an empty string matches the first member whose label is
        /// empty, in Enum.GetValues order.
        /// </summary>
        public static Observer GetObserver(this string name)
        {
            foreach (var obs in Enum.GetValues(typeof(Observer)))
            {
                if (GetFullName((Observer)obs).Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return (Observer)obs;
                }
            }
            return Observer.None;
        }

        /// <summary>
        /// A fov of 2 returns CIE1931 and 10 returns CIE1964; 0 matches the first member whose
        /// GetFOV is 0.
        /// </summary>
        public static Observer GetObserver(this int fov)
        {
            foreach (var obs in Enum.GetValues(typeof(Observer)))
            {
                if (GetFOV((Observer)obs) == fov)
                {
                    return (Observer)obs;
                }
            }
            return Observer.None;
        }

        public static Observer GetObserver(this byte value)
        {
            foreach (var obs in Enum.GetValues(typeof(Observer)))
            {
                // Goes through sbyte so negative members wrap to bytes: a member valued -1 would
                // match byte 255.
                if ((byte)(sbyte)(Observer)obs == value)
                {
                    return (Observer)obs;
                }
            }
            return Observer.None;
        }
    }
}
