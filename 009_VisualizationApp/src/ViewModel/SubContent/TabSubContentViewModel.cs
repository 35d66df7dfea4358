/*
 * Base for view models shown inside a tab. A single bundle is required at construction and kept
 * for the whole lifetime. Resume hands subclasses a read-only view of it and suspend hands them
 * the writable bundle. ViewStateBundle and GetRestoreBundle expose that same instance.
 * HandleNavigateAsync decides whether a navigation request from this tab is allowed.
 */
using System;
using System.Threading.Tasks;
using Common;
using CDE.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.ViewModel.ViewState;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.SubContent
{
  internal abstract class TabSubContentViewModel : BaseViewModel, INavigationState, IViewStateSavingViewModel
  {
    private readonly Bundle _SavedInstance;

    public AbstractDataSourceInfo TabSourceInfo { get; }

    protected TabSubContentViewModel(AbstractDataSourceInfo tabSourceInfo, Bundle savedInstanceBundle, INavigationController navigationController, IBusyController busyController)
      : base(SimpleIoc.Default.GetInstance<IDialogController>(), navigationController, busyController)
    {
      // Both arguments are mandatory; a null bundle or data source throws here, so subclasses can
      // rely on _SavedInstance and TabSourceInfo being non-null.
      _SavedInstance = savedInstanceBundle ?? throw new ArgumentNullException(nameof(savedInstanceBundle), $"Did not provide a bundle for the views to save and restore their states!");
      TabSourceInfo = tabSourceInfo ?? throw new ArgumentNullException(nameof(tabSourceInfo), $"Tab sub-content view model instances require a data source to be assigned!");
    }

    public override Task OnResumeAsync()
    {
      // The same bundle instance is passed on every resume and suspend, so state written during
      // suspend is what the next resume reads.
      return OnResumeAsync(_SavedInstance);
    }

    protected abstract Task OnResumeAsync(IReadOnlyBundle savedInstance);

    public override Task OnSuspendAsync()
    {
      return OnSuspendAsync(_SavedInstance);
    }

    protected abstract Task OnSuspendAsync(Bundle saveInstance);

    public virtual Task<bool> HandleNavigateAsync(INavigationState destination)
    {
      // The checks run in order. A destination that is not a TabSubContentViewModel is denied
      // first, including null, since "is" is false for null. Next, a tab backed by an imported
      // file denies every target. A request to this very instance is allowed, but logged.
      if (!(destination is TabSubContentViewModel))
      {
        Logger.Error($"[{this.GetType().Name}.HandleNavigateAsync] Tried to navigate to a target ({destination?.GetType().Name}) which does not inherit from TabSubContentViewModel. Navigation request denied.");
        return Task.FromResult(false);
      }
      else if (TabSourceInfo.SourceType == DataSourceType.Imported)
      {
        Logger.Error($"[{this.GetType().Name}.HandleNavigateAsync] Tried to navigate to a target ({destination.GetType().Name}), " +
                     $"but navigation is not allowed since the data source type is an imported file!");
        return Task.FromResult(false);
      }
      else if (this.Equals(destination))
      {
        Logger.Warn($"[{this.GetType().Name}.HandleNavigateAsync] Navigation to the same state again.");
        return Task.FromResult(true);
      }
      else
      {
        return Task.FromResult(true);
      }
    }

    #region Implementation of IViewStateSavingViewModel

    public IBundle ViewStateBundle
    {
      get => _SavedInstance;
      set
      {
        if (value == null)
          return;
        // Only a SetBundleValueCommand has an effect, and it writes into the existing bundle. Any
        // other value is logged and ignored, so the bundle reference held by this view model never
        // changes.
        if (value is SetBundleValueCommand command)
        {
          var result = command.Execute(_SavedInstance);
          if (!result)
          {
            Logger.Warn($"Failed to apply SetBundleValueCommand to view state bundle.");
          }
        }
        else
        {
          Logger.Error($"Attempted to replace the view state bundle!");
        }
      }
    }

    public IReadOnlyBundle GetRestoreBundle()
    {
      return _SavedInstance;
    }

    #endregion

    #region Abstract Properties

    public abstract SubContentNavigationStateEnum NavigationState { get; }

    #endregion
  }
}
