/*
 * Mirrors one schema page model into bindable state: its name, edit flag, background and a
 * collection of value item view models that is rebuilt whenever items are added or removed or the
 * page is replaced. OnCreateAsync attaches to the page events and OnDestroyAsync suspends and
 * detaches, so create has to come before destroy. Resume and suspend switch the live side: every
 * item is registered with the components model for value changes, and changes of the overall
 * available values are followed. The loaded available values feed both the items' descriptors and
 * the selection list handed to the host.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Communication.Common.Values;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.Win32;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Components;
using Visualization.App.Model.SystemSchema;
using Visualization.App.Model.SystemSchema.Events;
using Visualization.App.Model.SystemSchema.PageData;
using Visualization.App.Model.SystemSchema.Source;
using Visualization.App.ViewModel.Dialog.Schema;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.SubContent.Home.Schema
{
    /// <summary>
    /// A schema page: its background and value items, shown live while resumed. In edit mode a working copy of
    /// the page is kept, which cancelling puts back and saving drops after the schema is written. While resumed it
    /// hands the host the values that can be placed on it.
    /// </summary>
    internal class SchemaPageViewModel : AbstractPageViewModel, IExtendedLifecycleViewModel
    {
        private readonly ISchemaPage _Page;
        private readonly ISystemSchemaSource _SchemaSource;
        private readonly IHomeTabPageHost _PageHost;
        /// <summary>
        /// A new id per instance, stored with the working copy, so CancelEditMode puts back only a
        /// copy that this instance saved itself.
        /// </summary>
        private readonly Guid _OwnerId = Guid.NewGuid();
        private bool _BackingFieldIsInEditMode;
        private bool _IsResumed;
        /// <summary>
        /// Starts empty, so GetDescriptor returns null for every item until the first load of
        /// available values has finished.
        /// </summary>
        private IReadOnlyDictionary<ConnectionAndValueKey, AvailableValueInfo> _AvailableValues = new Dictionary<ConnectionAndValueKey, AvailableValueInfo>();

        public SchemaPageViewModel(INavigationController navigationController, IBusyController busyController, Bundle savedInstance,
            ISchemaPage page, ISystemSchemaSource schemaSource, IHomeTabPageHost pageHost)
            : base(navigationController, busyController, savedInstance)
        {
            _Page = page ?? throw new ArgumentNullException(nameof(page));
            _SchemaSource = schemaSource ?? throw new ArgumentNullException(nameof(schemaSource));
            _PageHost = pageHost ?? throw new ArgumentNullException(nameof(pageHost));
        }

        public override event Action OnEditStateChanged;

        public override string PageId => _Page.PageId;

        public override PageType PageType => PageType.SchemaPage;

        public override bool IsInEditMode
        {
            get => _BackingFieldIsInEditMode;
            protected set
            {
                // Setting the same value returns early, so the property change and
                // OnEditStateChanged are raised only on a real change.
                if (_BackingFieldIsInEditMode == value)
                    return;

                _BackingFieldIsInEditMode = value;
                // Page navigation is suppressed for exactly as long as the page is in edit mode.
                DoSuppressPageNavigation = value;
                RaisePropertyChanged();
                OnEditStateChanged?.Invoke();
            }
        }

        public SchemaPageBackgroundViewModel Background { get; } = new SchemaPageBackgroundViewModel();

        public ObservableCollection<SchemaValueItemViewModel> ValueItems { get; } = new ObservableCollection<SchemaValueItemViewModel>();

        #region Life cycle

        public Task OnCreateAsync()
        {
            PageName = _Page.PageName;
            // Takes over the page's current edit state, so a view model created while the page is
            // already being edited starts in edit mode.
            IsInEditMode = _Page.IsInEditMode;
            _Page.OnPageRenamed += PageOnPageRenamed;
            _Page.OnEditStateChanged += PageOnEditStateChanged;
            _Page.OnSchemaItemAdded += PageOnItemsChanged;
            _Page.OnSchemaItemRemoved += PageOnItemsChanged;
            _Page.OnBackgroundChanged += PageOnBackgroundChanged;
            _Page.OnPageReplaced += PageOnPageReplaced;
            // ReloadItems changes the observable collection, so it runs on the UI thread;
            // _IsResumed is still false here, so the items are built but not resumed.
            return ExecuteOnUiThreadAsync(ReloadItems);
        }

        public async Task OnDestroyAsync()
        {
            // Suspending first ends the value registrations and the available values listener
            // before the page events are detached.
            await OnSuspendAsync().ConfigureAwait(true);
            _Page.OnPageRenamed -= PageOnPageRenamed;
            _Page.OnEditStateChanged -= PageOnEditStateChanged;
            _Page.OnSchemaItemAdded -= PageOnItemsChanged;
            _Page.OnSchemaItemRemoved -= PageOnItemsChanged;
            _Page.OnBackgroundChanged -= PageOnBackgroundChanged;
            _Page.OnPageReplaced -= PageOnPageReplaced;
        }

        public override async Task OnResumeAsync()
        {
            LogOnResume(PageId);
            // ReloadItems reads this flag to decide whether the items it builds are resumed at
            // once.
            _IsResumed = true;
            Background.ExchangeBackground(_Page.Background);
            await Background.OnResumeAsync().ConfigureAwait(true);
            SimpleIoc.Default.GetInstance<ISystemSchemaModel>().OnOverallAvailableValuesChanged += OnAvailableValuesChanged;
            await LoadAvailableValuesAsync().ConfigureAwait(true);
            // ToList takes a copy, so a ReloadItems that clears and refills ValueItems during one
            // of the awaits does not break the loop.
            foreach (var item in ValueItems.ToList())
            {
                await ResumeItemAsync(item).ConfigureAwait(true);
            }
        }

        public override async Task OnSuspendAsync()
        {
            LogOnSuspend(PageId);
            // Cleared before the items are suspended, so a reload that runs meanwhile builds its
            // new items without resuming them.
            _IsResumed = false;
            SimpleIoc.Default.GetInstance<ISystemSchemaModel>().OnOverallAvailableValuesChanged -= OnAvailableValuesChanged;
            await Background.OnSuspendAsync().ConfigureAwait(true);
            foreach (var item in ValueItems.ToList())
            {
                await SuspendItemAsync(item).ConfigureAwait(true);
            }
        }

        #endregion Life cycle

        #region Editing

        public void EnterEditMode()
        {
            // The clone taken before entering edit mode is the state CancelEditMode puts back; it
            // is stored under the page id together with this instance's owner id.
            _SchemaSource.SaveWorkingCopy(PageId, _OwnerId, (ISchemaPage)_Page.Clone());
            _Page.EnterEditMode(true);
        }

        public async Task SaveChangesAsync()
        {
            // The working copy is discarded only after the schema file has been written, so if the
            // write throws, the copy is still there.
            _Page.EnterEditMode(false);
            await _SchemaSource.SaveSchemaToFileAsync().ConfigureAwait(true);
            _SchemaSource.DiscardWorkingCopy(PageId);
        }

        public void CancelEditMode()
        {
            // A copy saved under the same page id by another instance is not applied, but it is
            // discarded below all the same.
            if (_SchemaSource.TryGetWorkingCopy(PageId, out Guid ownerId, out ISchemaPage workingCopy) && ownerId == _OwnerId)
            {
                _Page.ReplacePage(workingCopy);
            }

            _SchemaSource.DiscardWorkingCopy(PageId);
            _Page.EnterEditMode(false);
        }

        public async Task OpenRenamePageDialogAsync()
        {
            var dialog = new SchemaPageRenameDialogViewModel(PageName);
            if (await DialogController.ShowDialogAsync(dialog).ConfigureAwait(true) != DialogResult.OK)
            {
                return;
            }

            _Page.Rename(dialog.PageName);
            // The new name is written to the schema file right away, whether or not the page is in
            // edit mode.
            await _SchemaSource.SaveSchemaToFileAsync().ConfigureAwait(true);
        }

        public void DeletePage()
        {
            // The working copy is dropped first, so no copy is left under the id of the deleted
            // page.
            _SchemaSource.DiscardWorkingCopy(PageId);
            _SchemaSource.GetSchema().DeleteSchemaPage(_Page);
        }

        /// <summary>
        /// Replaces the background by an image file; its size is taken from the image, an SVG gets the size of the page's current background.
        /// </summary>
        public Task OpenReplaceBackgroundImageDialogAsync()
        {
            var dialog = new OpenFileDialog { Filter = ViewLocalizationManager.Instance.TXT_SCHEMA_OPEN_BACKGROUND_FILE_FILTER };
            if (dialog.ShowDialogCentered() != DialogResult.OK)
            {
                return Task.CompletedTask;
            }

            // Only the four listed extensions are told apart; .jpg, .jpeg and any other extension
            // are treated as JPEG.
            ISchemaBackground.BackgroundImageType imageType = Path.GetExtension(dialog.FileName).ToLowerInvariant() switch
            {
                ".svg" => ISchemaBackground.BackgroundImageType.Svg,
                ".png" => ISchemaBackground.BackgroundImageType.Png,
                ".gif" => ISchemaBackground.BackgroundImageType.Gif,
                ".bmp" => ISchemaBackground.BackgroundImageType.Bitmap,
                _ => ISchemaBackground.BackgroundImageType.Jpeg
            };

            byte[] imageData = File.ReadAllBytes(dialog.FileName);
            double width = Background.Width;
            double height = Background.Height;
            // Raster images take their size from the first decoded frame, so a 1920 by 1080 PNG
            // gives a 1920 by 1080 background, while an SVG keeps the width and height of the
            // current background.
            if (imageType != ISchemaBackground.BackgroundImageType.Svg)
            {
                // OnLoad decodes the frame completely before the stream is disposed at the end of
                // this block.
                using var stream = new MemoryStream(imageData);
                BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                width = frame.PixelWidth;
                height = frame.PixelHeight;
            }

            _Page.ReplaceBackground(new SchemaBackground(imageType, width, height, imageData, 0, 0));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Places a value of the value list on the page at the given position.
        /// </summary>
        public void AddValueItem(SchemaSelectionItemViewModel selectionItem, double posX, double posY)
        {
            ISchemaValueItem item = selectionItem.CreateSchemaValueItem();
            item.UpdatePosition(posX, posY);
            _Page.AddItem(item);
            // Marks the value as placed in the host's list at once, without waiting for the
            // available values to be loaded again.
            _PageHost.UpdateAvailableValuesSelectionState(GetKey(item), true);
        }

        #endregion Editing

        #region Items

        private void ReloadItems()
        {
            // The old items are taken out first and suspended without being awaited, so their
            // unregistration may finish after the new items exist.
            var oldItems = ValueItems.ToList();
            ValueItems.Clear();
            foreach (var item in oldItems)
            {
                TaskUtilities.FireAndForgetSafeAsync(SuspendItemAsync(item), this);
            }

            foreach (ISchemaValueItem itemModel in _Page.ValueItems)
            {
                // Each new item gets the descriptor from the last loaded available values, or null
                // when its value is not among them.
                var item = new SchemaValueItemViewModel(NavigationController, BusyController, itemModel, _PageHost, PageId, GetDescriptor(itemModel));
                ValueItems.Add(item);
                if (_IsResumed)
                {
                    // Items built while the page is suspended are not resumed here; OnResumeAsync
                    // resumes them later.
                    TaskUtilities.FireAndForgetSafeAsync(ResumeItemAsync(item), this);
                }
            }
        }

        /// <summary>
        /// Resumes the item and lets it receive the values of the page's connection.
        /// </summary>
        private async Task ResumeItemAsync(SchemaValueItemViewModel item)
        {
            await item.OnResumeAsync().ConfigureAwait(true);
            string connectionId = _SchemaSource.DataSourceInfo.SourceId;
            var componentsModel = SimpleIoc.Default.GetInstance<IComponentsModel>();
            // Registers the item for changes on the schema source's connection and subscribes its
            // one value id; the connection id comes from the schema source, not from the item.
            componentsModel.RegisterForValueChanges(connectionId, item);
            componentsModel.UpdateValueSubscriptionAdd(connectionId, item, new List<string> { item.GetWrappedItem().ValueId });
        }

        private async Task SuspendItemAsync(SchemaValueItemViewModel item)
        {
            // Unregisters before suspending the item, the reverse of the order in ResumeItemAsync.
            SimpleIoc.Default.GetInstance<IComponentsModel>().UnregisterFromValueChanges(_SchemaSource.DataSourceInfo.SourceId, item);
            await item.OnSuspendAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Hands the values that can be placed to the host, those on this page marked, and gives the page's items the
        /// descriptors of their values.
        /// </summary>
        private async Task LoadAvailableValuesAsync()
        {
            // The host shows the list as loading until it has been replaced below.
            _PageHost.UpdateIsLoadingAvailableValuesFlag(true);
            _AvailableValues = await SimpleIoc.Default.GetInstance<ISystemSchemaModel>().GetAvailableValuesForAllSourcesAsync().ConfigureAwait(true);
            // Items already on the page get their descriptors from the newly loaded values, which
            // turns a null descriptor into a real one once its value becomes available.
            foreach (var item in ValueItems.ToList())
            {
                item.SetValueDescriptor(GetDescriptor(item.GetWrappedItem()));
            }

            // A value counts as placed when an item of the page model has the same connection id
            // and value id.
            var placedKeys = _Page.ValueItems.Select(GetKey).ToHashSet();
            // The host's whole list is replaced by one selection item per available value, built
            // from the key's CacheKey and the value's descriptor.
            _PageHost.ReplaceAvailableValues(_AvailableValues
                .Select(x => new SchemaSelectionItemViewModel(x.Key.CacheKey, x.Value.ValueDescriptor) { IsAddedToPage = placedKeys.Contains(x.Key) })
                .ToList());
            _PageHost.UpdateIsLoadingAvailableValuesFlag(false);
        }

        private void OnAvailableValuesChanged()
        {
            // Only attached between resume and suspend, so changes arriving while the page is
            // suspended start no load.
            TaskUtilities.FireAndForgetSafeAsync(LoadAvailableValuesAsync(), this);
        }

        private IValueDescriptor GetDescriptor(ISchemaValueItem item)
        {
            return _AvailableValues.TryGetValue(GetKey(item), out var info) ? info.ValueDescriptor : null;
        }

        private static ConnectionAndValueKey GetKey(ISchemaValueItem item)
        {
            return new ConnectionAndValueKey(item.ConnectionIdentifier, item.ValueId);
        }

        #endregion Items

        #region Page events

        private void PageOnPageRenamed(object sender, PageRenamedEventArgs e)
        {
            PageName = _Page.PageName;
        }

        private void PageOnEditStateChanged(object sender, PageEditStateChanged e)
        {
            IsInEditMode = e.IsInEditMode;
        }

        private void PageOnItemsChanged(object sender, EventArgs e)
        {
            // The rebuild is run on the UI thread and is not awaited by the code that raised the
            // event.
            TaskUtilities.FireAndForgetSafeAsync(ExecuteOnUiThreadAsync(ReloadItems), this);
        }

        private void PageOnBackgroundChanged(object sender, BackgroundChangedEventArgs e)
        {
            Background.ExchangeBackground(_Page.Background);
        }

        /// <summary>
        /// A replaced page, as after CancelEditMode, can change its name, background and items at
        /// once, so all three are refreshed.
        /// </summary>
        private void PageOnPageReplaced()
        {
            PageName = _Page.PageName;
            Background.ExchangeBackground(_Page.Background);
            TaskUtilities.FireAndForgetSafeAsync(ExecuteOnUiThreadAsync(ReloadItems), this);
        }

        #endregion Page events
    }
}
