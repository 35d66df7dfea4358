/*
 * Chooses the dialog content template from the runtime type of the view model. Each parameter kind
 * maps to a template held in a settable property. Checks run in order and the first match wins, so
 * Boolean and string selection models share one template. An unknown type is logged as fatal and
 * falls back to the base selector, so this method never throws.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Visualization.App.ViewModel.Dialog.Parameter;

namespace Visualization.App.View.Dialog.Parameter
{
   internal class ParameterEditDialogContentTemplateSelector : DataTemplateSelector
   {
      public DataTemplate NumericParameterTemplate { get; set; }
      public DataTemplate SelectionParameterTemplate { get; set; }
      public DataTemplate TextParameterTemplate { get; set; }
      public DataTemplate ModuleAddressParameterTemplate { get; set; }
      public DataTemplate DigitalParameterTemplate { get; set; }
      public DataTemplate TimeScheduleParameterTemplate { get; set; }
      public DataTemplate PointOfTimeParameterTemplate { get; set; }

      public override DataTemplate SelectTemplate(object item, DependencyObject container)
      {
         // A null item goes straight to the base selector without logging anything.
         if (item == null)
         {
            return base.SelectTemplate(null, container);
         }

         try
         {
            // Order only matters if one listed view model type derives from another; the earlier
            // check would then win.
            if (item is NumericParameterEditDialogViewModel)
            {
               // If the matching template property was never set, the method returns null for that
               // type.
               return this.NumericParameterTemplate;
            }
            if (item is BooleanParameterEditDialogViewModel ||
                item is StringSelectionParameterEditDialogViewModel)
            {
               return this.SelectionParameterTemplate;
            }
            if (item is TextParameterEditDialogViewModel)
            {
               return this.TextParameterTemplate;
            }
            if (item is ModuleAddressParameterEditDialogViewModel)
            {
               return this.ModuleAddressParameterTemplate;
            }
            if (item is DigitalParameterEditDialogViewModel)
            {
               return this.DigitalParameterTemplate;
            }
            if (item is ViewModel.Dialog.Parameter.TimeSchedule.TimeScheduleEditDialogViewModel)
            {
               return this.TimeScheduleParameterTemplate;
            }
            if (item is PointOfTimeParameterEditDialogViewModel)
            {
               return this.PointOfTimeParameterTemplate;
            }
            else
            {
               // Reached for any view model type not tested above. The exception is caught just
               // below, so it only produces a log entry and never reaches the caller.
               throw new ArgumentOutOfRangeException("item", $"Template not implemented for the view model type '{item?.GetType().Name}'");
            }
         }
         catch (Exception ex)
         {
            Logging.Logger.Default().Fatal(
               $"[{nameof(ParameterEditDialogContentTemplateSelector)}.{nameof(this.SelectTemplate)}] An exception occurred.",
               ex);
            // After logging, the base selector's result is returned for the unmatched item.
            return base.SelectTemplate(item, container);
         }
      }
   }
}
