// Stand-in for the lift server the tools log in to: starts LnHost.Host on 127.0.0.1.
using System;
using System.IO;
using System.Threading;

namespace LnHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 7008, version = 56;
            string data = null;
            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (args[i] == "--port" && value != null)
                    port = int.Parse(value);
                else if (args[i] == "--version" && value != null)
                    version = int.Parse(value);
                else if (args[i] == "--data" && value != null)
                    data = value;
                else
                {
                    Console.Error.WriteLine("usage: LnHost.exe [--port N] [--version 56] [--data DIR]");
                    return 2;
                }
            }
            if (data == null)
            {
                // the data/ folder beside the project, from its bin/<slot>/<config>/net48 output
                string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                data = Directory.Exists(Path.Combine(exeDir, "data")) ? Path.Combine(exeDir, "data") : Path.Combine(exeDir, "..", "..", "..", "data");
            }

            var host = new Host(data, version);
            port = host.Start(port);
            Console.WriteLine("LnHost: protocol version {0}, data {1}, listening on 127.0.0.1:{2}", version, Path.GetFullPath(data), port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
