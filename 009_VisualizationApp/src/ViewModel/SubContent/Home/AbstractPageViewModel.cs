/*
 * Abstract base for page view models. Each derived page supplies its id, page type, edit-mode
 * state and edit-state event. The base holds the saved-instance bundle, the page name and the
 * navigation-suppression flag. The name and flag setters are protected and only act when the value
 * really changes. They store the new value first, then raise a property change, then their own
 * event, so listeners read the value already stored. The dialog controller comes from the default
 * SimpleIoc container, not from the caller, so it must be registered before any page is built.
 */
using System;
using CDE.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.SubContent.Home
{
    internal abstract class AbstractPageViewModel : BaseViewModel
    {
        private bool _BackingFieldDoSuppressPageNavigation;

        #region Events

        public abstract event Action OnEditStateChanged;
        public event Action OnDoSuppressNavigationChanged;

        #endregion Events

        #region Properties

        public abstract string PageId { get; }

        public abstract PageType PageType { get; }
        /// <summary>
        /// Re-evaluated on each read from the abstract PageType, so it follows whatever the derived
        /// page returns.
        /// </summary>
        public bool IsSchemaPage => PageType == PageType.SchemaPage;

        public Bundle SavedInstance { get; }

        private string _BackingFieldPageName = string.Empty;
        #region Backing Field Properties

        public string PageName
        {
            get => _BackingFieldPageName;
            protected set
            {
                // Setting the same value raises no events. Null is stored as an empty string, so
                // setting null when the name is already empty raises no events either.
                if (_BackingFieldPageName == (value ?? string.Empty)) return;

                _BackingFieldPageName = value ?? string.Empty;
                RaisePropertyChanged();
                OnPageNameChanged?.Invoke();
            }
        }


        /// <summary>
        /// Same pattern as PageName: a repeated value raises neither the property change nor
        /// OnDoSuppressNavigationChanged.
        /// </summary>
        public bool DoSuppressPageNavigation
        {
            get => _BackingFieldDoSuppressPageNavigation;
            protected set
            {
                if (_BackingFieldDoSuppressPageNavigation == value) return;

                _BackingFieldDoSuppressPageNavigation = value;
                RaisePropertyChanged();
                OnDoSuppressNavigationChanged?.Invoke();
            }
        }


        #endregion Backing Field Properties

        public abstract bool IsInEditMode { get; protected set; }

        public event Action OnPageNameChanged;

        #endregion Properties

        protected AbstractPageViewModel(INavigationController navigationController,
                                        IBusyController busyController,
                                        Bundle savedInstance)
            : base(SimpleIoc.Default.GetInstance<IDialogController>(),
                  navigationController,
                  busyController)
        {
            // Stored as given with no null check, and never reassigned after construction.
            SavedInstance = savedInstance;
        }
    }
}
