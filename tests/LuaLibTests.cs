/*
 * Exercises the External entry points against definition files written to a temporary folder. It
 * checks the compiled output text, the error text on bad input, and the fixed definition lists and
 * script versions the library returns.
 */
using System;
using System.IO;
using System.Linq;
using luaLibCS;
using Xunit;

public class LuaLibTests : IDisposable
{
    /// <summary>
    /// Each instance gets its own folder, and xUnit creates a new instance per test, so tests never
    /// share files; Dispose deletes the folder recursively.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "lualib-" + Guid.NewGuid().ToString("N"));

    public LuaLibTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { Directory.Delete(dir, true); }

    string P(string name) { return Path.Combine(dir, name); }

    string Def(string name, string items)
    {
        File.WriteAllText(P(name), "<?xml version=\"1.0\"?>\n<definitions>\n" + items + "</definitions>\n");
        return P(name);
    }

    [Fact]
    public void Compile_WritesBothOutputs()
    {
        // Starts non-empty so the empty-string assertion proves Compile overwrote err on success.
        string err = "old";
        bool ok = External.Compile(Def("io.xml", "<item code=\"1\" name=\"door_contact\" version=\"1\"/>\n"), P("io.lua"),
            Def("n.xml", "<item code=\"7\" name=\"lift_stopped\" version=\"2\"/>\n"), P("n.lua"), ref err, 256);
        Assert.True(ok);
        Assert.Equal("", err);
        Assert.Contains("door_contact = { code = 1, version = 1 }", File.ReadAllText(P("io.lua")));
        Assert.Contains("lift_stopped = { code = 7, version = 2 }", File.ReadAllText(P("n.lua")));
    }

    [Theory]
    [InlineData(null, "cannot read ")]
    [InlineData("<item code=\"x\" name=\"a\" version=\"1\"/>\n", "malformed definitions at line 3: item without an integer code")]
    public void Compile_BadInput_FailsWithLibraryText(string items, string text)
    {
        string io = Def("io.xml", "<item code=\"1\" name=\"a\" version=\"1\"/>\n");
        // A null row points at a file that is never created, giving the "cannot read" case; the
        // error must also name that path, and no output file may be written for it.
        string n = items == null ? P("missing.xml") : Def("n.xml", items);
        string err = null;
        Assert.False(External.Compile(io, P("io.lua"), n, P("n.lua"), ref err, 256));
        Assert.Contains(text, err);
        Assert.Contains(n, err);
        Assert.False(File.Exists(P("n.lua")));
    }

    [Fact]
    public void GetNotificationsAndActions_ReturnLibraryDefinitions()
    {
        var n = External.GetNotifications();
        Assert.Equal(new[] { "1 call_started 1", "2 call_ended 1", "3 door_open 2", "4 alarm 3" },
            n.Select(x => x.code + " " + x.name + " " + x.version));
        Assert.Equal(new[] { "call 1", "hang_up 1", "set_output 2", "play_message 3" },
            External.GetActions().Select(x => x.name + " " + x.version));
    }

    [Fact]
    public void GetActions_KeepsVersionsUpToGiven()
    {
        Assert.Equal(new[] { "call", "hang_up", "set_output" }, External.GetActions(2).Select(x => x.name));
    }

    [Fact]
    public void ScriptVersions()
    {
        Assert.Equal(3, External.GetScriptVersion());
        Assert.Equal(1, External.GetScriptBaseVersion());
    }
}
