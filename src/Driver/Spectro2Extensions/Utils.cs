/*
 * Reduces a tile string to a five-character key. A five-character input is kept as it is. An
 * eight-character input keeps its last five characters. Anything else is parsed as a JSON object,
 * and the key is the last five characters of its serial.
 */
using System;
using System.Collections.Generic;

namespace NordeLix.Driver.Spectro2Extensions {
    internal static class Utils {
        private const string LOG_PREFIX = "Spectro2Extensions.Utils/";

        /// <summary>
        /// Prefers "p_serial" over "serial". Any deserialization failure, a missing key, or an
        /// input that is not a JSON object gives an empty string instead of an exception.
        /// </summary>
        private static string ParseSerialNumber(this string tileString) {
            try {
                tileString ??= String.Empty;
                var data = JsonUtils.Deserialize<Dictionary<string, object>>(tileString);
                if (data.TryGetValue("p_serial", out object pSerial)) {
                    return pSerial.ToString();
                }
                if (data.TryGetValue("serial", out object serial)) {
                    return serial.ToString();
                }
                return String.Empty;
            }
            catch (Exception) {
                return String.Empty;
            }
        }

        /// <summary>
        /// For example, "AB123456" becomes "23456". A JSON serial must be longer than five
        /// characters; a serial of exactly five characters falls through to the empty result.
        /// </summary>
        internal static string ParseTileKey(this string tileKey) {
            tileKey ??= String.Empty;
            switch (tileKey.Length)
            {
                case 5:
                    return tileKey;
                case 8:
                    return tileKey.Substring(tileKey.Length - 5);
                default:
                    string serial = ParseSerialNumber(tileKey);
                    if (serial.Length > 5) {
                        return serial.Substring(serial.Length - 5);
                    }
                    break;
            }
            return String.Empty;
        }
    }
}
