// MileFen example: logs a few events and key-values to a statistics server, waits until they are sent, exits.
// Usage: MileFenExample.exe http://127.0.0.1:18000/ [key]
using System;
using System.IO;
using System.Threading;

class Program
{
    static int Main(string[] args)
    {
        // A new folder for each run, so the config and cache files start empty; the folder is
        // deleted at the end.
        string dir = Path.Combine(Path.GetTempPath(), "MileFenExample-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The key is the optional second argument, null when it is absent.
        MileFen.MileFen stats = new MileFen.MileFen("MileFenExample", args[0], args.Length > 1 ? args[1] : null,
            Path.Combine(dir, "config.xml"), Path.Combine(dir, "cache.txt"), null);
        stats.InitSetTryIntervals(1, 2, 0);
        stats.Start();
        stats.LogEvent("App.Start");
        stats.LogEventSub("window1", "Window.Show", "Settings");
        stats.LogKeyval("App.Version", "1.0.0");
        stats.LogEvent("Command.Execute", "Connect", 2);
        // Waits at most 40 × 500 ms = 20 s for the queued records to be sent.
        for (int i = 0; i < 40 && stats.IsSending(); i++)
            Thread.Sleep(500);
        bool sent = !stats.IsSending();
        Console.WriteLine("cid {0}; {1}", stats.GetCid(), sent ? "all records sent" : "not sent, kept in the cache file");
        stats.Exit();
        Directory.Delete(dir, true);
        // Exit code 0 when nothing was left sending, 1 otherwise.
        return sent ? 0 : 1;
    }
}
