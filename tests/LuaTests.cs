/*
 * Drives AssetBundleUpdator only through its Lua binding. The first test calls every exported
 * method from Lua against a served release and checks the status, counts and sizes that both sides
 * see. It then writes each public string field from one side and reads it back from the other. The
 * second test checks that calls with wrong arguments raise Lua errors that pcall catches.
 */
using System.Reflection;
using Xunit;

public class LuaTests
{
    [Fact]
    public void Lua_calls_the_updator_and_reads_and_writes_its_fields()
    {
        using Server server = Play.Release();
        // Status still reads 0 here because no frame has run yet. The methods that return
        // coroutines arrive in Lua as userdata.
        Assert.Equal("0,userdata,userdata,userdata,userdata,userdata,userdata,AssetBundleUpdator", Play.Lua(@"local U = AssetBundleUpdator
            U.StartCheckUpdate('" + server.Url + @"', 'game', 'android')
            return table.concat({ U.updateStatus, type(U.CheckUpdate('u', 'p', 'm')), type(U.DoDownload()), type(U.DoApplyChanges()),
                type(U.DownloadRemoteAssetBundle('x', { 1 })), type(U.requestOptionalDesc('u', 'p', 0)), type(U.New()), tostring(U.GetClassType()) }, ',')"));
        Play.Run();
        // The total is read from C# because it is the sum of packed sizes, which the test does not
        // fix in advance.
        string total = AssetBundleUpdator.getUpdateTotalSize().ToString();
        Assert.Equal("1,2," + total + ",0,0", Play.Lua(@"local U = AssetBundleUpdator
            return table.concat({ U.updateStatus, U.getUpdateCount(), U.getUpdateTotalSize(), U.getPendingChanges(), U.getTotalChanges() }, ',')"));
        Play.Lua("AssetBundleUpdator.DoDownloadAsync() return ''");
        Play.Run();
        Assert.Equal(total, Play.Lua("return AssetBundleUpdator.getUpdateFinishSize()"));
        // Nothing listens at a dead URL, so this check ends in -2. Applying changes afterwards
        // still brings the status back to 1.
        Play.Lua("AssetBundleUpdator.CheckUpdateAsync('" + Play.DeadUrl() + "', 'game', 'android') return ''");
        Play.Run();
        Assert.Equal(-2, AssetBundleUpdator.updateStatus);
        Play.Lua("AssetBundleUpdator.DoApplyChangesAsync() return ''");
        Play.Run();
        Assert.Equal("1", Play.Lua("return AssetBundleUpdator.updateStatus"));

        Play.Lua("AssetBundleUpdator.updateStatus = 7 return ''");
        Assert.Equal(7, AssetBundleUpdator.updateStatus);
        // Each write must show on the other side, so Lua and C# share the static field itself.
        foreach (string name in new[] { "updateErrorMessage", "downloadURL", "altDownloadURL", "downloadProjectName", "downloadModel", "serverUpdateTime", "optUrl_1", "optUrl_2" })
        {
            FieldInfo field = typeof(AssetBundleUpdator).GetField(name);
            Play.Lua("AssetBundleUpdator." + name + " = 'from lua' return ''");
            Assert.Equal("from lua", field.GetValue(null));
            field.SetValue(null, "from c#");
            Assert.Equal("from c#", Play.Lua("return AssetBundleUpdator." + name));
        }
    }

    [Fact]
    public void Wrong_calls_are_Lua_errors_that_pcall_catches()
    {
        Play.Boot();
        // select(2, ...) keeps pcall's error message. The tostring calls below keep only pcall's
        // first result, false.
        Assert.Equal("invalid arguments to method: AssetBundleUpdator.New", Play.Lua("return select(2, pcall(AssetBundleUpdator.New, 1))"));
        Assert.Equal("false,false,false", Play.Lua(@"local U = AssetBundleUpdator
            return table.concat({ tostring(pcall(U.SaveVersions, 1)), tostring(pcall(U.getUpdateCount, 1, 2)), tostring(pcall(U.StartCheckUpdate, {}, 'p', 'm')) }, ',')"));
    }
}
