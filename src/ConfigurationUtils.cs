namespace NordeLix;

/// <summary>
/// Persistent string options of the current user, kept as one JSON object in a file.
/// </summary>
internal static class ConfigurationUtils
{
    private const string InstallIdKey = "install_id";

    /// <summary>The options file; under the user's application data folder unless set.</summary>
    internal static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NordeLix", "options.json");

    private static readonly object Lock = new();

    private static Dictionary<string, string> Load()
    {
        try
        {
            return JsonUtils.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception)
        {
            return new();
        }
    }

    private static bool Store(Dictionary<string, string> options)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonUtils.Serialize(options));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal static bool TryLoadOption(string key, out string value)
    {
        lock (Lock)
        {
            return Load().TryGetValue(key, out value!);
        }
    }

    internal static bool SaveOption(string key, string value)
    {
        lock (Lock)
        {
            var options = Load();
            options[key] = value;
            return Store(options);
        }
    }

    internal static bool ClearOption(string key)
    {
        lock (Lock)
        {
            var options = Load();
            return options.Remove(key) && Store(options);
        }
    }

    /// <summary>A random id made on first use and kept from then on.</summary>
    internal static string InstallId
    {
        get
        {
            lock (Lock)
            {
                if (!TryLoadOption(InstallIdKey, out var id))
                {
                    id = Guid.NewGuid().ToString();
                    SaveOption(InstallIdKey, id);
                }
                return id;
            }
        }
    }
}
