using System.Collections;
using UnityEngine;
using LuaInterface;

/// <summary>
/// The game's start: loads the path info, versions and optional files, makes the Lua state, then
/// checks the update server and downloads what changed.
/// </summary>
public class GameMain : MonoBehaviour
{
    public static GameMain instance;

    private LuaScriptMgr luaMgr;

    void Awake()
    {
        instance = this;
    }

    IEnumerator Start()
    {
        AssetFileManager.InitPathInfo();
        yield return StartCoroutine(AssetFileManager.LoadVersions());
        yield return StartCoroutine(AssetFileManager.loadOptionalConf());

        luaMgr = new LuaScriptMgr();
        AssetBundleUpdatorWrap.Register(luaMgr.L);

        yield return StartCoroutine(AssetBundleUpdator.CheckUpdate(GameConfig.getConfig("UpdateURL"), GameConfig.getConfig("ProjectName"), GameConfig.Platform));
        if (AssetBundleUpdator.updateStatus == 1 && AssetBundleUpdator.getUpdateCount() > 0)
        {
            yield return StartCoroutine(AssetBundleUpdator.DoDownload());
        }
    }
}
