/*
 * Loads and caches Unity assets (prefabs, sprite atlases, materials and a shader list) through
 * AssetBundleManager, and reads raw bytes such as Lua scripts by looking in the writable cache
 * path first and the app package second. Loaded objects go into the static prefabCache; atlases
 * also get an AtlasTJ entry in atlasDic, which getSprite and initTexture use to swap sprites on
 * Image or SpriteRenderer components. Optional resources are downloaded by a coroutine on
 * GameMain.instance, checked against AssetFileManager.optionalsTable and saved with a ".md5"
 * sidecar. checkOptionalFile and the optCache dictionary later compare that saved hash with the
 * expected one. ClearCache empties all the static caches so that later calls load everything
 * again.
 */
using System;
using System.IO;

using System.Collections;
using System.Collections.Generic;
using LuaInterface;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using UnityEngine.Networking;



public class ResourceManager
{
	/// <summary>
	/// Loads the "CustomShaderList" resource only on the first call after startup or ClearCache and
	/// keeps its ShaderList; if that load fails, nothing is stored, so the next call tries again.
	/// The match is an exact, case-sensitive comparison on Shader.name, and null is returned when
	/// nothing matches.
	/// </summary>
	public static Shader FindCustomShader (string name) {
		if (customShaders == null) {
			customShadersOwner = AssetBundleManager.LoadResourceSync ("CustomShaderList") as GameObject;
			if(customShadersOwner== null){
				return null;
			}
			customShaders = customShadersOwner.GetComponent<ShaderList> ();
		}
		foreach (Shader shader in customShaders.shaders) {
			if(shader.name == name){
				return shader;
			}
		}
		return null;
	}

    public static void ClearCache ()
    {
        // Each cached atlas wrapper is torn down before the dictionary is emptied, so no wrapper
        // is dropped without its destory call.
        foreach (var item in atlasDic.Values) {
            item.destory ();
        }

        atlasDic.Clear ();
        prefabCache.Clear ();
        optCache.Clear ();
		// Clearing these forces the next FindCustomShader call to load the shader list resource
		// again.
		customShaders = null;
		customShadersOwner = null;
    }

    /// <summary>
    /// The result is null for an empty name or for a file that is found on no path. The name is
    /// first normalized with DealFileName, so "a\\b.bytes" becomes "/a/b.bytes" before it is joined
    /// to GameConfig.dataPath.
    /// </summary>
    public static byte[] ReadFileFromApp (string filename)
    {       
        if (string.IsNullOrEmpty (filename)) {
            return null;
        }
        
        filename = DealFileName (filename);
        byte[] data = null;
        // On Android the file sits under "assets" inside the package, so it is read through
        // LZMA.LoadFileFromAPK rather than File IO, which is why this branch has no File.Exists
        // check.
        if (Application.platform == RuntimePlatform.Android) {
            string path = GameConfig.dataPath + "assets" + filename;
            SLog.info ("WithZLib:" + path);
            data = LZMA.LoadFileFromAPK (GameConfig.dataPath, "assets" + filename);
            SLog.info ("data.Length = " + data?.Length);
        } else if (Application.platform == RuntimePlatform.WindowsPlayer) {
            string path = GameConfig.dataPath + filename;
            SLog.info ("ReadFileFromApp2:.." + path);
            if (File.Exists (path)) {
                data = File.ReadAllBytes (path);
            }         
        } else {
            string path = GameConfig.dataPath + filename;
            SLog.info ("ReadFileFromApp3..." + path);
            if (File.Exists (path)) {
                data = File.ReadAllBytes (path);
            }   
        }

		// If no platform path gave data, the normalized name itself is tried as a file path.
		if (data == null && File.Exists (filename)) {//调试模式
			data = File.ReadAllBytes (filename);
		}
        return data;
    }

    /// <summary>
    /// Returns null when the file is missing, so callers such as FindResource can fall back to the
    /// packaged copy.
    /// </summary>
    public static byte[] ReadFileFromCachePath (string filename)
    {
        filename = DealFileName (filename);
        filename = GameConfig.cachePath + filename;
        byte[] data = null;
        if (File.Exists (filename)) {
            data = File.ReadAllBytes (filename);
        }
        return data;
    }

    public static void SaveFileToCachePath (string filename, byte[] data)
    {
        filename = DealFileName (filename);
        filename = GameConfig.cachePath + filename;
        // WriteAllBytes does not create folders, so the parent directory of a nested name like
        // "/lua/x.bytes" is created first.
        string dir = Path.GetDirectoryName (filename);
        if(!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
        File.WriteAllBytes (filename, data);
    }

    public static void RemoveFileFromCachePath (string filename)
    {
        filename = DealFileName (filename);
        File.Delete (GameConfig.cachePath + filename);
    }

    /// <summary>
    /// Converts backslashes to forward slashes and ensures exactly one leading "/" is added when
    /// there is none. All path joins in this class rely on that, because dataPath and cachePath are
    /// joined by plain concatenation.
    /// </summary>
    public static string DealFileName (string filename)
    {
        filename = filename.Replace ("\\", "/");
        if (!filename.StartsWith ("/")) {
            filename = "/" + filename;
        }
        return filename;
    }

    public static UnityEngine.Object Load (string path, bool cachePrefab = true)
    {        
        return Load(path,null,cachePrefab);
    }

    /// <summary>
    /// A cache hit returns at once, even if the cached object does not match type. Only a non-null
    /// result with cachePrefab set is stored. A SpriteAtlas loaded this way is also registered in
    /// atlasDic under the same path, which getSprite depends on.
    /// </summary>
    public static UnityEngine.Object Load (string path,System.Type type, bool cachePrefab = true)
    {     
        if (prefabCache.ContainsKey (path)) {
            return prefabCache [path] as UnityEngine.Object;
        }
		UnityEngine.Object o = AssetBundleManager.LoadResourceSync (path);
        if (cachePrefab && o) {
            prefabCache [path] = o;
            if (o as SpriteAtlas && !atlasDic.ContainsKey (path)) {
               atlasDic.Add (path, new AtlasTJ (o as SpriteAtlas));
            }
        }
        return o;
    }
    /// <summary>
    /// When the atlas is not yet known, loading it with caching on registers it in atlasDic, so the
    /// lookup after the load normally goes through the AtlasTJ wrapper. In either case, a sprite
    /// missing from the atlas is looked up in PatchAtlas before null is returned.
    /// </summary>
    public static Sprite getSprite (string atlasName, string spriteName)
    {
        if (atlasDic.ContainsKey (atlasName)) {
            return atlasDic [atlasName].getSprite (spriteName);
        } else {
            SpriteAtlas spAtlas = Load (atlasName, true) as SpriteAtlas;
            if (spAtlas) {
                if (atlasDic.ContainsKey (atlasName)) {
                    Sprite sp1 = atlasDic [atlasName].getSprite (spriteName);
                    if (!sp1) {
                        sp1 = PatchAtlas.GetSprite (spriteName);
                    }
                    
                    return sp1;
                }
                
                Sprite sp2 = spAtlas.GetSprite (spriteName);
                if (!sp2) {
                    sp2 = PatchAtlas.GetSprite (spriteName);
                }
                
                return sp2;
            } else {
                SLog.error ("Not found atlas " + atlasName);
            }
        }
        return null; 
    }

    /// <summary>
    /// Keyed by the same path string that was passed to Load. Entries are added only in Load and
    /// removed only by ClearCache.
    /// </summary>
    static Dictionary<string, AtlasTJ> atlasDic = new Dictionary<string, AtlasTJ> ();

    /// <summary>
    /// Scans every AtlasName in the hierarchy, including inactive children, and replaces each Image
    /// or SpriteRenderer sprite with the sprite of the same name from the named atlas. An Image is
    /// preferred when both components exist. The current sprite is kept if the lookup fails.
    /// </summary>
    public static void initTexture (GameObject go)
    {                                                                                                          
		AtlasName[] atlasNames = go.GetComponentsInChildren<AtlasName>(true);
		if (atlasNames != null) {
			for (int i = 0; i <  atlasNames.Length; i++) {
				if (!string.IsNullOrEmpty (atlasNames [i].atlasName)) {
                    Image image = atlasNames[i].GetComponent<Image>();
                    if (image) {
                        if (image.sprite)
                        {
                            // Removes "(Clone)" from the sprite name, so "icon(Clone)" is looked
                            // up as "icon".
                            string spriteName = image.sprite.name.Replace("(Clone)", "");
                            Sprite sp = getSprite(atlasNames[i].atlasName, spriteName);
                            if (sp) 
                            {
                                image.sprite = sp;
                            }
                        }
					}
					else
					{
						SpriteRenderer spRender = atlasNames [i].GetComponent<SpriteRenderer> ();
						if (spRender && spRender.sprite) {
							string spriteName = spRender.sprite.name.Replace("(Clone)","");
							Sprite sp = getSprite (atlasNames [i].atlasName, spriteName);
							if (sp) 
							{
								spRender.sprite = sp;
							}
						}
					}
				}
			}
		}
    }  
	  
    public static GameObject LoadGO (string path)
    {
        return LoadGO (path, false);
    }

    public static GameObject LoadGO (string path, bool autoUnloadBundle)
    {
        return LoadGO (path, autoUnloadBundle, false);
    }
    
    /// <summary>
    /// A path already in prefabCache is returned even when cachePrefab is false, because the cache
    /// is shared with Load.
    /// </summary>
    public static GameObject LoadGO (string path, bool autoUnloadBundle, bool cachePrefab)
    {
        if (prefabCache.ContainsKey (path)) {
            return prefabCache [path] as GameObject;
        }
		GameObject go = AssetBundleManager.LoadResourceSync (path) as GameObject;
        if (cachePrefab && go) {
            prefabCache [path] = go;
        }
        if (go == null) {
                        Debug.LogError ("Not found prefab=" + path);
        }
        if (go == null) {
                        Debug.LogError ("Not found " + path);
        }
        return go;
    }

    /// <summary>
    /// Calls AssetFileManager.FindFile first, then reads from "/Lua" in local mode or "/LuaScripts"
    /// otherwise. A missing script throws instead of returning null. Data for which IsPIPLZ is true
    /// is passed through LZMA.Decompress before it is returned.
    /// </summary>
    public static byte[] LoadLuaFileContent (string fileName)
    {
        AssetFileManager.FindFile (fileName);
        string dealfileName = DealFileName (fileName);
        byte[] data = null;
        if (GameConfig.LocalMode) {
            data = FindResource ("/Lua" + dealfileName);
        } else {
            data = FindResource ("/LuaScripts" + dealfileName);
        }
        if (data == null) {
            throw new Exception ("Not find lua :" + fileName);
        }
        if (AssetFileManager.IsPIPLZ (data)) {
            data = LZMA.Decompress (data);
        }
        return data;
    }

    /// <summary>
    /// The cache path is checked before the app package, so a file saved to the cache takes
    /// precedence over the packaged copy of the same name.
    /// </summary>
    public static byte[] FindResource (string fileName)
    {
        fileName = DealFileName (fileName);
        byte[] data = null;
        data = ReadFileFromCachePath (fileName);
        if (data == null) {
            data = ReadFileFromApp (fileName);
        }
        return data;
    }

    public static Material loadMaterial (string name)
    {
		return AssetBundleManager.LoadResourceSync(name) as Material;
    }

    public static GameObject getPrefab (string prefabname)
    {
        if (prefabname != string.Empty) {
            // This overload adds the "Prefab/" prefix; the overload with a parent uses the name as
            // a full path.
            return GameObject.Instantiate (Load ("Prefab/" + prefabname, true)) as GameObject;
        }
        return null;

    }
    
    public static GameObject getPrefab (string prefabname, GameObject itParent)
    {
        if (prefabname != string.Empty) {
            GameObject go = GameObject.Instantiate (Load (prefabname, true)) as GameObject;
            if (itParent != null) {
                go.transform.SetParent (itParent.transform);
            }
            // Scale and position are reset after parenting, so the instance sits at the parent's
            // origin at unit scale.
            go.transform.localScale = Vector3.one;
            go.transform.localPosition = Vector3.zero;
            return go;
        }
        return null;
    }

    public static Sprite getResSprite (string SpriteName)
    {
        if (SpriteName != string.Empty) {
            return getSprite ("gongyong", SpriteName);
        }
        return null;
    }

    private static Hashtable prefabCache = new Hashtable ();

    static ShaderList customShaders = null;
	static GameObject customShadersOwner = null;

    /// <summary>
    /// Starts the coroutine on GameMain.instance, so a download stops if that component is disabled
    /// or destroyed.
    /// </summary>
    public static void doRequestRes (string resName, string fileName, int retryCount)
    {
        GameMain.instance.StartCoroutine (requestRes(resName, fileName, retryCount));
    }

    /// <summary>
    /// Downloads one optional file and reports the outcome to Lua with EVENT_REQUEST_RES_OK or
    /// EVENT_REQUEST_RES_FAILED. retryCount 0 is the first try; any failure then restarts the
    /// download once with retryCount 1, and a second failure is reported instead of retried again.
    /// </summary>
    public static IEnumerator requestRes (string resName, string fileName, int retryCount)
    {
        string url = AssetBundleUpdator.downloadURL + AssetBundleUpdator.downloadProjectName
            +"/" + AssetBundleUpdator.downloadModel + fileName;
        // Only a retry switches to altDownloadURL, and only when that URL is set.
        if (retryCount > 0 && AssetBundleUpdator.altDownloadURL != null && AssetBundleUpdator.altDownloadURL.Length > 0) {
            url = AssetBundleUpdator.altDownloadURL + AssetBundleUpdator.downloadProjectName
            +"/" + AssetBundleUpdator.downloadModel + fileName;
        }

        using (var req = UnityWebRequest.Get (url)) {
            yield return req.SendWebRequest ();
            if (req.isDone && req.downloadHandler.isDone && string.IsNullOrEmpty (req.error)) {
                byte[] data = req.downloadHandler.data;
                var fullPath = AssetFileManager.downloadPath + fileName;
                var folder = Path.GetDirectoryName (fullPath);
                if (!Directory.Exists (folder)) {
                    Directory.CreateDirectory (folder);
                }
                // optionalsTable keys have no leading slash, so one is removed before the lookup;
                // the retries below add it back.
                if (fileName.StartsWith("/")) fileName = fileName.Substring(1);
                if (!AssetFileManager.optionalsTable.ContainsKey (fileName)) {
                    LuaScriptMgr.SendEventToLua(EventCode.EVENT_REQUEST_RES_FAILED, "is not a optional file", resName);
                    yield break;
                }
                if (AssetFileManager.IsPIPLZ (data)) {
                    object[] decompressRes = new object[1];
                    yield return AsyncUtil.LZMADecompressAsync (data, decompressRes);
                    data = (byte[])decompressRes [0];
                }
                string savePath = AssetFileManager.downloadPath + fileName;
                bool saveOK = false;
                try {
                    Directory.CreateDirectory (savePath.Substring (0, savePath.LastIndexOf ('/')));
                    File.WriteAllBytes (savePath, data);
                    saveOK = true;
                } catch (Exception e) {
                    Debug.LogError (e.Message);
                }
                if (!saveOK) {
                    if (retryCount == 0) {
                        // Yielding the nested coroutine makes this one wait for the retry to
                        // finish, and yield break stops it from going on with a failed save.
                        yield return requestRes (resName, "/" + fileName, 1);
                        yield break;
                    } else {
                        LuaScriptMgr.SendEventToLua (EventCode.EVENT_REQUEST_RES_FAILED, "optional file save failed2", resName);
                        yield break;
                    }
                }
                // Waits one frame before checking that the saved file exists.
                yield return 0;
                if (!File.Exists (savePath)) {
                    if (retryCount == 0) {
                        yield return requestRes (resName, "/" + fileName, 1);
                        yield break;
                    } else {
                        LuaScriptMgr.SendEventToLua (EventCode.EVENT_REQUEST_RES_FAILED, "optional file save failed", resName);
                        yield break;
                    }
                }
                string md5 = AssetFileManager.optionalsTable [fileName] as string;
                // The expected hash is written next to the file, so checkOptionalFile can confirm
                // the download after a restart.
                File.WriteAllText (fullPath + ".md5", md5);
                // Removes the last four characters, so "ui/bag.unz" is stored under "ui/bag". That
                // is the key that checkOptionalFile looks up.
                string resFileName = fileName.Substring (0, fileName.Length - 4);
                if (optCache.ContainsKey (resFileName)) {
                    optCache [resFileName] = md5;
                } else {
                    optCache.Add (resFileName, md5);
                }
                LuaScriptMgr.SendEventToLua (EventCode.EVENT_REQUEST_RES_OK, resName);
            } else {
                if (retryCount == 0) {
                    yield return requestRes (resName, fileName, 1);
                } else {
                    LuaScriptMgr.SendEventToLua (EventCode.EVENT_REQUEST_RES_FAILED, "optional file download failed", resName);
                }
            }
        }
    }
    
    /// <summary>
    /// Always true in local mode or when the ".unz" name is in versionsTable. Otherwise the name
    /// must be in optionalsTable, and the hash saved locally must equal its entry. For example,
    /// "UI/Bag" is looked up as "ui/bag.unz", and its saved hash comes from optCache["ui/bag"] or
    /// from the file "ui/bag.unz.md5".
    /// </summary>
    public static bool checkOptionalFile (string fileName)
    {
        if(GameConfig.LocalMode) return true;
        fileName = fileName.ToLower ();
        string unzName = fileName + ".unz";
        if (AssetFileManager.versionsTable.ContainsKey (unzName))
            return true;
        if (!AssetFileManager.optionalsTable.ContainsKey (unzName))
            return false;
        string local = null;
        if (optCache.ContainsKey (fileName)) {
            local = optCache [fileName];
        } else {
            // Reached only when the hash is not in optCache yet, for example after a restart; a
            // missing sidecar file means the file was never fully saved.
            var md5Path = AssetFileManager.downloadPath + fileName + ".unz.md5";
            if (File.Exists (md5Path)) {
                local = File.ReadAllText (md5Path);
            } else {
                return false;
            }
        }
        string ver = AssetFileManager.optionalsTable [unzName] as string;
        if (local != ver)
            return false;
        
        return true;
    }
    
    /// <summary>
    /// Maps an optional file name without ".unz" to the hash saved by the last successful download,
    /// so repeated checks skip reading the sidecar file.
    /// </summary>
    private static Dictionary<string,string> optCache = new Dictionary<string, string> ();
}
