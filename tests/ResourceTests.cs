/*
 * Checks how files, Lua scripts, bundles, sprites and layers are found and loaded. The order is
 * cache before package before APK, and PIPLZ-packed files are read back unpacked. Bundles are
 * gated by the versions table, and a hot patch is fetched from the update server. Prefabs are
 * placed under a parent, and sprites are replaced throughout a hierarchy. Apk writes a one-entry
 * zip beside the cache folder and returns its path, which the tests use as the package or data
 * path.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Xunit;

public class ResourceTests
{
    /// <summary>
    /// Passes null through, so a missing file stays null.
    /// </summary>
    static string Text(byte[] data) { return data == null ? null : Encoding.UTF8.GetString(data); }

    static string Apk(string entry, byte[] data)
    {
        string apk = Path.GetDirectoryName(Play.Cache) + "/game.apk";
        // Create mode makes a new archive, so this runs at most once per player folder.
        using (ZipArchive zip = ZipFile.Open(apk, ZipArchiveMode.Create))
        using (Stream s = zip.CreateEntry(entry).Open())
        {
            s.Write(data);
        }
        return apk;
    }

    [Fact]
    public void Files_are_found_in_the_cache_before_the_package_or_the_apk_and_read_unpacked()
    {
        Play.Boot();
        Assert.Equal(GameConfig.GetLuaPath(), AssetFileManager.luaPath);
        // The package copy is PIPLZ-packed, yet LoadFileSync gives back the unpacked text.
        File.WriteAllBytes(Play.Package + "/f.txt", UpdateServer.Piplz(Play.Bytes("package")));
        Assert.Equal(Play.Package + "/f.txt", AssetFileManager.FindFile("f.txt"));
        Assert.Equal("package", Text(AssetFileManager.LoadFileSync("f.txt")));
        // A plain cache file with the same name now wins over the package one.
        File.WriteAllText(Play.Cache + "/f.txt", "cache");
        Assert.Equal(Play.Cache + "/f.txt", AssetFileManager.FindFile("f.txt"));
        Assert.Null(AssetFileManager.LoadDownloadFile("none"));
        // Once a luascripts.unz exists in the cache, even an empty one, InitPathInfo moves luaPath
        // there.
        Play.Put(Play.Cache + "/Lua/luascripts.unz", new byte[0]);
        AssetFileManager.InitPathInfo();
        Assert.Equal(Play.Cache + "/Lua/luascripts.unz", AssetFileManager.luaPath);

        byte[] packed = UpdateServer.Piplz(Play.Bytes("in apk"));
        Application.streamingAssetsPath = "jar:file://" + Apk("assets/q.txt", packed) + "!/assets";
        AssetFileManager.InitPathInfo();
        Assert.True(AssetFileManager.IsFileExists("q.txt"));
        Assert.False(AssetFileManager.IsFileExists("none"));
        // The length reported is the stored, packed size, not the unpacked one.
        Assert.Equal(packed.Length, AssetFileManager.GetFileLength(AssetFileManager.FindFile("q.txt")));
        Assert.Equal("in apk", Text(AssetFileManager.LoadFileSync("q.txt")));
        AssetFileManager.LoadFileRequest req = new AssetFileManager.LoadFileRequest("q.txt");
        // The async load gives the same unpacked text through its request object.
        Play.Run(AssetFileManager.LoadFileAsync(req));
        Assert.Equal("in apk", Text(req.data));
    }

    [Fact]
    public void Optional_list_saved_is_loaded_back()
    {
        Play.Boot();
        AssetFileManager.optionalsTable["optional/c.unz"] = "m1";
        AssetFileManager.saveOptionalConf();
        AssetFileManager.optionalsTable.Clear();
        Play.Run(AssetFileManager.loadOptionalConf());
        Assert.Equal("m1", AssetFileManager.optionalsTable["optional/c.unz"]);
    }

    [Fact]
    public void Bundles_load_from_the_versions_table_and_a_hot_patch_comes_from_the_server()
    {
        using Server server = Play.Release();
        // Put returns the bytes it wrote, and these are kept to copy the same bundle into the
        // cache below.
        byte[] patch = server.Put("patchatlas.unz", AssetBundle.Build(new SpriteAtlas { name = "patchatlas" }));
        Play.Bundle("ui/main", new Material { name = "main" });
        // ui/main is listed in the versions table. patchatlas, below, is not, and its sync load
        // gives null even with the file in the cache.
        AssetFileManager.versionsTable["ui/main.unz"] = "m";
        object[] ret = new object[1];
        Play.Run(AssetFileManager.LoadSingleAssetBundle("ui/main", ret));
        Assert.NotNull(((AssetBundle)ret[0]).LoadAsset("main"));
        int size = 0;
        Assert.NotNull(AssetFileManager.LoadSingleAssetBundleSync("ui/main", ref size));
        Play.Put(Play.Cache + "/patchatlas.unz", patch);
        Assert.Null(AssetFileManager.LoadSingleAssetBundleSync("patchatlas", ref size));

        // The cache copy is deleted and a check is run against the server. Setting NeedHotPatch
        // then makes the async load fetch patchatlas from the release. The flag is static, so
        // finally clears it for later tests.
        File.Delete(Play.Cache + "/patchatlas.unz");
        Play.Check(server);
        GameConfig.NeedHotPatch = true;
        ret[0] = null;
        try
        {
            Play.Run(AssetFileManager.LoadSingleAssetBundle("patchatlas", ret));
        }
        finally
        {
            GameConfig.NeedHotPatch = false;
        }
        Assert.Equal("patchatlas", ((AssetBundle)ret[0]).LoadAsset("patchatlas").name);
    }

    [Fact]
    public void App_and_cache_files_are_read_and_Lua_files_found()
    {
        Play.Boot();
        // The same relative path exists in cache and package. FindResource gives the cache copy
        // until it is removed, then the package copy.
        ResourceManager.SaveFileToCachePath("d/f.txt", Play.Bytes("cache"));
        Play.Put(Play.Package + "/d/f.txt", Play.Bytes("app"));
        Assert.Equal("cache", Text(ResourceManager.ReadFileFromCachePath("d/f.txt")));
        Assert.Equal("app", Text(ResourceManager.ReadFileFromApp("d/f.txt")));
        Assert.Equal("cache", Text(ResourceManager.FindResource("d/f.txt")));
        ResourceManager.RemoveFileFromCachePath("d/f.txt");
        Assert.Null(ResourceManager.ReadFileFromCachePath("d/f.txt"));
        Assert.Equal("app", Text(ResourceManager.FindResource("d/f.txt")));

        // LuaScripts holds the packed scripts and Lua the plain ones. LocalMode switches
        // LoadLuaFileContent to the plain ones, and a script found in neither folder throws.
        Play.Put(Play.Package + "/LuaScripts/m.lua", UpdateServer.Piplz(Play.Bytes("packed")));
        Play.Put(Play.Package + "/Lua/m.lua", Play.Bytes("local"));
        Assert.Equal("packed", Text(ResourceManager.LoadLuaFileContent("m.lua")));
        GameConfig.LocalMode = true;
        try
        {
            Assert.Equal("local", Text(ResourceManager.LoadLuaFileContent("m.lua")));
        }
        finally
        {
            GameConfig.LocalMode = false;
        }
        Assert.StartsWith("Not find lua :", Assert.Throws<Exception>(() => ResourceManager.LoadLuaFileContent("none.lua")).Message);

        // On Android, ReadFileFromApp reads the zip at dataPath under its assets/ prefix, and a
        // missing entry gives null. finally restores the static platform and dataPath.
        Application.dataPath = Apk("assets/d/g.txt", Play.Bytes("apk"));
        Application.platform = RuntimePlatform.Android;
        try
        {
            Assert.Equal("apk", Text(ResourceManager.ReadFileFromApp("d/g.txt")));
            Assert.Null(ResourceManager.ReadFileFromApp("d/none.txt"));
        }
        finally
        {
            Application.platform = RuntimePlatform.LinuxPlayer;
            Application.dataPath = Play.Src;
        }
    }

    [Fact]
    public void Assets_load_from_bundles_and_prefabs_are_placed()
    {
        Play.Boot();
        GameObject hero = new GameObject("Hero");
        hero.transform.localScale = new Vector3(2, 2, 2);
        Play.Bundle("prefab/hero", hero);
        Play.Bundle("mat/red", new Material { name = "Red" });
        GameObject shaders = new GameObject("CustomShaderList");
        shaders.AddComponent<ShaderList>().shaders = new[] { new Shader { name = "Custom/Glow" } };
        Play.Bundle("customshaderlist", shaders);
        Play.Bundle("atlas/items", new SpriteAtlas(new Sprite { name = "sword" }) { name = "items" });

        // Paths are matched to lowercase bundle names, and Load and LoadGO return the bundled
        // object itself, not a copy.
        Assert.Same(hero, ResourceManager.Load("Prefab/Hero"));
        Assert.Same(hero, ResourceManager.LoadGO("Prefab/Hero"));
        // With the third argument true, a missing bundle gives null; once the bundle exists, the
        // same call loads it.
        Assert.Null(ResourceManager.LoadGO("Prefab/None", false, true));
        Play.Bundle("prefab/none", new GameObject("None"));
        Assert.Equal("None", ResourceManager.LoadGO("Prefab/None", false, true).name);
        // getPrefab finds Hero by its bare name and returns an instance of it.
        Assert.Equal("Hero(Clone)", ResourceManager.getPrefab("Hero").name);
        GameObject parent = new GameObject("parent");
        GameObject placed = ResourceManager.getPrefab("Prefab/Hero", parent);
        Assert.Same(parent.transform, placed.transform.parent);
        // Placed under a parent, the instance has unit scale and zero position, although the
        // source has scale 2.
        Assert.Equal(Vector3.one, placed.transform.localScale);
        Assert.Equal(Vector3.zero, placed.transform.localPosition);
        Assert.Equal("Red", ResourceManager.loadMaterial("Mat/Red").name);
        // Custom shaders come from the ShaderList component in the customshaderlist bundle, and an
        // unknown name gives null.
        Assert.Equal("Custom/Glow", ResourceManager.FindCustomShader("Custom/Glow").name);
        Assert.Null(ResourceManager.FindCustomShader("Custom/None"));

        Sprite sword = ResourceManager.getSprite("atlas/items", "sword");
        // A second call returns the same sprite. ClearCache destroys it, so Unity's bool test on
        // it turns false.
        Assert.Same(sword, ResourceManager.getSprite("atlas/items", "sword"));
        ResourceManager.ClearCache();
        Assert.False(sword);
    }

    [Fact]
    public void Sprites_come_from_the_atlas_or_a_patch_atlas_and_fill_the_images()
    {
        Play.Boot();
        Play.Bundle("gongyong", new SpriteAtlas(new Sprite { name = "icon" }) { name = "gongyong" });
        Play.Bundle("patchatlas", new SpriteAtlas(new Sprite { name = "extra" }) { name = "patchatlas" });
        AssetFileManager.versionsTable["patchatlas.unz"] = "m";
        // extra is not in gongyong, so it comes from patchatlas, which the versions table lists.
        Assert.Equal("extra(Clone)", ResourceManager.getSprite("gongyong", "extra").name);
        Sprite icon = ResourceManager.getResSprite("icon");
        Assert.Equal("icon(Clone)", icon.name);

        GameObject root = new GameObject("root");
        GameObject hidden = new GameObject("hidden");
        hidden.transform.SetParent(root.transform);
        hidden.SetActive(false);
        hidden.AddComponent<AtlasName>().atlasName = "gongyong";
        Image image = hidden.AddComponent<Image>();
        image.sprite = new Sprite { name = "icon(Clone)" };
        GameObject other = new GameObject("other");
        other.transform.SetParent(root.transform);
        other.AddComponent<AtlasName>().atlasName = "gongyong";
        SpriteRenderer spriteRenderer = other.AddComponent<SpriteRenderer>();
        spriteRenderer.sprite = new Sprite { name = "icon" };
        // initTexture also reaches the inactive child and uses each AtlasName. It swaps both the
        // Image sprite named icon(Clone) and the SpriteRenderer sprite named icon for the one
        // cached sprite, so the (Clone) suffix does not block the match.
        ResourceManager.initTexture(root);
        Assert.Same(icon, image.sprite);
        Assert.Same(icon, spriteRenderer.sprite);
    }

    [Fact]
    public void JoyStick_moves_its_z_on_each_enable()
    {
        GameObject joy = new GameObject("joy", typeof(RectTransform));
        joy.AddComponent<JoyStackccFuzhu>();
        joy.SetActive(false);
        joy.SetActive(true);
        // After one disable and enable, the local z is 0.02.
        Assert.Equal(0.02f, joy.transform.localPosition.z, 5);
    }

    [Fact]
    public void Layers_and_masks_come_from_the_tag_manager()
    {
        Application.dataPath = Play.Src;
        // Each layer is followed by its mask, which is 1 shifted left by the layer index: UI 5
        // gives 32, and Hide 12 gives 4096. The indexes come from the tag manager under dataPath.
        Assert.Equal(new[] { 0, 1, 5, 32, 8, 256, 9, 512, 10, 1024, 11, 2048, 12, 4096 }, new[] {
            LayerConfig.Default, LayerConfig.DefaultMask, LayerConfig.UI, LayerConfig.UIMask, LayerConfig.UI3d, LayerConfig.UI3dMask,
            LayerConfig.Player, LayerConfig.PlayerMask, LayerConfig.Mosnter, LayerConfig.MosnterMask,
            LayerConfig.Effects, LayerConfig.EffectsMask, LayerConfig.Hide, LayerConfig.HideMask });
    }
}
