/*
 * Holds a page background image with its type, raw bytes, position and size. Position and size can
 * be changed later, and each change raises its own event carrying the new values. Image type and
 * bytes stay fixed after construction.
 */
using System;
using System.Linq;
using Visualization.App.Model.SystemSchema.Events;

namespace Visualization.App.Model.SystemSchema.PageData
{
    class SchemaBackground : ISchemaBackground
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public SchemaBackground(ISchemaBackground.BackgroundImageType imageType, double width, double height, byte[] imageData, double posX, double posY)
        {
            ImageType = imageType;
            Width     = width;
            Height    = height;
            // Only imageData is null-checked; width, height and position are stored as given, with
            // no range check.
            ImageData = imageData ?? throw new ArgumentNullException(nameof(imageData));
            PositionX = posX;
            PositionY = posY;
        }

        #region --- ISchemaBackground ---

        /// <inheritdoc />
        public ISchemaBackground.BackgroundImageType ImageType { get; }

        /// <inheritdoc />
        public double PositionX { get; private set; }

        /// <inheritdoc />
        public double PositionY { get; private set; }

        /// <inheritdoc />
        public double Width { get; private set; }

        /// <inheritdoc />
        public double Height { get; private set; }

        /// <inheritdoc />
        public byte[] ImageData { get; }

        /// <inheritdoc />
        public void UpdatePosition(double x, double y)
        {
            PositionX = x;
            PositionY = y;
            // The event fires on every call, even when x and y equal the current position.
            OnPositionChanged?.Invoke(this, new PositionChangedEventArgs(x, y));
        }

        /// <inheritdoc />
        public void UpdateSize(double width, double height)
        {
            Width  = width;
            Height = height;
            // As with position, subscribers are notified even when the size did not actually
            // change.
            OnSizeChanged?.Invoke(this, new SizeChangedEventArgs(width, height));
        }

        #endregion ---------------------

        /// <inheritdoc />
        public event EventHandler<PositionChangedEventArgs> OnPositionChanged;

        /// <inheritdoc />
        public event EventHandler<SizeChangedEventArgs> OnSizeChanged;

        #region --- Implementation of ICloneable ---

        public object Clone()
        {
            // ToArray copies the bytes so the clone does not share the image buffer; the clone
            // starts with no event subscribers.
            return new SchemaBackground(ImageType, Width, Height, ImageData.ToArray(), PositionX, PositionY);
        }

        #endregion -----------------------------
    }
}
