/*
 * Turns ItemsControls into drag sources and drop targets through attached properties, with all
 * live drag state kept in one shared instance. Setting IsDragSource or IsDropTarget, or the custom
 * element properties, hooks the instance's mouse and drag handlers. A left press records the item
 * under the pointer, and a large enough move starts a blocking DoDragDrop with that item wrapped
 * in a private data format. While dragging, the target handlers compute an insertion index and
 * move a floating preview and an insertion marker, and the window itself keeps the preview visible
 * elsewhere with no drop allowed. On drop the move is applied straight to the bound collections,
 * or handed asynchronously to the source and target handlers when both are set.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using CDE.MVVM.Command;

using GalaSoft.MvvmLight.Ioc;

using Logging;

namespace Visualization.App.View.Helper.DragDrop
{
    /// <summary>
    /// The static attached properties are the public surface; the instance members behind Instance
    /// hold the state of the one drag in progress, so a new press or drop overwrites whatever an
    /// earlier drag left in the fields.
    /// </summary>
    internal class DragDropHelper
    {
        #region properties

        #region public

        #region IsDragSource

        /// <summary>
        /// Turning it on for an ItemsControl hooks the press and release handlers, and turning it
        /// off also removes the move handler; other element types ignore it.
        /// </summary>
        public static readonly DependencyProperty IsDragSourceProperty =
            DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(DragDropHelper),
            new UIPropertyMetadata(false, IsDragSourceChanged));

        public static bool GetIsDragSource(DependencyObject obj)
        {
            return obj != null && (bool)obj.GetValue(IsDragSourceProperty);
        }

        public static void SetIsDragSource(DependencyObject obj, bool value)
        {
            obj?.SetValue(IsDragSourceProperty, value);
        }

        #endregion IsDragSource

        #region CustomDragSourceElement

        /// <summary>
        /// Lets an element other than an ItemsControl start drags: the element gets the press and
        /// release handlers, and the ItemsControl above it becomes the source.
        /// </summary>
        public static readonly DependencyProperty CustomDragSourceElementProperty =
            DependencyProperty.RegisterAttached("CustomDragSourceElement", typeof(UIElement), typeof(DragDropHelper),
            new UIPropertyMetadata(null, CustomDragSourceElementChanged));

        public static UIElement GetCustomDragSourceElement(DependencyObject obj)
        {
            return (UIElement)obj?.GetValue(CustomDragSourceElementProperty);
        }

        public static void SetCustomDragSourceElement(DependencyObject obj, UIElement value)
        {
            obj?.SetValue(CustomDragSourceElementProperty, value);
        }

        #endregion CustomDragSourceElement

        #region DragSourceHandler

        /// <summary>
        /// Optional handler that can veto a drag through CanDrag and, together with a
        /// DropTargetHandler, takes over the drop instead of the default collection update.
        /// </summary>
        public static readonly DependencyProperty DragSourceHandlerProperty =
            DependencyProperty.RegisterAttached("DragSourceHandler", typeof(IDragSourceHandler), typeof(DragDropHelper),
            new UIPropertyMetadata(null));

        public static IDragSourceHandler GetDragSourceHandler(DependencyObject obj)
        {
            return obj?.GetValue(DragSourceHandlerProperty) as IDragSourceHandler;
        }

        public static void SetDragSourceHandler(DependencyObject obj, IDragSourceHandler value)
        {
            obj?.SetValue(DragSourceHandlerProperty, value);
        }

        #endregion DragSourceHandler

        #region IsDropTarget

        /// <summary>
        /// Turning it on sets AllowDrop and hooks the four preview drag handlers on an
        /// ItemsControl; turning it off undoes both.
        /// </summary>
        public static readonly DependencyProperty IsDropTargetProperty =
            DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDropHelper),
            new UIPropertyMetadata(false, IsDropTargetChanged));

        public static bool GetIsDropTarget(DependencyObject obj)
        {
            return obj != null && (bool)obj.GetValue(IsDropTargetProperty);
        }

        public static void SetIsDropTarget(DependencyObject obj, bool value)
        {
            obj?.SetValue(IsDropTargetProperty, value);
        }

        #endregion IsDropTarget

        #region CustomDropTargetElement

        /// <summary>
        /// Works like IsDropTarget for an arbitrary element; the drop target then becomes the
        /// nearest ItemsControl above it.
        /// </summary>
        public static readonly DependencyProperty CustomDropTargetElementProperty =
            DependencyProperty.RegisterAttached("CustomDropTargetElement", typeof(UIElement), typeof(DragDropHelper),
            new UIPropertyMetadata(null, CustomDropTargetElementChanged));

        public static UIElement GetCustomDropTargetElement(DependencyObject obj)
        {
            return (UIElement)obj?.GetValue(CustomDropTargetElementProperty);
        }

        public static void SetCustomDropTargetElement(DependencyObject obj, UIElement value)
        {
            obj?.SetValue(CustomDropTargetElementProperty, value);
        }

        #endregion CustomDropTargetElement

        #region DropTargetHandler

        /// <summary>
        /// Optional handler consulted through CanDrop while dragging; custom drop handling is used
        /// only when the source ItemsControl also has a DragSourceHandler.
        /// </summary>
        public static readonly DependencyProperty DropTargetHandlerProperty =
            DependencyProperty.RegisterAttached("DropTargetHandler", typeof(IDropTargetHandler), typeof(DragDropHelper),
            new UIPropertyMetadata(null));

        public static IDropTargetHandler GetDropTargetHandler(DependencyObject obj)
        {
            return obj?.GetValue(DropTargetHandlerProperty) as IDropTargetHandler;
        }

        public static void SetDropTargetHandler(DependencyObject obj, IDropTargetHandler value)
        {
            obj?.SetValue(DropTargetHandlerProperty, value);
        }

        #endregion DropTargetHandler

        #region DragDropTemplate

        /// <summary>
        /// Read from the source ItemsControl when the floating preview is first created.
        /// </summary>
        public static readonly DependencyProperty DragDropTemplateProperty =
            DependencyProperty.RegisterAttached("DragDropTemplate", typeof(DataTemplate), typeof(DragDropHelper),
            new UIPropertyMetadata(null));

        /// <summary>
        /// Gets the optional drag drop template.
        /// </summary>
        public static DataTemplate GetDragDropTemplate(DependencyObject obj)
        {
            return (DataTemplate)obj?.GetValue(DragDropTemplateProperty);
        }

        public static void SetDragDropTemplate(DependencyObject obj, DataTemplate value)
        {
            obj?.SetValue(DragDropTemplateProperty, value);
        }

        #endregion DragDropTemplate

        #endregion public

        #endregion properties

        private static DragDropHelper _Instance;
        /// <summary>
        /// Created on first use; every hooked control shares this instance, so its fields describe
        /// a single drag at a time.
        /// </summary>
        private static DragDropHelper Instance => _Instance ?? (_Instance = new DragDropHelper());

        /// <summary>
        /// The drag payload is stored under this format's name, and every drop handler first checks
        /// for it, so drags carrying other data are ignored.
        /// </summary>
        private readonly DataFormat _Format = DataFormats.GetDataFormat("DragDropHelperDragDropItemsControl");

        #region methods

        #region change event

        /// <summary>
        /// Moves the press and release handlers from the old element to the new one; the move
        /// handler is not added here, since a press adds it to the resolved ItemsControl.
        /// </summary>
        private static void CustomDragSourceElementChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is UIElement oldElement)
            {
                oldElement.PreviewMouseLeftButtonDown -= Instance.DragSource_PreviewMouseLeftButtonDown;
                oldElement.PreviewMouseLeftButtonUp -= Instance.DragSource_PreviewMouseLeftButtonUp;
                oldElement.PreviewMouseMove -= Instance.DragSource_PreviewMouseMove;
            }

            if (e.NewValue is UIElement newElement)
            {
                newElement.PreviewMouseLeftButtonDown += Instance.DragSource_PreviewMouseLeftButtonDown;
                newElement.PreviewMouseLeftButtonUp += Instance.DragSource_PreviewMouseLeftButtonUp;
            }
        }

        private static void IsDragSourceChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (!(obj is ItemsControl control))
            {
                return;
            }

            // Equals is used because NewValue is boxed; any value other than true unhooks the
            // handlers.
            if (Equals(e.NewValue, true))
            {
                control.PreviewMouseLeftButtonDown += Instance.DragSource_PreviewMouseLeftButtonDown;
                control.PreviewMouseLeftButtonUp += Instance.DragSource_PreviewMouseLeftButtonUp;
            } 
            else
            {
                control.PreviewMouseLeftButtonDown -= Instance.DragSource_PreviewMouseLeftButtonDown;
                control.PreviewMouseLeftButtonUp -= Instance.DragSource_PreviewMouseLeftButtonUp;
                control.PreviewMouseMove -= Instance.DragSource_PreviewMouseMove;
            }
        }

        private static void IsDropTargetChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (!(obj is ItemsControl control))
            {
                return;
            }

            if (Equals(e.NewValue, true))
            {
                // Without AllowDrop, WPF raises no drag events on the control, so the handlers
                // below would never run.
                control.AllowDrop = true;
                control.PreviewDrop += Instance.DropTarget_PreviewDrop;
                control.PreviewDragEnter += Instance.DropTarget_PreviewDragEnter;
                control.PreviewDragOver += Instance.DropTarget_PreviewDragOver;
                control.PreviewDragLeave += Instance.DropTarget_PreviewDragLeave;
            } 
            else
            {
                control.AllowDrop = false;
                control.PreviewDrop -= Instance.DropTarget_PreviewDrop;
                control.PreviewDragEnter -= Instance.DropTarget_PreviewDragEnter;
                control.PreviewDragOver -= Instance.DropTarget_PreviewDragOver;
                control.PreviewDragLeave -= Instance.DropTarget_PreviewDragLeave;
            }
        }

        private static void CustomDropTargetElementChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is UIElement oldElement)
            {
                oldElement.AllowDrop = false;
                oldElement.PreviewDrop -= Instance.DropTarget_PreviewDrop;
                oldElement.PreviewDragEnter -= Instance.DropTarget_PreviewDragEnter;
                oldElement.PreviewDragOver -= Instance.DropTarget_PreviewDragOver;
                oldElement.PreviewDragLeave -= Instance.DropTarget_PreviewDragLeave;
            }

            if (e.NewValue is UIElement newElement)
            {
                newElement.AllowDrop = true;
                newElement.PreviewDrop += Instance.DropTarget_PreviewDrop;
                newElement.PreviewDragEnter += Instance.DropTarget_PreviewDragEnter;
                newElement.PreviewDragOver += Instance.DropTarget_PreviewDragOver;
                newElement.PreviewDragLeave += Instance.DropTarget_PreviewDragLeave;
            }
        }

        #endregion change event

        #region drag

        /// <summary>
        /// Pointer position in top-window coordinates at the press; the movement threshold and the
        /// preview position are measured from it.
        /// </summary>
        private Point _InitialMousePosition;
        /// <summary>
        /// Scroll offsets of the source's ScrollViewer at the press, or null when it has none; used
        /// to keep the preview aligned if the list scrolls during the drag.
        /// </summary>
        private Point? _InitialScrollViewerOffset;
        /// <summary>
        /// Distance from the source item's top-left corner to the press point, so the preview keeps
        /// the grab point under the cursor.
        /// </summary>
        private Vector _InitialMouseOffset;
        /// <summary>
        /// Data context of the pressed item; null means no drag is pending, and it is cleared on
        /// release, after DoDragDrop returns and after a drop.
        /// </summary>
        private object _DraggedData;
        private DraggedAdorner _DraggedAdorner;
        private InsertionAdorner _InsertionAdorner;
        private Window _TopWindow;
        private ItemsControl _SourceItemsControl;
        private FrameworkElement _SourceItemContainer;
        private ItemsControl _TargetItemsControl;
        private FrameworkElement _TargetItemContainer;
        private bool _HasVerticalOrientation;
        /// <summary>
        /// Index in the target's Items where the item would be inserted; -1 when the target refuses
        /// the item.
        /// </summary>
        private int _InsertionIndex;
        /// <summary>
        /// Whether the pointer is in the first half (top or left) of the target container, which
        /// puts the insertion before that item.
        /// </summary>
        private bool _IsInFirstHalf;

        /// <summary>
        /// Resolves the source ItemsControl, records the starting positions and the pressed item,
        /// and subscribes the move handler that may start the drag.
        /// </summary>
        private void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _SourceItemsControl = sender as ItemsControl;

            if (_SourceItemsControl == null)
            {
                var senderObject = sender as DependencyObject;
                if (senderObject == null)
                {
                    return;
                }

                // Reads the CustomDragSourceElement value set on the sender itself; the nearest
                // ItemsControl ancestor becomes the source only when that value is the sender.
                var sourceElement = GetCustomDragSourceElement(senderObject);
                if (sourceElement != null && sender == sourceElement)
                {
                    _SourceItemsControl = sourceElement.FindParent<ItemsControl>();
                }

                if (_SourceItemsControl == null)
                {
                    return;
                }
            }

            // FindVisualChild searches below the source for a ScrollViewer; its offsets now become
            // the baseline for the preview's scroll correction.
            var scrollViewer = _SourceItemsControl.FindVisualChild<ScrollViewer>();

            if (scrollViewer == null)
            {
                _InitialScrollViewerOffset = null;
            } 
            else
            {
                _InitialScrollViewerOffset = new Point(scrollViewer.HorizontalOffset, scrollViewer.VerticalOffset);
            }

            // Added here and removed on release, on a release noticed during a move, after the
            // drag ends and after a drop.
            _SourceItemsControl.PreviewMouseMove += Instance.DragSource_PreviewMouseMove;
                    
            var visual = e.OriginalSource as Visual;
            
            if (visual == null)
            {
                return;
            }

            // Positions are taken against the top window because the preview and the window-level
            // drag handlers use its coordinates.
            _TopWindow = Window.GetWindow(_SourceItemsControl);
            _InitialMousePosition = e.GetPosition(_TopWindow);
            // ContainerFromElement walks up from the clicked visual to its item container; a press
            // on empty space gives null, and then _DraggedData is not assigned here.
            _SourceItemContainer = _SourceItemsControl.ContainerFromElement(visual) as FrameworkElement;
            
            if (_SourceItemContainer != null)
            {
                _DraggedData = _SourceItemContainer.DataContext;
            }
        }

        /// <summary>
        /// Starts the drag once the pointer has moved far enough with the button held, then blocks
        /// in DoDragDrop until the drop or cancel and restores the window afterwards.
        /// </summary>
        private void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_DraggedData == null)
            {
                return;
            }

            // A release missed by the button-up handler is caught here; state is cleared and the
            // move handler unhooked, so no drag starts.
            if (e.LeftButton == MouseButtonState.Released)
            {
                _DraggedData = null;

                if (_SourceItemsControl != null)
                {
                    _SourceItemsControl.PreviewMouseMove -= Instance.DragSource_PreviewMouseMove;
                }

                _SourceItemsControl = null;
                return;
            }

            // Threshold check in Utilities; below it, small jitter during a click does not start a
            // drag.
            if (!Utilities.IsMovementBigEnough(_InitialMousePosition, e.GetPosition(_TopWindow)))
            {
                return;
            }

            // Read from the sender, which for this handler is the source ItemsControl; a false
            // CanDrag cancels only this move, and it is asked again on later moves.
            var dragSourceHandler = GetDragSourceHandler(sender as DependencyObject);

            if (dragSourceHandler != null && !dragSourceHandler.CanDrag(_DraggedData))
            { 
                return; 
            } 

            // Example: a press at (100,50) in window coordinates on an item whose top-left is at
            // (80,40) gives an offset of (20,10).
            _InitialMouseOffset = _InitialMousePosition - _SourceItemContainer.TranslatePoint(new Point(), _TopWindow);
            // Only Move is offered, so drop targets can move the item but never copy it.
            var data = new DataObject(_Format.Name, _DraggedData);

            // The window's AllowDrop is saved and forced on so its drag handlers receive events
            // everywhere, letting the preview follow the cursor outside drop targets; it is
            // restored after the drag.
            var dropEnabled = _TopWindow.AllowDrop;
            _TopWindow.AllowDrop = true;
            _TopWindow.DragEnter += Instance.TopWindow_DragEnter;
            _TopWindow.DragOver += Instance.TopWindow_DragOver;
            _TopWindow.DragLeave += Instance.TopWindow_DragLeave;

            try
            {
                // DoDragDrop does not return until the drop completes or is cancelled; all the
                // drop handlers run inside this call.
                System.Windows.DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Move);
            }
            catch (COMException error)
            {
                // COM errors from the drag loop are only logged; other exceptions are also passed
                // to a registered IErrorHandler without awaiting it.
                Logger.Default().Error($"[{nameof(DragDropHelper)}.{nameof(DragSource_PreviewMouseMove)}] COM Exception.", error);
            }
            catch (Exception error)
            {
                Logger.Default().Error($"[{nameof(DragDropHelper)}.{nameof(DragSource_PreviewMouseMove)}] An error occurred.", error);
                if (SimpleIoc.Default.IsRegistered<IErrorHandler>())
                {
                    SimpleIoc.Default.GetInstance<IErrorHandler>().HandleErrorAsync(error).FireAndForgetSafeAsync();
                }
            }

            // This cleanup runs whether or not DoDragDrop threw, since both catch blocks fall
            // through to it.
            RemoveDraggedAdorner();
            _TopWindow.AllowDrop = dropEnabled;
            _TopWindow.DragEnter -= Instance.TopWindow_DragEnter;
            _TopWindow.DragOver -= Instance.TopWindow_DragOver;
            _TopWindow.DragLeave -= Instance.TopWindow_DragLeave;
            _DraggedData = null;

            if (_SourceItemsControl != null)
            {
                _SourceItemsControl.PreviewMouseMove -= Instance.DragSource_PreviewMouseMove;
            }
        }

        /// <summary>
        /// A release before any drag started ends the pending press, so a plain click never begins
        /// a drag.
        /// </summary>
        private void DragSource_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_SourceItemsControl != null)
            {
                _SourceItemsControl.PreviewMouseMove -= Instance.DragSource_PreviewMouseMove;
            }
            _SourceItemsControl = null;
            _DraggedData = null;
        }

        #endregion drag

        #region drop

        /// <summary>
        /// Resolves the target ItemsControl the same way the press resolves the source, computes
        /// the insertion index, and creates the preview and the insertion marker.
        /// </summary>
        private void DropTarget_PreviewDragEnter(object sender, DragEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }
            _TargetItemsControl = sender as ItemsControl;

            if (_TargetItemsControl == null)
            {
                var senderObject = sender as DependencyObject;
                if (senderObject == null)
                {
                    return;
                }

                var targetElement = GetCustomDropTargetElement(senderObject);
                if (targetElement != null && sender == targetElement)
                {
                    _TargetItemsControl = targetElement.FindParent<ItemsControl>();
                }

                if (_TargetItemsControl == null)
                {
                    return;
                }
            }

            // Payloads not created by this helper are left unhandled so other drop logic can still
            // see them.
            if (!e.Data.GetDataPresent(_Format.Name))
            {
                return;
            }

            var draggedItem = e.Data.GetData(_Format.Name);
            
            // Sets _InsertionIndex, _TargetItemContainer and _IsInFirstHalf, or sets Effects to
            // None when the target refuses the item.
            DecideDropTarget(e);

            if (draggedItem != null)
            {
                ShowDraggedAdorner(e.GetPosition(_TopWindow));
                CreateInsertionAdorner();
            }

            // Marking the event handled makes the window-level handlers, which share these
            // arguments through the bubbling drag event, return early and keep the chosen Effects;
            // a refused drop falls through to them and they report None as well.
            if (e.Effects != DragDropEffects.None)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Recomputes the insertion point on every move; the marker is only refreshed here, not
        /// recreated, so it keeps the container chosen on enter while its half flag changes.
        /// </summary>
        private void DropTarget_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (e.Handled || _TargetItemsControl == null || !e.Data.GetDataPresent(_Format.Name))
            {
                return;
            }

            var draggedItem = e.Data.GetData(_Format.Name);

            DecideDropTarget(e);

            if (draggedItem != null)
            {
                ShowDraggedAdorner(e.GetPosition(_TopWindow));
                UpdateInsertionAdornerPosition();
            }

            if (e.Effects != DragDropEffects.None)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Applies the move through the handlers or the default path, then removes both adorners
        /// and clears the drag state; once the payload is present, the event is always marked
        /// handled.
        /// </summary>
        private void DropTarget_PreviewDrop(object sender, DragEventArgs e)
        {
            if (e.Handled || !e.Data.GetDataPresent(_Format.Name))
            {
                return;
            }

            var draggedItem = e.Data.GetData(_Format.Name);

            if (draggedItem != null)
            {
                // The source handler is read from the ItemsControl recorded at the press, the
                // target handler from the one resolved on drag enter.
                var sourceHandler = GetDragSourceHandler(_SourceItemsControl);
                var targetHandler = GetDropTargetHandler(_TargetItemsControl);

                // Both handlers must be set for the custom path; with only one of them, the
                // collections are changed directly.
                if (sourceHandler != null && targetHandler != null)
                {
                    DropTarget_PreviewDropCustomHandling(draggedItem, e, sourceHandler, targetHandler);
                } 
                else
                {
                    DropTarget_PreviewDropDefaultHandling(draggedItem, e);
                }
            }

            RemoveDraggedAdorner();
            RemoveInsertionAdorner();

            if (_SourceItemsControl != null)
            {
                _SourceItemsControl.PreviewMouseMove -= Instance.DragSource_PreviewMouseMove;
            }

            _DraggedData = null;
            _SourceItemsControl = null;
            _TargetItemsControl = null;
            e.Handled = true;
        }

        /// <summary>
        /// Removes the item from the source and inserts it into the target at _InsertionIndex
        /// through the Utilities collection helpers.
        /// </summary>
        private void DropTarget_PreviewDropDefaultHandling(object draggedItem, DragEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }

            var removeIndex = -1;

            // Removal happens only when Move is among the drop effects; the helper's result is the
            // old index, and -1 skips the index shift below.
            if ((e.Effects & DragDropEffects.Move) != 0)
            {
                removeIndex = Utilities.RemoveItemFromItemsControl(_SourceItemsControl, draggedItem);
            }

            // Removing an earlier item shifts later ones down. Example: in one list, moving index
            // 1 to insertion index 4 removes it first, so it must go in at 3 to land before the
            // same neighbour.
            if (removeIndex != -1 && _SourceItemsControl == _TargetItemsControl && removeIndex < _InsertionIndex)
            {
                _InsertionIndex--;
            }

            Utilities.InsertItemInItemsControl(_TargetItemsControl, draggedItem, _InsertionIndex);
        }
      
        /// <summary>
        /// Hands the move to the handlers after re-checking Move, CanDrag and CanDrop; the handler
        /// work runs on the thread pool and this method returns before it finishes.
        /// </summary>
        private void DropTarget_PreviewDropCustomHandling(object draggedItem, DragEventArgs e, IDragSourceHandler sourceHandler, IDropTargetHandler targetHandler)
        {
            if (e.Handled)
            {
                return;
            }

            if (((e.Effects & DragDropEffects.Move) == 0) || !sourceHandler.CanDrag(draggedItem) || !targetHandler.CanDrop(draggedItem))
            {
                return;
            }

            // The same handler object on both sides is treated as a reorder within one list, done
            // by a single OnMoveAsync call.
            if (sourceHandler == targetHandler)
            {
                int indexToBeRemoved = _SourceItemsControl.Items.IndexOf(draggedItem);

                if (indexToBeRemoved < _InsertionIndex)
                {
                    _InsertionIndex--;
                }

                // Example: the item at index 2 dropped at insertion index 3, just after itself,
                // becomes 2 after the shift and matches its old index, so nothing is moved.
                if (indexToBeRemoved == _InsertionIndex)
                {
                    return;
                }

                // A false result from OnMoveAsync becomes an exception, which
                // FireAndForgetSafeAsync receives together with the target handler's ErrorHandler.
                Task.Run(async () =>
                {
                    if (!await targetHandler.OnMoveAsync(draggedItem, indexToBeRemoved, _InsertionIndex).ConfigureAwait(true))
                    {
                        throw new Exception($"Failed to move item within the same control. RemoveIndex={indexToBeRemoved}, InsertionIndex={_InsertionIndex}");
                    }
                }).FireAndForgetSafeAsync(targetHandler.ErrorHandler);
            }
            else
            {
                // Across lists the item is removed from the source first and then added to the
                // target; if removal fails, the target is never asked to add it.
                var insertionIndex = _InsertionIndex;
                Task.Run(async () =>
                {
                    try
                    {
                        sourceHandler.DragEnter();
                        targetHandler.DropEnter();

                        if (!targetHandler.CanDrop(draggedItem) || !sourceHandler.CanDrag(draggedItem))
                        {
                            Logger.Default().Warn("Failed to drop item to drop target. CanDrop returned false");
                        }

                        if (!await sourceHandler.OnDropRemoveAsync(draggedItem).ConfigureAwait(true))
                        {
                            throw new Exception("Failed to remove dragged item from drop source!");
                        }

                        if (!await targetHandler.OnDropAsync(draggedItem, insertionIndex).ConfigureAwait(true))
                        {
                            throw new Exception("Failed to drop item to drop target.");
                        }
                    }
                    finally
                    {
                        // The exit calls sit in finally, so each enter call is matched by an exit
                        // even when a step fails or throws.
                        sourceHandler.DragExit();
                        targetHandler.DropExit();
                    }
                }).FireAndForgetSafeAsync(targetHandler.ErrorHandler);
            }
        }

        /// <summary>
        /// Only the insertion marker is removed on leave; the floating preview stays and is then
        /// moved by the window-level handlers.
        /// </summary>
        private void DropTarget_PreviewDragLeave(object sender, DragEventArgs e)
        {
            if (e.Handled || !e.Data.GetDataPresent(_Format.Name))
            {
                return;
            }

            var dragged = e.Data.GetData(_Format.Name);

            if (dragged != null)
            {
                RemoveInsertionAdorner();
            }

            e.Handled = true;
        }

        /// <summary>
        /// Derives the insertion point from the pointer position over the target, or rejects the
        /// drop with Effects None.
        /// </summary>
        private void DecideDropTarget(DragEventArgs e)
        {
            if (e.Handled || !e.Data.GetDataPresent(_Format.Name))
            {
                return;
            }
         
            var draggedItem = e.Data.GetData(_Format.Name);
            // Starts as the item count, which is the index used when the pointer is past the last
            // item.
            var index = _TargetItemsControl.Items.Count;

            var dropOk = true;
            var dropTargetHandler = GetDropTargetHandler(_TargetItemsControl);

            if (dropTargetHandler != null && !dropTargetHandler.CanDrop(_DraggedData)) 
            { 
                dropOk = false;
            }

            // Refusal comes from the target handler's CanDrop or from the item type not fitting
            // the target's ItemsSource.
            if (!dropOk || !IsDropDataTypeAllowed(draggedItem))
            {
                // there's no data or the drop data type is wrong
                _TargetItemContainer = null;
                _InsertionIndex = -1;
                e.Effects = DragDropEffects.None;
                return;
            }

            // Orientation is taken from the first container, so the whole list is treated as
            // sharing it.
            if (index > 0)
            {
                // find the drop target
                _HasVerticalOrientation = Utilities.HasVerticalOrientation(_TargetItemsControl.ItemContainerGenerator.ContainerFromIndex(0) as FrameworkElement);
                // ContainerFromElement finds the container under the pointer; null means the
                // pointer is over empty space in the list.
                _TargetItemContainer = (_TargetItemsControl.ContainerFromElement((DependencyObject)e.OriginalSource)) as FrameworkElement;
                if (_TargetItemContainer != null)
                {
                    Point p = e.GetPosition(_TargetItemContainer);
                    _IsInFirstHalf = Utilities.IsInFirstHalf(_TargetItemContainer, p, _HasVerticalOrientation);
                    // Example: with five items and the pointer in the second half of the item at
                    // index 2, the index becomes 3; in its first half it stays 2.
                    _InsertionIndex = _TargetItemsControl.ItemContainerGenerator.IndexFromContainer(_TargetItemContainer);
                    if (!_IsInFirstHalf)
                    {
                        _InsertionIndex++;
                    }
                }
                else
                {
                    // we are not over an item, so it must be below the last one
                    _TargetItemContainer = _TargetItemsControl.ItemContainerGenerator.ContainerFromIndex(index - 1) as FrameworkElement;
                    // Outside any item, the marker is drawn after the last container and the item
                    // is appended, for example at index 5 in a list of five.
                    _IsInFirstHalf = false;
                    _InsertionIndex = index;
                }
            } 
            else
            {
                // An empty list takes the item at index 0 and has no container to draw a marker
                // on.
                _TargetItemContainer = null;
                _InsertionIndex = 0;
            }
        }

        /// <summary>
        /// Checks the dragged item's runtime type against the element type of the target's
        /// ItemsSource.
        /// </summary>
        private bool IsDropDataTypeAllowed(object draggedItem)
        {
            bool isDropDataTypeAllowed;
            IEnumerable targetItemsSource = _TargetItemsControl.ItemsSource;

            if (draggedItem != null)
            {
                if (targetItemsSource != null)
                {
                    Type draggedType = draggedItem.GetType();
                    Type targetType = targetItemsSource.GetType();

                    // Looks up the generic IList interface by name on the collection's type.
                    // Example: an ObservableCollection<string> yields string, so a string is
                    // accepted and items of other types are not.
                    var iListGenericType = targetType.GetInterface("IList`1");

                    if (iListGenericType != null)
                    {
                        Type[] typeArguments = iListGenericType.GetGenericArguments();
                        isDropDataTypeAllowed = typeArguments[0].IsAssignableFrom(draggedType);
                    } 
                    else if (typeof(IList).IsAssignableFrom(targetType))
                    {
                        // A non-generic IList accepts any item.
                        isDropDataTypeAllowed = true;
                    } 
                    else
                    {
                        // An ItemsSource that implements neither interface refuses every item.
                        isDropDataTypeAllowed = false;
                    }
                }
                else
                {
                    // Without an ItemsSource, any non-null item is accepted.
                    isDropDataTypeAllowed = true;
                }
            }
            else
            {
                isDropDataTypeAllowed = false;
            }

            return isDropDataTypeAllowed;
        }

        #endregion drop

        #region drag adorner (top window)

        /// <summary>
        /// Runs when the pointer is over no accepting target: it keeps the preview under the cursor
        /// and reports that no drop is allowed there.
        /// </summary>
        private void TopWindow_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }

            ShowDraggedAdorner(e.GetPosition(_TopWindow));
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void TopWindow_DragOver(object sender, DragEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }

            ShowDraggedAdorner(e.GetPosition(_TopWindow));
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Leaving the window removes the preview; ShowDraggedAdorner builds a new one if the
        /// pointer comes back.
        /// </summary>
        private void TopWindow_DragLeave(object sender, DragEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }

            RemoveDraggedAdorner();
            e.Handled = true;
        }

        #endregion drag adorner (top window)

        #region adorner

        /// <summary>
        /// Creates the preview on first call, then places it from the current pointer position.
        /// </summary>
        private void ShowDraggedAdorner(Point currentPosition)
        {
            if (_DraggedAdorner == null)
            {
                // The preview lives on the source control's adorner layer and uses the
                // DragDropTemplate set on the source.
                var adornerLayer = AdornerLayer.GetAdornerLayer(_SourceItemsControl);
                _DraggedAdorner = new DraggedAdorner(_DraggedData, GetDragDropTemplate(_SourceItemsControl), _SourceItemContainer, adornerLayer);
            }

            var offsetX = 0.0;
            var offsetY = 0.0;

            // The scroll correction applies only if the source had a ScrollViewer at the press.
            if (_InitialScrollViewerOffset.HasValue && _SourceItemsControl != null)
            {
                ScrollViewer scrollViewer = _SourceItemsControl.FindVisualChild<ScrollViewer>();
                if (scrollViewer != null && !double.IsNaN(_InitialScrollViewerOffset.Value.X))
                {
                    offsetX = (_InitialScrollViewerOffset.Value.X - scrollViewer.HorizontalOffset);
                    offsetY = (_InitialScrollViewerOffset.Value.Y - scrollViewer.VerticalOffset);
                }
            }

            // Example: press at (100,50), offset (20,10), pointer now at (130,70), vertical scroll
            // moved from 0 to 15: X is 130-100+20-0 = 50 and Y is 70-50+10-(-15) = 45.
            _DraggedAdorner.SetPosition(currentPosition.X - _InitialMousePosition.X + _InitialMouseOffset.X - offsetX,
                                        currentPosition.Y - _InitialMousePosition.Y + _InitialMouseOffset.Y - offsetY);
        }

        /// <summary>
        /// Detaches the preview and clears the field, so the next ShowDraggedAdorner builds a fresh
        /// one.
        /// </summary>
        private void RemoveDraggedAdorner()
        {
            if (_DraggedAdorner != null)
            {
                _DraggedAdorner.Detach();
                _DraggedAdorner = null;
            }
        }

        /// <summary>
        /// Draws the marker on the target container's adorner layer; with no container, as for an
        /// empty list, no marker is created.
        /// </summary>
        private void CreateInsertionAdorner()
        {
            if (_TargetItemContainer != null)
            {
                var adornerLayer = AdornerLayer.GetAdornerLayer(_TargetItemContainer);
                _InsertionAdorner = new InsertionAdorner(_HasVerticalOrientation, _IsInFirstHalf, _TargetItemContainer, adornerLayer);
            }
        }

        /// <summary>
        /// Only the side of the container changes here; the marker redraws after InvalidateVisual.
        /// </summary>
        private void UpdateInsertionAdornerPosition()
        {
            if (_InsertionAdorner != null)
            {
                _InsertionAdorner.IsInFirstHalf = _IsInFirstHalf;
                _InsertionAdorner.InvalidateVisual();
            }
        } 
        
        /// <summary>
        /// Detaches the marker and clears the field; a later drag enter creates a new one.
        /// </summary>
        private void RemoveInsertionAdorner()
        {
            if (_InsertionAdorner != null)
            {
                _InsertionAdorner.Detach();
                _InsertionAdorner = null;
            }
        }

        #endregion adorner

        #endregion methods
    }
}
