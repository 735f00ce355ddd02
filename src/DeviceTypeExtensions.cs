/*
 * Maps device models to and from lowercase short names, display names, raw byte codes and USB
 * vendor/product id pairs, and decides per model which licensed features it offers. Each lookup
 * that finds no match returns DeviceType.Unknown. Unknown in turn gets the short name "other", an
 * empty display name and no features. AllowedTypesDefault builds a set of every listed model.
 */
using System.Collections.Generic;
using System;

namespace NordeLix
{
    /// <summary>
    /// Identifies device model.
    /// </summary>
    public static class DeviceTypeExtensions
    {
        /// <summary>
        /// Vendor id that GetDeviceType(vid, pid) requires before it looks at the product id at
        /// all.
        /// </summary>
        internal const ushort NIX_USBD_VID = 0x2AF6;

        // Product ID for individual products.
        private const ushort NIX_USBD_PID_PRO = 0x0001;
        private const ushort NIX_USBD_PID_MINI = 0x0002;
        private const ushort NIX_USBD_PID_PRO2 = 0x0004;
        private const ushort NIX_USBD_PID_QC = 0x0005;
        private const ushort NIX_USBD_PID_MINI2 = 0x0006;
        private const ushort NIX_USBD_PID_SPECTRO2 = 0x0007;
        private const ushort NIX_USBD_PID_MINI3 = 0x000A;
        private const ushort NIX_USBD_PID_SPECTROL = 0x000C;

        /// <summary>
        /// Lowercased enum name, e.g. Mini2 gives "mini2"; only Unknown is replaced, by "other".
        /// </summary>
        public static string GetShortName(this DeviceType type)
        {
            return type == DeviceType.Unknown ? "other" : Enum.GetName(typeof(DeviceType), type).ToLower();
        }

        /// <summary>
        /// Unknown and any model not listed below return an empty string, so a non-empty name
        /// passed to GetDeviceType(string) can never resolve to them.
        /// </summary>
        public static string GetFullName(this DeviceType type)
        {
            switch (type)
            {
                case DeviceType.Mini:
                    return "Nix Mini";
                case DeviceType.Mini2:
                    return "Nix Mini 2";
                case DeviceType.Pro:
                    return "Nix Pro";
                case DeviceType.Pro2:
                    return "Nix Pro 2";
                case DeviceType.QC:
                    return "Nix QC";
                case DeviceType.Spectro2:
                    return "Nix Spectro 2";
                case DeviceType.Mini3:
                    return "Nix Mini 3";
                case DeviceType.SpectroL:
                    return "Nix Spectro L";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Scans every DeviceType comparing display names while ignoring case, so any
        /// capitalisation of a model's display name finds it. A null name never equals a display
        /// name and falls through to Unknown.
        /// </summary>
        public static DeviceType GetDeviceType(this string name)
        {
            foreach (var dt in Enum.GetValues(typeof(DeviceType)))
            {
                if (GetFullName((DeviceType)dt).Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return (DeviceType)dt;
                }
            }
            return DeviceType.Unknown;
        }

        /// <summary>
        /// Matches the byte against each member's underlying value; a byte with no member returns
        /// Unknown instead of an undefined enum value.
        /// </summary>
        public static DeviceType GetDeviceType(this byte value)
        {
            foreach (var dt in Enum.GetValues(typeof(DeviceType)))
            {
                if ((byte)dt == value)
                {
                    return (DeviceType)dt;
                }
            }
            return DeviceType.Unknown;
        }

        /// <summary>
        /// A foreign vendor id returns Unknown whatever the product id. With the vendor id matched,
        /// pid 0x0006 gives Mini2 and an unlisted pid such as 0x0003 gives Unknown.
        /// </summary>
        public static DeviceType GetDeviceType(ushort vid, ushort pid)
        {
            if (vid != NIX_USBD_VID)
            {
                return DeviceType.Unknown;
            }

            return pid switch
            {
                NIX_USBD_PID_MINI => DeviceType.Mini,
                NIX_USBD_PID_MINI2 => DeviceType.Mini2,
                NIX_USBD_PID_MINI3 => DeviceType.Mini3,
                NIX_USBD_PID_PRO => DeviceType.Pro,
                NIX_USBD_PID_PRO2 => DeviceType.Pro2,
                NIX_USBD_PID_QC => DeviceType.QC,
                NIX_USBD_PID_SPECTRO2 => DeviceType.Spectro2,
                NIX_USBD_PID_SPECTROL => DeviceType.SpectroL,
                _ => DeviceType.Unknown,
            };
        }

        // SDK feature licensing. Which feature does a device support?
        public static bool IsFeatureSupported(this DeviceType type, LicenseFeature feature)
        {
            if (type == DeviceType.Unknown)
            {
                return false;
            }

            // SpectralData and DensityData are granted only to Spectro2 and SpectroL. On other
            // models they break out to the final false, as does any feature not named in the
            // switch.
            switch (feature)
            {
                case LicenseFeature.BasicData:
                    // LicenseFeature.BasicData is treated as granted for every known device.
                    return true;

                case LicenseFeature.SpectralData:
                case LicenseFeature.DensityData:
                    if (type == DeviceType.Spectro2 || type == DeviceType.SpectroL)
                    {
                        return true;
                    }
                    break;
            }
           return false;
        }
        
        // --- Internal ---

        // Currently all types are allowed by default.
        internal static HashSet<DeviceType> AllowedTypesDefault => new() 
        { 
            DeviceType.Pro, 
            DeviceType.Mini, 
            DeviceType.Mini2, 
            DeviceType.Pro2, 
            DeviceType.QC, 
            DeviceType.Spectro2,
            DeviceType.Mini3,
            DeviceType.SpectroL
        };
    }
}
