/*
 * Runs the home tab's page strip: a dashboard page followed by one view model per schema page,
 * with previous/next/dashboard navigation, edit-mode commands, schema import and export, and a
 * searchable list of selectable values. OnResumeAsync rebuilds _Pages from the schema, subscribes
 * to the schema's page add and remove events, and reselects the saved 1-based page index.
 * OnSuspendAsync suspends the selected page, unsubscribes, stores the index and empties _Pages.
 * Page switches go through SelectPageAsync, which suspends the old page, rewires the SelectedPage
 * handlers and resumes the new one. _Pages is guarded by _PagesLock and AvailableValues by
 * _AvailableValuesLock, because schema events and commands reach them from thread-pool tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.Win32;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Progress;
using Visualization.App.Model.SystemSchema;
using Visualization.App.Model.SystemSchema.Events;
using Visualization.App.Model.SystemSchema.IO;
using Visualization.App.Model.SystemSchema.PageData;
using Visualization.App.Model.SystemSchema.Source;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.SubContent.Home.Dashboard;
using Visualization.App.ViewModel.SubContent.Home.Schema;
using Visualization.App.ViewModel.ViewState.Data;
using Visualization.App.Utils;

namespace Visualization.App.ViewModel.SubContent.Home
{
	/// <summary>
	/// Acts as tab sub content and as the host of its schema pages; it passes itself to every
	/// SchemaPageViewModel it creates.
	/// </summary>
	internal class HomeSubContentViewModel : TabSubContentViewModel, Schema.IHomeTabPageHost,
		IExtendedLifecycleViewModel
	{
		/// <summary>
		/// Bundle key under which the 1-based CurrentPageIndex is written on suspend and read back
		/// on resume.
		/// </summary>
		private const string BUNDLE_KEY_SELECTED_PAGE_INDEX = "HomeSubContentViewModel_SelectedPageIndex";

		#region Backing Fields

		/// <summary>
		/// The bundle given at construction; it is handed to every page view model created later,
		/// both the dashboard and each schema page.
		/// </summary>
		private readonly Bundle _SavedInstanceBundle;
		private HomeContentViewState _BackingFieldCurrentViewState;

		private AbstractPageViewModel _BackingFieldSelectedPage;
		private bool _BackingFieldIsLoadingAvailableValues;

		/// <summary>
		/// Page view models in display order: the dashboard sits at position 0 after
		/// LoadPagesAsync, and list position plus one is the page index shown to the user. Every
		/// access in this class takes _PagesLock.
		/// </summary>
		private readonly List<AbstractPageViewModel> _Pages = new List<AbstractPageViewModel>();

		/// <summary>
		/// Both start at 1, so before any pages are loaded CanNavigateNext (1 &lt; 1) and
		/// CanNavigatePrevious (1 &gt; 1) are both false.
		/// </summary>
		private int _BackingFieldTotalPagesCount = 1;
		private int _BackingFieldCurrentPageIndex = 1;

		/// <summary>
		/// Mirrors the selected page's DoSuppressPageNavigation flag; the SelectedPage setter and
		/// the page's change event keep it in sync.
		/// </summary>
		private bool _BackingFieldDoSuppressPageNavigation;
		private string _BackingFieldPageName = string.Empty;

		private readonly object _PagesLock = new object();
		/// <summary>
		/// Guards AvailableValues, which is read and replaced inside UI-thread callbacks.
		/// </summary>
		private readonly object _AvailableValuesLock = new object();

		/// <summary>
		/// Connection identifier taken from the connections manager and passed to the dashboard
		/// page.
		/// </summary>
		private readonly string _ConnectionId;
		private readonly ISystemSchemaSource _SchemaSource;

		private string _ComponentSearchTerm;

		#endregion

		/// <summary>
		/// Resolves the schema source and the connection for the tab's SourceId from the SimpleIoc
		/// container. No pages are built here; that waits for OnResumeAsync.
		/// </summary>
		public HomeSubContentViewModel(AbstractDataSourceInfo tabSourceInfo, Bundle savedInstance,
			CDE.MVVM.Navigation.INavigationController navigationController, CDE.MVVM.Navigation.IBusyController busyController)
			: base(tabSourceInfo, savedInstance, navigationController, busyController)
		{
			_SavedInstanceBundle = savedInstance;

			var schemaModel = SimpleIoc.Default.GetInstance<ISystemSchemaModel>();
			_SchemaSource = schemaModel.GetSchemaSource(tabSourceInfo.SourceId);

			var boilerManager = SimpleIoc.Default.GetInstance<Communication.Manager.IBoilerConnectionsManager>();
			var connectionInfo = boilerManager.GetConnection(tabSourceInfo.SourceId).ConnectionInfo;
			_ConnectionId = connectionInfo.ConnectionId;
		}

		protected override async Task OnResumeAsync(IReadOnlyBundle savedInstance)
		{
			LogOnResume(string.Empty);

			// Pages are loaded before the saved index is mapped, because GetPageViewModel(int)
			// indexes into _Pages and, with an empty list, falls back to creating a bare
			// dashboard.
			await LoadPagesAsync().ConfigureAwait(false);

			// Subscribe to changes only after the first initialization
			SubscribeToSchemaEvents(true);

			// Restore app state
			int selectedDepth = RestoreViewState(savedInstance);
			// The restored 1-based index is clamped by GetPageViewModel(int). A missing key yields
			// 0, which maps to position 0, the dashboard. An index past the end, such as 7 with 4
			// pages, maps to the last page.
			var vm = GetPageViewModel(selectedDepth);
			await SelectPageAsync(vm).ConfigureAwait(false);
		}

		/// <summary>
		/// Tears down in roughly the reverse order of OnResumeAsync. The child is suspended first,
		/// then events are detached so OnSchemaPageAdded can no longer append to _Pages, then the
		/// index is saved before the pages are dropped.
		/// </summary>
		protected override async Task OnSuspendAsync(Bundle saveInstance)
		{
			LogOnSuspend(string.Empty);

			var selectedPage = SelectedPage;
			if (selectedPage != null)
			{
				await selectedPage.OnSuspendAsync()
				                  .ConfigureAwait(false);
			}

			SubscribeToSchemaEvents(false);

			// CurrentPageIndex is written here. Setting SelectedPage to null below does not change
			// it, so the saved value names the page that was selected.
			SaveViewState(saveInstance);

			#region Clean up child reference
			
			// Disconnect child
			SelectedPage = null;

			// Clear page collections
			lock (_PagesLock)
			{
				// Only the references are dropped; OnDestroyAsync is not called on these pages,
				// and LoadPagesAsync builds new ones on the next resume.
				_Pages.Clear();
			}

			#endregion
		}

		/// <summary>
		/// Adds no checks of its own and returns the base result.
		/// </summary>
		public override async Task<bool> HandleNavigateAsync(INavigationState destination)
		{
			if (!await base.HandleNavigateAsync(destination).ConfigureAwait(true))
			{
				return false;
			}

			return true;
		}

		#region IHomeTabPageHost

		public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.Home;

		public Task OnCreateAsync()
		{
			// Nothing is set up at creation; pages are built in OnResumeAsync.
			return Task.CompletedTask;
		}

		public async Task OnDestroyAsync()
		{
			// OnDestroy gets only called when the tab is being closed (return back to connection list).
			List<AbstractPageViewModel> allVmCopies;
			lock (_PagesLock)
			{
				// The list is copied under the lock and the copy is iterated. The lock is then not
				// held across the awaits, and a schema event changing _Pages cannot disturb the
				// loop.
				allVmCopies = _Pages.ToList();
			}

			foreach (var vm in allVmCopies)
			{
				// Only pages implementing IExtendedLifecycleViewModel receive OnDestroyAsync.
				if (vm is IExtendedLifecycleViewModel lifecycleVm)
				{
					await lifecycleVm.OnDestroyAsync()
					                 .ConfigureAwait(false);
				}
			}
		}

		#endregion

		#region Observable Properties

		public string ComponentSearchTerm
		{
			get => _ComponentSearchTerm;
			// Setting the term only stores it. Filtering is applied by SearchCommand, or to new
			// items in ReplaceAvailableValues.
			set
			{
				if (_ComponentSearchTerm == value)
				{
					return;
				}

				_ComponentSearchTerm = value;
				RaisePropertyChanged(nameof(ComponentSearchTerm));
			}
		}

		public HomeContentViewState CurrentViewState
		{
			get => _BackingFieldCurrentViewState;
			// Private so that it changes only through UpdateViewStateProperty.
			private set
			{
				if (_BackingFieldCurrentViewState == value)
				{
					return;
				}

				_BackingFieldCurrentViewState = value;
				RaisePropertyChanged(nameof(CurrentViewState));
			}
		}

		public AbstractPageViewModel SelectedPage
		{
			get => _BackingFieldSelectedPage;
			// Detaches the three page-event handlers from the old page before attaching them to
			// the new one, so events from a page that is no longer selected stop reaching this
			// host. The view state, suppression flag and name are then resynced from the new page;
			// a null page resets them to Dashboard, false and empty.
			private set
			{
				if (ReferenceEquals(_BackingFieldSelectedPage, value))
				{
					return;
				}

				if (_BackingFieldSelectedPage != null)
				{
					_BackingFieldSelectedPage.OnEditStateChanged -= CurrentPageOnEditStateChanged;
					_BackingFieldSelectedPage.OnDoSuppressNavigationChanged -= CurrentPageOnSuppressNavigationChanged;
					_BackingFieldSelectedPage.OnPageNameChanged -= CurrentPageOnNameChanged;
				}

				_BackingFieldSelectedPage = value;

				if (_BackingFieldSelectedPage != null)
				{
					_BackingFieldSelectedPage.OnEditStateChanged += CurrentPageOnEditStateChanged;
					_BackingFieldSelectedPage.OnDoSuppressNavigationChanged += CurrentPageOnSuppressNavigationChanged;
					_BackingFieldSelectedPage.OnPageNameChanged += CurrentPageOnNameChanged;
				}

				UpdateViewStateProperty();
				DoSuppressPageNavigation = value?.DoSuppressPageNavigation ?? false;
				CurrentPageName = value?.PageName ?? string.Empty;

				RaisePropertyChanged(nameof(SelectedPage));
			}
		}

		public int TotalPagesCount
		{
			get => _BackingFieldTotalPagesCount;
			// Also notifies CanNavigateNext and CanNavigatePrevious, since both are computed from
			// this value.
			private set
			{
				if (_BackingFieldTotalPagesCount == value)
				{
					return;
				}

				_BackingFieldTotalPagesCount = value;
				RaisePropertyChanged(nameof(TotalPagesCount));
				RaisePropertyChanged(nameof(CanNavigateNext));
				RaisePropertyChanged(nameof(CanNavigatePrevious));
			}
		}

		public int CurrentPageIndex
		{
			get => _BackingFieldCurrentPageIndex;
			// Also notifies CanNavigateNext and CanNavigatePrevious, since both are computed from
			// this value.
			private set
			{
				if (_BackingFieldCurrentPageIndex == value)
				{
					return;
				}

				_BackingFieldCurrentPageIndex = value;
				RaisePropertyChanged(nameof(CurrentPageIndex));
				RaisePropertyChanged(nameof(CanNavigateNext));
				RaisePropertyChanged(nameof(CanNavigatePrevious));
			}
		}

		/// <summary>
		/// Indices are 1-based. With 4 pages, index 4 cannot go next and index 1, the dashboard,
		/// cannot go previous.
		/// </summary>
		public bool CanNavigateNext => CurrentPageIndex < TotalPagesCount;

		public bool CanNavigatePrevious => CurrentPageIndex > 1;

		/// <summary>
		/// Set by schema pages through UpdateIsLoadingAvailableValuesFlag.
		/// </summary>
		public bool IsLoadingAvailableValues
		{
			get => _BackingFieldIsLoadingAvailableValues;
			private set
			{
				if (_BackingFieldIsLoadingAvailableValues == value)
				{
					return;
				}

				_BackingFieldIsLoadingAvailableValues = value;
				RaisePropertyChanged(nameof(IsLoadingAvailableValues));
			}
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Bound list of selectable values supplied by the current schema page through
		/// ReplaceAvailableValues. The collection is cleared or replaced only inside UI-thread
		/// callbacks under _AvailableValuesLock.
		/// </summary>
		public RangedObservableCollection<SchemaSelectionItemViewModel> AvailableValues { get; } = 
			new RangedObservableCollection<SchemaSelectionItemViewModel>();

		public bool DoSuppressPageNavigation
		{
			get => _BackingFieldDoSuppressPageNavigation;
			protected set
			{
				if (_BackingFieldDoSuppressPageNavigation == value)
				{
					return;
				}

				_BackingFieldDoSuppressPageNavigation = value;
				RaisePropertyChanged(nameof(DoSuppressPageNavigation));
			}
		}

		public string CurrentPageName
		{
			get => _BackingFieldPageName;
			// Null is stored as an empty string, so the backing field never holds null.
			protected set
			{
				if (_BackingFieldPageName == value)
				{
					return;
				}

				_BackingFieldPageName = value ?? string.Empty;
				RaisePropertyChanged(nameof(CurrentPageName));
			}
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Builds the complete list before taking the lock, because creating schema page view
		/// models awaits OnCreateAsync and a lock cannot span an await. The swap into _Pages and
		/// the count update then happen in one locked step. For example, a schema with 3 pages
		/// gives TotalPagesCount 4, with the dashboard first.
		/// </summary>
		private async Task LoadPagesAsync()
		{
			var pageViewModels = new List<AbstractPageViewModel>();

			// First add dashboard
			var dashboard = CreateDashboardViewModel();
			pageViewModels.Add(dashboard);

			// Add user generated pages
			var schemaPages = _SchemaSource.GetSchema()
			                               .GetPages();
			foreach (var schemaPage in schemaPages)
			{
				var vm = await CreateSchemaPageViewModelAsync(schemaPage).ConfigureAwait(false);
				pageViewModels.Add(vm);
			}

			lock (_PagesLock)
			{
				_Pages.Clear();
				_Pages.AddRange(pageViewModels);
				TotalPagesCount = _Pages.Count;
			}
		}
		
		/// <summary>
		/// Raised by the selected page when its edit state changes.
		/// </summary>
		private void CurrentPageOnEditStateChanged()
		{
			UpdateViewStateProperty();
		}

		/// <summary>
		/// Raised by the selected page when its suppression flag changes; a null selection resets
		/// the flag to false.
		/// </summary>
		private void CurrentPageOnSuppressNavigationChanged()
		{
			DoSuppressPageNavigation = SelectedPage?.DoSuppressPageNavigation ?? false;
		}

		/// <summary>
		/// Raised by the selected page when it is renamed.
		/// </summary>
		private void CurrentPageOnNameChanged()
		{
			CurrentPageName = SelectedPage?.PageName ?? string.Empty;
		}

		/// <summary>
		/// Maps the selection to a view state. No page, or the dashboard, gives Dashboard; a schema
		/// page gives EditablePage while IsInEditMode is true and ViewingPage otherwise.
		/// </summary>
		private void UpdateViewStateProperty()
		{
			var selectedPage = SelectedPage;
			if (selectedPage == null || selectedPage.PageType == PageType.Dashboard)
			{
				// If dashboard, always obey global state.
				CurrentViewState = HomeContentViewState.Dashboard;
				return;
			}

			CurrentViewState = selectedPage.IsInEditMode ? HomeContentViewState.EditablePage : HomeContentViewState.ViewingPage;
		}

		/// <summary>
		/// Saves the state of this view model in persistent storage.
		/// </summary>
		private void SaveViewState(Bundle saveInstance)
		{
			// A failed write is logged and swallowed, so suspension continues.
			try
			{
				saveInstance.PutInt(BUNDLE_KEY_SELECTED_PAGE_INDEX, CurrentPageIndex);
			}
			catch (Exception e)
			{
				Logger.Error($"[HomeSubContentViewModel.SaveViewState] Failed to save view state", e);
			}
		}

		private int RestoreViewState(IReadOnlyBundle savedInstance)
		{
			try
			{
				// A missing key returns 0 and a read failure returns 1. GetPageViewModel(int) maps
				// both to position 0, the dashboard.
				return savedInstance.GetInt(BUNDLE_KEY_SELECTED_PAGE_INDEX, 0);
			}
			catch (Exception e)
			{
				Logger.Error($"[HomeSubContentViewModel.RestoreViewState] Failed to restore view state", e);
				return 1;
			}
		}

		#endregion

		#region View Model factory methods

		/// <summary>
		/// The dashboard is constructed without an OnCreateAsync call, unlike the schema pages
		/// built by CreateSchemaPageViewModelAsync.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(
			System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		private AbstractPageViewModel CreateDashboardViewModel()
		{
			return new DashboardPageViewModel(NavigationController, BusyController, _SavedInstanceBundle, _ConnectionId);
		}
		
		/// <summary>
		/// Each schema page receives the shared schema source and this host, and its OnCreateAsync
		/// is awaited before it is returned.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(
			System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		private async Task<AbstractPageViewModel> CreateSchemaPageViewModelAsync(ISchemaPage page)
		{
			var viewModel = new SchemaPageViewModel(NavigationController, BusyController, _SavedInstanceBundle, page, _SchemaSource, this);
			await viewModel.OnCreateAsync()
			               .ConfigureAwait(false);
			return viewModel;
		}

		#endregion

		#region Navigation and finding

		/// <summary>
		/// Selects a given page view model as the active page and lets the old active page
		/// go to suspend state.
		/// </summary>
		private async Task SelectPageAsync(AbstractPageViewModel viewModel)
		{
			// A null target is logged and ignored, leaving the current selection untouched.
			if (viewModel == null)
			{
				Logger.Error($"Tried to navigate to a null (schema) page.");
				return;
			}

			int index;
			lock (_PagesLock)
			{
				index = _Pages.IndexOf(viewModel);
			}

			// Pages not in _Pages are rejected, so CurrentPageIndex is set only from a real list
			// position.
			if (index < 0)
			{
				Logger.Error("Tried to navigate to a page that is not in the collection.");
				return;
			}

			// The old page is suspended before the swap, and the new page is resumed after
			// SelectedPage and CurrentPageIndex are set. Adding one to the position gives the
			// 1-based index: position 2 becomes page 3.
			var currentlySelectedVm = SelectedPage;
			if (currentlySelectedVm != null)
			{
				await currentlySelectedVm.OnSuspendAsync()
				                         .ConfigureAwait(false);
			}

			SelectedPage = viewModel;
			CurrentPageIndex = index + 1;

			await viewModel.OnResumeAsync()
			               .ConfigureAwait(false);

			// Recomputed after OnResumeAsync so CurrentViewState reflects the page's edit state as
			// it stands after resuming.
			UpdateViewStateProperty();
		}

		/// <summary>
		/// Finds a schema page by ID, ignoring case and skipping the dashboard. Returns null for a
		/// blank ID or when nothing matches.
		/// </summary>
		private SchemaPageViewModel GetSchemaPageViewModel(string pageId)
		{
			if (string.IsNullOrWhiteSpace(pageId))
			{
				Logger.Error("[GetSchemaPageViewModel] Passed empty page ID.");
				return null;
			}

			SchemaPageViewModel vm;
			lock (_PagesLock)
			{
				vm = _Pages.FirstOrDefault(
						x => x.PageType == PageType.SchemaPage &&
						     x.PageId.Equals(pageId, StringComparison.OrdinalIgnoreCase)
					)
					as SchemaPageViewModel;
			}

			if (vm == null)
			{
				Logger.Warn($"[GetSchemaPageViewModel] Could not find page for ID: {pageId}");
			}

			return vm;
		}

		/// <summary>
		/// Computes the target as a 1-based index, then subtracts one to get the list position;
		/// out-of-range targets give null and a warning. Example: at page 3, Next gives 4, which is
		/// position 3. With 3 pages that position is past the end, so null is returned.
		/// </summary>
		private AbstractPageViewModel GetPageViewModel(PageNavigationDirection direction)
		{
			int currentIndex = CurrentPageIndex;

			int targetIndex;
			switch (direction)
			{
				case PageNavigationDirection.Previous:
					targetIndex = currentIndex - 1;
					break;
				case PageNavigationDirection.Next:
					targetIndex = currentIndex + 1;
					break;
				case PageNavigationDirection.Dashboard:
					targetIndex = 1;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(direction), direction,
					                                      $"Page navigation direction {direction} not implemented.");
			}

			targetIndex -= 1;

			AbstractPageViewModel vm;
			lock (_PagesLock)
			{
				vm = targetIndex < 0 || targetIndex > _Pages.Count - 1 ? null : _Pages[targetIndex];
			}

			if (vm == null)
			{
				Logger.Warn($"[{nameof(GetPageViewModel)}] Direction={direction}, Index={targetIndex}");
			}

			return vm;
		}

		/// <summary>
		/// Clamps instead of failing: an index of 0 or below selects the first page, and one past
		/// the end selects the last. If _Pages is empty, a new dashboard is added so a page is
		/// still returned.
		/// </summary>
		private AbstractPageViewModel GetPageViewModel(int index)
		{
			lock (_PagesLock)
			{
				if (_Pages.Count == 0)
				{
					Logger.Error("[GetPageViewModel] Pages were empty!");
					_Pages.Add(CreateDashboardViewModel());
					return _Pages[0];
				}

				int targetIndex = index - 1;

				if (targetIndex < 0)
				{
					targetIndex = 0;
				}
				else if (targetIndex >= _Pages.Count)
				{
					targetIndex = _Pages.Count - 1;
				}

				return _Pages[targetIndex];
			}
		}

		/// <summary>
		/// Checks the bound CanNavigate flags, or whether the dashboard is already shown, before
		/// moving. A disabled direction is logged and ignored.
		/// </summary>
		private async Task NavigateAsync(PageNavigationDirection direction)
		{
			switch (direction)
			{
				case PageNavigationDirection.Previous:
				{
					if (!CanNavigatePrevious)
					{
						Logger.Warn("Tried to navigate to previous page, although it is disabled");
						return;
					}

					break;
				}
				case PageNavigationDirection.Next:
				{
					if (!CanNavigateNext)
					{
						Logger.Warn("Tried to navigate to next page, although it is disabled");
						return;
					}

					break;
				}
				case PageNavigationDirection.Dashboard:
				{
					if (SelectedPage?.PageType == PageType.Dashboard)
					{
						Logger.Warn("Tried to navigate to dashboard again.");
						return;
					}

					break;
				}
				default:
					// An unknown direction is logged and falls through to GetPageViewModel, whose
					// switch throws ArgumentOutOfRangeException for it.
					Logger.Error("Tried to navigate into an unimplemented direction.");
					break;
			}

			var pageVmAbstract = GetPageViewModel(direction);
			if (pageVmAbstract == null)
			{
				Logger.Warn("Cannot navigate in the requested direction.");
				return;
			}

			await SelectPageAsync(pageVmAbstract).ConfigureAwait(true);
		}

		#endregion

		#region Schema Events

		/// <summary>
		/// The same handlers are added on resume and removed on suspend. A null schema skips both,
		/// with an error log.
		/// </summary>
		private void SubscribeToSchemaEvents(bool doSubscribe)
		{
			var schema = _SchemaSource.GetSchema();
			if (schema == null)
			{
				Logger.Error($"[{nameof(SubscribeToSchemaEvents)}] Schema was null.");
				return;
			}

			if (doSubscribe)
			{
				schema.OnSchemaPageAdded += OnSchemaPageAdded;
				schema.OnSchemaPageRemoved += OnSchemaPageRemoved;
			}
			else
			{
				schema.OnSchemaPageAdded -= OnSchemaPageAdded;
				schema.OnSchemaPageRemoved -= OnSchemaPageRemoved;
			}
		}

		private void OnSchemaPageAdded(object sender, SchemaPagesChangedEventArgs e)
		{
			var schemaPage = e.SchemaPage;
			// .Result blocks the raising thread until the new view model's OnCreateAsync finishes,
			// so the page is in _Pages before the event raiser continues. It is appended at the
			// end of the list.
			var viewModel = CreateSchemaPageViewModelAsync(schemaPage).Result;
			int totalPagesCount;

			lock (_PagesLock)
			{
				_Pages.Add(viewModel);
				totalPagesCount = _Pages.Count;
			}

			// Assigned after leaving the lock, from the count read inside it.
			TotalPagesCount = totalPagesCount;
		}

		/// <summary>
		/// Neighbour page IDs are computed first, under the lock, while the removed page is still
		/// in the list. Navigation away from it and its removal then run on a fire-and-forget task.
		/// </summary>
		private void OnSchemaPageRemoved(object sender, SchemaPagesChangedEventArgs e)
		{
			var selectedPageVm = SelectedPage;
			var removePageVm = GetSchemaPageViewModel(e.SchemaPage.PageId);

			string previousPossiblePageId = null;
			string nextPossiblePageId = null;

			// First calculate the possible next page id
			lock (_PagesLock)
			{
				int selectedIndex = _Pages.IndexOf(selectedPageVm);
				int removedIndex = _Pages.IndexOf(removePageVm);
				int totalCount = _Pages.Count;

				// If the removed page sits right after the selected one, the next candidate skips
				// over it to selectedIndex + 2. With [Dashboard, A, B, C], A selected at 1 and B
				// removed at 2, next becomes C. If A itself is removed, the else branch picks B at
				// position 2.
				if (removedIndex == selectedIndex + 1)
				{
					if (totalCount > selectedIndex + 2)
					{
						nextPossiblePageId = _Pages[selectedIndex + 2].PageId;
					}
				}
				else if (totalCount > selectedIndex + 1)
				{
					nextPossiblePageId = _Pages[selectedIndex + 1].PageId;
				}

				// The previous candidate mirrors this, but the > 0 tests never pick position 0, so
				// the dashboard is reached only through the Dashboard fallback below. With B
				// selected at 2 and A removed at 1, 2 - 2 = 0 is not > 0, so previous stays null.
				if (removedIndex == selectedIndex - 1)
				{
					if (selectedIndex - 2 > 0)
					{
						previousPossiblePageId = _Pages[selectedIndex - 2].PageId;
					}
				}

				else if (selectedIndex - 1 > 0)
				{
					previousPossiblePageId = _Pages[selectedIndex - 1].PageId;
				}
			}

			// Navigation happens only when the removed page is the selected one, trying next, then
			// previous, then the dashboard. It runs before the page leaves _Pages, so
			// CanNavigateNext and CanNavigatePrevious still count it.
			TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () =>
			{
				// Check if we need to navigate away from the page
				if (selectedPageVm != null && ReferenceEquals(selectedPageVm, removePageVm))
				{
					// First try next
					if (CanNavigateNext && !string.IsNullOrWhiteSpace(nextPossiblePageId))
					{
						await NavigateToSchemaPageAsync(nextPossiblePageId)
							.ConfigureAwait(true);
					}
					else if (CanNavigatePrevious && !string.IsNullOrWhiteSpace(previousPossiblePageId))
					{
						await NavigateToSchemaPageAsync(previousPossiblePageId)
							.ConfigureAwait(true);
					}
					else
					{
						await NavigateAsync(PageNavigationDirection.Dashboard)
							.ConfigureAwait(true);
					}
				}

				// After removal, TotalPagesCount and CurrentPageIndex are recomputed because the
				// selected page may shift left. Removing A from [Dashboard, A, B] while B is
				// selected moves B from page 3 to page 2. The removed view model is then destroyed
				// on its own fire-and-forget task.
				if (removePageVm != null)
				{
					int totalPagesCount;
					int newSelectedIndex = -1;
					lock (_PagesLock)
					{
						_Pages.Remove(removePageVm);
						totalPagesCount = _Pages.Count;

						// Reload selected index if needed
						if (SelectedPage != null)
						{
							newSelectedIndex = _Pages.IndexOf(SelectedPage);
						}
					}

					TotalPagesCount = totalPagesCount;
					if (newSelectedIndex != -1)
					{
						CurrentPageIndex = newSelectedIndex + 1;
					}

					TaskUtilities.FireAndForgetSafeAsync(removePageVm.OnDestroyAsync(), this);
				}
			}), this);
		}

		#endregion

		#region Schema Component Page

		/// <summary>
		/// The snapshot is taken inside ExecuteOnUiThread under _AvailableValuesLock. The per-item
		/// flags are then set on the calling thread, from whatever list the callback assigned,
		/// starting from an empty one.
		/// </summary>
		private void FilterAvailableItemsBySearchTerm(string filterTerm)
		{
			List<SchemaSelectionItemViewModel> availableValues = new List<SchemaSelectionItemViewModel>(0);

			ExecuteOnUiThread(() =>
			{
				lock (_AvailableValuesLock)
				{
					availableValues = AvailableValues.ToList();
				}
			}, System.Windows.Threading.DispatcherPriority.Normal);

			foreach (var item in availableValues)
			{
				UpdateSearchTermFilteringForItem(filterTerm, item);
			}
		}

		/// <summary>
		/// Performs a case-insensitive substring test. The caption is upper-cased with whitespace
		/// runs collapsed to single spaces; the term is only upper-cased. Caption "Flow  Temp"
		/// becomes "FLOW TEMP", so the term "w t" matches but "w  t" with two spaces does not. A
		/// blank term marks every item as matching.
		/// </summary>
		private static void UpdateSearchTermFilteringForItem(string searchTerm, SchemaSelectionItemViewModel vm)
		{
			if (string.IsNullOrWhiteSpace(searchTerm))
			{
				vm.DoesMatchSearchTerm = true;
			}
			else
			{
				var searchTermUpperR = searchTerm.ToUpperInvariant();
				var sanitizedName = System.Text.RegularExpressions.Regex.Replace(vm.ValueCaption.ToUpperInvariant(),
				                                                                 @"\s+", " ");
				vm.DoesMatchSearchTerm = sanitizedName.Contains(searchTermUpperR, StringComparison.InvariantCulture);
			}
		}

		#endregion
		
		#region Commands

		private IAsyncCommand _BackingFieldSearchCommand;

		/// <summary>
		/// Runs the filter on a thread-pool thread, using the term as it stands when the command
		/// executes.
		/// </summary>
		public IAsyncCommand SearchCommand => _BackingFieldSearchCommand ?? (_BackingFieldSearchCommand = new AsyncCommand(
			                                                                     async () =>
			                                                                     {
				                                                                     await Task
					                                                                     .Run(
						                                                                     () =>
						                                                                     {
							                                                                     FilterAvailableItemsBySearchTerm(ComponentSearchTerm);
						                                                                     }
					                                                                     )
					                                                                     .ConfigureAwait(true);
			                                                                     }, this));

		private IAsyncCommand<PageNavigationDirection> _BackingFieldNavigateCommand;

		/// <summary>
		/// The command parameter selects the direction; all checks happen in NavigateAsync.
		/// </summary>
		public IAsyncCommand<PageNavigationDirection> NavigateCommand =>
			_BackingFieldNavigateCommand ?? (_BackingFieldNavigateCommand = new AsyncCommand<PageNavigationDirection>(
				                                 async (direction) =>
				                                 {
					                                 await NavigateAsync(direction).ConfigureAwait(true);
				                                 }, this));

		private IAsyncCommand _BackingFieldCreateNewSchemaPageCommand;

		/// <summary>
		/// The command body returns at once while the work runs fire-and-forget. The default name
		/// is the localized schema text plus the page count plus one, so 2 existing pages give the
		/// suffix 3.
		/// </summary>
		public IAsyncCommand AddSchemaPageCommand =>
			_BackingFieldCreateNewSchemaPageCommand ?? (_BackingFieldCreateNewSchemaPageCommand = new AsyncCommand(() =>
				                                            {
					                                            // Fire and forget.
					                                            TaskUtilities.FireAndForgetSafeAsync(Task.Run(
						                                                                                 async () =>
						                                                                                 {
							                                                                                 var schema = _SchemaSource.GetSchema();

							                                                                                 // Create default page name.
							                                                                                 var pageName =
								                                                                                 $"{ViewLocalizationManager.Instance.TXT_SCHEMA} {schema.GetPages().Count + 1}";

							                                                                                 // Add the new page
							                                                                                 var newPageModel =
								                                                                                 schema.AddNewSchemaPage(pageName);
							                                                                                 // The lookup succeeds only if OnSchemaPageAdded has
							                                                                                 // already put the new view model into _Pages while
							                                                                                 // AddNewSchemaPage ran; otherwise a fatal log ends
							                                                                                 // the command.
							                                                                                 var newPageVm =
								                                                                                 GetSchemaPageViewModel(newPageModel
									                                                                                                        .PageId);
							                                                                                 if (newPageVm == null)
							                                                                                 {
								                                                                                 Logger.Fatal(
									                                                                                 $"[AddSchemaPageCommand] View model for newly created instance not found!");
								                                                                                 return;
							                                                                                 }

							                                                                                 // Open new page
							                                                                                 await SelectPageAsync(newPageVm)
								                                                                                 .ConfigureAwait(false);
							                                                                                 // Edit mode is entered after SelectPageAsync so the
							                                                                                 // page's edit-state event reaches this host, whose
							                                                                                 // handlers are attached only to the selected page.
							                                                                                 await Task.Run(() => { newPageVm.EnterEditMode(); })
							                                                                                           .ConfigureAwait(false);
						                                                                                 }), this);
				                                            }, this));

		private IAsyncCommand _BackingFieldEnterEditModeCommand;

		public IAsyncCommand EnterEditModeCommand
		{
			get
			{
				if (_BackingFieldEnterEditModeCommand == null)
				{
					// Acts only when a schema page is selected; with the dashboard selected it
					// does nothing. EnterEditMode runs on a thread-pool thread.
					_BackingFieldEnterEditModeCommand = new AsyncCommand(async () =>
					{
						var selectedPage = SelectedPage;
						if (selectedPage is SchemaPageViewModel schemaPage)
						{
							await Task.Run(() => { schemaPage.EnterEditMode(); })
							          .ConfigureAwait(true);
						}
					}, this);
				}

				return _BackingFieldEnterEditModeCommand;
			}
		}

		private IAsyncCommand _BackingFieldSaveChangesCommand;

		public IAsyncCommand SaveChangesCommand
		{
			get
			{
				if (_BackingFieldSaveChangesCommand == null)
				{
					// Saving is delegated to the selected schema page; with the dashboard selected
					// nothing happens.
					_BackingFieldSaveChangesCommand = new AsyncCommand(async () =>
					{
						if (SelectedPage is SchemaPageViewModel schemaPage)
						{
							await schemaPage.SaveChangesAsync()
							                .ConfigureAwait(true);
						}
					}, this);
				}

				return _BackingFieldSaveChangesCommand;
			}
		}

		private IAsyncCommand _BackingFieldCancelEditModeCommand;

		public IAsyncCommand CancelEditModeCommand
		{
			get
			{
				if (_BackingFieldCancelEditModeCommand == null)
				{
					// Cancelling is delegated to the selected schema page on a thread-pool thread;
					// with the dashboard selected nothing happens.
					_BackingFieldCancelEditModeCommand = new AsyncCommand(async () =>
					{
						var selectedPage = SelectedPage;
						if (selectedPage is SchemaPageViewModel schemaPage)
						{
							await Task.Run(() => { schemaPage.CancelEditMode(); })
							          .ConfigureAwait(true);
						}
					}, this);
				}

				return _BackingFieldCancelEditModeCommand;
			}
		}

		private IAsyncCommand _BackingFieldRenamePageCommand;

		public IAsyncCommand RenamePageCommand
		{
			get
			{
				if (_BackingFieldRenamePageCommand == null)
				{
					// The rename dialog is opened by the selected schema page itself.
					_BackingFieldRenamePageCommand = new AsyncCommand(async () =>
					{
						if (SelectedPage is SchemaPageViewModel schemaPage)
						{
							await schemaPage.OpenRenamePageDialogAsync()
							                .ConfigureAwait(true);
						}
					}, this);
				}

				return _BackingFieldRenamePageCommand;
			}
		}

		private IAsyncCommand _BackingFieldDeletePageCommand;

		public IAsyncCommand DeletePageCommand
		{
			get
			{
				if (_BackingFieldDeletePageCommand == null)
				{
					_BackingFieldDeletePageCommand = new AsyncCommand(async () =>
					{
						var selectedPage = SelectedPage;
						if (selectedPage is SchemaPageViewModel schemaPage)
						{
							await Task.Run(
								          async () =>
								          {
									          // Deletion is refused while any schema page is in
									          // edit mode, not only the selected one; the user
									          // sees a warning instead.
									          var isEditMode = _SchemaSource.GetSchema()
									                                        .GetPages()
									                                        .Any(x => x.IsInEditMode);

									          if (isEditMode)
									          {
										          var warningDialog = GenericDialogViewModel
										                             .FromWarning(
											                             ViewLocalizationManager.Instance.DIAG_SCHEMA_IN_EDIT_MODE_WARNING_TITLE,
											                             ViewLocalizationManager.Instance.DIAG_SCHEMA_DELETE_WARNING_MSG)
										                             .Build();

										          await DialogController.ShowDialogAsync(warningDialog)
										                                .ConfigureAwait(false);
										          return;
									          }

									          var confirmationDialog = GenericDialogViewModel.FromInfo(
											                                                       ViewLocalizationManager.Instance
											                                                                              .BTN_SCHEMA_DELETE_PAGE,
											                                                       ViewLocalizationManager.Instance
											                                                                              .TXT_SCHEMA_DELETE_CONFIRMATION_MSG)
									                                                       .SetDisplayButtons(MessageBoxButton.YesNo)
									                                                       .Build();

									          var result = await DialogController.ShowDialogAsync(confirmationDialog)
									                                              .ConfigureAwait(false);
									          // Cancel and No both abort; any other dialog result
									          // goes on to delete.
									          if (result == DialogResult.Cancel || result == DialogResult.No)
									          {
										          return;
									          }

									          // The page is removed from the model, then the whole
									          // schema is written back to its file.
									          schemaPage.DeletePage();

									          // XML was changed, so save.
									          await _SchemaSource.SaveSchemaToFileAsync()
									                             .ConfigureAwait(false);
								          })
							         .ConfigureAwait(true);
						}
					}, this);
				}

				return _BackingFieldDeletePageCommand;
			}
		}

		private IAsyncCommand _BackingFieldExportSchemaCommand;
		private IAsyncCommand _BackingFieldImportSchemaCommand;
		private IAsyncCommand _BackingFieldReplaceBackgroundImageCommand;
		public IAsyncCommand ExportSchemaCommand
		{
			get
			{
				if (_BackingFieldExportSchemaCommand == null)
				{
					_BackingFieldExportSchemaCommand = new AsyncCommand(async () =>
					{
						var filterText = ViewLocalizationManager.Instance.TXT_SCHEMA_SAVE_PAGE_FILE_FILTER;

						var dialog = new SaveFileDialog
						{
							Filter = filterText,
							AddExtension = true,
							DefaultExt = ".schp",
							FileName = "Schema.schp"
						};

						// ShowDialogCentered reports the user's choice as a DialogResult; anything
						// other than Yes ends the command.
						if (dialog.ShowDialogCentered() != DialogResult.Yes)
						{
							// User did not selected any file.
							return;
						}

						// Every schema page is exported into the one chosen file, not only the
						// selected page.
						var pages = _SchemaSource.GetSchema()
						                         .GetPages();

						var serializer = new SystemSchemaXmlSerializer();
						var result = await serializer.SerializeSchemaPagesAsync(pages, dialog.FileName)
						                             .ConfigureAwait(false);

						if (result.WasSuccessful)
						{
							SimpleIoc.Default.GetInstance<IBackgroundTaskProgressReporter>()
							         .PushSnackbarNotification(ViewLocalizationManager.Instance.NOTIFY_EXPORT_SCHEMA_PAGE_SUCCESS);
							return;
						}

						// On failure, the result code picks the localized message and the
						// exception is attached to the error dialog.
						var displayText = ViewLocalizationManager.Instance.GetLocalizedErrorMessage(result.ResultCode);
						var errorDialog = GenericDialogViewModel.FromError(ViewLocalizationManager.Instance.DIAG_SCHEMA_EXPORT_FAILED_TITLE, displayText)
						                                        .SetException(result.Exception)
						                                        .Build();

						await DialogController.ShowDialogAsync(errorDialog)
						                      .ConfigureAwait(false);
					}, this);
				}

				return _BackingFieldExportSchemaCommand;
			}
		}

		public IAsyncCommand ImportSchemaCommand
		{
			get
			{
				if (_BackingFieldImportSchemaCommand == null)
				{
					_BackingFieldImportSchemaCommand = new AsyncCommand(async () =>
					{
						var pageModel = _SchemaSource.GetSchema();

						//
						// Show warning dialog that edit mode may not be active.
						//
						var isEditMode = pageModel.GetPages()
						                          .Any(x => x.IsInEditMode);
						// Import is refused while any schema page is in edit mode.
						if (isEditMode)
						{
							var warningDialog = GenericDialogViewModel
							                   .FromWarning(
								                   ViewLocalizationManager.Instance.DIAG_SCHEMA_IN_EDIT_MODE_WARNING_TITLE,
								                   ViewLocalizationManager.Instance.DIAG_SCHEMA_IMPORT_WARNING_MSG)
							                   .Build();

							await DialogController.ShowDialogAsync(warningDialog)
							                      .ConfigureAwait(false);
							return;
						}

						//
						// Select file to import schema pages from.
						//
						var filterText = ViewLocalizationManager.Instance.TXT_SCHEMA_SAVE_PAGE_FILE_FILTER;
						var dialog = new OpenFileDialog
						{
							Filter            = filterText,
							CheckFileExists   = true,
							CheckPathExists = true
						};

						// Anything other than Yes from the open dialog ends the command without
						// changes.
						if (dialog.ShowDialogCentered() != DialogResult.Yes)
						{
							// User did not selected any file.
							return;
						}

						//
						// Deserialize schema pages.
						//
						var deserializer = new SystemSchemaXmlDeserializer();
						var (result, schema) = await deserializer.DeserializeSchemaAsync(dialog.FileName, 
						                                                                 doCreateBackupOnException: false, 
						                                                                 doSaveMigratedFile: false)
						                                          .ConfigureAwait(false);
        
						if (result.WasSuccessful)
						{
							// Check if the XML has pages
							var addedPages = schema.GetPages();
							// A file that parses but holds no pages is turned into an
							// InvalidFileFormat result, so it reaches the same error dialog below.
							if (addedPages.Count == 0)
							{
								result = ImportResult.FromError(ImportResultCode.InvalidFileFormat, null);
							}
							else
							{
								// Add the imported pages
								var newPageModel = pageModel.AddImportedPages(addedPages);
								// Only the page model returned by AddImportedPages is looked up
								// and opened, through the view model that OnSchemaPageAdded
								// created for it.
								var newPageVm = GetSchemaPageViewModel(newPageModel.PageId);
								if (newPageVm == null)
								{
									Logger.Fatal(
										$"[ImportSchemaCommand] View model for newly created instance not found!");
									return;
								}

								// Open imported page
								await SelectPageAsync(newPageVm)
									.ConfigureAwait(false);

								// Save the schema
								await _SchemaSource.SaveSchemaToFileAsync()
								                   .ConfigureAwait(false);
							}
						}

						// Covers both a failed deserialization and the empty-file case above.
						if (!result.WasSuccessful)
						{
							var displayText = ViewLocalizationManager.Instance.GetLocalizedErrorMessage(result.ResultCode);
							var errorDialog = GenericDialogViewModel.FromError(ViewLocalizationManager.Instance.DIAG_SCHEMA_IMPORT_FAILED_TITLE, displayText)
							                                        .SetException(result.Exception)
							                                        .Build();

							await DialogController.ShowDialogAsync(errorDialog)
							                      .ConfigureAwait(false);
						}
					}, this);
				}

				return _BackingFieldImportSchemaCommand;
			}
		}

		public IAsyncCommand ReplaceBackgroundImageCommand
		{
			get
			{
				if (_BackingFieldReplaceBackgroundImageCommand == null)
				{
					_BackingFieldReplaceBackgroundImageCommand = new AsyncCommand(async () =>
					{
						// The dialog is opened by the selected schema page; with the dashboard
						// selected nothing happens.
						if (SelectedPage is SchemaPageViewModel schemaPage)
						{
							await schemaPage.OpenReplaceBackgroundImageDialogAsync()
							                .ConfigureAwait(true);
						}
					}, this);
				}

				return _BackingFieldReplaceBackgroundImageCommand;
			}
		}

		#endregion

		#region IHomeTabPageHost
		public IReadOnlyList<ISchemaPage> GetSchemaPages()
		{
			// Reads the pages from the schema model rather than from _Pages, so the dashboard view
			// model is not part of the result.
			return _SchemaSource.GetSchema()
			                    .GetPages();
		}

		public async Task<bool> NavigateToSchemaPageAsync(string pageId)
		{
			// Returns false without changing the selection when no schema page has the ID.
			var vm = GetSchemaPageViewModel(pageId);
			if (vm == null)
			{
				Logger.Warn($"[{nameof(NavigateToSchemaPageAsync)}] pageId={pageId}; Did not find view model with matching page ID.");
				return false;
			}

			await SelectPageAsync(vm)
				.ConfigureAwait(false);
			return true;
		}

		public void UpdateIsLoadingAvailableValuesFlag(bool isLoading)
		{
			// Called by schema pages to show or hide the loading state of the value list.
			IsLoadingAvailableValues = isLoading;
		}

		public void ReplaceAvailableValues(IReadOnlyList<SchemaSelectionItemViewModel> viewModels)
		{
			// Filter flags are set before the items enter AvailableValues, so the new list already
			// reflects the current search term. Null clears the list.
			var filterSearchTerm = ComponentSearchTerm;
			if (viewModels != null)
			{
				foreach (var vm in viewModels)
				{
					UpdateSearchTermFilteringForItem(filterSearchTerm, vm);
				}
			}

			ExecuteOnUiThread(() =>
			{
				lock (_AvailableValuesLock)
				{
					if (viewModels == null)
					{
						AvailableValues.Clear();
					}
					else
					{
						AvailableValues.ReplaceRange(viewModels);
					}
				}
			}, System.Windows.Threading.DispatcherPriority.Normal);
		}

		/// <summary>
		/// Updates every item that matches the key, not just the first one, on the UI thread under
		/// _AvailableValuesLock.
		/// </summary>
		public void UpdateAvailableValuesSelectionState(ConnectionAndValueKey key, bool isSelected)
		{
			ExecuteOnUiThread(() =>
			{
				lock (_AvailableValuesLock)
				{
					foreach (var vm in AvailableValues)
					{
						if (vm.EqualsItem(key))
						{
							vm.IsAddedToPage = isSelected;
						}
					}
				}
			}, System.Windows.Threading.DispatcherPriority.Normal);
		}
		#endregion
	}
}
