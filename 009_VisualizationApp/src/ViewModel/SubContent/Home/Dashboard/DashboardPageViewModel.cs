/*
 * Dashboard page listing the connection's visible components, one
 * DashboardPageComponentItemViewModel each. Resume clears the suspended flag, reloads, then
 * listens for user changes, configuration changes and components-reloaded events, and each of them
 * triggers another reload. Reloads and suspension are serialized by a one-slot semaphore, and the
 * suspended flag makes a reload queued behind a suspension do nothing. Each reload swaps the bound
 * collection under a lock shared with WPF, suspends the old items and resumes the new ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Values;
using Communication.Connection;
using Communication.Manager;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Components;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.SubContent.Home.Dashboard
{
	internal class DashboardPageViewModel : AbstractPageViewModel
	{
		private readonly string _ConnectionId;
		private readonly ConnectionCacheKey _CacheKey;
		private readonly object _ComponentViewModelsLock = new object();
		/// <summary>
		/// One slot only, so ReloadComponentsAsync and OnSuspendAsync never run at the same time.
		/// </summary>
		private readonly SemaphoreSlim _ReloadSemaphore = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Written and read only while the semaphore is held.
		/// </summary>
		private bool _IsSuspended;

		public DashboardPageViewModel(INavigationController navigationController, IBusyController busyController, Bundle savedInstance, string connectionId)
			: base(navigationController, busyController, savedInstance)
		{
			_ConnectionId = connectionId ?? throw new ArgumentNullException(nameof(connectionId));
			ExecuteOnUiThread(() =>
			{
				// Lets WPF read ComponentViewModels while it is changed off the UI thread,
				// provided every writer takes _ComponentViewModelsLock, as reload and suspend both
				// do.
				BindingOperations.EnableCollectionSynchronization(ComponentViewModels, _ComponentViewModelsLock);
			}, DispatcherPriority.Normal);
			IBoilerConnection? connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(_ConnectionId);
			if (connection == null)
			{
				Logger.Fatal("Could not fetch connection for dashboard.");
				// Without a connection the page still builds, with a cache key made from
				// ZeroVersion and 0.
				_CacheKey = new ConnectionCacheKey(Communication.Common.Data.Version.ZeroVersion, 0);
			}
			else
			{
				_CacheKey = connection.ConnectionInfo.CacheKey;
			}

			PageName = ViewLocalizationManager.Instance.TXT_DASHBOARD;
		}

		public override string PageId { get; } = "DashboardPageViewModel";
		public RangedObservableCollection<DashboardPageComponentItemViewModel> ComponentViewModels { get; } = new RangedObservableCollection<DashboardPageComponentItemViewModel>();

		public override async Task OnResumeAsync()
		{
			LogOnResume();

			// Must be cleared before reloading, or the reload would return at once.
			_IsSuspended = false;
			await ReloadComponentsAsync()
				.ConfigureAwait(true);

			SubscribeForVisibilityChanges(_ConnectionId, true);
		}

		public override async Task OnSuspendAsync()
		{
			LogOnSuspend();

			// A reload already running finishes before the flag is set; reloads queued after this
			// one then see the flag and return.
			await _ReloadSemaphore.WaitAsync().ConfigureAwait(true);
			try
			{
				_IsSuspended = true;
				SubscribeForVisibilityChanges(_ConnectionId, false);
				List<DashboardPageComponentItemViewModel> componentsCopy;
				lock (_ComponentViewModelsLock)
				{
					// A snapshot is taken under the lock so suspension does not iterate the bound
					// collection while a later reload replaces it.
					componentsCopy = ComponentViewModels.ToList();
				}
				await Task.WhenAll(componentsCopy.Select(x => x.OnSuspendAsync()))
					.ConfigureAwait(true);
			}
			finally
			{
				_ReloadSemaphore.Release();
			}
		}

		public override PageType PageType => PageType.Dashboard;

		public override event Action? OnEditStateChanged;

		public override bool IsInEditMode { get; protected set; }

		private async Task ReloadComponentsAsync()
		{
			// With ConfigureAwait(false) the rest may run on a pool thread; changing the
			// collection there relies on the synchronization registered in the constructor.
			await _ReloadSemaphore.WaitAsync().ConfigureAwait(false);
			try
			{
				// Covers reloads fired by events after suspension as well as ones queued behind
				// it.
				if (_IsSuspended)
				{
					return;
				}

				IReadOnlyList<Component> components = await GetVisibleComponentsAsync().ConfigureAwait(false);

				var componentViewModels = new List<DashboardPageComponentItemViewModel>(
					components
						.Select(c => new DashboardPageComponentItemViewModel(_ConnectionId, c, _CacheKey)));

				List<DashboardPageComponentItemViewModel> viewModelsToSuspend;
				lock (_ComponentViewModelsLock)
				{
					viewModelsToSuspend = ComponentViewModels.ToList();
					// ReplaceRange swaps the whole content in one step under the lock.
					ComponentViewModels.ReplaceRange(componentViewModels);
				}

				// Old items are all suspended, unregistering their observers, before any new item
				// resumes.
				foreach (DashboardPageComponentItemViewModel viewModelToSuspend in viewModelsToSuspend)
				{
					await viewModelToSuspend.OnSuspendAsync().ConfigureAwait(true);
				}
				foreach (DashboardPageComponentItemViewModel viewModelToResume in componentViewModels)
				{
					await viewModelToResume.OnResumeAsync().ConfigureAwait(true);
				}
			}
			finally
			{
				_ReloadSemaphore.Release();
			}
		}

		private async Task<IReadOnlyList<Component>> GetVisibleComponentsAsync()
		{
			IReadOnlyCollection<Component>? components = await SimpleIoc.Default.GetInstance<IComponentsModel>().GetComponentsAsync(_ConnectionId, doIncludeComponents: true, doIncludeHardwareComponents: false).ConfigureAwait(false);
			if (components == null)
			{
				return new List<Component>(0);
			}

			var dashboardComponents = new List<Component>(components.Count);

			IBoilerConnection? conn = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(_ConnectionId);

			if (conn == null)
			{
				return new List<Component>(0);
			}

			// A component is kept only if it is visible itself and at least one
			// non-ManualOperation value in its flattened tree is visible, so its item can always
			// list at least one row.
			dashboardComponents.AddRange(components
				.Where(component => conn.IsValueVisible(component))
				.Select(component => new
				{
					component,
					hasVisibleValues = component.Values.Flatten()
						.Where(x => x.ValueCategory != ValueCategory.ManualOperation)
						.Any(x => conn.IsValueVisible(x))
				})
				.Where(a => a.hasVisibleValues)
				.Select(a => a.component));

			return dashboardComponents;
		}

		private void SubscribeForVisibilityChanges(string connectionId, bool doSubscribe)
		{
			if (string.IsNullOrWhiteSpace(connectionId))
			{
				Logger.Error($"[{nameof(DashboardPageViewModel)}.{nameof(SubscribeForVisibilityChanges)}] " +
				             $"ID was null or empty.");
				return;
			}

			IBoilerConnection conn = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(connectionId);
			if (conn == null)
			{
				Logger.Warn($"[{nameof(DashboardPageViewModel)}.{nameof(SubscribeForVisibilityChanges)}] " +
				            $"Connection could not be resolved.");
				return;
			}

			// Remove old subscription
			conn.OnUserChanged -= OnUserOrComponentVisibilitiesChanged;
			conn.OnConfigurationChanged -= OnComponentsConfigurationChanged;

			IComponentsModel componentsModel = SimpleIoc.Default.GetInstance<IComponentsModel>();
			componentsModel.OnComponentsReloaded -= OnComponentsReloaded;

			// Subscribe if wanted
			if (doSubscribe)
			{
				conn.OnUserChanged += OnUserOrComponentVisibilitiesChanged;
				conn.OnConfigurationChanged += OnComponentsConfigurationChanged;
				componentsModel.OnComponentsReloaded += OnComponentsReloaded;
			}
		}

		private void OnUserOrComponentVisibilitiesChanged(string connectionId)
		{
			// Not awaited; reloads run one at a time and never overlap.
			ReloadComponentsAsync().FireAndForgetSafeAsync(this);
		}
		private void OnComponentsReloaded()
		{
			ReloadComponentsAsync().FireAndForgetSafeAsync(this);
		}
		private void OnComponentsConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
		{
			switch (e.Reason)
			{
				case EventReason.VisibilityChanged:
				{
					OnUserOrComponentVisibilitiesChanged(e.ConnectionId);
					break;
				}

				// These reasons need no action on this page.
				case EventReason.ComponentsChanging:
				case EventReason.ComponentsChangingAborted:
				case EventReason.ComponentsChanged:
				{
					break;
				}

				// Any other reason throws from inside the event handler, back to whoever raised
				// the configuration event.
				default:
				{
					Logging.Logger.Default().Fatal($"[{nameof(DashboardPageViewModel)}.{nameof(OnComponentsConfigurationChanged)}] Config change type '{e.Reason}' not implemented!");
					throw new NotSupportedException($"Config change type '{e.Reason}' not implemented!");
				}
			}
		}
	}
}
