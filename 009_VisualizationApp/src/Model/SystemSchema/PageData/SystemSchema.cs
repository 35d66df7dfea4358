/*
 * Keeps the ordered list of schema pages behind one lock and raises added and removed events after
 * the lock is released. AddNewSchemaPage and AddImportedPages give pages unique IDs and raise
 * OnSchemaPageAdded. AddPage stores a page without ID checks or events. DeleteSchemaPage raises
 * OnSchemaPageRemoved only when a page was actually removed. GetPages returns a copy, so callers
 * can iterate it while the list changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Logging;
using Visualization.App.Model.SystemSchema.Events;

namespace Visualization.App.Model.SystemSchema.PageData
{
    internal class SystemSchema : ISystemSchema
    {
        private readonly List<ISchemaPage> _Pages = new List<ISchemaPage>();
        private readonly Object _PagesLock = new Object();

        public event EventHandler<SchemaPagesChangedEventArgs> OnSchemaPageAdded;
        public event EventHandler<SchemaPagesChangedEventArgs> OnSchemaPageRemoved;

        public ISchemaPage AddNewSchemaPage(String pageName)
        {
            // The ID is a fresh Guid string, and IsNewPage marks the page as created here rather
            // than imported.
            var page = new SchemaPage(Guid.NewGuid().ToString(), pageName ?? String.Empty)
            {
                IsNewPage = true
            };

            lock (_PagesLock)
            {
                _Pages.Add(page);
            }

            OnSchemaPageAdded?.Invoke(this, new SchemaPagesChangedEventArgs(page, ChangeType.Added));

            return page;
        }

        public ISchemaPage AddImportedPages(IReadOnlyList<ISchemaPage> pages)
        {
            if (pages == null) return null;

            ISchemaPage firstPage = null;

            foreach (var schemaPage in pages)
            {
                // The lock is taken once per page, so other threads can act between pages. Each
                // event is raised after the lock is released, so handlers never run while it is
                // held.
                lock (_PagesLock)
                {
                    // Ensure the ID does not clash with an existing page
                    if (String.IsNullOrWhiteSpace(schemaPage.PageId))
                    {
                        schemaPage.ForceOverrideId(Guid.NewGuid().ToString());
                    }

#pragma warning disable AV1500 // Member or local function contains too many statements --> Fixing this reduces readability
                    // Matching ignores case, so an imported ID that differs from an existing one
                    // only in letter case is also replaced. The loop repeats until the new Guid
                    // matches no page.
                    while (_Pages.Any(x => x.PageId.Equals(schemaPage.PageId, StringComparison.OrdinalIgnoreCase)))
                    {
                        Logger.Default().Warn("Found page with duplicate ID. Assigning new ID.");
                        schemaPage.ForceOverrideId(Guid.NewGuid().ToString());
                    }

                    _Pages.Add(schemaPage);
                    firstPage ??= schemaPage;
                }
                
                OnSchemaPageAdded?.Invoke(this, new SchemaPagesChangedEventArgs(schemaPage, ChangeType.Added));
            }

            // Null when the input is null or empty.
            return firstPage;
        }

        public void DeleteSchemaPage(ISchemaPage page)
        {
            if (page == null)
            {
                Logger.Default().Error("[DeleteSchemaPage] Passed page was null.");
                return;
            }

            bool wasFound;
            lock (_PagesLock)
            {
                // Remove drops only the first match found by the page's Equals. If no page
                // matches, an error is logged and no event is raised.
                wasFound = _Pages.Remove(page);
            }

            if (wasFound == false)
            {
                Logger.Default().Error("[DeleteSchemaPage] Passed page was not found in the collection.");
                return;
            }
            
            OnSchemaPageRemoved?.Invoke(this, new SchemaPagesChangedEventArgs(page, ChangeType.Removed));
        }

        public IReadOnlyList<ISchemaPage> GetPages()
        {
            IReadOnlyList<ISchemaPage> pages;

            lock (_PagesLock)
            {
                pages = _Pages.ToList();
            }
            
            return pages;
        }

        /// <summary>
        /// Unlike the other add methods, this checks no IDs and raises no OnSchemaPageAdded event.
        /// A null page throws.
        /// </summary>
        public void AddPage(ISchemaPage page)
        {
            if (page == null) throw new ArgumentNullException(nameof(page));

            lock (_PagesLock)
            {
                _Pages.Add(page);
            }
        }
    }
}
