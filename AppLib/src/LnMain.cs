/*
 * Manages one client session with a remote host on top of DpProtocol. It validates settings, opens
 * the connection on a BackgroundWorker, then runs a Version transaction and an Auth transaction in
 * sequence before marking the session authenticated. Every step goes through OnStateChanged, which
 * updates the bindable properties, raises ConnectingCompleted and, once authenticated, starts the
 * optional DbCache. Busy text, progress and host disconnects from the processor are relayed into
 * properties and events for the UI. Connect requires RemoteHostSupportedDescription and
 * LocalClientDescription to be set first, and UseDatabase must be called before authentication
 * completes for the cache to start.
 */
using System;
using System.ComponentModel;
using System.Windows;
using pclibCS;
using pclibCS.Connect;
using pclibCS.Database.Cache;
using pclibCS.Database.Model;
using pclibCS.External;
using pclibCS.Protocol;
using pclibCS.Protocol.Transactions;
using AppLib.SharedStrings;
using Version = pclibCS.Protocol.Transactions.Version;

namespace AppLib
{
    public partial class LnMain : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared class logger; OnStateChanged writes every state transition here, at Error level
        /// when it carries an error and at Info level otherwise.
        /// </summary>
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        public const uint KeepAliveSendingPeriod = 10000; // 10 s
        public const uint KeepAliveTimeout = 1800000;      // 30 min

        /// <summary>
        /// A normal connect goes Connecting, then Connected once the transport opens, then
        /// Authenticated after Version and Auth succeed. NotConnected, DifferentProtocolVersions
        /// and NotAuthenticated end a failed attempt, and Disconnected ends a session.
        /// </summary>
        public enum MainState
        {
            Disconnected,
            Connecting,
            NotConnected,
            Connected,
            Authenticated,
            DifferentProtocolVersions,
            NotAuthenticated,
        }

        /// <summary>
        /// Owns the transport; created once in the constructor and reused by every Connect and
        /// Disconnect.
        /// </summary>
        DpProtocol _Processor;

        bool _UseDatabase;

        DbCache _database;
        ModelMapper _mapper;

        ELnDpClientType _clientType;

        bool _syncVersion;
        bool _isBusy;
        bool _isConnected;
        bool _isConnecting;

        String _BusyString;
        private bool _isAuthenticated;
        int _Progress;
        String _errorString;

        String _connectingString;
        String _hostString;
        int _busyProgress;

        MainState _state;

        /// <summary>
        /// Holds whichever sequence is running: first the one carrying the Version transaction,
        /// which CheckProtocolVersionCompleted then replaces with the one carrying Auth.
        /// </summary>
        Sequence _authSequence;
        Auth _authTran;
        Version _versionTran;
        /// <summary>
        /// A new worker is created for each Connect; only the opening of the transport runs on it.
        /// </summary>
        BackgroundWorker _connectionWorker;

        /// <summary>
        /// Zero until the setters are called; the values are passed to DpProtocol.Start on the next
        /// Connect, so a change takes effect only then.
        /// </summary>
        uint _keepAliveSendingPeriod;
        uint _keepAliveTimeout;
        ILnDispatcher _dispatcher;

        public LnConnect LoginContext { get; private set; }

        // async work
        public bool IsBusy
        {
            get { return _isBusy; }

            // Raises both PropertyChanged and IsBusyChanged on whatever thread assigns it, which
            // includes processor callbacks.
            private set
            {
                _isBusy = value;
                NotifyPropertyChanged("IsBusy");
                if (IsBusyChanged != null)
                    IsBusyChanged(value);
            }
        }

        public bool IsConnected
        {
            get { return _isConnected; }

            private set
            {
                _isConnected = value;
                NotifyPropertyChanged("IsConnected");
            }
        }
        public bool IsConnecting
        {
            get { return _isConnecting; }

            private set
            {
                _isConnecting = value;
                NotifyPropertyChanged("IsConnecting");
            }
        }

        public string BusyString
        {
            get { return _BusyString; }

            private set
            {
                // A null value is ignored, so the previous busy text stays visible.
                if (value != null)
                {
                    _BusyString = value;
                    NotifyPropertyChanged("BusyString");
                    if (BusyStringChanged != null)
                        BusyStringChanged(value);
                }
            }
        }

        public bool IsAuthenticated
        {
            get { return _isAuthenticated; }

            set
            {
                _isAuthenticated = value;
                NotifyPropertyChanged("IsAuthenticated");
            }
        }

        public int Progress
        {
            get { return _Progress; }

            private set
            {
                _Progress = value;
                NotifyPropertyChanged("Progress");
            }
        }

        public String ErrorString
        {
            get { return _errorString; }

            private set
            {
                _errorString = value;
                NotifyPropertyChanged("ErrorString");
            }
        }

        public string ConnectingString
        {
            get { return _connectingString; }

            private set
            {
                _connectingString = value;
                NotifyPropertyChanged("ConnectingString");
            }
        }

        public String HostString
        {
            get { return _hostString; }

            private set
            {
                _hostString = value;
                NotifyPropertyChanged("HostString");
            }
        }
        public int BusyProgress
        {
            get { return _busyProgress; }

            private set
            {
                _busyProgress = value;
                NotifyPropertyChanged("BusyProgress");
            }
        }

        // -----------------------

        #region Database

        private DbCache DbCache { get { return _database; } }
        public ModelMapper Mapper { get { return _mapper; } }

        #endregion

        public String LocalClientDescription { get; set; }
        public String RemoteHostSupportedDescription { get; set; }
        public String RemoteHostDescription { get; private set; }

        /// <summary>
        /// Reports false when no cache has been created.
        /// </summary>
        public bool IsSaving
        {
            get
            {
                if (DbCache != null && DbCache.IsSaving)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Assigned at the end of OnStateChanged, so handlers invoked during a transition still
        /// read the previous state.
        /// </summary>
        public MainState State { get { return _state; } }

        /// <summary>
        /// Occurs after any hasErrors property has been changed and bool is true if any db has any error
        /// </summary>
        public event Action<bool> DbHasErrorsChanged;

        public delegate void IsBusyChangedEventHandler(bool isBusy);
        public delegate void BusyStringChangedEventHandler(string busyString);
        /// <summary>
        /// Occurs after the client is disconnected by the host.
        /// </summary>
        public delegate void DisconnectedHandler();
        /// <summary>
        /// Occurs after the client is connected or cannot be connected.
        /// </summary>
        public delegate void ConnectingCompletedHandler(MainState state, String result);

        public event IsBusyChangedEventHandler IsBusyChanged;
        public event BusyStringChangedEventHandler BusyStringChanged;
        public event DisconnectedHandler DisconnectedByHost;
        public event DisconnectedHandler DisconnectedByUser;
        public event ConnectingCompletedHandler ConnectingCompleted;
        /// <summary>
        /// Occurs when the connecting process starts
        /// </summary>
        public event Action ConnectingStarted;

        /// <summary>
        /// Set true if user interrupt connection, returns true if the connection process was interrupted by the user.
        /// </summary>
        public bool ConnectionWasInterrupted { get; set; }

        /// <param name="timerFactory">A TimerFactory instance must be supplied for the library to function with a WPF client (use WpfHelpers.WpfTimerFactory). For other UI it should be ignored.</param>
        public LnMain(ILnTimerFactory timerFactory)
        {
            logger.Info("LnMain constructor");

            // LoginContext supplies the type, address, port, credentials and connection that
            // Connect and the handshake read later.
            LoginContext = new LnConnect();

            _Processor = DpProtocol.CreateInstance(timerFactory);
            // Publishes this processor through a static member of TransactionCollBase;
            // constructing a second LnMain replaces it.
            TransactionCollBase._processor = _Processor;

            // These three handlers stay subscribed for the object's lifetime, unlike
            // ServerTranCompleted, which is added and removed per session.
            _Processor.DisconnectedByHost += Processor_DisconnectedByHost;
            _Processor.IsBusyChanged += Processor_IsBusyChanged;
            _Processor.BusyProgressChanged += _Processor_BusyProgressChanged;
            _busyProgress = 0;
            _UseDatabase = false;
        }

        /// <summary>
        /// Paired with AsyncFuncDone for caller-driven work; it raises the same busy notifications
        /// that processor work does.
        /// </summary>
        public void AsyncFuncStart(String busyString)
        {
            IsBusy = true;
            BusyString = busyString;
        }
        public void AsyncFuncDone()
        {
            IsBusy = false;
        }

        public String FormatHostString()
        {
            // For network connections, Address and Port are joined by a colon, so Port 4000 ends
            // in ":4000".
            if (LoginContext.Type == LnConnectType.Network)
                return LoginContext.Address + ":" + LoginContext.Port;
            else
            {
                // Strips the four-character device prefix, so @"\\.\COM3" is shown as "COM3"; any
                // other address passes through unchanged.
                if (LoginContext.Address.StartsWith(@"\\.\"))
                    return LoginContext.Address.Substring(4, LoginContext.Address.Length - 4);
                else
                    return LoginContext.Address;
            }
        }

        public void Connect(ELnDpClientType clientType, ILnDispatcher dispatcher)
        {
            logger.Info("Attempt to connect");

            // Both descriptions are checked before any state changes, so a thrown exception leaves
            // the flags and State untouched.
            if (String.IsNullOrEmpty(RemoteHostSupportedDescription))
                throw new Exception("RemoteHostSupportedDescription property must be set");

            if (String.IsNullOrEmpty(LocalClientDescription))
                throw new Exception("LocalClientDescription property must be set");

            // Reset here so that an earlier interruption does not carry over into this attempt.
            ConnectionWasInterrupted = false;
            BusyString = FomatConnectingToString();

            _dispatcher = dispatcher;
            IsBusy = true;
            IsConnecting = true;
            IsAuthenticated = false;

            // State becomes Connecting before the worker starts; the rest of the handshake
            // continues from _connectionWorker_RunWorkerCompleted.
            OnStateChanged(MainState.Connecting);

            HostString = FormatHostString();
            RemoteHostDescription = null;
            _clientType = clientType;

            _connectionWorker = new BackgroundWorker();
            _connectionWorker.DoWork += _connectionWorker_DoWork;
            _connectionWorker.RunWorkerCompleted += _connectionWorker_RunWorkerCompleted;

            if (ConnectingStarted != null)
                ConnectingStarted();

            // Returns immediately; the outcome arrives later through ConnectingCompleted.
            _connectionWorker.RunWorkerAsync();
        }

        public void InterruptConnection()
        {
            ConnectionWasInterrupted = true;
            // The flag is set only here and cleared only in Connect, so callers can tell a user
            // interruption apart from a failed connect.
            _Processor.InterruptStart();
        }

        public void SetKeepAliveSendingPeriod(uint ms)
        {
            _keepAliveSendingPeriod = ms;
        }

        public void SetKeepAliveTimeout(uint ms)
        {
            _keepAliveTimeout = ms;
        }

        public void Disconnect()
        {
            logger.Info("Attempt to disconnect.");
            
            // Removed before Stop so that no server transaction is handled after the session ends.
            _Processor.ServerTranCompleted -= _Processor_ServerTranCompleted;
            _Processor.Stop();

            // The cache exists only after a successful authentication with the database enabled,
            // which is why it is checked for null.
            if (_UseDatabase && _database != null)
                StopDb();

            IsBusy = false;
            // Going through OnStateChanged clears IsConnected, HostString and IsAuthenticated
            // before DisconnectedByUser is raised synchronously.
            OnStateChanged(MainState.Disconnected);
            if (DisconnectedByUser != null)
                DisconnectedByUser();
        }

        /// <summary>
        /// Takes effect at the next Authenticated transition, where StartDb links this mapper and
        /// the cache to each other.
        /// </summary>
        public void UseDatabase(ModelMapper mapper)
        {
            _UseDatabase = true;

            _Processor.UseDatabase = true;
            _mapper = mapper;
        }

        /// <summary>
        /// When no cache exists, the callback is never invoked.
        /// </summary>
        public void DbSave(Action<bool> done)
        {
            if (DbCache != null)
                DbCache.Save(done);
        }
        /// <summary>
        /// This query and the ones below report false when no cache exists.
        /// </summary>
        public bool DbCanSave()
        {
            if (DbCache != null)
                return DbCache.CanSave();

            return false;
        }
        public bool DbIsDirty()
        {
            if (DbCache != null)
                return DbCache.DbDirty();

            return false;
        }
        public bool DbAreAllChangesOk()
        {
            if (DbCache != null)
                return DbCache.DbAllChangesAreOk();

            return false;
        }


        /// <summary>
        /// DbCache calls doneOne for each undone row and doneAll at the end.
        /// </summary>
        public void DbUndoAll(Action doneAll)
        {
            if (DbCache != null)
                DbCache.UndoAll(doneAll, doneOne);
        }

        public bool DbCanUndoAll()
        {
            if (DbCache != null)
                return DbCache.CanUndoAll();

            return false;
        }
        /// <summary>
        /// Also makes SetStopState run its failure handling on a background thread.
        /// </summary>
        public void SetSyncVersion()
        {
            _syncVersion = true;
            _Processor.SetSyncVersion();
        }

        /// <summary>
        /// Posts through the WPF application dispatcher, so undo table updates run asynchronously
        /// on the UI thread.
        /// </summary>
        private void doneOne(Object row, Boolean isLast)
        {
            // update Undo button and gui icons
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { _database.UndoTables(row, isLast); }));
        }

        // on error when connecting to host
        void StopConnecting()
        {
            // Called only from SetStopState, after a failed Version or Auth step.
            _Processor.Stop();
            IsBusy = false;
            OnStateChanged(MainState.Disconnected);
        }

        /// <summary>
        /// Records whether StartDb completed, so StopDb clears the mapper and the cache instance
        /// only when they were set up.
        /// </summary>
        bool _databaseStarted;

        void StartDb()
        {
            _database = DbCache.GetInstance();

            _database.IsConnected = true;
            _database.HasErrorsChanged += _database_HasErrorsChanged;
            _mapper.SetDatabaseCache(_database);
            _database.SetDbMapper(_mapper);
            // Raised once with false so that subscribers start from a no-error state.
            _database_HasErrorsChanged(false);
            _databaseStarted = true;
        }

        void _database_HasErrorsChanged(bool hasErrors)
        {
            if (DbHasErrorsChanged != null)
                DbHasErrorsChanged(hasErrors);
        }
        void StopDb()
        {
            // Unhooking the handler and setting IsConnected to false happen even if StartDb never
            // completed.
            _database.HasErrorsChanged -= _database_HasErrorsChanged;
            _database.IsConnected = false;

            if (_databaseStarted)
            {
                _mapper.ClearDatabaseCache();
                _database.ClearInstance();
            }

            _databaseStarted = false;
        }

        void _Processor_BusyProgressChanged(int busyProgress)
        {
            BusyProgress = busyProgress;
        }

        /// <summary>
        /// Processor busy state drives IsBusy and BusyString directly; a null busyString keeps the
        /// earlier text.
        /// </summary>
        void Processor_IsBusyChanged(bool value, string busyString)
        {
            IsBusy = value;
            BusyString = busyString;
        }

        void Processor_DisconnectedByHost()
        {
            // After Disconnected() runs, IsConnected is false, so a host disconnect reported after
            // a user Disconnect, or reported twice, is ignored.
            if (!IsConnected)
                return;

            if (_UseDatabase && _database != null)
                StopDb();

            // The event is posted through the ILnDispatcher given to Connect, while the state
            // change below runs on the current thread without waiting for it.
            _dispatcher.BeginInvoke(this, new Action(() =>
            {
                if (DisconnectedByHost != null)
                    DisconnectedByHost();
            }), new object[0]);

            OnStateChanged(MainState.Disconnected, true, "Disconnected by the host");
        }

        void OnConnectingCompleted(MainState state, string result)
        {
            if (ConnectingCompleted != null)
                ConnectingCompleted(state, result);
        }

        void CheckProtocolVersionCompleted(TransactionCollBase coll)
        {
            // ErrorCode 0 means the host accepted the protocol version. Otherwise, a Rejected
            // error source maps to NotAuthenticated and any other source maps to
            // DifferentProtocolVersions.
            if (_versionTran.ErrorCode == 0)
            {
                // the login name changed since protocol version 56
                _authSequence = new Sequence(true, AuthCompleted);
                _authSequence.BusyString = Resources.LoggingIn;
                // Hosts below version 56 get the fixed name "Admin" with Administrator type. For
                // example, VersionInt 55 sends Admin, while 56 sends LoginContext.Username as a
                // User.
                _authSequence.Add(_authTran = new Auth(_versionTran.VersionInt < 56 ? "Admin" : LoginContext.Username, 
                    LoginContext.Password, _clientType, _versionTran.VersionInt < 56 ? ELnDpAuthType.Administrator : ELnDpAuthType.User, LocalClientDescription));
                _authSequence.Start();
            }
            else
            {
                if (_versionTran.ErrorSource == TransactionErrorSourceType.Rejected)
                    OnStateChanged(MainState.NotAuthenticated, true, _versionTran.ErrorString);
                else
                    OnStateChanged(MainState.DifferentProtocolVersions, true, _versionTran.ErrorString);

                // Cleared here as well, because this failure path never reaches AuthCompleted.
                IsBusy = false;
                IsConnecting = false;
            }
        }

        void AuthCompleted(TransactionCollBase coll)
        {
            if (_authTran.ErrorCode == 0)
            {
                RemoteHostDescription = _authTran.RemoteDescription;

                // This is a substring match: a supported description "HostA HostB" accepts a
                // remote description "HostB". A null or empty setting accepts any host.
                if (String.IsNullOrEmpty(RemoteHostSupportedDescription) || RemoteHostSupportedDescription.Contains(_authTran.RemoteDescription))
                {
                    IsConnected = true;
                    IsAuthenticated = true;
                    OnStateChanged(MainState.Authenticated);
                }
                else
                {
                    OnStateChanged(MainState.NotAuthenticated, true, Resources.AuthorizationHostError);
                }
            }
            else
            {
                OnStateChanged(MainState.NotAuthenticated, true, _authTran.ErrorString);
            }

            // The busy and connecting flags are cleared on every outcome of Auth.
            IsBusy = false;
            IsConnecting = false;
        }

        private String FomatConnectingToString()
        {
            return String.Format(Resources.ConnectingTo, FormatHostString());
        }

        private void _connectionWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // e.Result holds the bool returned by DpProtocol.Start in _connectionWorker_DoWork.
            if (!((bool)e.Result))
            {

                IsBusy = false;
                IsConnecting = false;
                OnStateChanged(MainState.NotConnected, true, "It is not possible to connect to host.");
                return;
            }

            // Sets IsConnected to true for the open transport before the protocol version is
            // checked.
            OnStateChanged(MainState.Connected);

            _authSequence = new Sequence(true, CheckProtocolVersionCompleted);
            _authSequence.BusyString = Resources.LoggingIn;
            _authSequence.Add(_versionTran = new Version());
            _authSequence.Start();
        }

        private void _connectionWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a thread-pool thread, using the keep-alive values and dispatcher captured by
            // the setters and Connect; the bool from Start becomes e.Result.
            e.Result = _Processor.Start(LoginContext._connection, _keepAliveSendingPeriod, _keepAliveTimeout, _dispatcher);
        }

        private void OnStateChanged(MainState state)
        {
            OnStateChanged(state, false, null);
        }

        /// <summary>
        /// Reached only through OnStateChanged(MainState.Disconnected).
        /// </summary>
        private void Disconnected()
        {
            IsConnected = false;
            HostString = null;
            IsAuthenticated = false;
        }

        private void OnStateChanged(MainState state, Boolean error, String ErrorString)
        {
            if (error)
                logger.Error("State changed to : {0}, error : {1}, errorString : {2}", state.ToString(), error, ErrorString);
            else
                logger.Info("State changed to : {0}, error : {1}, errorString : {2}", state.ToString(), error, ErrorString);

            // Written to the field rather than the property, so no PropertyChanged is raised for
            // ErrorString; a transition without an error sets it to null.
            _errorString = ErrorString;
            
            switch (state)
            {
                case MainState.Disconnected:
                    Disconnected();
                    break;

                // NotConnected reports through ConnectingCompleted directly, whereas Disconnected
                // raises nothing here.
                case MainState.NotConnected:
                    HostString = null;
                    OnConnectingCompleted(state, ErrorString);
                    break;

                case MainState.Connected:
                    IsConnected = true;
                    break;

                case MainState.Authenticated:
                    // This handler is added on every Authenticated transition. Disconnect removes
                    // it; after a disconnect by the host it is still there, so it is removed first.
                    _Processor.ServerTranCompleted -= _Processor_ServerTranCompleted;
                    _Processor.ServerTranCompleted += _Processor_ServerTranCompleted;

                    if (_UseDatabase)
                        StartDb();

                    OnConnectingCompleted(state, ErrorString);
                    break;

                // Both failure states stop the processor and report through SetStopState. In the
                // synchronous path, StopConnecting's nested Disconnected transition runs first,
                // and this call then sets _state, so State ends as DifferentProtocolVersions or
                // NotAuthenticated.
                case MainState.DifferentProtocolVersions:
                    SetStopState(state);
                    break;

                case MainState.NotAuthenticated:
                    SetStopState(state);
                    break;
            }


            // Set after the switch, so any nested transition made inside it is overwritten by this
            // one.
            _state = state;
        }

        private void SetStopState(MainState state)
        {
            if (_syncVersion)
            {
                // In sync-version mode, the stop and the completion callback run on a background
                // thread. Handlers must marshal to the UI themselves. The message is copied first, as below.
                String str = ErrorString;
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += (object a, DoWorkEventArgs b) =>
                {
                    StopConnecting();
                    OnConnectingCompleted(state, str);
                };
                bw.RunWorkerAsync();
            }
            else
            {
                // StopConnecting passes through the Disconnected transition, which sets the error
                // string to null, so the message must be read before that call.
                String str = ErrorString;
                StopConnecting();
                OnConnectingCompleted(state, str);
            }
        }

        /// <summary>
        /// Does nothing without subscribers; it is raised on the calling thread, which may be a
        /// worker or processor thread rather than the UI thread.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool ForcedLogout { get; set; }
    }
}
