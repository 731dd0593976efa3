// Stand-in for the Unity engine (not Unity's code): Resources loading from the Resources folder beside the game, and scenes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Loads assets from the Resources folder beside the game's assembly.</summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        static string Root { get { return Path.Combine(AppContext.BaseDirectory, "Resources"); } }

        /// <summary>Loads the asset at path (a .prefab as a GameObject, a .png as a Texture2D), null when missing.</summary>
        public static Object Load(string path) { return Load<Object>(path); }
        /// <summary>Loads the asset of type T at path, null when missing.</summary>
        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(Root, path);
            foreach (string ext in new[] { ".prefab", ".png", ".jpg" })
                if (File.Exists(file + ext) && LoadFile(file + ext) is T t) return t;
            return null;
        }
        /// <summary>Loads every asset of type T in the folder.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return Array.Empty<T>();
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(LoadFile).OfType<T>().ToArray();
        }

        static Object LoadFile(string file)
        {
            if (cache.TryGetValue(file, out Object o) && o) return o;
            string name = Path.GetFileNameWithoutExtension(file);
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".prefab":
                    o = new GameObject(name, true);
                    break;
                case ".png":
                case ".jpg":
                    var tex = new Texture2D(2, 2);
                    tex.LoadImage(File.ReadAllBytes(file));
                    tex.name = name;
                    o = tex;
                    break;
                default:
                    return null;
            }
            cache[file] = o;
            return o;
        }

        internal static void Clear() { cache.Clear(); }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The one scene of the stand-in.</summary>
    public struct Scene
    {
        /// <summary>Scene name.</summary>
        public string name { get { return "Main"; } }
        /// <summary>The scene's root objects.</summary>
        public GameObject[] GetRootGameObjects() { return EngineHost.RootObjects.ToArray(); }
    }

    /// <summary>Scene loading: there are no scene files, so loading only logs.</summary>
    public static class SceneManager
    {
        /// <summary>Logs that the scene cannot be loaded.</summary>
        public static void LoadScene(string sceneName)
        {
            Debug.LogWarning("Scene '" + sceneName + "' couldn't be loaded: the engine stand-in has no scene files.");
        }
        /// <summary>Logs that the scene cannot be loaded.</summary>
        public static void LoadScene(int sceneBuildIndex) { LoadScene("#" + sceneBuildIndex); }
        /// <summary>The active scene.</summary>
        public static Scene GetActiveScene() { return default; }
    }
}
