// Plain stand-in for the OxyPlot SkiaSharp WPF plot view: it attaches and updates the plot model and takes the
// controller's input; nothing is drawn.
using System.Windows;
using System.Windows.Controls;
using OxyPlot;

namespace OxyPlot.SkiaSharp.Wpf
{
    public class PlotView : Control, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView),
            new FrameworkPropertyMetadata(null, (d, e) => ((PlotView)d).OnModelChanged((PlotModel)e.OldValue, (PlotModel)e.NewValue)));

        public static readonly DependencyProperty ControllerProperty = DependencyProperty.Register(nameof(Controller), typeof(IPlotController), typeof(PlotView));

        private readonly PlotController _DefaultController = new PlotController();

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public IPlotController Controller
        {
            get => (IPlotController)GetValue(ControllerProperty);
            set => SetValue(ControllerProperty, value);
        }

        public PlotModel ActualModel => Model;

        Model IView.ActualModel => Model;

        public IPlotController ActualController => Controller ?? _DefaultController;

        IController IView.ActualController => ActualController;

        public OxyRect ClientArea => new OxyRect(0, 0, ActualWidth, ActualHeight);

        public void InvalidatePlot(bool updateData = true)
        {
            ((IPlotModel)Model)?.Update(updateData);
            InvalidateVisual();
        }

        /// <summary>
        /// HideTracker, HideZoomRectangle, ShowTracker, ShowZoomRectangle and SetCursorType do
        /// nothing in this stub, whereas OxyPlot's own view shows and hides the tracker and the
        /// zoom rectangle and sets the cursor.
        /// </summary>
        public void HideTracker()
        {
        }

        public void HideZoomRectangle()
        {
        }

        public void SetClipboardText(string text)
        {
            Clipboard.SetText(text);
        }

        public void SetCursorType(CursorType cursorType)
        {
        }

        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
        }

        public void ShowZoomRectangle(OxyRect rectangle)
        {
        }

        private void OnModelChanged(PlotModel oldModel, PlotModel newModel)
        {
            ((IPlotModel)oldModel)?.AttachPlotView(null);
            ((IPlotModel)newModel)?.AttachPlotView(this);
            InvalidatePlot();
        }
    }
}
