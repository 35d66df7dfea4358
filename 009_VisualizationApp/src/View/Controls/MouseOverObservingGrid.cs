/*
 * Turns the grid's raw IsMouseOver changes into delayed hover and leave notifications. After
 * Loaded, a property descriptor sends each change to OnIsMouseOverChanged. That method either
 * settles the state at once or starts one shared DispatcherTimer with the enter or leave delay,
 * and TimerTick later reads the pointer again and settles. _MouseOverState records whether a delay
 * is pending and in which direction. SetMouseOver alone updates IsMouseOverDelayed, raises the
 * routed events and runs the commands, and it does so only on a real change.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Logging;

namespace Visualization.App.View.Controls
{
    internal class MouseOverObservingGrid : Grid
    {
        /// <summary>
        /// Bubbling lets ancestors handle the delayed hover without attaching a handler to the grid
        /// itself.
        /// </summary>
        private static readonly RoutedEvent OnIsMouseOverDelayedEvent = EventManager.RegisterRoutedEvent(nameof(OnIsMouseOverDelayed), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MouseOverObservingGrid));

        public event RoutedEventHandler OnIsMouseOverDelayed
        {
            add => AddHandler(OnIsMouseOverDelayedEvent, value);
            remove => RemoveHandler(OnIsMouseOverDelayedEvent, value);
        }

        private void RaiseOnIsMouseOverEvent()
        {
            var args = new RoutedEventArgs(OnIsMouseOverDelayedEvent);
            RaiseEvent(args);
        }

        private static readonly RoutedEvent OnIsMouseLeftDelayedEvent = EventManager.RegisterRoutedEvent(nameof(OnIsMouseLeftDelayed), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MouseOverObservingGrid));

        public event RoutedEventHandler OnIsMouseLeftDelayed
        {
            add => AddHandler(OnIsMouseLeftDelayedEvent, value);
            remove => RemoveHandler(OnIsMouseLeftDelayedEvent, value);
        }

        private void RaiseOnIsMouseLeftEvent()
        {
            var args = new RoutedEventArgs(OnIsMouseLeftDelayedEvent);
            RaiseEvent(args);
        }

        /// <summary>
        /// Defaults to true. Turning it off stops new enters from being reported, but a leave is
        /// still reported while IsMouseOverDelayed is true, so a hover already shown can still be
        /// cleared.
        /// </summary>
        public static readonly DependencyProperty ObserveMouseOverProperty =
            DependencyProperty.RegisterAttached(nameof(ObserveMouseOver), typeof(bool), typeof(MouseOverObservingGrid),
                new FrameworkPropertyMetadata(true));

        public static void SetObserveMouseOver(DependencyObject element, bool value)
        {
            element?.SetValue(ObserveMouseOverProperty, value);
        }

        public static bool GetObserveMouseOver(DependencyObject element)
        {
            return element != null && (bool)element.GetValue(ObserveMouseOverProperty);
        }

        public bool ObserveMouseOver
        {
            get => (bool)GetValue(ObserveMouseOverProperty);
            set => SetValue(ObserveMouseOverProperty, value);
        }

        /// <summary>
        /// Milliseconds before an enter is reported. Zero or a negative value reports it
        /// immediately, and the static getter returns 0 for a null element.
        /// </summary>
        public static readonly DependencyProperty MouseOverDelayProperty =
            DependencyProperty.RegisterAttached(nameof(MouseOverDelay), typeof(int), typeof(MouseOverObservingGrid),
                new FrameworkPropertyMetadata(0));

        public static void SetMouseOverDelay(DependencyObject element, int value)
        {
            element?.SetValue(MouseOverDelayProperty, value);
        }

        public static int GetMouseOverDelay(DependencyObject element)
        {
            return element == null ? 0 : (int)element.GetValue(MouseOverDelayProperty);
        }

        public int MouseOverDelay
        {
            get => (int)GetValue(MouseOverDelayProperty);
            set => SetValue(MouseOverDelayProperty, value);
        }

        /// <summary>
        /// Milliseconds before a leave is reported. Zero or a negative value reports it
        /// immediately.
        /// </summary>
        public static readonly DependencyProperty MouseLeaveDelayProperty =
            DependencyProperty.RegisterAttached(nameof(MouseLeaveDelay), typeof(int), typeof(MouseOverObservingGrid),
                new FrameworkPropertyMetadata(0));

        public static void SetMouseLeaveDelay(DependencyObject element, int value)
        {
            element?.SetValue(MouseLeaveDelayProperty, value);
        }

        public static int GetMouseLeaveDelay(DependencyObject element)
        {
            return element == null ? 0 : (int)element.GetValue(MouseLeaveDelayProperty);
        }

        public int MouseLeaveDelay
        {
            get => (int)GetValue(MouseLeaveDelayProperty);
            set => SetValue(MouseLeaveDelayProperty, value);
        }
        
        /// <summary>
        /// Only the key can set the value, and only the protected setter uses it, so outside code
        /// can read but never write it.
        /// </summary>
        private static readonly DependencyPropertyKey IsMouseOverDelayedPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(IsMouseOverDelayed), typeof(bool), typeof(MouseOverObservingGrid),
                new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty IsMouseOverDelayedProperty = IsMouseOverDelayedPropertyKey.DependencyProperty;

        public bool IsMouseOverDelayed
        {
            get => (bool)GetValue(IsMouseOverDelayedProperty);
            protected set => SetValue(IsMouseOverDelayedPropertyKey, value);
        }

        /// <summary>
        /// Executed with true as its parameter after a delayed enter. A null command means nothing
        /// runs.
        /// </summary>
        public static readonly DependencyProperty OnIsMouseOverDelayedCommandProperty = DependencyProperty.RegisterAttached(
            nameof(OnIsMouseOverDelayedCommand), typeof(ICommand), typeof(MouseOverObservingGrid), new FrameworkPropertyMetadata(null));

        public static void SetOnIsMouseOverDelayedCommand(DependencyObject element, ICommand value)
        {
            element?.SetValue(OnIsMouseOverDelayedCommandProperty, value);
        }

        public static ICommand GetOnIsMouseOverDelayedCommand(DependencyObject element)
        {
            return (ICommand)element?.GetValue(OnIsMouseOverDelayedCommandProperty);
        }

        public ICommand OnIsMouseOverDelayedCommand
        {
            get => (ICommand)GetValue(OnIsMouseOverDelayedCommandProperty);
            set => SetValue(OnIsMouseOverDelayedCommandProperty, value);
        }

        public static readonly DependencyProperty OnIsMouseLeftDelayedCommandProperty = DependencyProperty.RegisterAttached(
            nameof(OnIsMouseLeftDelayedCommand), typeof(ICommand), typeof(MouseOverObservingGrid), new FrameworkPropertyMetadata(null));

        public static void SetOnIsMouseLeftDelayedCommand(DependencyObject element, ICommand value)
        {
            element?.SetValue(OnIsMouseLeftDelayedCommandProperty, value);
        }

        public static ICommand GetOnIsMouseLeftDelayedCommand(DependencyObject element)
        {
            return (ICommand)element?.GetValue(OnIsMouseLeftDelayedCommandProperty);
        }

        public ICommand OnIsMouseLeftDelayedCommand
        {
            get => (ICommand)GetValue(OnIsMouseLeftDelayedCommandProperty);
            set => SetValue(OnIsMouseLeftDelayedCommandProperty, value);
        }

        /// <summary>
        /// Created on the first delay and reused for both directions, so starting one delay cancels
        /// the other.
        /// </summary>
        private DispatcherTimer _Timer;

        /// <summary>
        /// The state stays Init until the first reported enter. The two Timer states mean a delay
        /// is counting down in that direction, and MouseOver and MouseLeft mean the last transition
        /// is settled.
        /// </summary>
        private enum State
        {
            Init,
            MouseOver,
            MouseOverTimer,
            MouseLeft,
            MouseLeftTimer
        }

        private State _MouseOverState = State.Init;

        public MouseOverObservingGrid()
        {
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// The value-changed hook is attached only once the grid is loaded, so IsMouseOver changes
        /// before that are not seen.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            DependencyPropertyDescriptor
                .FromProperty(IsMouseOverProperty, typeof(FrameworkElement))
                .AddValueChanged(this, OnIsMouseOverChanged);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            DependencyPropertyDescriptor
                .FromProperty(IsMouseOverProperty, typeof(FrameworkElement))
                .RemoveValueChanged(this, OnIsMouseOverChanged);
        }

        private void OnIsMouseOverChanged(object sender, EventArgs e)
        {
            var isMouseOver = IsMouseOver;
            // Before the first enter there is nothing to clear, so a leave is dropped.
            if (!isMouseOver && _MouseOverState == State.Init)
            {
                return; // We don't react to init MouseOver changed!
            }

            var observeMouseOver = ObserveMouseOver;
            if (isMouseOver)
            {
                if (!observeMouseOver)
                {
                    return; // Ignore mouse enter, if it is not observed, any more.
                }

                var mouseOverDelay = MouseOverDelay;
                // An enter during a pending leave delay cancels the delay and settles as over at
                // once. Because IsMouseOverDelayed is still true, nothing is raised. For example,
                // with a leave delay of 300, a pointer that leaves and returns after 100 just
                // continues the hover.
                if (mouseOverDelay <= 0 || _MouseOverState == State.MouseLeftTimer)
                {
                    _Timer?.Stop();
                    SetMouseOver(true);
                }
                else
                {
                    _MouseOverState = State.MouseOverTimer;
                    ConfigureAndStartTimer(mouseOverDelay);
                }
            }
            else
            {
                if (!observeMouseOver && !IsMouseOverDelayed)
                {
                    return; // Ignore mouse leave, if it is not and was not observed, any more.
                }

                var mouseLeaveDelay = MouseLeaveDelay;
                // A leave while the enter delay is still running stops the timer and settles as
                // left. IsMouseOverDelayed was never set, so a hover shorter than the enter delay
                // raises nothing. For example, with an enter delay of 500 and a leave after 200,
                // the state goes from MouseOverTimer to MouseLeft silently.
                if (mouseLeaveDelay <= 0 || _MouseOverState == State.MouseOverTimer)
                {
                    _Timer?.Stop();
                    SetMouseOver(false);
                }
                else
                {
                    _MouseOverState = State.MouseLeftTimer;
                    ConfigureAndStartTimer(mouseLeaveDelay);
                }
            }
        }

        private void TimerTick(object sender, EventArgs e)
        {
            // A tick that arrives after an immediate transition has already settled the state is
            // ignored.
            if (!(_MouseOverState == State.MouseOverTimer || _MouseOverState == State.MouseLeftTimer))
            {
                return;
            }

            // Determine actual mouse over state. The mouse may changed already!
            var actualMouseIsOver = IsMouseOver;
            
            // Keep the timer running only, if the mouse returned during the leave delay and mouse over is not observed any more.
            if (!(actualMouseIsOver &&
                _MouseOverState == State.MouseLeftTimer &&
                !ObserveMouseOver))
            {
                // The timer normally acts as one-shot. It keeps ticking only when the pointer came
                // back during a leave delay while observation is off.
                _Timer.Stop();
            }

            // Reports the pointer's state at tick time, not the direction that started the timer.
            // An enter ignored because observation is off leaves the leave delay pending, and this
            // tick then reports the pointer as over.
            SetMouseOver(actualMouseIsOver);
        }

        /// <summary>
        /// Creates the timer once, at Input priority, and subscribes TimerTick only then, so
        /// repeated calls never stack handlers. Stopping before setting the interval restarts the
        /// countdown from the new value.
        /// </summary>
        private void ConfigureAndStartTimer(int interval)
        {
            if (_Timer == null)
            {
                _Timer = new DispatcherTimer(DispatcherPriority.Input);
                _Timer.Tick += TimerTick;
            }
            else
            {
                _Timer.Stop();
            }

            _Timer.Interval = TimeSpan.FromMilliseconds(interval);
            _Timer.Start();
        }

        /// <summary>
        /// Always records the settled state, but raises the event and runs the command only when
        /// IsMouseOverDelayed actually flips. The routed event is raised before the command
        /// executes.
        /// </summary>
        private void SetMouseOver(bool isOver)
        {
            _MouseOverState = isOver ? State.MouseOver : State.MouseLeft;

            if (IsMouseOverDelayed != isOver)
            {
                IsMouseOverDelayed = isOver;

                ICommand cmd;
                if (isOver)
                {
                    RaiseOnIsMouseOverEvent();
                    cmd = OnIsMouseOverDelayedCommand;
                }
                else
                {
                    RaiseOnIsMouseLeftEvent();
                    cmd = OnIsMouseLeftDelayedCommand;
                }

                if (cmd != null)
                {
                    // A throwing command is logged and swallowed, so hover tracking and later
                    // notifications keep working.
                    try
                    {
                        cmd.Execute(isOver);
                    }
                    catch (Exception e)
                    {
                        Logger.Default().Error("[MouseOverObservingGrid.SetMouseOver] An exception occurred.", e);
                    }
                }
            }
        }
    }
}
