/*
 * Exercises the statistics client against an in-process server that writes what it receives as
 * text lines, and checks the config and cache files, packet contents, and retry and size settings.
 * MileFenRun is both the server's output writer and the per-test fixture: each test class instance
 * gets its own folder and server. Clients started through it are registered so Dispose can exit
 * them before the server goes away. Sending is asynchronous, so assertions poll the collected
 * lines with WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MileFen;
using Xunit;

// One statistics server stand-in on a free port and a temporary folder per test; what the server received is
// read from its output lines (record time stamps "ti=..." cut out).
public class MileFenRun : TextWriter, IDisposable
{
    /// <summary>
    /// WriteLine and Lines both lock this list, because lines arrive while tests are reading them.
    /// </summary>
    readonly List<string> _lines = new List<string>();
    readonly List<MileFen.MileFen> _started = new List<MileFen.MileFen>();
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "mf-" + Guid.NewGuid().ToString("N"));
    public readonly StatsServer.Server Server;

    public MileFenRun()
    {
        Directory.CreateDirectory(Dir);
        // Url reads the actual port back from Server.Port; "key1" is the key a secured client must
        // hold for its packets to decrypt.
        Server = new StatsServer.Server(0, "key1", this);
    }

    public override Encoding Encoding { get { return Encoding.UTF8; } }
    /// <summary>
    /// Removes each time stamp token with its trailing space, so an incoming "ti=123 t=e1" is
    /// stored as "t=e1" and can be matched exactly.
    /// </summary>
    public override void WriteLine(string line) { lock (_lines) _lines.Add(Regex.Replace(line, @"ti=\w+ ", "")); }
    public string[] Lines { get { lock (_lines) return _lines.ToArray(); } }
    public bool Has(string line) { return Lines.Contains(line); }
    /// <summary>
    /// Matches by prefix, so Count("packet") counts both plain and secured packet lines.
    /// </summary>
    public int Count(string start) { return Lines.Count(l => l.StartsWith(start)); }
    public string Url { get { return "http://127.0.0.1:" + Server.Port + "/"; } }
    public string Conf { get { return Path.Combine(Dir, "conf.xml"); } }
    public string Cache { get { return Path.Combine(Dir, "cache.txt"); } }

    /// <summary>
    /// Every client in a test uses the same config and cache paths, which is how one client's
    /// cached records reach the next.
    /// </summary>
    public MileFen.MileFen Client(string key = null)
    {
        return new MileFen.MileFen("app1", Url, key, Conf, Cache, null);
    }

    public MileFen.MileFen Start(MileFen.MileFen client)
    {
        client.Start();
        _started.Add(client);
        return client;
    }

    // A config already synced today: no day info is sent at start.
    public void SyncedToday(string cid = null)
    {
        new Config { m_Hour = 0, m_Min = 0, m_LastSync = DateTime.Now, m_Cid = cid }.Save(Conf);
    }

    /// <summary>
    /// Polls every 100 ms for up to seconds*10 rounds (200 rounds, about 20 s, by default), then
    /// asserts once more.
    /// </summary>
    public static void WaitFor(Func<bool> done, int seconds = 20)
    {
        for (int i = 0; i < seconds * 10 && !done(); i++) Thread.Sleep(100);
        Assert.True(done());
    }

    protected override void Dispose(bool disposing)
    {
        // Clients exit before the server is disposed; an IOException while deleting the folder is
        // swallowed so cleanup never fails a test.
        foreach (MileFen.MileFen client in _started) client.Exit();
        Server.Dispose();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

public class MileFenTests : IDisposable
{
    readonly MileFenRun _run = new MileFenRun();

    public void Dispose() { _run.Dispose(); }

    [Fact]
    public void StartSavesRandomDailyTime_EventsAndKeyvalsReachServerWithAndWithoutSubId()
    {
        MileFen.MileFen client = _run.Client();
        // The arguments are seconds (the getters return them times 1000); 0..1 s with a send
        // interval of 0 makes the client send almost at once.
        client.InitSetTryIntervals(0, 1, 0);
        _run.Start(client);
        // There is no SyncedToday here, so Start itself writes the config with a daily hour, which
        // is read back right after Start returns.
        int hour = int.Parse(Regex.Match(File.ReadAllText(_run.Conf), "<m_Hour>(\\d+)<").Groups[1].Value);
        client.LogEvent("e1");
        client.LogEventSub("s1", "e2", "a", 1);
        client.LogKeyval("k1", "v1");
        client.LogKeyvalSub("s1", "k2", 5);
        MileFenRun.WaitFor(() => _run.Has("  events: t=e1") && _run.Has("  events: si=s1 t=e2 p=a,1")
            && _run.Has("  keyvals: k=k1 v=v1") && _run.Has("  keyvals: si=s1 k=k2 v=5"));
        client.Exit();
        Config config = Config.LoadConfig(_run.Conf);
        Assert.InRange(hour, 0, 23);
        Assert.Equal(hour, config.m_Hour);
        // A client without a key registers in plain mode, and the cid it ends with is the one
        // saved in the config.
        Assert.True(_run.Has("cid " + config.m_Cid + " to app1 (plain)"));
    }

    [Fact]
    public void CorruptConfig_FallsBackToDefaultsAndIsRewritten()
    {
        // A bare root element is not well-formed XML; LoadConfig must still return defaults and
        // save them over the file.
        File.WriteAllText(_run.Conf, "<Config>");
        Config config = Config.LoadConfig(_run.Conf);
        Assert.InRange(config.m_Hour, 0, 23);
        Assert.Contains("<m_Hour>" + config.m_Hour + "<", File.ReadAllText(_run.Conf));
    }

    [Fact]
    public void ExitCachesUnsentRecords_NextStartSendsThem()
    {
        _run.SyncedToday();
        MileFen.MileFen first = _run.Start(_run.Client());
        first.LogEvent("cached", "x");
        first.LogKeyvalSub("s", "kc", "y");
        // Default try intervals are kept, and nothing may reach the server before Exit, so both
        // records must land in the cache as JSON under a record type header.
        first.Exit();
        string cache = File.ReadAllText(_run.Cache);
        Assert.Contains("RECORDTYPE=events", cache);
        Assert.Contains("\"t\":\"cached\",\"p\":\"x\"", cache);
        Assert.Equal(0, _run.Count("packet"));

        MileFen.MileFen second = _run.Client();
        // The second client reads the same cache and, with short intervals, sends the records
        // logged by the first.
        second.InitSetTryIntervals(0, 1, 0);
        _run.Start(second);
        MileFenRun.WaitFor(() => _run.Has("  events: t=cached p=x") && _run.Has("  keyvals: si=s k=kc v=y"));
    }

    [Fact]
    public void CacheEndingRightAfterAKey_DoesNotStopStart()
    {
        _run.SyncedToday();
        // The cache is cut off right after a JSON key, with no colon or value; reading it at Start
        // must not throw.
        File.WriteAllText(_run.Cache, "RECORDTYPE=events\n{\"ti\"");
        Assert.Null(Xunit.Record.Exception(() => _run.Start(_run.Client())));
    }

    [Fact]
    public void FloatIsWrittenWithPointInCommaDecimalCulture()
    {
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        // German culture formats 1.5 as "1,5", so this checks that the JSON output keeps a point
        // whatever the thread culture is.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            JsonWriter json = new JsonWriter();
            json.Add("f", 1.5f);
            Assert.Equal("{\"f\":1.5}", json.GetResult());
        }
        finally
        {
            // Restored in finally so later tests on this thread keep the original culture.
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Fact]
    public void SecuredClient_GetsTemporaryCidThenSendsEncryptedPackets_IdZeroAdvancesCounter()
    {
        _run.SyncedToday();
        MileFen.MileFen client = _run.Client("key1");
        client.InitSetTryIntervals(0, 1, 0);
        // "key1" matches the server's key, so packets are encrypted and the cid comes by way of a
        // temporary cid.
        _run.Start(client);
        client.LogEvent("sec1");
        MileFenRun.WaitFor(() => _run.Has("  events: t=sec1"));
        client.LogEvent("sec2");
        // Waiting until IsSending is false lets the second packet finish before Exit, so the saved
        // counter is final.
        MileFenRun.WaitFor(() => _run.Has("  events: t=sec2") && !client.IsSending());
        client.Exit();
        Assert.Equal(1, _run.Count("temporary cid "));
        Assert.True(_run.Has("cid " + client.GetCid() + " to app1 (secured, temporary cid "
            + _run.Lines.First(l => l.StartsWith("temporary cid ")).Split(' ')[2] + ")"));
        Assert.Equal(0, _run.Count("packet plain"));
        // The saved secured counter must equal the number of secured packets the server logged;
        // for example, two packets leave it at 2.
        Assert.Equal(_run.Count("packet secured"), Config.LoadConfig(_run.Conf).m_SecCounter);
        Assert.True(_run.Count("packet secured") >= 2);
    }

    [Fact]
    public void SecuredClientWithWrongKey_GetsNoCid_KeepsRecords()
    {
        _run.SyncedToday();
        MileFen.MileFen client = _run.Client("wrong");
        // Intervals of 300..900 s mean no retry is due before Exit, so the refused record stays
        // unsent.
        client.InitSetTryIntervals(300, 900, 0);
        _run.Start(client);
        client.LogEvent("w1");
        MileFenRun.WaitFor(() => _run.Has("refused secured packet: does not decrypt with the key (cid none)"));
        client.Exit();
        Assert.Null(client.GetCid());
        // The refused record is kept and written to the cache on Exit.
        Assert.Contains("\"t\":\"w1\"", File.ReadAllText(_run.Cache));
    }

    [Fact]
    public void Answer112_DropsCid_ClientObtainsNewCid()
    {
        // Saves a cid the server does not know, so the first packet is refused with code 112.
        _run.SyncedToday("bogus");
        MileFen.MileFen client = _run.Client();
        client.InitSetTryIntervals(0, 1, 0);
        _run.Start(client);
        client.LogEvent("lost");
        // The client must drop the refused cid and obtain another; the wait ends only once the new
        // cid differs from the bogus one.
        MileFenRun.WaitFor(() => _run.Has("refused packet: unknown cid bogus (112)") && client.GetCid() != null
            && client.GetCid() != "bogus");
        client.LogEvent("after");
        MileFenRun.WaitFor(() => _run.Has("  events: t=after"));
        Assert.Equal(client.GetCid(), Config.LoadConfig(_run.Conf).m_Cid);
        // Packet lines carry the cid between spaces, which shows the later packet used the new
        // cid.
        Assert.Contains(_run.Lines, l => l.StartsWith("packet plain") && l.Contains(" cid=" + client.GetCid() + " "));
    }

    [Fact]
    public void RecordsGoInPacketsBelowPacketSize()
    {
        _run.SyncedToday();
        MileFen.MileFen client = _run.Client();
        // The third size acts as the packet limit here: every packet must report fewer than 400
        // bytes, so 20 events need at least two packets.
        client.InitSetSizes(1000000, 700000, 400);
        client.InitSetTryIntervals(0, 1, 0);
        _run.Start(client);
        for (int i = 0; i < 20; i++) client.LogEvent("event-number-" + i);
        MileFenRun.WaitFor(() => Enumerable.Range(0, 20).All(i => _run.Has("  events: t=event-number-" + i)));
        int[] sizes = _run.Lines.Where(l => l.StartsWith("packet")).Select(l => int.Parse(Regex.Match(l, "bytes=(\\d+)").Groups[1].Value)).ToArray();
        Assert.True(sizes.Length >= 2);
        Assert.All(sizes, s => Assert.True(s < 400));
    }

    [Fact]
    public void DayInfoGoesOnceADay_ForceDayInfoForcesIt_FakeValuesInHeaders()
    {
        // No synced config is written, so day info, including the Sys.Osname keyval, goes out at
        // start.
        MileFen.MileFen client = _run.Client();
        client.InitSetTryIntervals(0, 1, 0);
        client.SetFakeCountry("CZ", "10", "Brno");
        client.SetFakeDate(new DateTime(2020, 3, 4));
        client.SetFakeTz("+120");
        _run.Start(client);
        // Waiting until nothing is sending makes sure the later count sees every packet from the
        // first round.
        MileFenRun.WaitFor(() => _run.Count("  keyvals: k=Sys.Osname ") == 1 && !client.IsSending());
        client.LogEvent("later");
        MileFenRun.WaitFor(() => _run.Has("  events: t=later") && !client.IsSending());
        Assert.Equal(1, _run.Count("  keyvals: k=Sys.Osname "));
        // Every packet line must end with the fake time zone, country, region, city and date set
        // above, with the date written day first.
        Assert.All(_run.Lines.Where(l => l.StartsWith("packet")), l => Assert.EndsWith(
            " tz=+120 f_cnt=CZ f_reg=10 f_cit=Brno f_dat=04-03-2020", l));
        // Forces day info again even though it already went out today, which raises the count to
        // 2.
        client.ForceDayInfo();
        MileFenRun.WaitFor(() => _run.Count("  keyvals: k=Sys.Osname ") == 2);
    }

    [Fact]
    public void SizeLimitEvictsOldestRecords()
    {
        _run.SyncedToday();
        MileFen.MileFen client = _run.Client();
        // Ten events at 40 each make 400, over the 100 limit; keeping e8 and e9 totals 80, and
        // adding e7 would make 120, so e0 to e7 are dropped.
        client.InitSetSizes(100, 100, 65535); // each event "eN" counts 40
        _run.Start(client);
        for (int i = 0; i < 10; i++) client.LogEvent("e" + i);
        client.Exit();
        string cache = File.ReadAllText(_run.Cache);
        Assert.DoesNotContain("\"e7\"", cache);
        Assert.Contains("\"e8\"", cache);
        Assert.Contains("\"e9\"", cache);
    }

    [Fact]
    public void ThresholdCappedAtMaximum_StartsSendingBeforeSendInterval()
    {
        _run.SyncedToday();
        MileFen.MileFen client = _run.Client();
        client.InitSetSizes(80, 1000, 65535); // threshold becomes 80: two events "aN"
        _run.Start(client);
        client.LogEvent("a0");
        // One event (40) stays under the threshold of 80, so nothing is sent within 2.5 s; the
        // second reaches 80 and starts sending without waiting for the send interval.
        Thread.Sleep(2500);
        Assert.Equal(0, _run.Count("packet"));
        client.LogEvent("a1");
        MileFenRun.WaitFor(() => _run.Has("  events: t=a0") && _run.Has("  events: t=a1"), 10);
    }

    /// <summary>
    /// Each row gives raw min, max and send seconds, then the expected results. Negatives come back
    /// as 0, 600 and 1; a max below the min gives 300..900 with send 0; valid values stay as given.
    /// </summary>
    [Theory]
    [InlineData(-5, -1, -3, 0, 600, 1)]
    [InlineData(300, 200, 0, 300, 900, 0)]
    [InlineData(10, 20, 5, 10, 20, 5)]
    public void InitSetTryIntervals_BoundsValues(int min, int max, int send, int minSet, int maxSet, int sendSet)
    {
        MileFen.MileFen client = _run.Client();
        client.InitSetTryIntervals(min, max, send);
        // Sampled 50 times because the value may vary between calls; both getters return
        // milliseconds.
        for (int i = 0; i < 50; i++) Assert.InRange(client.GetTryInterval(), minSet * 1000, maxSet * 1000);
        Assert.Equal(sendSet * 1000, client.GetSendInterval());
    }
}

public class MileFenStTests : IDisposable
{
    readonly MileFenRun _run = new MileFenRun();

    public void Dispose() { _run.Dispose(); }

    [Fact]
    public void StaticWrapper_InitOnce_ThrowsBeforeInit_SendsThroughInstance()
    {
        // Call order is enforced: Start before Init throws with a message, while a log call before
        // Init throws NullReferenceException instead.
        Assert.Equal("MileFenSt was not inited.", Assert.Throws<Exception>(() => MileFenSt.Start()).Message);
        Assert.Throws<NullReferenceException>(() => MileFenSt.LogEvent("early"));
        _run.SyncedToday();
        MileFenSt.Init("app1", _run.Url, null, _run.Conf, _run.Cache, null);
        // Init may run only once; a second call throws even with different arguments.
        Assert.Equal("MileFenSt already inited.",
            Assert.Throws<Exception>(() => MileFenSt.Init("app2", _run.Url, null, _run.Conf, _run.Cache, null)).Message);
        // After Init but before Start, logging throws its own error.
        Assert.Equal("MileFen was not started.", Assert.Throws<Exception>(() => MileFenSt.LogEvent("early")).Message);
        MileFenSt.InitSetTryIntervals(0, 1, 0);
        MileFenSt.Start();
        try {
            MileFenSt.LogEventSub("s", "st1", "p");
            MileFenSt.LogKeyval("stk", 7);
            MileFenRun.WaitFor(() => _run.Has("  events: si=s t=st1 p=p") && _run.Has("  keyvals: k=stk v=7"));
            Assert.True(_run.Has("cid " + MileFenSt.GetCid() + " to app1 (plain)"));
        } finally {
            // Exit sits in finally so it runs even when an assertion fails.
            MileFenSt.Exit();
        }
    }
}
