/*
 * Switches a PasswordBox's Background between two bindable brushes depending on whether it holds
 * any characters. The background is set once on attach, so a password that is already present is
 * reflected, and again on every PasswordChanged until the behavior detaches.
 */
using Common.Util;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Xaml.Behaviors;

namespace Visualization.App.View.Helper.Behaviors
{
    public class PasswordBoxHasPasswordBehavior : Behavior<PasswordBox>
    {
        #region Data members

        /// <summary>
        /// By default HasPasswordBackground is opaque white. NoPasswordBackground below is the same
        /// white with alpha 0, which makes it fully transparent.
        /// </summary>
        public static readonly DependencyProperty HasPasswordBackgroundProperty = DependencyProperty.Register("HasPasswordBackground", typeof(Brush), typeof(PasswordBoxHasPasswordBehavior),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromArgb(255, 255, 255, 255))));

        public static readonly DependencyProperty NoPasswordBackgroundProperty = DependencyProperty.Register("NoPasswordBackground", typeof(Brush), typeof(PasswordBoxHasPasswordBehavior),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromArgb(0, 255, 255, 255))));



        #endregion

        #region attr

        public Brush HasPasswordBackground { get { return (Brush)GetValue(HasPasswordBackgroundProperty); } set { SetValue(HasPasswordBackgroundProperty, value); } }

        public Brush NoPasswordBackground { get { return (Brush)GetValue(NoPasswordBackgroundProperty); } set { SetValue(NoPasswordBackgroundProperty, value); } }

        #endregion

        #region methods

        protected override void OnAttached()
        {
            base.OnAttached();

            this.AssociatedObject.PasswordChanged += OnPasswordBoxPasswordChanged;
            UpdateBackground(this.AssociatedObject);

        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            if (this.AssociatedObject != null)
            {
                this.AssociatedObject.PasswordChanged -= OnPasswordBoxPasswordChanged;
            }
        }

        private void OnPasswordBoxPasswordChanged(object sender, RoutedEventArgs e)
        {
            var pwdBox = (PasswordBox)sender;
            UpdateBackground(pwdBox);
            // Marks the bubbling PasswordChanged event as handled, so ancestor handlers that do
            // not ask for handled events never receive it.
            e.Handled = true;
        }

        private void UpdateBackground(PasswordBox pwdBox)
        {
            if (pwdBox == null)
            {
                return;
            }

            // Null and empty both count as no password. Any character, including a space, selects
            // HasPasswordBackground.
            if (!string.IsNullOrEmpty(pwdBox.Password))
            {
                pwdBox.Background = this.HasPasswordBackground;
            }
            else
            {
                pwdBox.Background = this.NoPasswordBackground;
            }
        }
        #endregion
    }
}
