using CDE.MVVM.Command;

using JetBrains.Annotations;

namespace Visualization.App.ViewModel.SubContent.Components.Values
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using Communication.Common.Caching;
    using Communication.Common.Data.Text;
    using Communication.Common.Values;
    using Communication.Common.Values.Descriptor;
    using Communication.Connection;

    using Dialog.Parameter;

    using GalaSoft.MvvmLight;

    using Utils;

    /// <summary>
    /// View model that implements the logic for a single device value (parameter).
    /// </summary>
    internal class ComponentValueViewModel : BaseViewModel
    {
        #region data

        private readonly IValueDescriptor _ValueDescriptor;
        private readonly bool _HasLimits;

        /// <summary>
        /// A bool which indicates if forcing parameter is enabled in the boiler configuration.
        /// </summary>
        private bool _IsForcingEnabled;

        private bool _BackingFieldIsEditable;

        private bool _BackingFieldIsEditAllowed;

        private bool _BackingFieldIsOverwritable;

        private ValueAndDescriptor _ValueInfo;

        private bool _BackingFieldIsVisible;

        /// <summary>
        /// Holds the backing field for <see cref="OpenValueEditDialogCommand"/>.
        /// </summary>
        private IAsyncCommand _BackingFieldOpenValueEditDialogCommand;

        #endregion

        public ComponentValueViewModel(ValueAndDescriptor valueAndDescriptor, bool isForcingEnabled)
        {
            _ValueInfo = valueAndDescriptor ?? throw new ArgumentNullException(nameof(valueAndDescriptor));

            // A missing descriptor is reported against the valueAndDescriptor argument, because
            // the descriptor is read from it.
            _ValueDescriptor = valueAndDescriptor.ValueDescriptor ?? throw new ArgumentException("Did not provide a value descriptor", nameof(valueAndDescriptor));

            // True when any static or referenced min or max bound exists; this is used below to
            // require referenced limits before editing.
            _HasLimits = _ValueDescriptor.HasStaticMinValue
                         || _ValueDescriptor.HasStaticMaxValue
                         || _ValueDescriptor.HasReferencedMinValue
                         || _ValueDescriptor.HasReferencedMaxValue;

            _IsForcingEnabled = isForcingEnabled;

            SetInitialProperties(valueAndDescriptor, _IsForcingEnabled);
        }

        #region Suspending related members

        /// <inheritdoc />
        public override Task OnResumeAsync()
        {
            LogOnResume();
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override Task OnSuspendAsync()
        {
            LogOnSuspend();
            return Task.CompletedTask;
        }

        #endregion

        /// <summary>
        /// Gets the key of the connection that the value uses.
        /// </summary>
        public ConnectionCacheKey CacheKey => ValueInfo.ConnectionCacheKey;

        /// <summary>
        /// Gets the text id of the caption.
        /// </summary>
        public ITextId CaptionTextId => _ValueDescriptor.CaptionTextId;

        /// <summary>
        /// Gets the text id of the info/tooltip text
        /// </summary>
        public ITextId InfoTextId => _ValueDescriptor.InfoTextId;

        /// <summary>
        /// Gets the <see cref="ValueCategory"/> of the value.
        /// </summary>
        public ValueCategory ValueCategory => _ValueDescriptor.ValueCategory;

        /// <summary>
        /// States if the value is editable or not.
        /// </summary>
        /// <remarks>
        /// In legacy projects this value is based on write permission.
        /// </remarks>
        public bool IsEditable
        {
            get => _BackingFieldIsEditable;

            private set
            {
                if (_BackingFieldIsEditable == value)
                {
                    return;
                }

                _BackingFieldIsEditable = value;
                RaisePropertyChanged(nameof(IsEditable));
            }
        }

        /// <summary>
        /// Gets if the value can be edited concerning its own properties and read restraints.
        /// </summary>
        /// <remarks>
        /// This value can only change to <c>true</c> if the <see cref="IValueDescriptor"/>
        /// is set up correctly and references the needed data.
        /// </remarks>
        public bool IsEditAllowed
        {
            get => _BackingFieldIsEditAllowed;
            private set
            {
                if (_BackingFieldIsEditAllowed == value)
                {
                    return;
                }

                _BackingFieldIsEditAllowed = value;
                RaisePropertyChanged(nameof(IsEditAllowed));
            }
        }

        /// <summary>
        /// Gets if the value is overwritable (meaning the forcing factory and is forcing enabled in config).
        /// </summary>
        public bool IsOverwritable
        {
            get => _BackingFieldIsOverwritable;
            private set
            {
                if (_BackingFieldIsOverwritable == value)
                {
                    return;
                }

                _BackingFieldIsOverwritable = value;
                RaisePropertyChanged(nameof(IsOverwritable));
            }
        }

        /// <summary>
        /// Gets the <see cref="ValueAndDescriptor"/> (value and associated descriptor) that this model uses.
        /// </summary>
        public ValueAndDescriptor ValueInfo
        {
            get => _ValueInfo;

            private set
            {
                if (ReferenceEquals(_ValueInfo, value))
                {
                    return;
                }

                _ValueInfo = value;
                RaisePropertyChanged(nameof(ValueInfo));
            }
        }

        /// <summary>
        /// Gets a value indicating whether the current device is visible.
        /// </summary>
        /// <value>
        /// <c>true</c> if the current device is visible; otherwise, <c>false</c>.
        /// </value>
        public bool IsVisible
        {
            get => _BackingFieldIsVisible;

            private set
            {
                if (_BackingFieldIsVisible == value)
                {
                    return;
                }

                _BackingFieldIsVisible = value;
                RaisePropertyChanged(nameof(IsVisible));
            }
        }

        /// <summary>
        /// Updates this <see cref="ComponentValueViewModel" />s with the given values array.
        /// </summary>
        /// <param name="values">The new value for this device.</param>
        public virtual void UpdateValue([CanBeNull] IReadOnlyList<IValue> values)
        {
            // Null is ignored silently, and Phases and edit rights stay as they are.
            if (values == null)
            {
                return;
            }

            // Calls RaisePropertyChanged if value was updated
            if (ValueInfo.UpdateValue(ref values))
            {
                RaisePropertyChanged(nameof(ValueInfo));

                // Update if edit is allowed due to new references maybe being resolved now
                UpdateIsEditAllowed();
            }
        }

        /// <summary>
        /// Resets the value, raises a property changed and calls <see cref="UpdateIsEditAllowed"/>.
        /// </summary>
        public virtual void ResetValue()
        {
            // ResetValues runs only when a value exists, while edit rights are recomputed in every
            // case.
            if (!(ValueInfo.Value is null))
            {
                ValueInfo.ResetValues();
                RaisePropertyChanged(nameof(ValueInfo));
            }

            // Update if edit is allowed due to new references maybe being resolved now
            UpdateIsEditAllowed();
        }

        /// <summary>
        /// Overrides the <see cref="_IsForcingEnabled"/> property (called after connecting to a boiler).
        /// </summary>
        /// <param name="isEnabled">whether forcing is enabled in the boiler.</param>
        public virtual void OnIsForcingEnabledChanged(in bool isEnabled)
        {
            // Only the edit state is recomputed; IsOverwritable changes through
            // UpdateIsEditAllowed and only for overridable values.
            _IsForcingEnabled = isEnabled;

            UpdateIsEditAllowed();
        }

        /// <summary>
        /// Updates visibility of the <see cref="ComponentValueViewModel"/>.
        /// </summary>
        /// <param name="connection">
        /// The <see cref="IBoilerConnection"/> which will be used to check for visibility.
        /// </param>
        /// <returns>
        /// <see langword="null"/> if the visibility did not change.
        /// If visibility changed the new value is returned.
        /// If any error occurs <see langword="false"/> is returned.
        /// </returns>
        public bool? UpdateVisibility(IBoilerConnection connection)
        {
            if (!(connection is { }))
            {
                Logger.Error($"[{nameof(ComponentValueViewModel)}.{nameof(UpdateVisibility)}] Null argument.");

                return false;
            }

            // Hidden values keep their last IsEditable and edit state, and only visibility
            // changes.
            bool isVisible = connection.IsValueVisible(_ValueDescriptor);

            // Note: This must be evaluated before trying to open the edit dialog because the accessibility depends on this
            if (isVisible)
            {
                // Permissions are compared by their numeric enum values, so a higher current
                // permission level grants write access.
                IsEditable = (int)connection.StatusInfo.CurrentPermission >= (int)_ValueDescriptor.WritePermission;

                UpdateIsEditAllowed();
            }

            if (IsVisible != isVisible)
            {
                IsVisible = isVisible;
                return isVisible;
            }

            return null;
        }

        #region Properties

        /// <summary>
        /// Writes the backing field directly so the constructor raises no PropertyChanged.
        /// </summary>
        private void SetInitialProperties(in ValueAndDescriptor valueAndDescriptor, bool isForcingEnabled)
        {
            // set forcing if enabled by boiler config
            if (valueAndDescriptor.ValueDescriptor.IsOverridable && isForcingEnabled)
            {
                _BackingFieldIsOverwritable = true;
            }
            else
            {
                _BackingFieldIsOverwritable = false;
            }

            UpdateIsEditAllowed();
        }

        private void UpdateIsEditAllowed()
        {
            // IsEditable starts false, so right after construction only overridable values can
            // pass this first check.
            if (!(_BackingFieldIsEditable || _ValueDescriptor.IsOverridable))
            {
                IsEditAllowed = false;

                return;
            }

            // If value is still null it is uninitialized
            if (_ValueInfo.Value is null)
            {
                IsEditAllowed = false;

                return;
            }

            // If value is not initialized we don't want to edit it
            if (_ValueInfo.HasReferencedValues && !_ValueInfo.TryGetReferencedValues(out IReadOnlyList<IValue> refValues))
            {
                IsEditAllowed = false;

                return;
            }

            // If any limit is uninitialized that references another value we won't be able to edit it
            if (_HasLimits && _ValueInfo.HasReferencedLimits && !_ValueInfo.TryGetReferencedLimits(out _, out _))
            {
                IsEditAllowed = false;

                return;
            }

            // null-check in TryGetReferencedValues must be checked also because of time schedule - when the underlying value descriptor does not match
            if (_ValueInfo.ValueDescriptor is TimeScheduleValueDescriptor timeScheduleValueDescriptor
                && !_ValueInfo.TryGetReferencedValues(out refValues, true))
            {
                IsEditAllowed = false;

                return;
            }

            // For overridable values, editing depends only on forcing being enabled, not on the
            // write permission.
            if (_ValueDescriptor.IsOverridable)
            {
                IsOverwritable = _IsForcingEnabled;

                IsEditAllowed = _IsForcingEnabled;
                return;
            }

            IsEditAllowed = true;
        }

        #endregion

        protected async Task OpenValueEditDialogAsync([CanBeNull] object param=null)
        {
            // The guard uses the cached flags; UpdateVisibility must have run, or IsEditable stays
            // false.
            if ((!IsEditable && !IsOverwritable) || !IsEditAllowed)
            {
                return;
            }

            if (!(ConnectionHelper.GetBoilerConnectionFromCacheKey(CacheKey) is IBoilerConnection connection))
            {
                Logger.Error("[OpenValueEditDialogCommand] Could not fetch connection.");

                return;
            }

            using AbstractParameterEditDialogViewModel dialogViewModel =
                ParameterEditDialogViewModelFactory.CreateValueEditDialogViewModel(ValueInfo, connection, IsOverwritable, param);

            // ConfigureAwait(false) means any code added after this line may run off the UI
            // thread.
            await DialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the command that opens the edit dialog for the current <see cref="ValueInfo"/>.
        /// </summary>
        public IAsyncCommand OpenValueEditDialogCommand =>
            _BackingFieldOpenValueEditDialogCommand ??= new AsyncCommand(
                async () => await OpenValueEditDialogAsync().ConfigureAwait(true),
                this);
    }
}
