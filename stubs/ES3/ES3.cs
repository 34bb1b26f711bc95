// Stand-in for Easy Save 3 (ES3): keys saved as JSON (public fields) in one file, SaveFile.es3 in Application.persistentDataPath.
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;

public static class ES3
{
    const string DefaultFile = "SaveFile.es3";
    static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

    static string FilePath => Path.Combine(Application.persistentDataPath, DefaultFile);

    static JsonObject Read() =>
        File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new JsonObject() : new JsonObject();

    public static void Save<T>(string key, T value)
    {
        var root = Read();
        // Writes the bare JSON value, unlike Easy Save 3, which stores each key's value together
        // with its type.
        root[key] = JsonSerializer.SerializeToNode(value, options);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllText(FilePath, root.ToJsonString(options));
    }

    public static T Load<T>(string key, T defaultValue) =>
        Read().TryGetPropertyValue(key, out var node) ? node.Deserialize<T>(options) : defaultValue;

    public static bool FileExists() => File.Exists(FilePath);
}
