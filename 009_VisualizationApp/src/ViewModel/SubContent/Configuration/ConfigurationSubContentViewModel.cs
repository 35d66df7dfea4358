using System;
using System.Threading.Tasks;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.ViewModel.SubContent.Configuration.ConfigurationFile;
using Visualization.App.ViewModel.SubContent.Configuration.FactoryReset;
using Visualization.App.ViewModel.SubContent.Configuration.OpcServer;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.SubContent.Configuration
{
  internal class ConfigurationSubContentViewModel : TabSubContentViewModel, IExtendedLifecycleViewModel,
                                                    IDisposable
  {
    #region Constants

    /// <summary>
    ///   Bundle key to store and restore the visibility of the side menu (stored as bool value).
    ///   <para>Shared between all users. Don't push any value containing password.</para>
    /// </summary>
    private const string BUNDLE_KEY_SHARED_IS_SIDE_MENU_OPENED = "KEY_SHARED_IS_SIDE_MENU_OPEN";

    #endregion Constants

    #region Attributes

    /// <summary>
    ///   The sub view model representing the single configuration files.
    /// </summary>
    private ConfigurationFileSubContentViewModel _ConfigurationFileViewModel;

    /// <summary>
    ///   The sub view model representing the single factory reset settings views.
    /// </summary>
    private FactoryResetSubContentViewModel _FactoryResetViewModel;

    /// <summary>
    ///   The sub view model representing the OPC server settings.
    /// </summary>
    private OpcSettingsSubContentViewModel _OpcSettingsViewModel;

    /// <summary>
    ///   The bundle containing the saved sub menu state.
    /// </summary>
    private readonly Bundle _SavedInstanceBundle;

    /// <summary>
    ///   Used whether we have been disposed already or not.
    /// </summary>
    private bool _IsDisposed;

    /// <summary>
    ///   Backing field for <see cref="SelectedSubMenuViewModel" />.
    /// </summary>
    private BaseViewModel _BackingFieldSelectedSubMenuViewModel;

    /// <summary>
    ///   Backing field for <see cref="IsFactoryResetVisible" />.
    /// </summary>
    private bool _IsFactoryResetVisible;

    /// <summary>
    ///   Backing field for <see cref="IsSystemConfigurationVisible" />.
    /// </summary>
    private bool _IsSystemConfigurationVisible;

    /// <summary>
    ///   Backing field for <see cref="IsOpcSettingsVisible" />.
    /// </summary>
    private bool _IsOpcSettingsVisible;

    /// <summary>
    ///   Used to enable / disable the configuration file menu item.
    /// </summary>
    private bool _BackingFieldDoShowConfigurationFileMenu;

    /// <summary>
    ///   Used to enable / disable the factory reset menu item.
    /// </summary>
    private bool _BackingFieldDoShowFactoryResetMenu;

    /// <summary>
    ///   Used to enable / disable the OPC menu item.
    /// </summary>
    private bool _BackingFieldDoShowOpcSettingsMenu;

    /// <summary>
    ///   Backing field for <see cref="CurrentNavigationState" />.
    /// </summary>
    private ConfigurationSubContentNavigationState _BackingFieldCurrentNavigationState;

    /// <summary>
    ///   Backing field for <see cref="BoilerControllerType" />.
    /// </summary>
    private Common.BoilerControllerType _BoilerControllerType;

    #endregion Attributes

    #region Constructors

    /// <summary>
    ///   Creates a new instance of <see cref="ConfigurationSubContentViewModel" />.
    /// </summary>
    /// <param name="tabSourceInfo">
    ///   See <see cref="TabSubContentViewModel(AbstractDataSourceInfo, Bundle, INavigationController, IBusyController)" />
    /// </param>
    /// <param name="savedInstance">
    ///   See <see cref="TabSubContentViewModel(AbstractDataSourceInfo, Bundle, INavigationController, IBusyController)" />
    /// </param>
    /// <param name="navigationController">
    ///   See <see cref="TabSubContentViewModel(AbstractDataSourceInfo, Bundle, INavigationController, IBusyController)" />
    /// </param>
    /// <param name="busyController">
    ///   See <see cref="TabSubContentViewModel(AbstractDataSourceInfo, Bundle, INavigationController, IBusyController)" />
    /// </param>
    public ConfigurationSubContentViewModel(AbstractDataSourceInfo tabSourceInfo,
                                            Bundle savedInstance,
                                            INavigationController navigationController,
                                            IBusyController busyController)
      : base(tabSourceInfo, savedInstance, navigationController, busyController)
    {
      _SavedInstanceBundle = savedInstance;

      // An imported source has no live connection, so it gets no controller type and
      // BoilerControllerType keeps its default.
      IsImport = tabSourceInfo.SourceType == Common.DataSourceType.Imported;

      if(!IsImport)
      {
        // The connection may already be closed when the view model is built. In that case
        // BoilerControllerType keeps its default. The availability checks below handle a missing
        // connection with a warning.
        var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId);
        if(connection != null)
        {
          BoilerControllerType = connection.ConnectionInfo.ControllerType;
        }
      }
    }

    #endregion Constructors

    #region Properties - binding

    /// <summary>
    ///   Returns the view model of the <see cref="ConfigurationSubContentNavigationState" /> that is being shown.
    /// </summary>
    public BaseViewModel SelectedSubMenuViewModel
    {
      get => _BackingFieldSelectedSubMenuViewModel;
      private set
      {
        // Assigning the same instance again raises no change notification.
        if(_BackingFieldSelectedSubMenuViewModel == value)
        {
          return;
        }

        _BackingFieldSelectedSubMenuViewModel = value;
        RaisePropertyChanged();
      }
    }

    /// <summary>
    ///   Toggles between true and false for <see cref=" ConfigurationSubContentNavigationState.FactoryReset" />.
    /// </summary>
    public bool IsFactoryResetVisible
    {
      get => _IsFactoryResetVisible;
      set
      {
        if(_IsFactoryResetVisible == value)
        {
          return;
        }

        _IsFactoryResetVisible = value;
        RaisePropertyChanged();
      }
    }

    /// <summary>
    ///   Toggles between true and false for <see cref="ConfigurationSubContentNavigationState.ConfigurationFile" />.
    /// </summary>
    public bool IsSystemConfigurationVisible
    {
      get => _IsSystemConfigurationVisible;
      set
      {
        if(_IsSystemConfigurationVisible == value)
        {
          return;
        }

        _IsSystemConfigurationVisible = value;
        RaisePropertyChanged();
      }
    }

    /// <summary>
    ///   Toggles between true and false for <see cref="ConfigurationSubContentNavigationState.OpcSettings" />.
    /// </summary>
    public bool IsOpcSettingsVisible
    {
      get => _IsOpcSettingsVisible;
      set
      {
        if(_IsOpcSettingsVisible == value)
        {
          return;
        }

        _IsOpcSettingsVisible = value;
        RaisePropertyChanged();
      }
    }

    /// <summary>
    ///   Whether the imported boiler tab is being shown or not.
    /// </summary>
    public bool IsImport { get; }
    /// <summary>
    ///   Whether to show the configuration file menu item or not.
    /// </summary>
    public bool DoShowConfigurationFileMenu
    {
      get => _BackingFieldDoShowConfigurationFileMenu;
      private set
      {
        if(_BackingFieldDoShowConfigurationFileMenu == value)
        {
          return;
        }

        _BackingFieldDoShowConfigurationFileMenu = value;
        RaisePropertyChanged();
      }
    }
    /// <summary>
    ///   Whether to show the factory reset menu item or not.
    /// </summary>
    public bool DoShowFactoryResetMenu
    {
      get => _BackingFieldDoShowFactoryResetMenu;
      private set
      {
        if(_BackingFieldDoShowFactoryResetMenu == value)
        {
          return;
        }

        _BackingFieldDoShowFactoryResetMenu = value;
        RaisePropertyChanged();
      }
    }
    /// <summary>
    ///   Whether to show the OPC menu item or not.
    /// </summary>
    public bool DoShowOpcSettingsMenu
    {
      get => _BackingFieldDoShowOpcSettingsMenu;
      private set
      {
        if(_BackingFieldDoShowOpcSettingsMenu == value)
        {
          return;
        }

        _BackingFieldDoShowOpcSettingsMenu = value;
        RaisePropertyChanged();
      }
    }

    /// <summary>
    ///   Returns the currently shown menu view.
    /// </summary>
    public ConfigurationSubContentNavigationState CurrentNavigationState
    {
      get => _BackingFieldCurrentNavigationState;
      private set
      {
        // Reassigning the current state raises no change notification, so the navigation checks
        // above do not notify when the target equals the old state.
        if(_BackingFieldCurrentNavigationState == value)
        {
          return;
        }

        _BackingFieldCurrentNavigationState = value;
        RaisePropertyChanged();
      }
    }
    /// <summary>
    ///   Returns the used <see cref="Common.BoilerControllerType" />.
    /// </summary>
    public Common.BoilerControllerType BoilerControllerType
    {
      get => _BoilerControllerType;
      set
      {
        if(_BoilerControllerType == value)
        {
          return;
        }

        _BoilerControllerType = value;
        RaisePropertyChanged();
      }
    }

    /// <summary>
    ///   Whether the sidebar should be shown or not.
    /// </summary>
    public bool IsSidebarVisible
    {
      // The value lives in the shared bundle, not in a field. If nothing was stored yet, the
      // sidebar is open for live sources and closed for imported ones.
      get => _SavedInstanceBundle.GetBool(BUNDLE_KEY_SHARED_IS_SIDE_MENU_OPENED, !IsImport);
      set
      {
        // The getter reads the bundle, so this compares against the stored value or the default.
        if(IsSidebarVisible == value)
        {
          return;
        }

        // The value is stored under a key shared between all users, so it must never carry
        // anything sensitive.
        _SavedInstanceBundle.PutBool(BUNDLE_KEY_SHARED_IS_SIDE_MENU_OPENED, value);
        RaisePropertyChanged();
      }
    }

    #endregion Properties - binding

    #region Methods

    #region SubContentViewModel

    /// <inheritdoc />
    protected override async Task OnResumeAsync(IReadOnlyBundle savedInstance)
    {
      LogOnResume();

      if(SelectedSubMenuViewModel != null)
      {
        await SelectedSubMenuViewModel.OnResumeAsync().ConfigureAwait(continueOnCapturedContext: false);
      }
      else
      {
        // Nothing has been shown yet, so this opens the state chosen in OnCreateAsync. A state
        // whose menu is hidden is refused inside NavigateToSubMenuAsync, and then no sub view
        // model is selected.
        await NavigateToSubMenuAsync(CurrentNavigationState).ConfigureAwait(continueOnCapturedContext: false);
      }
    }

    /// <inheritdoc />
    protected override async Task OnSuspendAsync(Bundle saveInstance)
    {
      LogOnSuspend();

      if(SelectedSubMenuViewModel != null)
      {
        await SelectedSubMenuViewModel.OnSuspendAsync().ConfigureAwait(continueOnCapturedContext: false);
      }
    }

    /// <inheritdoc />
    public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.Configuration;

    #endregion SubContentViewModel

    #region IExtendedLifecycleViewModel

    /// <inheritdoc />
    public Task OnCreateAsync()
    {
      var licensedFeatureHandler = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();
      // Licence changes only re-evaluate the menu flags. They do not move the view away from a
      // menu that has just become hidden. The handler is removed again in OnDestroyAsync.
      licensedFeatureHandler.OnUnlockedFeaturesChanged += ReevaluateVisibleMenus;

      // Don't do asynchronously, cause we need the evaluation before rendering.
      ReevaluateVisibleMenus();

      // The first menu is picked in the order configuration file, OPC settings, factory reset. If
      // none is allowed, CurrentNavigationState keeps its previous value.
      if(DoShowConfigurationFileMenu)
      {
        CurrentNavigationState = ConfigurationSubContentNavigationState.ConfigurationFile;
      }
      else if(DoShowOpcSettingsMenu)
      {
        CurrentNavigationState = ConfigurationSubContentNavigationState.OpcSettings;
      }
      else if(DoShowFactoryResetMenu)
      {
        CurrentNavigationState = ConfigurationSubContentNavigationState.FactoryReset;
      }

      return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task OnDestroyAsync()
    {
      var licensedFeatureHandler = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();
      // This must match the subscription in OnCreateAsync, so the static handler does not keep
      // this instance alive.
      licensedFeatureHandler.OnUnlockedFeaturesChanged -= ReevaluateVisibleMenus;

      // Only the configuration file view model gets OnDestroyAsync and Dispose here. The factory
      // reset view model is only released, and the OPC settings view model is left as is.
      if(_ConfigurationFileViewModel != null)
      {
        await _ConfigurationFileViewModel.OnDestroyAsync().ConfigureAwait(continueOnCapturedContext: false);
        _ConfigurationFileViewModel.Dispose();
        _ConfigurationFileViewModel = null;
      }

      _FactoryResetViewModel = null;
    }

    #endregion IExtendedLifecycleViewModel

    /// <summary>
    ///   Checks if one or multiple sub menus are enabled for the source information.
    /// </summary>
    /// <param name="sourceInfo">The source's information instance to be used for checking.</param>
    public static bool HasAnyEnabledMenusForSource(AbstractDataSourceInfo sourceInfo)
    {
      // A null source is logged and treated as "no menus" rather than throwing.
      if(sourceInfo == null)
      {
        Logging.Logger.Default().Error("[HasAnyEnabledMenusForSource] Passed null argument.");
        return false;
      }

      // The OPC menu is not checked here, so a source that only allows OPC settings counts as
      // having no enabled menus.
      if(IsConfigurationFileMenuAvailable(sourceInfo))
      {
        return true;
      }

      if(IsFactoryResetMenuAvailable(sourceInfo))
      {
        return true;
      }

      // Currently, the OPC Menu is hidden for all clients.
      return false;
    }

    /// <summary>
    ///   Checks for enabled menu items.
    /// </summary>
    private void ReevaluateVisibleMenus()
    {
      DoShowConfigurationFileMenu = IsConfigurationFileMenuAvailable(TabSourceInfo);
      DoShowFactoryResetMenu = IsFactoryResetMenuAvailable(TabSourceInfo);
      DoShowOpcSettingsMenu = IsOpcSettingsMenuAvailable(TabSourceInfo);
    }

    /// <summary>
    ///   Checks if the configuration file menu is available.
    /// </summary>
    private static bool IsConfigurationFileMenuAvailable(AbstractDataSourceInfo sourceInfo)
    {
      // For imported sources only the category decides; licence features and the controller type
      // are not checked.
      if(sourceInfo.SourceType == Common.DataSourceType.Imported)
      {
        var importSourceInfo = sourceInfo as ImportedDataSourceInfo;
        var category = importSourceInfo?.DataSourceCategory;
        // This is null either when the info is not an ImportedDataSourceInfo or when it has no
        // category. Both cases hide the menu.
        if(category == null)
        {
          Logging.Logger.Default().Error("[IsConfigurationFileMenuAvailable] Unexpected data source info type for imported file.");
          return false;
        }

        // Only imported files in the ConfigurationIbn category show the configuration file menu.
        return category == ImportedDataSourceInfo.Category.ConfigurationIbn;
      }
      
      // The licence feature is checked first, so the connection manager is only queried for
      // licensed users.
      if(!ViewFeatureManager.Instance.IsSystemConfigurationGet)
      {
        return false;
      }

      var connectionManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
      var connection = connectionManager.GetConnection(sourceInfo.SourceId);
      // The connection may have been closed while the tab is still open. In that case the menu is
      // hidden, not an error.
      if(connection == null)
      {
        Logging.Logger.Default().Warn("[IsConfigurationFileMenuAvailable] Connection is not available (anymore).");
        return false;
      }

      var controllerType = connection.ConnectionInfo.ControllerType;
      // Only the legacy controller types support this menu. Any other type hides it.
      return controllerType == Common.BoilerControllerType.Ltc3200 ||
             controllerType == Common.BoilerControllerType.Sps4000;
    }

    /// <summary>
    ///   Checks if the factory reset menu is available.
    /// </summary>
    private static bool IsFactoryResetMenuAvailable(AbstractDataSourceInfo sourceInfo)
    {
      // Disable for imported bundlings.
      if(sourceInfo.SourceType == Common.DataSourceType.Imported)
      {
        // Imported data has no live controller to reset.
        return false;
      }

      if(!ViewFeatureManager.Instance.IsSystemConfigurationReSet)
      {
        return false;
      }

      var connectionManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
      var connection = connectionManager.GetConnection(sourceInfo.SourceId);
      if(connection == null)
      {
        Logging.Logger.Default().Warn("[IsFactoryResetMenuAvailable] Connection is not available (anymore).");
        return false;
      }

      var controllerType = connection.ConnectionInfo.ControllerType;
      // The same controller types as the configuration file menu are allowed.
      return controllerType == Common.BoilerControllerType.Ltc3200 ||
             controllerType == Common.BoilerControllerType.Sps4000;
    }

    /// <summary>
    ///   Checks if the OPC settings menu is available.
    /// </summary>
    private static bool IsOpcSettingsMenuAvailable(AbstractDataSourceInfo sourceInfo)
    {
      // Disable for imported bundlings.
      if(sourceInfo.SourceType == Common.DataSourceType.Imported)
      {
        return false;
      }

      // For live sources only the OPC UA read feature is checked, not the connection or the
      // controller type.
      return ViewFeatureManager.Instance.IsOpcUaRead;
    }

    /// <summary>
    ///   Initializes and switches to another sub menu.
    /// </summary>
    private async Task NavigateToSubMenuAsync(ConfigurationSubContentNavigationState targetState)
    {
      var oldState = CurrentNavigationState;
      // The new state is set before the checks, and each rejected branch below puts the old state
      // back. A refused navigation therefore raises two change notifications and leaves the state
      // where it was.
      CurrentNavigationState = targetState;

      // Each target is checked against the flags from the last ReevaluateVisibleMenus run, not
      // against a fresh licence or connection check.
      if(targetState == ConfigurationSubContentNavigationState.ConfigurationFile && !DoShowConfigurationFileMenu)
      {
        Logger.Warn("[NavigateToSubMenuAsync] Attempted to navigate to the configuration file menu, but it is " +
                    "disabled.");
        CurrentNavigationState = oldState;
        return;
      }

      if(targetState == ConfigurationSubContentNavigationState.FactoryReset && !DoShowFactoryResetMenu)
      {
        Logger.Warn("[NavigateToSubMenuAsync] Attempted to navigate to the factory reset menu, but it is disabled.");
        CurrentNavigationState = oldState;
        return;
      }

      if(targetState == ConfigurationSubContentNavigationState.OpcSettings && !DoShowOpcSettingsMenu)
      {
        Logger.Warn("[NavigateToSubMenuAsync] Attempted to navigate to the OPC settings menu, but it is disabled.");
        CurrentNavigationState = oldState;
        return;
      }

      // The outgoing sub view model is suspended before the switch. Navigating to the state
      // already shown suspends that view model and then resumes it again at the end.
      if(SelectedSubMenuViewModel != null)
      {
        await SelectedSubMenuViewModel.OnSuspendAsync().ConfigureAwait(continueOnCapturedContext: false);
      }

      // Sub view models are created lazily and kept, so switching back to a menu reuses the same
      // instance and its state.
      switch(targetState)
      {
        case ConfigurationSubContentNavigationState.ConfigurationFile:
          if(_ConfigurationFileViewModel == null)
          {
            _ConfigurationFileViewModel = new ConfigurationFileSubContentViewModel(TabSourceInfo, _SavedInstanceBundle,
                                                                                   NavigationController, BusyController);
            await _ConfigurationFileViewModel.OnCreateAsync().ConfigureAwait(continueOnCapturedContext: false);
          }

          // All flags are cleared first, so exactly one of the three visibility flags is true
          // after a switch.
          DeSelectAllNavItems();
          IsSystemConfigurationVisible = true;
          SelectedSubMenuViewModel = _ConfigurationFileViewModel;
          break;
        case ConfigurationSubContentNavigationState.FactoryReset:
          if(_FactoryResetViewModel == null)
          {
            _FactoryResetViewModel =
              new FactoryResetSubContentViewModel(TabSourceInfo, _SavedInstanceBundle, NavigationController,
                                                  BusyController);
          }

          DeSelectAllNavItems();
          IsFactoryResetVisible = true;
          SelectedSubMenuViewModel = _FactoryResetViewModel;
          break;
        // Default covers OpcSettings and any other enum value. An unknown state therefore ends up
        // on the OPC settings view.
        default:
          // IMPORTANT:
          // The OPC settings view model needs to be created ON MAIN THREAD upfront.
          // This is required to correctly initialize the views depending on its underlying API.
          if(_OpcSettingsViewModel == null)
          {
            // This method runs inside Task.Run when started from NavigateToSubMenuCommand, so the
            // constructor is marshalled to the UI thread explicitly.
            _OpcSettingsViewModel = await this.ExecuteOnUiThreadAsync(
                                                () => new OpcSettingsSubContentViewModel(TabSourceInfo, _SavedInstanceBundle,
                                                                                         NavigationController, BusyController),
                                                System.Windows.Threading.DispatcherPriority.Normal)
                                              .ConfigureAwait(continueOnCapturedContext: false);
          }

          DeSelectAllNavItems();
          IsOpcSettingsVisible = true;
          SelectedSubMenuViewModel = _OpcSettingsViewModel;
          break;
      }

      // Every switch branch assigns SelectedSubMenuViewModel, so it is non-null here. It is
      // resumed only after it becomes the selected one.
      await SelectedSubMenuViewModel.OnResumeAsync().ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    ///   Disables every sub menu item, so the caller can enable the menu item they want.
    /// </summary>
    private void DeSelectAllNavItems()
    {
      // Each setter raises a change notification only if the value actually changes.
      IsSystemConfigurationVisible = false;
      IsFactoryResetVisible = false;
      IsOpcSettingsVisible = false;
    }

    #endregion Methods

    #region Commands

    /// <summary>
    ///   Command to set the visibility of the sidebar.
    /// </summary>
    public IAsyncCommand<bool> SetSidebarVisibilityCommand
    {
      get
      {
        if(_SetSidebarVisibilityCommand == null)
        {
          // The command is created once and cached. It only writes IsSidebarVisible, which stores
          // the value in the bundle.
          _SetSidebarVisibilityCommand = new AsyncCommand<bool>(isVisible => { IsSidebarVisible = isVisible; }, this);
        }
        return _SetSidebarVisibilityCommand;
      }
    }
    /// <summary>
    ///   Command to switch to the given <see cref="ConfigurationSubContentNavigationState" />.
    /// </summary>
    public IAsyncCommand<ConfigurationSubContentNavigationState> NavigateToSubMenuCommand =>
      _BackingFieldNavigateToSubMenuCommand ?? (_BackingFieldNavigateToSubMenuCommand =
                                                  new AsyncCommand<ConfigurationSubContentNavigationState>(
                                                      async target =>
                                                      {
                                                        // Busy mode is left when the using block ends, even
                                                        // if the navigation throws.
                                                        using(await BusyController.EnterBusyModeAsync().ConfigureAwait(
                                                                 continueOnCapturedContext: false))
                                                        {
                                                          // Task.Run moves the navigation off the UI thread.
                                                          // The busy scope stays open until the navigation,
                                                          // including the resume, has finished.
                                                          await Task.Run(async () =>
                                                          {
                                                            await NavigateToSubMenuAsync(target)
                                                              .ConfigureAwait(continueOnCapturedContext: false);
                                                          }).ConfigureAwait(continueOnCapturedContext: false);
                                                        }
                                                      },
                                                      this
                                                    ));

    /// <summary>
    ///   Backing field for <see cref="NavigateToSubMenuCommand" />.
    /// </summary>
    private IAsyncCommand<ConfigurationSubContentNavigationState> _BackingFieldNavigateToSubMenuCommand;

    private CDE.MVVM.Command.IAsyncCommand<bool> _SetSidebarVisibilityCommand;

    #endregion Commands

    /// <summary>
    ///   Handles disposal.
    ///   <para>
    ///     This will be the first disposable to be disposed. Let
    ///     <see cref="TabViewModelCollection.DisposeTabViewModelAndRemoveItAsync(TabViewModel)" /> do its job.
    ///   </para>
    /// </summary>
    public void Dispose()
    {
      // Repeated calls do nothing. The flag is set before disposing, so a throwing dispose is not
      // retried.
      if(_IsDisposed)
      {
        return;
      }

      _IsDisposed = true;

      // A failure while disposing the child is logged and swallowed, so disposing the tab does not
      // abort here.
      try
      {
        _ConfigurationFileViewModel?.Dispose();
      }
      catch(Exception exception)
      {
        Logger.Warn("[Dispose] An exception occurred during disposal of the config file view model.", exception);
      }
    }
  }
}
