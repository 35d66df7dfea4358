/*
 * Puts a frame, four corner resize thumbs and a full-size move thumb over a FrameworkElement on a
 * Canvas, and turns their drag deltas into new Canvas.Left/Top and Width/Height values. The move
 * thumb shifts the position. Each corner handler locks the aspect ratio unless Shift is held, then
 * calls edge methods that move the left, right, top or bottom edge. Drag-start and drag-complete
 * handlers share the start size and axis flags with the corner handlers. With the three-argument
 * constructor the results go to the callbacks and the element itself is left untouched.
 */
using System;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using JetBrains.Annotations;

namespace Visualization.App.View.Controls
{
    internal class ResizeAndDragAdorner : Adorner
    {
        /// <summary>
        /// Identifies the corner a resize thumb sits on; AddThumbPart uses it to pick the DragDelta
        /// handler and the cursor.
        /// </summary>
        enum ThumbType
        {
            LeftTop,
            LeftBottom,
            RightTop,
            RightBottom
        }
  
        /// <summary>
        /// The frame is arranged half this thickness outside each edge, so its 2-unit stroke
        /// straddles the element's border.
        /// </summary>
        private const double FRAME_BORDER_THICKNESS = 2d;
        private const double THUMB_SIZE = 17d;
        /// <summary>
        /// Negative margin pulls each corner thumb 1.5 units toward the element: the top-left thumb
        /// starts at -17 / 2 + 1.5 = -7 instead of -8.5.
        /// </summary>
        private const double THUMB_MARGIN = -1.5d;
        /// <summary>
        /// Rotation angle used by the resize math; at 0 every Sin term is 0 and every 1 - Cos term
        /// is 0, so only the plain edge moves remain.
        /// </summary>
        private const double ANGLE = 0d;

        /// <summary>
        /// Origin factor in the resize formulas; at (0, 0) every term it multiplies drops out.
        /// </summary>
        private System.Drawing.Point _TransformOrigin = new System.Drawing.Point(0, 0);
        private readonly FrameworkElement _AdornedElement;
        private readonly VisualCollection _VisualChildren;
        /// <summary>
        /// Set by a corner thumb's DragStarted and cleared after the first DragDelta, so the drag
        /// axis is chosen once per drag.
        /// </summary>
        private bool _IsThumbDragStarted;
        /// <summary>
        /// Axis chosen on the first delta of a corner drag; when the aspect ratio is locked, it
        /// decides which change drives the other.
        /// </summary>
        private bool _IsThumbHorizontalDrag;
        /// <summary>
        /// Element size captured at DragStarted and reset to -1 when the drag completes; a start
        /// height not above 0 makes the width-over-height ratio fall back to 1, and a start width
        /// not above 0 does the same for height-over-width.
        /// </summary>
        private double _DragStartWidth = -1d;
        private double _DragStartHeight = -1d;

        private readonly Thumb _ThumbLeftTop;
        private readonly Thumb _ThumbLeftBottom;
        private readonly Thumb _ThumbRightTop;
        private readonly Thumb _ThumbRightBottom;
        private readonly Border _FrameBorder;
        private readonly Thumb _DragThumb;

        /// <summary>
        /// In callback mode, _ResizeCallback gets (width, height) after each resize step and
        /// _DragCallback gets (left, top) for moves and for the edge shifts of resizes.
        /// </summary>
        private readonly Action<double, double> _ResizeCallback;
        private readonly Action<double, double> _DragCallback;
        /// <summary>
        /// True only when the three-argument constructor ran; then moves and resizes report through
        /// the callbacks and the element is not changed.
        /// </summary>
        private readonly bool _IsCallbackMode;

        /// <summary>
        /// Parts are added in this order because the visual collection's order is the drawing
        /// order: the move thumb is drawn first, beneath the frame and corner thumbs, so the
        /// corners sit on top of it. Resources are looked up from the adorned element, and
        /// FindResource throws when a key is not found there.
        /// </summary>
        public ResizeAndDragAdorner([NotNull] FrameworkElement element) : base(element)
        {
            _VisualChildren = new VisualCollection(this);
            _AdornedElement = element;
            Name = "ResizeAndDragAdorner";

            AddDragThumbPart(out _DragThumb);
            AddFramePart(out _FrameBorder);
            AddThumbPart(ThumbType.LeftTop, out _ThumbLeftTop);
            AddThumbPart(ThumbType.RightTop, out _ThumbRightTop);
            AddThumbPart(ThumbType.LeftBottom, out _ThumbLeftBottom);
            AddThumbPart(ThumbType.RightBottom, out _ThumbRightBottom);
        }

        /// <summary>
        /// Chains to the basic constructor, so all parts exist before the callbacks are stored; a
        /// null callback throws ArgumentNullException.
        /// </summary>
        public ResizeAndDragAdorner([NotNull] FrameworkElement adornedElement, [NotNull] Action<double, double> resizeCallback, [NotNull] Action<double, double> dragCallback) : this(adornedElement)
        {
            _ResizeCallback = resizeCallback ?? throw new ArgumentNullException(nameof(resizeCallback));
            _DragCallback = dragCallback ?? throw new ArgumentNullException(nameof(dragCallback));

            _IsCallbackMode = true;
        }

        /// <summary>
        /// ArrangeOverride stretches this thumb over the whole element, so pressing anywhere inside
        /// the element starts a move.
        /// </summary>
        private void AddDragThumbPart(out Thumb dragThumb)
        {
            dragThumb = new Thumb
            {
                Style = (Style)_AdornedElement.FindResource("InvisibleThumbStyle"),
                Cursor = Cursors.SizeAll
            };
            dragThumb.DragDelta += DragDeltaContainer;
            dragThumb.Name = "ResizeAndDragAdorner_DragThumb";

            _VisualChildren.Add(dragThumb);
        }

        /// <summary>
        /// The frame has no Background, so its inside is not hit-testable and presses there reach
        /// the move thumb beneath it.
        /// </summary>
        private void AddFramePart(out Border frameBorder)
        {
            frameBorder = new Border
            {
                BorderThickness = new Thickness(FRAME_BORDER_THICKNESS),
                BorderBrush = (Brush)_AdornedElement.FindResource("CorporateRed"),
                Name ="ResizeAndDragAdorner_Frame"
            };

            _VisualChildren.Add(frameBorder);
        }

        /// <summary>
        /// Creates one corner thumb and hooks three events: DragStarted records the start size and
        /// arms the axis choice, DragCompleted resets them, and DragDelta goes to the handler for
        /// this corner. Opposite corners share a cursor: top-left and bottom-right get SizeNWSE,
        /// the other two SizeNESW.
        /// </summary>
        private void AddThumbPart(ThumbType type, out Thumb thumb)
        {
            thumb = new Thumb {
                Width = THUMB_SIZE,
                Height = THUMB_SIZE,
                Style = (Style)_AdornedElement.FindResource("ResizeThumbStyle"),
                Name = $"ResizeAndDragAdorner_ResizeThumb{type}"
            };
            thumb.DragStarted += (sender, e) => {
                _IsThumbDragStarted = true;
                _DragStartHeight = _AdornedElement.Height;
                _DragStartWidth = _AdornedElement.Width;
            };
            thumb.DragCompleted += (sender, e) => {
                _IsThumbDragStarted = false;
                _DragStartHeight = -1d;
                _DragStartWidth = -1d;
            };
            _VisualChildren.Add(thumb);

            switch (type)
            {
                case ThumbType.LeftTop:
                    thumb.DragDelta += DragDeltaThumbLeftTop;
                    break;
                case ThumbType.LeftBottom:
                    thumb.DragDelta += DragDeltaThumbLeftBottom;
                    break;
                case ThumbType.RightTop:
                    thumb.DragDelta += DragDeltaThumbRightTop;
                    break;
                case ThumbType.RightBottom:
                    thumb.DragDelta += DragDeltaThumbRightBottom;
                    break;
                // Reached only for a value outside the four named corners.
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, "Drag delta registration failed.");
            }

            switch (type)
            {
                case ThumbType.LeftTop:
                    thumb.Cursor = Cursors.SizeNWSE;
                    break;
                case ThumbType.LeftBottom:
                    thumb.Cursor = Cursors.SizeNESW;
                    break;
                case ThumbType.RightTop:
                    thumb.Cursor = Cursors.SizeNESW;
                    break;
                case ThumbType.RightBottom:
                    thumb.Cursor = Cursors.SizeNWSE;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, "Setting cursor failed.");
            }
        }

        /// <summary>
        /// Handles the move thumb; marking the event handled stops it from bubbling further.
        /// </summary>
        private void DragDeltaContainer(object sender, DragDeltaEventArgs e)
        {
            var horizontalChange = e.HorizontalChange;
            var verticalChange = e.VerticalChange;

            MoveElement(horizontalChange, verticalChange);
            e.Handled = true;
        }

        /// <summary>
        /// Adds the deltas to the current Canvas.Left and Canvas.Top, so the element needs both
        /// set, since their default is NaN and NaN plus any delta stays NaN. Example: Left 40, Top
        /// 10 and deltas (5, -3) give (45, 7), which are either set on the element or passed to the
        /// drag callback as (left, top).
        /// </summary>
        private void MoveElement(double horizontalChange, double verticalChange)
        {
            var newTop = Canvas.GetTop(_AdornedElement) + verticalChange;
            var newLeft = Canvas.GetLeft(_AdornedElement) + horizontalChange;

            if (_IsCallbackMode)
            {
                _DragCallback(newLeft, newTop);
            }
            else
            {
                Canvas.SetTop(_AdornedElement, newTop);
                Canvas.SetLeft(_AdornedElement, newLeft);
            }
        }

        /// <summary>
        /// Bottom-right handle: width grows to the right and height grows downward, so both changes
        /// keep their sign. Without Shift, the axis picked on the first delta drives the other
        /// through the start aspect ratio. Example: start 200x100 and a horizontal change of +20
        /// give ratio 2 and a vertical change of 20 / 2 = 10, so the element becomes 220x110. With
        /// Shift held, each axis follows the mouse on its own.
        /// </summary>
        private void DragDeltaThumbRightBottom(object sender, DragDeltaEventArgs e)
        {
            var  change = e.HorizontalChange;
            var dragChange = e.VerticalChange;


            if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
            {
                if (_IsThumbDragStarted)
                {
                    // Ties go to vertical: equal absolute changes make this false.
                    _IsThumbHorizontalDrag = Math.Abs(change) > Math.Abs(dragChange);
                }

                if (_IsThumbHorizontalDrag)
                {
                    var aspectRatio = _DragStartHeight > 0 ? _DragStartWidth / _DragStartHeight : 1;
                    dragChange = change / aspectRatio;
                }
                else
                {
                    var aspectRatio = _DragStartWidth > 0 ? _DragStartHeight / _DragStartWidth : 1;
                    change = dragChange / aspectRatio;
                }
            }

            ResizeWidth(change);
            ResizeHeight(dragChange);
            // Clearing the flag here makes every later delta of the same drag reuse the axis
            // chosen on the first one.
            _IsThumbDragStarted = false;

            e.Handled = true;
        }

        /// <summary>
        /// Bottom-left handle: a negative horizontal change widens the element through ResizeX
        /// while a downward change grows its height, so the derived change takes a sign flip.
        /// Example: start 200x100 and a horizontal change of -20 give a vertical change of 20 / 2 =
        /// 10; the left edge moves 20 left and the element becomes 220x110.
        /// </summary>
        private void DragDeltaThumbLeftBottom(object sender, DragDeltaEventArgs e)
        {
            var change = e.HorizontalChange;
            var dragChange = e.VerticalChange;


            if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
            {
                if (_IsThumbDragStarted)
                {
                    _IsThumbHorizontalDrag = Math.Abs(change) > Math.Abs(dragChange);
                }

                if (_IsThumbHorizontalDrag)
                {
                    var aspectRatio = _DragStartHeight > 0 ? _DragStartWidth / _DragStartHeight : 1;
                    dragChange = -change / aspectRatio;
                }
                else
                {
                    var aspectRatio = _DragStartWidth > 0 ? _DragStartHeight / _DragStartWidth : 1;
                    change = -dragChange / aspectRatio;
                }
            }

            ResizeX(change);
            ResizeHeight(dragChange);
            _IsThumbDragStarted = false;

            e.Handled = true;
        }

        /// <summary>
        /// Top-right handle: width grows to the right while height grows as the top moves up, so
        /// the derived change is negated. Example: start 200x100 and a vertical change of -10 give
        /// height-over-width 0.5 and a horizontal change of 10 / 0.5 = 20, making the element
        /// 220x110 with its top 10 higher.
        /// </summary>
        private void DragDeltaThumbRightTop(object sender, DragDeltaEventArgs e)
        {
            var change = e.HorizontalChange;
            var dragChange = e.VerticalChange;

            if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
            {
                if (_IsThumbDragStarted)
                {
                    _IsThumbHorizontalDrag = Math.Abs(change) > Math.Abs(dragChange);
                }

                if (_IsThumbHorizontalDrag)
                {
                    var aspectRatio = _DragStartHeight > 0 ? _DragStartWidth / _DragStartHeight : 1;
                    dragChange = -change / aspectRatio;
                }
                else
                {
                    var aspectRatio = _DragStartWidth > 0 ? _DragStartHeight / _DragStartWidth : 1;
                    change = -dragChange / aspectRatio;
                }
            }

            ResizeWidth(change);
            ResizeY(dragChange);
            _IsThumbDragStarted = false;

            e.Handled = true;
        }

        /// <summary>
        /// Top-left handle: both the left and the top edge move, and dragging up-left grows both,
        /// so the changes keep the same sign. Example: start 200x100 and a horizontal change of -20
        /// give a vertical change of -10; the left moves 20 left, the top 10 up, and the size
        /// becomes 220x110.
        /// </summary>
        private void DragDeltaThumbLeftTop(object sender, DragDeltaEventArgs e)
        {
            var  change = e.HorizontalChange;
            var dragChange = e.VerticalChange;

            if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
            {
                if (_IsThumbDragStarted)
                {
                    _IsThumbHorizontalDrag = Math.Abs(change) > Math.Abs(dragChange);
                }

                if (_IsThumbHorizontalDrag)
                {
                    var aspectRatio = _DragStartHeight > 0 ? _DragStartWidth / _DragStartHeight : 1;
                    dragChange = change / aspectRatio;
                }
                else
                {
                    var aspectRatio = _DragStartWidth > 0 ? _DragStartHeight / _DragStartWidth : 1;
                    change = dragChange / aspectRatio;
                }
            }

            ResizeX(change);
            ResizeY(dragChange);
            _IsThumbDragStarted = false;

            e.Handled = true;
        }

        /// <summary>
        /// Moves the right edge by e. horizontalDiff is the amount of shrinking, capped so
        /// ActualWidth cannot drop below MinWidth; growth has no cap. Example: Width and
        /// ActualWidth 100, MinWidth 20, e = -90 gives min(90, 80) = 80 and width 20, while e = 10
        /// gives width 110. At ANGLE 0 the left and top stay put, and in callback mode the drag
        /// callback runs before the resize callback.
        /// </summary>
        private void ResizeWidth(double e)
        {
            var horizontalDiff = Math.Min(-e, _AdornedElement.ActualWidth - _AdornedElement.MinWidth);
            var deltaY = _TransformOrigin.X * horizontalDiff * Math.Sin(ANGLE);
            var newTop = Canvas.GetTop(_AdornedElement) - deltaY;
            var newLeft = Canvas.GetLeft(_AdornedElement) + horizontalDiff * _TransformOrigin.X * (1 - Math.Cos(ANGLE));
            var width = _AdornedElement.Width - horizontalDiff;
            var height = _AdornedElement.Height;
            if (_IsCallbackMode)
            {
                _DragCallback(newLeft, newTop);
                _ResizeCallback(width, height);
            }
            else
            {
                Canvas.SetTop(_AdornedElement, newTop);
                Canvas.SetLeft(_AdornedElement, newLeft);
                _AdornedElement.Width = width;
            }
        }

        /// <summary>
        /// Moves the left edge by e: the left coordinate shifts by the same amount the width loses,
        /// so the right edge stays fixed. Example: Left 40, Width 100, MinWidth 20; e = 10 gives
        /// Left 50 and width 90, and e = 95 is capped to 80, giving Left 120 and width 20.
        /// </summary>
        private void ResizeX(double e)
        {
            var horizontalDiff = Math.Min(e, _AdornedElement.ActualWidth - _AdornedElement.MinWidth);
            var newTop = Canvas.GetTop(_AdornedElement) + horizontalDiff * Math.Sin(ANGLE) - _TransformOrigin.X * horizontalDiff * Math.Sin(ANGLE);
            var newLeft = Canvas.GetLeft(_AdornedElement) + horizontalDiff * Math.Cos(ANGLE) + _TransformOrigin.X * horizontalDiff * (1 - Math.Cos(ANGLE));
            var width = _AdornedElement.Width - horizontalDiff;
            var height = _AdornedElement.Height;
            if (_IsCallbackMode)
            {
                _DragCallback(newLeft, newTop);
                _ResizeCallback(width, height);
            }
            else
            {
                Canvas.SetTop(_AdornedElement, newTop);
                Canvas.SetLeft(_AdornedElement, newLeft);
                _AdornedElement.Width = width;
            }
        }

        /// <summary>
        /// Moves the bottom edge by e, as ResizeWidth does on the horizontal axis: shrinking is
        /// capped at ActualHeight - MinHeight, and at ANGLE 0 the top stays put.
        /// </summary>
        private void ResizeHeight(double e)
        {
            var verticalDiff = Math.Min(-e, _AdornedElement.ActualHeight - _AdornedElement.MinHeight);
            var deltaY = _TransformOrigin.Y * verticalDiff * (1 - Math.Cos(-ANGLE));
            var newTop = Canvas.GetTop(_AdornedElement) + deltaY;
            var newLeft = Canvas.GetLeft(_AdornedElement) - verticalDiff * _TransformOrigin.Y * Math.Sin(-ANGLE);
            var width = _AdornedElement.Width;
            var height = _AdornedElement.Height - verticalDiff;
            if (_IsCallbackMode)
            {
                _DragCallback(newLeft, newTop);
                _ResizeCallback(width, height);
            }
            else
            {
                Canvas.SetTop(_AdornedElement, newTop);
                Canvas.SetLeft(_AdornedElement, newLeft);
                _AdornedElement.Height = height;
            }

        }

        /// <summary>
        /// Moves the top edge by e, as ResizeX does horizontally: the top shifts down by the capped
        /// amount and the height loses the same, keeping the bottom edge fixed.
        /// </summary>
        private void ResizeY(double e)
        {
            var verticalDiff = Math.Min(e, _AdornedElement.ActualHeight - _AdornedElement.MinHeight);
            var deltaY = verticalDiff * Math.Cos(-ANGLE) + _TransformOrigin.Y * verticalDiff * (1 - Math.Cos(-ANGLE));
            var deltaX = verticalDiff * Math.Sin(-ANGLE) - _TransformOrigin.Y * verticalDiff * Math.Sin(-ANGLE);
            var newTop = Canvas.GetTop(_AdornedElement) + deltaY;
            var newLeft = Canvas.GetLeft(_AdornedElement) + deltaX;
            var width = _AdornedElement.Width;
            var height = _AdornedElement.Height - verticalDiff;
            if (_IsCallbackMode)
            {
                _DragCallback(newLeft, newTop);
                _ResizeCallback(width, height);
            }
            else
            {
                Canvas.SetTop(_AdornedElement, newTop);
                Canvas.SetLeft(_AdornedElement, newLeft);
                _AdornedElement.Height = height;
            }
        }

        /// <summary>
        /// These two overrides expose the collection so that WPF renders and hit-tests the thumbs
        /// and the frame.
        /// </summary>
        protected override int VisualChildrenCount => _VisualChildren.Count;

        protected override Visual GetVisualChild(int index)
        {
            return _VisualChildren[index];
        }

        /// <summary>
        /// Lays the parts out in the adorned element's coordinates, sized from its DesiredSize. The
        /// frame reaches 1 unit past each side, and each 17-unit thumb is centred on its corner,
        /// then nudged 1.5 inward. Example: for a 100x50 element the bottom-right thumb starts at
        /// (100 - 8.5 - 1.5, 50 - 8.5 - 1.5) = (90, 40).
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            base.ArrangeOverride(finalSize);

            var width = AdornedElement.DesiredSize.Width;
            var height = AdornedElement.DesiredSize.Height;

            _DragThumb.Arrange(new Rect(0, 0, width, height));
            _FrameBorder.Arrange(new Rect(
                -FRAME_BORDER_THICKNESS / 2,
                -FRAME_BORDER_THICKNESS / 2,
                width + FRAME_BORDER_THICKNESS,
                height + FRAME_BORDER_THICKNESS));
            _ThumbLeftTop.Arrange(new Rect(
                -THUMB_SIZE / 2 - THUMB_MARGIN,
                -THUMB_SIZE / 2 - THUMB_MARGIN,
                THUMB_SIZE,
                THUMB_SIZE));
            _ThumbRightTop.Arrange(new Rect(
                width - THUMB_SIZE / 2 + THUMB_MARGIN,
                -THUMB_SIZE / 2 - THUMB_MARGIN,
                THUMB_SIZE,
                THUMB_SIZE));
            _ThumbLeftBottom.Arrange(new Rect(
                -THUMB_SIZE / 2 - THUMB_MARGIN,
                height - THUMB_SIZE / 2 + THUMB_MARGIN,
                THUMB_SIZE,
                THUMB_SIZE));
            _ThumbRightBottom.Arrange(new Rect(
                width - THUMB_SIZE / 2 + THUMB_MARGIN,
                height - THUMB_SIZE / 2 + THUMB_MARGIN,
                THUMB_SIZE,
                THUMB_SIZE));

            return base.ArrangeOverride(finalSize);
        }
    }
}
