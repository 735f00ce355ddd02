/*
 * Drives one USB device of the B command family. It sends a one-byte command code plus arguments
 * through the inherited WriteBufferWithResponseAsync and turns the reply into a value, giving null
 * or an empty array when the reply is empty. ConnectAsync first checks model compatibility and
 * unlocks the device. It then reads the note and serial descriptors, checks the license, and reads
 * hardware, firmware and software versions, storing each through HandleDeviceParameter. Commands
 * come in a legacy set and a newer set, and UsesLegacyMode makes the newer ones return early.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace NordeLix
{
    internal class UsbDeviceTypeB : ComPortDeviceCommon, IDeviceTypeB
    {
        private const string LOG_PREFIX = nameof(UsbDeviceTypeB) + "/";

        public UsbDeviceTypeB(string id, DeviceType type)
            : base(id, type)
        { }

        /// <summary>
        /// True only for Spectro2 with firmware major version below 2, e.g. 1.x. Spectro2 on 2.x
        /// and every other model, whatever its firmware, use the newer commands.
        /// </summary>
        public bool UsesLegacyMode => Type == DeviceType.Spectro2 && FirmwareVersion.Major < 2;


        // -------- Overrides --------


        public override async Task<DeviceStatus> ConnectAsync()
        {
            // The base connection must succeed first; its failure status is passed back unchanged
            // and no command is sent.
            DeviceStatus status = await base.ConnectAsync();
            if (status != DeviceStatus.Success)
            {
                return status;
            }

            // Each failure from here on disconnects with the same status it then returns.
            if (!IDeviceTypeBConst.IsCompatible(Type))
            {
                Disconnect(DeviceStatus.ErrorUnsupportedDevice);
                return DeviceStatus.ErrorUnsupportedDevice;
            }

            // A null reply and a zero byte both count as a failed unlock, since GetValueOrDefault
            // turns null into 0.
            byte? unlockResult = await UnlockAsync();
            if (unlockResult.GetValueOrDefault() == 0)
            {
                Disconnect(DeviceStatus.ErrorInternal);
                return DeviceStatus.ErrorInternal;
            }

            // Well-known USB descriptors that are not identification parameters.

            var usbDescriptors = new List<ushort>
            {
                IDeviceTypeBConst.PARAMETER_NOTE,
            };
            // The serial key depends on the model: Spectro2 uses PARAMETER_SERIAL_SPECTRO2 and
            // other models use PARAMETER_SERIAL. HandleDeviceParameter decodes the two
            // differently.
            if (Type == DeviceType.Spectro2)
            {
                usbDescriptors.Add(IDeviceTypeBConst.PARAMETER_SERIAL_SPECTRO2);
            }
            else
            {
                usbDescriptors.Add(IDeviceTypeBConst.PARAMETER_SERIAL);
            }
            foreach (ushort key in usbDescriptors)
            {
                // A parameter that comes back null or with an unknown key is ignored by
                // HandleDeviceParameter, so a missing note or serial does not stop the connection.
                var descriptor = await IDeviceTypeBConst.GetParameterAsync(this, key);
                HandleDeviceParameter(descriptor);
            }

            // Check for license. 
            if (!await AccessUtils.CanUseDeviceAsync(this))
            {
                // The license check runs after note and serial are stored and before the version
                // parameters are read.
                Disconnect(DeviceStatus.ErrorUnauthorized);
                return DeviceStatus.ErrorUnauthorized;
            }

            // Get identification parameters.

            var idParams = new List<ushort>
            {
                IDeviceTypeBConst.PARAMETER_HARDWARE,
                IDeviceTypeBConst.PARAMETER_FIRMWARE,
                IDeviceTypeBConst.PARAMETER_SOFTWARE,
            };
            // Hardware, firmware and software versions are fetched in this order and stored the
            // same way. A failed read is skipped and the connection still returns Success.
            foreach (ushort key in idParams)
            {
                var param = await IDeviceTypeBConst.GetParameterAsync(this, key);
                HandleDeviceParameter(param);
            }

            return DeviceStatus.Success;
        }

        /// <summary>
        /// Sends START_UNLOCK followed by the UNLOCK_DEBUG bytes and asks for a one-byte reply; an
        /// empty reply becomes null.
        /// </summary>
        public override async Task<byte?> UnlockAsync()
        {
            var command = new List<byte> { IDeviceTypeBConst.START_UNLOCK };
            command.AddRange(IDeviceTypeBConst.UNLOCK_DEBUG);

            byte[] response = await WriteBufferWithResponseAsync(command.ToArray(), sizeof(byte));
            return response.Length == 0 ? (byte?)null : response[0];
        }


        // -------- IDeviceTypeB --------


        public async Task<bool?> FeedbackTestAsync(DeviceTypeBFeedbackEvent feedbackId)
        {
            // Result is true when any reply bytes arrived and false when none did; it is never
            // null.
            byte[] command = new byte[] { IDeviceTypeBConst.START_FB_TEST, (byte)feedbackId };
            byte[] response = await WriteBufferWithResponseAsync(command);
            return response.Length != 0;
        }

        /// <summary>
        /// Gets a given parameter from the device.
        /// </summary>
        /// <param name="param">Desired device parameter. Response value length must match the expected byte length</param>
        /// <returns>Device parameter response value if response length matches expected byte length, otherwise <c>null</c></returns>
        public async Task<DeviceParameter?> GetParameterAsync(DeviceParameter param)
        {
            if (param == null)
            {
                return null;
            }

            // Command layout: START_GET_PARAMETER, the key bytes, then index bytes only when an
            // index is set.
            var command = new List<byte> { IDeviceTypeBConst.START_GET_PARAMETER };
            command.AddRange(DataUtils.AsByteArray(param.Key));
            if (param.Index != null)
            {
                command.AddRange(DataUtils.AsByteArray(param.Index.Value));
            }

            // Asks for ExpectedByteLength bytes. An empty reply gives null; otherwise the result
            // is a new DeviceParameter with the caller's key and index and the reply bytes as its
            // value.
            byte[] data = await WriteBufferWithResponseAsync(command.ToArray(), param.ExpectedByteLength);
            return data.Length == 0 ? null : new DeviceParameter(param.Key, param.Index, data);
        }

        public async Task<bool?> SetParameterAsync(DeviceParameter param)
        {
            if (param == null)
            {
                return null;
            }

            var command = new List<byte> { IDeviceTypeBConst.START_SET_PARAMETER };
            command.AddRange(DataUtils.AsByteArray(param.Key));

            // Unlike GetParameterAsync, the index is always sent here, as 0 when the parameter has
            // none, followed by the raw value bytes.
            ushort index = param.Index ?? 0;
            command.AddRange(DataUtils.AsByteArray(index));
            command.AddRange(param.RawValue);

            byte[]? data = await WriteBufferWithResponseAsync(command.ToArray(), sizeof(byte));
            // The device answers with one byte that DataUtils.AsBool turns into the result; null
            // or empty replies give null.
            return data == null || data.Length == 0 ? (bool?)null : DataUtils.AsBool(data);
        }

        public async Task<bool?> SyncFlashAsync(ushort? key = null)
        {
            var command = new List<byte> { IDeviceTypeBConst.START_SYNC_FLASH };
            // Without a key the command is the start byte alone.
            if (key != null)
            {
                command.AddRange(DataUtils.AsByteArray(key.Value));
            }

            byte[] data = await WriteBufferWithResponseAsync(command.ToArray(), sizeof(byte));
            return data == null || data.Length == 0 ? (bool?)null : DataUtils.AsBool(data);
        }


        // -------- Legacy IDeviceTypeB --------


        public async Task<byte?> StartScanLegacyAsync(ScanModeLegacy mode = ScanModeLegacy.DEVICE_DEFAULT)
        {
            // Mode travels as a single byte after the command code; the one-byte reply is returned
            // as is, or null when empty.
            byte[] command = new byte[] { IDeviceTypeBConst.START_SCAN, (byte)mode };
            byte[] data = await WriteBufferWithResponseAsync(command, sizeof(byte));
            return data == null || data.Length == 0 ? (byte?)null : DataUtils.AsByte(data);
        }

        public async Task<byte[]> GetSpectralDataLegacyAsync()
        {
            byte[] command = new byte[] { IDeviceTypeBConst.START_GET_SPECTRAL_DATA };
            // Requests the fixed legacy spectral length and returns the reply bytes without
            // decoding them.
            return await WriteBufferWithResponseAsync(command, IDeviceTypeBConst.RESPONSE_LENGTH_GET_SPECTRAL_DATA);
        }

        public async Task<float[]> GetTemperatureDataLegacyAsync()
        {
            byte[] command = new byte[] { IDeviceTypeBConst.START_GET_TEMPERATURE, (byte)TemperatureType.SENSOR };
            // No expected length is passed here, unlike the other reads.
            byte[] temperatureData = await WriteBufferWithResponseAsync(command);
            if (temperatureData == null || temperatureData.Length == 0)
            {
                return Array.Empty<float>();
            }

            // Decode temperature. LED measurement is in 0.25°C increments, others in 0.0625°C increments.
            var rawTemperatures = DataUtils.AsShortArray(temperatureData);
            var result = new float[rawTemperatures.Length];
            for (int i = 0; i < rawTemperatures.Length; i++)
            {
                // Only index 0 uses the SOC scale and every later entry uses the EXT scale, e.g.
                // three raw values give one SOC reading and two EXT readings.
                result[i] = i == 0 ? IDeviceTypeBConst.TEMPERATURE_SCALE_SOC * rawTemperatures[i] : IDeviceTypeBConst.TEMPERATURE_SCALE_EXT * rawTemperatures[i];
            }

            return result;
        }

        public async Task<byte[]> GetScanSettingsLegacyAsync()
        {
            byte[] command = new byte[] { IDeviceTypeBConst.START_GET_SCAN_SETTINGS };
            return await WriteBufferWithResponseAsync(command, IDeviceTypeBConst.RESPONSE_LENGTH_GET_SCAN_SETTINGS);
        }

        public async Task<byte?> SpectroFieldCalibrationLegacyAsync(string tileKey)
        {
            // The tile key is validated before anything is sent; an invalid key returns null with
            // no command written.
            if (!IDeviceTypeBConst.IsTileKeyValid(this, tileKey))
            {
                return null;
            }

            var command = new List<byte> { IDeviceTypeBConst.START_FIELD_CALIBRATION };
            // The key is sent as ASCII text; Encoding.ASCII replaces any non-ASCII character with
            // '?'.
            command.AddRange(Encoding.ASCII.GetBytes(tileKey));
            byte[] data = await WriteBufferWithResponseAsync(command.ToArray(), sizeof(byte));
            return data == null || data.Length == 0 ? (byte?)null : DataUtils.AsByte(data);
        }


        // -------- IDeviceTypeB --------


        public async Task<byte?> StartScanAsync()
        {
            // Each newer command returns null or an empty array before sending anything when
            // UsesLegacyMode is true. The legacy methods above carry no such check.
            if (UsesLegacyMode)
            {
                return null;
            }

            byte[] command = new byte[] { IDeviceTypeBConst.START_SCAN_2 };
            byte[] data = await WriteBufferWithResponseAsync(command, sizeof(byte));
            return data == null || data.Length == 0 ? (byte?)null : DataUtils.AsByte(data);
        }

        public async Task<byte[]> GetSpectralDataAsync(ScanMode mode)
        {
            if (UsesLegacyMode)
            {
                return Array.Empty<byte>();
            }

            // The ScanMode byte follows the command code; the expected reply length is the same
            // spectral length constant the legacy read uses.
            byte[] command = new byte[] { IDeviceTypeBConst.START_GET_SPECTRAL_DATA_2, (byte)mode };
            return await WriteBufferWithResponseAsync(command, IDeviceTypeBConst.RESPONSE_LENGTH_GET_SPECTRAL_DATA);
        }

        public async Task<float[]> GetTemperatureDataAsync()
        {
            if (UsesLegacyMode)
            {
                return Array.Empty<float>();
            }

            // Same decoding as GetTemperatureDataLegacyAsync, differing only in the command code.
            byte[] command = new byte[] { IDeviceTypeBConst.START_GET_TEMPERATURE_2, (byte)TemperatureType.SENSOR };
            byte[] temperatureData = await WriteBufferWithResponseAsync(command);
            if (temperatureData == null || temperatureData.Length == 0)
            {
                return Array.Empty<float>();
            }

            // Decode temperature. LED measurement is in 0.25°C increments, others in 0.0625°C increments.
            var rawTemperatures = DataUtils.AsShortArray(temperatureData);
            var result = new float[rawTemperatures.Length];
            for (int i = 0; i < rawTemperatures.Length; i++)
            {
                result[i] = i == 0 ? IDeviceTypeBConst.TEMPERATURE_SCALE_SOC * rawTemperatures[i] : IDeviceTypeBConst.TEMPERATURE_SCALE_EXT * rawTemperatures[i];
            }

            return result;
        }

        public async Task<byte[]> GetScanSettingsAsync()
        {
            if (UsesLegacyMode)
            {
                return Array.Empty<byte>();
            }

            byte[] command = new byte[] { IDeviceTypeBConst.START_GET_SCAN_SETTINGS_2 };
            // Reply length uses the second-generation settings constant, not the legacy one.
            return await WriteBufferWithResponseAsync(command, IDeviceTypeBConst.RESPONSE_LENGTH_GET_SCAN_SETTINGS_2);
        }

        public async Task<byte?> SpectroFieldCalibrationAsync(string tileKey)
        {
            if (UsesLegacyMode)
            {
                return null;
            }

            // Legacy check first, then the same tile key validation as the legacy calibration.
            if (!IDeviceTypeBConst.IsTileKeyValid(this, tileKey))
            {
                return null;
            }

            var command = new List<byte> { IDeviceTypeBConst.START_2_FIELD_CALIBRATION };
            command.AddRange(Encoding.ASCII.GetBytes(tileKey));
            byte[] data = await WriteBufferWithResponseAsync(command.ToArray(), sizeof(byte));
            return data == null || data.Length == 0 ? (byte?)null : DataUtils.AsByte(data);
        }


        // -------- Nix Spectro L -------


        public async Task<bool?> SetParameterBatchAsync(DeviceParameter param, byte offset)
        {
            // Only Spectro 2, Mini 3 and Spectro L accept batch writes. Other models get null.
            switch (Type)
            {
                case DeviceType.Spectro2:
                case DeviceType.Mini3:
                case DeviceType.SpectroL:
                    break;

                default:
                    return null;
            }

            // The value must be exactly 16 bytes, else null. The frame is the start byte, the key
            // bytes, one offset byte, then those 16 bytes.
            if (param.RawValue.Length != 16)
            {
                return null;
            }

            var command = new List<byte> { IDeviceTypeBConst.START_SET_PARAMETER_BATCH };
            command.AddRange(DataUtils.AsByteArray(param.Key));
            command.Add(offset);
            command.AddRange(param.RawValue);

            byte[] data = await WriteBufferWithResponseAsync(command.ToArray(), sizeof(byte));
            return data == null || data.Length == 0 ? (bool?)null : DataUtils.AsBool(data);
        }

        /// <summary>
        /// Same model gate as SetParameterBatchAsync. The time value is serialized by
        /// DataUtils.AsByteArray after the command code, and a one-byte reply becomes the result.
        /// </summary>
        public async Task<bool?> SaveFieldCalibrationAsync(ulong time)
        {
            switch (Type)
            {
                case DeviceType.Spectro2:
                case DeviceType.Mini3:
                case DeviceType.SpectroL:
                    break;

                default:
                    return null;
            }

            var command = new List<byte> { IDeviceTypeBConst.START_SAVE_FIELD_CALIBRATION };
            command.AddRange(DataUtils.AsByteArray(time));

            byte[] data = await WriteBufferWithResponseAsync(command.ToArray(), sizeof(byte));
            return data == null || data.Length == 0 ? (bool?)null : DataUtils.AsBool(data);
        }


        // --- Util ---


        private bool HandleDeviceParameter(DeviceParameter? param)
        {
            // A null parameter gives a null key and falls to default, returning false like an
            // unrecognized key; true means a field was stored.
            switch (param?.Key)
            {
                case IDeviceTypeBConst.PARAMETER_NOTE:
                    _Note = param.StringValue;
                    break;

                case IDeviceTypeBConst.PARAMETER_SERIAL_SPECTRO2:
                    _SerialNumber = param.StringValue;
                    break;

                case IDeviceTypeBConst.PARAMETER_SERIAL: // Native USBD identification interface on Nix Mini and Mini 2 only. 
                    // This serial is stored through HexStringValue, while the Spectro2 serial
                    // above goes through StringValue.
                    _SerialNumber = param.HexStringValue;
                    break;

                case IDeviceTypeBConst.PARAMETER_FIRMWARE:
                    _FirmwareVersion = param.StringValue;
                    break;

                case IDeviceTypeBConst.PARAMETER_HARDWARE:
                    _HardwareVersion = param.StringValue;
                    break;

                case IDeviceTypeBConst.PARAMETER_SOFTWARE:
                    _SoftwareVersion = param.StringValue;
                    break;

                default:
                    return false;
            }

            return true;
        }
    }
}
