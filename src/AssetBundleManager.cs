using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Loads assets from asset bundles and keeps the bundles loaded. A bundle is unloaded while the
/// file it was read from is replaced by an update, then loaded again.
/// </summary>
public class AssetBundleManager
{
    private static Dictionary<string, AssetBundle> bundles = new Dictionary<string, AssetBundle>();

    // The asset named like the last part of path, from the bundle path.ToLower().
    public static Object LoadResourceSync(string path)
    {
        string name = path.ToLower();
        AssetBundle bundle;
        if (!bundles.TryGetValue(name, out bundle) || bundle == null)
        {
            int size = 0;
            bundle = AssetFileManager.LoadSingleAssetBundleSync(name, ref size);
            if (bundle == null)
            {
                return null;
            }
            bundles[name] = bundle;
        }
        return bundle.LoadAsset(path.Substring(path.LastIndexOf('/') + 1));
    }

    private static string BundleName(string file)
    {
        return file.EndsWith(".unz") ? file.Substring(0, file.Length - 4) : file;
    }

    public static void OnFileBeginUpdate(string file)
    {
        string name = BundleName(file);
        AssetBundle bundle;
        if (bundles.TryGetValue(name, out bundle) && bundle != null)
        {
            bundle.Unload(false);
            bundles[name] = null;
        }
    }

    public static IEnumerator OnFileUpdated(string file)
    {
        string name = BundleName(file);
        if (bundles.ContainsKey(name))
        {
            object[] ret = new object[1];
            yield return GameMain.instance.StartCoroutine(AssetFileManager.LoadSingleAssetBundle(name, ret));
            bundles[name] = ret[0] as AssetBundle;
        }
    }
}
