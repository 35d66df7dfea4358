/*
 * Declares a model fed by several data sources. It lists the sources it currently offers and
 * raises an event when one is added or removed.
 */
using System;
using System.Collections.Generic;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.Common.DataSources
{
    internal interface IAbstractMultiSourceModel
    {
        IReadOnlyList<AbstractDataSourceInfo> AvailableSources { get; }

        event EventHandler<DataSourceAddedEventArgs> OnDataSourceAdded;

        event EventHandler<DataSourceRemoveEventArgs> OnDataSourceRemove;
    }
}
