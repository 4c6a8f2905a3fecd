/*
 * Checks the product statistics helpers: the opt-in flag file and server URL file they save and
 * read in a folder, and the records logged through them. Each logging helper and each named
 * RelayCommand must send its record through the statistics client to the fixture's server, tagged
 * with the current process id as sub id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AppLib;
using Xunit;

public class ProductStatisticsTests : IDisposable
{
    readonly MileFenRun _run = new MileFenRun();

    public void Dispose() { _run.Dispose(); }

    [Fact]
    public void OptInConfig_SavedAndRead_MissingFileMeansOptedOut()
    {
        Assert.True(ProductStatistics.SerializeConfig(_run.Dir, true));
        bool enabled;
        Assert.True(ProductStatistics.DeserializeConfig(_run.Dir, out enabled));
        Assert.True(enabled);
        Assert.True(ProductStatistics.SerializeConfig(_run.Dir, false));
        Assert.True(ProductStatistics.DeserializeConfig(_run.Dir, out enabled));
        Assert.False(enabled);
        // A folder that does not exist makes both calls return false, and the read also reports
        // opted out.
        Assert.False(ProductStatistics.SerializeConfig(Path.Combine(_run.Dir, "missing"), true));
        Assert.False(ProductStatistics.DeserializeConfig(Path.Combine(_run.Dir, "missing"), out enabled));
        Assert.False(enabled);
    }

    [Fact]
    public void ServerUrlFile_OverwrittenWithBuiltInUrl_MissingFileGivesBuiltInUrl()
    {
        string missing = Path.Combine(_run.Dir, "missing");
        Assert.Equal(ProductStatistics.SERVER_URL, ProductStatistics.DeserializeServerUrl(missing));
        File.WriteAllText(ProductStatistics.GetConfigUrlFilePath(_run.Dir), 
            "<ProductStatisticsConfigUrl><ServerUrl>http://127.0.0.1:1/</ServerUrl></ProductStatisticsConfigUrl>");
        // Whatever URL the file held, serializing replaces it with the built-in SERVER_URL.
        Assert.True(ProductStatistics.SerializeServerUrl(_run.Dir));
        Assert.Equal(ProductStatistics.SERVER_URL, ProductStatistics.DeserializeServerUrl(_run.Dir));
    }

    // The URL file points the client at the stand-in; records logged before Stop go out after the next Init.
    [Fact]
    public void EachLogCallReachesServerWithProcessIdAsSubId()
    {
        // The file is written directly with the fixture's URL so the client sends to the local
        // server instead of the built-in one.
        File.WriteAllText(ProductStatistics.GetConfigUrlFilePath(_run.Dir),
            "<ProductStatisticsConfigUrl><ServerUrl>" + _run.Url + "</ServerUrl></ProductStatisticsConfigUrl>");
        _run.SyncedToday();
        // The sub id prefix keeps its trailing space so the expected lines match the server's
        // field spacing.
        string url = ProductStatistics.DeserializeServerUrl(_run.Dir), si = "si=" + Process.GetCurrentProcess().Id + " ";
        Assert.Equal(_run.Url, url);
        ProductStatistics.Init("AppLib", url, _run.Conf, _run.Cache, null);
        try {
            ProductStatistics.LogViewShow("MainView");
            ProductStatistics.LogWindowShow("ConnectWindow");
            ProductStatistics.LogWindowClose("ConnectWindow");
            ProductStatistics.LogCommandExecute("Print");
            ProductStatistics.LogProcessEvent("Started");
            // Arguments are passed as text then type, but the record's parameter puts the type
            // first, giving "IOException,at Main()".
            ProductStatistics.LogProcessException("at Main()", "IOException");
            ProductStatistics.LogProcessVersion("1.2.3");
            ProductStatistics.LogKeyVal("Count", 3);
            // This null-parameter record is missing from the expected list, and the final count
            // shows it never reaches the server.
            ProductStatistics.LogEvent("Dropped", null);
            new RelayCommand(_ => { }, "Connect").Execute(null);
            // A command with no name logs nothing, and the failing command's exception passes
            // through; neither one adds a record.
            new RelayCommand(_ => { }, null).Execute(null);
            Assert.Throws<InvalidOperationException>(() =>
                new RelayCommand(_ => { throw new InvalidOperationException(); }, "Failing").Execute(null));
            ProductStatistics.Stop();
            ProductStatistics.Init("AppLib", url, _run.Conf, _run.Cache, null);
            string[] expected = {
                "  events: " + si + "t=View.Show p=MainView", "  events: " + si + "t=Window.Show p=ConnectWindow",
                "  events: " + si + "t=Window.Close p=ConnectWindow", "  events: " + si + "t=Command.Execute p=Print",
                "  events: " + si + "t=Process.Action p=Started", "  events: " + si + "t=Process.Exception p=IOException,at Main()",
                "  keyvals: " + si + "k=Process.Version v=1.2.3", "  keyvals: " + si + "k=Count v=3",
                "  events: " + si + "t=Command.Execute p=Connect" };
            MileFenRun.WaitFor(() => expected.All(_run.Has));
            // Record lines are the ones starting with two spaces, so an equal count rules out any
            // extra record.
            Assert.Equal(expected.Length, _run.Count("  "));
        } finally {
            // Stop sits in finally so the client from the second Init is stopped even when an
            // assertion fails.
            ProductStatistics.Stop();
        }
    }
}
