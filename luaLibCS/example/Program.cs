using System;
using luaLibCS;

// Compiles an IO and a notification definition file through lua_lib, then lists what the library supports.
// Usage: LuaLibExample.exe <io.xml> <io output> <notifications.xml> <notifications output>
class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 4)
        {
            Console.WriteLine("usage: LuaLibExample.exe <io.xml> <io output> <notifications.xml> <notifications output>");
            return 2;
        }
        string err = null;
        bool ok = External.Compile(args[0], args[1], args[2], args[3], ref err, 256);
        Console.WriteLine(ok ? "compiled: " + args[1] + ", " + args[3] : "compile failed: " + err);
        foreach (var n in External.GetNotifications())
            Console.WriteLine("notification {0} {1} v{2}", n.code, n.name, n.version);
        foreach (var a in External.GetActions())
            Console.WriteLine("action {0} v{1}", a.name, a.version);
        Console.WriteLine("script version {0}, base version {1}", External.GetScriptVersion(), External.GetScriptBaseVersion());
        return ok ? 0 : 1;
    }
}
