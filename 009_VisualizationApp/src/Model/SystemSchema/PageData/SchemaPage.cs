using Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Visualization.App.Model.SystemSchema.Events;

namespace Visualization.App.Model.SystemSchema.PageData
{
    /// <summary>
    /// One diagram page: an ID, a name, an optional background and a locked list of value items.
    /// </summary>
    class SchemaPage : ISchemaPage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pageId">The pages unique ID.</param>
        /// <param name="pageName">The pages user-recognizeable name (can be empty).</param>
        public SchemaPage(string pageId, string pageName)
        {
            PageId    = pageId ?? throw new ArgumentNullException(nameof(pageId));
            // A null name is stored as empty, so PageName is never null.
            PageName  = pageName ?? string.Empty;
            _Items    = new List<ISchemaValueItem>();
        }

        #region --- Attributes ---

        private readonly List<ISchemaValueItem> _Items;
        private readonly object _ItemsLock = new object();

        #endregion


        #region --- ISchemaPage ---

        /// <inheritdoc />
        public event EventHandler<PageRenamedEventArgs> OnPageRenamed;

        /// <inheritdoc />
        public event EventHandler<SchemaItemAddedEventArgs> OnSchemaItemAdded;

        /// <inheritdoc />
        public event EventHandler<SchemaItemRemovedEventArgs> OnSchemaItemRemoved;

        /// <inheritdoc />
        public event EventHandler<BackgroundChangedEventArgs> OnBackgroundChanged;

        /// <inheritdoc />
        public event EventHandler<PageEditStateChanged> OnEditStateChanged;

        /// <inheritdoc />
        public string PageId { get; private set; }

        /// <inheritdoc />
        public string PageName { get; private set; }

        /// <inheritdoc />
        public bool IsInEditMode { get; private set; }

        /// <inheritdoc />
        public bool IsNewPage { get; set; }

        /// <inheritdoc />
        public IReadOnlyList<ISchemaValueItem> ValueItems
        {
            // Returns a copy so callers can iterate while items are added or removed on other
            // threads.
            get { lock (_ItemsLock) return _Items.ToList(); }
        }

        /// <inheritdoc />
        public ISchemaBackground Background { get; private set; }

        /// <inheritdoc />
        public void Rename(string name)
        {
            if (name == null) name = string.Empty;
            PageName = name;
            OnPageRenamed?.Invoke(this, new PageRenamedEventArgs(name));
        }

        /// <inheritdoc />
        public void AddItem(ISchemaValueItem newItem)
        {
            if (newItem == null)
            {
                Logger.Default().Error($"[{nameof(SchemaPage)}.{nameof(AddItem)}] Passed null item.");
                return;
            }

            // The event is raised outside the lock so handlers can read ValueItems without
            // deadlocking.
            lock (_ItemsLock) _Items.Add(newItem);

            OnSchemaItemAdded?.Invoke(this, new SchemaItemAddedEventArgs(newItem));
        }

        /// <inheritdoc />
        public void RemoveItem(ISchemaValueItem removeItem)
        {
            if (removeItem == null)
            {
                Logger.Default().Error($"[{nameof(SchemaPage)}.{nameof(RemoveItem)}] Passed null item.");
                return;
            }

            bool wasRemoved;
            lock (_ItemsLock) wasRemoved = _Items.Remove(removeItem);
            
            // Only a real removal raises the event; a missing item is logged instead.
            if (wasRemoved) OnSchemaItemRemoved?.Invoke(this, new SchemaItemRemovedEventArgs(removeItem));
            else Logger.Default().Error($"[{nameof(SchemaPage)}.{nameof(RemoveItem)}] Item not found.");
        }

        /// <inheritdoc />
        public void ReplaceBackground(ISchemaBackground background)
        {
            if (background == null)
                Logger.Default().Warn($"[{nameof(SchemaPage)}.{nameof(ReplaceBackground)}] Background was null (remove).");

            // Null is allowed and removes the background.
            Background = background;
            OnBackgroundChanged?.Invoke(this, new BackgroundChangedEventArgs(background));
        }


        /// <summary>
        /// Overrides the page ID. Used to set a new ID when duplicating a schema page.
        /// </summary>
        /// <param name="newId">The new ID.</param>
        public void ForceOverrideId(string newId)
        {
            if (string.IsNullOrWhiteSpace(newId))
            {
                Logger.Default().Error("Tried to override a schema page ID with an empty ID!");
                return;
            }

            PageId = newId;
        }

        /// <summary>
        /// Replaces all page data (background and items) with the data in the provided page.
        /// </summary>
        /// <param name="page">The page containing the replacement page data.</param>
        /// <param name="overridePageId">Optional ID to override with, if an ID is given.</param>
        public void ReplacePage(ISchemaPage page, string overridePageId)
        {
            if (page == null) 
            {
                Logger.Default().Error($"[{nameof(SchemaPage)}.{nameof(ReplacePage)}] Page was null.");
                return;
            }

            if (!string.IsNullOrWhiteSpace(overridePageId))
            {
                Logger.Default().Info($"[{nameof(SchemaPage)}.{nameof(ReplacePage)}] Overriding page ID.");
                PageId = overridePageId;
            }

            PageName   = page.PageName ?? string.Empty;
            // The background is shared with the source page, not cloned, while items below are
            // cloned.
            Background = page.Background;

            lock (_ItemsLock)
            {
                _Items.Clear();
                // Items are cloned so later edits to the source page do not reach this one.
                foreach (var item in page.ValueItems) _Items.Add((ISchemaValueItem)item.Clone());
                _Items.TrimExcess();
            }

            //Emit
            OnPageReplaced?.Invoke();
        }


        /// <summary>
        /// Enables or disables page edit mode.
        /// The page becomes editable, i.e. the items and the background can be removed from
        /// schema orElse customized.
        /// </summary>
        /// <param name="doEnter">True to enable edit mode, false to disable.</param>
        public void EnterEditMode(bool doEnter)
        {
            IsInEditMode = doEnter;
            OnEditStateChanged?.Invoke(this, new PageEditStateChanged(doEnter));

            //On exit: Restore correct cached background in preview
            if (!doEnter)
                OnBackgroundChanged?.Invoke(this, new BackgroundChangedEventArgs(Background));
        }

        /// <summary>
        /// Event is invoked when a currently shown page is replaced with the page data of another page,
        /// which is done to show changes while still in edit mode.
        /// </summary>
        public event Action OnPageReplaced;

        #endregion ------------------


        #region --- ICloneable ---

        /// <inheritdoc />
        public object Clone()
        {
            // Items are cloned under the lock, but the copy is built outside it to keep the lock
            // short.
            var itemcopy = new List<ISchemaValueItem>();
            
            lock (_ItemsLock)
                foreach (var item in _Items)
                    itemcopy.Add((ISchemaValueItem)item.Clone());

            // The copy keeps the same PageId; ForceOverrideId sets a new one when duplicating.
            // Edit mode, IsNewPage and subscribers are not copied.
            var copy = new SchemaPage(PageId, PageName)
            {
                Background = Background?.Clone() as ISchemaBackground
            };
            copy._Items.AddRange(itemcopy);
            copy._Items.TrimExcess();

            return copy;
        }

        #endregion ---------------
    }
}
