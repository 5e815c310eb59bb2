/*
 * Starts the whole game. With no server, the update-time check fails with status -2. With a served
 * release, the first start downloads the non-optional files and a second start finds nothing new.
 */
using System;
using System.IO;
using Xunit;

public class StartTests
{
    [Fact]
    public void Start_with_no_server_ends_in_the_update_time_error()
    {
        Play.Boot();
        Assert.Equal(-2, AssetBundleUpdator.updateStatus);
        Assert.StartsWith(GameConfig.getScriptText("UPDATE_TIME_CHECK_ERROR"), AssetBundleUpdator.updateErrorMessage);
    }

    [Fact]
    public void Start_fetches_the_release_then_finds_the_server_unchanged()
    {
        using Server server = new Server();
        byte[] a = server.Put("a.unz", "first");
        byte[] b = server.Put("sub/b.unz", new string('b', 5000));
        server.Put("optional/c.unz", "optional");
        Play.NewPlayer(server.Url);
        Play.StartGame();
        Assert.Contains("download over" + Environment.NewLine, Play.Log.ToString());
        // The cache holds the bytes as they were put, though the server sends them PIPLZ-packed.
        Assert.Equal(a, File.ReadAllBytes(Play.Cache + "/a.unz"));
        Assert.Equal(b, File.ReadAllBytes(Play.Cache + "/sub/b.unz"));
        Assert.False(File.Exists(Play.Cache + "/optional/c.unz"));
        Play.StartGame();
        Assert.Contains("Server not changed", Play.Log.ToString());
    }
}
