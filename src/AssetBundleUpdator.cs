/*
 * Keeps the locally downloaded asset files in step with a remote update server. CheckUpdate asks
 * the server for its latest update time. If that time differs from the stored one, it sends either
 * an MD5 of versions.xml or the whole local file-to-MD5 table, then parses the returned list of
 * operations into parallel static arrays. DoDownload then walks that list, fetching, verifying,
 * decompressing and saving each file before recording its MD5 in AssetFileManager.versionsTable
 * and writing versions.xml. DownloadRemoteAssetBundle fetches single files on demand, outside that
 * list. Progress is reported only through shared static fields such as updateStatus and
 * updateErrorMessage, so CheckUpdate must finish before DoDownload runs.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using System.IO;
using System.Security.Cryptography;
using System;
using System.Collections.Generic;

public class AssetBundleUpdator
{
    /// <summary>
    /// Set to 0 while a step runs, 1 when it completes, and a negative code from -2 to -5 on the
    /// failures below; it is -1 only before the first check.
    /// </summary>
    public static int updateStatus = -1;

    /// <summary>
    /// Base URLs taken from the server replies; every file URL is built as base + project name +
    /// "/" + model + "/" + file, with no separator added after the base.
    /// </summary>
    public static string downloadURL = null;
    public static string altDownloadURL = null;
    public static string downloadProjectName = null;
    public static string downloadModel = null;
    /// <summary>
    /// Copied into AssetFileManager.storeUpdateTime only when every operation has succeeded or the
    /// list is empty, so an interrupted update is found again by the next check.
    /// </summary>
    public static string serverUpdateTime = null;

    /// <summary>
    /// Parallel arrays with one slot per update operation, in server order; index i holds the
    /// operation kind, local path, MD5 recorded after saving, URL suffix, size, and the MD5 the raw
    /// downloaded bytes must match.
    /// </summary>
    private static string[] ops = null;
    private static string[] opPaths = null;
    private static string[] opMd5s = null;
    private static string[] opUrls = null;
    private static int[] opSizes = null;
    private static string[] opFileMd5s = null;

    /// <summary>
    /// Sum of opSizes and the running total of downloaded bytes, read by the getters for progress.
    /// </summary>
    private static int updateTotalSize = 0;
    private static int updateFinishSize = 0;

    public static string updateErrorMessage;

    /// <summary>
    /// Three index-aligned lists read from and written to the pending_changes file; they stay
    /// aligned because entries are always read in triples.
    /// </summary>
    private static ArrayList pendingChanges = new ArrayList();
    private static ArrayList pendingChangeFiles = new ArrayList();
    private static ArrayList pendingChangeDatas = new ArrayList();
    private static int totalChanges = 0;

    /// <summary>
    /// Counts on-demand downloads whose MD5 is recorded in memory but not yet written to
    /// versions.xml.
    /// </summary>
    private static int versionChangeCount = 0;

    /// <summary>
    /// The output is the "BIND" magic, an entry count, then key/value UTF pairs. The count is the
    /// table size plus 2 because store_update_time and last_client_version are appended after the
    /// table entries. For example, a table of 3 files writes a count of 5 followed by 5 pairs.
    /// </summary>
    protected static byte[] GetVersionsData()
    {
        MemoryStream ms = new MemoryStream(300000);
        MyBinaryWriter bw = new MyBinaryWriter(ms);
        bw.Write('B');
        bw.Write('I');
        bw.Write('N');
        bw.Write('D');
        bw.WriteInt(AssetFileManager.versionsTable.Count + 2);
        foreach (string key in AssetFileManager.versionsTable.Keys)
        {
            bw.WriteUTF(key);
            bw.WriteUTF((string)AssetFileManager.versionsTable[key]);
        }
        bw.WriteUTF("store_update_time");
        bw.WriteUTF(AssetFileManager.storeUpdateTime);
        bw.WriteUTF("last_client_version");
        bw.WriteUTF(GameConfig.clientVersion);
        bw.Close();

        return ms.ToArray();
    }

    /// <summary>
    /// Blocks the caller until the file is written; DoDownload2 calls it after every saved file, so
    /// the table on disk matches the files finished so far.
    /// </summary>
    public static void SaveVersions()
    {
        string filePath = AssetFileManager.downloadPath + "versions.xml";
        File.WriteAllBytes(filePath, GetVersionsData());
    }

    /// <summary>
    /// Writes the same bytes as SaveVersions, but through AsyncUtil on a coroutine; the result flag
    /// is never inspected.
    /// </summary>
    protected static IEnumerator SaveVersionsAsync()
    {
        string filePath = AssetFileManager.downloadPath + "versions.xml";
        byte[] data = GetVersionsData();
        bool[] result = new bool[1];
        yield return GameMain.instance.StartCoroutine(AsyncUtil.SaveFileAsync(filePath, data, result));
    }

    /// <summary>
    /// The lists are cleared first, so a missing pending_changes file leaves them empty rather than
    /// holding older entries. The format is an int count followed by that many triples of UTF
    /// strings, matching SavePendingChanges.
    /// </summary>
    protected static void LoadPendingChanges()
    {
        pendingChanges.Clear();
        pendingChangeFiles.Clear();
        pendingChangeDatas.Clear();
        byte[] buf = AssetFileManager.LoadDownloadFile("pending_changes");
        if (buf == null)
        {
            return;
        }
        MyBinaryReader br = new MyBinaryReader(new MemoryStream(buf));
        int count = br.readInt();
        for (int i = 0; i < count; i++)
        {
            pendingChanges.Add(br.readUTF());
            pendingChangeFiles.Add(br.readUTF());
            pendingChangeDatas.Add(br.readUTF());
        }
        br.Close();
    }

    /// <summary>
    /// Writes the triples in list order and indexes all three lists by pendingChanges.Count.
    /// </summary>
    protected static void SavePendingChanges()
    {
        MemoryStream ms = new MemoryStream(30000);
        MyBinaryWriter bw = new MyBinaryWriter(ms);
        bw.WriteInt(pendingChanges.Count);
        for (int i = 0; i < pendingChanges.Count; i++)
        {
            bw.WriteUTF((string)pendingChanges[i]);
            bw.WriteUTF((string)pendingChangeFiles[i]);
            bw.WriteUTF((string)pendingChangeDatas[i]);
        }
        bw.Close();
        File.WriteAllBytes(AssetFileManager.downloadPath + "pending_changes", ms.ToArray());
    }

    /// <summary>
    /// Names with an on-demand download in progress; a second request for the same name waits here
    /// instead of downloading it again.
    /// </summary>
    private static HashSet<string> downloadingAssetBundles = new HashSet<string>();

    /// <summary>
    /// Fetches one file by name from downloadURL, falling back to altDownloadURL, then saves it
    /// (unwrapping LZMA if present) and records its MD5. It sets output[0] to the name on success.
    /// On failure output[0] is left as it was, so callers detect failure by the slot being
    /// unchanged.
    /// </summary>
    public static IEnumerator DownloadRemoteAssetBundle(string name, object[] output)
    {

        // A waiting caller polls every 0.2 s until the first download ends. It then reports
        // success only if the file exists on disk, and never retries itself.
        if (downloadingAssetBundles.Contains(name))
        {
            // already downloading
            do
            {
                yield return new WaitForSeconds(0.2f);
            } while (downloadingAssetBundles.Contains(name));
            if (File.Exists(AssetFileManager.downloadPath + name))
            {
                output[0] = name;
            }
            yield break;
        }
        else
        {
            // Rejects names that resolve outside the download folder, such as "../x", before the
            // name is added to the set.
            if (!IsInsideDownloadPath(name))
            {
                SLog.info("download fail: " + name);
                yield break;
            }
            // Every later exit path removes the name again; if one did not, later callers for that
            // name would poll forever.
            downloadingAssetBundles.Add(name);
            string url = downloadURL + downloadProjectName + "/" + downloadModel + "/" + name;
            SLog.info("Try download " + url);
            byte[] data = null;
            using (UnityWebRequest downReq = UnityWebRequest.Get(url))
            {
                yield return downReq.SendWebRequest();
                if (downReq.isDone && downReq.downloadHandler.isDone && string.IsNullOrEmpty(downReq.error))
                {
                    data = downReq.downloadHandler.data;
                }
                else
                {
                    // Any failure of the primary request, including an HTTP error, gets exactly
                    // one attempt on the alternate base.
                    url = altDownloadURL + downloadProjectName + "/" + downloadModel + "/" + name;
                    using (UnityWebRequest downReq2 = UnityWebRequest.Get(url))
                    {
                        yield return downReq2.SendWebRequest();
                        if (downReq2.isDone && downReq2.downloadHandler.isDone && string.IsNullOrEmpty(downReq2.error))
                        {
                            data = downReq2.downloadHandler.data;
                        }
                        else
                        {
                            SLog.info("download fail: " + url);
                            downloadingAssetBundles.Remove(name);
                            yield break;
                        }
                    }
                }
            }
            if (data != null)
            {
                bool[] saveResult = new bool[1];
                yield return GameMain.instance.StartCoroutine(doFileUpdateAsync(name, data, saveResult));
                if (!saveResult[0])
                {
                    SLog.info("save fail: " + url);
                    downloadingAssetBundles.Remove(name);
                    yield break;
                }
                // For .dat files the recorded MD5 is of the bytes as received. Other files are
                // hashed after saving, that is after any decompression, so the two differ whenever
                // the data was LZMA-wrapped.
                if(name.EndsWith(".dat"))
                {
                    AssetFileManager.versionsTable[name] = SimpleMD5.md5(data);
                }
                else
                {
                    string[] md5tmp = new string[1];
                    yield return GameMain.instance.StartCoroutine(AsyncUtil.MD5FileAsync(AssetFileManager.downloadPath + name, md5tmp));
                    string md5 = md5tmp[0];
                    // Falls back to a synchronous hash when the async helper leaves no result.
                    if(md5 == null)
                    {
                        md5 = Util.md5file(AssetFileManager.downloadPath + name);
                    }
                    AssetFileManager.versionsTable[name] = md5;
                }
                // The 50th unsaved change saves versions.xml at once and resets the counter.
                // Changes 1 to 49 each start a CheckSaveVersions timer; the first timer to fire
                // after 10 s saves them all and zeroes the counter, so later timers find 0 and do
                // nothing.
                versionChangeCount++;
                if (versionChangeCount >= 50)
                {
                    versionChangeCount = 0;
                    yield return GameMain.instance.StartCoroutine(SaveVersionsAsync());
                }
                else
                {
                    GameMain.instance.StartCoroutine(CheckSaveVersions());
                }
                output[0] = name;
                downloadingAssetBundles.Remove(name);
                SLog.info("Download ok: " + AssetFileManager.downloadPath + name);
            }
        }
    }

    /// <summary>
    /// Resolves the download folder and folder + path to absolute paths and requires the second to
    /// start with the first plus a trailing separator. The separator stops a sibling folder such as
    /// "dl2" from matching base "dl". An empty downloadPath stands for the current directory. The
    /// comparison is ordinal, and any exception from GetFullPath counts as outside.
    /// </summary>
    private static bool IsInsideDownloadPath(string path)
    {
        try
        {
            string baseDir = AssetFileManager.downloadPath ?? "";
            string basePath = Path.GetFullPath(baseDir.Length == 0 ? "." : baseDir);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) && !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(baseDir + path);
            return fullPath.StartsWith(basePath, StringComparison.Ordinal);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The counter is checked after the wait, so if a batch save happened in the meantime there is
    /// nothing left to do.
    /// </summary>
    private static IEnumerator CheckSaveVersions()
    {
        yield return new WaitForSeconds(10f);
        if (versionChangeCount > 0)
        {
            versionChangeCount = 0;
            yield return GameMain.instance.StartCoroutine(SaveVersionsAsync());
        }
    }

    // 检查升级
    public static void StartCheckUpdate(string url, string projectName, string model)
    {
        // Fire-and-forget; callers follow progress only through updateStatus and
        // updateErrorMessage.
        GameMain.instance.StartCoroutine(CheckUpdate(url, projectName, model));
    }

    /// <summary>
    /// Resets all update state, then asks for "downloadURL\naltDownloadURL\nupdateTime". If that
    /// time equals the stored one, or SupportUpdate is configured as "false", it ends with status 1
    /// and no operations. Otherwise it gets the operation list, fills the op arrays and sizes, and
    /// sets status 1.
    /// </summary>
    public static IEnumerator CheckUpdate(string url, string projectName, string model)
    {
        // Preset so that failure paths which set no message of their own still carry one.
        updateErrorMessage = GameConfig.getScriptText("UPDATE_FAIL");

        downloadProjectName = projectName;
        downloadModel = model;
        updateStatus = 0;

        downloadURL = null;
        altDownloadURL = null;
        serverUpdateTime = null;

        ops = null;
        opPaths = null;
        opMd5s = null;
        opUrls = null;
        opSizes = null;
        opFileMd5s = null;

        updateTotalSize = 0;

        updateFinishSize = 0;

        pendingChanges.Clear();
        pendingChangeFiles.Clear();
        pendingChangeDatas.Clear();
        totalChanges = 0;

        versionChangeCount = 0;

        downloadingAssetBundles.Clear();

        // Runs after the clear, so the lists hold only what is on disk.
        LoadPendingChanges();

        string glutUrl = url + "/latestupdatetime?apiversion=2&project=" + UnityWebRequest.EscapeURL(projectName) + "&model=" + UnityWebRequest.EscapeURL(model);
        SLog.info("glutUrl=" + glutUrl);
        string retTxt = null;
        using (UnityWebRequest glutreq = UnityWebRequest.Get(glutUrl))
        {
            yield return glutreq.SendWebRequest();
            if (glutreq.isDone && glutreq.downloadHandler.isDone && string.IsNullOrEmpty(glutreq.error))
            {
                retTxt = glutreq.downloadHandler.text;
            }
            else
            {
                // A transport or HTTP error gives -2, an unfinished request gives -3, and any
                // other failure gives -4.
                if (!string.IsNullOrEmpty(glutreq.error))
                {
                    updateStatus = -2;
                    SLog.error("Get server update time failed: " + glutreq.error + " " + updateStatus);
                    updateErrorMessage = GameConfig.getScriptText("UPDATE_TIME_CHECK_ERROR") + glutreq.error + " / " + url;
                    yield break;
                }
                else if (!glutreq.isDone)
                {
                    updateStatus = -3;
                    SLog.error("Get server update time failed: unknown error " + updateStatus);
                    updateErrorMessage = GameConfig.getScriptText("UPDATE_TIME_CHECK_ERROR") + GameConfig.getScriptText("CONNECT_TIMEOUT") + "/" + url;
                    yield break;
                }
                else
                {
                    updateStatus = -4;
                    SLog.error("Get server update: unknown error " + updateStatus);
                    updateErrorMessage = GameConfig.getScriptText("UPDATE_TIME_CHECK_ERROR") + GameConfig.getScriptText("CONNECT_TIMEOUT") + "/" + url;
                    yield break;
                }
            }
        }
        if (retTxt != null)
        {
            SLog.info("retTxt=" + retTxt);
            // The reply is split at its first two newlines; for example "a\nb\n123" gives
            // downloadURL "a", altDownloadURL "b" and serverUpdateTime "123".
            int idx1 = retTxt.IndexOf('\n');
            int idx2 = retTxt.IndexOf('\n', idx1 + 1);
            downloadURL = retTxt.Substring(0, idx1);
            altDownloadURL = retTxt.Substring(idx1 + 1, idx2 - idx1 - 1);
            serverUpdateTime = retTxt.Substring(idx2 + 1);
            // Equal times mean nothing changed since the last completed update; ops stays null, so
            // getUpdateCount returns 0.
            if (serverUpdateTime == AssetFileManager.storeUpdateTime)
            {
                SLog.info("Server not changed");
                ops = null;
                updateStatus = 1;
                yield break;
            }
            if("false" == GameConfig.getConfig("SupportUpdate"))
            {
                updateStatus = 1;
                yield break;
            }
            // The short query runs only when no update has completed yet (storeUpdateTime empty)
            // and a versions file exists. It sends just the file's MD5; if it fails, the failure
            // is logged and the full compare below runs instead.
            byte[] updateData = null;
            // 1. simple version compare
            if (AssetFileManager.storeUpdateTime == "" && AssetFileManager.IsVersionExists())
            {
                SLog.info("Begin simple version compare");
                byte[] versionData = AssetFileManager.LoadFileSync("versions.xml");
                if (versionData != null)
                {
                    string vmd5 = Util.md5(versionData);
                    string vcUrl = url + "/versioncompare_s?apiversion=2&project=" + UnityWebRequest.EscapeURL(projectName) + "&model=" + UnityWebRequest.EscapeURL(model);
                    vcUrl += "&version=" + UnityWebRequest.EscapeURL(vmd5);

                    SLog.info("cmpUrl=" + vcUrl);
                    using (UnityWebRequest vcreq = UnityWebRequest.Get(vcUrl))
                    {
                        yield return vcreq.SendWebRequest();
                        if (vcreq.isDone && vcreq.downloadHandler.isDone && string.IsNullOrEmpty(vcreq.error))
                        {
                            updateData = vcreq.downloadHandler.data;
                        }
                        else
                        {
                            SLog.info("Simple version compare failed vcreq.error=" + vcreq.error);
                        }
                    }
                }
            }

            // 2. normal version compare
            if (updateData == null)
            {
                // collect local version information
                MemoryStream ms = new MemoryStream();
                // The body is an int count followed by key/MD5 UTF pairs, without the "BIND"
                // header or the two extra pairs that versions.xml carries.
                MyBinaryWriter bw = new MyBinaryWriter(ms);
                bw.WriteInt(AssetFileManager.versionsTable.Count);
                foreach (string key in AssetFileManager.versionsTable.Keys)
                {
                    string md5 = (string)AssetFileManager.versionsTable[key];
                    bw.WriteUTF(key);
                    bw.WriteUTF(md5);
                }
                bw.Flush();
                byte[] buff = ms.ToArray();

                SLog.info("Begin version compare, data length=" + buff.Length);
                string vcUrl = url + "/versioncompare?apiversion=2&project=" + UnityWebRequest.EscapeURL(projectName) + "&model=" + UnityWebRequest.EscapeURL(model);

                SLog.info("cmpUrl=" + vcUrl);
                // The raw table is posted, and the reply becomes updateData.
                using (UnityWebRequest vcreq = new UnityWebRequest(vcUrl, "Post"))
                {
                    vcreq.uploadHandler = new UploadHandlerRaw(buff);
                    vcreq.downloadHandler = new DownloadHandlerBuffer();

                    yield return vcreq.SendWebRequest();
                    if (vcreq.isDone && vcreq.downloadHandler.isDone && string.IsNullOrEmpty(vcreq.error))
                    {
                        updateData = vcreq.downloadHandler.data;
                    }
                    else
                    {
                        // An error text gives -4 and an unfinished request gives -5; in the
                        // remaining case the coroutine ends with updateStatus still 0.
                        if (!string.IsNullOrEmpty(vcreq.error))
                        {
                            updateStatus = -4;
                            SLog.error("Version compare failed: " + vcreq.error + " " + updateStatus);
                            updateErrorMessage = GameConfig.getScriptText("VERSION_COMPARE_FAIL") + vcreq.error + "/" + url;
                            yield break;
                        }
                        else if (!vcreq.isDone || !vcreq.downloadHandler.isDone)
                        {
                            updateStatus = -5;
                            SLog.error("Version compare failed: unknown error " + updateStatus);
                            updateErrorMessage = GameConfig.getScriptText("VERSION_COMPARE_FAIL") + GameConfig.getScriptText("CONNECT_TIMEOUT") + "/" + url;
                            yield break;
                        }
                        else
                        {
                            yield break;
                        }
                    }
                }
            }

            SLog.info("Version compare ok");

            // The reply is LZMA-unwrapped only when IsPIPLZ recognises it; otherwise the bytes are
            // used as they are.
            byte[] pdata = updateData;
            if (AssetFileManager.IsPIPLZ(updateData))
            {
                pdata = LZMA.Decompress(updateData);
            }

            // The reply holds two UTF base URLs (replacing those from the time query), an int
            // count, and per operation: op, path, md5, url, int size, file md5. After that come an
            // int count and that many optional name/version pairs.
            MyBinaryReader br = new MyBinaryReader(new MemoryStream(pdata));
            downloadURL = br.readUTF();
            altDownloadURL = br.readUTF();
            int count = br.readInt();
            ops = new string[count];
            opPaths = new string[count];
            opMd5s = new string[count];
            opUrls = new string[count];
            opSizes = new int[count];
            opFileMd5s = new string[count];

            for (int i = 0; i < count; i++)
            {
                ops[i] = br.readUTF();
                opPaths[i] = br.readUTF();
                opMd5s[i] = br.readUTF();
                opUrls[i] = br.readUTF();
                opSizes[i] = br.readInt();
                opFileMd5s[i] = br.readUTF();
            }

            // For example, sizes 100 and 250 give 350, the total that updateFinishSize is measured
            // against.
            updateTotalSize = 0;
            for (int i = 0; i < opSizes.Length; i++)
            {
                updateTotalSize += opSizes[i];
            }

            updateFinishSize = 0;

            updateStatus = 1;

            {
                // optionals
                int optionalNum = br.readInt();
                // Existing optional entries are overwritten and new ones added; entries missing
                // from the reply stay, and the table is saved afterwards.
                for(int i=0;i<optionalNum;i++)
                {
                    string op = br.readUTF();
                    string ver = br.readUTF();
                    if (AssetFileManager.optionalsTable.ContainsKey(op))
                    {
                        AssetFileManager.optionalsTable[op] = ver;
                    }
                    else
                    {
                        AssetFileManager.optionalsTable.Add(op, ver);
                    }
                }
                AssetFileManager.saveOptionalConf();
            }

            SLog.info(count + " update operations");
            // With no operations the update is already complete, so the server time is stored and
            // versions.xml saved without waiting for DoDownload.
            if (count == 0)
            {
                AssetFileManager.storeUpdateTime = serverUpdateTime;
                GameMain.instance.StartCoroutine(SaveVersionsAsync());
            }
        }
    }

    public static void CheckUpdateAsync(string url, string projectName, string model)
    {
        GameMain.instance.StartCoroutine(CheckUpdate(url, projectName, model));
    }

    /// <summary>
    /// Counts every operation from the last check, deletes included. It is 0 before a check, after
    /// a completed download, or when nothing changed.
    /// </summary>
    public static int getUpdateCount()
    {

        if (ops != null)
        {
            return ops.Length;
        }
        return 0;
    }

    public static int getUpdateTotalSize()
    {
        return updateTotalSize;
    }

    public static int getUpdateFinishSize()
    {
        return updateFinishSize;
    }

    private static int MAX_DOWNLOAD_REQUEST = 5;

    /// <summary>
    /// Runs the operations in order, one at a time. "delete" only removes the entry from
    /// versionsTable, and this loop does not touch the file; every other kind goes through
    /// DoDownload2. The first failed download stops the loop and keeps the arrays, along with the
    /// status and message DoDownload2 set. Only when every operation succeeds is storeUpdateTime
    /// advanced, versions.xml saved and the arrays cleared. ops must have been filled by
    /// CheckUpdate first.
    /// </summary>
    public static IEnumerator DoDownload()
    {
        updateStatus = 0;
        bool[] ret = new bool[1];
        // An empty list counts as success.
        if(ops.Length == 0)
        {
            ret[0] = true;
        }
        for (int i = 0; i < ops.Length; i++)
        {
            if (ops[i] == "delete")
            {
                AssetFileManager.versionsTable.Remove(opPaths[i]);
                SLog.info("delete " + opPaths[i] + " ok");
                ret[0] = true;
                continue;
            }
            ret[0] = false;
            // Unity runs the yielded IEnumerator as a nested coroutine and resumes here once it
            // ends, with ret[0] holding its outcome.
            yield return DoDownload2(downloadURL, i, 0, ret);
            if(!ret[0])
            {
                break;
            }
        }
        if(ret[0])
        {
            AssetFileManager.storeUpdateTime = serverUpdateTime;
            SaveVersions();
            SLog.info("download over");
            ops = null;
            opPaths = null;
            opMd5s = null;
            opUrls = null;
            opSizes = null;
            opFileMd5s = null;
            updateStatus = 1;
        }
    }

    /// <summary>
    /// Downloads operation index from downUrl and checks the MD5 of the received bytes against
    /// opFileMd5s. It then decompresses, writes the file, and records opMd5s in versionsTable. On
    /// the first attempt (tryCount 0) any failure retries once with altDownloadURL and tryCount 1.
    /// On the second attempt, or with no alternate, it sets a negative updateStatus and a message
    /// instead. ret[0] becomes true only after a complete success.
    /// </summary>
    private static IEnumerator DoDownload2(string downUrl, int index, int tryCount, bool[] ret)
    {
        // A path outside the download folder fails at once with -3, without trying the alternate
        // base.
        if (!IsInsideDownloadPath(opPaths[index]))
        {
            updateStatus = -3;
            SLog.error("download path invalid " + updateStatus + " " + opPaths[index]);
            updateErrorMessage = GameConfig.getScriptText("FILE_VERIFY_FAIL") + opPaths[index] + "," + updateStatus;
            yield break;
        }
        string requrl = downUrl + downloadProjectName + "/" + downloadModel + "/" + opUrls[index];
        using (UnityWebRequest req = UnityWebRequest.Get(requrl))
        {
            yield return req.SendWebRequest();
            if (req.isDone && req.downloadHandler.isDone && string.IsNullOrEmpty(req.error))
            {
                byte[] downData = req.downloadHandler.data;
                string md5 = Util.md5(downData);
                // The hash covers the bytes as received, before decompression.
                if (!md5.Equals(opFileMd5s[index]))
                {
                    if (tryCount == 0 && altDownloadURL!=null && altDownloadURL.Length >0)
                    {
                        yield return DoDownload2(altDownloadURL, index, 1, ret);
                        yield break;
                    }
                    else
                    {
                        updateStatus = -3;
                        SLog.error("download verify fail " + updateStatus + " " + GameConfig.getScriptText("FILE_VERIFY_FAIL") + opPaths[index] + ", MD5=" + md5 + "/" + opFileMd5s[index] + " downData.Length=" + downData.Length);
                        updateErrorMessage = GameConfig.getScriptText("FILE_VERIFY_FAIL") + opPaths[index] + "," + updateStatus + ", MD5=" + md5 + "/" + opFileMd5s[index];
                        yield break;
                    }
                }
                // Progress adds the length as downloaded, not the decompressed size.
                int oldLen = downData.Length;
                object[] loadResult = new object[1];
                yield return AsyncUtil.LZMADecompressAsync(downData, loadResult);
                downData = (byte[])loadResult[0];
                // AssetBundleManager is notified before the file on disk is replaced.
                AssetBundleManager.OnFileBeginUpdate(opPaths[index]);

                string saveFile = AssetFileManager.downloadPath + opPaths[index];
                bool saveOK = false;
                try
                {
                    // The parent folder is taken from the last '/' only; a path with none makes
                    // Substring throw, and the catch treats that as a failed save.
                    Directory.CreateDirectory(saveFile.Substring(0, saveFile.LastIndexOf('/')));
                    File.WriteAllBytes(saveFile, downData);
                    saveOK = true;
                }
                catch (Exception ex)
                {
                    Debug.LogError(ex.Message);
                }
                if(!saveOK)
                {
                    if (tryCount == 0 && altDownloadURL != null && altDownloadURL.Length > 0)
                    {
                        yield return DoDownload2(altDownloadURL, index, 1, ret);
                        yield break;
                    }
                    else
                    {
                        updateStatus = -2;
                        updateErrorMessage = string.Format(GameConfig.getScriptText("SAVE_FILE_FAIL") + "_2", opPaths[index], downData.Length);
                        SLog.error(updateErrorMessage + " " + updateStatus);
                        // Removes the entry, deletes the partial file, and changes the stored time
                        // so the next check does not end as "Server not changed".
                        onUpdateFailed(opPaths[index], saveFile);
                        yield break;
                    }
                }
                // Wait for file closed
                yield return 0;
                // One frame later the file is checked again; if it is missing, it goes through the
                // same retry-or-fail path as a failed write, but the message lacks the "_2"
                // suffix.
                if (!File.Exists(saveFile))
                {
                    if (tryCount == 0 && altDownloadURL != null && altDownloadURL.Length > 0)
                    {
                        yield return DoDownload2(altDownloadURL, index, 1, ret);
                        yield break;
                    }
                    else
                    {
                        updateStatus = -2;
                        updateErrorMessage = string.Format(GameConfig.getScriptText("SAVE_FILE_FAIL"), opPaths[index], downData.Length);
                        SLog.error(updateErrorMessage + " " + updateStatus);
                        onUpdateFailed(opPaths[index], saveFile);
                        yield break;
                    }
                }
                // The version is recorded and saved per file, so an interruption keeps the files
                // already finished.
                AssetFileManager.versionsTable[opPaths[index]] = opMd5s[index];
                SaveVersions();

                SLog.info("download over " + opUrls[index] + ", file=" + saveFile + ", size=" + downData.Length);

                updateFinishSize += oldLen;
                yield return AssetBundleManager.OnFileUpdated(opPaths[index]);
                ret[0] = true;
            }
            else
            {
                // When the request fails the alternate is tried; once it returns, this coroutine
                // ends either way, with ret[0] holding the retry's outcome.
                if (tryCount == 0 && altDownloadURL != null && altDownloadURL.Length > 0)
                {
                    yield return DoDownload2(altDownloadURL, index, 1, ret);
                    if (!ret[0]) yield break;
                }
                else
                {
                    updateStatus = -2;
                    SLog.error("download fail " + opUrls[index] + " " + updateStatus + " errMsg");
                    updateErrorMessage = GameConfig.getScriptText("DOWNLOAD_FILE_FAIL") + opUrls[index];
                    yield break;
                }
            }
        }
    }

    public static void DoDownloadAsync()
    {
        GameMain.instance.StartCoroutine(DoDownload());
    }

    /// <summary>
    /// Applies nothing itself: it sets status 0, waits one frame, then sets 1.
    /// </summary>
    public static IEnumerator DoApplyChanges()
    {
        updateStatus = 0;
        yield return 0;
        updateStatus = 1;
    }
    /// <summary>
    /// Removes the failed file from versionsTable and replaces storeUpdateTime with a fixed string.
    /// That makes the next CheckUpdate's comparison fail unless the server reports that same
    /// string, and the stored time is no longer empty, so the short compare is skipped. It then
    /// saves versions.xml, deletes the data file and rewrites pending_changes from the in-memory
    /// lists.
    /// </summary>
    protected static void onUpdateFailed(string file, string dataFile)
    {
        AssetFileManager.versionsTable.Remove(file);
        AssetFileManager.storeUpdateTime = "0123456789";
        SaveVersions();
        File.Delete(dataFile);
        SavePendingChanges();
    }

    public static void DoApplyChangesAsync()
    {
        GameMain.instance.StartCoroutine(DoApplyChanges());
    }

    public static int getPendingChanges()
    {
        return pendingChanges.Count;
    }

    public static int getTotalChanges()
    {
        return totalChanges;
    }

    /// <summary>
    /// Plain data is written straight to the target. LZMA-wrapped data goes to path + "____tmp", is
    /// decompressed by AsyncUtil into the target, and the temp file is deleted whatever the
    /// outcome. result[0] holds the outcome of the last step that ran.
    /// </summary>
    protected static IEnumerator doFileUpdateAsync(string path, byte[] data, bool[] result)
    {
        string fullPath = AssetFileManager.downloadPath + path;
        if (!AssetFileManager.IsPIPLZ(data))
        {
            yield return GameMain.instance.StartCoroutine(AsyncUtil.SaveFileAsync(fullPath, data, result));
        }
        else
        {
            string tmpPath = fullPath + "____tmp";
            yield return GameMain.instance.StartCoroutine(AsyncUtil.SaveFileAsync(tmpPath, data, result));
            if (!result[0])
                yield break;
            yield return GameMain.instance.StartCoroutine(AsyncUtil.LZMADecompressFileAsync(tmpPath, fullPath, result));
            File.Delete(tmpPath);
        }
    }

    /// <summary>
    /// The content comes from an existing file, which is copied to the download folder without any
    /// unwrapping.
    /// </summary>
    protected static IEnumerator doFileUpdateAsync(string path, string contentFile, bool[] result)
    {
        yield return GameMain.instance.StartCoroutine(AsyncUtil.CopyFileAsync(contentFile, AssetFileManager.downloadPath + path, result));
    }

    /// <summary>
    /// If no downloaded copy exists, the bundled one is copied first; result[0] is false if there
    /// is still none. The patch output goes to a temp file that replaces the original only when
    /// patching succeeded, so a failed patch leaves the old file in place.
    /// </summary>
    protected static IEnumerator doFilePatchAsync(string path, string patchfile, bool[] result)
    {
        string unzPath = AssetFileManager.downloadPath + path;
        if (!File.Exists(unzPath))
        {
            yield return GameMain.instance.StartCoroutine(CopyInnerFileAsync(path));
        }
        if(!File.Exists(unzPath))
        {
            result[0] = false;
            yield break;
        }
        string tmppath = unzPath + "____tmp";
        yield return GameMain.instance.StartCoroutine(AsyncUtil.PatchFileAsync(unzPath, patchfile, tmppath, result));
        if (result[0])
        {
            File.Delete(unzPath);
            new FileInfo(tmppath).MoveTo(unzPath);
        }
    }

    protected static IEnumerator CopyInnerFileAsync(string path)
    {
        Debug.Log("CopyInnerFile: " + path);
        string sourceFile = AssetFileManager.FindFile(path);
        if(sourceFile.StartsWith("jar:file://"))
        {
            int idx1 = sourceFile.IndexOf("!");
            string source = sourceFile.Substring("jar:file://".Length, idx1-"jar:file://".Length);
            string entry = sourceFile.Substring(idx1 + 2);
            string dest = AssetFileManager.downloadPath + path;
            bool[] result = new bool[1];
            yield return GameMain.instance.StartCoroutine(AsyncUtil.CopyFileFromZipAsync(source, entry, dest, result));
            Debug.Log("CopyInnerFile: " + sourceFile + " to " + dest + ", result = " + result[0]);
        }
        else
        {
            string dest = AssetFileManager.downloadPath + path;
            bool[] result = new bool[1];
            yield return GameMain.instance.StartCoroutine(AsyncUtil.CopyFileAsync(sourceFile, dest, result));
            Debug.Log("CopyInnerFile: " + sourceFile + " to " + dest + ", result = " + result[0]);
        }
    }

    public static void doRequestOptionalDesc(string optUrl, string prefix)
    {
        GameMain.instance.StartCoroutine(requestOptionalDesc(optUrl, prefix, 0));
    }

    /// <summary>
    /// On the retry, optUrl_2 replaces the passed URL when it is non-empty.
    /// </summary>
    public static string optUrl_1;
    public static string optUrl_2;
    /// <summary>
    /// Fetches the optional list, unwrapping LZMA if needed, and replaces optionalsTable
    /// completely, clearing it before reading, unlike CheckUpdate, which merges. Each name is
    /// stored as prefix + name + ".unz"; for example, prefix "opt/" and "maps" give "opt/maps.unz".
    /// A failed request retries once, and a second failure sends the same event with "failed"
    /// instead of an empty string. The table is not saved here.
    /// </summary>
    public static IEnumerator requestOptionalDesc(string optUrl, string prefix, int retryCount = 0)
    {
        if(retryCount>0 && optUrl_2 != null && optUrl_2.Length>0)
        {
            optUrl = optUrl_2;
        }
        using (UnityWebRequest req = UnityWebRequest.Get(optUrl))
        {
            yield return req.SendWebRequest();
            if (req.isDone && req.downloadHandler.isDone && string.IsNullOrEmpty(req.error))
            {
                byte[] binData = req.downloadHandler.data;
                if (AssetFileManager.IsPIPLZ(binData))
                {
                    binData = LZMA.Decompress(binData);
                }
                MyBinaryReader br = new MyBinaryReader(new MemoryStream(binData));
                int optionalNum = br.readInt();
                AssetFileManager.optionalsTable.Clear();
                for (int i = 0; i < optionalNum; i++)
                {
                    string op = prefix + br.readUTF() + ".unz";
                    string ver = br.readUTF();
                    if (AssetFileManager.optionalsTable.ContainsKey(op))
                    {
                        AssetFileManager.optionalsTable[op] = ver;
                    }
                    else
                    {
                        AssetFileManager.optionalsTable.Add(op, ver);
                    }
                }
                br.Close();
                LuaScriptMgr.SendEventToLua(new object[] { Def.Event.UpdateOptionalSucceeded, "" });
            }
            else
            {
                if(retryCount == 0)
                {
                    yield return requestOptionalDesc(optUrl, prefix, 1);
                }
                else
                {
                    LuaScriptMgr.SendEventToLua(new object[] { Def.Event.UpdateOptionalSucceeded, "failed" });
                }
            }
        }
    }
}
