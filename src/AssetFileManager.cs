using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;

public class AssetFileManager
{
    /// <summary>
    /// Carries a file name into LoadFileAsync and receives the loaded bytes in data, which stays
    /// null if the file could not be read or copied.
    /// </summary>
    public class LoadFileRequest
    {
        public string name;
        public byte[] data = null;
        public LoadFileRequest(string name)
        {
            this.name = name;
        }
    }

    public const string DEPENDS_CONFIG = "depends.xml";
    public const string VERSION_CONFIG = "versions.xml";

    public static string builtinPath;
    public static string downloadPath;
    public static string luaPath;

    /// <summary>
    /// Maps file names to version strings, filled by LoadVersions; LoadSingleAssetBundle gives up
    /// on a bundle whose key is absent unless the bundle can be hot-patched.
    /// </summary>
    public static Hashtable versionsTable;

    /// <summary>
    /// Set only when a versions file exists but cannot be read; nothing in this class resets it.
    /// </summary>
    public static bool loadError = false;

    private static int totalLoadBytes = 0;

    /// <summary>
    /// Adds thisLen to a running byte count, and once the count passes 3 MiB (3,145,728 bytes) it
    /// forces a full collection and starts from zero; for example, calls with 2,000,000 and then
    /// 1,200,000 bytes trigger one collection, on the second call.
    /// </summary>
    public static void CheckGC(int thisLen)
    {
        totalLoadBytes += thisLen;
        if (totalLoadBytes > 3 * 1024 * 1024)
        {
            totalLoadBytes = 0;
            GC.Collect();      
        }
    }

    public static void InitPathInfo()
    {
        builtinPath = Application.streamingAssetsPath + "/";
        downloadPath = GameConfig.cachePath + "/";
        Debug.Log("downloadPath=" + downloadPath);
        Debug.Log("builtinPath=" + builtinPath);
        Debug.Log("dataPath=" + Application.dataPath);

        // Uses a packaged or downloaded Lua archive when one can be found, and otherwise falls
        // back to the configured Lua path.
        if(IsFileExists("Lua/luascripts.unz")){
            luaPath = FindFile ("Lua/luascripts.unz");
        }else{
            luaPath = GameConfig.GetLuaPath();
        }
        Debug.Log ("luaPath=" + luaPath);
    }

    public static bool IsZipFile(string name)
    {
        // Treats .dat files and depends.xml as compressed; both checks are exact and
        // case-sensitive.
        return name.EndsWith(".dat") || name == DEPENDS_CONFIG;
    }

    /// <summary>
    /// Returns the first existing candidate, checking the download cache before the builtin folder.
    /// In local mode, a non-.lua name missing from the builtin folder is also tried in two folders
    /// under the project data path. The last candidate is returned even when it does not exist, so
    /// callers must still check for the file.
    /// </summary>
    public static string FindFile(string name)
    {
        string path = downloadPath + name;
        if(File.Exists(path)){
            return path;
        }
        path = builtinPath + name;
        if (GameConfig.LocalMode && !path.EndsWith (".lua") && !File.Exists (path)) {
            path = Application.dataPath + "/StreamingAssets/TejieClientAB2.1/mapunitabs/" + GameConfig.Platform + "/optionalres/" + name;   
            if(!File.Exists (path)){
                path = Application.dataPath + "/StreamingAssets/TejieClientAB2.1/maps/" + GameConfig.Platform + "/" + name;   
            }
        }
        return path;
    }

    public static byte[] LoadDownloadFile(string name)
    {
        string path = downloadPath + name;
        if (File.Exists(path))
        {
            return File.ReadAllBytes(path);
        }
        return null;
    }

    private static string PathToURL(string path)
    {
        if (!path.Contains("://"))
        {
            return "file://" + path;
        }
        return path;
    }

    /// <summary>
    /// Resolves the name with FindFile and reads it over several frames into req.data. Results come
    /// back through one-element arrays because C# iterators cannot have ref or out parameters.
    /// </summary>
    public static IEnumerator LoadFileAsync(LoadFileRequest req)
    {
        string path = FindFile(req.name);
        if (path.StartsWith("jar:file://"))
        {
            int t = path.IndexOf("!");
            string zipFile = path.Substring("jar:file://".Length, t - "jar:file://".Length);
            string innerZip = path.Substring(t + 2);
            // An archive entry is first copied to the download cache under the same name, so later
            // FindFile calls find that copy first.
            string tmpFile = downloadPath + req.name;
            bool[] done = new bool[1];
            yield return GameMain.instance.StartCoroutine(AsyncUtil.CopyFileFromZipAsync(zipFile, innerZip, tmpFile, done));
            // If the copy fails, req.data stays null and the decompression step below is skipped.
            if(done[0]){
                object[] reader = new object[1];
                yield return GameMain.instance.StartCoroutine(AsyncUtil.LoadFileAsync(tmpFile, reader));
                req.data = (byte[])reader[0];
            }
        }else{
            object[] reader = new object[1];
            yield return GameMain.instance.StartCoroutine(AsyncUtil.LoadFileAsync(path, reader));
            req.data = (byte[])reader[0];
        }
        // Data with the PIPLZ header is replaced by its decompressed form; any other data is kept
        // as read.
        if (req.data != null && IsPIPLZ(req.data))
        {
            object[] reader = new object[1];
            yield return GameMain.instance.StartCoroutine(AsyncUtil.LZMADecompressAsync(req.data, reader));
            req.data = (byte[])reader[0];
        }
    }

    public static byte[] LoadFileSync(string name)
    {
        return LoadAbsoluteFileSync(FindFile(name));
    }

    /// <summary>
    /// Synchronous counterpart of LoadFileAsync that reads an archive entry directly instead of
    /// copying it out, and returns null when a plain file does not exist.
    /// </summary>
    protected static byte[] LoadAbsoluteFileSync(string path)
    {
        byte[] data = null;
        if (path.StartsWith("jar:file://"))
        {
            int t = path.IndexOf("!");
            string zipFile = path.Substring("jar:file://".Length, t - "jar:file://".Length);
            string innerZip = path.Substring(t + 2);
            data = LZMA.LoadFileFromAPK(zipFile, innerZip);
        }
        else if (File.Exists(path))
        {
            data = File.ReadAllBytes(path);
        }
        if (data != null && IsPIPLZ(data))
        {
            data = LZMA.Decompress(data);
        }
        return data;
    }

    /// <summary>
    /// Set by LoadVersions from the store_update_time entry, and left empty when no versions file
    /// exists.
    /// </summary>
    public static string storeUpdateTime = null;

    /// <summary>
    /// Rebuilds versionsTable from versions.xml: a leading int is skipped, then a count is read,
    /// followed by that many key/value string pairs. Two keys are stored separately rather than in
    /// the table. When a downloaded versions file exists and records a different or missing client
    /// version, the builtin list is merged in and the result is saved.
    /// </summary>
    public static IEnumerator LoadVersions()
    {
        versionsTable = new Hashtable();
        storeUpdateTime = "";
        // With no versions file the table stays empty and loadError is left unchanged.
        if (!IsVersionExists())
        {
            yield break;
        }
        LoadFileRequest req = new LoadFileRequest(VERSION_CONFIG);
        yield return GameMain.instance.StartCoroutine(LoadFileAsync(req));
        if (req.data == null)
        {
            loadError = true;
        }
        else
        {
            MyBinaryReader reader = new MyBinaryReader(new MemoryStream(req.data));
            int version = reader.readInt();
            int n = reader.readInt();
            string lastClientVersion = null;
            for (int i = 0; i < n; i++)
            {
                string key = reader.readUTF();
                string val = reader.readUTF();
                if (key == "store_update_time")
                {
                    storeUpdateTime = val;
                }
                else if (key == "last_client_version")
                {
                    lastClientVersion = val;
                }
                else
                {
                    versionsTable[key] = val;
                }
            }
            reader.Close();
            if (File.Exists(downloadPath + VERSION_CONFIG))
            {
                // Runs when the cached list was written for another client build, for example when
                // last_client_version is 1.0 and clientVersion is 1.1.
                if (lastClientVersion == null || lastClientVersion != GameConfig.clientVersion)
                {
                    byte[] data = AssetFileManager.LoadAbsoluteFileSync(builtinPath + VERSION_CONFIG);
                    if (data != null)
                    {
                        reader = new MyBinaryReader(new MemoryStream(data));
                        reader.readInt();
                        n = reader.readInt();
                        Hashtable versionTableRoot = new Hashtable();
                        for (int i = 0; i < n; i++)
                        {
                            string key = reader.readUTF();
                            string val = reader.readUTF();
                            versionTableRoot[key] = val;
                            // A builtin value replaces the stored one for every file that has no
                            // downloaded copy, since that packaged file is the one FindFile will
                            // resolve.
                            if (!File.Exists(AssetFileManager.downloadPath + key))
                            {
                                versionsTable[key] = val;
                            }
                        }
                        reader.Close();
                        // Keys are copied out first because removing entries from a Hashtable
                        // while enumerating its Keys throws InvalidOperationException.
                        string[] keys = new string[versionsTable.Keys.Count];
                        versionsTable.Keys.CopyTo(keys, 0);
                        for (int i = 0; i < keys.Length; ++i)
                        {
                            // Drops entries for files that are neither listed in the builtin file
                            // nor present in the download cache.
                            if (!versionTableRoot.ContainsKey(keys[i]) && !File.Exists(AssetFileManager.downloadPath + keys[i]))
                            {
                                versionsTable.Remove(keys[i]);
                            }
                        }
                        // A downloaded depends.xml is deleted and its version is set to the
                        // builtin value, so the packaged copy is used from then on.
                        if (File.Exists(AssetFileManager.downloadPath + DEPENDS_CONFIG))
                        {
                            versionsTable[DEPENDS_CONFIG] = versionTableRoot[DEPENDS_CONFIG];
                            File.Delete(AssetFileManager.downloadPath + DEPENDS_CONFIG);
                        }
                        storeUpdateTime = "0123456789";
                        AssetBundleUpdator.SaveVersions();
                        
                    }
                }
            }
        }
    }

    /// <summary>
    /// Loads a file by name and hands its bytes to pkgFile.Load; when loading fails, pkgFile is
    /// left untouched.
    /// </summary>
    protected static IEnumerator LoadPackageFile(string path, PackageFile pkgFile)
    {
        LoadFileRequest req = new LoadFileRequest(path);
        yield return GameMain.instance.StartCoroutine(AssetFileManager.LoadFileAsync(req));
        if (req.data != null)
        {
            pkgFile.Load(req.data);
        }
    }

    public static bool IsFileExists(string path)
    {
        string fullPath = FindFile(path);
        if (fullPath.StartsWith("jar:file://"))
        {
            int t = fullPath.IndexOf("!");
            string zipFile = fullPath.Substring("jar:file://".Length, t - "jar:file://".Length);
            string innerZip = fullPath.Substring(t + 2);
            return LZMA.FileExistsInAPK(zipFile, innerZip);
        }
        return File.Exists(fullPath);
    }

    public static bool IsVersionExists()
    {
        return AssetFileManager.IsFileExists(VERSION_CONFIG);
    }

    /// <summary>
    /// Expects a path already resolved by FindFile rather than a bare name, and returns the length
    /// as an int.
    /// </summary>
    public static int GetFileLength(string fullPath)
    {
        if (fullPath.StartsWith("jar:file://"))
        {
            int t = fullPath.IndexOf("!");
            string zipFile = fullPath.Substring("jar:file://".Length, t - "jar:file://".Length);
            string innerZip = fullPath.Substring(t + 2);
            return LZMA.GetFileLengthInAPK(zipFile, innerZip);
        }
        FileInfo finfo = new FileInfo(fullPath);
        return (int)finfo.Length;
    }

    /// <summary>
    /// Recognises compressed data by the five ASCII bytes PIPLZ at the start, and also requires at
    /// least 9 bytes in total.
    /// </summary>
    public static bool IsPIPLZ(byte[] data)
    {
        return data.Length >= 9 && data[0] == 'P' && data[1] == 'I' && data[2] == 'P' && data[3] == 'L' && data[4] == 'Z';
    }

    /// <summary>
    /// Loads name + ".unz" as an AssetBundle into ret[0], and leaves ret[0] unset when the bundle
    /// is unavailable or all three load attempts fail.
    /// </summary>
    public static IEnumerator LoadSingleAssetBundle(string name, object[] ret)
    {
        string bundleKey = name + ".unz";
        if (!versionsTable.ContainsKey (bundleKey)) {
            // A bundle missing from the version list is tried only if hot patching is on and the
            // name is a known patch; after a failed download it still loads if the packaged file
            // exists.
            if(GameConfig.NeedHotPatch && PatchAtlas.patches.Contains (name)){
                object[] patchArr = new object[1];
                yield return GameMain.instance.StartCoroutine (AssetBundleUpdator.DownloadRemoteAssetBundle (bundleKey, patchArr));
                if(patchArr[0] == null){
                    if(File.Exists(AssetFileManager.builtinPath + PatchAtlas.getRelativeFile(name))){
                        Debug.Log("Patch " + name + " Not Availed but using the version inside package.");
                    }else{
                        yield break;
                    }
                }
            }else{
                yield break;
            }
        }

        string path = FindFile(bundleKey);
        string fullPath;
        if (path.StartsWith("jar:file://"))
        {
            fullPath = path.Substring("jar:file://".Length).Replace("!/", "/");
        }
        else
        {
            fullPath = path;
        }
        // Makes up to three attempts and stops at the first bundle that is not null.
        for (int i = 0; i < 3; i++)
        {
            AssetBundleCreateRequest req = AssetBundle.LoadFromFileAsync(fullPath);
            yield return req;
            if (req.assetBundle != null)
            {
                ret[0] = req.assetBundle;
                break;
            }
        }
    }

    /// <summary>
    /// Refuses a name only when it is a known patch, is listed in neither table, and local mode is
    /// off; in every other case it attempts the load, up to three times.
    /// </summary>
    public static AssetBundle LoadSingleAssetBundleSync(string name, ref int retSize)
    {
        string bundleKey = name + ".unz";
        if (!versionsTable.ContainsKey (bundleKey) && !optionalsTable.ContainsKey (bundleKey) && PatchAtlas.patches.Contains (name) && !GameConfig.LocalMode) {
            return null;
        }

        string path = FindFile(bundleKey);
        string fullPath;
        if (path.StartsWith("jar:file://"))
        {
            fullPath = path.Substring("jar:file://".Length).Replace("!/", "/");
        }
        else
        {
            fullPath = path;
        }
        for (int i = 0; i < 3; i++)
        {
            AssetBundle b = AssetBundle.LoadFromFile(fullPath);
                
            
            if (b!=null)
            {
                return b;
            }
        }
        return null;
    }

    /// <summary>
    /// Maps optional bundle keys to strings, and is kept in optionals.txt in the download cache.
    /// </summary>
    public static Hashtable optionalsTable = new Hashtable();
    /// <summary>
    /// Reads a count followed by that many key/value string pairs; Hashtable.Add throws on a
    /// repeated key, and a missing file leaves the table empty.
    /// </summary>
    public static IEnumerator loadOptionalConf()
    {
        optionalsTable.Clear();
        string path = AssetFileManager.downloadPath + "optionals.txt";
        if (!File.Exists(path))
        {
            yield break;
        }
        byte[] data = File.ReadAllBytes(path);
        MyBinaryReader reader = new MyBinaryReader(new MemoryStream(data));
        int n = reader.readInt();
        for (int i = 0; i < n; ++i)
        {
            string k = reader.readUTF();
            string v = reader.readUTF();
            optionalsTable.Add(k, v);
        }
    }

    /// <summary>
    /// Writes the table in the layout loadOptionalConf reads, count first, and replaces any
    /// existing file.
    /// </summary>
    public static void saveOptionalConf(){
        string path = AssetFileManager.downloadPath + "optionals.txt";
        MemoryStream memSt = new MemoryStream();
        MyBinaryWriter writer = new MyBinaryWriter(memSt);
        writer.WriteInt(optionalsTable.Count);
        foreach (string k in optionalsTable.Keys)
        {
            string v = optionalsTable[k] as string;
            writer.WriteUTF(k);
            writer.WriteUTF(v);
        }
        writer.Flush();
        File.WriteAllBytes (path, memSt.ToArray());
    }
}
