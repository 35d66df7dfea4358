using System;
using System.Collections.Generic;
using System.Linq;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Login;
using static Communication.Common.Api.Requests.ResponseState;
using Communication.Common.Client;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.Pairing;
using Communication.REST.RestApi.Shared;
using Communication.REST.Security;
using Communication.REST.Service;
using Communication.REST.State.States;
using Communication.REST.WebSocket;
using Version = Communication.Common.Data.Version;

namespace Communication.REST.State
{
    /// <summary>
    /// Represents the state based on which the current behaviour of a <see cref="Client.RestApiClient"/> is determined.
    /// </summary>
    /// <remarks>
    /// <para>
    /// An instance is expected to be shared among all associated components (e.g. <see cref="AbstractState"/>, <see cref="Client.RestApiClient"/>).
    /// However, instance members are not generally made thread-safe. There are synchronisation points for some
    /// critical read/write operations for specific members only.
    /// </para>
    /// </remarks>
    internal class Context : IDisposable
    {
        #region Public Properties

        /// <summary>
        /// Base arguments for rebuilding a connection after the initial connect; cleared to null on
        /// dispose.
        /// </summary>
        public ConnectArguments ReconnectArgumentsBase { get; set; }

        public string DeviceId { get; set; }

        /// <summary>
        /// Gets or sets the current user. The returned instance is read-only.
        /// </summary>
        public User CurrentUser { get; set; }

        /// <summary>
        /// Gets the permission on the current user or null if there is none.
        /// </summary>
        public Permission? CurrentUserPermission => CurrentUser?.CurrentPermission;

        public Version BoilerSoftwareVersion { get; set; }

        /// <summary>
        /// Static, so the value is shared by every context in the process and is not reset by
        /// Dispose.
        /// </summary>
        public static TimeSpan TimeDifference { get; set; } = TimeSpan.Zero;

        public BoilerInformation BoilerInformation { get; set; }

        public IRestApi RestApiImpl { get; set; }

        public IModelApiProtocol ModelApiImpl { get; set; }

        public WebSocketEndpointInfo WebSocketEndpointInfo { get; set; }

        /// <summary>
        /// Event that is raised when <see cref="UpdateConnectionStatus"/> is called.
        /// </summary>
        public event EventHandler<ConnectionStatusChangedEventArgs> OnConnectionStatusChanged;

        /// <summary>
        /// Event that is raised when the connection configuration changes.
        /// </summary>
        public event EventHandler<ConfigurationChangedEventArgs> OnConfigurationChanged;

        /// <summary> Event that is raised when the <see cref="IsForcingEnabled"/> member changes. </summary>
        public event EventHandler<ForcingEnabledChangedEventArgs> OnForcingEnabledChanged;
        private bool _BackingFieldIsForcingEnabled;

        #endregion Public Properties


        #region Fields

        /// <summary>
        /// Guards only _UserCredentials; the credentials are cloned both on save and on read, so no
        /// caller ever holds the stored instance.
        /// </summary>
        private readonly object _UserCredentialsLock = new object();
        private LoginCredentials _UserCredentials;

        /// <summary> Synchronizes access to the last connection status and health value. </summary>
        private readonly object _LastConnectionStatusLock = new object();

        /// <summary> Cached connection status. </summary>
        private ConnectionStatus _LastConnectionStatus;

        /// <summary> Cached connection status health value. </summary>
        private double _LastConnectionStatusHealth;

        #endregion Fields

        #region Public Properties

        public bool IsForcingEnabled
        {
            // Reads and writes are not synchronised; only the change notification is kept
            // consistent by the equality check below.
            get => _BackingFieldIsForcingEnabled;
            set
            {
                // Raising only on a real change keeps subscribers from seeing repeated events when
                // the same value is set again.
                if (_BackingFieldIsForcingEnabled == value) return;
                _BackingFieldIsForcingEnabled = value;
                OnForcingEnabledChanged?.Invoke(this, new ForcingEnabledChangedEventArgs(value));
            }
        }

        public WebSocketWrapper WebSocket { get; set; }

        public DataService DataService { get; set; }

        /// <summary>
        /// Created once and never replaced; Dispose clears its contents rather than the reference.
        /// </summary>
        public SessionCache Cache { get; } = new SessionCache();

        public IRemoteCertificateValidator RemoteCertificateValidator { get; set; } = new RemoteCertificateValidator();

        #endregion Public Properties

        /// <summary> A context manager in a client-server environment. </summary>
        /// <remarks>
        /// <para> This manager does not manage the context itself. It is only used as a callback for triggering events and fetching status.</para>
        /// </remarks>
        IContextManager _ContextManager;


        /// <summary>
        /// Passing null detaches the manager; PostEvent and ReportResponseStatusCode then log and
        /// drop their input.
        /// </summary>
        public void SetContextManager(IContextManager contextManager)
        {
            _ContextManager = contextManager;
        }

        /// <see cref="IContextManager.PostEvent"/>
        public bool PostEvent(Event eventToPost)
        {
            // Copied to a local so a concurrent SetContextManager(null) cannot null the field
            // between the check and the call.
            var manager = _ContextManager;
            if (manager == null)
            {
                Logging.Logger.Default().Warn($"[{nameof(Context)}.{nameof(PostEvent)}] Manager was null. Event '{eventToPost}' is not posted.");
                return false;
            }
            return manager.PostEvent(eventToPost);
        }

        /// <summary>
        /// Gets the cached connection status and health value.
        /// </summary>
        /// <returns>The cached <see cref="ConnectionStatus"/> and health value.</returns>
        public (ConnectionStatus, double) GetConnectionStatus()
        {
            lock (_LastConnectionStatusLock)
            {
                return (_LastConnectionStatus, _LastConnectionStatusHealth);
            }
        }

        /// <summary>
        /// Updates the cached connection status and health value and notifies any relevant subscribers.
        /// </summary>
        /// <param name="status">The connection status to cache.</param>
        /// <param name="health">The health value to cache.</param>
        public void UpdateConnectionStatus(ConnectionStatus status, double health = 0)
        {
            // Health is logged with one decimal, e.g. 0.8333 shows as 0.8.
            Logging.Logger.Default().Info($"[{nameof(Context)}.{nameof(UpdateConnectionStatus)}] Status={status}, health={health:N1}");
            // Status and health are written together under the lock so GetConnectionStatus never
            // returns a status paired with an older health.
            lock (_LastConnectionStatusLock)
            {
                _LastConnectionStatus = status;
                _LastConnectionStatusHealth = health;
            }

            var eventArgs = new ConnectionStatusChangedEventArgs(status, health);
            // Raised outside the lock and on every call, even if status and health are unchanged,
            // so handlers cannot deadlock against GetConnectionStatus.
            OnConnectionStatusChanged?.Invoke(this, eventArgs);
        }

        public void ReportResponseStatusCode(StatusCode responseStatusCode)
        {
            var manager = _ContextManager;
            if (manager == null)
            {
                Logging.Logger.Default().Warn($"[{nameof(Context)}.{nameof(ReportResponseStatusCode)}] Context manager was null. Status code ignored.");
                return;
            }
            manager.ReportResponseStatusCode(responseStatusCode);
        }

        /// <summary>
        /// Saves the credentials that should be used for 'Login' requests. The passed instance will not be disposed of by the context.
        /// </summary>
        public void SaveUserCredentials(LoginCredentials credentials)
        {
            // Pairing credentials are dropped without touching the stored ones, so a previous
            // non-pairing login stays saved. A null argument is not dropped here; it clears the
            // stored credentials.
            if (credentials != null && credentials.Type == LoginCredentials.CredentialsType.Pairing)
            {
                // NOTE: Pairing credentials should not be used to be part of the autoLogin.
                return;
            }

            // A clone is stored so the caller keeps ownership of the instance it passed in.
            var cloneToSave = (LoginCredentials)credentials?.Clone();
            LoginCredentials oldCredentials;
            lock (_UserCredentialsLock)
            {
                // The old instance is swapped out under the lock and disposed after it, so
                // disposal never holds up readers.
                oldCredentials = _UserCredentials;
                _UserCredentials = cloneToSave;
            }

            try
            {
                (oldCredentials as IDisposable)?.Dispose();
            }
            catch (Exception)
            {
                // Ignore, best effort
            }
        }

        /// <summary>
        /// Gets the credentials that should be used for 'Login' requests. The returned instance will not be managed by the context and the caller is responsible for disposing of the instance when it is no longer required.
        /// </summary>
        public LoginCredentials GetSavedUserCredentials()
        {
            lock (_UserCredentialsLock)
            {
                // Each call returns a fresh clone owned by the caller, or null when nothing is
                // saved.
                return (LoginCredentials)_UserCredentials?.Clone();
            }
        }

        public static IPairingInfoDao GetPairingInfoDao(bool isReadOnly = false) => new PairingInfoDao(isReadOnly);

        public void RaiseOnConfigurationChanged(ConfigurationChangedEventArgs eventArgs)
        {
            // Null arguments are rejected before subscribers are invoked.
            if (eventArgs == null) throw new ArgumentNullException(nameof(eventArgs));
            OnConfigurationChanged?.Invoke(this, eventArgs);
        }

        public void Dispose()
        {
            // The credentials are disposed but the field is not set to null, so a later
            // GetSavedUserCredentials would clone a disposed instance.
            lock (_UserCredentialsLock)
            {
                (_UserCredentials as IDisposable)?.Dispose();
            }
            _ContextManager = null;

            DataService = null;

            RestApiImpl = null;
            ModelApiImpl = null;
            WebSocket = null;
            ReconnectArgumentsBase = null;

            // Passing null clears each cache: the language file and initial values become null,
            // and the component lists become empty.
            Cache.UpdateLanguageFileCache(null);
            Cache.UpdateInitialValuesCache(null);
            Cache.UpdateComponentsCache(null, null);
        }
    }

    /// <summary>
    /// Each cache has its own lock, and getters return copies, so callers can change the results
    /// without affecting the cache.
    /// </summary>
    internal sealed class SessionCache
    {
        #region Fields

        private readonly List<Component> _ComponentsCache = new List<Component>();

        private readonly List<Component> _HardwareComponentsCache = new List<Component>();

        /// <summary> Synchronizes access to the components cache. </summary>
        private readonly object _ComponentsCacheLock = new object();

        /// <summary> Cached language file or null if unset. </summary>
        private Dictionary<TextId, string> _LanguageFileCache;

        /// <summary> Synchronizes access to the language file cache. </summary>
        private readonly object _LanguageFileCacheLock = new object();

        /// <summary> Cached initial data values transferred by the server. </summary>
        private List<IValue> _InitialValuesCache;

        /// <summary> Synchronizes access to the initial values cache. </summary>
        private readonly object _InitialValuesCacheLock = new object();

        #endregion Fields

        public void UpdateComponentsCache(IReadOnlyCollection<Component> components, IReadOnlyCollection<Component> hardwareComponents)
        {
            lock (_ComponentsCacheLock)
            {
                // Both lists are replaced together under one lock so readers never see components
                // from one update and hardware components from another.
                _ComponentsCache.Clear();
                _HardwareComponentsCache.Clear();
                if (components != null)
                {
                    _ComponentsCache.AddRange(components);
                }
                if (hardwareComponents != null)
                {
                    _HardwareComponentsCache.AddRange(hardwareComponents);
                }
                // Keeps the lists from holding capacity from an earlier, larger update.
                _ComponentsCache.TrimExcess();
                _HardwareComponentsCache.TrimExcess();
            }
        }

        public (List<Component> components, List<Component> hardwareComponents) GetComponentsCache()
        {
            lock (_ComponentsCacheLock)
            {
                // Copies are returned so later updates do not change a list the caller is
                // iterating.
                return (new List<Component>(_ComponentsCache), new List<Component>(_HardwareComponentsCache));
            }
        }

        public void UpdateLanguageFileCache(IReadOnlyDictionary<TextId, string> languageFile)
        {
            lock (_LanguageFileCacheLock)
            {
                if (languageFile == null)
                {
                    _LanguageFileCache = null;
                    return;
                }
                // Copied into a new dictionary so later changes to the source do not reach the
                // cache.
                _LanguageFileCache = languageFile.ToDictionary(x => x.Key, x => x.Value);
                _LanguageFileCache.TrimExcess();
            }
        }

        public IReadOnlyDictionary<TextId, string> GetLanguageFileCache()
        {
            lock (_LanguageFileCacheLock)
            {
                // Returns null when unset, otherwise a new copy on every call.
                return _LanguageFileCache?.ToDictionary(x => x.Key, x => x.Value);
            }
        }

        public void UpdateInitialValuesCache(IReadOnlyCollection<IValue> initialValues)
        {
            lock (_InitialValuesCacheLock)
            {
                if (initialValues == null)
                {
                    _InitialValuesCache = null;
                    return;
                }

                // The list is reused once created; only a null argument resets it to null.
                if (_InitialValuesCache == null)
                {
                    _InitialValuesCache = new List<IValue>(initialValues);
                    _InitialValuesCache.TrimExcess();
                }
                else
                {
                    _InitialValuesCache.Clear();
                    _InitialValuesCache.AddRange(initialValues);
                    _InitialValuesCache.TrimExcess();
                }
            }
        }

        public List<IValue> GetInitialValuesCache()
        {
            lock (_InitialValuesCacheLock)
            {
                // Null means never set or cleared, which differs from an empty list set by an
                // update with no values.
                return _InitialValuesCache == null ? null : new List<IValue>(_InitialValuesCache);
            }
        }

        #region Explicit state change notification

        /// <summary>
        /// Not synchronised, unlike the caches above.
        /// </summary>
        private bool _DidConfigurationChangeFlag;
        public bool GetConfigurationChangedFlag() => _DidConfigurationChangeFlag;

        public void SetConfigurationChangedFlag()
        {
            _DidConfigurationChangeFlag = true;
        }

        public void ResetConfigurationChangedFlag()
        {
            _DidConfigurationChangeFlag = false;
        }

        #endregion Explicit state change notification
    }
}
