/*
 * Extends the OxyPlot WPF plot view in three ways. Its input bindings can be switched on and off.
 * An IsUserInteracting flag stays true while the user zooms, pans or drags, and falls back to
 * false one second after the last such input. The first axis may zoom only while the pointer is
 * over the strip left of the plot area. The Model property is mirrored into a private dependency
 * property, so each model change moves the MouseMove handler to the new model, whose moves pass
 * through a sampled Rx pipeline back to the dispatcher. Loaded sets everything up; Unloaded,
 * Dispose and turning interaction off tear down the timer and pipeline, which
 * EnsureTimerAndSubjects can rebuild.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

using Common.Util;

using Logging;

using OxyPlot;
using OxyPlot.SkiaSharp.Wpf;

using Visualization.App.View.SubContent.TrendSystem.Tracker;

namespace Visualization.App.View.Controls {
  // Imported here, inside the namespace, so its Latest() is found before the one of System.Reactive.Linq.
  using Visualization.App.ViewModel.SubContent.TrendSystem.OxyPlot;

  internal sealed class CustomPlotView : PlotView, IDisposable {
    /// <summary>
    /// Quiet time after the last wrapped command, or after a drag ends, before IsUserInteracting
    /// drops back to false.
    /// </summary>
    private const int IS_USER_INTERACTING_RESET_TIMEOUT_MS = 1000;
    /// <summary>
    /// Sampling period of the mouse-move pipeline: each 250 ms window passes on only its last move,
    /// if it has one.
    /// </summary>
    private const int MOUSE_MOVE_THROTTLE_MS = 250;
    /// <summary>
    /// Range the first axis is given by Shift+Y, just before that axis is reset.
    /// </summary>
    private const double Y_AXIS_DEFAULT_LOW = -10;
    private const double Y_AXIS_DEFAULT_HIGH = 110;
    private const bool DEFAULT_VALUE_IS_USER_INTERACTION_ENABLED = true;

    /// <summary>
    /// Created lazily by EnsureTimerAndSubjects on the current dispatcher; null while interaction
    /// is off or after cleanup, so every use of it is null-conditional.
    /// </summary>
    private DispatcherTimer _IsUserInteractingResetTimer;
    /// <summary>
    /// Registered with RegisterAttached but read and written through the instance property below;
    /// default false, set true by UserInteractionCommandExecuted and back to false by the reset
    /// timer.
    /// </summary>
    public static readonly DependencyProperty IsUserInteractingProperty =
        DependencyProperty.RegisterAttached(
            nameof(IsUserInteracting),
            typeof(bool),
            typeof(CustomPlotView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.None)
        );
    public bool IsUserInteracting {
      get {
        return (bool)GetValue(IsUserInteractingProperty);
      }

      set {
        SetValue(IsUserInteractingProperty, value);
      }
    }

    /// <summary>
    /// Defaults to true; changing it rebinds every input on the controller and creates or removes
    /// the timer and the mouse-move pipeline.
    /// </summary>
    public static readonly DependencyProperty IsUserInteractionEnabledProperty =
        DependencyProperty.Register(
            nameof(IsUserInteractionEnabled),
            typeof(bool),
            typeof(CustomPlotView),
            new FrameworkPropertyMetadata(DEFAULT_VALUE_IS_USER_INTERACTION_ENABLED) {
              PropertyChangedCallback = OnIsUserInteractionEnabledPropertyChanged
            }
        );
    public bool IsUserInteractionEnabled {
      get {
        return (bool)GetValue(IsUserInteractionEnabledProperty);
      }

      set {
        SetValue(IsUserInteractionEnabledProperty, value);
      }
    }

    private static void OnIsUserInteractionEnabledPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
      if (e.OldValue.Equals(e.NewValue)) {
        return;
      }
      if (e.NewValue is not bool newValue) {
        return;
      }
      if (d is not CustomPlotView c) {
        return;
      }
      // ActualController can still be null here before the view has a controller; OnLoaded applies
      // the bindings in that case.
      IPlotController controller = c.ActualController;
      if (controller is not null) {
        c.CustomizeInputBindings(controller, newValue);
      }
      if (newValue) {
        c.EnsureTimerAndSubjects();
      } else {
        c.CleanupTimerAndSubjects();
      }
    }

    /// <summary>
    /// Private mirror of Model, bound one-way in OnLoaded, so every model swap reaches
    /// CurrentPlotModelChanged.
    /// </summary>
    private static readonly DependencyProperty CurrentPlotModelProperty =
        DependencyProperty.Register(
            nameof(CurrentPlotModel),
            typeof(PlotModel),
            typeof(CustomPlotView),
            new PropertyMetadata(
              defaultValue: null,
              new PropertyChangedCallback(CurrentPlotModelChanged)
            )
        );
    private PlotModel CurrentPlotModel {
      get {
        return (PlotModel)GetValue(CurrentPlotModelProperty);
      }

      set {
        SetValue(CurrentPlotModelProperty, value);
      }
    }
    private static void CurrentPlotModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
      if (d is not CustomPlotView c) {
        return;
      }
      // Unhooks the old model before hooking the new one, so mouse moves come only from the model
      // currently shown; either side may be null.
      c.SubscribeToPlotModelEvents(e.OldValue as PlotModel, false);
      c.SubscribeToPlotModelEvents(e.NewValue as PlotModel, true);

      // A null model leaves nothing to track, so the pipeline and timer go; a new model restores
      // them only when interaction is enabled.
      if (e.NewValue is null) {
        c.CleanupTimerAndSubjects();
      } else if (c.IsUserInteractionEnabled) {
        c.EnsureTimerAndSubjects();
      }
    }

    public CustomPlotView() {
      Loaded += OnLoaded;

      Unloaded += (object sender, RoutedEventArgs args) => {
        // Clearing the binding reverts CurrentPlotModel to null, which runs
        // CurrentPlotModelChanged and detaches the old model; all input bindings are then removed,
        // so the controller ignores input while unloaded.
        BindingOperations.ClearBinding(this, CurrentPlotModelProperty);
        CleanupTimerAndSubjects();
        SubscribeToPlotModelEvents(CurrentPlotModel, false);
        CustomizeInputBindings(ActualController, false);
      };

    }

    /// <summary>
    /// The binding is made here rather than in the constructor so that each load after an Unloaded
    /// re-creates it; setting it fires CurrentPlotModelChanged when Model is already set.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs args) {
      var b = new Binding() {
        Source = this,
        Mode = BindingMode.OneWay,
        Path = new(nameof(Model))
      };
      SetBinding(CurrentPlotModelProperty, b);

      // EnsureTimerAndSubjects skips whatever already exists, so calling it after the binding
      // callback builds nothing twice.
      bool enableUserInteraction = IsUserInteractionEnabled;
      if (enableUserInteraction) {
        EnsureTimerAndSubjects();
      }
      CustomizeInputBindings(ActualController, enableUserInteraction);
    }

    private IDisposable _MouseMoveSubscription;
    /// <summary>
    /// Always removes the handler first, so repeated subscribe calls never attach OnMouseMove
    /// twice; a null model is ignored.
    /// </summary>
    private void SubscribeToPlotModelEvents(PlotModel model, bool doSubscribe) {
      if (model is null) {
        return;
      }
      model.MouseMove -= OnMouseMove;
      if (doSubscribe) {
        model.MouseMove += OnMouseMove;
      }
    }

    /// <summary>
    /// With interaction off the subject is null and the move is simply dropped.
    /// </summary>
    private void OnMouseMove(object sender, OxyMouseEventArgs e) {
      _MouseMoveSubject?.OnNext(e);
    }

    /// <summary>
    /// Runs on the dispatcher through the pipeline; a null argument is the value OnErrorResumeNext
    /// inserts after an error, and is ignored.
    /// </summary>
    private void OnMouseMoved(OxyMouseEventArgs e) {
      if (e is null) {
        return;
      }
      PlotModel model = CurrentPlotModel;
      if (model is null) {
        return;
      }
      // A model without axes has nothing to toggle.
      if ((model.Axes.Count - 1) < 0) {
        return;
      }
      OxyRect fullrect = model.PlotAndAxisArea;
      OxyRect plotrect = model.PlotArea;
      // The strip starts at the left edge of the whole area, is as wide as the part not taken by
      // the plot area, and spans the full height. Example: an 800-wide area with a 700-wide plot
      // area gives a 100-wide strip at the left.
      var legendRect = new OxyRect(fullrect.Left, fullrect.Top, fullrect.Width - plotrect.Width, fullrect.Height);
      // Inside the strip the first axis may zoom; anywhere else its zoom is switched off, so wheel
      // zoom there does not change that axis.
      if (legendRect.Contains(e.Position)) {
        if (!model.Axes[0].IsZoomEnabled) {
          model.Axes[0].IsZoomEnabled = true;
        }
      } else {
        if (model.Axes[0].IsZoomEnabled) {
          model.Axes[0].IsZoomEnabled = false;
        }
      }
    }

    private Subject<OxyMouseEventArgs> _MouseMoveSubject;

    /// <summary>
    /// Each part is built only when its field is null, so this can be called from Loaded, model
    /// changes and property changes in any order.
    /// </summary>
    private void EnsureTimerAndSubjects() {
      if (_IsUserInteractingResetTimer is null) {
        _IsUserInteractingResetTimer = new DispatcherTimer(DispatcherPriority.Input) {
          IsEnabled = false,
          Interval = TimeSpan.FromMilliseconds(IS_USER_INTERACTING_RESET_TIMEOUT_MS)
        };
        _IsUserInteractingResetTimer.Tick += IsUserInteractingResetTimerOnElapsed;
      }

      if (_MouseMoveSubject is null) {
        _MouseMoveSubject = new();
        // Moves are sampled every 250 ms and consecutive identical events dropped; after an error
        // the stream ends with a single null instead of faulting, and results arrive on the
        // dispatcher of the thread that built the pipeline, where model and axes are touched.
        var obs = _MouseMoveSubject
                        .Sample(TimeSpan.FromMilliseconds(MOUSE_MOVE_THROTTLE_MS))
                        .DistinctUntilChanged()
                        .Latest()
                        .SubscribeOn(TaskPoolScheduler.Default)
                        .OnErrorResumeNext(Observable.Return<OxyMouseEventArgs>(null))
                        .ObserveOn(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
        // Errors that still reach the subscriber are only logged; the subscription is kept so
        // cleanup can dispose it.
        _MouseMoveSubscription = obs.Subscribe(OnMouseMoved, ex => Logger.Default().Error("_MouseMoveSubject", ex));
      }
    }

    /// <summary>
    /// Can run repeatedly: the timer field is cleared before the timer is detached and stopped, the
    /// subscription is disposed before its subject, and both Rx fields go back to null so
    /// EnsureTimerAndSubjects can rebuild them.
    /// </summary>
    private void CleanupTimerAndSubjects() {
      DispatcherTimer timer = _IsUserInteractingResetTimer;
      _IsUserInteractingResetTimer = null;
      if (timer is not null) {
        timer.Tick -= IsUserInteractingResetTimerOnElapsed;
        timer.IsEnabled = false;
      }
      _MouseMoveSubscription.SafeDispose("CleanupTimerAndSubjects");
      _MouseMoveSubscription = null;
      _MouseMoveSubject.SafeDispose("CleanupTimerAndSubjects");
      _MouseMoveSubject = null;
    }

    /// <summary>
    /// Removes every binding first, so a call with enable false leaves the controller with no input
    /// at all, hover tracker included, and a repeat call with true never stacks duplicates.
    /// </summary>
    private void CustomizeInputBindings(IPlotController controller, bool enable) {
      if (controller is null) {
        return;
      }
      controller.UnbindAll();
      if (!enable) {
        return;
      }
      controller.BindMouseWheel(                                                    //zoom in
                  new PlotCommandWrapper<OxyMouseWheelEventArgs>(PlotCommands.ZoomWheel, UserInteractionCommandExecuted)
                  );

      controller.BindMouseWheel(OxyModifierKeys.Shift,                              //zoom in fine
                  new PlotCommandWrapper<OxyMouseWheelEventArgs>(PlotCommands.ZoomWheelFine, UserInteractionCommandExecuted)
                  );

      // Drag commands use the mouse wrapper, which also reports the start and end of the drag so
      // the reset timer is held while the button is down.
      controller.BindMouseDown(OxyMouseButton.Left,                                 //Move
                  new MousePlotCommandWrapper<OxyMouseDownEventArgs>(PlotCommands.PanAt, UserInteractionCommandExecuted, MouseManipulationCallback)
                  );

      controller.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Shift,          //Zoom in
                  new MousePlotCommandWrapper<OxyMouseDownEventArgs>(PlotCommands.ZoomRectangle, UserInteractionCommandExecuted, MouseManipulationCallback)
                  );

      controller.BindKeyDown(OxyKey.Up,                                             //Up
                  new PlotCommandWrapper<OxyKeyEventArgs>(PlotCommands.PanUp, UserInteractionCommandExecuted)
                  );

      controller.BindKeyDown(OxyKey.Up, OxyModifierKeys.Shift,                      //Up fine
                  new PlotCommandWrapper<OxyKeyEventArgs>(PlotCommands.PanUpFine, UserInteractionCommandExecuted)
                  );

      controller.BindKeyDown(OxyKey.Down,                                           //Down
                  new PlotCommandWrapper<OxyKeyEventArgs>(PlotCommands.PanDown, UserInteractionCommandExecuted)
                  );

      controller.BindKeyDown(OxyKey.Down, OxyModifierKeys.Shift,                    //Down fine
                  new PlotCommandWrapper<OxyKeyEventArgs>(PlotCommands.PanDownFine, UserInteractionCommandExecuted)
                  );

      controller.BindKeyDown(OxyKey.Right,                                          //Left
                  new PlotCommandWrapper<OxyKeyEventArgs>(PlotCommands.PanLeft, UserInteractionCommandExecuted)
                  );

      controller.BindKeyDown(OxyKey.Right, OxyModifierKeys.Shift,                   //Left fine
                  new PlotCommandWrapper<OxyKeyEventArgs>(PlotCommands.PanLeftFine, UserInteractionCommandExecuted)
                  );

      controller.BindKeyDown(OxyKey.Left,                                           //Right
                  new PlotCommandWrapper<OxyKeyEventArgs>(PlotCommands.PanRight, UserInteractionCommandExecuted)
                  );

      controller.BindKeyDown(OxyKey.Left, OxyModifierKeys.Shift,                    //Right fine
                  new PlotCommandWrapper<OxyKeyEventArgs>(PlotCommands.PanRightFine, UserInteractionCommandExecuted)
                  );

      controller.BindKeyDown(OxyKey.Add,                                            //zoom in
                  new PlotCommandWrapper<OxyKeyEventArgs>(PlotCommands.ZoomIn, UserInteractionCommandExecuted)
                  );

      controller.BindKeyDown(OxyKey.Add, OxyModifierKeys.Shift,                     //zoom in
                  new PlotCommandWrapper<OxyKeyEventArgs>(PlotCommands.ZoomInFine, UserInteractionCommandExecuted)
                  );

      controller.BindKeyDown(OxyKey.Subtract,                                       //zoom out
                  new PlotCommandWrapper<OxyKeyEventArgs>(PlotCommands.ZoomOut, UserInteractionCommandExecuted)
                  );

      controller.BindKeyDown(OxyKey.Subtract, OxyModifierKeys.Shift,                //zoom out
                  new PlotCommandWrapper<OxyKeyEventArgs>(PlotCommands.ZoomOutFine, UserInteractionCommandExecuted)
                  );

      // Not wrapped, so resetting the axis does not raise IsUserInteracting.
      controller.BindKeyDown(OxyKey.Y, OxyModifierKeys.Shift,
              new DelegatePlotCommand<OxyKeyEventArgs>(new Action<IPlotView, IController, OxyKeyEventArgs>(OnResetAxisDelegate)));

      SetupThrottledTracker(controller);
    }

    /// <summary>
    /// On each mouse enter a new EmptyHitResultTracker is added as a hover manipulator, snapping to
    /// points and free to move between series.
    /// </summary>
    private static void SetupThrottledTracker(IPlotController controller) {
      IViewCommand<OxyMouseEventArgs> command = new DelegatePlotCommand<OxyMouseEventArgs>(
        (IPlotView view, IController commandPlotController, OxyMouseEventArgs args) => {
          var tracker = new EmptyHitResultTracker(view) {
            LockToInitialSeries = false,
            Snap = true,
            PointsOnly = false
          };
          commandPlotController.AddHoverManipulator(view, tracker, args);
        }
      );

      controller.BindMouseEnter(command);
    }

    /// <summary>
    /// Called by the controller on Shift+Y; returns early when the view has no model.
    /// </summary>
    private static void OnResetAxisDelegate(IPlotView plotView, IController plotController, OxyKeyEventArgs eventArgs) {
      PlotModel model = plotView?.ActualModel;
      if (model is null) {
        return;
      }
      if (eventArgs.Key == OxyKey.Y && model.Axes.Count > 0) {
        // The lock holds the axis change and redraw request together against other code locking
        // the same SyncRoot; InvalidatePlot(false) redraws without updating series data.
        lock (model.SyncRoot) {
          model.Axes[0].Minimum = Y_AXIS_DEFAULT_LOW;
          model.Axes[0].Maximum = Y_AXIS_DEFAULT_HIGH;
          // Reset drops any zoom or pan, so the axis shows the fixed range set just above.
          model.Axes[0].Reset();
          model.InvalidatePlot(false);
        }
      } else if (eventArgs.Key == OxyKey.X && model.Axes.Count > 1) {
        lock (model.SyncRoot) {
          model.Axes[1].Reset();
          model.InvalidatePlot(false);
        }
      }
    }

    /// <summary>
    /// Synchronized locks on this instance. During a drag the flag is left to the manipulator
    /// callback; otherwise the flag is raised and the timer restarted by Stop and Start, so it
    /// fires one second after the latest command. Example: wheel steps at 0, 400 and 900 ms clear
    /// the flag at about 1900 ms.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    private void UserInteractionCommandExecuted() {
      if (_IsMouseDown) {
        // Remember: only the timer restarts this property -- we don't want a stack of callbacks completing.
        return;
      }
      if (!IsUserInteracting) {
        IsUserInteracting = true;
      }
      _IsUserInteractingResetTimer?.Stop();
      _IsUserInteractingResetTimer?.Start();
    }

    /// <summary>
    /// True between a CustomMouseManipulator's Started and Completed; read and written only under
    /// the Synchronized locks.
    /// </summary>
    private bool _IsMouseDown;

    /// <summary>
    /// false from Started marks the drag and stops the timer so the flag stays true throughout;
    /// true from Completed clears the mark and starts the one-second countdown.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    private void MouseManipulationCallback(bool completed) {
      if (completed) {
        _IsMouseDown = false;
        _IsUserInteractingResetTimer?.Start();
      } else {
        _IsMouseDown = true;
        _IsUserInteractingResetTimer?.Stop();
      }
    }

    /// <summary>
    /// Clears the flag and stops the timer, so one Tick ends each interaction until the next
    /// command starts the timer again.
    /// </summary>
    private void IsUserInteractingResetTimerOnElapsed(object sender, EventArgs eventArgs) {
      if (IsUserInteracting) {
        IsUserInteracting = false;
        _IsUserInteractingResetTimer?.Stop();
      }
    }

    /// <summary>
    /// Tears down only the timer and pipeline; the model handler and input bindings are removed on
    /// Unloaded.
    /// </summary>
    public void Dispose() {
      CleanupTimerAndSubjects();
    }

    #region NestedTypes

    /// <summary>
    /// Decorates an OxyPlot command: each Execute runs the wrapped command first, then the
    /// notification action.
    /// </summary>
    private class PlotCommandWrapper<T> : IViewCommand<T>
        where T : OxyInputEventArgs {
      private readonly IViewCommand<T> _ActualCommand;
      private readonly Action _ExecutedAction;

      public PlotCommandWrapper(IViewCommand<T> actualCommand, Action executedAction) {
        _ActualCommand = actualCommand;
        _ExecutedAction = executedAction;
      }

      public virtual void Execute(IView view, IController controller, T args) {
        _ActualCommand.Execute(view, controller, args);
        _ExecutedAction.Invoke();
      }

      /// <summary>
      /// Untyped entry point; forwards to the wrapped command's untyped Execute before notifying.
      /// </summary>
      public virtual void Execute(IView view, IController controller, OxyInputEventArgs args) {
        ((IViewCommand)_ActualCommand).Execute(view, controller, args);
        _ExecutedAction.Invoke();
      }
    }

    /// <summary>
    /// After the wrapped command it adds a CustomMouseManipulator, so the drag's start and end
    /// reach the callback.
    /// </summary>
    private class MousePlotCommandWrapper<T> : PlotCommandWrapper<T>
        where T : OxyMouseDownEventArgs {
      private readonly Action<bool> _MouseManipulationCallback;

      public MousePlotCommandWrapper(IViewCommand<T> actualCommand, Action executedAction, Action<bool> mouseManipulationCallback) : base(actualCommand, executedAction) {
        _MouseManipulationCallback = mouseManipulationCallback;
      }

      public override void Execute(IView view, IController controller, T args) {
        base.Execute(view, controller, args);
        // Without an IPlotView no manipulator can be made; the wrapped command has still run, and
        // only a warning is logged.
        if (view is IPlotView plotView) {
          var moveHandler = new CustomMouseManipulator(plotView, _MouseManipulationCallback);
          controller.AddMouseManipulator(view, moveHandler, args);
        } else {
          Logger.Default().Warn($"{nameof(CustomPlotView)}: Expected {nameof(IPlotView)} but was {view?.GetType().Name}");
        }
      }

      public override void Execute(IView view, IController controller, OxyInputEventArgs args) {
        base.Execute(view, controller, args);
        if (args is OxyMouseDownEventArgs downargs && view is IPlotView plotView) {
          var moveHandler = new CustomMouseManipulator(plotView, _MouseManipulationCallback);
          controller.AddMouseManipulator(view, moveHandler, downargs);
        } else {
          Logger.Default().Warn($"{nameof(CustomPlotView)}: Expected {nameof(IPlotView)} but was {view?.GetType().Name}. Further expected {nameof(OxyMouseDownEventArgs)} but was {args?.GetType().Name}");
        }
      }
    }

    /// <summary>
    /// Reports the drag start before the base handles it and the drag end only after the base
    /// completion has run.
    /// </summary>
    private class CustomMouseManipulator : MouseManipulator {
      private readonly Action<bool> _MouseManipulationCallback;

      public CustomMouseManipulator(IPlotView plotView, Action<bool> mouseManipulationCallback) : base(plotView) {
        _MouseManipulationCallback = mouseManipulationCallback;
      }

      public override void Started(OxyMouseEventArgs e) {
        _MouseManipulationCallback?.Invoke(false);
        base.Started(e);
      }

      public override void Completed(OxyMouseEventArgs e) {
        base.Completed(e);
        _MouseManipulationCallback?.Invoke(true);
      }
    }
    #endregion
  }
}
