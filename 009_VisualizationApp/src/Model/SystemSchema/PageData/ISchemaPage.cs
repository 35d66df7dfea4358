/*
 * One schema page: id, name, value items and background, with edit mode. Events report renames,
 * item additions and removals, background changes, edit state and whole-page replacement.
 * Properties are read-only apart from IsNewPage, so changes go through the methods. ReplacePage
 * takes another page with an optional override id defaulting to null.
 */
using System;
using System.Collections.Generic;
using Visualization.App.Model.SystemSchema.Events;

namespace Visualization.App.Model.SystemSchema.PageData
{
    internal interface ISchemaPage : ICloneable
    {
        event EventHandler<PageRenamedEventArgs> OnPageRenamed;
        event EventHandler<SchemaItemAddedEventArgs> OnSchemaItemAdded;
        event EventHandler<SchemaItemRemovedEventArgs> OnSchemaItemRemoved;
        event EventHandler<BackgroundChangedEventArgs> OnBackgroundChanged;
        event EventHandler<PageEditStateChanged> OnEditStateChanged;
        event Action OnPageReplaced;

        string PageId { get; }

        string PageName { get; }

        bool IsInEditMode { get; }

        /// <summary>
        /// The only property with a setter on this interface.
        /// </summary>
        bool IsNewPage { get; set; }

        IReadOnlyList<ISchemaValueItem> ValueItems { get; }

        ISchemaBackground Background { get; }

        void Rename(string name);

        void AddItem(ISchemaValueItem newItem);
        
        void RemoveItem(ISchemaValueItem removeItem);

        void ReplaceBackground(ISchemaBackground background);

        void ReplacePage(ISchemaPage page, string overridePageId = null);

        void EnterEditMode(bool doEnter);

        void ForceOverrideId(string newId);
    }
}
