using System.Windows;

namespace Visualization.App.View.Helper {
    internal static class BuildConfigurationVisibility {
        public static Visibility VisibleInDebug {
            get {
#if DEBUG
                return Visibility.Visible;
#else
                return Visibility.Collapsed;
#endif
            }
        }


        public static bool IsDebug {
            get {
#if DEBUG
                return true;
#else
                return false;
#endif
            }
        }

        public static Visibility VisibleInStaging {
            get {
#if STAGING
                return Visibility.Visible;
#else
                return Visibility.Collapsed;
#endif
            }
        }

        public static bool IsStaging {
            get {
#if STAGING
                return true;
#else
                return false;
#endif
            }
        }

        public static bool IsEmvTest {
            get {
#if EMVTEST
                return true;
#else
                return false;
#endif
            }
        }

        public static Visibility VisibleInEmvTest {
            get {
#if EMVTEST
                return Visibility.Visible;
#else
                return Visibility.Collapsed;
#endif
            }
        }
    }
}
