/*
 * Exposes a schema page background model to the view as bindable image type, size and position,
 * and keeps these in step with the model's size and position events while the view model is
 * resumed. OnResumeAsync subscribes to the current model and copies all its values, and
 * OnSuspendAsync unsubscribes. ExchangeBackground swaps the model and moves the subscriptions only
 * while resumed. Resize and Drag pass user edits to the model and set no properties themselves, so
 * the values come back only through the model's change events.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Visualization.App.Model.SystemSchema.Events;
using Visualization.App.Model.SystemSchema.PageData;
using SizeChangedEventArgs = Visualization.App.Model.SystemSchema.Events.SizeChangedEventArgs;

namespace Visualization.App.ViewModel.SubContent.Home.Schema
{
    internal class SchemaPageBackgroundViewModel : BaseViewModel
    {
        /// <summary>
        /// Width and Height treat differences below this as equal, so moving from 100 to 100.00005
        /// (a difference of 0.00005) raises no notification.
        /// </summary>
        private const double SIZE_AND_POSITION_COMPARISON_TOLERANCE = 0.0001;

        // This field MUST NOT change during the lifetime of this VM, as long as you don't suspend/re-resume it
        // Use the method ExchangeBackground to safely exchange the image model if the
        // pages need to change the background model during the lifetime of this VM.
        private ISchemaBackground _BackgroundModel;
        /// <summary>
        /// Set to true by OnResumeAsync and to false by OnSuspendAsync; ExchangeBackground reads it
        /// to decide whether to hook the new model and refresh the properties.
        /// </summary>
        private bool _IsResuming;

        private ImageType _BackingFieldImageType;
        private double _BackingFieldWidth;
        private double _BackingFieldHeight;
        private Point _BackingFieldPosition;

        #region Properties Public

        /// <summary>
        /// This property has no backing field of its own, so the ImageType setter raises its change
        /// notification.
        /// </summary>
        public bool HasImage => ImageType != ImageType.None;

        public ISchemaBackground Image => _BackgroundModel;

        public ImageType ImageType
        {
            get => _BackingFieldImageType;
            private set
            {
                if (_BackingFieldImageType == value)
                    return;
                _BackingFieldImageType = value;
                RaisePropertyChanged(nameof(ImageType));
                // HasImage is derived from ImageType, so it has to be raised here or bindings to
                // it would go stale.
                RaisePropertyChanged(nameof(HasImage));
            }
        }

        public double Width
        {
            get => _BackingFieldWidth;
            private set
            {
                if (Math.Abs((_BackingFieldWidth) - (value)) < SIZE_AND_POSITION_COMPARISON_TOLERANCE)
                    return;
                _BackingFieldWidth = value;
                RaisePropertyChanged(nameof(Width));
            }
        }

        public double Height
        {
            get => _BackingFieldHeight;
            private set
            {
                if (Math.Abs((_BackingFieldHeight) - (value)) < SIZE_AND_POSITION_COMPARISON_TOLERANCE)
                    return;
                _BackingFieldHeight = value;
                RaisePropertyChanged(nameof(Height));
            }
        }

        public Point Position
        {
            get => _BackingFieldPosition;
            private set
            {
                // Point equality is exact here and, unlike Width and Height, uses no tolerance.
                if (_BackingFieldPosition == value)
                    return;
                _BackingFieldPosition = value;
                RaisePropertyChanged(nameof(Position));
            }
        }

        #endregion

        #region Overrides

        public override Task OnResumeAsync()
        {
            _IsResuming = true;
            SubscribeToEvents(_BackgroundModel, true);
            // Events raised while suspended were not observed, so all values are pulled again from
            // the model.
            UpdateAllProperties();
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            _IsResuming = false;
            SubscribeToEvents(_BackgroundModel, false);
            return Task.CompletedTask;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// A null model resets everything to None and zero; otherwise the values are copied from
        /// the model.
        /// </summary>
        private void UpdateAllProperties()
        {
            var backgroundModel = _BackgroundModel;
            if (backgroundModel == null)
            {
                ImageType = ImageType.None;
                Width = 0;
                Height = 0;
                Position = new Point(0, 0);
            }
            else
            {
                Width = backgroundModel.Width;
                Height = backgroundModel.Height;
                Position = new Point(backgroundModel.PositionX, backgroundModel.PositionY);
                ImageType imageType;
                switch (backgroundModel.ImageType)
                {
                    case ISchemaBackground.BackgroundImageType.Svg:
                        imageType = ImageType.Svg;
                        break;
                    case ISchemaBackground.BackgroundImageType.Jpeg:
                        imageType = ImageType.Jpeg;
                        break;
                    case ISchemaBackground.BackgroundImageType.Png:
                        imageType = ImageType.Png;
                        break;
                    case ISchemaBackground.BackgroundImageType.Bitmap:
                        imageType = ImageType.Bitmap;
                        break;
                    case ISchemaBackground.BackgroundImageType.Gif:
                        imageType = ImageType.Gif;
                        break;
                    default:
                        // By this point Width, Height and Position have already been updated, but
                        // ImageType and Image have not.
                        throw new NotSupportedException("Image type mapping for type " + backgroundModel.ImageType + " is not implemented!");
                }
                ImageType = imageType;
            }
            // Raised every time, even when nothing changed, because Image reads the field directly
            // and has no setter to notify.
            RaisePropertyChanged(nameof(Image));
        }

        private void SubscribeToEvents(ISchemaBackground backgroundModel, bool doSubscribe)
        {
            // A null model is ignored, so callers can pass the field without checking it first.
            if (backgroundModel == null)
                return;
            if (doSubscribe)
            {
                backgroundModel.OnSizeChanged += BackgroundModelOnSizeChanged;
                backgroundModel.OnPositionChanged += BackgroundModelOnPositionChanged;
            }    
            else
            {
                backgroundModel.OnSizeChanged -= BackgroundModelOnSizeChanged;
                backgroundModel.OnPositionChanged -= BackgroundModelOnPositionChanged;
            }
        }

        #endregion

        #region Event Handling

        private void BackgroundModelOnPositionChanged(object sender, PositionChangedEventArgs e)
        {
            Position = new Point(e.PositionX, e.PositionY);
        }

        private void BackgroundModelOnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Width and Height are compared and notified separately, so a change in one dimension
            // raises only that property.
            Width = e.Width;
            Height = e.Height;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Passing the current instance refreshes the properties even while suspended. A different
        /// instance is stored and, while suspended, the properties keep their old values until the
        /// next OnResumeAsync.
        /// </summary>
        public void ExchangeBackground(ISchemaBackground newBackground)
        {
            // Same background is being passed in again, simply re-run the startup sequence
            if (_BackgroundModel == newBackground)
            {
                UpdateAllProperties();
                return;
            }
            // Unregister stuff from current background
            SubscribeToEvents(_BackgroundModel, false);
            // Replace the holder reference to the new instance
            _BackgroundModel = newBackground;
            // Nothing else to do if not resuming
            if (!_IsResuming)
                return;
            // If already resuming, update all the detail again and hook to new events
            SubscribeToEvents(_BackgroundModel, true);
            UpdateAllProperties();
        }

        public void Resize(double width, double height)
        {
            // Does nothing without a model; the new size reaches Width and Height only through
            // OnSizeChanged while subscribed.
            _BackgroundModel?.UpdateSize(width, height);
        }

        public void Drag(double xPos, double yPos)
        {
            // Does nothing without a model; the new position reaches Position only through
            // OnPositionChanged while subscribed.
            _BackgroundModel?.UpdatePosition(xPos, yPos);
        }

        #endregion
    }
}
