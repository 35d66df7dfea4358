/*
 * On its first load, when the dialog shows a time schedule, the dialog puts focus on the first
 * time input box it finds. It does this again once that box raises its own Loaded event.
 */
using System.Windows;
using System.Windows.Controls;
using Visualization.App.View.Controls;
using Visualization.App.View.Helper;
using Visualization.App.ViewModel.Dialog.Parameter.TimeSchedule;

namespace Visualization.App.View.Dialog.Parameter
{
   internal partial class ParameterEditDialog : UserControl
   {
      public ParameterEditDialog()
      {
         InitializeComponent();
         this.Loaded += OnLoaded;
      }

      private void OnLoaded(object sender, RoutedEventArgs e)
      {
         // Detaching here means the focus step runs only on the first load, not each time the
         // control re-enters the visual tree.
         this.Loaded -= OnLoaded;

         if (this.DataContext is TimeScheduleEditDialogViewModel)
         {
            TimeInputBox input = this.FindVisualChild<TimeInputBox>(false);
            if (input != null)
            {
               input.FocusAndSelect();
               // Focus is applied a second time when the box itself loads. The handler detaches
               // itself, so this also happens only once.
               input.Loaded += this.FirstTimeInputBox_OnLoaded;
            }
         }
      }

      private void FirstTimeInputBox_OnLoaded(object sender, RoutedEventArgs e)
      {
         TimeInputBox input = sender as TimeInputBox;
         if (input != null)
         {
            input.Loaded -= this.FirstTimeInputBox_OnLoaded;
            input.FocusAndSelect();
         }
      }
   }
}
