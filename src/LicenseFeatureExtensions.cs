/*
 * Converts integers to LicenseFeature values and builds the full feature set.
 */
using System;
using System.Collections.Generic;

namespace NordeLix
{
    /// <summary>
    /// Enumeration of individual SDK feature licenses.
    /// </summary>
    public static class LicenseFeatureExtensions
    {
        /// <summary>
        /// Returns null rather than a default member when no LicenseFeature has this underlying
        /// value, so callers can tell an unknown code apart.
        /// </summary>
        public static LicenseFeature? GetLicenseFeature(this int value)
        {
            foreach (var licenseFeature in Enum.GetValues(typeof(LicenseFeature)))
            {
                if ((int)licenseFeature == value)
                {
                    return (LicenseFeature)licenseFeature;
                }
            }

            return null;
        }

        /// <summary>
        /// Each get builds a new set holding every defined feature, so changes made by one caller
        /// do not reach the next.
        /// </summary>
        internal static ISet<LicenseFeature> DefaultFeatureSet
        {
            get
            {
                var returnSet = new HashSet<LicenseFeature>();
                foreach (var feature in Enum.GetValues(typeof(LicenseFeature)))
                {
                    returnSet.Add((LicenseFeature)feature);
                }
                return returnSet;
            }
        }

    }
}
