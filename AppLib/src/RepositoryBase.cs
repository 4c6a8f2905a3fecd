/*
 * Base class for repositories that load and save settings either on a device, addressed by
 * TargetTunnel and TargetId, or in a file. A subclass starting an asynchronous device operation
 * stores its callback with SetDoneAction and reports completion with Done, and IsProcessing is
 * true in between. RepoChanged is raised through OnRepoChanged.
 */
using System;
using NLog;
using pclibCS.Protocol;

namespace AppLib
{
    public abstract class RepositoryBase : IDisposable
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private EventHandler<RepositoryResultEventArgs> _doneAction;
        /// <summary>
        /// Cleared by Done before the callback runs, so a SetDoneAction call made inside the
        /// callback can be detected and its new action kept.
        /// </summary>
        private bool _doneActionSet;

        public abstract void LoadFromDevice(EventHandler<RepositoryResultEventArgs> doneAction);
        public abstract void SaveToDevice(EventHandler<RepositoryResultEventArgs> doneAction);
        public abstract bool SaveToFile(string fileName);
        public abstract bool LoadFromFile(string fileName);

        public Tunnel TargetTunnel { get; set; }
        public uint? TargetId { get; set; }

        public event EventHandler<RepositoryResultEventArgs> RepoChanged;

        public virtual void Reset()
        {
        }

        /// <summary>
        /// True from SetDoneAction until a Done call whose callback does not register a new action.
        /// </summary>
        public virtual bool IsProcessing()
        {
            return _doneAction != null;
        }

        /// <summary>
        /// A null callback is rejected here, since Done invokes it without a check. Setting a new
        /// action replaces any pending one.
        /// </summary>
        protected void SetDoneAction(EventHandler<RepositoryResultEventArgs> doneAction)
        {
            if (doneAction == null)
            {
                throw new Exception("Done action cannot be null");
            }
            _doneAction = doneAction;
            _doneActionSet = true;
        }

        protected void Done(RepositoryResultEventArgs result)
        {
            logger.Info("RepositoryBase done action with result:{0}, info:{1}", result.Success, result.Info == null ? "" : result.Info.ToString());
            // The callback runs before the slot is cleared, so IsProcessing still returns true
            // inside it. A load or save the callback starts keeps its own slot. If the callback
            // throws, the slot stays set.
            _doneActionSet = false;
            _doneAction(this, result);
            if (!_doneActionSet)
                ClearDoneAction();
        }

        private void ClearDoneAction()
        {
            _doneAction = null;
        }

        protected virtual void OnRepoChanged(RepositoryResultEventArgs e)
        {
            // Copied to a local so a handler removed on another thread between the check and the
            // call cannot cause a null invocation.
            var handler = RepoChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public virtual void Dispose()
        {
        }
    }
}
