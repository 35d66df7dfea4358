/*
 * Binds one trend line's configuration flags, name, unit, source name and statistics to the view,
 * and turns user actions into configuration change requests. The toggle and dialog commands never
 * change the current configuration; each clones it, changes the clone directly or through a
 * configuration dialog, and passes the current and proposed configurations to the callback given
 * at construction on a thread-pool thread. A new configuration reaches the bindings only through
 * the Configuration setter, which raises notifications only for the flags that differ. Highlight
 * requests go out through an event carrying the line's combined id.
 */
using System;
using System.Threading.Tasks;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.ViewModel.Dialog.TrendSystem;

namespace Visualization.App.ViewModel.SubContent.TrendSystem
{
    internal class TrendlineViewModel : BaseViewModel
    {
        private readonly ITrendLine _TrendLine;
        /// <summary>
        /// Called with the current configuration first and the proposed configuration second.
        /// </summary>
        private readonly Action<TrendLineConfiguration, TrendLineConfiguration> _OnConfigurationChangedAction;
        private TrendLineConfiguration _Configuration;
        private IAsyncCommand _SwitchIsSelectedCommand;
        private IAsyncCommand _SwitchIsEnabledCommand;
        private IAsyncCommand _OpenConfigurationDialogCommand;
        private IAsyncCommand<bool> _HighlightTrendLineCommand;
        /// <summary>
        /// Starts true, so before any search term is applied the line counts as a match.
        /// </summary>
        private bool _BackingFieldDoesMatchSearchTerm = true;

        #region Events

        public event Action<string, bool> OnTrendLineHighlightingRequested
        {
            add
            {
                //This ensures, that this delegate instance is only registered once. Reason is given here https://stackoverflow.com/a/242134. Also see https://stackoverflow.com/a/8389217.
                InternalOnTrendLineHighlightingRequested -= value;
                InternalOnTrendLineHighlightingRequested += value;
            }
            remove
            {
                // Removing a delegate that was never added leaves the event unchanged, so
                // unsubscribing twice is harmless.
                InternalOnTrendLineHighlightingRequested -= value;
            }
        }
        /// <summary>
        /// Raised only by HighlightTrendLineCommand, with the combined id and the highlight flag.
        /// </summary>
        private event Action<string, bool> InternalOnTrendLineHighlightingRequested;

        #endregion 

        /// <summary>
        /// The dialog controller is resolved from the SimpleIoc container instead of being passed
        /// in; a null trend line, callback or configuration throws ArgumentNullException.
        /// </summary>
        public TrendlineViewModel(INavigationController navigationController, IBusyController busyController, ITrendLine trendLine, TrendLineConfiguration trendLineConfiguration, Action<TrendLineConfiguration, TrendLineConfiguration> onConfigurationChangedAction) : base(SimpleIoc.Default.GetInstance<IDialogController>(), navigationController, busyController)
        {
            _TrendLine = trendLine ?? throw new ArgumentNullException(nameof(trendLine));
            _OnConfigurationChangedAction = onConfigurationChangedAction ?? throw new ArgumentNullException(nameof(onConfigurationChangedAction));
            _Configuration = trendLineConfiguration ?? throw new ArgumentNullException(nameof(trendLineConfiguration));

            this.StatisticViewModel = new TrendLineStatisticViewModel(this.DialogController, this.NavigationController, this.BusyController, trendLine);

            // The configuration holds a constant id, which the trend model translates to a source
            // id before the data source manager looks up its display name.
            string sourceId = SimpleIoc.Default.GetInstance<ITrendModel>().GetSourceIdFromConstantId(_Configuration.SourceId);
            IDataSourceManager dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            // Resolved once here, so SourceName does not follow later configuration changes.
            this.SourceName = dataSourceManager.GetSourceName(sourceId);

            // A null unit becomes an empty string so bindings never see null.
            this.TrendlineUnit = _TrendLine.Unit ?? string.Empty;
        }

        #region IOnResume & OnSuspend Members

        /// <inheritdoc />
        public override Task OnResumeAsync()
        {
            // There is nothing to start or stop on resume or suspend.
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }

        #endregion

        #region Bindable Properties

        public bool DoesMatchSearchTerm
        {
            get { return _BackingFieldDoesMatchSearchTerm; }
            set
            {
                // An equal value returns without a notification.
                if (_BackingFieldDoesMatchSearchTerm != value)
                {
                    _BackingFieldDoesMatchSearchTerm = value;

                    RaisePropertyChanged();
                }
            }
        }

        public TrendLineConfiguration Configuration
        {
            get { return _Configuration; }
            set
            {
                // A null value is ignored, so together with the constructor check _Configuration
                // is never null.
                if (value is null)
                {
                    return;
                }

                // Both flags are compared with the old configuration before it is overwritten.
                // Example: old IsSelected true and IsEnabled false, new IsSelected true and
                // IsEnabled true, so only Configuration and IsEnabled are notified.
                bool isSelectedChanged = _Configuration == null || _Configuration.IsSelected != value.IsSelected;
                bool isEnabledChanged = _Configuration == null || _Configuration.IsEnabled != value.IsEnabled;

                _Configuration = value;

                RaisePropertyChanged();

                if (isSelectedChanged)
                {
                    RaisePropertyChanged(nameof(IsSelected));
                }

                if (isEnabledChanged)
                {
                    RaisePropertyChanged(nameof(IsEnabled));
                }
            }
        }

        public bool IsSelected => this.Configuration?.IsSelected ?? false;
        
        public bool IsEnabled => this.Configuration?.IsEnabled ?? false;

        public string SourceId => _Configuration.SourceId;
        public string CombinedId => _Configuration.CombinedId;
        /// <summary>
        /// Read live from the trend line on every get.
        /// </summary>
        public string TrendlineName => _TrendLine.Name;
        public string TrendlineUnit { get; }
        public DataSourceName SourceName { get; }

        public TrendLineStatisticViewModel StatisticViewModel { get; }

        #endregion

        #region Commands

        public IAsyncCommand SwitchIsSelectedCommand
        {
            get
            {
                if (_SwitchIsSelectedCommand is null)
                {
                    // Created on first access and reused by every later get.
                    _SwitchIsSelectedCommand = new AsyncCommand(async () =>
                    {
                        // Task.Run moves the callback off the calling thread; ConfigureAwait(true)
                        // resumes on the captured context.
                        await Task.Run(() =>
                        {
                            // The clone is changed instead of the current configuration, which
                            // stays as it is until a new one is assigned through the setter.
                            TrendLineConfiguration updatedConfig = this.Configuration.Clone();
                            updatedConfig.IsSelected = !updatedConfig.IsSelected;

                            // IsSelected still reports the unchanged configuration here, so
                            // bindings re-read the old value until a new configuration arrives.
                            RaisePropertyChanged(nameof(IsSelected));

                            //This is async on purpose
                            _OnConfigurationChangedAction(this.Configuration, updatedConfig);
                        }).ConfigureAwait(true);
                    }, this);
                }

                return _SwitchIsSelectedCommand;
            }
        }

        public IAsyncCommand SwitchIsEnabledCommand
        {
            get
            {
                if (_SwitchIsEnabledCommand is null)
                {
                    _SwitchIsEnabledCommand = new AsyncCommand(async () =>
                    {
                        await Task.Run(() =>
                        {
                            // Same pattern as the selection toggle, applied to IsEnabled.
                            TrendLineConfiguration updatedConfig = this.Configuration.Clone();
                            updatedConfig.IsEnabled = !updatedConfig.IsEnabled;

                            RaisePropertyChanged(nameof(IsEnabled));

                            //This is async on purpose
                            _OnConfigurationChangedAction(this.Configuration, updatedConfig);
                        }).ConfigureAwait(true);
                    }, this);
                }

                return _SwitchIsEnabledCommand;
            }
        }

        public IAsyncCommand OpenConfigurationDialogCommand
        {
            get
            {
                if (_OpenConfigurationDialogCommand is null)
                {
                    _OpenConfigurationDialogCommand = new AsyncCommand(async () =>
                    {
                        // A disabled line cannot be configured; the command then completes with no
                        // effect.
                        if (!this.Configuration.IsEnabled)
                        {
                            return;
                        }

                        // The dialog edits a clone, so cancelling leaves the current configuration
                        // untouched.
                        TrendLineConfiguration updatedConfig = this.Configuration.Clone();

                        var dialogViewModel = new TrendlineConfigurationDialogViewModel(_TrendLine, updatedConfig);

                        var dialogResult = await this.DialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(true);

                        //The user aborted the dialog, i.e. we do not want to update the configuration, so we return directly
                        if (dialogResult != DialogResult.Yes || !dialogViewModel.AreAllFieldsValid)
                        {
                            return;
                        }

                        // The configuration read back from the dialog view model is forwarded, and
                        // only after a Yes result with all fields valid.
                        await Task.Run(() =>
                        {
                            //This is async on purpose!
                            _OnConfigurationChangedAction(this.Configuration, dialogViewModel.TrendLineConfiguration);
                        }).ConfigureAwait(true);
                    }, this);
                }

                return _OpenConfigurationDialogCommand;
            }
        }

        public IAsyncCommand<bool> HighlightTrendLineCommand
        {
            get
            {
                if (_HighlightTrendLineCommand is null)
                {
                    _HighlightTrendLineCommand = new AsyncCommand<bool>(doHighlight =>
                    {
                        // A null _Configuration sends a null id, and without subscribers nothing
                        // happens; handlers run synchronously inside the command.
                        InternalOnTrendLineHighlightingRequested?.Invoke(_Configuration?.CombinedId, doHighlight);
                    }, this);
                }

                return _HighlightTrendLineCommand;
            }
        }

        #endregion
    }
}
