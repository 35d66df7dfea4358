/*
 * Wraps one ValueAndDescriptor as a dashboard row and raises a change for it whenever its value
 * changes or is reset; resume and suspend do nothing.
 */
using System;
using System.Threading.Tasks;
using Communication.Common.Values;
using GalaSoft.MvvmLight;

namespace Visualization.App.ViewModel.SubContent.Home.Dashboard
{
    internal class ValueAndDescriptorViewModel : BaseViewModel
    {
        public ValueAndDescriptorViewModel(ValueAndDescriptor valueAndDescriptor)
        {
            ValueAndDescriptor = valueAndDescriptor ?? throw new ArgumentNullException(nameof(valueAndDescriptor));
        }
        public ValueAndDescriptor ValueAndDescriptor { get; }

        public override Task OnResumeAsync()
        {
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }

        public void UpdateValue(IValue value)
        {
            // Notifies only when UpdateValue reports a change, so updates carrying an equal value
            // stay silent.
            if (ValueAndDescriptor.UpdateValue(ref value))
            {
                RaisePropertyChanged(() => ValueAndDescriptor);
            }
        }

        public void ResetValues()
        {
            ValueAndDescriptor.ResetValues();
            // A reset always notifies, whether or not anything was held before.
            RaisePropertyChanged(() => ValueAndDescriptor);
        }
    }
}
