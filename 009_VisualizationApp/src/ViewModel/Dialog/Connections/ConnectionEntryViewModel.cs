/*
 * Presents one stored ConnectionEntry as a row of the connection list, supplying display text for
 * the connection, the controller type and the plant name. It also offers commands to delete the
 * entry or toggle it as a favorite. Both commands change shared data through the
 * IConnectionEntriesModel or the cache manager, then clear IsSelected and raise ListUpdateNeeded
 * so the owner can rebuild the list. Deletion is refused while an open connection has a cache key
 * with the same boiler number and software version as the entry.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Communication.Common.Api.Requests;
using Communication.Manager;
using CDE.MVVM.Command;
using Common;
using Common.Util;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.History;
using Visualization.App.Model.History.Dao;
using Visualization.App.ViewModel.Dialog.Generic;

namespace Visualization.App.ViewModel.Dialog.Connections
{
    internal class ConnectionEntryViewModel : BaseViewModel
    {
        private IAsyncCommand _DeleteConnectionCommand;

        private IAsyncCommand _ToggleFavoriteCommand;

        private bool _IsSelected;

        private string _PlantName;

        public ConnectionEntry ConnectionEntry { get; }

        /// <summary>
        /// Builds "&lt;localized type&gt; &lt;entry text&gt;". Both IP types show as Ethernet,
        /// serial-over-Ethernet uses its own label, and a direct serial entry shows its serial port
        /// instead of ToString. Any other type falls back to the fixed, unlocalized "Unknown
        /// Connection Type".
        /// </summary>
        public string GuiConnectionString
        {
            get
            {
                Func<string, string, string> func = (string type, string str) => $"{type} {str}";
                string text = "Unknown Connection Type";
                switch (ConnectionEntry.ConnectionType)
                {
                    case ConnectionType.IpOverNetwork:
                        text = func(ViewLocalizationManager.Instance.TXT_ETHERNET, ConnectionEntry.ToString());
                        break;
                    case ConnectionType.IpDirect:
                        text = func(ViewLocalizationManager.Instance.TXT_ETHERNET, ConnectionEntry.ToString());
                        break;
                    case ConnectionType.LegacyOverEthernet:
                        text = func(ViewLocalizationManager.Instance.TXT_SERIAL_OVER_ETHERNET, ConnectionEntry.ToString());
                        break;
                    case ConnectionType.Legacy:
                        text = ViewLocalizationManager.Instance.TXT_SERIAL + " " + ConnectionEntry.SerialPort;
                        break;
                }

                return text;
            }
        }

        public string ControllerTypeString { get; }

        /// <summary>
        /// Falls back to Legacy when no entry is set, so this value is never null despite its
        /// nullable type.
        /// </summary>
        public ConnectionType? ConnectionMethod => ConnectionEntry?.ConnectionType ?? ConnectionType.Legacy;

        public Permission Permission => ConnectionEntry.Permission;

        /// <summary>
        /// Raised after a delete or a favorite change so the owner reloads the list; the sender is
        /// this row.
        /// </summary>
        public event EventHandler ListUpdateNeeded;

        public IAsyncCommand DeleteConnectionCommand
        {
            get
            {
                object obj = _DeleteConnectionCommand;
                if (obj == null)
                {
                    AsyncCommand asyncCommand = new AsyncCommand(async delegate
                    {
                        Communication.Common.Caching.ConnectionCacheKey cacheKey = CacheKey.ToConnectionCacheKey(ConnectionEntry.CacheKey);
                        // When an open connection matches the cache key, the user gets a warning
                        // and nothing is deleted.
                        if (!CheckIsCacheDeletionPossible(in cacheKey))
                        {
                            string title = ViewLocalizationManager.Instance.TXT_DIAG_DELETE_CONNECTION_NOT_POSSIBLE_TITLE;
                            string message = ViewLocalizationManager.Instance.TXT_DIAG_DELETE_CONNECTION_NOT_POSSIBLE_MSG;
                            CDE.MVVM.Navigation.IDialog dangerWarning = GenericDialogViewModel.FromWarning(title, message).Build();
                            await DialogController.ShowDialogAsync(dangerWarning).ConfigureAwait(continueOnCapturedContext: false);
                        }
                        else
                        {
                            var dialogVm = new DeleteConnectionDialogViewModel
                            {
                                ShowIsAutostartWarning = ConnectionEntry.IsAutostart
                            };
                            // ConfigureAwait(true) resumes on the captured context before the
                            // dialog choices are read and the event is raised.
                            if (await DialogController.ShowDialogAsync(dialogVm).ConfigureAwait(continueOnCapturedContext: true) == CDE.MVVM.Navigation.DialogResult.Affirmative)
                            {
                                // The cache directory call happens only when at least one kind of
                                // cached data was chosen; the three flags are passed as boiler
                                // data, trend configuration and schema.
                                if (dialogVm.DeleteBoilerData || dialogVm.DeleteSchema || dialogVm.DeleteTrendConfiguration)
                                {
                                    Communication.Common.Caching.CommunicationCacheManager.DeleteDirectory(cacheKey, dialogVm.DeleteBoilerData, dialogVm.DeleteTrendConfiguration, dialogVm.DeleteSchema);
                                }

                                // The stored entry is removed only when the user chose that; a
                                // failure is logged and the list is still refreshed.
                                if (dialogVm.DeleteEntry && !SimpleIoc.Default.GetInstance<IConnectionEntriesModel>().DeleteEntry(ConnectionEntry))
                                {
                                    Logger.Error("[DeleteConnectionCommand] Failed to remove entry from local database.");
                                }

                                // Runs after any affirmative answer, even if nothing was chosen
                                // for deletion.
                                IsSelected = false;
                                ListUpdateNeeded?.Invoke(this, EventArgs.Empty);
                            }
                        }
                    }, this);
                    obj = asyncCommand;
                    _DeleteConnectionCommand = asyncCommand;
                }
                return (IAsyncCommand)obj;
            }
        }

        public IAsyncCommand ToggleFavoriteCommand
        {
            get
            {
                object obj = _ToggleFavoriteCommand;
                if (obj == null)
                {
                    AsyncCommand asyncCommand = new AsyncCommand(delegate
                    {
                        IConnectionEntriesModel instance = SimpleIoc.Default.GetInstance<IConnectionEntriesModel>();
                        // Flips the entry directly and stores it with AddOrUpdateEntry. The
                        // IsFavorite setter is bypassed, so no IsFavorite notification is raised
                        // here; ListUpdateNeeded is what tells the owner to refresh.
                        ConnectionEntry.IsFavorite = !ConnectionEntry.IsFavorite;
                        instance.AddOrUpdateEntry(ConnectionEntry);
                        IsSelected = false;
                        ListUpdateNeeded?.Invoke(this, new EventArgs());
                    }, this);
                    obj = asyncCommand;
                    _ToggleFavoriteCommand = asyncCommand;
                }
                return (IAsyncCommand)obj;
            }
        }

        public bool IsSelected
        {
            get
            {
                return _IsSelected;
            }
            set
            {
                if (_IsSelected != value)
                {
                    _IsSelected = value;
                    RaisePropertyChanged("IsSelected");
                }
            }
        }

        /// <summary>
        /// Writes through to the entry but does not store it; only ToggleFavoriteCommand persists
        /// the change.
        /// </summary>
        public bool IsFavorite
        {
            get
            {
                return ConnectionEntry.IsFavorite;
            }
            set
            {
                if (ConnectionEntry.IsFavorite != value)
                {
                    ConnectionEntry.IsFavorite = value;
                    RaisePropertyChanged("IsFavorite");
                }
            }
        }

        public string PlantName
        {
            get
            {
                return _PlantName;
            }
            private set
            {
                if (_PlantName != value)
                {
                    _PlantName = value;
                    RaisePropertyChanged("PlantName");
                }
            }
        }

        public ConnectionEntryViewModel(ConnectionEntry connectionEntry)
        {
            ConnectionEntry = connectionEntry;
            // Maps the controller type to a fixed display name; any other value throws, so a row
            // cannot be built for an entry of another type.
            ControllerTypeString = ConnectionEntry.BoilerControllerType switch
            {
                Common.BoilerControllerType.Ltc3200 => "S/P/H 3200",
                Common.BoilerControllerType.Sps4000 => "SPS 4000",
                Common.BoilerControllerType.Nxg => "NxG",
                Common.BoilerControllerType.DevelopmentConnectionStub => "Dev Stub",
                _ => throw new ArgumentOutOfRangeException(),
            };
            PlantName = connectionEntry.DeviceName;
        }

        /// <summary>
        /// Rows have nothing to load on resume or release on suspend.
        /// </summary>
        public override Task OnResumeAsync()
        {
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }

        private static bool CheckIsCacheDeletionPossible(in Communication.Common.Caching.ConnectionCacheKey cacheKey)
        {
            foreach (Communication.Common.Caching.ConnectionCacheKey activeConnectionCacheKey in from x in SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().AvailableConnections
                                                                                                 select x.Value.ConnectionInfo.CacheKey)
            {
                bool isBoilerNoEqual = activeConnectionCacheKey.BoilerNumber == cacheKey.BoilerNumber;
                bool isBoilerVersionEqual = activeConnectionCacheKey.BoilerSoftwareVersion.Build == cacheKey.BoilerSoftwareVersion.Build && activeConnectionCacheKey.BoilerSoftwareVersion.Major == cacheKey.BoilerSoftwareVersion.Major && activeConnectionCacheKey.BoilerSoftwareVersion.Minor == cacheKey.BoilerSoftwareVersion.Minor && activeConnectionCacheKey.BoilerSoftwareVersion.Revision == cacheKey.BoilerSoftwareVersion.Revision;
                if (isBoilerNoEqual && isBoilerVersionEqual)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
