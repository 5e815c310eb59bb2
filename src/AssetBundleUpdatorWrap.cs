/*
 * Lets Lua scripts call the static AssetBundleUpdator API through LuaInterface. Register builds a
 * method table and a field table and passes them to LuaScriptMgr.RegisterLib under the Lua name
 * "AssetBundleUpdator". Each callback reads its arguments from the Lua stack, forwards them to the
 * matching static member, pushes any result and returns how many values it pushed. Callbacks for
 * members returning IEnumerator push the enumerator itself without running it, so the Lua side
 * decides how it is stepped. Every field accessor reads or writes static state, so all Lua callers
 * share it, including objects made through New.
 */
using System;
using LuaInterface;
using UnityEngine;

public class AssetBundleUpdatorWrap
{
	/// <summary>
	/// Scripts on this Lua state can use the AssetBundleUpdator names only after this has run.
	/// </summary>
	public static void Register(IntPtr L)
	{
		// Each entry pairs the name Lua sees with the callback that runs; "New" and "GetClassType"
		// are the only entries that do not forward to a same-named static method.
		var methods = new LuaMethod[]
		{
			new LuaMethod("SaveVersions", SaveVersions),
			new LuaMethod("DownloadRemoteAssetBundle", DownloadRemoteAssetBundle),
			new LuaMethod("StartCheckUpdate", StartCheckUpdate),
			new LuaMethod("CheckUpdate", CheckUpdate),
			new LuaMethod("CheckUpdateAsync", CheckUpdateAsync),
			new LuaMethod("getUpdateCount", getUpdateCount),
			new LuaMethod("getUpdateTotalSize", getUpdateTotalSize),
			new LuaMethod("getUpdateFinishSize", getUpdateFinishSize),
			new LuaMethod("DoDownload", DoDownload),
			new LuaMethod("DoDownloadAsync", DoDownloadAsync),
			new LuaMethod("DoApplyChanges", DoApplyChanges),
			new LuaMethod("DoApplyChangesAsync", DoApplyChangesAsync),
			new LuaMethod("getPendingChanges", getPendingChanges),
			new LuaMethod("getTotalChanges", getTotalChanges),
			new LuaMethod("doRequestOptionalDesc", doRequestOptionalDesc),
			new LuaMethod("requestOptionalDesc", requestOptionalDesc),
			new LuaMethod("New", _CreateAssetBundleUpdator),
			new LuaMethod("GetClassType", GetClassType),
		};

		// Each field pairs a getter and a setter, so a Lua read pushes the current static value
		// and a Lua assignment overwrites it for every caller.
		var fields = new LuaField[]
		{
			new LuaField("updateStatus", get_updateStatus, set_updateStatus),
			new LuaField("updateErrorMessage", get_updateErrorMessage, set_updateErrorMessage),
			new LuaField("downloadURL", get_downloadURL, set_downloadURL),
			new LuaField("altDownloadURL", get_altDownloadURL, set_altDownloadURL),
			new LuaField("downloadProjectName", get_downloadProjectName, set_downloadProjectName),
			new LuaField("downloadModel", get_downloadModel, set_downloadModel),
			new LuaField("serverUpdateTime", get_serverUpdateTime, set_serverUpdateTime),
			new LuaField("optUrl_1", get_optUrl_1, set_optUrl_1),
			new LuaField("optUrl_2", get_optUrl_2, set_optUrl_2),
		};

		// typeof(object) is passed as the base type, so no other registered library is named as
		// the parent.
		LuaScriptMgr.RegisterLib(L, "AssetBundleUpdator", typeof(AssetBundleUpdator), methods, fields, typeof(object));
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int _CreateAssetBundleUpdator(IntPtr L)
	{
		// New accepts only an empty argument list; any argument at all falls through to the Lua
		// error below.
		if (LuaDLL.lua_gettop(L) == 0)
		{
			AssetBundleUpdator obj = new AssetBundleUpdator();
			LuaScriptMgr.PushObject(L, obj);
			return 1;
		}

		// luaL_error raises a Lua error and does not return normally, so the return after it only
		// satisfies the compiler's return path.
		LuaDLL.luaL_error(L, "invalid arguments to method: AssetBundleUpdator.New");
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int GetClassType(IntPtr L)
	{
		// Pushes the Type cached in classType, so no new typeof lookup happens per call.
		LuaScriptMgr.Push(L, classType);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int get_updateStatus(IntPtr L)
	{
		// Getters take no arguments from the stack and always push exactly one value.
		LuaScriptMgr.Push(L, AssetBundleUpdator.updateStatus);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int get_updateErrorMessage(IntPtr L)
	{
		LuaScriptMgr.Push(L, AssetBundleUpdator.updateErrorMessage);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int get_downloadURL(IntPtr L)
	{
		LuaScriptMgr.Push(L, AssetBundleUpdator.downloadURL);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int get_altDownloadURL(IntPtr L)
	{
		LuaScriptMgr.Push(L, AssetBundleUpdator.altDownloadURL);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int get_downloadProjectName(IntPtr L)
	{
		LuaScriptMgr.Push(L, AssetBundleUpdator.downloadProjectName);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int get_downloadModel(IntPtr L)
	{
		LuaScriptMgr.Push(L, AssetBundleUpdator.downloadModel);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int get_serverUpdateTime(IntPtr L)
	{
		LuaScriptMgr.Push(L, AssetBundleUpdator.serverUpdateTime);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int get_optUrl_1(IntPtr L)
	{
		LuaScriptMgr.Push(L, AssetBundleUpdator.optUrl_1);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int get_optUrl_2(IntPtr L)
	{
		LuaScriptMgr.Push(L, AssetBundleUpdator.optUrl_2);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int set_updateStatus(IntPtr L)
	{
		// Setters read the assigned value from stack slot 3, the slot after the object and the key
		// in an index-assignment call. The int cast drops any fractional part, so assigning 2.9
		// stores 2.
		AssetBundleUpdator.updateStatus = (int)LuaScriptMgr.GetNumber(L, 3);
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int set_updateErrorMessage(IntPtr L)
	{
		// String setters store whatever GetString returns for slot 3 without further checks.
		AssetBundleUpdator.updateErrorMessage = LuaScriptMgr.GetString(L, 3);
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int set_downloadURL(IntPtr L)
	{
		AssetBundleUpdator.downloadURL = LuaScriptMgr.GetString(L, 3);
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int set_altDownloadURL(IntPtr L)
	{
		AssetBundleUpdator.altDownloadURL = LuaScriptMgr.GetString(L, 3);
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int set_downloadProjectName(IntPtr L)
	{
		AssetBundleUpdator.downloadProjectName = LuaScriptMgr.GetString(L, 3);
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int set_downloadModel(IntPtr L)
	{
		AssetBundleUpdator.downloadModel = LuaScriptMgr.GetString(L, 3);
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int set_serverUpdateTime(IntPtr L)
	{
		AssetBundleUpdator.serverUpdateTime = LuaScriptMgr.GetString(L, 3);
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int set_optUrl_1(IntPtr L)
	{
		AssetBundleUpdator.optUrl_1 = LuaScriptMgr.GetString(L, 3);
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int set_optUrl_2(IntPtr L)
	{
		AssetBundleUpdator.optUrl_2 = LuaScriptMgr.GetString(L, 3);
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int SaveVersions(IntPtr L)
	{
		// CheckArgsCount requires the exact count given, here zero, before the static call is
		// made.
		LuaScriptMgr.CheckArgsCount(L, 0);
		AssetBundleUpdator.SaveVersions();
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int DownloadRemoteAssetBundle(IntPtr L)
	{
		// Slot 1 is read as a string and slot 2 is converted to an object array. The returned
		// enumerator is pushed unstarted, so nothing downloads until the Lua side steps it.
		LuaScriptMgr.CheckArgsCount(L, 2);
		string arg0 = LuaScriptMgr.GetLuaString(L, 1);
		System.Object[] arg1 = LuaScriptMgr.GetArrayObject<System.Object>(L, 2);
		System.Collections.IEnumerator o = AssetBundleUpdator.DownloadRemoteAssetBundle(arg0, arg1);
		LuaScriptMgr.Push(L, o);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int StartCheckUpdate(IntPtr L)
	{
		// Takes the same three strings as CheckUpdate and CheckUpdateAsync but returns nothing to
		// Lua, unlike CheckUpdate, which hands back an enumerator.
		LuaScriptMgr.CheckArgsCount(L, 3);
		string arg0 = LuaScriptMgr.GetLuaString(L, 1);
		string arg1 = LuaScriptMgr.GetLuaString(L, 2);
		string arg2 = LuaScriptMgr.GetLuaString(L, 3);
		AssetBundleUpdator.StartCheckUpdate(arg0, arg1, arg2);
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int CheckUpdate(IntPtr L)
	{
		// The enumerator is returned to Lua unstarted; the check runs only as it is stepped.
		LuaScriptMgr.CheckArgsCount(L, 3);
		string arg0 = LuaScriptMgr.GetLuaString(L, 1);
		string arg1 = LuaScriptMgr.GetLuaString(L, 2);
		string arg2 = LuaScriptMgr.GetLuaString(L, 3);
		System.Collections.IEnumerator o = AssetBundleUpdator.CheckUpdate(arg0, arg1, arg2);
		LuaScriptMgr.Push(L, o);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int CheckUpdateAsync(IntPtr L)
	{
		// Returns no value, so Lua gets no handle for following this call; its results are visible
		// only through other members.
		LuaScriptMgr.CheckArgsCount(L, 3);
		string arg0 = LuaScriptMgr.GetLuaString(L, 1);
		string arg1 = LuaScriptMgr.GetLuaString(L, 2);
		string arg2 = LuaScriptMgr.GetLuaString(L, 3);
		AssetBundleUpdator.CheckUpdateAsync(arg0, arg1, arg2);
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int getUpdateCount(IntPtr L)
	{
		LuaScriptMgr.CheckArgsCount(L, 0);
		// These three counters are read on demand, so a caller polling getUpdateFinishSize against
		// getUpdateTotalSize sees progress only as fresh as each call.
		int o = AssetBundleUpdator.getUpdateCount();
		LuaScriptMgr.Push(L, o);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int getUpdateTotalSize(IntPtr L)
	{
		LuaScriptMgr.CheckArgsCount(L, 0);
		int o = AssetBundleUpdator.getUpdateTotalSize();
		LuaScriptMgr.Push(L, o);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int getUpdateFinishSize(IntPtr L)
	{
		LuaScriptMgr.CheckArgsCount(L, 0);
		int o = AssetBundleUpdator.getUpdateFinishSize();
		LuaScriptMgr.Push(L, o);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int DoDownload(IntPtr L)
	{
		LuaScriptMgr.CheckArgsCount(L, 0);
		// DoDownload returns an unstarted enumerator, while DoDownloadAsync below takes the same
		// zero arguments and returns nothing.
		System.Collections.IEnumerator o = AssetBundleUpdator.DoDownload();
		LuaScriptMgr.Push(L, o);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int DoDownloadAsync(IntPtr L)
	{
		LuaScriptMgr.CheckArgsCount(L, 0);
		AssetBundleUpdator.DoDownloadAsync();
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int DoApplyChanges(IntPtr L)
	{
		LuaScriptMgr.CheckArgsCount(L, 0);
		// Like DoDownload, this pushes an unstarted enumerator that must be stepped for the
		// changes to be applied.
		System.Collections.IEnumerator o = AssetBundleUpdator.DoApplyChanges();
		LuaScriptMgr.Push(L, o);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int DoApplyChangesAsync(IntPtr L)
	{
		LuaScriptMgr.CheckArgsCount(L, 0);
		AssetBundleUpdator.DoApplyChangesAsync();
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int getPendingChanges(IntPtr L)
	{
		LuaScriptMgr.CheckArgsCount(L, 0);
		// getPendingChanges and getTotalChanges each push one int read at call time.
		int o = AssetBundleUpdator.getPendingChanges();
		LuaScriptMgr.Push(L, o);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int getTotalChanges(IntPtr L)
	{
		LuaScriptMgr.CheckArgsCount(L, 0);
		int o = AssetBundleUpdator.getTotalChanges();
		LuaScriptMgr.Push(L, o);
		return 1;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int doRequestOptionalDesc(IntPtr L)
	{
		// Takes exactly two strings and returns nothing to Lua.
		LuaScriptMgr.CheckArgsCount(L, 2);
		string arg0 = LuaScriptMgr.GetLuaString(L, 1);
		string arg1 = LuaScriptMgr.GetLuaString(L, 2);
		AssetBundleUpdator.doRequestOptionalDesc(arg0, arg1);
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int requestOptionalDesc(IntPtr L)
	{
		LuaScriptMgr.CheckArgsCount(L, 3);
		string arg0 = LuaScriptMgr.GetLuaString(L, 1);
		string arg1 = LuaScriptMgr.GetLuaString(L, 2);
		// The third argument is cast to int, so a fractional count such as 3.7 becomes 3 before
		// the call, and the resulting enumerator is pushed unstarted.
		int arg2 = (int)LuaScriptMgr.GetNumber(L, 3);
		System.Collections.IEnumerator o = AssetBundleUpdator.requestOptionalDesc(arg0, arg1, arg2);
		LuaScriptMgr.Push(L, o);
		return 1;
	}

	/// <summary>
	/// Set once by the static initializer and shared by every GetClassType call.
	/// </summary>
	static Type classType = typeof(AssetBundleUpdator);
}
