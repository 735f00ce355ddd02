using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace NordeLix
{
    /// <summary>
    /// A type A device based on <see cref="ComPortDeviceCommon"/> (USB-CDC).
    /// </summary>
    internal class UsbDeviceTypeA : ComPortDeviceCommon, IDeviceTypeA
    {
        #region "CONSTANTS & TYPES"

        /// <summary>
        /// The logging prefix.
        /// </summary>
        private const string LOG_PREFIX = "UsbDeviceTypeA/";

        /// <summary>
        /// The protocol specified number of command data bytes.
        /// </summary>
        /// <remarks>
        /// To ensure that sufficient data can be provided to the CDC buffer,
        /// any command shorter than this length will be padded.
        /// </remarks>
        private const uint COMMAND_LENGTH_BYTES = 21;

        /// <summary>
        /// XC0
        /// </summary>
        private double[] _XC0;
        
        /// <summary>
        /// YC0
        /// </summary>
        private double[] _YC0;
        
        /// <summary>
        /// ZC0
        /// </summary>
        private double[] _ZC0;

        /// <summary>
        /// XC1
        /// </summary>
        private double[] _XC1;
        
        /// <summary>
        /// YC1
        /// </summary>
        private double[] _YC1;
        
        /// <summary>
        /// ZC1
        /// </summary>
        private double[] _ZC1;

        /// <summary>
        /// The backing value for <see cref="FactoryTemperature"/>.
        /// </summary>
        private int? _FactoryTemperature;
        
        /// <summary>
        /// The backing value for <see cref="FieldTemperature"/>.
        /// </summary>
        private int? _FieldTemperature;

        #endregion
        
        #region "CONSTRUCTORS & DESTRUCTORS"

        /// <summary>
        /// Construct a UsbDeviceTypeA instance.
        /// </summary>
        /// <param name="id">The port identifier.</param>
        /// <param name="type">The type of device.</param>
        public UsbDeviceTypeA(string id, DeviceType type) : base(id, type)
        {
        }

        #endregion

        #region "COMPUTED PROPERTIES"

        /// <summary>
        /// Try to get a coefficient pair.
        /// </summary>
        /// <param name="slot">The slot index.</param>
        /// <param name="coeff">The coefficients.</param>
        /// <returns>True if obtained, false otherwise.</returns>
        private bool TryGetCoeff(int slot, out CalibrationCoefficients coeff)
        {
            // coeff stays null unless the slot is known and all three channels of that slot have
            // been loaded.
            coeff = null;

            switch (slot)
            {
                case IDeviceTypeAConst.COEFF_SLOT_D50_2:
                    if (_XC0 != null && _YC0 != null && _ZC0 != null)
                    {
                        coeff = new CalibrationCoefficients(_XC0, _YC0, _ZC0);
                    }
                    break;
                case IDeviceTypeAConst.COEFF_SLOT_D65_10:
                    if (_XC1 != null && _YC1 != null && _ZC1 != null)
                    {
                        coeff = new CalibrationCoefficients(_XC1, _YC1, _ZC1);
                    }
                    break;
            }

            return coeff != null;
        }
        
        /// <inheritdoc cref="IDeviceTypeA.CoefficientMap"/>
        public Dictionary<ReferenceWhite, CalibrationCoefficients> CoefficientMap
        {
            get
            {
                // A new map is built on every read, and only slots that are fully loaded are
                // added. In legacy mode slot 1 is never read, so the map holds at most D50_2.
                var map = new Dictionary<ReferenceWhite, CalibrationCoefficients>();
                
                if (TryGetCoeff(IDeviceTypeAConst.COEFF_SLOT_D50_2, out var slot0))
                {
                    map[ReferenceWhite.D50_2] = slot0;           
                }
                
                if (TryGetCoeff(IDeviceTypeAConst.COEFF_SLOT_D65_10, out var slot1))
                {
                    map[ReferenceWhite.D65_10] = slot1;
                }

                return map;
            }
        }
        
        /// <inheritdoc cref="IDeviceTypeA.FactoryTemperature"/>
        public int FactoryTemperature => _FactoryTemperature ?? short.MinValue;

        /// <inheritdoc cref="IDeviceTypeA.FieldTemperature"/>
        public int FieldTemperature => _FieldTemperature ?? FactoryTemperature;

        #endregion
        
        #region "CONNECTION METHODS"

        /// <inheritdoc cref="IDeviceCommon.ConnectAsync"/>
        public override async Task<DeviceStatus> ConnectAsync()
        {
            // The base connection must succeed before any command is sent. Every later failure
            // disconnects with the matching status before returning it.
            DeviceStatus status = await base.ConnectAsync();

            if (status != DeviceStatus.Success)
            {
                return status;
            }

            if (!IDeviceTypeAConst.IsCompatible(Type))
            {
                Disconnect(DeviceStatus.ErrorUnsupportedDevice);
                return DeviceStatus.ErrorUnsupportedDevice;
            }
            
            // A null result, meaning the unlock write failed, counts as 0 and aborts the
            // connection.
            if ((await UnlockAsync()).GetValueOrDefault() == 0)
            {
                Disconnect(DeviceStatus.ErrorInternal);
                return DeviceStatus.ErrorInternal;
            }

            // The serial number and note are read before the access check, because that check may
            // rely on them.
            _SerialNumber = await ReadSerialAsync();
            _Note = await ReadNoteAsync();
            
            if (!await AccessUtils.CanUseDeviceAsync(this))
            {
                Disconnect(DeviceStatus.ErrorUnauthorized);
                return DeviceStatus.ErrorUnauthorized;
            }

            // The version must be handled before the calibration reads. UsesLegacyMode reads
            // FirmwareVersion, which is set here.
            HandleDeviceVersion(await ReadDeviceVersionAsync());
            HandleCalibrationCoefficients(IDeviceTypeAConst.COEFF_SLOT_D50_2, await ReadCalibrationSlotAsync(IDeviceTypeAConst.COEFF_SLOT_D50_2));

            if (!UsesLegacyMode)
            {
                // The saved temperature and slot 1 exist only on non-legacy firmware. On legacy
                // firmware FactoryTemperature falls back to short.MinValue.
                _FactoryTemperature = await ReadSavedTemperatureAsync();
                HandleCalibrationCoefficients(IDeviceTypeAConst.COEFF_SLOT_D65_10, await ReadCalibrationSlotAsync(IDeviceTypeAConst.COEFF_SLOT_D65_10));
            }
            
            return DeviceStatus.Success;
        }

        /// <inheritdoc cref="IDeviceCommon.UnlockAsync"/>
        public override async Task<byte?> UnlockAsync()
        {
            if (!IsUnlockable)
            {
                // Types that cannot be unlocked report success without writing anything, so
                // ConnectAsync carries on.
                return (byte)1;
            }

            // The command byte comes first, followed by the 20 payload bytes, which makes 21 bytes
            // in total and matches COMMAND_LENGTH_BYTES.
            List<byte> data = new() { (byte)CommandTypeA.DEVICE_UNLOCK };
            data.AddRange(IDeviceTypeBConst.UNLOCK_APPLICATION);

            if (await WriteBufferAsync(data.ToArray(), true))
            {
                return (byte)1;
            }

            return null;
        }
        
        #endregion

        #region "PUBLIC METHODS"

        /// <summary>
        /// Control the scanner LEDs.
        /// </summary>
        /// <param name="command">The absolute control command.</param>
        /// <returns>True if working, false otherwise.</returns>
        public async Task<bool> SetLedAsync(byte command)
        {
            // Commands are padded with zeros to the fixed 21-byte length. The new array is already
            // zero, so the Clear changes nothing.
            byte[] bytesOut = new byte[COMMAND_LENGTH_BYTES];
            
            System.Array.Clear(bytesOut, 0, bytesOut.Length);

            bytesOut[0] = (byte)CommandTypeA.SET_LED;
            bytesOut[1] = command;

            return await WriteBufferAsync(bytesOut, true);
        }

        /// <summary>
        /// Request a scan.
        /// </summary>
        /// <returns>The raw reflectance values.</returns>
        public async Task<int[]> RequestScanAsync()
        {
            // This works only when the device is idle. Any other state returns an empty array,
            // which callers must treat as a failed scan.
            if (State != DeviceState.Idle)
            {
                return Array.Empty<int>();
            }
                      
            byte[] bytesOut = new byte[COMMAND_LENGTH_BYTES];
            
            Array.Clear(bytesOut, 0, bytesOut.Length);

            bytesOut[0] = (byte)CommandTypeA.REQUEST_SCAN;
            
            // There are four 16-bit words, so 8 bytes are expected. A short or failed reply gives
            // a length other than 4 and an empty result.
            uint expectedSize = 4;

            // Need 2 bytes / 16-bit channel.
            ushort[] bytesIn =
                DataUtils.AsUShortArray(
                    await WriteBufferWithResponseAsync(bytesOut, expectedSize * 2));
            
            // Incorrect number of return values.
            if (bytesIn.Length != expectedSize)
            {
                return Array.Empty<int>();
            }

            // Return X,Z,Y data in RGB order.
            int[] data = { bytesIn[1], bytesIn[3], bytesIn[2] };

            // Reply with temperature value as last step.
            _FieldTemperature = await ReadAmbientTemperatureAsync();
            
            // The ambient temperature is read after the scan words. In legacy mode that read
            // returns null, so FieldTemperature falls back to FactoryTemperature.
            return data;
        }

        #endregion
        
        #region "PRIVATE PROPERTIES"

        /// <summary>
        /// Whether or not the device is unlockable at all.
        /// </summary>
        private bool IsUnlockable =>
            Type == DeviceType.Pro2 ||
            Type == DeviceType.QC ||
            Type == DeviceType.Mini2 ||
            Type == DeviceType.Pro;

        /// <summary>
        /// Whether or not this driver is using legacy calibration mode.
        /// </summary>
        private bool UsesLegacyMode
        {
            get
            {
                switch (Type)
                {
                    case DeviceType.Mini2:
                    case DeviceType.Pro2:
                    case DeviceType.QC:
                        // Any firmware below 4.2 is legacy: below major 4, or 4.0 and 4.1. From
                        // major 5 upward every minor is current, so for example 5.1 is not legacy.
                        if (FirmwareVersion.Major < 4)
                        {
                            return true;
                        }
                        else if (FirmwareVersion.Major == 4 && FirmwareVersion.Minor <= 1)
                        {
                            return true;
                        }
                        return false;
                    default:
                        // Every type not listed, including Pro, is always treated as legacy.
                        return true;
                }
            }
        }

        /// <summary>
        /// Whether or note the device contains a calibration note.
        /// </summary>
        private bool ContainsNote
        {
            get
            {
                switch (Type)
                {
                    case DeviceType.Mini2:
                    case DeviceType.Pro:
                    case DeviceType.Pro2:
                    case DeviceType.QC:
                        return true;
                    default:
                        return false;
                }
            }
        }
        
        #endregion
        
        #region "PRIVATE WRITE METHODS"
        
        /// <summary>
        /// Read the serial number from the device.
        /// </summary>
        /// <returns>The serial number (or string.Empty).</returns>
        private async Task<string> ReadSerialAsync()
        {
            if (State != DeviceState.Idle)
            {
                return string.Empty;
            }
            
            byte[] bytesOut = new byte[COMMAND_LENGTH_BYTES];
            
            Array.Clear(bytesOut, 0, bytesOut.Length);
            
            bytesOut[0] = (byte)CommandTypeA.READ_SERIAL;
            
            // The 20-byte serial is turned into hex text, so the string is twice as long as the
            // byte count.
            byte[] bytesIn = await WriteBufferWithResponseAsync(bytesOut, 20);

            return DataUtils.AsHexString(bytesIn);
        }
        
        /// <summary>
        /// Read the calibration note from the device.
        /// </summary>
        /// <remarks>
        /// 20-byte response with leading nulls.
        /// </remarks>
        /// <returns>The note (or string.Empty).</returns>
        private async Task<string> ReadNoteAsync()
        {
            if (State != DeviceState.Idle || !ContainsNote)
            {
                return string.Empty;
            }

            byte[] bytesOut = new byte[COMMAND_LENGTH_BYTES];
            
            Array.Clear(bytesOut, 0, bytesOut.Length);
            
            bytesOut[0] = (byte)CommandTypeA.READ_NOTES;

            byte[] bytesIn = await WriteBufferWithResponseAsync(bytesOut, 20);
            
            // The note is decoded as text. The reply is documented as having leading nulls, so
            // whether those appear in the string depends on DataUtils.AsString.
            return DataUtils.AsString(bytesIn);
        }

        /// <summary>
        /// Read calibration coefficients from a slot.
        /// </summary>
        /// <remarks>
        /// 240-byte response.
        /// </remarks>
        /// <returns>The encoded coefficients (or an empty array).</returns>
        private async Task<byte[]> ReadCalibrationSlotAsync(int slot)
        {
            if (State != DeviceState.Idle)
            {
                return Array.Empty<byte>();
            }

            CommandTypeA command;
            
            switch (slot)
            {
                case IDeviceTypeAConst.COEFF_SLOT_D50_2:
                    command = CommandTypeA.READ_SLOT_1; 
                    break;
                case IDeviceTypeAConst.COEFF_SLOT_D65_10:
                    command = CommandTypeA.READ_SLOT_2;
                    break;
                default:
                    return Array.Empty<byte>();
            }
                      
            byte[] bytesOut = new byte[COMMAND_LENGTH_BYTES];
            
            Array.Clear(bytesOut, 0, bytesOut.Length);

            // Slot 0 is read with READ_SLOT_1 and slot 1 with READ_SLOT_2, so the command names
            // are offset by one from the slot indexes.
            bytesOut[0] = (byte)command;
            
            // Single channel == 80 bytes.
            // XYZ = 240 bytes, RGB in order.
            uint expectedSize = 3 * CalibrationCoefficients.COEFFICIENT_COUNT * 8;

            return await WriteBufferWithResponseAsync(bytesOut, expectedSize);
        }

        /// <summary>
        /// Call after calling <see cref="ReadCalibrationSlotAsync"/>.
        /// </summary>
        /// <param name="slot">The slot index.</param>
        /// <param name="bytesIn">The encoded data.</param>
        private void HandleCalibrationCoefficients(int slot, byte[] bytesIn)
        {
            uint byteCount = CalibrationCoefficients.COEFFICIENT_COUNT * 8;
            
            // Must contain an array for each channel:
            if (bytesIn.Length != 3 * byteCount)
            {
                return;
            }

            for (int i = 0; i < 3; i++)
            {
                byte[] coef = new byte[byteCount];

                // count = stop - start
                // start = i * count
                long start = i * byteCount;
                // Channel i starts at byte i × 80. For example, Z, the third channel, covers bytes
                // 160 to 239.
                Array.Copy(bytesIn, start, coef, 0, byteCount);

                double[] channel = DataUtils.AsDoubleArray(coef);

                switch (i)
                {
                    // X
                    case 0:
                        switch (slot)
                        {
                            case IDeviceTypeAConst.COEFF_SLOT_D50_2:
                                _XC0 = channel;
                                break;
                            case IDeviceTypeAConst.COEFF_SLOT_D65_10:
                                _XC1 = channel;
                                break;
                        }
                        break;
                    // Y
                    case 1:
                        switch (slot)
                        {
                            case IDeviceTypeAConst.COEFF_SLOT_D50_2:
                                _YC0 = channel; 
                                break;
                            case IDeviceTypeAConst.COEFF_SLOT_D65_10:
                                _YC1 = channel;
                                break;
                        }
                        break;
                    // Z
                    case 2:
                        switch (slot)
                        {
                            case IDeviceTypeAConst.COEFF_SLOT_D50_2:
                                _ZC0 = channel; 
                                break;
                            case IDeviceTypeAConst.COEFF_SLOT_D65_10:
                                _ZC1 = channel;
                                break;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Read the device's version.
        /// </summary>
        /// <returns>The "H#.#.# / S#.#.# / F#.#.#" string.</returns>
        private async Task<string> ReadDeviceVersionAsync()
        {
            // ContainsNote is reused to gate the version read. Types without a note get an empty
            // string, which HandleDeviceVersion turns into empty versions.
            if (State != DeviceState.Idle || !ContainsNote)
            {
                return string.Empty;
            }
            
            byte[] bytesOut = new byte[COMMAND_LENGTH_BYTES];
            
            Array.Clear(bytesOut, 0, bytesOut.Length);

            bytesOut[0] = (byte)CommandTypeA.READ_VERSION;
            
            byte[] bytesIn = await WriteBufferWithResponseAsync(bytesOut);

            return DataUtils.AsString(bytesIn);
        }

        /// <summary>
        /// Call after calling <see cref="ReadDeviceVersionAsync"/>.
        /// </summary>
        private void HandleDeviceVersion(string versionString)
        {
            // The reply is expected to look like "H...S...F...", with each part free of
            // whitespace. Each captured group gets its letter added back.
            var regex = new Regex(@"^[H]([\S.]+)[S]([\S.]+)[F]([\S.]+)$");

            if (regex.IsMatch(versionString))
            {
                var info = regex.Match(versionString).Groups;

                _HardwareVersion = $"H{info[1].Value}";
                _SoftwareVersion = $"S{info[2].Value}";
                _FirmwareVersion = $"F{info[3].Value}";
            }
            else
            {
                _HardwareVersion = string.Empty;
                _SoftwareVersion = string.Empty;
                _FirmwareVersion= string.Empty;
            }
        }
      
        /// <summary>
        /// Read the temperature at the last calibration save.
        /// </summary>
        /// <remarks>
        /// This is expressly not the factory calibration save moment!
        /// </remarks>
        /// <returns>The <see cref="FactoryTemperature"/>.</returns>
        private async Task<int?> ReadSavedTemperatureAsync()
        {
            if (State != DeviceState.Idle || UsesLegacyMode)
            {
                return null;
            }
            
            byte[] bytesOut = new byte[COMMAND_LENGTH_BYTES];
            
            Array.Clear(bytesOut, 0, bytesOut.Length);

            bytesOut[0] = (byte)CommandTypeA.READ_SAVED_TEMPERATURE;
           
            byte[] bytesIn = await WriteBufferWithResponseAsync(bytesOut, 2);

            // The reply is read as unsigned 16 bits, so the temperature is never negative. When
            // the reply is not 2 bytes, the result depends on DataUtils.AsUShort.
            return DataUtils.AsUShort(bytesIn);
        }
        
        /// <summary>
        /// Read the temperature reported by sensor at time of call.
        /// </summary>
        /// <returns>The <see cref="FieldTemperature"/>.</returns>
        private async Task<int?> ReadAmbientTemperatureAsync()
        {
            if (State != DeviceState.Idle || UsesLegacyMode)
            {
                return null;
            }
            
            byte[] bytesOut = new byte[COMMAND_LENGTH_BYTES];
            
            Array.Clear(bytesOut, 0, bytesOut.Length);

            bytesOut[0] = (byte)CommandTypeA.READ_AMBIENT_TEMPERATURE;
            
            byte[] bytesIn = await WriteBufferWithResponseAsync(bytesOut, 2);
 
            return DataUtils.AsUShort(bytesIn);
        }
        
        #endregion
    }
}
