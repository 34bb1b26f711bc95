// Stand-in for the Unity engine's Resources and Sprite (UnityEngine): images from the output folder Resources/ and host-registered assets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        private static Dictionary<string, List<Object>> assets;

        /// <summary>Images under the output's Resources/ folder as Sprites, keyed by path without extension.</summary>
        private static Dictionary<string, List<Object>> Assets
        {
            get
            {
                if (assets != null) return assets;
                assets = new Dictionary<string, List<Object>>();
                string root = Path.Combine(AppContext.BaseDirectory, "Resources");
                if (!Directory.Exists(root)) return assets;
                foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext != ".png" && ext != ".jpg") continue;
                    Register(Path.ChangeExtension(Path.GetRelativePath(root, file), null).Replace('\\', '/'), new Sprite { name = name });
                }
                return assets;
            }
        }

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
