/*
 * Mirrors a PasswordBox into the bindable SecureString BoundPassword. Every PasswordChanged copies
 * the box's SecurePassword into the property. Values that arrive from the binding are written back
 * into the box only in the two cases handled by OnBoundPasswordChanged.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;
using System.Security;
using Common.Util;

namespace Visualization.App.View.Helper.Behaviors
{
    public class PasswordBoxBindingBehavior : Behavior<PasswordBox>
    {
        #region Data members

        public static readonly DependencyProperty BoundPasswordProperty =
                    DependencyProperty.Register("BoundPassword", typeof(SecureString), typeof(PasswordBoxBindingBehavior),
                        new FrameworkPropertyMetadata(OnBoundPasswordChanged));
        #endregion

        #region attr

        public SecureString BoundPassword { get { return (SecureString)GetValue(BoundPasswordProperty); } set { SetValue(BoundPasswordProperty, value); } }

        #endregion

        #region methods

        protected override void OnAttached()
        {
            AssociatedObject.PasswordChanged += AssociatedObjectOnPasswordChanged;
            base.OnAttached();
        }

        private void AssociatedObjectOnPasswordChanged(object s, RoutedEventArgs e)
        {
            BoundPassword = AssociatedObject.SecurePassword;
        }

        /// <summary>
        /// Ignores calls made before attachment and null values. When the previous value was null,
        /// as with the first value from the source, the box receives the plain text, written only
        /// if it differs so PasswordChanged is not raised without need. After that, only an empty
        /// SecureString reaches the box, clearing it, and all other values leave the box unchanged.
        /// </summary>
        private static void OnBoundPasswordChanged(object s, DependencyPropertyChangedEventArgs e)
        {
            var PBB = ((PasswordBoxBindingBehavior)s).AssociatedObject;

            if (PBB == null)
            {
                return;
            }

            var ssPwd = (SecureString)e.NewValue;

            if (ssPwd == null)
            {
                return;
            }
            
            if (e.OldValue == null)
            {
                var curPwd = ssPwd.ToPlainString();
                if (PBB.Password != curPwd)
                {
                    PBB.Password = curPwd;
                }
            }
            else
            {
                if (ssPwd.Length == 0)
                {
                    PBB.Password = string.Empty;
                }
            }
        }
        #endregion
    }
}
