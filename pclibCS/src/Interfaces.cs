using System;

namespace pclibCS
{
    /// <summary>
    /// Creates the periodic timers the processor needs (keep-alive). A UI client hands in a factory
    /// whose timers tick on its UI thread; null means plain System.Threading timers.
    /// </summary>
    public interface ILnTimerFactory
    {
        IDisposable CreateTimer(uint periodMs, Action tick);
    }

    /// <summary>
    /// Runs a callback on the client's own thread (for WPF: Dispatcher.BeginInvoke).
    /// </summary>
    public interface ILnDispatcher
    {
        void BeginInvoke(object sender, Delegate method, object[] args);
    }
}
