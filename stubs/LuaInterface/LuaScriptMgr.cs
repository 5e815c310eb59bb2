// Replacement for the uLua framework's LuaInterface (LuaScriptMgr, LuaDLL and the binding types), on KeraLua; called members only.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using KeraLua;
using LuaInterface;

namespace LuaInterface
{
    public delegate int LuaCSFunction(IntPtr L);

    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }

    public class LuaMethod
    {
        public string name;
        public LuaCSFunction func;

        public LuaMethod(string name, LuaCSFunction func)
        {
            this.name = name;
            this.func = func;
        }
    }

    public class LuaField
    {
        public string name;
        public LuaCSFunction getter;
        public LuaCSFunction setter;

        public LuaField(string name, LuaCSFunction getter, LuaCSFunction setter)
        {
            this.name = name;
            this.getter = getter;
            this.setter = setter;
        }
    }

    public class LuaException : Exception
    {
        public LuaException(string message) : base(message) { }
    }

    public static class LuaDLL
    {
        public static int lua_gettop(IntPtr L) { return Lua.FromIntPtr(L).GetTop(); }

        // Ends the C# function that Lua called with a Lua error, which pcall can catch.
        public static int luaL_error(IntPtr L, string message) { throw new LuaException(message); }
    }
}

public class LuaScriptMgr
{
    // C# functions answer (true, results...) or (false, message); this Lua wrapper turns the
    // latter into a Lua error, so no error unwinds through C# frames.
    const string Wrapper = "local function check(ok, ...) if not ok then error((...), 0) end return ... end "
        + "return function(f) return function(...) return check(f(...)) end end";
    const string ObjectMeta = "LuaInterface.object";

    static List<LuaFunction> callbacks = new List<LuaFunction>();
    static Dictionary<int, object> objects = new Dictionary<int, object>();
    static int nextObject;

    public static LuaScriptMgr Instance;

    Lua lua;
    public IntPtr L { get { return lua.Handle; } }

    public LuaScriptMgr()
    {
        lua = new Lua();
        Instance = this;
        lua.DoString(Wrapper);
        lua.SetField((int)LuaRegistry.Index, "LuaInterface.wrap");
        lua.NewMetaTable(ObjectMeta);
        PushFunction(lua, l => { Lua.FromIntPtr(l).PushString(ToObject(Lua.FromIntPtr(l), 1).ToString()); return 1; });
        lua.SetField(-2, "__tostring");
        PushFunction(lua, l => { objects.Remove(Marshal.ReadInt32(Lua.FromIntPtr(l).ToUserData(1))); return 0; });
        lua.SetField(-2, "__gc");
        lua.Pop(1);
    }

    static void PushFunction(Lua lua, LuaCSFunction f)
    {
        LuaFunction raw = state =>
        {
            Lua l = Lua.FromIntPtr(state);
            try
            {
                int n = f(state);
                l.PushBoolean(true);
                l.Insert(-n - 1);
                return n + 1;
            }
            catch (Exception e)
            {
                l.PushBoolean(false);
                l.PushString(e.Message);
                return 2;
            }
        };
        callbacks.Add(raw);
        lua.GetField((int)LuaRegistry.Index, "LuaInterface.wrap");
        lua.PushCFunction(raw);
        lua.Call(1, 1);
    }

    // Makes the global table libName: the methods in it, the fields read and written through
    // their getter and setter (called with the table, the key and, for a setter, the value).
    public static void RegisterLib(IntPtr L, string libName, Type t, LuaMethod[] regs, LuaField[] fields, Type baseType)
    {
        // t and baseType are ignored here; uLua's RegisterLib uses them to tie the library to its
        // C# type and base type.
        Lua lua = Lua.FromIntPtr(L);
        Dictionary<string, LuaField> byName = new Dictionary<string, LuaField>();
        foreach (LuaField field in fields) byName[field.name] = field;
        lua.NewTable();
        foreach (LuaMethod method in regs)
        {
            PushFunction(lua, method.func);
            lua.SetField(-2, method.name);
        }
        lua.NewTable();
        PushFunction(lua, l =>
        {
            LuaField field;
            if (byName.TryGetValue(Lua.FromIntPtr(l).ToString(2, false) ?? "", out field)) return field.getter(l);
            Lua.FromIntPtr(l).PushNil();
            return 1;
        });
        lua.SetField(-2, "__index");
        PushFunction(lua, l =>
        {
            LuaField field;
            if (byName.TryGetValue(Lua.FromIntPtr(l).ToString(2, false) ?? "", out field)) return field.setter(l);
            Lua.FromIntPtr(l).RawSet(1);
            return 0;
        });
        lua.SetField(-2, "__newindex");
        lua.SetMetaTable(-2);
        lua.SetGlobal(libName);
    }

    /// <summary>
    /// Only null, int and string map to Lua values here, so a bool, double or other number becomes
    /// a userdata; uLua's Push turns numbers and booleans into Lua numbers and booleans.
    /// </summary>
    public static void Push(IntPtr L, object o) { PushObject(L, o); }

    public static void PushObject(IntPtr L, object o)
    {
        Lua lua = Lua.FromIntPtr(L);
        if (o == null) lua.PushNil();
        else if (o is int) lua.PushInteger((int)o);
        else if (o is string) lua.PushString((string)o);
        else
        {
            int id = ++nextObject;
            objects[id] = o;
            Marshal.WriteInt32(lua.NewUserData(4), id);
            lua.GetMetaTable(ObjectMeta);
            lua.SetMetaTable(-2);
        }
    }

    static object ToObject(Lua lua, int index)
    {
        switch (lua.Type(index))
        {
            case LuaType.Number: return lua.ToNumber(index);
            case LuaType.String: return lua.ToString(index, false);
            case LuaType.Boolean: return lua.ToBoolean(index);
            case LuaType.UserData: return objects[Marshal.ReadInt32(lua.ToUserData(index))];
            default: return null;
        }
    }

    public static double GetNumber(IntPtr L, int index)
    {
        if (!Lua.FromIntPtr(L).IsNumber(index)) LuaDLL.luaL_error(L, "number expected for argument " + index);
        return Lua.FromIntPtr(L).ToNumber(index);
    }

    public static string GetString(IntPtr L, int index) { return GetLuaString(L, index); }

    public static string GetLuaString(IntPtr L, int index)
    {
        Lua lua = Lua.FromIntPtr(L);
        if (lua.IsNil(index)) return null;
        if (!lua.IsString(index)) LuaDLL.luaL_error(L, "string expected for argument " + index + ", got " + lua.TypeName(index));
        return lua.ToString(index, false);
    }

    public static T[] GetArrayObject<T>(IntPtr L, int index)
    {
        Lua lua = Lua.FromIntPtr(L);
        if (!lua.IsTable(index)) LuaDLL.luaL_error(L, "table expected for argument " + index);
        T[] array = new T[lua.RawLen(index)];
        for (int i = 0; i < array.Length; i++)
        {
            lua.RawGetInteger(index, i + 1);
            array[i] = (T)ToObject(lua, -1);
            lua.Pop(1);
        }
        return array;
    }

    public static void CheckArgsCount(IntPtr L, int count)
    {
        int given = LuaDLL.lua_gettop(L);
        if (given != count) LuaDLL.luaL_error(L, "wrong number of arguments: " + given + " given, " + count + " expected");
    }

    // Calls the Lua global function OnEvent, when one is defined, with these values.
    public static void SendEventToLua(params object[] args)
    {
        Lua lua = Instance.lua;
        if (lua.GetGlobal("OnEvent") != LuaType.Function)
        {
            lua.Pop(1);
            return;
        }
        foreach (object arg in args) PushObject(lua.Handle, arg);
        if (lua.PCall(args.Length, 0, 0) != LuaStatus.OK)
        {
            UnityEngine.Debug.LogError(lua.ToString(-1, false));
            lua.Pop(1);
        }
    }
}
