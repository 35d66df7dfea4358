/*
 * Wraps a text box that raises a bubbling Search routed event and runs SearchCommand with the
 * current SearchTerm once typing pauses. Each text change restarts a DispatcherTimer whose tick
 * stops it and searches, so only the last edit of a burst fires. Escape in Instant mode clears the
 * term, while Enter in Delayed mode and the clear button search without waiting.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Visualization.App.View.Controls
{
    public partial class SearchTextBox
    {
        public static readonly DependencyProperty SearchTermProperty =
            DependencyProperty.Register(nameof(SearchTerm),typeof(string),typeof(SearchTextBox));

        public static readonly DependencyProperty SearchModeProperty =
            DependencyProperty.Register(nameof(SearchMode),
                typeof(SearchMode), typeof(SearchTextBox), new PropertyMetadata(SearchMode.Instant));

        /// <summary>
        /// Registered under the name SearchEventDebounceTime with a 500 ms default; its change
        /// callback keeps the timer interval in step.
        /// </summary>
        public static readonly DependencyProperty SearchEventTimeDebounceProperty =
            DependencyProperty.Register("SearchEventDebounceTime", typeof(Duration), typeof(SearchTextBox),
                new FrameworkPropertyMetadata(new Duration(TimeSpan.FromMilliseconds(DEFAULT_DEBOUNCE_TIME_MS)),
                    OnSearchEventTimeDelayChanged));

        public static readonly RoutedEvent SearchEvent =
            EventManager.RegisterRoutedEvent("Search",
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(SearchTextBox));

        public static readonly DependencyProperty SearchCommandProperty =
            DependencyProperty.Register("SearchCommand",
                typeof(ICommand), typeof(SearchTextBox));

        private const int DEFAULT_DEBOUNCE_TIME_MS = 500;
        private readonly DispatcherTimer _SearchEventDebounceTimer;

        /// <summary>
        /// The interval is read once here; later changes reach the timer through
        /// OnSearchEventTimeDelayChanged.
        /// </summary>
        public SearchTextBox()
        {
            InitializeComponent();
            _SearchEventDebounceTimer = new DispatcherTimer()
            {
                Interval = SearchEventDebounceTime.TimeSpan
            };
            _SearchEventDebounceTimer.Tick += OnSearchEventDebounceTimerTick;
        }

        private void OnSearchEventDebounceTimerTick(object sender, EventArgs e)
        {
            _SearchEventDebounceTimer.Stop();
            RaiseSearchEvent();
        }

        /// <summary>
        /// Raises the routed event first, then runs the command with the term if a command is set.
        /// </summary>
        private void RaiseSearchEvent()
        {
            var newEventArgs = new RoutedEventArgs(SearchEvent);
            RaiseEvent(newEventArgs);
            SearchCommand?.Execute(SearchTerm);
        }

        public string SearchTerm
        {
            get => (string)GetValue(SearchTermProperty);
            set => SetValue(SearchTermProperty, value);
        }

        public SearchMode SearchMode
        {
            get => (SearchMode)GetValue(SearchModeProperty);
            set => SetValue(SearchModeProperty, value);
        }

        public Duration SearchEventDebounceTime
        {
            get => (Duration)GetValue(SearchEventTimeDebounceProperty);
            set => SetValue(SearchEventTimeDebounceProperty, value);
        }

        /// <summary>
        /// Applies the new time and stops the timer, so a search pending under the old interval is
        /// dropped until the next edit.
        /// </summary>
        protected static void OnSearchEventTimeDelayChanged(DependencyObject o,
            DependencyPropertyChangedEventArgs e)
        {
            if (o is SearchTextBox thizz)
            {
                thizz._SearchEventDebounceTimer.Interval = ((Duration) e.NewValue).TimeSpan;
                thizz._SearchEventDebounceTimer.Stop();
            }
        }
        

        public event RoutedEventHandler Search
        {
            add => AddHandler(SearchEvent, value);
            remove => RemoveHandler(SearchEvent, value);
        }


        public ICommand SearchCommand
        {
            get => (ICommand)GetValue(SearchCommandProperty);
            set => SetValue(SearchCommandProperty, value);
        }

        /// <summary>
        /// Pushes the text to the SearchTerm binding source before any search, so a bound source
        /// sees the new term. Stop then Start restarts the countdown: at 500 ms, edits at 0, 300
        /// and 600 ms fire one search at 1100 ms.
        /// </summary>
        private void SearchTerm_OnTextChanged(object sender, TextChangedEventArgs e)
        {
           if(GetBindingExpression(SearchTermProperty) != null)
               GetBindingExpression(SearchTermProperty)?.UpdateSource();

            _SearchEventDebounceTimer.Stop();
            _SearchEventDebounceTimer.Start();
        }

        /// <summary>
        /// Keys other than Escape in Instant mode and Enter in Delayed mode fall through to the
        /// base handling.
        /// </summary>
        private void SearchTerm_OnKeyDown(object sender, KeyEventArgs e)
        {
            if(e != null && e.Key == Key.Escape && SearchMode == SearchMode.Instant)
            {
                SearchTerm = string.Empty;
                return;
            }
            if (e != null && e.Key == Key.Enter)
            {
                // In Delayed mode Enter searches at once; the pending timer is stopped, so no
                // second search follows when it would tick.
                if (SearchMode == SearchMode.Delayed)
                {
                    _SearchEventDebounceTimer.Stop();
                    RaiseSearchEvent();
                    return;
                }
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Empties the term and searches at once; stopping the timer first keeps a pending tick
        /// from searching a second time.
        /// </summary>
        private void CleanButton_Click(object sender, RoutedEventArgs e)
        {
            SearchTerm = string.Empty;
            _SearchEventDebounceTimer.Stop();
            RaiseSearchEvent();
        }
    }
}
