/*
 * Tests LnMain's connection life cycle: login, version and description checks, keep-alives,
 * disconnects by the user or the host, busy reporting and transaction sequences. Each test runs
 * against either a real LnHost.Host or a FakeHost that the test scripts message by message. Every
 * test instance creates its own folder with one online intercom in a rescue and a random camera
 * image. Cleanups are added to _cleanup and run in order by Dispose. Callbacks go through
 * LnDispatcher, a single background thread, so tests can check which thread raised an event.
 * Connect and Until poll with a limit instead of waiting a fixed time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AppLib;
using AppLib.SharedStrings;
using NLog;
using pclibCS;
using pclibCS.Connect;
using pclibCS.External;
using pclibCS.Protocol;
using pclibCS.Protocol.Transactions;
using Xunit;
using State = AppLib.LnMain.MainState;

// TransactionCollBase._processor is static: every in-process LnMain test shares the collection "LnMain" so none run at once.
[Collection("LnMain")]
public class LnMainTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "lnmain_" + Guid.NewGuid().ToString("N"));
    readonly List<Action> _cleanup = new List<Action>();
    readonly LnDispatcher _dispatcher = new LnDispatcher();
    /// <summary>
    /// Filled from Random(3) in the constructor, so every run serves the same 300000 bytes.
    /// </summary>
    readonly byte[] _image = new byte[300000];

    /// <summary>The application's UI thread: runs what it is handed on its own thread.</summary>
    class LnDispatcher : ILnDispatcher
    {
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        public readonly Thread Thread;
        public int Calls;

        public LnDispatcher()
        {
            // The loop runs the queued actions one at a time, in order. As a background thread it
            // does not keep the test process alive.
            Thread = new Thread(() => { foreach (var a in _queue.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            Thread.Start();
        }

        public void BeginInvoke(object sender, Delegate method, object[] args)
        {
            // This count lets SyncVersion_CallbacksOnProcessorThread assert that the dispatcher
            // was never used.
            Interlocked.Increment(ref Calls);
            // BeginInvoke only queues the action and returns. The handler runs later on Thread,
            // like a posted UI call.
            _queue.Add(() => method.DynamicInvoke(args));
        }
    }

    class SocatFactAttribute : FactAttribute
    {
        public SocatFactAttribute()
        {
            // Searches each ':'-separated PATH entry for socat. Without it, the USB test is
            // skipped instead of failing.
            if (!(Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Any(d => File.Exists(Path.Combine(d, "socat"))))
                Skip = "socat is not installed";
        }
    }

    public LnMainTests()
    {
        var camera = Path.Combine(_dir, "intercoms", "1", "camera", "0");
        Directory.CreateDirectory(camera);
        File.WriteAllText(Path.Combine(_dir, "host.config"), "description=LnServer\nuser.Admin=" + Const.DefaultPassword + "\n");
        File.WriteAllText(Path.Combine(_dir, "intercoms", "1", "state.txt"), "online=1\nbusy=0\nrescue=1\n");
        new Random(3).NextBytes(_image);
        File.WriteAllBytes(Path.Combine(camera, "image.jpg"), _image);
    }

    public void Dispose()
    {
        _cleanup.ForEach(a => a());
        // A folder that cannot be deleted is left behind rather than failing the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Each call starts another host on a free port over the same folder. _cleanup stops every host
    /// started, while _stopHost keeps only the latest, so a test can drop it mid-session.
    /// </summary>
    int StartHost(int version = 56)
    {
        var host = new LnHost.Host(_dir, version);
        int port = host.Start(0);
        _cleanup.Add(host.Stop);
        _stopHost = host.Stop;
        return port;
    }

    Action _stopHost;

    /// <summary>A host played by the test: answer gives the reply to a request, or null for none.</summary>
    int FakeHost(Func<Message, Message> answer)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _cleanup.Add(listener.Stop);
        new Thread(() =>
        {
            try
            {
                // Only one client is accepted. Each message is answered in turn until Read returns
                // null at end of stream.
                var stream = listener.AcceptTcpClient().GetStream();
                _cleanup.Add(stream.Dispose);
                Message m;
                while ((m = Message.Read(stream)) != null)
                {
                    var r = answer(m);
                    if (r != null)
                        Message.Write(stream, r);
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// These are the least a FakeHost must send for login to succeed: version 56, and a description
    /// listed in RemoteHostSupportedDescription.
    /// </summary>
    static Message LoginAnswers(Message m)
    {
        var r = m.Reply();
        if (m.Kind == "version") r.Args["version"] = "56";
        if (m.Kind == "auth") r.Args["description"] = "LnServer";
        return r;
    }

    LnMain NewMain(int port, string user = "Admin", string password = Const.DefaultPassword)
    {
        // The accepted host descriptions are separated by ';', and the real host reports LnServer.
        var main = new LnMain(null) { LocalClientDescription = "Tests", RemoteHostSupportedDescription = "LnServer;Other" };
        main.LoginContext.Address = "127.0.0.1";
        main.LoginContext.Port = (uint)port;
        main.LoginContext.Username = user;
        main.LoginContext.Password = password;
        // The cleanup disconnects only if the main is still connected at the end.
        _cleanup.Add(() => { if (main.IsConnected) main.Disconnect(); });
        return main;
    }

    /// <summary>Connects and returns what ConnectingCompleted reported, once State shows it too.</summary>
    Tuple<State, string> Connect(LnMain main, ILnDispatcher dispatcher = null)
    {
        Tuple<State, string> done = null;
        // Only the first report is kept if the event is raised more than once.
        main.ConnectingCompleted += (s, r) => done = done ?? Tuple.Create(s, r);
        main.Connect(ELnDpClientType.ServiceTool, dispatcher ?? _dispatcher);
        // State and IsConnecting may change after the event, so the wait covers all three.
        Until(() => done != null && main.State == done.Item1 && !main.IsConnecting);
        return done;
    }

    static void Until(Func<bool> condition, int ms = 10000)
    {
        var sw = Stopwatch.StartNew();
        // Polls every 20 ms up to the limit. The final Assert checks once more, so a timeout fails
        // with the condition still false.
        while (!condition() && sw.ElapsedMilliseconds < ms)
            Thread.Sleep(20);
        Assert.True(condition());
    }

    [Fact]
    public void Connect_Network_GoesThroughConnectedToAuthenticated()
    {
        int port = StartHost();
        var main = NewMain(port);
        var changes = new List<string>();
        main.PropertyChanged += (s, e) =>
        {
            if (new[] { "IsConnecting", "IsConnected", "IsAuthenticated" }.Contains(e.PropertyName))
                lock (changes) changes.Add(e.PropertyName + "=" + typeof(LnMain).GetProperty(e.PropertyName).GetValue(main));
        };

        var done = Connect(main);

        Assert.Equal(Tuple.Create(State.Authenticated, (string)null), done);
        // The list fixes the exact order of changes, including IsConnected being reported twice.
        Assert.Equal(new[] { "IsConnecting=True", "IsAuthenticated=False", "IsConnected=True", "IsConnected=True", "IsAuthenticated=True", "IsConnecting=False" }, changes);
        Assert.True(main.IsConnected && main.IsAuthenticated && !main.IsBusy);
        Assert.Equal("127.0.0.1:" + port, main.HostString);
        Assert.Equal("LnServer", main.RemoteHostDescription);
        // BusyString keeps the login text after connecting.
        Assert.Equal(Resources.LoggingIn, main.BusyString);
    }

    // Below 56 the login is "Admin" (the only account here) whatever the user name; from 56 on it is the user name.
    [Theory]
    [InlineData(55, State.Authenticated)]
    [InlineData(56, State.NotAuthenticated)]
    public void Login_AccountFollowsHostVersion(int version, State expected)
    {
        Assert.Equal(expected, Connect(NewMain(StartHost(version), "Tech")).Item1);
    }

    [Fact]
    public void Connect_NothingListening_NotConnected()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // A port is bound and released, so the connect attempt finds nothing listening.
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var main = NewMain(port);

        Assert.Equal(Tuple.Create(State.NotConnected, "It is not possible to connect to host."), Connect(main));
        // HostString stays null when no connection was made.
        Assert.Null(main.HostString);
        Assert.False(main.IsBusy || main.IsConnected);
    }

    [Fact]
    public void Connect_WrongPassword_NotAuthenticatedWithHostText()
    {
        var main = NewMain(StartHost(), "Admin", "nope");
        Assert.Equal(Tuple.Create(State.NotAuthenticated, "Wrong user name or password."), Connect(main));
        Assert.False(main.IsConnected || main.IsAuthenticated || main.IsBusy);
    }

    [Fact]
    public void Connect_UnsupportedHostDescription_NotAuthenticated()
    {
        var main = NewMain(StartHost());
        main.RemoteHostSupportedDescription = "OtherServer";
        Assert.Equal(Tuple.Create(State.NotAuthenticated, Resources.AuthorizationHostError), Connect(main));
        // The host's description is recorded even though it was not accepted.
        Assert.Equal("LnServer", main.RemoteHostDescription);
    }

    [Fact]
    public void Connect_UnsupportedProtocolVersion_DifferentProtocolVersions()
    {
        var done = Connect(NewMain(StartHost(57)));
        Assert.Equal(State.DifferentProtocolVersions, done.Item1);
        // The host reports 57, which this client does not accept, and the message names that
        // number.
        Assert.Contains("57", done.Item2);
    }

    // A host that refuses the version request (Rejected) vs. one that never answers it (Timeout).
    [Theory]
    [InlineData(true, State.NotAuthenticated, "Version refused")]
    [InlineData(false, State.DifferentProtocolVersions, "The host did not answer in time.")]
    public void Connect_VersionRequestFails(bool refuse, State expected, string text)
    {
        // hello is always answered. The version request is then refused with code 7, or left
        // unanswered, depending on refuse.
        int port = FakeHost(m => m.Kind == "hello" ? m.Reply() : refuse ? m.Reply(7, "Version refused") : null);
        var main = NewMain(port);
        // A 500 ms timeout lets the unanswered case end quickly.
        TransactionCollBase._processor.TransactionTimeout = 500;
        Assert.Equal(Tuple.Create(expected, text), Connect(main));
    }

    [Fact]
    public void Connect_WithoutDescriptions_Throws()
    {
        var main = NewMain(1);
        // Connect throws when either description is missing: first a null local one, then an empty
        // list of supported host descriptions.
        main.LocalClientDescription = null;
        Assert.Throws<Exception>(() => main.Connect(ELnDpClientType.ServiceTool, _dispatcher));
        main.LocalClientDescription = "Tests";
        main.RemoteHostSupportedDescription = "";
        Assert.Throws<Exception>(() => main.Connect(ELnDpClientType.ServiceTool, _dispatcher));
    }

    [Fact]
    public void InterruptConnection_WhileHostIsSilent_NotConnected()
    {
        int hellos = 0;
        var main = NewMain(FakeHost(m => { hellos++; return null; }));
        State? state = null;
        main.ConnectingCompleted += (s, r) => state = s;
        main.Connect(ELnDpClientType.ServiceTool, _dispatcher);
        // Waiting for the first message makes the interrupt arrive while the client is waiting for
        // an answer.
        Until(() => hellos == 1);

        main.InterruptConnection();

        Until(() => state != null, 5000);
        Assert.Equal(State.NotConnected, state);
        Assert.True(main.ConnectionWasInterrupted);
        Assert.False(main.IsConnecting);
    }

    [Fact]
    public void Disconnect_ByUser()
    {
        var main = NewMain(StartHost());
        Connect(main);
        int byUser = 0, byHost = 0;
        main.DisconnectedByUser += () => byUser++;
        main.DisconnectedByHost += () => byHost++;

        main.Disconnect();
        // Gives the disconnect events time to come through the dispatcher thread.
        Thread.Sleep(300);

        Assert.Equal(1, byUser);
        Assert.Equal(0, byHost);
        Assert.Equal(State.Disconnected, main.State);
        Assert.False(main.IsConnected || main.IsAuthenticated);
        Assert.Null(main.HostString);
    }

    [Fact]
    public void HostDrop_DisconnectedByHostThroughDispatcher()
    {
        var main = NewMain(StartHost());
        Connect(main);
        Thread raisedOn = null;
        main.DisconnectedByHost += () => raisedOn = Thread.CurrentThread;

        _stopHost();

        Until(() => raisedOn != null);
        // The host-drop event is handed to the dispatcher's thread and raised there.
        Assert.Same(_dispatcher.Thread, raisedOn);
        Assert.Equal(State.Disconnected, main.State);
        Assert.False(main.IsConnected);
        Assert.Equal("Disconnected by the host", main.ErrorString);
    }

    // Keep-alives go out every period; a host that answers none of them is taken as gone after the timeout.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void KeepAlive_PeriodAndTimeoutHonoured(bool hostAnswers)
    {
        int keepAlives = 0;
        var main = NewMain(FakeHost(m =>
        {
            if (m.Kind != "keepalive")
                return LoginAnswers(m);
            keepAlives++;
            return hostAnswers ? m.Reply() : null;
        }));
        // A keep-alive goes out every 100 ms, and the host counts as gone after 1000 ms without an
        // answer. Over the 2-second sleep that gives roughly 20 keep-alives when answered and
        // fewer once the link drops, hence the range 5 to 30.
        main.SetKeepAliveSendingPeriod(100);
        main.SetKeepAliveTimeout(1000);
        bool byHost = false;
        main.DisconnectedByHost += () => byHost = true;
        Assert.Equal(State.Authenticated, Connect(main).Item1);

        Thread.Sleep(2000);

        Assert.InRange(keepAlives, 5, 30);
        Assert.Equal(!hostAnswers, byHost);
        Assert.Equal(hostAnswers ? State.Authenticated : State.Disconnected, main.State);
    }

    [Fact]
    public void SecondLogin_ForcedLogoutThenDisconnectedByHost()
    {
        int port = StartHost();
        var first = NewMain(port);
        Connect(first);
        bool? forcedWhenDropped = null;
        // ForcedLogout is read inside the handler, at the moment of the drop.
        first.DisconnectedByHost += () => forcedWhenDropped = first.ForcedLogout;

        // Logging in with the same account pushes the first session out.
        Assert.Equal(State.Authenticated, Connect(NewMain(port)).Item1);

        Until(() => forcedWhenDropped != null);
        Assert.True(forcedWhenDropped);
        Assert.Equal(State.Disconnected, first.State);
    }

    // Connecting again after the host dropped the session must not handle the host's transactions twice.
    [Fact]
    public void ReconnectAfterHostDrop_ServerTransactionHandledOnce()
    {
        var log = new NLog.Targets.MemoryTarget { Layout = "${message}" };
        LogManager.Setup().LoadConfiguration(c => c.ForLogger().FilterMinLevel(LogLevel.Warn).WriteTo(log));
        // Clearing the configuration afterwards keeps the memory target out of later tests.
        _cleanup.Add(() => LogManager.Configuration = null);
        var first = NewMain(StartHost());
        Connect(first);
        _stopHost();
        Until(() => first.State == State.Disconnected);
        int port = StartHost();
        // The same LnMain reconnects to the new host on the new host's port.
        first.LoginContext.Port = (uint)port;
        Assert.Equal(State.Authenticated, Connect(first).Item1);
        bool dropped = false;
        first.DisconnectedByHost += () => dropped = true;

        // A second login forces the first session out. The count checks that the logout is logged
        // once, not once per earlier session.
        Connect(NewMain(port));

        Until(() => dropped);
        Assert.Single(log.Logs, l => l.StartsWith("Logged out by the host"));
    }

    [Fact]
    public void Busy_FromCallerAndFromProcessor()
    {
        var main = NewMain(StartHost());
        var busy = new List<string>();
        var progress = new List<int>();
        main.IsBusyChanged += b => busy.Add(b.ToString());
        main.BusyStringChanged += s => busy.Add(s);
        main.PropertyChanged += (s, e) => { if (e.PropertyName == "BusyProgress") progress.Add(main.BusyProgress); };
        // AsyncFuncStart and AsyncFuncDone report busy without any connection. The handlers see
        // True, then the text, then False.
        main.AsyncFuncStart("Printing");
        Assert.True(main.IsBusy);
        main.AsyncFuncDone();
        Assert.Equal(new[] { "True", "Printing", "False" }, busy);
        Connect(main);
        busy.Clear();
        progress.Clear();

        var tunnel = new Tunnel();
        bool? opened = null;
        // The sequence below runs through a tunnel opened to intercom 1, whose camera image the
        // host serves.
        tunnel.Open(1, ok => opened = ok);
        Until(() => opened != null);
        var target = Path.Combine(_dir, "image.jpg");
        bool? success = null;
        var seq = new Sequence(true, c => success = c.Success) { BusyString = "Reading image", Tunnel = tunnel };
        // With no module index given, /proc/camera returns module 0's image: the random bytes
        // written in the constructor.
        seq.Add(new RecvFile("/proc/camera", target));
        seq.Start();
        // The wait also covers busy clearing, so the last busy and progress changes are already
        // recorded.
        Until(() => success != null && !main.IsBusy);

        Assert.True(success);
        Assert.Equal(_image, File.ReadAllBytes(target));
        Assert.Equal(new[] { "True", "Reading image", "False" }, busy);
        // Progress starts at 0, passes at least one value in between, and ends at 100.
        Assert.Equal(0, progress.First());
        Assert.Contains(progress, p => p > 0 && p < 100);
        Assert.Equal(100, progress.Last());
    }

    // A failing transaction ends a stop-on-error sequence: the rest is not run.
    [Fact]
    public void Sequence_StopOnError_EndsAtFirstFailure()
    {
        var main = NewMain(StartHost());
        Connect(main);
        var completed = new List<TransactionErrorSourceType>();
        bool? success = null;
        var recv = new RecvFile("/proc/camera", Path.Combine(_dir, "x.jpg"));
        var seq = new Sequence(true, c => success = c.Success, (t, ok, src) => completed.Add(src), null, null);
        // This file does not exist, so the send fails locally. Because the sequence stops on
        // error, the receive never runs.
        seq.Add(new SendFile("/proc/camera", Path.Combine(_dir, "missing.txt")));
        seq.Add(recv);
        seq.Start();

        Until(() => success != null);
        Assert.False(success);
        Assert.Equal(TransactionErrorSourceType.Local, Assert.Single(completed));
        // The receive was never run: it shows no error and wrote no file.
        Assert.False(recv.Error || File.Exists(Path.Combine(_dir, "x.jpg")));
    }

    [SocatFact]
    public void Connect_Usb_ThroughPseudoTerminal()
    {
        var device = Path.Combine(_dir, "ttyLn");
        // socat links a pseudo-terminal at device to a TCP connection to the host, so the USB
        // connection type talks to the host through a serial-like device.
        var socat = Process.Start(new ProcessStartInfo("socat", "pty,link=" + device + ",raw,echo=0 tcp:127.0.0.1:" + StartHost()) { UseShellExecute = false });
        _cleanup.Add(() => { if (!socat.HasExited) socat.Kill(); });
        Until(() => File.Exists(device));
        var main = NewMain(0);
        main.LoginContext.Type = LnConnectType.Usb;
        main.LoginContext.Address = device;

        Assert.Equal(State.Authenticated, Connect(main).Item1);
        Assert.Equal(device, main.HostString);
        Assert.Equal("LnServer", main.RemoteHostDescription);
        main.Disconnect();
        main.LoginContext.Address = @"\\.\COM10";
        // FormatHostString strips the \\.\ prefix from the COM port name.
        Assert.Equal("COM10", main.FormatHostString());
    }

    [Fact]
    public void SyncVersion_CallbacksOnProcessorThread()
    {
        var main = NewMain(StartHost());
        main.SetSyncVersion();
        Thread completedOn = null;
        main.ConnectingCompleted += (s, r) => completedOn = Thread.CurrentThread;

        Assert.Equal(State.Authenticated, Connect(main).Item1);

        // In sync mode the dispatcher is never called, and the event runs on neither the
        // dispatcher's thread nor the test's thread.
        Assert.Equal(0, _dispatcher.Calls);
        Assert.NotSame(_dispatcher.Thread, completedOn);
        Assert.NotSame(Thread.CurrentThread, completedOn);
    }
}
