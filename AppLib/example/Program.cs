/*
 * The main thread acts as the library's dispatcher. BeginInvoke queues each callback, and the loop
 * in Main runs the queued callbacks while it polls LnMain.State and prints each new state. The
 * ConnectingCompleted handler also queues its work, so its output and the done flag happen on the
 * main thread. An authenticated session is disconnected at the end.
 */
using System;
using System.Collections.Concurrent;
using AppLib;
using pclibCS;
using pclibCS.External;

namespace AppLibExample
{
    /// <summary>
    /// Connects to the host as an application does (LnApp.LnMain), prints each state change and the host's
    /// description, then disconnects. Arguments: host port user password.
    /// </summary>
    static class Program
    {
        /// <summary>The application's "UI thread": the main thread runs what the library hands it.</summary>
        class MainThreadDispatcher : ILnDispatcher
        {
            public readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();

            public void BeginInvoke(object sender, Delegate method, object[] args)
            {
                // Only queues the call; it runs when the Main loop takes it, so the library's
                // thread does not wait for it.
                Queue.Add(() => method.DynamicInvoke(args));
            }
        }

        static int Main(string[] args)
        {
            // Exit codes are 2 for wrong usage, 1 when the login did not end Authenticated, and 0
            // otherwise.
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: AppLibExample.exe host port user password");
                return 2;
            }
            var dispatcher = new MainThreadDispatcher();
            bool done = false;
            var main = new LnMain(null);
            // Set before any other use, because the library reads the shared instance from LnApp.
            LnApp.LnMain = main;
            main.LocalClientDescription = "AppLibExample";
            main.RemoteHostSupportedDescription = "LnServer";
            main.SetKeepAliveSendingPeriod(LnMain.KeepAliveSendingPeriod);
            main.SetKeepAliveTimeout(LnMain.KeepAliveTimeout);
            main.LoginContext.Address = args[0];
            main.LoginContext.Port = uint.Parse(args[1]);
            main.LoginContext.Username = args[2];
            main.LoginContext.Password = args[3];

            main.BusyStringChanged += text => Console.WriteLine("  busy: {0}", text);
            main.ConnectingCompleted += (state, result) => dispatcher.Queue.Add(() =>
            {
                Console.WriteLine("connecting completed: {0}{1}", state, result == null ? "" : ", " + result);
                if (state == LnMain.MainState.Authenticated)
                    Console.WriteLine("host description: {0}", main.RemoteHostDescription);
                done = true;
            });
            main.DisconnectedByUser += () => Console.WriteLine("disconnected by the user");

            var shown = main.State;
            Console.WriteLine("state {0}", shown);
            main.Connect(ELnDpClientType.ServiceTool, dispatcher);
            // Runs until done is set and the current state has been shown, so a state change in
            // the same pass as completion is still printed.
            while (!done || main.State != shown)
            {
                Action a;
                // The 10 ms timeout keeps the state polling below running when nothing is queued.
                if (dispatcher.Queue.TryTake(out a, 10))
                    a();
                if (main.State != shown)
                    Console.WriteLine("state {0}", shown = main.State);
            }

            bool ok = main.State == LnMain.MainState.Authenticated;
            if (ok)
            {
                main.Disconnect();
                Console.WriteLine("state {0}", main.State);
            }
            return ok ? 0 : 1;
        }
    }
}
