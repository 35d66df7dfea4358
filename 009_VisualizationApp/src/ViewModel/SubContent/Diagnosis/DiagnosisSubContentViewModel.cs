/*
 * Hosts the diagnosis tab and switches between three child view models for errors, quick access
 * tools and counters. Each child is built lazily on its first visit and then kept for reuse. A
 * switch runs through NavigateToSubMenuAsync: it sets the state, suspends the old child, creates
 * the target if needed, selects it and resumes it. Suspend saves the current tab as an integer in
 * the bundle and clears the selection, and resume reads that integer back and navigates to it.
 * Sidebar visibility is not held in a field; it lives in the same bundle that is handed to every
 * child.
 */
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Common;
using Common.Util;
using GalaSoft.MvvmLight;
using Visualization.App.ViewModel.SubContent.Diagnosis.Counters;
using Visualization.App.ViewModel.SubContent.Diagnosis.Errors;
using Visualization.App.ViewModel.SubContent.Diagnosis.QuickAccess;
using Visualization.App.ViewModel.ViewState.Data;
using Logger = Logging.Logger;
using System;
using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.ViewModel.SubContent.Diagnosis
{
    /// <summary>
    /// The main view model for the diagnosis section of the application.
    /// </summary>
    internal class DiagnosisSubContentViewModel : TabSubContentViewModel, IDisposable, IExtendedLifecycleViewModel
    {
        /// <summary>
        /// Key for the sidebar flag, read and written through _SavedInstanceBundle rather than
        /// through a field.
        /// </summary>
        private const string BUNDLE_KEY_SHARED_IS_SIDE_MENU_OPENED = "KEY_SHARED_IS_SIDE_MENU_OPEN";
        /// <summary>
        /// Key for the selected tab, which is stored as the integer value of the enum.
        /// </summary>
        private const string BUNDLE_KEY_SUB_NAV_STATE = "DiagnosisSubContentViewModel_NAV";

        /// <summary>
        /// Children stay null until their first visit and are then reused, so switching tabs keeps
        /// their state.
        /// </summary>
        private ErrorsSubContentViewModel? _ErrorsSubViewModel;
        private QuickAccessSubContentViewModel? _QuickAccessSubViewModel;
        private CountersSubContentViewModel? _CountersSubViewModel;

        /// <summary>
        /// Kept so the sidebar property can use it, and passed to each child when it is
        /// constructed.
        /// </summary>
        private readonly Bundle _SavedInstanceBundle;

        private bool _IsDisposed;
        private BaseViewModel? _BackingFieldSelectedSubViewModel;
        private DiagnosisSubContentNavigationState _BackingFieldCurrentNavigationState;

        private IAsyncCommand<bool>? _SetSidebarVisibilityCommand;
        private IAsyncCommand<DiagnosisSubContentNavigationState>? _BackingFieldNavigateToSubMenuCommand;

        public DiagnosisSubContentViewModel(AbstractDataSourceInfo tabSourceInfo, Bundle savedInstance,
            INavigationController navigationController, IBusyController busyController) : base(tabSourceInfo, savedInstance, navigationController, busyController)
        {
            _SavedInstanceBundle = savedInstance;

            // Only affects the sidebar default: imported sources start with the sidebar hidden.
            if (tabSourceInfo is ImportedDataSourceInfo)
            {
                IsImport = true;
            }
        }

        protected override async Task OnResumeAsync(IReadOnlyBundle savedInstance)
        {
            LogOnResume();

            // With no saved value this falls back to Errors, so a first resume opens the errors
            // tab.
            RestoreViewState(savedInstance, out var currentNavigationState);

            await NavigateToSubMenuAsync(currentNavigationState).ConfigureAwait(true);
        }

        protected override async Task OnSuspendAsync(Bundle saveInstance)
        {
            LogOnSuspend();

            // Saved before the child is suspended and cleared, while CurrentNavigationState still
            // holds the active tab.
            SaveViewState(saveInstance);

            if (SelectedSubViewModel != null)
            {
                await SelectedSubViewModel.OnSuspendAsync().ConfigureAwait(true);
            }

            // With the selection cleared, the NavigateToSubMenuAsync call in the next
            // OnResumeAsync finds nothing to suspend, so the child is not suspended twice.
            SelectedSubViewModel = null;
        }

        public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.Diagnosis;

        public Task OnCreateAsync()
        {
            return Task.CompletedTask;
        }

        public async Task OnDestroyAsync()
        {
            // Only children that were created get destroyed, and Dispose follows once both awaits
            // finish.
            if (_ErrorsSubViewModel != null)
            {
                await _ErrorsSubViewModel.OnDestroyAsync().ConfigureAwait(false);
            }

            if (_CountersSubViewModel != null)
            {
                await _CountersSubViewModel.OnDestroyAsync().ConfigureAwait(true);
            }

            Dispose();
        }

        public bool IsImport { get; }

        public bool IsSidebarVisible
        {
            // An unset key yields !IsImport, so the sidebar is open for live sources and closed
            // for imports until the user changes it.
            get => _SavedInstanceBundle.GetBool(BUNDLE_KEY_SHARED_IS_SIDE_MENU_OPENED, !IsImport);
            set
            {
                // Returning early skips the bundle write and the change notification when nothing
                // changed.
                if (IsSidebarVisible == value) return;
                _SavedInstanceBundle.PutBool(BUNDLE_KEY_SHARED_IS_SIDE_MENU_OPENED, value);
                RaisePropertyChanged();
            }
        }

        public BaseViewModel? SelectedSubViewModel
        {
            get => _BackingFieldSelectedSubViewModel;
            private set
            {
                if (_BackingFieldSelectedSubViewModel == value) return;
                _BackingFieldSelectedSubViewModel = value;
                RaisePropertyChanged();
            }
        }

        public DiagnosisSubContentNavigationState CurrentNavigationState
        {
            get => _BackingFieldCurrentNavigationState;
            private set
            {
                if (_BackingFieldCurrentNavigationState == value) return;
                _BackingFieldCurrentNavigationState = value;
                RaisePropertyChanged();
            }
        }

        public IAsyncCommand<bool> SetSidebarVisibilityCommand
        {
            get
            {
                if (_SetSidebarVisibilityCommand == null)
                {
                    // Persistence and notification both happen in the IsSidebarVisible setter, so
                    // the command only assigns.
                    _SetSidebarVisibilityCommand = new AsyncCommand<bool>(isVisible =>
                    {
                        IsSidebarVisible = isVisible;
                    }, this);
                }

                return _SetSidebarVisibilityCommand;
            }
        }

        public IAsyncCommand<DiagnosisSubContentNavigationState> NavigateToSubMenuCommand => _BackingFieldNavigateToSubMenuCommand ??
                                                                                             (_BackingFieldNavigateToSubMenuCommand = new AsyncCommand<DiagnosisSubContentNavigationState>(async target =>
                                                                                             {
                                                                                                 // Picking the tab that is already shown does
                                                                                                 // nothing, so there is no busy mode and no
                                                                                                 // suspend/resume cycle.
                                                                                                 if (CurrentNavigationState == target) return;

                                                                                                 using var _ = await BusyController.EnterBusyModeAsync().ConfigureAwait(true);

                                                                                                 // Navigation stays on the calling context, so property
                                                                                                 // change notifications and sub view model lifecycle
                                                                                                 // calls raised from it are on the UI thread.
                                                                                                 await NavigateToSubMenuAsync(target).ConfigureAwait(true);
                                                                                             }, this));

        private void RestoreViewState(IReadOnlyBundle savedInstance, out DiagnosisSubContentNavigationState currentNavigationState)
        {
            try
            {
                // The stored integer is cast without a range check; any value other than Errors or
                // QuickAccessTools lands in the counters branch of NavigateToSubMenuAsync.
                var rawCurrentNavigationState = savedInstance.GetInt(BUNDLE_KEY_SUB_NAV_STATE, (int)DiagnosisSubContentNavigationState.Errors);
                currentNavigationState = (DiagnosisSubContentNavigationState)rawCurrentNavigationState;
            }
            catch (Exception e)
            {
                // A failed read is only logged, and the tab falls back to Errors so that resume
                // can still navigate.
                Logger.Warn("[DiagnosisSubContentViewModel.RestoreViewState] Failed to restore view state", e);
                currentNavigationState = DiagnosisSubContentNavigationState.Errors;
            }
        }

        private void SaveViewState(Bundle saveInstance)
        {
            try
            {
                saveInstance.PutInt(BUNDLE_KEY_SUB_NAV_STATE, (int)CurrentNavigationState);
            }
            catch (Exception e)
            {
                // A failed save is only logged, and suspension goes on.
                Logger.Warn("[DiagnosisSubContentViewModel.SaveViewState] Failed to save view state", e);
            }
        }

        private async Task NavigateToSubMenuAsync(DiagnosisSubContentNavigationState targetState)
        {
            // The state is set before any await, so bindings switch to the target while the old
            // child is still suspending.
            CurrentNavigationState = targetState;

            // On the first navigation after construction or after OnSuspendAsync there is no
            // selection, so nothing is suspended.
            if (SelectedSubViewModel != null)
            {
                await SelectedSubViewModel.OnSuspendAsync().ConfigureAwait(true);
            }

            if (targetState == DiagnosisSubContentNavigationState.Errors)
            {
                // Errors and counters get OnCreateAsync once, right after construction; quick
                // access is only constructed, and its constructor resolves the device endpoint.
                if (_ErrorsSubViewModel == null)
                {
                    _ErrorsSubViewModel = new ErrorsSubContentViewModel(TabSourceInfo, _SavedInstanceBundle, NavigationController, BusyController);
                    await _ErrorsSubViewModel.OnCreateAsync().ConfigureAwait(true);
                }

                SelectedSubViewModel = _ErrorsSubViewModel;
            }
            else if (targetState == DiagnosisSubContentNavigationState.QuickAccessTools)
            {
                if (_QuickAccessSubViewModel == null)
                {
                    _QuickAccessSubViewModel = new QuickAccessSubContentViewModel(TabSourceInfo, _SavedInstanceBundle, NavigationController, BusyController);
                }

                SelectedSubViewModel = _QuickAccessSubViewModel;
            }
            else
            {
                if (_CountersSubViewModel == null)
                {
                    _CountersSubViewModel = new CountersSubContentViewModel(TabSourceInfo, _SavedInstanceBundle, NavigationController, BusyController);
                    await _CountersSubViewModel.OnCreateAsync().ConfigureAwait(true);
                }

                SelectedSubViewModel = _CountersSubViewModel;
            }

            // Every selection ends with a resume, reused children included, which pairs with the
            // suspend of the previous child above.
            await SelectedSubViewModel.OnResumeAsync().ConfigureAwait(true);
        }

        public void Dispose()
        {
            // Repeat calls return here, so a Dispose after OnDestroyAsync has no further effect.
            if (_IsDisposed)
            {
                return;
            }

            _IsDisposed = true;

            _ErrorsSubViewModel.SafeDispose();
        }
    }
}
