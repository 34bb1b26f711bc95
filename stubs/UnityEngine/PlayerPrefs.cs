// Stand-in for the Unity engine's PlayerPrefs (UnityEngine): string settings kept in one JSON file in Application.persistentDataPath.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> data;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, string> Data => data ??= File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
            : new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue) => Data.TryGetValue(key, out string v) ? v : defaultValue;

        // Unity writes on quit as well; a run here may end at any frame, so a change is written at once.
        public static void SetString(string key, string value) { Data[key] = value; Save(); }

        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Data));
        }
    }
}
