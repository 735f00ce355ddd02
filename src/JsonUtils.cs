/*
 * Routes every JSON conversion through the source-generated SourceGenerationContext, passing
 * typeof(T) so type metadata comes from that context.
 */
namespace NordeLix;

using System.Text.Json;

internal static class JsonUtils
{
    internal static string Serialize<T>(T obj) where T : class
    {
        return JsonSerializer.Serialize(obj, typeof(T), SourceGenerationContext.Default);
    }

    internal static JsonElement SerializeToElement<T>(T obj) where T : class
    {
        return JsonSerializer.SerializeToElement(obj, typeof(T), SourceGenerationContext.Default);
    }

    internal static byte[] SerializeToUtf8Bytes<T>(T obj) where T : class
    {
        return JsonSerializer.SerializeToUtf8Bytes(obj, typeof(T), SourceGenerationContext.Default);
    }

    internal static T? Deserialize<T>(string jsonString) where T : class
    {
        // The untyped overload returns object, so the as-cast yields null when the JSON is the
        // literal null.
        return JsonSerializer.Deserialize(jsonString, typeof(T), SourceGenerationContext.Default) as T;
    }

    internal static T? Deserialize<T>(byte[] bytes) where T : class
    {
        // Parses the UTF-8 bytes directly, without first decoding them into a string.
        var reader = new Utf8JsonReader(bytes, new JsonReaderOptions());
        return JsonSerializer.Deserialize(ref reader, typeof(T), SourceGenerationContext.Default) as T;
    }
}
