/*
 * Keeps a panel's visible tabs, hidden tabs and selected tab in step with the data source manager
 * and the panel host. While resumed, the panel listens to manager events: a remove request
 * prepares the source's tabs, and a removal shuts them down and disposes them. A tab selection
 * suspends the old tab and resumes the new one only while the panel is resumed, and every
 * selection change is reported to the host. Closing, duplicating, hiding and moving tabs all end
 * in the same insert and remove helpers, which rebind tabs to this panel and keep the selection on
 * a neighbour.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.ViewModel.Tab;

namespace Visualization.App.ViewModel.Split
{
    /// <summary>
    /// A panel of source tabs with its own busy mode. The active panel, or the only one, opens a tab for each
    /// data source that is opened or imported; a tab of a source that is removed is closed.
    /// Closing the last tab of a source closes the source.
    /// </summary>
    internal class SplitPanelItemViewModel : BaseViewModel, ISplitPanel, IBusyHandler, IDataSourceAsyncEventListener, IDisposable
    {
        private readonly ISplitPanelsHost _Host;
        /// <summary>
        /// Owned by this panel and handed to each tab that is created or inserted here; the
        /// constructor makes this panel its handler, so the controller drives IsBusy.
        /// </summary>
        private readonly IBusyController _PanelBusyController = new BusyController();
        private SourceTabViewModel _BackingFieldSelectedTab;
        private bool _BackingFieldIsActive;
        private bool _BackingFieldIsBusy;
        /// <summary>
        /// True between OnResumeAsync and OnSuspendAsync or OnShutdownAsync; only then does a
        /// selection change suspend and resume tabs.
        /// </summary>
        private bool _IsResumed;
        private IAsyncCommand<SourceTabViewModel> _CloseSourceTabCommand;
        private IAsyncCommand<SourceTabViewModel> _DuplicateSourceTabCommand;
        private IAsyncCommand<SourceTabViewModel> _HideSourceTabCommand;
        private IAsyncCommand<SourceTabViewModel> _ExposeHiddenSourceTabCommand;
        private IAsyncCommand _AddSplitPanelCommand;
        private IAsyncCommand _RemoveSplitPanelCommand;

        public SplitPanelItemViewModel(ISplitPanelsHost host, bool isPrimaryPanel, int id)
        {
            // Required because every selection change and every close calls into the host.
            _Host = host ?? throw new ArgumentNullException(nameof(host));
            IsPrimaryPanel = isPrimaryPanel;
            Id = id;
            _PanelBusyController.Handler = this;
        }

        public int Id { get; }

        public bool IsPrimaryPanel { get; }

        public ObservableCollection<SourceTabViewModel> Tabs { get; } = new ObservableCollection<SourceTabViewModel>();

        public ObservableCollection<SourceTabViewModel> HiddenTabs { get; } = new ObservableCollection<SourceTabViewModel>();

        public bool IsActive
        {
            get => _BackingFieldIsActive;
            set
            {
                if (_BackingFieldIsActive == value)
                    return;

                _BackingFieldIsActive = value;
                RaisePropertyChanged();
            }
        }

        public bool IsBusy
        {
            get => _BackingFieldIsBusy;
            private set
            {
                if (_BackingFieldIsBusy == value)
                    return;

                _BackingFieldIsBusy = value;
                RaisePropertyChanged();
            }
        }

        public SourceTabViewModel SelectedTab
        {
            get => _BackingFieldSelectedTab;
            set
            {
                // Selecting the same tab again skips the tab switch and the host calls.
                if (_BackingFieldSelectedTab == value)
                    return;

                // Kept so the old tab can be suspended after the field has moved on.
                var previousTab = _BackingFieldSelectedTab;
                _BackingFieldSelectedTab = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(SelectedTabDataSourceInfo));

                if (_IsResumed)
                {
                    // The setter does not wait: it returns before the old tab has been suspended
                    // and the new one resumed.
                    TaskUtilities.FireAndForgetSafeAsync(SwitchResumedTabAsync(previousTab, value), this);
                }

                // Host calls happen whether or not the panel is resumed; clearing the selection
                // reports a null source.
                _Host.OnSelectedSourceTabChanged(this, value?.SourceInfo);
                _Host.OnUserInteraction(this);
            }
        }

        public AbstractDataSourceInfo SelectedTabDataSourceInfo => SelectedTab?.SourceInfo;

        #region Commands

        public IAsyncCommand<SourceTabViewModel> CloseSourceTabCommand => _CloseSourceTabCommand ??= new AsyncCommand<SourceTabViewModel>(async tab =>
        {
            // The last tab of a source closes the source; the manager then removes the tab through the listener.
            if (_Host.GetTabItemsCount(tab.SourceInfo) + GetHiddenTabItemsCount(tab.SourceInfo) <= 1)
            {
                // Example: a source shown in one visible tab in all panels and no hidden tab here
                // gives 1 + 0 and closes the source. A second tab anywhere keeps the source open.
                await SimpleIoc.Default.GetInstance<IDataSourceManager>().CloseDataSourceAsync(tab.SourceInfo.SourceId).ConfigureAwait(true);
                return;
            }

            // Otherwise only this tab is shut down and disposed; the source stays open.
            await RemoveTabAsync(tab).ConfigureAwait(true);
        }, this);

        /// <summary>
        /// The copy opens in this panel and becomes the selected tab.
        /// </summary>
        public IAsyncCommand<SourceTabViewModel> DuplicateSourceTabCommand => _DuplicateSourceTabCommand ??= new AsyncCommand<SourceTabViewModel>(
            tab => AddTabAsync(tab.SourceInfo), this);

        public IAsyncCommand<SourceTabViewModel> HideSourceTabCommand => _HideSourceTabCommand ??= new AsyncCommand<SourceTabViewModel>(async tab =>
        {
            // A tab that is already hidden, or that belongs to another panel, is ignored.
            if (!Tabs.Contains(tab))
                return;

            // Taking it out first moves the selection to a neighbour, which suspends the tab if
            // the panel is resumed. The tab is neither shut down nor disposed and stays alive in
            // HiddenTabs.
            await RemoveFromTabsAsync(tab).ConfigureAwait(true);
            HiddenTabs.Add(tab);
        }, this);

        public IAsyncCommand<SourceTabViewModel> ExposeHiddenSourceTabCommand => _ExposeHiddenSourceTabCommand ??= new AsyncCommand<SourceTabViewModel>(tab =>
        {
            // Remove returns false for a tab not hidden here, so the command does nothing.
            if (!HiddenTabs.Remove(tab))
                return;

            Tabs.Add(tab);
            // Selecting it resumes it when the panel is resumed.
            SelectedTab = tab;
        }, this);

        public IAsyncCommand AddSplitPanelCommand => _AddSplitPanelCommand ??= new AsyncCommand(() => _Host.AddSplitPanel(), this);

        public IAsyncCommand RemoveSplitPanelCommand => _RemoveSplitPanelCommand ??= new AsyncCommand(() => _Host.RemoveSplitPanel(this), this);

        #endregion Commands

        #region Life cycle

        public override async Task OnResumeAsync()
        {
            LogOnResume($"Id={Id}");
            // Subscribes before _IsResumed is set, so manager events may arrive while the selected
            // tab is still being resumed.
            SimpleIoc.Default.GetInstance<IDataSourceManager>().SubscribeToEvents(this);
            _IsResumed = true;

            if (SelectedTab != null)
            {
                await SelectedTab.OnResumeAsync().ConfigureAwait(true);
            }
        }

        public override async Task OnSuspendAsync()
        {
            LogOnSuspend($"Id={Id}");
            // Unsubscribes first, so no tab is added or removed by events while the selected tab
            // is being suspended.
            SimpleIoc.Default.GetInstance<IDataSourceManager>().UnsubscribeFromEvents(this);
            _IsResumed = false;

            if (SelectedTab != null)
            {
                await SelectedTab.OnSuspendAsync().ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Shuts all tabs down; returns 0, or the last non-zero result of a tab.
        /// </summary>
        public async Task<int?> OnShutdownAsync(Action<string> updateMessage)
        {
            SimpleIoc.Default.GetInstance<IDataSourceManager>().UnsubscribeFromEvents(this);
            _IsResumed = false;

            int? result = 0;
            // Works on a snapshot, visible tabs before hidden ones. Example: tab results 0, 2,
            // null, 3 give 3; null and 0 never replace the current result.
            foreach (var tab in Tabs.Concat(HiddenTabs).ToList())
            {
                var tabResult = await tab.OnShutdownAsync().ConfigureAwait(true);
                if (tabResult.HasValue && tabResult.Value != 0)
                {
                    result = tabResult;
                }
            }

            return result;
        }

        public void Dispose()
        {
            // Only disposes and clears; shutting tabs down is left to OnShutdownAsync.
            foreach (var tab in Tabs.Concat(HiddenTabs).ToList())
            {
                tab.Dispose();
            }

            Tabs.Clear();
            HiddenTabs.Clear();
        }

        #endregion Life cycle

        #region Tabs

        public int GetTabItemsCount()
        {
            return Tabs.Count;
        }

        public int GetTabItemsCount(AbstractDataSourceInfo sourceInfo)
        {
            // Tabs are matched by SourceId, not by the info object.
            return Tabs.Count(x => x.SourceInfo.SourceId == sourceInfo.SourceId);
        }

        public int GetHiddenTabItemsCount()
        {
            return HiddenTabs.Count;
        }

        public async Task TransferTabsToAsync(ISplitPanel target)
        {
            // Only another panel of this type can take the tabs, because insertion uses its
            // private helper.
            if (!(target is SplitPanelItemViewModel targetPanel) || targetPanel == this)
            {
                throw new ArgumentException("Tabs can only be moved to another split panel.", nameof(target));
            }

            // A snapshot is needed because Tabs shrinks in the loop. Each visible tab is selected
            // in the target as it arrives, so the last one moved ends up selected there.
            foreach (var tab in Tabs.ToList())
            {
                await RemoveFromTabsAsync(tab).ConfigureAwait(true);
                await targetPanel.InsertTabAsync(tab, false).ConfigureAwait(true);
            }

            // Hidden tabs stay hidden in the target and do not change its selection.
            foreach (var tab in HiddenTabs.ToList())
            {
                HiddenTabs.Remove(tab);
                await targetPanel.InsertTabAsync(tab, true).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Opens a new tab for <paramref name="sourceInfo"/> and selects it.
        /// </summary>
        public Task AddTabAsync(AbstractDataSourceInfo sourceInfo)
        {
            // The new tab gets this panel's id and busy controller.
            return InsertTabAsync(new SourceTabViewModel(sourceInfo, Id, _PanelBusyController), false);
        }

        /// <summary>
        /// Opens a tab for <paramref name="sourceInfo"/> here unless a panel already shows it.
        /// </summary>
        public Task EnsureTabAsync(AbstractDataSourceInfo sourceInfo)
        {
            // Adds a tab only when the host counts 0 tabs for the source.
            return _Host.GetTabItemsCount(sourceInfo) == 0 ? AddTabAsync(sourceInfo) : Task.CompletedTask;
        }

        private Task InsertTabAsync(SourceTabViewModel tab, bool isHidden)
        {
            // Rebinds the tab before it appears, so a moved tab reports busy state to this panel
            // and carries its id.
            tab.UpdateTabHost(_PanelBusyController, Id);
            return ExecuteOnUiThreadAsync(() =>
            {
                if (isHidden)
                {
                    HiddenTabs.Add(tab);
                    return;
                }

                Tabs.Add(tab);
                // Selecting goes through the setter, so the tab switch and the host calls run.
                SelectedTab = tab;
            });
        }

        private async Task RemoveTabAsync(SourceTabViewModel tab)
        {
            // A hidden tab leaves only its list; a visible one goes through RemoveFromTabsAsync so
            // the selection moves off it.
            if (HiddenTabs.Contains(tab))
            {
                await ExecuteOnUiThreadAsync(() => HiddenTabs.Remove(tab)).ConfigureAwait(true);
            }
            else
            {
                await RemoveFromTabsAsync(tab).ConfigureAwait(true);
            }

            // Shutdown runs after the tab has left the lists, then the tab is disposed; the
            // shutdown result is not used.
            await tab.OnShutdownAsync().ConfigureAwait(true);
            tab.Dispose();
        }

        /// <summary>
        /// Takes the tab out of the visible tabs; a selected tab is suspended and its neighbour selected.
        /// </summary>
        private Task RemoveFromTabsAsync(SourceTabViewModel tab)
        {
            return ExecuteOnUiThreadAsync(() =>
            {
                int index = Tabs.IndexOf(tab);
                // A tab not visible here is left alone.
                if (index < 0)
                    return;

                if (SelectedTab == tab)
                {
                    // Selects before removing, so the index still fits. With tabs [A, B, C],
                    // removing A (index 0) selects B and removing C (index 2) selects B; removing
                    // the only tab selects null.
                    SelectedTab = Tabs.Count > 1 ? Tabs[index == 0 ? 1 : index - 1] : null;
                }

                Tabs.Remove(tab);
                if (SelectedTab == null)
                {
                    // Also reports an empty selection when the removed tab was not the selected
                    // one and nothing was selected.
                    _Host.OnSelectedSourceTabChanged(this, null);
                }
            });
        }

        private int GetHiddenTabItemsCount(AbstractDataSourceInfo sourceInfo)
        {
            // Counts only this panel's hidden tabs of the source, matched by SourceId.
            return HiddenTabs.Count(x => x.SourceInfo.SourceId == sourceInfo.SourceId);
        }

        /// <summary>
        /// The old tab is suspended before the new one resumes; null on either side, as on a first
        /// selection or a cleared one, is skipped.
        /// </summary>
        private static async Task SwitchResumedTabAsync(SourceTabViewModel previousTab, SourceTabViewModel newTab)
        {
            if (previousTab != null)
            {
                await previousTab.OnSuspendAsync().ConfigureAwait(true);
            }

            if (newTab != null)
            {
                await newTab.OnResumeAsync().ConfigureAwait(true);
            }
        }

        #endregion Tabs

        #region IDataSourceAsyncEventListener

        public async Task<bool> OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs)
        {
            // Only the active panel opens a tab; true is returned either way.
            if (IsActive)
            {
                await AddTabAsync(eventArgs.SourceInfo).ConfigureAwait(true);
            }

            return true;
        }

        public Task OnDataSourceRemoveRequestAsync(DataSourceRemoveRequestedEventArgs eventArgs)
        {
            // Prepares every visible and hidden tab of the source, passing true unless the request
            // was cancelled.
            foreach (var tab in Tabs.Concat(HiddenTabs).Where(x => x.SourceInfo.SourceId == eventArgs.SourceInfo.SourceId))
            {
                tab.OnPrepareClose(!eventArgs.IsCanceled);
            }

            return Task.CompletedTask;
        }

        public async Task OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs)
        {
            // A snapshot is needed because RemoveTabAsync changes both lists.
            foreach (var tab in Tabs.Concat(HiddenTabs).Where(x => x.SourceInfo.SourceId == eventArgs.SourceInfo.SourceId).ToList())
            {
                await RemoveTabAsync(tab).ConfigureAwait(true);
            }
        }

        #endregion IDataSourceAsyncEventListener

        #region IBusyHandler

        public void EnterBusyMode()
        {
            // Called by _PanelBusyController, whose handler is this panel.
            IsBusy = true;
        }

        public void LeaveBusyMode()
        {
            IsBusy = false;
        }

        #endregion IBusyHandler
    }
}
