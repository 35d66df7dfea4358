using System;
using System.Linq;
using System.Reflection;
using OxyPlot;

namespace Visualization.App.ViewModel.SubContent.TrendSystem.OxyPlot
{
    /// <summary>
    /// Implements a PlotModel that resolves a race condition issue in the OxyPlot library. <br />
    /// The race condition is caused by setting up the plot model before the plot view is loaded. <br />
    /// By default (and on a first setup of the plot view with the plot model) the OxyPlot lib does not setup all
    /// the trend lines, as it uses the mouse coordinates to update the tracker state. <br />
    /// The race condition, besides being always present when setting the plot model before the plot view exists,
    /// is present also when switching between two plot model instances.
    /// </summary>
    public class ViewResolvingPlotModel : PlotModel, IPlotModel
    {
        /// <summary>
        /// Gets PlotModel's private explicit AttachPlotView by reflection. It is null if no
        /// matching method exists, and the calls below then throw.
        /// </summary>
        private static readonly Type BASE_TYPE = typeof(ViewResolvingPlotModel).BaseType;
        private static readonly MethodInfo BASE_ATTACH_METHOD = BASE_TYPE.GetMethods(BindingFlags.NonPublic |
                                                                                     BindingFlags.Instance |
                                                                                     BindingFlags.DeclaredOnly)
                                                                         .Where(methodInfo => methodInfo.IsFinal &&
                                                                                              methodInfo.IsPrivate)
                                                                         .FirstOrDefault(methodInfo => methodInfo.Name
                                                                                                                 .EndsWith(nameof(IPlotModel.AttachPlotView),
                                                                                                                           StringComparison.Ordinal));

        /// <summary>
        /// Re-implements the interface method, so OxyPlot's calls come here first.
        /// </summary>
        void IPlotModel.AttachPlotView(IPlotView plotView)
        {
            var previousView = PlotView;

            // Moving to a different view detaches first by passing null, then attaches, so the
            // base class sets up the new view from the start.
            if (plotView is not null &&
                previousView is not null &&
                !previousView.Equals(plotView))
            {
                BASE_ATTACH_METHOD.Invoke(this, new object[] { null });
                BASE_ATTACH_METHOD.Invoke(this, new object[] { plotView });
                return;
            }

            BASE_ATTACH_METHOD.Invoke(this, new object[] { plotView });
        }
    }
}
