using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using AppLib;
using CommandLine;
using pclibCS;
using pclibCS.Database.Model;
using pclibCS.External;
using pclibCS.Protocol.Transactions;
using serverModelLib;

namespace CmdBase
{
    public interface ICommonCmd
    {
        /// <summary>Runs the command on a logged-in connection; the result is the process exit code.</summary>
        int Run(CommonCmd cmd, CommonOptions options);
    }

    /// <summary>
    /// Runs one command line tool: parses the options, logs in to the server through LnMain (sync-version
    /// mode: callbacks run on the protocol's own thread), runs CustomCmd and disconnects. The exit code is
    /// CustomCmd's result; 1 when the usage was shown instead (--help or a wrong argument), 2 when the login failed.
    /// </summary>
    public class CommonCmd
    {
        /// <summary>The server description the commands accept.</summary>
        const string SupportedServerDescription = "LnServer";
        const int LoginTimeoutMs = 60000;

        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        LnMain _lnMain;
        bool _progress;

        public ICommonCmd CustomCmd { get; set; }

        public static CommonCmd CreateInstance()
        {
            return new CommonCmd();
        }

        /// <param name="useDatabase">Whether the command reads the server's tables (GetRepository, GetItems).</param>
        public int Run(string[] args, CommonOptions options, bool useDatabase)
        {
            int ret = Execute(args, options, useDatabase);
            Environment.ExitCode = ret;
            return ret;
        }

        int Execute(string[] args, CommonOptions options, bool useDatabase)
        {
            if (!new Parser(Console.Out).ParseArguments(args, options))
                return 1;

            _lnMain = new LnMain(null);
            _lnMain.SetSyncVersion();
            if (useDatabase)
                _lnMain.UseDatabase(new ModelMapper());
            _lnMain.SetKeepAliveSendingPeriod(LnMain.KeepAliveSendingPeriod);
            _lnMain.SetKeepAliveTimeout(LnMain.KeepAliveTimeout);
            _lnMain.LoginContext.Address = options.Server;
            _lnMain.LoginContext.Port = (uint)options.Port;
            _lnMain.LoginContext.Username = options.User;
            _lnMain.LoginContext.Password = options.Password;
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            _lnMain.LocalClientDescription = asm.GetName().Name + " " + L8Version.L8Version.Version5;
            _lnMain.RemoteHostSupportedDescription = SupportedServerDescription;

            var completed = new ManualResetEvent(false);
            LnMain.MainState state = LnMain.MainState.Connecting;
            string result = null;
            _lnMain.ConnectingCompleted += (s, r) =>
            {
                state = s;
                result = r;
                completed.Set();
            };
            Debug("Connecting to {0}:{1}.", options.Server, options.Port);
            _lnMain.Connect(ELnDpClientType.CommandLine, new PlainDispatcher());
            if (!completed.WaitOne(LoginTimeoutMs))
                _lnMain.InterruptConnection();

            if (state != LnMain.MainState.Authenticated)
            {
                SetConsoleColor(ConsoleColor.Red);
                WriteLine("Cannot log in to {0}:{1} as '{2}': {3}{4}", options.Server, options.Port, options.User, state,
                    string.IsNullOrEmpty(result) ? "" : " - " + result);
                ResetConsoleColor();
                return 2;
            }

            try
            {
                return CustomCmd.Run(this, options);
            }
            finally
            {
                _lnMain.Disconnect();
            }
        }

        public void WriteLine(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }

        /// <summary>A line of the command's result: written and logged.</summary>
        public void OutLine(string format, params object[] args)
        {
            logger.Info(format, args);
            Console.WriteLine(format, args);
        }

        /// <summary>Goes to the log only.</summary>
        public void Debug(string format, params object[] args)
        {
            logger.Debug(format, args);
        }

        public void SetConsoleColor(ConsoleColor color)
        {
            Console.ForegroundColor = color;
        }

        public void ResetConsoleColor()
        {
            Console.ResetColor();
        }

        public IEntityRepository<T> GetRepository<T>() where T : class, new()
        {
            return new EntityRepository<T>(_lnMain.Mapper);
        }

        /// <summary>Every entity of the repository, waiting for the read; empty when it failed.</summary>
        public IList<T> GetItems<T>(IEntityRepository<T> repository)
        {
            IList<T> items = null;
            var done = new ManualResetEvent(false);
            repository.GetAll(list =>
            {
                items = list;
                done.Set();
            });
            done.WaitOne();
            if (items == null)
                Debug("Reading {0} failed.", typeof(T).Name);
            return items ?? new List<T>();
        }

        /// <summary>
        /// Waits while condition(i) holds (i counts the periods), at most count periods of periodMs; returns
        /// whether it ended before that.
        /// </summary>
        public bool WaitForTransactions(int periodMs, int count, Func<int, bool> condition)
        {
            for (int i = 0; i < count; i++)
            {
                if (!condition(i))
                    return true;
                Thread.Sleep(periodMs);
            }
            return !condition(count);
        }

        /// <summary>As WaitForTransactions, for the transaction tr; with progress a dot is shown per period.</summary>
        public bool WaitForTransaction(Transaction tr, bool progress, int periodMs, int count, Func<int, bool> condition)
        {
            bool ok = WaitForTransactions(periodMs, count, i =>
            {
                if (progress && _progress && i > 0)
                    Console.Error.Write(".");
                return condition(i);
            });
            if (!ok)
                Debug("{0} got no answer in time.", tr.GetType().Name);
            return ok;
        }

        public void StartProgress()
        {
            _progress = true;
        }

        /// <summary>Ends the progress line.</summary>
        public void ResetProgress()
        {
            if (_progress)
                Console.Error.WriteLine();
            _progress = false;
        }

        class PlainDispatcher : ILnDispatcher
        {
            public void BeginInvoke(object sender, Delegate method, object[] args)
            {
                method.DynamicInvoke(args);
            }
        }
    }
}
