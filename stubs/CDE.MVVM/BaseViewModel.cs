// Stand-in for the maker's MVVM framework: the base class of all view models.
using System;
using System.Threading.Tasks;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;

namespace CDE.MVVM
{
    /// <summary>
    /// View model with the three controllers, a resume/suspend life cycle and error handling through the dialog controller.
    /// </summary>
    public abstract class BaseViewModel : ViewModelBase, IErrorHandler
    {
        /// <summary>
        /// Takes the controllers registered in <see cref="SimpleIoc.Default"/>.
        /// </summary>
        protected BaseViewModel()
            : this(Resolve<IDialogController>(), Resolve<INavigationController>(), Resolve<IBusyController>())
        {
        }

        protected BaseViewModel(IDialogController dialogController, INavigationController navigationController, IBusyController busyController)
        {
            DialogController = dialogController;
            NavigationController = navigationController;
            BusyController = busyController;
        }

        protected IDialogController DialogController { get; set; }

        protected INavigationController NavigationController { get; set; }

        protected IBusyController BusyController { get; set; }

        public virtual Task OnResumeAsync()
        {
            return Task.CompletedTask;
        }

        public virtual Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Shows the exception through the dialog controller.
        /// </summary>
        public virtual Task HandleErrorAsync(Exception ex)
        {
            return DialogController?.ShowExceptionAsync(ex) ?? Task.CompletedTask;
        }

        private static T Resolve<T>() where T : class
        {
            return SimpleIoc.Default.IsRegistered<T>() ? SimpleIoc.Default.GetInstance<T>() : null;
        }
    }
}
