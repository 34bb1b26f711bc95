// Stand-in for the Unity engine's Resources and Sprite (UnityEngine): assets by Resources path, placeholders the host registers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        // The art is not here: the host registers placeholder assets by their Resources path.
        private static readonly Dictionary<string, List<Object>> Assets = new Dictionary<string, List<Object>>();

        /// <summary>Host: puts an asset at a Resources path (several at one path act as the sub-assets of one file, e.g. a sprite sheet).</summary>
        public static void Register(string path, Object asset)
        {
            if (!Assets.TryGetValue(path, out List<Object> list)) Assets[path] = list = new List<Object>();
            list.Add(asset);
        }

        /// <summary>The first asset of type T at exactly that path, or null.</summary>
        public static T Load<T>(string path) where T : Object
            => Assets.TryGetValue(path, out List<Object> list) ? list.OfType<T>().FirstOrDefault() : null;

        /// <summary>Every asset of type T at the path, or in the folder of that name and below.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            path = path.Trim('/');
            return Assets.Where(p => path == "" || p.Key == path || p.Key.StartsWith(path + "/", StringComparison.Ordinal))
                .SelectMany(p => p.Value.OfType<T>()).ToArray();
        }
    }

    /// <summary>A placeholder image: only its name (the host makes them with new Sprite { name = ... }).</summary>
    public sealed class Sprite : Object { }
}
