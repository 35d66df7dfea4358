using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CDE.MVVM.Command;
using Communication.Common.Caching;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Communication.Connection;
using Common;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Utils;
using Visualization.App.ViewModel.Dialog.Parameter;

namespace Visualization.App.ViewModel.SubContent.Diagnosis.Counters
{
    /// <summary>
    /// One counter row. Its editability is fixed by controller type at construction, and its edit
    /// permission is recomputed whenever the value changes.
    /// </summary>
    internal class CounterValueViewModel : BaseViewModel
    {
        private const string DEFAULT_VALUE_ICON = "SYS_FillLevel";

        #region fields
        private readonly IValueDescriptor _ValueDescriptor;
        private readonly bool _HasLimits;
        private bool _BackingFieldIsEditable;
        private bool _BackingFieldIsEditAllowed;
        private ValueAndDescriptor _ValueInfo;

        private IAsyncCommand? _BackingFieldOpenValueEditDialogCommand;
        #endregion

        #region init properties

        public CounterValueViewModel(ValueAndDescriptor valueAndDescriptor)
        {
            this._ValueInfo = valueAndDescriptor ?? throw new ArgumentNullException(nameof(valueAndDescriptor));
            this._ValueDescriptor = valueAndDescriptor.ValueDescriptor ?? throw new ArgumentException("Did not provide a value descriptor", nameof(valueAndDescriptor));

            // True if any min or max limit exists, either static or referenced. Referenced limits
            // are checked only when this is set.
            this._HasLimits = this._ValueDescriptor.HasStaticMinValue
                              || this._ValueDescriptor.HasStaticMaxValue
                              || this._ValueDescriptor.HasReferencedMinValue
                              || this._ValueDescriptor.HasReferencedMaxValue;

            // The connection is resolved from the cache key and used without a null check, so
            // construction needs a live connection.
            var connection = this.CacheKey.GetBoilerConnectionFromCacheKey();
            var controllerType = connection.ConnectionInfo.ControllerType;

            this.SetInitialProperties(controllerType);
        }

        public override Task OnResumeAsync()
        {
            this.LogOnResume();
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            this.LogOnSuspend();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The unique cache key of this counter value.
        /// </summary>
        public ConnectionCacheKey CacheKey
        {
            get
            {
                return this.ValueInfo.ConnectionCacheKey;
            }
        }

        /// <summary>
        /// The full qualified caption text id of the value represented by this value view model.
        /// </summary>
        public ITextId FullQualifiedCaptionTextId
        {
            get
            {
                return this._ValueDescriptor.FullQualifiedCaptionTextId;
            }
        }

        /// <summary>
        /// The text id of the info text of the value represented by this value view model.
        /// </summary>
        public ITextId InfoTextId
        {
            get
            {
                return this._ValueDescriptor.InfoTextId;
            }
        }

        /// <summary>
        /// (Only writable when constructing)
        /// Determines if the value represented by this value view model can be edited in general. Note that it might still not be edit-able at this very moment,
        /// because, e.g. min/max limits are missing.
        /// </summary>
        public bool IsEditable
        {
            get
            {
                return this._BackingFieldIsEditable;
            }
            private set
            {
                if (this._BackingFieldIsEditable == value)
                {
                    return;
                }
                this._BackingFieldIsEditable = value;
                this.RaisePropertyChanged(nameof(IsEditable));
            }
        }

        /// <summary>
        /// Determines if the value represented by this value view model is currently edit-able. Note that it might be edit-able in general, but the current state of the
        /// connection prohibits editing, e.g., because, min/max limits are missing.
        /// See <see cref="IsEditable"/> for a flag that tells if theoretically it can be edited.
        /// </summary>
        public bool IsEditAllowed
        {
            get
            {
                return this._BackingFieldIsEditAllowed;
            }
            private set
            {
                if (this._BackingFieldIsEditAllowed == value)
                {
                    return;
                }
                this._BackingFieldIsEditAllowed = value;
                this.RaisePropertyChanged(nameof(IsEditAllowed));
            }
        }

        private string _BackingFieldAdditionalValueText = string.Empty;
        /// <summary>
        /// Possible extended value text (used for tooltips)
        /// </summary>
        public string AdditionalValueText
        {
            get
            {
                return this._BackingFieldAdditionalValueText;
            }
            private set
            {
                if (this._BackingFieldAdditionalValueText == value)
                {
                    return;
                }
                this._BackingFieldAdditionalValueText = value;
                this.RaisePropertyChanged(nameof(AdditionalValueText));
            }
        }

        private string _BackingFieldValueIconResource = DEFAULT_VALUE_ICON;
        /// <summary>
        /// Icon name for this value
        /// </summary>
        public string ValueIconResource
        {
            get
            {
                return this._BackingFieldValueIconResource;
            }
            private set
            {
                if (this._BackingFieldValueIconResource == value)
                {
                    return;
                }
                this._BackingFieldValueIconResource = value;
                this.RaisePropertyChanged(nameof(ValueIconResource));
            }
        }

        /// <summary>
        /// The value info object holding both, value and descriptor.
        /// </summary>
        public ValueAndDescriptor ValueInfo
        {
            get
            {
                return this._ValueInfo;
            }
            private set // NOTE: is effectively immutable
            {
                if (ReferenceEquals(this._ValueInfo, value))
                {
                    return;
                }
                this._ValueInfo = value;
                this.RaisePropertyChanged(nameof(ValueInfo));
            }
        }
        #endregion

        /// <summary>
        /// Sets min/max and value of the associated value info. Raises a property changed event if needed.
        /// </summary>
        /// <remarks>
        /// Assumes that the value descriptor is valid, since it was checked in the constructor already.
        /// Assumes that the values contained in <paramref name="values"/> are valid values for the value descriptor in the value info.
        /// </remarks>
        public virtual void UpdateValue(IReadOnlyList<IValue> values)
        {
            if (values == null)
            {
                return;
            }

            // ValueInfo.UpdateValue reports whether the batch touched this value. Notification and
            // the edit check run only then, which keeps the locked update loop cheap.
            if (this.ValueInfo.UpdateValue(ref values))
            {
                this.RaisePropertyChanged(nameof(ValueInfo));
                this.UpdateIsEditAllowed();
            }
        }

        /// <summary>
        /// Resets the min, max and value of this value view model. Raises a property changed event if needed.
        /// </summary>
        public virtual void ResetValue()
        {
            // A reset is notified only if a value was present. The edit check still runs so
            // IsEditAllowed goes false after a disconnect.
            if (this.ValueInfo.Value != null)
            {
                this.ValueInfo.ResetValues();
                this.RaisePropertyChanged(nameof(ValueInfo));
            }
            this.UpdateIsEditAllowed();
        }

        /// <summary>
        /// Applies the initial BoilerType to the value view model.
        /// </summary>
        private void SetInitialProperties(in BoilerControllerType controllerType)
        {
            // Written to the field directly, so construction raises no property change before any
            // binding exists.
            this._BackingFieldIsEditable = controllerType == BoilerControllerType.Ltc3200 ||
                                           controllerType == BoilerControllerType.Unknown;

            this.UpdateIsEditAllowed();
        }

        /// <summary>
        /// Checks run in order from cheapest to costliest. Any failing one denies editing, and only
        /// the controller type can deny it for good.
        /// </summary>
        private void UpdateIsEditAllowed()
        {
            // editing of values is disabled for this boiler type
            if (!this._BackingFieldIsEditable)
            {
                this.IsEditAllowed = false;
                return;
            }

            // value is not available yet
            if (this._ValueInfo.Value == null)
            {
                this.IsEditAllowed = false;
                return;
            }

            // has reference but cannot be resolved -> do not allow editing
            if (this._ValueInfo.HasReferencedValues && !this._ValueInfo.TryGetReferencedValues(out _))
            {
                this.IsEditAllowed = false;
                return;
            }

            // may has referenced limits but cannot be resolved -> do not allow editing
            if (this._HasLimits && this._ValueInfo.HasReferencedLimits && !this._ValueInfo.TryGetReferencedLimits(out _, out _))
            {
                this.IsEditAllowed = false;
                return;
            }

            this.IsEditAllowed = true;
        }

        /// <summary>
        /// Opens the EditValueDialog.
        /// </summary>
        private async Task OpenValueEditDialogAsync(object? param = null)
        {
            // Editing is allowed only when both the per-value state and the global counter-reset
            // feature flag allow it. This re-checks the UI visibility rules.
            if (!this.IsEditAllowed || !ViewFeatureManager.Instance.IsReSetCounters)
            {
                // function opening a value edit dialog should not have been called in the first place because other components should respect the proper visibility states of related UI elements, but in case they still cocked up, we make sure here that no edit dialog is opened when not editable
                return;
            }

            var boilerConnection = this.CacheKey.GetBoilerConnectionFromCacheKey();
            if (boilerConnection == null)
            {
                Logger.Error("[OpenValueEditDialogCommand] Could not fetch connection.");
                return;
            }

            // The dialog view model is disposed when the dialog closes, whether the dialog ends
            // normally or throws.
            using (var dialogViewModel = ParameterEditDialogViewModelFactory.CreateValueEditDialogViewModel(this.ValueInfo, boilerConnection, false, param))
            {
                await this.DialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Created lazily and cached, so bindings always get the same command instance.
        /// </summary>
        public IAsyncCommand OpenValueEditDialogCommand =>
            this._BackingFieldOpenValueEditDialogCommand ?? (this._BackingFieldOpenValueEditDialogCommand =
                new AsyncCommand(async () => await this.OpenValueEditDialogAsync().ConfigureAwait(true), this));
    }
}
