// Plain stand-in for the MaterialDesignThemes WPF control library: the snackbar message queue, the icon kinds
// and the colour picker, with the members the app calls. The queue shows one message at a time in CurrentMessage.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf
{
    public interface ISnackbarMessageQueue
    {
        void Enqueue(object content);

        void Enqueue(object content, object actionContent, Action actionHandler);
    }

    public class SnackbarMessageQueue : ISnackbarMessageQueue, INotifyPropertyChanged
    {
        private readonly object _Lock = new object();
        private readonly Queue<object> _Pending = new Queue<object>();
        private readonly TimeSpan _MessageDuration;
        private object _CurrentMessage;

        public SnackbarMessageQueue(TimeSpan messageDuration)
        {
            _MessageDuration = messageDuration;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The message shown now, or null.
        /// </summary>
        public object CurrentMessage
        {
            get => _CurrentMessage;
            private set
            {
                _CurrentMessage = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentMessage)));
            }
        }

        public void Enqueue(object content)
        {
            Enqueue(content, null, null);
        }

        /// <summary>
        /// actionContent and actionHandler are ignored here, so no action is offered;
        /// MaterialDesignThemes shows the action beside the message and runs the handler on a
        /// click.
        /// </summary>
        public void Enqueue(object content, object actionContent, Action actionHandler)
        {
            lock (_Lock)
            {
                _Pending.Enqueue(content);
                if (_CurrentMessage == null)
                {
                    ShowNext();
                }
            }
        }

        private void ShowNext()
        {
            if (_Pending.Count == 0)
            {
                CurrentMessage = null;
                return;
            }

            CurrentMessage = _Pending.Dequeue();
            var timer = new System.Threading.Timer(_ =>
            {
                lock (_Lock)
                {
                    ShowNext();
                }
            });
            timer.Change(_MessageDuration, System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    public enum PackIconKind
    {
        /// <summary>
        /// None is the only kind here, while MaterialDesignThemes defines a kind for each of its
        /// icons.
        /// </summary>
        None
    }

    public class ColorPicker : Control
    {
        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(nameof(Color), typeof(Color), typeof(ColorPicker),
            new FrameworkPropertyMetadata(default(Color), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }
    }
}
