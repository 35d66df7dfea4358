/*
 * Backs one numbered slot in the OPC server value mapping list, pairing a stored
 * StaticNodeConfiguration with the IValueDescriptor it refers to and deriving the bound display
 * properties from that pair in UpdateProperties. A slot is filled by dropping a selection item
 * from the same source, by MoveConfigurationTo from another slot, or through the edit dialog. It
 * is cleared through the confirmed delete command. Whenever both the configuration and the
 * descriptor are present, their IDs must match, and the two setters enforce this. Every change is
 * reported to the owning IMappingItemListContainer, which also supplies the free positions and
 * carries out position moves.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Communication.Common.Caching;
using Communication.Common.Values;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Plugins.OpcServer.Config;
using Visualization.App.ViewModel.Dialog.Configuration;
using Visualization.App.ViewModel.Dialog.Generic;

namespace Visualization.App.ViewModel.SubContent.Configuration.OpcServer
{
    /// <summary>
    /// Position is fixed for the life of an instance; only the configuration and descriptor pairing
    /// held in the slot changes.
    /// </summary>
    internal class OpcSettingsMappingItemViewModel : BaseViewModel
    {
        #region Constants

        /// <summary>
        /// Drop uses these fallbacks when the descriptor has no default trend scale. An emptied
        /// slot resets only the minimum to its default; the maximum is set to 0.
        /// </summary>
        private const int DEFAULT_INSTRUMENT_RANGE_MIN = 0;
        private const int DEFAULT_INSTRUMENT_RANGE_MAX = 100;

        #endregion

        #region Fields

        /// <summary>
        /// Used only as the language context for localizing caption and unit in the valid branch of
        /// UpdateProperties.
        /// </summary>
        private readonly ConnectionCacheKey _CacheKey;
        /// <summary>
        /// CanDrop compares this against the drag data's SourceIdentifier, so values dragged from a
        /// different source are rejected.
        /// </summary>
        private readonly string _SourceIdentifier;
        /// <summary>
        /// Receives the dirty and assigned-values notifications, supplies the positions offered by
        /// the edit dialog, and performs position moves.
        /// </summary>
        private readonly IMappingItemListContainer _Container;

        /// <summary>
        /// Emptiness depends on this configuration: the slot is empty when it is null or its
        /// AssignedId is blank.
        /// </summary>
        private StaticNodeConfiguration _AssignedConfig;
        /// <summary>
        /// A configuration without a descriptor is shown as invalid. When both are set, this
        /// descriptor's Id equals _AssignedConfig.AssignedId.
        /// </summary>
        private IValueDescriptor _ActualValueDescriptor;

        /// <summary>
        /// The constructor's UpdateProperties call overwrites these initial values. A new slot
        /// therefore ends up empty, with a range of 0 to 0 rather than 0 to 100.
        /// </summary>
        private bool _BackingFieldIsEmpty = true;
        private string _BackingFieldCaption = string.Empty;
        private string _BackingFieldUnit = string.Empty;
        private double _BackingFieldInstrumentRangeMin;
        private double _BackingFieldInstrumentRangeMax = 100;
        private bool _BackingFieldIsValid = true;
        private string _BackingFieldAssignedId;

        private IAsyncCommand _BackingFieldOpenValueEditDialogCommand;
        private IAsyncCommand _BackingFieldDeleteStaticValueMappingCommand;

        #endregion

        #region Properties

        /// <summary>
        /// Returns whether this item has any configuration assigned
        /// </summary>
        public bool IsEmpty
        {
            get => _BackingFieldIsEmpty;
            private set
            {
                // The equality guard keeps PropertyChanged from firing when UpdateProperties
                // writes an unchanged value.
                if (_BackingFieldIsEmpty == value) return;

                _BackingFieldIsEmpty = value;

                RaisePropertyChanged(nameof(IsEmpty));
            }
        }

        /// <summary>
        /// Gets the position / slot of this item
        /// </summary>
        public int Position { get; }

        /// <summary>
        /// Gets the caption / label
        /// </summary>
        public string Caption
        {
            get => _BackingFieldCaption;
            private set
            {
                if (_BackingFieldCaption == value) return;

                _BackingFieldCaption = value;

                RaisePropertyChanged(nameof(Caption));
            }
        }

        /// <summary>
        /// Gets the unit abbreviation
        /// </summary>
        public string Unit
        {
            get => _BackingFieldUnit;
            private set
            {
                if (_BackingFieldUnit == value) return;

                _BackingFieldUnit = value;

                RaisePropertyChanged(nameof(Unit));
            }
        }

        /// <summary>
        /// Gets the instrument range minimum value
        /// </summary>
        public double InstrumentRangeMin
        {
            get => _BackingFieldInstrumentRangeMin;
            // Unlike the other setters, this one and the maximum setter have no equality guard.
            // Each UpdateProperties run therefore raises PropertyChanged for both range
            // properties.
            private set
            {
                _BackingFieldInstrumentRangeMin = value;

                RaisePropertyChanged(nameof(InstrumentRangeMin));
            }
        }

        /// <summary>
        /// Gets the instrument range maximum value
        /// </summary>
        public double InstrumentRangeMax
        {
            get => _BackingFieldInstrumentRangeMax;
            private set
            {
                _BackingFieldInstrumentRangeMax = value;

                RaisePropertyChanged(nameof(InstrumentRangeMax));
            }
        }

        /// <summary>
        /// Gets whether this item has a valid configuration assigned
        /// </summary>
        public bool IsValid
        {
            get => _BackingFieldIsValid;
            private set
            {
                if (_BackingFieldIsValid == value) return;

                _BackingFieldIsValid = value;

                RaisePropertyChanged(nameof(IsValid));
            }
        }

        /// <summary>
        /// Gets the assigned ID of the configuration mapped to this item
        /// </summary>
        public string AssignedId
        {
            get => _BackingFieldAssignedId;
            private set
            {
                if (_BackingFieldAssignedId == value) return;

                _BackingFieldAssignedId = value;

                RaisePropertyChanged(nameof(AssignedId));
            }
        }

        #endregion

        #region Construction

        /// <summary>
        /// Both sourceIdentifier and container are required, and the slot starts empty until a
        /// configuration is assigned.
        /// </summary>
        public OpcSettingsMappingItemViewModel(int position, string sourceIdentifier, ConnectionCacheKey cacheKey, IMappingItemListContainer container)
        {
            Position = position;
            _CacheKey = cacheKey;
            _SourceIdentifier = sourceIdentifier ?? throw new ArgumentNullException(nameof(sourceIdentifier));
            _Container = container ?? throw new ArgumentNullException(nameof(container));

            // Aligns the backing fields with the empty state before any binding reads them.
            UpdateProperties();
        }

        #endregion

        #region Methods

        public override Task OnResumeAsync()
        {
            // NOP
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            // NOP
            return Task.CompletedTask;
        }

        /// <summary>
        /// Assigns a configuration to this view model
        /// </summary>
        /// <param name="configuration">The configuration to assign</param>
        /// <exception cref="InvalidOperationException">Thrown if a configuration with a different Assigned ID has already been assigned</exception>
        public void SetConfiguration(StaticNodeConfiguration configuration)
        {
            // The ID check applies only when both sides are non-null, so passing null is always
            // accepted. That is how RemoveAssignedValueConfiguration clears the slot.
            if (_ActualValueDescriptor != null && configuration != null && _ActualValueDescriptor.Id != configuration.AssignedId)
            {
                throw new InvalidOperationException("Cannot assign a configuration with a different ID than the assigned value descriptor!");
            }

            _AssignedConfig = configuration;

            UpdateProperties();
        }

        /// <summary>
        /// Assigns a value descriptor to this view model
        /// </summary>
        /// <param name="descriptor">The value descriptor to assign</param>
        /// <exception cref="InvalidOperationException">Thrown if the value descriptor ID does not match the assigned configurations ID</exception>
        public void SetValueDescriptor(IValueDescriptor descriptor)
        {
            // Mirrors the check in SetConfiguration. To switch to a different ID, the slot must be
            // cleared first, as MoveConfigurationTo does with its target.
            if (descriptor != null && _AssignedConfig != null && descriptor.Id != _AssignedConfig.AssignedId)
            {
                throw new InvalidOperationException("Cannot assign a value descriptor with a different ID than the configuration!");
            }

            _ActualValueDescriptor = descriptor;

            UpdateProperties();
        }

        /// <summary>
        /// Removes the assigned value descriptor and configuration
        /// </summary>
        public void RemoveAssignedValueConfiguration()
        {
            // Each setter runs UpdateProperties. Clearing the descriptor first briefly leaves a
            // configuration without a descriptor, so IsValid goes false before
            // SetConfiguration(null) makes the slot empty and valid again.
            SetValueDescriptor(null);
            SetConfiguration(null);
        }

        /// <summary>
        /// Gets the <see cref="StaticNodeConfiguration"/>, or <c>null</c> if this item is empty.
        /// </summary>
        /// <returns></returns>
        public StaticNodeConfiguration GetConfiguration()
        {
            // Empty slots yield null, which callers such as MoveConfigurationTo rely on.
            if (IsEmpty)
            {
                return null;
            }

            // The result is built from the displayed properties rather than the stored object. For
            // a valid slot, the caption and unit are therefore the descriptor's localized texts,
            // and Position is always this slot's own.
            return new StaticNodeConfiguration
            {
                Position = Position,
                Caption = Caption,
                InstrumentRangeMin = InstrumentRangeMin,
                InstrumentRangeMax = InstrumentRangeMax,
                Unit = Unit,
                AssignedId = _AssignedConfig?.AssignedId // Don't use AssignedId here, in case AssignedId and the actual value descriptor have different values
            };
        }

        /// <summary>
        /// Only empty slots accept a drop, and only DragDropData from the same source identifier.
        /// Any other object type is refused.
        /// </summary>
        public bool CanDrop(object dragData)
        {
            if (!IsEmpty)
            {
                return false;
            }

            return dragData is OpcSettingsSelectionItemViewModel.DragDropData data && data.SourceIdentifier == _SourceIdentifier;
        }

        public void Drop(object dragData)
        {
            // Drop repeats the CanDrop check, so a refused drop is logged and leaves the slot
            // unchanged.
            if (!CanDrop(dragData))
            {
                Logger.Error($"[{nameof(OpcSettingsMappingItemViewModel)}.{nameof(Drop)}] {nameof(CanDrop)}() returned false!");
                return;
            }

            var ddData = (OpcSettingsSelectionItemViewModel.DragDropData)dragData;

            var languageManager = SimpleIoc.Default.GetInstance<ILanguageManager>();

            var caption = languageManager.GetString(ddData.ValueDescriptor.FullQualifiedCaptionTextId, ddData.ConnectionCacheKey);
            // For example, a descriptor without DefaultTrendScaleInfo gets a range of 0 to 100.
            // With scale info, its 0% and 100% values are used.
            var instrumentRangeMin = ddData.ValueDescriptor.DefaultTrendScaleInfo?.ValueAt0Percent ?? DEFAULT_INSTRUMENT_RANGE_MIN;
            var instrumentRangeMax = ddData.ValueDescriptor.DefaultTrendScaleInfo?.ValueAt100Percent ?? DEFAULT_INSTRUMENT_RANGE_MAX;

            // Without a unit text ID, the unit stays an empty string instead of being looked up.
            var unit = string.Empty;
            var unitTextId = ddData.ValueDescriptor.UnitTextId;
            if (unitTextId != null)
            {
                unit = languageManager.GetString(
                    unitTextId,
                    ddData.ConnectionCacheKey);
            }

            var config = new StaticNodeConfiguration
            {
                AssignedId = ddData.ValueDescriptor.Id,
                Caption = caption,
                InstrumentRangeMin = instrumentRangeMin,
                InstrumentRangeMax = instrumentRangeMax,
                Unit = unit,
                Position = Position
            };

            // The configuration is set before the descriptor. Both carry
            // ddData.ValueDescriptor.Id, so neither ID check throws, and the slot passes from
            // invalid to valid between the two calls.
            SetConfiguration(config);
            SetValueDescriptor(ddData.ValueDescriptor);
            // Unlike a move, a drop also reports a change in the set of assigned values.
            _Container.NotifyIsDirty();
            _Container.NotifyAssignedValuesChanged();
        }

        /// <summary>
        /// Moves the configuration to the given target
        /// </summary>
        /// <param name="target">The target</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="target" /> is <c>null</c></exception>
        /// <exception cref="InvalidOperationException">Thrown if this item is empty</exception>
        public void MoveConfigurationTo(OpcSettingsMappingItemViewModel target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (IsEmpty) throw new InvalidOperationException("Cannot move an empty item!");

            // GetConfiguration rebuilds the data from the displayed properties, so the moved
            // caption and unit are those currently shown here.
            var actualConfiguration = GetConfiguration();
            var actualDescriptor = _ActualValueDescriptor;

            if (actualConfiguration == null) throw new InvalidOperationException("Cannot move a null configuration!");

            // The copied configuration takes the target's slot number, because GetConfiguration
            // stamped it with this slot's position.
            actualConfiguration.Position = target.Position;
            // Clearing the target first keeps the following setters from throwing on an ID
            // mismatch with whatever the target held before.
            target.RemoveAssignedValueConfiguration();
            target.SetConfiguration(actualConfiguration);
            target.SetValueDescriptor(actualDescriptor);
            // The target's own container is notified, and the source's container is notified
            // separately after this slot is cleared.
            target._Container.NotifyIsDirty();

            RemoveAssignedValueConfiguration();
            _Container.NotifyIsDirty();
        }

        private async Task OpenEditValueConfigurationDialogAsync()
        {
            if (IsEmpty) return; // Prevent editing of empty item

            var config = GetConfiguration();
            // The clone is a snapshot taken before the dialog receives config. It is used
            // afterwards to detect whether anything changed.
            var copy = config?.Clone();

            var dialogViewModel = new OpcSettingsMappingItemConfigurationDialogViewModel(config, _Container.GetAvailablePositions());
            var result = await DialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(true);

            if (result != DialogResult.OK) return;

            var returned = dialogViewModel.GetConfiguration();

            // Despite its name, oldPosition holds the position chosen in the dialog, taken from
            // the returned configuration.
            var oldPosition = returned.Position;
            
            // If the returned configuration equals the snapshot, including its position, nothing
            // is stored and the container is not marked dirty.
            if (returned.Equals(copy))
            {
                return; // Nothing changed, skip updating
            }

            if (string.IsNullOrEmpty(returned.AssignedId))
            {
                throw new Exception("No value ID assigned in the new configuration!"); // This should never happen actually
            }

            // The edited configuration is first stored at this slot, and any relocation is
            // delegated to the container afterwards.
            var newConfig = returned.Clone();
            newConfig.Position = Position; // Update the configs position to this VM's position

            // Update configuration
            SetConfiguration(newConfig);
            _Container.NotifyIsDirty();

            // For example, a slot at position 3 whose dialog returns position 5 stores the edit at
            // 3 and then calls MoveValueMapping(3, 5).
            if (oldPosition != Position)
            {
                _Container.MoveValueMapping(Position, oldPosition);
            }
        }

        /// <summary>
        /// Returns true only when the user answers Yes to the warning. For an empty slot, it
        /// returns false without showing a dialog.
        /// </summary>
        private async Task<bool> ConfirmDeletionAsync()
        {
            if (IsEmpty)
            {
                return false;
            }
            
            var title = ViewLocalizationManager.Instance.TXT_OPC_REMOVE_VALUE_TOOLTIP;
            var message = ViewLocalizationManager.Instance.DIAG_OPC_REMOVE_VALUE_CONFIRM_MSG;

            var vm = GenericDialogViewModel
                     .FromWarning(title, message)
                     .SetDisplayButtons(MessageBoxButton.YesNo)
                     .Build();

            // The continuation after this await only compares the dialog result, so it does not
            // need the captured context.
            return await SimpleIoc
                         .Default
                         .GetInstance<IDialogController>()
                         .ShowDialogAsync(vm)
                         .ConfigureAwait(false) == DialogResult.Yes;
        }

        /// <summary>
        /// Updates properties depending on the assigned configurations and value descriptors
        /// </summary>
        private void UpdateProperties()
        {
            // The fields are read into locals once, so all three branches work from the same pair.
            var descriptor = _ActualValueDescriptor;
            var config = _AssignedConfig;

            // Empty item
            if (config == null || string.IsNullOrWhiteSpace(config.AssignedId))
            {
                // Empty slots report IsValid as true, so only slots with a configuration but no
                // descriptor are flagged as invalid.
                IsEmpty = true;
                IsValid = true;

                Caption = null;
                Unit = null;
                InstrumentRangeMin = DEFAULT_INSTRUMENT_RANGE_MIN;
                InstrumentRangeMax = 0;
                AssignedId = null;
            }
            // Invalid item -- Configuration is assigned, but the descriptor is null
            else if (descriptor == null)
            {
                // Without a descriptor, the stored caption and unit are shown as they are, with
                // null replaced by an empty string.
                IsEmpty = false;
                IsValid = false;

                Caption = config.Caption ?? string.Empty;
                Unit = config.Unit ?? string.Empty;
                InstrumentRangeMin = config.InstrumentRangeMin;
                InstrumentRangeMax = config.InstrumentRangeMax;
                AssignedId = config.AssignedId;
            }
            // Valid item
            else
            {
                // The caption and unit come from the descriptor's text IDs, localized with this
                // slot's cache key. The range and AssignedId still come from the configuration.
                var languageManager = SimpleIoc.Default.GetInstance<ILanguageManager>();

                IsEmpty = false;
                IsValid = true;

                Caption = languageManager.GetString(descriptor.FullQualifiedCaptionTextId, _CacheKey) ?? string.Empty;

                var unitTextId = descriptor.UnitTextId;
                if (unitTextId == null)
                {
                    Unit = string.Empty;
                }
                else
                {
                    Unit = languageManager.GetString(unitTextId, _CacheKey) ?? string.Empty; ;
                }

                InstrumentRangeMin = config.InstrumentRangeMin;
                InstrumentRangeMax = config.InstrumentRangeMax;
                AssignedId = config.AssignedId;
            }
        }
        #endregion

        #region Commands

        /// <summary>
        /// The command is created on first access and reused after that. The IsEmpty guard repeats
        /// the check inside OpenEditValueConfigurationDialogAsync.
        /// </summary>
        public IAsyncCommand EditValueConfigurationDialogCommand => _BackingFieldOpenValueEditDialogCommand ??=
            new AsyncCommand(async () => 
            {
                if (IsEmpty) return; // Prevent editing of empty item

                await OpenEditValueConfigurationDialogAsync().ConfigureAwait(true);
            }, this);

        /// <summary>
        /// After a confirmed deletion, the slot is cleared and the container is told both that the
        /// mapping is dirty and that the set of assigned values changed.
        /// </summary>
        public IAsyncCommand DeleteStaticValueMappingCommand => _BackingFieldDeleteStaticValueMappingCommand ??=
            new AsyncCommand(async () =>
            {
                if (IsEmpty) return; // Prevent deletion of empty item

                if (await ConfirmDeletionAsync().ConfigureAwait(true))
                {
                    RemoveAssignedValueConfiguration();
                    _Container.NotifyIsDirty();
                    _Container.NotifyAssignedValuesChanged();
                }
            }, this);

        #endregion
    }
}
