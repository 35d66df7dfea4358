// Stand-in for the maker's MVVM framework: commands that run a task and hand its errors to an error handler.
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace CDE.MVVM.Command
{
    public class AsyncCommand : IAsyncCommand
    {
        private readonly Func<Task> _Execute;
        private readonly IErrorHandler _ErrorHandler;

        public AsyncCommand(Func<Task> execute, IErrorHandler errorCallback = null)
        {
            _Execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _ErrorHandler = errorCallback;
        }

        public AsyncCommand(Action execute, IErrorHandler errorCallback = null)
            : this(ToFunc(execute), errorCallback)
        {
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            Task task;
            try
            {
                task = ExecuteAsync();
            }
            catch (Exception ex)
            {
                task = Task.FromException(ex);
            }

            _ = task.FireAndForgetSafeAsync(_ErrorHandler);
        }

        public Task ExecuteAsync()
        {
            return _Execute();
        }

        private static Func<Task> ToFunc(Action execute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException(nameof(execute));
            }

            return () =>
            {
                execute();
                return Task.CompletedTask;
            };
        }
    }

    public class AsyncCommand<T> : IAsyncCommand<T>
    {
        private readonly Func<T, Task> _Execute;
        private readonly IErrorHandler _ErrorHandler;

        public AsyncCommand(Func<T, Task> execute, IErrorHandler errorCallback = null)
        {
            _Execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _ErrorHandler = errorCallback;
        }

        public AsyncCommand(Action<T> execute, IErrorHandler errorCallback = null)
            : this(ToFunc(execute), errorCallback)
        {
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Takes the parameter as it comes from a binding; text (as written in a view) is converted to <typeparamref name="T"/>.
        /// </summary>
        public void Execute(object parameter)
        {
            Task task;
            try
            {
                task = ExecuteAsync(ConvertParameter(parameter));
            }
            catch (Exception ex)
            {
                task = Task.FromException(ex);
            }

            _ = task.FireAndForgetSafeAsync(_ErrorHandler);
        }

        public Task ExecuteAsync(T parameter)
        {
            return _Execute(parameter);
        }

        private static T ConvertParameter(object parameter)
        {
            if (parameter == null || parameter is T)
            {
                return (T)parameter;
            }

            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsEnum)
            {
                return (T)Enum.Parse(type, parameter.ToString());
            }

            return (T)Convert.ChangeType(parameter, type, CultureInfo.InvariantCulture);
        }

        private static Func<T, Task> ToFunc(Action<T> execute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException(nameof(execute));
            }

            return parameter =>
            {
                execute(parameter);
                return Task.CompletedTask;
            };
        }
    }
}
