// The host's part: plays the Unity player that loads the game and runs the game's Lua code. Usage: Example <cache folder> [<Lua file>]
using System;
using System.IO;
using System.Threading;
using UnityEngine;

string src = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src"));
Application.dataPath = src;
Application.streamingAssetsPath = src + "/StreamingAssets";
Application.persistentDataPath = Directory.CreateDirectory(args[0]).FullName;

new GameObject("GameMain").AddComponent<GameMain>();
Run();
if (args.Length > 1)
{
    KeraLua.Lua lua = KeraLua.Lua.FromIntPtr(LuaScriptMgr.Instance.L);
    if (lua.DoFile(args[1]))
    {
        Console.WriteLine(lua.ToString(-1, false));
    }
    lua.SetTop(0);
    Run();
}
Console.WriteLine("updateStatus=" + AssetBundleUpdator.updateStatus + (AssetBundleUpdator.updateStatus < 0 ? " " + AssetBundleUpdator.updateErrorMessage : ""));

static void Run()
{
    while (MonoBehaviour.Step())
    {
        Thread.Sleep(1);
    }
}
