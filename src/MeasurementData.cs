/*
 * Packs a device measurement into a fixed byte layout that round-trips through a Base64 string,
 * and rebuilds it from that string. Every layout starts with the device type byte at offset 0 and
 * the status byte at offset 1. FromRaw reads the type byte and hands the string to Pro, QC or
 * Spectro2, whose own FromRaw checks the exact byte length before decoding. Each constructor
 * writes the raw bytes once, so Raw just re-encodes them, and color, density and spectral results
 * are recomputed from those bytes on request.
 */
using System;
using System.Collections.Generic;

namespace NordeLix
{
    /// <remarks>
    /// This class need only be used when retrieving measurements previously generated using <see cref="IMeasurementData.Raw"/>.
    /// </remarks>
    public static class MeasurementData
    {
        /// <summary>
        /// Offsets shared by every layout; each subclass places its own fields after STATUS_OFFSET.
        /// </summary>
        private const uint DEVICE_TYPE_OFFSET = 0;
        private const uint STATUS_OFFSET = 1;
        /// <summary>
        /// Size of one stored XYZ set; Pro keeps one set and QC keeps two.
        /// </summary>
        private const uint XYZ_BYTE_COUNT = 24;

        /// <summary>
        /// A null string decodes as empty, and any input that decodes to zero bytes maps to
        /// DeviceType.Unknown; text that is not valid Base64 makes Convert.FromBase64String throw a
        /// FormatException.
        /// </summary>
        private static DeviceType GetRawType(this string raw)
        {
            byte[] bytes = Convert.FromBase64String(raw ?? string.Empty);
            return bytes.Length > DEVICE_TYPE_OFFSET ? bytes[DEVICE_TYPE_OFFSET].GetDeviceType() : DeviceType.Unknown;
        }

        /// <summary>
        /// The string is decoded twice, once here for the type and again in the chosen FromRaw.
        /// Each family's FromRaw builds its base class, so a Mini string comes back as a Pro and a
        /// Pro2 string as a QC, each keeping the stored device type. Unknown types return null.
        /// </summary>
        public static IMeasurementData FromRaw(string raw)
        {
            switch (raw.GetRawType())
            {
                case DeviceType.Mini:
                case DeviceType.Pro:
                    return Pro.FromRaw(raw);
                case DeviceType.Mini2:
                case DeviceType.Pro2:
                case DeviceType.QC:
                    return QC.FromRaw(raw);
                case DeviceType.Spectro2:
                case DeviceType.Mini3:
                case DeviceType.SpectroL:
                    return Spectro2.FromRaw(raw);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Supplies defaults for the optional readings: the temperature, tile, lighting, spectral
        /// and density members report null, and the TileDelta setter discards its value unless a
        /// subclass overrides them.
        /// </summary>
        internal abstract class Base : IMeasurementData
        {
            public abstract string Raw { get; }
            public abstract byte Status { get; }
            public abstract DeviceType DeviceType { get; }
            public abstract ScanMode Mode { get; }
            public virtual float? TRef { get { return null; } }
            public virtual float? TScan { get { return null; } }
            public virtual bool? TCompEnabled { get { return null; } }
            public virtual bool? TReal { get { return null; } }
            public virtual bool? TileEnabled { get { return null; } }
            public virtual double? TileDelta { get { return null; } internal set { } }
            public virtual IReadOnlyDictionary<LightingType, IReadOnlyDictionary<object, Condition>> ConditionsByLighting => null;
            public abstract IEnumerable<ReferenceWhite> SupportedReferences { get; }
            /// <summary>
            /// Needs both the device type to support spectral data and the license to enable it;
            /// ProvidesDensity follows the same two-part rule.
            /// </summary>
            public bool ProvidesSpectral => DeviceType.IsFeatureSupported(LicenseFeature.SpectralData) && LicenseManager.IsFeatureEnabled(LicenseFeature.SpectralData);
            public virtual ISpectralData SpectralData => null;
            public bool ProvidesDensity => DeviceType.IsFeatureSupported(LicenseFeature.DensityData) && LicenseManager.IsFeatureEnabled(LicenseFeature.DensityData);
            public virtual IDensityData ToDensityData(DensityStatus status = DensityStatus.T) => null;
            public abstract IColorData ToColorData(ReferenceWhite reference = ReferenceWhite.D50_2, ColorType type = ColorType.CIEXYZ);
        }

        internal class Pro : Base
        {
            /// <summary>
            /// Layout is the type byte, the status byte, then one XYZ set, so 2 + 24 = 26 bytes.
            /// </summary>
            private const uint RAW_BYTE_SIZE = XYZ_BYTE_COUNT + SCAN_DATA_A_OFFSET;
            private const uint SCAN_DATA_A_OFFSET = STATUS_OFFSET + 1;

            /// <summary>
            /// Only D50_2 is listed, so ProvidesColor rejects any other reference and ToColorData
            /// returns null for it.
            /// </summary>
            public static List<ReferenceWhite> SUPPORTED_REFERENCES = new List<ReferenceWhite> { ReferenceWhite.D50_2 };

            private readonly byte[] _RawBytes;
            private readonly byte _Status;
            private readonly DeviceType _DeviceType;
            
            /// <summary>
            /// Writes the whole layout up front; scanData is converted to bytes and its first 24
            /// bytes are copied in, so Raw reflects exactly what was passed here.
            /// </summary>
            internal Pro(byte status, double[] scanData, DeviceType deviceType = DeviceType.Pro)
            {
                _Status = status;
                _DeviceType = deviceType;

                _RawBytes = new byte[RAW_BYTE_SIZE];
                _RawBytes[DEVICE_TYPE_OFFSET] = (byte)deviceType;
                _RawBytes[STATUS_OFFSET] = status;
                Array.Copy(DataUtils.AsByteArray(scanData), 0, _RawBytes, SCAN_DATA_A_OFFSET, XYZ_BYTE_COUNT);
            }
            
            internal static new IMeasurementData FromRaw(string raw)
            {
                byte[] bytes = Convert.FromBase64String(raw ?? string.Empty);
                // Any length other than 26, including a null or empty string, yields null rather
                // than a partial measurement.
                if (bytes.Length != RAW_BYTE_SIZE) return null;

                byte[] scanDataBytes = new byte[XYZ_BYTE_COUNT];
                Array.Copy(bytes, SCAN_DATA_A_OFFSET, scanDataBytes, 0, XYZ_BYTE_COUNT);
                return new Pro(bytes[STATUS_OFFSET], scanDataBytes.AsDoubleArray(), bytes[DEVICE_TYPE_OFFSET].GetDeviceType());
            }
            
            public override string Raw => Convert.ToBase64String(_RawBytes);
            public override byte Status => _Status;
            public override DeviceType DeviceType => _DeviceType;
            public override ScanMode Mode => ScanMode.M2;
            public override IEnumerable<ReferenceWhite> SupportedReferences => SUPPORTED_REFERENCES;

            /// <summary>
            /// Decodes the XYZ bytes into a new ColorData on every call, so converting the returned
            /// object to another ColorType never changes what later calls return.
            /// </summary>
            public override IColorData ToColorData(ReferenceWhite reference = ReferenceWhite.D50_2, ColorType type = ColorType.CIEXYZ)
            {
                if (!this.ProvidesColor(reference)) return null;

                var scanBytes = new byte[XYZ_BYTE_COUNT];
                Array.Copy(_RawBytes, SCAN_DATA_A_OFFSET, scanBytes, 0, XYZ_BYTE_COUNT);
                return new ColorData(scanBytes.AsDoubleArray(), reference, Mode).ConvertTo(type);
            }
        }

        /// <summary>
        /// Same layout as Pro; only the device type byte differs.
        /// </summary>
        internal sealed class Mini : Pro
        {
            internal Mini(byte status, double[] scanData) : base(status, scanData, DeviceType.Mini) { }
        }

        /// <summary>
        /// Stores two XYZ sets, where set A answers D50_2 and set B answers D65_10, along with the
        /// reference and scan temperatures and the compensation and tile flags.
        /// </summary>
        internal class QC : Base
        {
            /// <summary>
            /// Offsets are type 0, status 1, reference temperature 2 to 5, scan temperature 6 to 9,
            /// compensation flag 10, tile flag 11, set A 12 to 35 and set B 36 to 59, giving 24 * 2
            /// + 12 = 60 bytes.
            /// </summary>
            private const uint RAW_BYTE_SIZE = XYZ_BYTE_COUNT * 2 + SCAN_DATA_A_OFFSET;
            private const uint TEMP_REF_OFFSET = STATUS_OFFSET + 1;
            private const uint TEMP_SCAN_OFFSET = TEMP_REF_OFFSET + 4;
            private const uint TEMP_COMP_ENABLED_OFFSET = TEMP_SCAN_OFFSET + 4;
            private const uint TILE_ENABLED_OFFSET = TEMP_COMP_ENABLED_OFFSET + 1;
            private const uint SCAN_DATA_A_OFFSET = TILE_ENABLED_OFFSET + 1;
            private const uint SCAN_DATA_B_OFFSET = SCAN_DATA_A_OFFSET + XYZ_BYTE_COUNT;

            public static List<ReferenceWhite> SUPPORTED_REFERENCES = new List<ReferenceWhite> { ReferenceWhite.D50_2, ReferenceWhite.D65_10 };

            private readonly byte[] _RawBytes;
            private readonly byte _Status;
            private readonly DeviceType _DeviceType;
            /// <summary>
            /// Temperatures are kept as integers and widened to float only when read through TRef
            /// and TScan.
            /// </summary>
            private readonly int _TRef;
            private readonly int _TScan;
            private readonly bool _TCompEnabled;
            private readonly bool _TileEnabled;
            private double? _TileDelta;

            internal QC(byte status, double[] scanDataA, double[] scanDataB, int tRefInteger, int tScanInteger, bool tCompEnabled, bool tileEnabled, DeviceType deviceType = DeviceType.QC)
            {
                _Status = status;
                _DeviceType = deviceType;
                _TRef = tRefInteger;
                _TScan = tScanInteger;
                _TCompEnabled = tCompEnabled;
                _TileEnabled = tileEnabled;

                _RawBytes = new byte[RAW_BYTE_SIZE];
                _RawBytes[DEVICE_TYPE_OFFSET] = (byte)deviceType;
                _RawBytes[STATUS_OFFSET] = status;
                // The temperature fields sit 4 bytes apart, so this copy relies on AsByteArray
                // returning 4 bytes for an int.
                byte[] tRefBytes = tRefInteger.AsByteArray();
                Array.Copy(tRefBytes, 0, _RawBytes, TEMP_REF_OFFSET, tRefBytes.Length);
                byte[] tScanBytes = tScanInteger.AsByteArray();
                Array.Copy(tScanBytes, 0, _RawBytes, TEMP_SCAN_OFFSET, tScanBytes.Length);
                _RawBytes[TEMP_COMP_ENABLED_OFFSET] = tCompEnabled.AsByte();
                _RawBytes[TILE_ENABLED_OFFSET] = tileEnabled.AsByte();
                Array.Copy(DataUtils.AsByteArray(scanDataA), 0, _RawBytes, SCAN_DATA_A_OFFSET, XYZ_BYTE_COUNT);
                Array.Copy(DataUtils.AsByteArray(scanDataB), 0, _RawBytes, SCAN_DATA_B_OFFSET, XYZ_BYTE_COUNT);
            }

            internal static new IMeasurementData FromRaw(string raw)
            {
                byte[] bytes = Convert.FromBase64String(raw ?? string.Empty);
                if (bytes.Length != RAW_BYTE_SIZE) return null;

                byte[] tRefBytes = new byte[4];
                byte[] tScanBytes = new byte[4];
                byte[] scanBytesA = new byte[XYZ_BYTE_COUNT];
                byte[] scanBytesB = new byte[XYZ_BYTE_COUNT];
                Array.Copy(bytes, TEMP_REF_OFFSET, tRefBytes, 0, tRefBytes.Length);
                Array.Copy(bytes, TEMP_SCAN_OFFSET, tScanBytes, 0, tScanBytes.Length);
                Array.Copy(bytes, SCAN_DATA_A_OFFSET, scanBytesA, 0, XYZ_BYTE_COUNT);
                Array.Copy(bytes, SCAN_DATA_B_OFFSET, scanBytesB, 0, XYZ_BYTE_COUNT);
                // Flag bytes count as true when nonzero, not only when equal to the value AsByte
                // writes.
                return new QC(bytes[STATUS_OFFSET], scanBytesA.AsDoubleArray(), scanBytesB.AsDoubleArray(), tRefBytes.AsInt(), tScanBytes.AsInt(), bytes[TEMP_COMP_ENABLED_OFFSET] > 0, bytes[TILE_ENABLED_OFFSET] > 0, bytes[DEVICE_TYPE_OFFSET].GetDeviceType());
            }

            public override string Raw => Convert.ToBase64String(_RawBytes);
            public override byte Status => _Status;
            public override DeviceType DeviceType => _DeviceType;
            public override ScanMode Mode => ScanMode.M2;
            public override float? TRef => _TRef;
            public override float? TScan => _TScan;
            public override bool? TCompEnabled => _TCompEnabled;
            /// <summary>
            /// Reports false here, whereas Spectro2 reports true.
            /// </summary>
            public override bool? TReal => false;
            public override bool? TileEnabled => _TileEnabled;
            /// <summary>
            /// TileDelta lives only in this field and is not written into the raw bytes, so a
            /// measurement rebuilt from Raw starts with it null.
            /// </summary>
            public override double? TileDelta { get => _TileDelta; internal set => _TileDelta = value; }
            public override IEnumerable<ReferenceWhite> SupportedReferences => SUPPORTED_REFERENCES;

            public override IColorData ToColorData(ReferenceWhite reference = ReferenceWhite.D50_2, ColorType type = ColorType.CIEXYZ)
            {
                if (!this.ProvidesColor(reference)) return null;

                var scanBytes = new byte[XYZ_BYTE_COUNT];
                // The reference picks which stored XYZ set is decoded.
                switch (reference)
                {
                    case ReferenceWhite.D50_2:
                        Array.Copy(_RawBytes, SCAN_DATA_A_OFFSET, scanBytes, 0, XYZ_BYTE_COUNT);
                        break;
                    case ReferenceWhite.D65_10:
                        Array.Copy(_RawBytes, SCAN_DATA_B_OFFSET, scanBytes, 0, XYZ_BYTE_COUNT);
                        break;
                    // Only reached if SUPPORTED_REFERENCES gains a reference beyond these two,
                    // since ProvidesColor has already filtered out the rest.
                    default:
                        return null;
                }
                return new ColorData(scanBytes.AsDoubleArray(), reference, Mode).ConvertTo(type);
            }
        }

        /// <summary>
        /// Uses the QC layout with the tile flag stored as false, and reports null for the tile
        /// readings.
        /// </summary>
        internal sealed class Pro2 : QC
        {
            internal Pro2(byte status, double[] scanDataA, double[] scanDataB, int tRefInteger, int tScanInteger, bool tCompEnabled) : base(status, scanDataA, scanDataB, tRefInteger, tScanInteger, tCompEnabled, false, DeviceType.Pro2) { }
            public override bool? TileEnabled => null;
            /// <summary>
            /// Only the getter is overridden, so the inherited internal setter still stores into
            /// the QC field while reads stay null.
            /// </summary>
            public override double? TileDelta => null;
        }

        /// <summary>
        /// Identical to Pro2 apart from the device type byte.
        /// </summary>
        internal sealed class Mini2 : QC
        {
            internal Mini2(byte status, double[] scanDataA, double[] scanDataB, int tRefInteger, int tScanInteger, bool tCompEnabled) : base(status, scanDataA, scanDataB, tRefInteger, tScanInteger, tCompEnabled, false, DeviceType.Mini2) { }
            public override bool? TileEnabled => null;
            public override double? TileDelta => null;
        }

        /// <summary>
        /// Stores 31 reflectance values instead of XYZ, keeps the scan mode in the raw bytes, and
        /// derives color, density and spectral data from those values.
        /// </summary>
        internal class Spectro2 : Base
        {
            private const int LAMBDA_COUNT = 31;
            private const int LAMBDA_MIN = 400;
            private const int LAMBDA_INTERVAL = 10;
            /// <summary>
            /// 31 values of 4 bytes make 124 bytes; with the 13-byte header of type, status, two
            /// 4-byte temperatures, two flags and mode, the layout totals 137 bytes.
            /// </summary>
            private const uint WAVELENGTH_BYTE_COUNT = LAMBDA_COUNT * 4;
            private const uint RAW_BYTE_SIZE = WAVELENGTH_BYTE_COUNT + SCAN_DATA_OFFSET;
            private const uint TEMP_REF_OFFSET = STATUS_OFFSET + 1;
            private const uint TEMP_SCAN_OFFSET = TEMP_REF_OFFSET + 4;
            private const uint TEMP_COMP_ENABLED_OFFSET = TEMP_SCAN_OFFSET + 4;
            private const uint TILE_ENABLED_OFFSET = TEMP_COMP_ENABLED_OFFSET + 1;
            private const uint MODE_OFFSET = TILE_ENABLED_OFFSET + 1;
            private const uint SCAN_DATA_OFFSET = MODE_OFFSET + 1;

            /// <summary>
            /// Rebuilt on every read from all ReferenceWhite values except Empty, so a new enum
            /// member becomes supported here without other changes.
            /// </summary>
            public static List<ReferenceWhite> SUPPORTED_REFERENCES
            {
                get
                {
                    List<ReferenceWhite> refs = new List<ReferenceWhite>();
                    foreach (ReferenceWhite r in Enum.GetValues(typeof(ReferenceWhite)))
                    {
                        if (r != ReferenceWhite.Empty)
                            refs.Add(r);
                    }
                    return refs;
                }
            }

            private readonly byte[] _RawBytes;
            private readonly byte _Status;
            private readonly DeviceType _DeviceType;
            private readonly ScanMode _Mode;
            private readonly float _TRef;
            private readonly float _TScan;
            private readonly bool _TCompEnabled;
            private readonly bool _TileEnabled;
            private double? _TileDelta;
            private readonly int[] _Lambda;
            private readonly byte[] _ScanBytes;

            internal Spectro2(byte status, byte[] scanBytes, ScanMode mode, float tRef, float tScan, bool tCompEnabled, bool tileEnabled, DeviceType deviceType = DeviceType.Spectro2)
            {
                _Status = status;
                _DeviceType = deviceType;
                _Mode = mode;
                _TRef = tRef;
                _TScan = tScan;
                _TCompEnabled = tCompEnabled;
                _TileEnabled = tileEnabled;
                _ScanBytes = scanBytes;
                // Wavelengths run 400, 410 and so on to 700 nm: index 30 gives 400 + 30 * 10 =
                // 700.
                _Lambda = new int[LAMBDA_COUNT];
                for (int i = 0; i < _Lambda.Length; i++)
                {
                    _Lambda[i] = LAMBDA_MIN + i * LAMBDA_INTERVAL;
                }

                _RawBytes = new byte[RAW_BYTE_SIZE];
                _RawBytes[DEVICE_TYPE_OFFSET] = (byte)deviceType;
                _RawBytes[STATUS_OFFSET] = status;
                byte[] tRefBytes = tRef.AsByteArray();
                Array.Copy(tRefBytes, 0, _RawBytes, TEMP_REF_OFFSET, tRefBytes.Length);
                byte[] tScanBytes = tScan.AsByteArray();
                Array.Copy(tScanBytes, 0, _RawBytes, TEMP_SCAN_OFFSET, tScanBytes.Length);
                _RawBytes[TEMP_COMP_ENABLED_OFFSET] = tCompEnabled.AsByte();
                _RawBytes[TILE_ENABLED_OFFSET] = tileEnabled.AsByte();
                // Mode occupies offset 12, right before the reflectance bytes that start at offset
                // 13.
                _RawBytes[MODE_OFFSET] = (byte)mode;
                // The constructor copies scanBytes without checking its length against the 124
                // reserved bytes.
                Array.Copy(scanBytes, 0, _RawBytes, SCAN_DATA_OFFSET, scanBytes.Length);
            }

            internal static new IMeasurementData FromRaw(string raw)
            {
                byte[] bytes = Convert.FromBase64String(raw ?? string.Empty);
                if (bytes.Length != RAW_BYTE_SIZE) return null;

                byte[] tRefBytes = new byte[4];
                byte[] tScanBytes = new byte[4];
                // 31 reflectance floats.
                byte[] scanBytes = new byte[WAVELENGTH_BYTE_COUNT];
                Array.Copy(bytes, TEMP_REF_OFFSET, tRefBytes, 0, tRefBytes.Length);
                Array.Copy(bytes, TEMP_SCAN_OFFSET, tScanBytes, 0, tScanBytes.Length);
                Array.Copy(bytes, SCAN_DATA_OFFSET, scanBytes, 0, scanBytes.Length);
                // Temperatures here are decoded as floats, unlike the integer temperatures of the
                // QC layout.
                return new Spectro2(bytes[STATUS_OFFSET], scanBytes, bytes[MODE_OFFSET].GetScanMode(), tRefBytes.AsFloat(), tScanBytes.AsFloat(), bytes[TEMP_COMP_ENABLED_OFFSET] > 0, bytes[TILE_ENABLED_OFFSET] > 0, bytes[DEVICE_TYPE_OFFSET].GetDeviceType());
            }

            public override string Raw => Convert.ToBase64String(_RawBytes);
            public override byte Status => _Status;
            public override DeviceType DeviceType => _DeviceType;
            public override ScanMode Mode => _Mode;
            public override float? TRef => _TRef;
            public override float? TScan => _TScan;
            public override bool? TCompEnabled => _TCompEnabled;
            public override bool? TReal => true;
            public override bool? TileEnabled => _TileEnabled;
            public override double? TileDelta { get => _TileDelta; internal set => _TileDelta = value; }
            /// <summary>
            /// Builds a new SpectralData on each access by decoding the stored bytes as floats,
            /// paired with the fixed wavelength table and this measurement's mode.
            /// </summary>
            private ISpectralData _SpectralData => new SpectralData(_Lambda, _ScanBytes.AsFloatArray(), Mode);

            /// <summary>
            /// Returns null unless the device and the license both allow spectral data.
            /// </summary>
            public override ISpectralData SpectralData => ProvidesSpectral ? _SpectralData : null;
            public override IDensityData ToDensityData(DensityStatus status = DensityStatus.T)
            {
                // Density is derived from the reflectance values and is null when ProvidesDensity
                // is false.
                return ProvidesDensity ? _SpectralData?.ToDensityData(status) : null;
            }
            public override IEnumerable<ReferenceWhite> SupportedReferences => SUPPORTED_REFERENCES;
            public override IColorData ToColorData(ReferenceWhite reference = ReferenceWhite.D50_2, ColorType type = ColorType.CIEXYZ)
            {
                // Color does not depend on ProvidesSpectral; the reflectance data is used
                // internally even when the SpectralData property returns null.
                if (!this.ProvidesColor(reference)) return null;

                return _SpectralData.ToColorData(reference, type);
            }
        }

        /// <summary>
        /// Fixes the scan mode to M2; a Mini3 string read back through FromRaw becomes a Spectro2
        /// carrying the stored mode.
        /// </summary>
        internal sealed class Mini3 : Spectro2
        {
            internal Mini3(byte status, byte[] scanBytes, float tRef, float tScan, bool tCompEnabled, bool tileEnabled) : base(status, scanBytes, ScanMode.M2, tRef, tScan, tCompEnabled, tileEnabled, DeviceType.Mini3) { }
        }

        /// <summary>
        /// Takes the scan mode from the caller and otherwise matches Spectro2.
        /// </summary>
        internal sealed class SpectroL : Spectro2
        {
            internal SpectroL(byte status, byte[] scanBytes, ScanMode mode, float tRef, float tScan, bool tCompEnabled, bool tileEnabled) : base(status, scanBytes, mode, tRef, tScan, tCompEnabled, tileEnabled, DeviceType.SpectroL) { }
        }
    }
}
