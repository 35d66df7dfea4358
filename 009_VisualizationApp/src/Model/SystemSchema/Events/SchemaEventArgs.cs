/*
 * Defines small immutable payloads for schema page and item events, each set once through its
 * constructor and then only read. SchemaItemPropertyChangedEventArgs works differently: it is made
 * through factory methods and tells which single property of a value item changed.
 */
using System;
using Visualization.App.Model.SystemSchema.PageData;

namespace Visualization.App.Model.SystemSchema.Events
{
    /// <summary>
    /// Pairs the page concerned with how it changed, so one event type can report every kind of
    /// page change.
    /// </summary>
    internal class SchemaPagesChangedEventArgs : EventArgs
    {
        public SchemaPagesChangedEventArgs(ISchemaPage schemaPage, ChangeType changeType)
        {
            SchemaPage = schemaPage;
            ChangeType = changeType;
        }

        public ISchemaPage SchemaPage { get; }

        public ChangeType ChangeType { get; }
    }

    internal class PageRenamedEventArgs : EventArgs
    {
        public PageRenamedEventArgs(string name) => Name = name;

        public string Name { get; }
    }

    internal class PageEditStateChanged : EventArgs
    {
        public PageEditStateChanged(bool isInEditMode) => IsInEditMode = isInEditMode;

        public bool IsInEditMode { get; }
    }

    /// <summary>
    /// Added and removed items use separate types of the same shape, so a handler tells the two
    /// cases apart by the type of the event.
    /// </summary>
    internal class SchemaItemAddedEventArgs : EventArgs
    {
        public SchemaItemAddedEventArgs(ISchemaValueItem item) => Item = item;

        public ISchemaValueItem Item { get; }
    }

    internal class SchemaItemRemovedEventArgs : EventArgs
    {
        public SchemaItemRemovedEventArgs(ISchemaValueItem item) => Item = item;

        public ISchemaValueItem Item { get; }
    }

    internal class BackgroundChangedEventArgs : EventArgs
    {
        public BackgroundChangedEventArgs(ISchemaBackground background) => Background = background;

        public ISchemaBackground Background { get; }
    }

    /// <summary>
    /// The coordinates are kept exactly as passed, with no rounding or range check.
    /// </summary>
    internal class PositionChangedEventArgs : EventArgs
    {
        public PositionChangedEventArgs(double positionX, double positionY)
        {
            PositionX = positionX;
            PositionY = positionY;
        }

        public double PositionX { get; }

        public double PositionY { get; }
    }

    internal class SizeChangedEventArgs : EventArgs
    {
        public SizeChangedEventArgs(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; }

        public double Height { get; }
    }

    /// <summary>
    /// Tells which property of a schema value item changed.
    /// </summary>
    internal class SchemaItemPropertyChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The flags start false, and private init lets only the factories below set them. Each
        /// factory sets exactly one flag, so a handler can test a single flag.
        /// </summary>
        public bool HasPageLinkChanged { get; private init; }
        public bool HasCaptionChanged { get; private init; }
        public bool HasIconChanged { get; private init; }
        public bool HasFontSizeChanged { get; private init; }
        public bool HasDoRenderValueOnlyChanged { get; private init; }
        public bool HasFormatSettingsChanged { get; private init; }

        /// <summary>
        /// For example, ForUpdatedCaption() gives HasCaptionChanged true and the other five flags
        /// false. A change to two properties needs two separate instances.
        /// </summary>
        public static SchemaItemPropertyChangedEventArgs ForUpdatedPageLink() => new SchemaItemPropertyChangedEventArgs { HasPageLinkChanged = true };
        public static SchemaItemPropertyChangedEventArgs ForUpdatedCaption() => new SchemaItemPropertyChangedEventArgs { HasCaptionChanged = true };
        public static SchemaItemPropertyChangedEventArgs ForUpdatedIcon() => new SchemaItemPropertyChangedEventArgs { HasIconChanged = true };
        public static SchemaItemPropertyChangedEventArgs ForUpdatedFontSize() => new SchemaItemPropertyChangedEventArgs { HasFontSizeChanged = true };
        public static SchemaItemPropertyChangedEventArgs ForUpdatedDoRenderValueOnly() => new SchemaItemPropertyChangedEventArgs { HasDoRenderValueOnlyChanged = true };
        public static SchemaItemPropertyChangedEventArgs ForUpdatedFormatSettings() => new SchemaItemPropertyChangedEventArgs { HasFormatSettingsChanged = true };
    }
}
