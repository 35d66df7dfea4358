/*
 * Hover tracker of the trend chart. Where no series point is near the pointer it hides the tracker
 * but reports an empty hit result (no position) instead of nothing, so listeners of the model's
 * TrackerChanged event keep their tracker state until the pointer leaves the chart.
 */
using OxyPlot;

namespace Visualization.App.View.SubContent.TrendSystem.Tracker
{
    internal class EmptyHitResultTracker : TrackerManipulator
    {
        public EmptyHitResultTracker(IPlotView plotView)
            : base(plotView)
        {
        }

        public override void Delta(OxyMouseEventArgs e)
        {
            e.Handled = true;

            PlotModel model = PlotView.ActualModel;
            if (model == null)
            {
                return;
            }

            TrackerHitResult result = null;
            if (model.PlotArea.Contains(e.Position.X, e.Position.Y))
            {
                var series = model.GetSeriesFromPoint(e.Position, FiresDistance);
                result = TrackerHelper.GetNearestHit(series, e.Position, Snap, PointsOnly, FiresDistance, CheckDistanceBetweenPoints);
            }

            if (result == null)
            {
                PlotView.HideTracker();
                model.RaiseTrackerChanged(new TrackerHitResult());
                return;
            }

            result.PlotModel = model;
            PlotView.ShowTracker(result);
            model.RaiseTrackerChanged(result);
        }
    }
}
