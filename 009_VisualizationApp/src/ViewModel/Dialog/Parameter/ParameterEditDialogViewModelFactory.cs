/*
 * Chooses and constructs the edit-dialog view model that matches a value's descriptor type. It
 * rejects null arguments and works on the object returned by Clone. It refuses to continue unless
 * the value and any referenced limits or values can be resolved. Numeric descriptors go to the
 * numeric dialog, time schedules also need the week day passed in param, and unknown descriptors
 * throw.
 */
namespace Visualization.App.ViewModel.Dialog.Parameter
{
    using System;
       using Communication.Common.Values;
       using Communication.Common.Values.Descriptor;
       using Communication.Connection;
       using Visualization.App.ViewModel.Dialog.Parameter.TimeSchedule;

    internal static class ParameterEditDialogViewModelFactory
    {
        /// <summary>
        /// param is read only for time schedules; every other dialog ignores it. Every failure is
        /// reported by an exception, never by a null result.
        /// </summary>
        public static AbstractParameterEditDialogViewModel CreateValueEditDialogViewModel(ValueAndDescriptor valueAndDescriptor, IBoilerConnection connection, bool doUseForcingRequest, object param = null)
        {
            if (valueAndDescriptor is null)
            {
                throw new ArgumentNullException(nameof(valueAndDescriptor));
            }

            if (connection is null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            // Dialogs receive the object returned by Clone, not the caller's instance.
            ValueAndDescriptor valueAndDescriptorForView = (ValueAndDescriptor)valueAndDescriptor.Clone();

            // Checked on the clone, so the referenced lookups run against the same object the
            // dialog will use.
            if (!HasAllRequiredValues(valueAndDescriptorForView))
            {
                throw new ArgumentException("Not all required values have been received. Editing this value is therefore not allowed.");
            }

            switch (valueAndDescriptorForView.ValueDescriptor)
            {
                // Numeric editing:
                case AnalogOutputValueDescriptor:
                case FloatValueDescriptor:
                case IntValueDescriptor:
                    return new NumericParameterEditDialogViewModel(connection, valueAndDescriptorForView, doUseForcingRequest);

                // Boolean selection editing:
                case DigitalValueDescriptor:
                case ManualOperationValueDescriptor:
                    return new DigitalParameterEditDialogViewModel(connection, valueAndDescriptorForView, doUseForcingRequest);

                case BooleanValueDescriptor:
                    return new BooleanParameterEditDialogViewModel(connection, valueAndDescriptorForView, doUseForcingRequest);

                // String selection editing:
                case StringSelectionValueDescriptor:
                    return new StringSelectionParameterEditDialogViewModel(connection, valueAndDescriptorForView, doUseForcingRequest);

                // String editing:
                case TextValueDescriptor:
                case StringValueDescriptor:
                    return new TextParameterEditDialogViewModel(connection, valueAndDescriptorForView, doUseForcingRequest);

                // Esp address dialog:
                case ModuleConfigurationValueDescriptor:
                    return new ModuleAddressParameterEditDialogViewModel(connection, valueAndDescriptorForView, doUseForcingRequest);

                // Time schedule dialog:
                case TimeScheduleValueDescriptor:
                    {
                        // The pattern match checks the type and unboxes the DayOfWeek in one step.
                        // A null or any other type throws.
                        if (param is not DayOfWeek weekDay)
                        {
                            throw new ArgumentException("Week day to edit was not provided.", nameof(param));
                        }

                        return new TimeScheduleEditDialogViewModel(connection, valueAndDescriptorForView, doUseForcingRequest, weekDay);
                    }

                // Point of time dialog:
                case PointOfTimeValueDescriptor:
                    return new PointOfTimeParameterEditDialogViewModel(connection, valueAndDescriptorForView, doUseForcingRequest);

                default:
                    throw new ArgumentOutOfRangeException("No value/parameter dialog implemented for descriptor type " + valueAndDescriptorForView.ValueDescriptor?.GetType().Name);
            }
        }

        /// <summary>
        /// Requires a value, resolvable referenced limits when the value has any, and resolvable
        /// referenced values when it has any. A non-null value without references passes.
        /// </summary>
        private static bool HasAllRequiredValues(ValueAndDescriptor valueToCheck)
        {
            if (valueToCheck.Value is null)
            {
                return false;
            }

            if (valueToCheck.HasReferencedLimits && !valueToCheck.TryGetReferencedLimits(out IValue _, out IValue _))
            {
                return false;
            }

            if (valueToCheck.HasReferencedValues && !valueToCheck.TryGetReferencedValues(out var _, true))
            {
                return false;
            }

            return true;
        }
    }
}
