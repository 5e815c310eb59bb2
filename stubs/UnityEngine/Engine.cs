// Stand-in for the Unity engine (UnityEngine): values, assets, asset bundles, layers, the player's paths and the log; called members only.
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
    }

    public class Sprite : Object
    {
    }

    public class Shader : Object
    {
    }

    public class Material : Object
    {
    }

    public class SpriteRenderer : Component
    {
        public Sprite sprite;
    }

    public struct LayerMask
    {
        // Reads the layer list of ProjectSettings/TagManager.asset beside the data folder.
        public static int NameToLayer(string layerName)
        {
            string file = Path.Combine(Path.GetDirectoryName(Application.dataPath.TrimEnd('/')), "ProjectSettings", "TagManager.asset");
            string[] lines = File.ReadAllLines(file);
            int first = Array.FindIndex(lines, l => l.Trim() == "layers:") + 1;
            for (int i = first; i < lines.Length && lines[i].TrimStart().StartsWith("-"); i++)
            {
                if (lines[i].TrimStart().Substring(1).Trim() == layerName) return i - first;
            }
            return -1;
        }
    }

    public enum RuntimePlatform
    {
        WindowsPlayer = 2,
        Android = 11,
        LinuxPlayer = 13,
    }

    public static class Application
    {
        public static string dataPath;
        public static string streamingAssetsPath;
        public static string persistentDataPath;
        /// <summary>
        /// Fixed at LinuxPlayer, and the paths stay null until code sets them; in Unity the player
        /// supplies all four.
        /// </summary>
        public static RuntimePlatform platform = RuntimePlatform.LinuxPlayer;
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        /// <summary>
        /// Prints to standard output like Log; Unity records it as an error entry.
        /// </summary>
        public static void LogError(object message) { Console.WriteLine(message); }
    }

    public class AssetBundle : Object
    {
        const string Header = "UnityFS stand-in bundle ";
        static Dictionary<string, Object[]> built = new Dictionary<string, Object[]>();
        Object[] assets;

        // Stand-in only: the bytes of a bundle file that holds these objects.
        public static byte[] Build(params Object[] assets)
        {
            string id = Header + Guid.NewGuid();
            built[id] = assets;
            return Encoding.UTF8.GetBytes(id);
        }

        public static AssetBundle LoadFromFile(string path)
        {
            Object[] assets;
            if (!File.Exists(path) || !built.TryGetValue(Encoding.UTF8.GetString(File.ReadAllBytes(path)), out assets)) return null;
            return new AssetBundle { name = Path.GetFileName(path), assets = assets };
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            return new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) };
        }

        public Object LoadAsset(string name) { return Array.Find(assets, a => a.name == name); }

        /// <summary>
        /// The argument is ignored; in Unity, true also destroys the assets loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { Destroy(this); }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle;
    }
}
