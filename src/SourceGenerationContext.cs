namespace NordeLix;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The types that JsonUtils serializes, with their default (literal) property names.
/// </summary>
[JsonSerializable(typeof(List<AnalyticsUtils.GaEvent>))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(Dictionary<string, object>))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(ulong))]
[JsonSerializable(typeof(JsonElement))]
[JsonSerializable(typeof(Driver.QC.ReferenceTile))]
[JsonSerializable(typeof(Driver.QC.CalibrationRecord))]
internal partial class SourceGenerationContext : JsonSerializerContext
{
}
