/*
 * Set of schema pages: new pages are created by name, imported pages added as a list, pages
 * deleted, with events for additions and removals.
 */
using System;
using System.Collections.Generic;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.SystemSchema.Events;

namespace Visualization.App.Model.SystemSchema.PageData
{
    internal interface ISystemSchema
    {
        event EventHandler<SchemaPagesChangedEventArgs> OnSchemaPageAdded;
        event EventHandler<SchemaPagesChangedEventArgs> OnSchemaPageRemoved;

        ISchemaPage AddNewSchemaPage(string pageName);
        
        /// <summary>
        /// Takes a list of pages yet returns a single page.
        /// </summary>
        ISchemaPage AddImportedPages(IReadOnlyList<ISchemaPage> pages);

        void DeleteSchemaPage(ISchemaPage page);

        IReadOnlyList<ISchemaPage> GetPages();
    }
}
