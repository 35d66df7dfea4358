/*
 * One value shown on a schema page, tied to a connection cache key and a value id and identified
 * by a Guid. All properties are read-only, so caption, icon, position, font size, value-only
 * rendering, format settings and page link change through the Update methods and LinkPage, while
 * Apply takes another item as source.
 */
using System;
using System.Collections.Generic;
using Communication.Common.Caching;
using Visualization.App.Model.SystemSchema.Events;

namespace Visualization.App.Model.SystemSchema.PageData
{
    internal interface ISchemaValueItem : ICloneable
    {
        event EventHandler<PositionChangedEventArgs> OnPositionChanged;
        event EventHandler<SchemaItemPropertyChangedEventArgs> OnItemPropertyChanged;

        Guid Guid { get; }
        string ValueId { get; }
        ConnectionCacheKey ConnectionIdentifier { get; }
        FontSize FontSize { get; }
        bool DoRenderValueOnly { get; }
        string Caption { get; }
        /// <summary>
        /// OriginalCaption and OriginalFullQualifiedCaption sit beside Caption, which only
        /// UpdateCaption changes.
        /// </summary>
        string OriginalCaption { get;  }
        string OriginalFullQualifiedCaption { get; }
        double PositionX { get; }
        double PositionY { get; }
        string IconResource { get; }
        string PageLinkIdentifier { get; }
        IReadOnlyList<SchemaItemFormatSettings> FormatSettings { get;  }
        /// <summary>
        /// Resolves to this namespace's ValueType enum, not System.ValueType.
        /// </summary>
        ValueType ValueType { get; }

        void LinkPage(string pageId);

        void UpdateCaption(string caption);

        void UpdateIcon(string iconResource);

        void UpdatePosition(double x, double y);

        void UpdateFontSize(FontSize size);

        void UpdateDoRenderValueOnly(bool doRenderValueOnly);

        void UpdateFormatSettings(IReadOnlyList<SchemaItemFormatSettings> settings);

        void Apply(ISchemaValueItem source);

    }
}
