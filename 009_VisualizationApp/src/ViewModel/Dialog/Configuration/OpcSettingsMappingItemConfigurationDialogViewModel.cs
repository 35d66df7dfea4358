/*
 * Backs the dialog that edits one mapped OPC value. The constructor keeps the object returned by
 * the configuration's Clone, and each property reads and writes that object and raises
 * PropertyChanged; GetConfiguration hands out another Clone of it. Because the object passed in is
 * not the one being edited, Cancel needs no undo, and the caller takes the result from
 * GetConfiguration after OK.
 */
using System.Collections.Generic;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Plugins.OpcServer.Config;

namespace Visualization.App.ViewModel.Dialog.Configuration
{
    /// <summary>
    /// Edits a copy of the OPC configuration of one mapped value: position, caption, instrument range and unit.
    /// </summary>
    internal class OpcSettingsMappingItemConfigurationDialogViewModel : AbstractConfirmDialogViewModel
    {
        private readonly StaticNodeConfiguration _Configuration;

        public OpcSettingsMappingItemConfigurationDialogViewModel(StaticNodeConfiguration configuration, IList<int> availablePositions)
        {
            _Configuration = configuration.Clone();
            AvailablePositions = availablePositions;
        }

        public override string WindowTitle => ViewLocalizationManager.Instance.DIAG_OPC_CONFIG_WINDOW_TITLE;

        /// <summary>
        /// The free positions the value can move to.
        /// </summary>
        public IList<int> AvailablePositions { get; }

        public int Position
        {
            get => _Configuration.Position;
            set
            {
                _Configuration.Position = value;
                RaisePropertyChanged();
            }
        }

        public string Caption
        {
            get => _Configuration.Caption;
            set
            {
                _Configuration.Caption = value;
                RaisePropertyChanged();
            }
        }

        public double InstrumentRangeMin
        {
            get => _Configuration.InstrumentRangeMin;
            set
            {
                _Configuration.InstrumentRangeMin = value;
                RaisePropertyChanged();
                // Both range bounds also raise a validity change, since either one can make
                // OkCommand's check pass or fail.
                RaiseValidityChanged();
            }
        }

        public double InstrumentRangeMax
        {
            get => _Configuration.InstrumentRangeMax;
            set
            {
                _Configuration.InstrumentRangeMax = value;
                RaisePropertyChanged();
                RaiseValidityChanged();
            }
        }

        public string Unit
        {
            get => _Configuration.Unit;
            set
            {
                _Configuration.Unit = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// The comparison is strict: min 0 with max 100 is valid, while min 50 with max 50, or a
        /// min above the max, keeps OK from ending the dialog.
        /// </summary>
        public override bool AreAllFieldsValid => InstrumentRangeMax > InstrumentRangeMin;

        /// <summary>
        /// The edited configuration.
        /// </summary>
        public StaticNodeConfiguration GetConfiguration()
        {
            // Returns what Clone gives rather than the edited object itself.
            return _Configuration.Clone();
        }
    }
}
