using System;

namespace AppLib
{
    public class RepositoryResultEventArgs : EventArgs
    {
        public object Info { get; set; }
        public bool Success { get; set; }

        public bool DisconnectedByHost { get; set; }
    }
    /// <summary>
    /// Represents repository that can be lazy-loaded
    /// </summary>
    public abstract class RepositoryBaseLazy : RepositoryBase
    {
        protected bool loaded;

        public abstract bool Ready { get; }

        protected abstract void LoadFromDeviceImpl(EventHandler<RepositoryResultEventArgs> doneAction);

        public void RemoveLazy()
        {
            loaded = false;
        }
        /// <summary>
        /// loader version - loads only if needed
        /// </summary>
        public override void LoadFromDevice(EventHandler<RepositoryResultEventArgs> doneAction)
        {
            if (!loaded)
            {
                SetDoneAction(doneAction);
                // The flag is set as the load starts, so a second call made before completion
                // takes the cached branch. A failed load clears it, so the next call loads again.
                loaded = true;
                EventHandler<RepositoryResultEventArgs> done = (s, e) => { loaded = e.Success; doneAction(s, e); };
                SetDoneAction(done);
                LoadFromDeviceImpl(done);
            }
            else
            {
                var e = new RepositoryResultEventArgs() { Success = true };
                // In the cached branch doneAction is invoked directly and must not be null.
                doneAction(this, e);
                OnRepoChanged(e);
            }
        }

        public override void Reset()
        {
            loaded = false;
            // The flag is cleared first so a reload after base.Reset really hits the device.
            base.Reset();
        }
    }
}
