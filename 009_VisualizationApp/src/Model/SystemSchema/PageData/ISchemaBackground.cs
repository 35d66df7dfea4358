/*
 * Background image of a schema page: image bytes and format, with getters only, so position and
 * size change through UpdatePosition and UpdateSize, each paired with an event.
 */
using System;
using Visualization.App.Model.SystemSchema.Events;

namespace Visualization.App.Model.SystemSchema.PageData
{
    internal interface ISchemaBackground : ICloneable
    {
        /// <summary>
        /// Bitmap is written as BMP in the schema file.
        /// </summary>
        enum BackgroundImageType
        {
            Svg,
            Jpeg,
            Png,
            Bitmap,
            Gif
        }

        event EventHandler<PositionChangedEventArgs> OnPositionChanged;
        event EventHandler<SizeChangedEventArgs> OnSizeChanged;

        BackgroundImageType ImageType { get; }
        double PositionX { get; }
        double PositionY { get; }
        double Width { get; }
        double Height { get; }

        byte[] ImageData { get; }

        void UpdatePosition(double x, double y);
        void UpdateSize(double width, double height);
    }
}
