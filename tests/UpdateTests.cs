/*
 * Exercises the updater against a served release. It covers check, download and verification,
 * deletes, on-demand and optional downloads with their Lua events, and the optional list with its
 * fallback URL. It also covers saving, loading and merging the versions table, and pending
 * changes. Served gives the size the server sends for a file, and Table writes binary test data
 * through MyBinaryWriter.
 */
using System.IO;
using Xunit;

public class UpdateTests
{
    /// <summary>
    /// The server packs every file with Piplz before sending, so sizes are compared in packed form.
    /// </summary>
    static int Served(Server server, string path) { return UpdateServer.Piplz(File.ReadAllBytes(server.Release + path)).Length; }

    static void Download()
    {
        AssetBundleUpdator.DoDownloadAsync();
        Play.Run();
    }

    [Fact]
    public void Check_counts_the_changed_files_and_saves_the_optional_list()
    {
        using Server server = Play.Release();
        Play.Check(server);
        Assert.Equal(1, AssetBundleUpdator.updateStatus);
        Assert.Equal(2, AssetBundleUpdator.getUpdateCount());
        // Only a.unz and sub/b.unz count here; optional/c.unz is left to the optional list.
        Assert.Equal(Served(server, "a.unz") + Served(server, "sub/b.unz"), AssetBundleUpdator.getUpdateTotalSize());
        AssetFileManager.optionalsTable.Clear();
        Play.Run(AssetFileManager.loadOptionalConf());
        // The list is reloaded from disk, and its md5 is of the unpacked file, as UpdateServer
        // hashes it.
        Assert.Equal(Util.md5(Play.Bytes("optional")), AssetFileManager.optionalsTable["optional/c.unz"]);
    }

    [Fact]
    public void Download_saves_the_files_and_their_versions_and_applies_a_delete()
    {
        using Server server = Play.Release();
        Play.Check(server);
        Download();
        Assert.Equal(1, AssetBundleUpdator.updateStatus);
        Assert.Equal("first", File.ReadAllText(Play.Cache + "/a.unz"));
        Assert.Equal(AssetBundleUpdator.getUpdateTotalSize(), AssetBundleUpdator.getUpdateFinishSize());
        Play.Run(AssetFileManager.LoadVersions());
        Assert.Equal(Util.md5(Play.Bytes("first")), AssetFileManager.versionsTable["a.unz"]);
        Assert.Equal(AssetBundleUpdator.serverUpdateTime, AssetFileManager.storeUpdateTime);

        // With a.unz gone from the release, the server answers a delete for it, and the download
        // drops it from the versions table.
        File.Delete(server.Release + "a.unz");
        server.Put("sub/b.unz", "second");
        Play.Check(server);
        Download();
        Assert.False(AssetFileManager.versionsTable.ContainsKey("a.unz"));
        Assert.Equal("second", File.ReadAllText(Play.Cache + "/sub/b.unz"));
    }

    [Fact]
    public void Download_of_a_file_changed_after_the_check_fails_its_verification()
    {
        using Server server = Play.Release();
        Play.Check(server);
        // The file now differs from what the check reported, so the download ends in -3.
        server.Put("a.unz", "changed");
        Download();
        Assert.Equal(-3, AssetBundleUpdator.updateStatus);
        Assert.StartsWith(GameConfig.getScriptText("FILE_VERIFY_FAIL"), AssetBundleUpdator.updateErrorMessage);
    }

    [Fact]
    public void Remote_bundle_is_fetched_on_demand_and_a_name_out_of_the_cache_refused()
    {
        using Server server = Play.Release();
        Play.Check(server);
        object[] output = new object[1];
        // On success, output[0] gets the name, the file is stored unpacked, and its md5 is added
        // to the versions table.
        Play.Run(AssetBundleUpdator.DownloadRemoteAssetBundle("optional/c.unz", output));
        Assert.Equal("optional/c.unz", output[0]);
        Assert.Equal("optional", File.ReadAllText(Play.Cache + "/optional/c.unz"));
        Play.Run(AssetFileManager.LoadVersions());
        Assert.Equal(Util.md5(Play.Bytes("optional")), AssetFileManager.versionsTable["optional/c.unz"]);

        output[0] = null;
        // The name ../x is refused and output stays null.
        Play.Run(AssetBundleUpdator.DownloadRemoteAssetBundle("../x", output));
        Assert.Null(output[0]);
    }

    [Fact]
    public void Optional_list_is_retried_through_optUrl_2_and_told_to_Lua()
    {
        using Server server = Play.Release();
        Play.Lua(Play.Events);
        // The first URL is dead, so the list comes through optUrl_2. The /optionals route sends
        // just c, yet the table still holds it as optional/c.unz.
        AssetBundleUpdator.optUrl_2 = server.Url + "/optionals?project=game&model=android";
        AssetBundleUpdator.doRequestOptionalDesc(Play.DeadUrl(), "optional/");
        Play.Run();
        Assert.Equal(Util.md5(Play.Bytes("optional")), AssetFileManager.optionalsTable["optional/c.unz"]);

        AssetBundleUpdator.optUrl_2 = Play.DeadUrl();
        AssetBundleUpdator.doRequestOptionalDesc(Play.DeadUrl(), "optional/");
        Play.Run();
        // With both URLs dead, Lua gets two -112 events, the second carrying failed.
        Assert.Equal("-112,|-112,failed", Play.Lua("return table.concat(events, '|')"));
    }

    [Fact]
    public void Optional_resource_is_fetched_and_then_checks_out()
    {
        using Server server = Play.Release();
        Play.Check(server);
        Play.Lua(Play.Events);
        Assert.False(ResourceManager.checkOptionalFile("optional/c"));
        // A folder where the file should go makes the save fail: Lua gets -111 and no .md5 file is
        // written.
        Directory.CreateDirectory(Play.Cache + "/optional/c.unz");
        ResourceManager.doRequestRes("c", "/optional/c.unz", 0);
        Play.Run();
        Assert.False(File.Exists(Play.Cache + "/optional/c.unz.md5"));
        Directory.Delete(Play.Cache + "/optional/c.unz");
        ResourceManager.doRequestRes("c", "/optional/c.unz", 0);
        Play.Run();
        // Now the file is saved unpacked with an .md5 file beside it, Lua gets -110, and
        // checkOptionalFile passes.
        Assert.Equal("optional", File.ReadAllText(Play.Cache + "/optional/c.unz"));
        Assert.Equal(Util.md5(Play.Bytes("optional")), File.ReadAllText(Play.Cache + "/optional/c.unz.md5"));
        Assert.True(ResourceManager.checkOptionalFile("optional/c"));

        // a.unz is not in the optional list, so this request is refused with -111.
        ResourceManager.doRequestRes("x", "/a.unz", 0);
        Play.Run();
        Assert.Equal("-111,optional file save failed2,c|-110,c|-111,is not a optional file,x", Play.Lua("return table.concat(events, '|')"));
    }

    /// <summary>
    /// Strings that parse as numbers become ints and the rest UTF strings. For example, Table("2",
    /// "patch", ...) writes the int 2 and then strings.
    /// </summary>
    static byte[] Table(params string[] values)
    {
        MemoryStream ms = new MemoryStream();
        MyBinaryWriter writer = new MyBinaryWriter(ms);
        foreach (string v in values)
        {
            if (int.TryParse(v, out int n)) writer.WriteInt(n);
            else writer.WriteUTF(v);
        }
        writer.Flush();
        return ms.ToArray();
    }

    [Fact]
    public void Versions_are_loaded_back_and_merged_with_the_package_after_a_client_change()
    {
        Play.Boot();
        AssetFileManager.versionsTable["x.unz"] = "mx";
        AssetFileManager.storeUpdateTime = "t1";
        // Saving and then loading gives back the table and update time unchanged.
        AssetBundleUpdator.SaveVersions();
        Play.Run(AssetFileManager.LoadVersions());
        Assert.Equal("mx", AssetFileManager.versionsTable["x.unz"]);
        Assert.Equal("t1", AssetFileManager.storeUpdateTime);

        // The package gets its own versions file and the cache a stale depends.xml. With a changed
        // clientVersion, LoadVersions takes the package entries, drops x.unz (which only the cache
        // had), and deletes the stale file. clientVersion is static, so finally restores it.
        File.WriteAllBytes(Play.Package + "/versions.xml", Table("0", "2", "p.unz", "mp", "depends.xml", "md"));
        File.WriteAllText(Play.Cache + "/depends.xml", "old");
        string version = GameConfig.clientVersion;
        GameConfig.clientVersion = "2.0.0";
        try
        {
            Play.Run(AssetFileManager.LoadVersions());
        }
        finally
        {
            GameConfig.clientVersion = version;
        }
        Assert.Equal("mp", AssetFileManager.versionsTable["p.unz"]);
        Assert.False(AssetFileManager.versionsTable.ContainsKey("x.unz"));
        Assert.Equal("md", AssetFileManager.versionsTable["depends.xml"]);
        Assert.False(File.Exists(Play.Cache + "/depends.xml"));
        Assert.Equal("0123456789", AssetFileManager.storeUpdateTime);
    }

    [Fact]
    public void Pending_changes_are_counted_and_applying_ends_with_status_one()
    {
        Play.Boot();
        // A count of 2, then two ops of three strings each.
        File.WriteAllBytes(Play.Cache + "/pending_changes", Table("2", "patch", "a.unz", "d1", "update", "b.unz", "d2"));
        // The check fails on the dead URL but still reads the pending changes.
        Play.Run(AssetBundleUpdator.CheckUpdate(Play.DeadUrl(), "game", "android"));
        Assert.Equal(2, AssetBundleUpdator.getPendingChanges());
        AssetBundleUpdator.DoApplyChangesAsync();
        // Status is 0 as soon as applying starts and 1 once the frames have run.
        Assert.Equal(0, AssetBundleUpdator.updateStatus);
        Play.Run();
        Assert.Equal(1, AssetBundleUpdator.updateStatus);
        Assert.Equal(0, AssetBundleUpdator.getTotalChanges());
    }
}
