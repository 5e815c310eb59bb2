/*
 * Plays the Unity player for the tests. Each player gets fresh package and cache folders in a temp
 * directory, a copy of the game's config pointed at a chosen update URL, and a GameMain whose
 * frames Run steps until none remain. Application paths, the console writer and the updater's
 * fields are static, so tests in the assembly run one at a time. Server pairs UpdateServer on a
 * free loopback port with a release folder laid out as the project and model the tests ask for.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Plays the Unity player's part for the tests: its folders, its start and its frames.
static class Play
{
    public static readonly string Src = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src"));
    /// <summary>
    /// OnEvent appends each call's arguments, joined by commas, to the Lua table events. Tests read
    /// it back by concatenating it with '|'. The trailing return '' gives Lua() a string to return.
    /// </summary>
    public const string Events = "events = {} function OnEvent(...) events[#events + 1] = table.concat({...}, ',') end return ''";
    public static string Package { get { return Application.streamingAssetsPath; } }
    public static string Cache { get { return Application.persistentDataPath; } }
    public static StringWriter Log;

    /// <summary>
    /// Binding to port 0 lets the system choose an unused loopback port, which is released again
    /// for the caller.
    /// </summary>
    public static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string DeadUrl() { return "http://127.0.0.1:" + FreePort(); }

    // New package and cache folders; the package has the game's config with UpdateURL set to url.
    public static void NewPlayer(string url)
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        Application.dataPath = Src;
        Application.streamingAssetsPath = Directory.CreateDirectory(dir + "/package").FullName;
        Application.persistentDataPath = Directory.CreateDirectory(dir + "/cache").FullName;
        // The pattern stops at the line end, so only the UpdateURL line is replaced.
        File.WriteAllText(Package + "/config.txt", Regex.Replace(File.ReadAllText(Src + "/StreamingAssets/config.txt"), "UpdateURL=.*", "UpdateURL=" + url));
        File.Copy(Src + "/StreamingAssets/scripttext.txt", Package + "/scripttext.txt");
        Console.SetOut(Log = new StringWriter());
    }

    public static void StartGame()
    {
        new GameObject("GameMain").AddComponent<GameMain>();
        Run();
    }

    // A started game whose update check found no server.
    public static void Boot()
    {
        NewPlayer(DeadUrl());
        StartGame();
        ResourceManager.ClearCache();
    }

    // A started game, and a server whose release has two files and one optional file.
    public static Server Release()
    {
        // The game boots against a dead URL, not this server, so a test sees nothing downloaded
        // until it calls Check with server.Url.
        Server server = new Server();
        server.Put("a.unz", "first");
        server.Put("sub/b.unz", new string('b', 5000));
        server.Put("optional/c.unz", "optional");
        Boot();
        return server;
    }

    public static void Check(Server server)
    {
        AssetBundleUpdator.CheckUpdateAsync(server.Url, "game", "android");
        Run();
    }

    /// <summary>
    /// Steps frames while MonoBehaviour.Step returns true, sleeping 1 ms between frames.
    /// </summary>
    public static void Run()
    {
        while (MonoBehaviour.Step()) Thread.Sleep(1);
    }

    public static void Run(IEnumerator routine)
    {
        // Needs a started game, since the routine runs on GameMain.instance.
        GameMain.instance.StartCoroutine(routine);
        Run();
    }

    public static string Lua(string code)
    {
        KeraLua.Lua lua = KeraLua.Lua.FromIntPtr(LuaScriptMgr.Instance.L);
        // DoString returns true on failure, and the error left on the stack then becomes the
        // assert message. The stack is cleared after the result is read.
        Assert.False(lua.DoString(code), lua.ToString(-1, false));
        string result = lua.ToString(-1, false);
        lua.SetTop(0);
        return result;
    }

    public static byte[] Bytes(string s) { return Encoding.UTF8.GetBytes(s); }

    public static void Put(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
    }

    /// <summary>
    /// Bundles go into the cache as plain files, not PIPLZ-packed.
    /// </summary>
    public static void Bundle(string name, UnityEngine.Object asset) { Put(Cache + "/" + name + ".unz", AssetBundle.Build(asset)); }
}

// The update server stand-in on a free port, with a release folder of its own.
sealed class Server : IDisposable
{
    public readonly string Url;
    public readonly string Release;
    readonly HttpListener listener;

    public Server()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        int port = Play.FreePort();
        // UpdateServer finds a release at folder/project/model, and the tests always ask for game
        // and android.
        Release = root + "/game/android/";
        listener = UpdateServer.Start(port, root);
        Url = "http://127.0.0.1:" + port;
    }

    public byte[] Put(string path, string text) { return Put(path, Play.Bytes(text)); }

    public byte[] Put(string path, byte[] data)
    {
        Play.Put(Release + path, data);
        return data;
    }

    public void Dispose() { listener.Close(); }
}
