/*
 * Shows the visible counter values of one boiler connection as a list of rows and feeds live
 * values into them. OnCreateAsync enables cross-thread collection access and subscribes to user,
 * configuration and component reload events, and OnDestroyAsync removes those handlers and the
 * data observer again. Those events only mark the list dirty, and it is rebuilt right away only
 * while the tab is resumed; otherwise OnResumeAsync does it later. RefreshCounterValuesListAsync
 * replaces all rows and subscribes the data service to exactly their value ids. From then on
 * OnValuesReceived pushes each batch of updates into every row, and a disconnect of this
 * connection clears all row values. One lock guards the collection against the refresh, the value
 * callbacks and the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Communication.Common.Values.Service;
using Communication.Connection;
using Communication.Manager;
using Visualization.App.Model.Components;
using Visualization.App.ViewModel.ViewState.Data;
using Common;
using Common.Util;
using Visualization.App.Utils;

namespace Visualization.App.ViewModel.SubContent.Diagnosis.Counters
{
    internal class CountersSubContentViewModel
        : TabSubContentViewModel
        , IValueObserver
        , IExtendedLifecycleViewModel
    {
        #region fields
        private readonly IBoilerConnection _Connection;
        /// <summary>
        /// True between resume and suspend; it decides whether a reload event rebuilds the list at
        /// once or leaves that to the next resume.
        /// </summary>
        private bool _IsResuming;
        private bool _BackingFieldIsOverwritingSupported;
        private bool _IsLoading;
        /// <summary>
        /// Starts true so the first resume always builds the list.
        /// </summary>
        private bool _IsDirty = true;
        #endregion

        #region properties

        public RangedObservableCollection<CounterValueViewModel> CounterValues { get; }
            = new RangedObservableCollection<CounterValueViewModel>();

        /// <summary>
        /// The lock is shared with WPF through EnableCollectionSynchronization and also taken by
        /// the refresh, the value callback and the disconnect reset.
        /// </summary>
        private readonly object _CounterValuesEntriesLock = new object();
        #endregion

        public CountersSubContentViewModel(
            Model.Common.DataSources.Info.AbstractDataSourceInfo tabSourceInfo,
            Bundle savedInstanceBundle,
            CDE.MVVM.Navigation.INavigationController navigationController,
            CDE.MVVM.Navigation.IBusyController busyController)
            : base(tabSourceInfo, savedInstanceBundle, navigationController, busyController)
        {
            var connMgr = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            // The connection is resolved once from the tab's source id and used for visibility
            // checks and data subscriptions; an unknown id stops construction with an exception.
            this._Connection = connMgr.GetConnection(tabSourceInfo.SourceId);
            if (this._Connection == null)
            {
                Logger.Fatal("[CountersSubContentViewModel.ctor] Connection was null!");
                throw new ArgumentException("Could not resolve connection for the given ID!", nameof(tabSourceInfo));
            }

            var controllerType = this._Connection.ConnectionInfo.ControllerType;
            // The same controller rule that CounterValueViewModel uses to make single rows
            // editable.
            this.IsOverwritingSupported = controllerType == BoilerControllerType.Ltc3200 || controllerType == BoilerControllerType.Unknown;
        }

        public bool IsOverwritingSupported
        {
            get => this._BackingFieldIsOverwritingSupported;
            private set
            {
                if (this._BackingFieldIsOverwritingSupported == value)
                {
                    return;
                }

                this._BackingFieldIsOverwritingSupported = value;
                this.RaisePropertyChanged(nameof(this.IsOverwritingSupported));
            }
        }

        public bool IsLoading
        {
            get => this._IsLoading;
            set
            {
                if (this._IsLoading == value)
                {
                    return;
                }

                this._IsLoading = value;
                this.RaisePropertyChanged(nameof(this.IsLoading));
            }
        }

        #region TabSubContentViewModel

        protected override Task OnResumeAsync(IReadOnlyBundle savedInstance)
        {
            this._IsResuming = true;
            LogOnResume();
            if (this._IsDirty)
            {
                // Started without awaiting, so the resume call returns at once while the list
                // loads in the background.
                TaskUtilities.FireAndForgetSafeAsync(this.RefreshCounterValuesListAsync(), this);
            }
            return Task.CompletedTask;
        }

        protected override Task OnSuspendAsync(Bundle saveInstance)
        {
            this._IsResuming = false;
            LogOnSuspend();
            return Task.CompletedTask;
        }

        public override SubContentNavigationStateEnum NavigationState
        {
            get { return SubContentNavigationStateEnum.Diagnosis; }
        }

        #endregion

        #region IExtendedLifecycleViewModel

        public Task OnCreateAsync()
        {
            // Once synchronization is enabled on the UI thread, WPF takes this lock when it reads
            // the collection, so background threads can replace or walk the rows safely.
            this.ExecuteOnUiThread(
                () => BindingOperations.EnableCollectionSynchronization(this.CounterValues, this._CounterValuesEntriesLock));

            var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(this.TabSourceInfo.SourceId);
            if (connection == null)
            {
                Logger.Warn("[CountersSubContentViewModel.OnDestroyAsync] Connection was null.");
            }
            else
            {
                // If the connection is missing, only a warning is logged and these two events are
                // never handled; the component reload event below is still subscribed.
                connection.OnUserChanged += this.OnUserOrComponentVisibilitiesChanged;
                connection.OnConfigurationChanged += this.OnComponentsConfigurationChanged;
            }

            SimpleIoc.Default.GetInstance<IComponentsModel>().OnComponentsReloaded += this.OnComponentsReloaded;

            return Task.CompletedTask;
        }

        public Task OnDestroyAsync()
        {
            var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(this.TabSourceInfo.SourceId);
            if (connection == null)
            {
                Logger.Warn("[CountersSubContentViewModel.OnDestroyAsync] Connection was null.");
            }
            else
            {
                connection.OnUserChanged -= this.OnUserOrComponentVisibilitiesChanged;
                connection.OnConfigurationChanged -= this.OnComponentsConfigurationChanged;
            }

            SimpleIoc.Default.GetInstance<IComponentsModel>().OnComponentsReloaded -= this.OnComponentsReloaded;
            // Stops value callbacks for this view model once it is destroyed.
            this._Connection.DataService.UnregisterObserver(this);

            return Task.CompletedTask;
        }
        #endregion

        #region event handlers
        private void OnUserOrComponentVisibilitiesChanged(string connectionId)
        {
            Logger.Debug("[CountersSubContentViewModel.OnUserOrComponentVisibilitiesChanged]");
            this.OnComponentsReloaded();
        }

        private void OnComponentsReloaded()
        {
            Logger.Debug("[CountersSubContentViewModel.OnComponentsReloaded]");
            // Set before the check, so a suspended tab still rebuilds on its next resume.
            this._IsDirty = true;
            // NOTE: If we are not resuming, we will refresh the list when actual resuming happens.
            if (this._IsResuming)
            {
                TaskUtilities.FireAndForgetSafeAsync(this.RefreshCounterValuesListAsync(), this);
            }
        }

        private void OnComponentsConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
        {
            // ComponentsChanged is handled like a user change, three reasons are ignored, and any
            // other reason throws.
            switch (e.Reason)
            {
                case EventReason.ComponentsChanged:
                    this.OnUserOrComponentVisibilitiesChanged(e.ConnectionId);
                    return;

                case EventReason.VisibilityChanged:
                case EventReason.ComponentsChanging:
                case EventReason.ComponentsChangingAborted:
                    // ignore
                    return;
            }

            Logger.Fatal($"[{nameof(CountersSubContentViewModel)}.{nameof(this.OnComponentsConfigurationChanged)}] Config change type '{e.Reason}' not implemented!");
            throw new NotSupportedException($"Config change type '{e.Reason}' not implemented!");
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Updates the value view models and (un)subscribes the value descriptors of those counter values.
        /// </summary>
        private async Task RefreshCounterValuesListAsync()
        {
            try
            {
                // Cleared first, so a reload event arriving during the refresh marks the list
                // dirty again; the catch sets it back to true so the next resume retries.
                this._IsDirty = false;
                this.IsLoading = true;

                // Value notifications stay off while the list is rebuilt and are registered again
                // below for the new ids.
                this._Connection.DataService.UnregisterObserver(this);

                // Create the new view model.
                var valueViewModels = await this.GetVisibleCounterValueViewModelsAsync().ConfigureAwait(false);

                // Access to the value view model is protected by a separate lock because we need to freeze the 
                // collection while accessing it in OnValuesReceived which comes at the very high event frequency
                lock (this._CounterValuesEntriesLock)
                {
                    // The rows are replaced inside the lock, so OnValuesReceived and the
                    // disconnect reset never walk a half-replaced collection.
                    this.CounterValues.ReplaceRange(valueViewModels);
                }

                // New rows start with no value, so they show nothing and allow no editing until
                // the first update for these ids arrives.
                var valueIds = valueViewModels.Select(x => x.ValueInfo.ValueDescriptor.Id).ToList();
                this._Connection.DataService.Register(this, IValueDataService.NotifyMode.RequestedSamplingRate);
                this._Connection.DataService.UpdateSubscriptionAdd(this, valueIds);
            }
            catch (Exception)
            {
                this._IsDirty = true;
                throw;
            }
            finally
            {
                this.IsLoading = false;
            }
        }

        private async Task<IReadOnlyList<CounterValueViewModel>> GetVisibleCounterValueViewModelsAsync()
        {
            IReadOnlyCollection<Component>? components =
                await SimpleIoc.Default
                    .GetInstance<IComponentsModel>()
                    .GetComponentsAsync(this._Connection.ConnectionInfo.ConnectionId, doIncludeComponents: true, doIncludeHardwareComponents: false)
                    .ConfigureAwait(false);

            var counterValueDescriptors = new List<IValueDescriptor>();
            foreach (var component in components)
            {
                if (!this._Connection.IsValueVisible(component))
                {
                    continue;
                }

                // The returned bool is handed back to Traverse: for grouping entries it is their
                // visibility, and for all other entries it is true. Counter values are collected
                // only if they are visible themselves.
                component.Values.Traverse((valueDesc, _) => // _ = NestingLevel
                    {
                        if (valueDesc.ValueCategory == ValueCategory.GroupingEntry)
                        {
                            return this._Connection.IsValueVisible(valueDesc);
                        }

                        if (valueDesc.ValueCategory == ValueCategory.CounterValue)
                        {
                            if (this._Connection.IsValueVisible(valueDesc))
                            {
                                counterValueDescriptors.Add(valueDesc);
                            }
                        }

                        return true;
                    });
            }

            var cacheKey = this._Connection.ConnectionInfo.CacheKey;
            // DistinctBy keeps the first descriptor per id, so a counter reached through two
            // components gets one row; rows are plain CounterValueViewModel instances without
            // progress.
            var counterValueViewModels = Enumerable.DistinctBy(counterValueDescriptors, x => x.Id)
                .Select(x => new CounterValueViewModel(new ValueAndDescriptor(x, cacheKey, value: null)))
                .ToList();

            return counterValueViewModels;
        }
        #endregion
        public void OnValuesReceived(object sender, ValueChangedEventArgs args)
        {
            try
            {
                // this event handler is called at a very high event frequency, so we are being careful accessing the
                // code within the lock contains no expensive operations
                lock (this._CounterValuesEntriesLock)
                {
                    // Each row gets the whole update list and passes it to its own value info; the
                    // loop runs under the lock so a refresh cannot swap the collection mid-walk.
                    for (var c = 0; c < this.CounterValues.Count; c++)
                    {
                        this.CounterValues[c].UpdateValue(args.ValueUpdates);
                    }
                }
            }
            catch (Exception exc)
            {
                // Errors are logged and not rethrown, so a failing row does not escape into the
                // data service's notification call.
                Logger.Error("An error occurred while updating the counter values.", exc);
            }
        }

        public void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args)
        {
            // Only a Disconnected status whose id matches this tab's source id by ordinal
            // comparison is handled; every other status change is ignored.
            if (args.Status != ConnectionStatus.Disconnected ||
                args.ConnectionId == null ||
                !args.ConnectionId.Equals(this.TabSourceInfo.SourceId, StringComparison.Ordinal))
            {
                return;
            }

            lock (this._CounterValuesEntriesLock)
            {
                foreach (var counterValue in this.CounterValues)
                {
                    // With the value cleared, each row also drops IsEditAllowed until new values
                    // arrive after a reconnect.
                    counterValue.ResetValue();
                }
            }
        }
    }
}
