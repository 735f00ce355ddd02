/*
 * Sends usage events for device connections, measurements and field calibrations to the Google
 * Analytics 4 measurement endpoint. Each public Track method does nothing when the license is not
 * active or tracking is off. Otherwise it starts the send on the thread pool without waiting, and
 * the private async bodies swallow any exception. A single static Tracker holds state shared by
 * all sends: the user id from the last device connection, and a country code that is looked up
 * once and retried at most once a minute until it succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace NordeLix
{
    internal static class AnalyticsUtils
    {
        private const string LogPrefix = "AnalyticsUtils/";

        private const string StreamMeasurementId = "G-XXXXXXXXXX";

        private const string StreamApiSecret = "API_SECRET_PLACEHOLDER";

        private const string AnalyticsEventDeviceConnected = "device_connected";
        private const string AnalyticsEventMeasurementCompleted = "measurement_completed";
        private const string AnalyticsEventFieldCalibrationCompleted = "field_calibration_completed";

        private const string KeySdkVersion = "sdk_version";
        private const string KeyIsDemo = "is_demo";
        private const string KeyUuid = "sdk_uuid";
        private const string KeyDeviceType = "type";
        private const string KeyDeviceFirmwareVersion = "firmware_version";
        private const string KeyDeviceHardwareVersion = "hardware_version";
        private const string KeyDeviceNote = "note";
        private const string KeyDeviceInterface = "interface";
        private const string KeyMeasurementMode = "modes";
        private const string KeyTileDelta = "tile_delta";
        internal const string KeyCommandStatus = "command_status";

        private const string KeyName = "name";
        private const string KeyParams = "params";
        private const string KeyOs = "os";
        private const string ValueOs = "windows";

        /// <summary>
        /// Serialized with the JSON names 'name' and 'params', the per-event shape placed in the
        /// payload's events list.
        /// </summary>
        internal class GaEvent
        {
            [JsonPropertyName(KeyName)]
            public string Name { get; set; }
            [JsonPropertyName(KeyParams)]
            public Dictionary<string, object> Params { get; set; }
        }

        /// <summary>
        /// There is one instance for the process, so its user id and country code persist between
        /// events.
        /// </summary>
        private static readonly Tracker GaTracker = new(StreamMeasurementId, StreamApiSecret);

        private static async Task TrackDeviceConnectedAsync(IDeviceCompat device)
        {
            if (device == null)
                return;

            try
            {
                // Sets the user id that this send and all later sends carry, including measurement
                // events, until another device connects.
                GaTracker.SetUserId(device);

                var gaEvent = new List<GaEvent>
                {
                    new()
                    {
                        Name = AnalyticsEventDeviceConnected,
                        Params = Tracker.GetConnectionEventData(device),
                    }
                };

                // The status code is discarded; the send is best effort.
                _ = await GaTracker.SendEventAsync(gaEvent);
            }
            catch { }
        }

        public static void TrackDeviceConnected(IDeviceCompat device)
        {
            if (LicenseManager.State == LicenseManagerState.Active && LicenseManager.EnableTracking)
            {
                // Fire-and-forget: the caller is not delayed and sees no result or error.
                _ = Task.Run(async () => await TrackDeviceConnectedAsync(device));
            }
        }

        private static async Task TrackDeviceMeasurementAsync(DeviceResult result)
        {
            // Returns early only when the count is exactly zero. A null result or null
            // measurements continue into the try block, where any exception is swallowed.
            if (result?.Measurements?.Count == 0)
                return;

            try
            {
                var gaEvents = new List<GaEvent>();

                // No event is sent when the data builder returns null, which happens when the
                // first measurement has no device type.
                if (Tracker.GetMeasurementEventData(result) is Dictionary<string, object> data)
                {
                    gaEvents.Add(new()
                    {
                        Name = AnalyticsEventMeasurementCompleted,
                        Params = data
                    });
                }

                if (gaEvents.Count > 0)
                {
                    _ = await GaTracker.SendEventAsync(gaEvents);
                }
            }
            catch { }
        }

        public static void TrackDeviceMeasurement(DeviceResult result)
        {
            if (LicenseManager.State == LicenseManagerState.Active && LicenseManager.EnableTracking)
            {
                _ = Task.Run(async () => await TrackDeviceMeasurementAsync(result));
            }
        }

        private static async Task TrackDeviceFieldCalibrationAsync(DeviceResult result)
        {
            try
            {
                var gaEvents = new List<GaEvent>();

                // There is no empty check before this call; an empty measurement set gives null
                // data and therefore no event.
                if (Tracker.GetMeasurementEventData(result) is Dictionary<string, object> data)
                {
                    gaEvents.Add(new()
                    {
                        Name = AnalyticsEventFieldCalibrationCompleted,
                        Params = data
                    });
                }

                if (gaEvents.Count > 0)
                {
                    _ = await GaTracker.SendEventAsync(gaEvents);
                }
            }
            catch { }
        }

        public static void TrackDeviceFieldCalibration(DeviceResult result)
        {
            if (LicenseManager.State == LicenseManagerState.Active && LicenseManager.EnableTracking)
            {
                _ = Task.Run(async () => await TrackDeviceFieldCalibrationAsync(result));
            }
        }

        private class Tracker
        {
            private const string UrlApiCountryIs = @"https://api.country.is/";
            internal const string KeyApiCountryIs = "country";

            /// <summary>
            /// A failed or empty lookup is retried only after one minute has passed since the last
            /// attempt.
            /// </summary>
            private const long CountryCodeAttemptCooldownTicks = TimeSpan.TicksPerMinute * 1L;

            private string _countryCode;
            private long _countryCodeTicks = 0L;
            /// <summary>
            /// Never null once read, so a failed lookup that stored null reads as empty.
            /// </summary>
            private string CountryCode => _countryCode ??= string.Empty;
            private bool ShouldRequestCountryCode
            {
                get
                {
                    // Because the initial ticks are zero, the first check is true. Once a code is
                    // known, no further lookups happen.
                    if (string.IsNullOrEmpty(CountryCode))
                        return DateTime.Now.Ticks - _countryCodeTicks > CountryCodeAttemptCooldownTicks;
                    return false;
                }
            }

            private static string ParseCountryCode(string jsonMessage)
            {
                try
                {
                    // A missing 'country' key or malformed JSON throws, and the exception is
                    // turned into null.
                    return JsonUtils.Deserialize<Dictionary<string, string>>(jsonMessage)[KeyApiCountryIs];
                }
                catch (Exception)
                {
                    return null;
                }
            }

            private static async Task<string> GetCountryCodeAsync()
            {
                try
                {
                    return ParseCountryCode(await HttpUtils.HttpGetAsync(UrlApiCountryIs));
                }
                catch (Exception)
                {
                    return null;
                }
            }

            private const string UrlGa4Measurement = "https://www.google-analytics.com/mp/collect";
            private const string KeyMeasurementId = "measurement_id";
            private readonly string MeasurementId;
            private const string KeySessionId = "session_id";
            private const string KeyClientId = "client_id";
            /// <summary>
            /// client_id is the install id and is shared by every device on this installation,
            /// while user_id is set per device.
            /// </summary>
            private static string ClientId => ConfigurationUtils.InstallId;
            private const string KeyUserId = "user_id";
            private string _UserId;
            internal string UserId => _UserId ??= string.Empty;
            private const string KeyEvents = "events";
            private const string KeyTimestamp = "timestamp_micros";
            private const string KeyEngagementTime = "engagement_time_msec";
            private const string KeyCountry = "country";

            private const string KeyApiSecret = "api_secret";
            private readonly string ApiSecret;

            /// <summary>
            /// user_id is the lowercase SHA-256 hex of the serial number. An empty or absent serial
            /// sets it to empty, and GetPayloadAsync then leaves user_id out.
            /// </summary>
            internal void SetUserId(IDeviceCompat device) => _UserId = !string.IsNullOrEmpty(device?.SerialNumber) ? AccessUtils.HashSHA256(device.SerialNumber) : string.Empty;

            public Tracker(string measurementId, string apiSecret)
            {
                MeasurementId = measurementId;
                ApiSecret = apiSecret;
            }

            /// <summary>
            /// This is a property, not a field: each access builds a new dictionary, so keys added
            /// for one event never leak into another. The timestamp converts milliseconds to
            /// microseconds, e.g. 1,234 ms becomes 1,234,000.
            /// </summary>
            private static Dictionary<string, object> _defaultEventData =>
                new()
                {
                    { KeySessionId, LicenseManager.SessionId },
                    { KeyEngagementTime, 100 },
                    { KeyUuid, LicenseManager.Uuid },
                    { KeyIsDemo, DataUtils.AsInt(LicenseManager.IsDemo) },
                    { KeySdkVersion, LicenseManager.LibraryVersion },
                    { KeyOs, ValueOs },
                    { KeyTimestamp, DataUtils.CurrentTimeMillis() * 1_000L }
                };

            internal static Dictionary<string, object> GetConnectionEventData(IDeviceCompat device)
            {
                Dictionary<string, object> data = null;
                if (device != null)
                {
                    data = _defaultEventData;
                    data[KeyDeviceType] = device.Type.GetShortName();
                    data[KeyDeviceHardwareVersion] = device.HardwareVersion.String;
                    data[KeyDeviceFirmwareVersion] = device.FirmwareVersion.String;
                    data[KeyDeviceNote] = device.Note;
                    // The interface type is sent as its integer value.
                    data[KeyDeviceInterface] = (int)device.InterfaceType;
                }

                return data;
            }

            internal static Dictionary<string, object> GetMeasurementEventData(DeviceResult result)
            {
                Dictionary<string, object> data = null;
                var measurements = result.Measurements;
                // The device type comes from the first measurement value only; without one, the
                // method returns null.
                if (measurements?.Values?.FirstOrDefault()?.DeviceType is DeviceType deviceType)
                {
                    data = _defaultEventData;
                    data[KeyDeviceType] = deviceType.GetShortName();
                    data[KeyCommandStatus] = (int)result.Status;
                    List<string> modes = new();
                    List<double> tiles = new();
                    // Modes are ordered by full name so the joined string is stable, e.g. M1 and
                    // M0 give 'M0, M1'. Tile deltas follow the same order and skip modes that have
                    // none.
                    foreach (var scanMode in measurements.Keys.OrderBy(x => x.GetFullName()))
                    {
                        modes.Add(scanMode.GetFullName());
                        if (measurements.TryGetValue(scanMode, out var values))
                        {
                            if (values.TileDelta is double dTile)
                                tiles.Add(dTile);
                        }
                    }


                    if (modes.Count > 0)
                        data[KeyMeasurementMode] = string.Join(", ", modes);

                    if (tiles.Count > 0)
                        data[KeyTileDelta] = string.Join(", ", tiles.Select(x => string.Format(new CultureInfo("en-US"), "{0:f4}", x)));
                }

                return data;
            }

            private async Task<string> GetPayloadAsync(List<GaEvent> events)
            {
                var root = new Dictionary<string, object>();

                root[KeyClientId] = ClientId;

                if (!string.IsNullOrEmpty(UserId))
                    root[KeyUserId] = UserId;

                if (ShouldRequestCountryCode)
                {
                    // A failed lookup stores null, but the attempt time is still recorded, which
                    // starts the one-minute cooldown.
                    _countryCode = await GetCountryCodeAsync();
                    _countryCodeTicks = DateTime.Now.Ticks;
                }
                if (!string.IsNullOrEmpty(CountryCode))
                {
                    // Adds the country to each caller-supplied event's parameters in place.
                    foreach (var item in events)
                        item.Params[KeyCountry] = CountryCode;
                }

                // Events are first converted to a JSON element so that the root dictionary
                // serializes them with their JSON property names.
                root[KeyEvents] = JsonUtils.SerializeToElement(events);

                return JsonUtils.Serialize(root);
            }

            internal async Task<HttpStatusCode> SendEventAsync(List<GaEvent> events)
            {
                // With nothing to send, BadRequest is returned without any network call.
                if (events == null || events.Count == 0)
                    return HttpStatusCode.BadRequest;

                // Payload building, including the country lookup, sits outside the try, so its
                // exceptions reach the caller.
                var payload = await GetPayloadAsync(events);

                // The measurement id and API secret are passed as query parameters.
                var url = $"{UrlGa4Measurement}?{KeyMeasurementId}={MeasurementId}&{KeyApiSecret}={ApiSecret}";

                try
                {
                    return (await HttpUtils.HttpPostAsync(url, payload)).StatusCode;
                }
                catch (Exception ex)
                {
                    // Transport failures and cancellations map to RequestTimeout; anything else
                    // maps to BadRequest.
                    if (ex is HttpRequestException || ex is TaskCanceledException)
                        return HttpStatusCode.RequestTimeout;

                    return HttpStatusCode.BadRequest;
                }
            }
        }
    }
}
