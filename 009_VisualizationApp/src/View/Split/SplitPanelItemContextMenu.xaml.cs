/*
 * Context menu that exposes four tab actions (hide, expose hidden, duplicate, close) as dependency
 * properties, so the view hosting the menu can supply each command by binding. Every command is an
 * async command taking a SourceTabViewModel, and InitializeComponent loads the menu's markup.
 */
using System.Windows;
using System.Windows.Controls;
using CDE.MVVM.Command;
using Visualization.App.ViewModel.Tab;

namespace Visualization.App.View.Split {
    internal partial class SplitPanelItemContextMenu : ContextMenu {
        /// <summary>
        /// Each property is registered with no metadata, so every command is null until something
        /// sets or binds it. nameof keeps the registered name equal to the wrapper property's name,
        /// which XAML binding relies on.
        /// </summary>
        public static readonly DependencyProperty HideSourceTabCommandProperty =
            DependencyProperty.Register(nameof(HideSourceTabCommand), typeof(IAsyncCommand<SourceTabViewModel>), typeof(SplitPanelItemContextMenu));

        public static readonly DependencyProperty ExposeHiddenSourceTabCommandProperty =
            DependencyProperty.Register(nameof(ExposeHiddenSourceTabCommand), typeof(IAsyncCommand<SourceTabViewModel>), typeof(SplitPanelItemContextMenu));

        public static readonly DependencyProperty DuplicateSourceTabCommandProperty =
            DependencyProperty.Register(nameof(DuplicateSourceTabCommand), typeof(IAsyncCommand<SourceTabViewModel>), typeof(SplitPanelItemContextMenu));

        public static readonly DependencyProperty CloseSourceTabCommandProperty =
            DependencyProperty.Register(nameof(CloseSourceTabCommand), typeof(IAsyncCommand<SourceTabViewModel>), typeof(SplitPanelItemContextMenu));

        public SplitPanelItemContextMenu() {
            InitializeComponent();
        }

        /// <summary>
        /// The wrappers must only forward to GetValue and SetValue, because bindings and XAML set
        /// the dependency property directly and skip any extra logic placed here.
        /// </summary>
        public IAsyncCommand<SourceTabViewModel> HideSourceTabCommand {
            get => (IAsyncCommand<SourceTabViewModel>)GetValue(HideSourceTabCommandProperty);
            set => SetValue(HideSourceTabCommandProperty, value);
        }

        public IAsyncCommand<SourceTabViewModel> ExposeHiddenSourceTabCommand {
            get => (IAsyncCommand<SourceTabViewModel>)GetValue(ExposeHiddenSourceTabCommandProperty);
            set => SetValue(ExposeHiddenSourceTabCommandProperty, value);
        }

        public IAsyncCommand<SourceTabViewModel> DuplicateSourceTabCommand {
            get => (IAsyncCommand<SourceTabViewModel>)GetValue(DuplicateSourceTabCommandProperty);
            set => SetValue(DuplicateSourceTabCommandProperty, value);
        }

        public IAsyncCommand<SourceTabViewModel> CloseSourceTabCommand {
            get => (IAsyncCommand<SourceTabViewModel>)GetValue(CloseSourceTabCommandProperty);
            set => SetValue(CloseSourceTabCommandProperty, value);
        }
    }
}
