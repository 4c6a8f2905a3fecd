using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CmdGetCameraImage;
using pclibCS.Protocol;
using Xunit;

/// <summary>A host stand-in on a free port over a data folder made here (lifts 1 to 6, see Make).</summary>
public class SampleHost : IDisposable
{
    /// <summary>
    /// The folder name is unique per instance, and Dispose removes the folder with all its
    /// contents.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));
    public readonly LnHost.Host Host;
    public readonly int Port;

    public SampleHost()
    {
        Make();
        // The second argument is the host's protocol version, as StartHost in the LnMain tests
        // names it. Make has already filled Dir before the host is given that folder.
        Host = new LnHost.Host(Dir, 56);
        // Port 0 lets the host pick a free port. The returned number is what every test passes
        // with -p.
        Port = Host.Start(0);
    }

    public void Dispose()
    {
        Host.Stop();
        Directory.Delete(Dir, true);
    }

    /// <summary>
    /// Maps a path relative to the data folder to a full path. Tests use it to read the images the
    /// program should have copied.
    /// </summary>
    public string P(string path) { return Path.Combine(Dir, path); }

    void Write(string path, string text)
    {
        // Parent folders are created first, so a nested path such as
        // intercoms/1/camera/0/image.jpg can be written in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(P(path)));
        File.WriteAllText(P(path), text);
    }

    /// <summary>Lift n (number 555000n): 1 online in a rescue, modules 0 and 2 with images, 1 without; 2 offline;
    /// 3 busy; 4 not in a rescue; 5 of type To4; 6 without camera modules.</summary>
    void Make()
    {
        Write("host.config", "description=LnServer\nuser.Admin=" + AppLib.Const.DefaultPassword + "\n");
        // The tables are tab-separated. Each LIFT row's tel_num_id points at the TEL_NUM row with
        // the same Id, and that row holds the contact number the tests pass. Lift 5 is the only
        // To4.
        Write("tables/LIFT.txt", "Id\tlift_id\tlift_type\ttel_num_id\n1\tA1\tTo8\t1\n2\tB1\tTo8\t2\n3\tC1\tTo8\t3\n4\tD1\tTo8\t4\n5\tE1\tTo4\t5\n6\tF1\tTo8\t6\n");
        Write("tables/TEL_NUM.txt", "Id\ttel_num\n1\t5550001\n2\t5550002\n3\t5550003\n4\t5550004\n5\t5550005\n6\t5550006\n");
        // Intercom i+1 gets states[i]. Intercom 2 is offline, 3 is busy and 4 is not in a rescue.
        // Intercoms 5 and 6 share intercom 1's state and fail for other reasons: type, or no
        // camera folder.
        string[] states = { "online=1\nrescue=1", "online=0", "online=1\nbusy=1\nrescue=1", "online=1\nrescue=0", "online=1\nrescue=1", "online=1\nrescue=1" };
        for (int i = 0; i < states.Length; i++)
            Write("intercoms/" + (i + 1) + "/state.txt", states[i]);
        Write("intercoms/1/camera/0/image.jpg", "JPEG module 0");
        // Module 1 exists but holds no image. -n is one-based, so -n 2 reaches this module and
        // exits 18.
        Directory.CreateDirectory(P("intercoms/1/camera/1"));
        Write("intercoms/1/camera/2/image.jpg", "JPEG module 2");
        // Intercom 3 does have an image, so its failure comes from the busy flag and not from a
        // missing file.
        Write("intercoms/3/camera/0/image.jpg", "JPEG busy");
    }
}

/// <summary>
/// xUnit makes a new instance per test, so each test gets a fresh output path and Dispose removes
/// only that test's file.
/// </summary>
public class CmdGetCameraImageTests : IClassFixture<SampleHost>, IDisposable
{
    readonly SampleHost host;
    readonly string output = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N") + ".jpg");

    public CmdGetCameraImageTests(SampleHost host) { this.host = host; }
    public void Dispose() { File.Delete(output); }

    /// <summary>Runs the program as users do (mono, its own process); returns the exit code and stdout.</summary>
    static Tuple<int, string> Run(string args)
    {
        // CodeBase is a file URI. LocalPath turns it into a path that mono can run.
        var exe = new Uri(typeof(GetCameraImageCmd).Assembly.CodeBase).LocalPath;
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var p = Process.Start(psi))
        {
            // stderr is drained asynchronously while stdout is read to the end. Neither pipe can
            // fill up and stall the child while the other is being read.
            var err = p.StandardError.ReadToEndAsync();
            var text = p.StandardOutput.ReadToEnd();
            // A hung program fails the test after 60 seconds instead of blocking the run.
            Assert.True(p.WaitForExit(60000));
            // stderr text follows stdout, so Contains matches a message printed on either stream.
            return Tuple.Create(p.ExitCode, text + err.Result);
        }
    }

    /// <summary>
    /// The output path is quoted so a temp folder with spaces stays one argument.
    /// </summary>
    Tuple<int, string> RunOn(int port, string args) { return Run("-p " + port + " -o \"" + output + "\" " + args); }

    [Theory]
    [InlineData("5550001", "intercoms/1/camera/0/image.jpg")]
    [InlineData("-n 3 5550001:A1", "intercoms/1/camera/2/image.jpg")] // index 2 sent to /proc/camera selects module 2
    public void Download_SavesTheIntercomsImage(string args, string image)
    {
        // The second case appends :A1, the lift_id of lift 1. A mismatched lift_id such as B1
        // exits 13 in the failure tests.
        var r = RunOn(host.Port, args);
        Assert.Equal(0, r.Item1);
        Assert.Contains("Image was successfully downloaded", r.Item2);
        // A byte-for-byte match with the file the host served proves that the right module's image
        // was saved.
        Assert.Equal(File.ReadAllBytes(host.P(image)), File.ReadAllBytes(output));
    }

    [Theory]
    [InlineData("5550001", 11, "cannot be created")] // -o in a missing folder
    [InlineData("", 12, "No intercom was specified.")]
    [InlineData("5559999", 13, "Intercom '5559999' was not found.")]
    [InlineData("5550001:B1", 13, "was not found.")]
    [InlineData("5550005", 20, "type is not")]
    [InlineData("5550002", 14, "Tunnel was not opened.")]
    [InlineData("5550003", 16, "Intercom is busy.")]
    [InlineData("-n 1 5550003", 16, "Intercom is busy.")]
    [InlineData("-n 5 5550001", 17, "Camera module number '5' was not found.")]
    [InlineData("-n 2 5550001", 18, "Image cannot be downloaded from the camera.")]
    [InlineData("5550004", 19, "only during active rescue process.")]
    [InlineData("5550006", 10, "error ( 3, 'No camera module 0.')")]
    public void Failure_ExitsWithItsCode(string args, int code, string text)
    {
        // Exit 11 needs an output folder that does not exist, so this case builds its own -o
        // instead of using RunOn's.
        var r = code == 11 ? Run("-p " + host.Port + " -o " + Path.Combine(host.Dir, "none", "x.jpg") + " " + args) : RunOn(host.Port, args);
        Assert.Equal(code, r.Item1);
        Assert.Contains(text, r.Item2);
        // No failure may leave a file behind at the output path.
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void HostThatStopsAnswering_Exits15()
    {
        // Passes everything to the host but the file read, which is never answered.
        var proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        Task.Run(() =>
        {
            using (var c = proxy.AcceptTcpClient())
            using (var h = new TcpClient("127.0.0.1", host.Port))
            {
                // Replies from the host are copied straight back to the program in the background.
                h.GetStream().CopyToAsync(c.GetStream());
                Message m;
                // Whole messages from the program are forwarded until Read returns null at end of
                // stream. Only file.recv is held back, so login and the tunnel succeed but the
                // image read goes unanswered.
                while ((m = Message.Read(c.GetStream())) != null)
                    if (m.Kind != "file.recv")
                        Message.Write(h.GetStream(), m);
            }
        });
        // The program is pointed at the relay's port, not the host's.
        var r = RunOn(((IPEndPoint)proxy.LocalEndpoint).Port, "5550001");
        proxy.Stop();
        Assert.Equal(15, r.Item1);
        Assert.Contains("Image cannot be downloaded.", r.Item2);
    }

    [Theory]
    [InlineData("--help", "")]
    [InlineData("-n x 5550001", "Option '-n' has a bad value 'x'.")]
    public void Usage_ShownForHelpAndParseError(string args, string error)
    {
        var r = Run(args);
        Assert.Equal(1, r.Item1);
        // Both --help and a parse error print the version banner and the full usage, then exit 1.
        // A parse error also prints its own message.
        Assert.StartsWith("CmdGetCameraImage 5.0.0", r.Item2);
        Assert.Contains("Usage: CmdGetCameraImage.exe [Options] intercom_contact_number", r.Item2);
        foreach (var o in new[] { "-o, --Output-file", "-n, --Camera-module-number=1 - 8", "-s, --Server-address", "-p, --Server-port", "-u, --User-name", "-w, --Password", "--help" })
            Assert.Contains(o, r.Item2);
        Assert.Contains(error, r.Item2);
    }

    [Theory]
    [InlineData(false, "NotAuthenticated - Wrong user name or password.")]
    [InlineData(true, "NotConnected - It is not possible to connect to host.")]
    public void LoginFailure_ExitsNonZero(bool unreachable, string text)
    {
        int port = host.Port;
        if (unreachable)
        {
            // A port is bound and released at once, so the login attempt is most likely refused.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
        }
        // The wrong password is used in both cases. When nothing listens, the connection fails
        // before the password is ever checked, and the exit code is still 2.
        var r = Run("-p " + port + " -w wrong 5550001");
        Assert.Equal(2, r.Item1);
        Assert.Contains("Cannot log in to 127.0.0.1:" + port + " as 'Admin': " + text, r.Item2);
    }
}
