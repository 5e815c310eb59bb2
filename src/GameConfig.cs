/*
 * Reads key=value lines from text files in StreamingAssets and gives the player's cache and data
 * folders. Each lookup reads and parses the whole file again, while the static fields are read
 * once, when the class is first used. A missing file or key gives null, which makes LocalMode and
 * NeedHotPatch false.
 */
using System.Collections;
using System.IO;
using UnityEngine;

/// <summary>
/// Settings from StreamingAssets/config.txt and texts from StreamingAssets/scripttext.txt, both
/// made of key=value lines.
/// </summary>
public class GameConfig
{
    public static string clientVersion = getConfig("ClientVersion");
    public static bool LocalMode = getConfig("LocalMode") == "true";
    public static bool NeedHotPatch = getConfig("NeedHotPatch") == "true";
    public static string Platform = getConfig("Platform");

    public static string cachePath
    {
        get { return Application.persistentDataPath; }
    }

    // On Android this is the APK.
    public static string dataPath
    {
        get { return Application.platform == RuntimePlatform.Android ? Application.dataPath : Application.streamingAssetsPath; }
    }

    public static string GetLuaPath()
    {
        return getConfig("LuaPath");
    }

    public static string getConfig(string key)
    {
        return LoadTable("config.txt")[key] as string;
    }

    public static string getScriptText(string key)
    {
        return LoadTable("scripttext.txt")[key] as string;
    }

    private static Hashtable LoadTable(string file)
    {
        Hashtable table = new Hashtable();
        string path = Application.streamingAssetsPath + "/" + file;
        if (File.Exists(path))
        {
            foreach (string line in File.ReadAllLines(path))
            {
                int idx = line.IndexOf('=');
                if (idx > 0)
                {
                    // Only the key is trimmed, so a value keeps its spaces. A repeated key keeps
                    // its last value, and lines with no '=' or with one at the start are skipped.
                    table[line.Substring(0, idx).Trim()] = line.Substring(idx + 1);
                }
            }
        }
        return table;
    }
}
