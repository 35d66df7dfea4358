/*
 * Exposes a trend line and its configuration object. ValueAt0 and ValueAt100 are written straight
 * into that object, and each change notifies the view and the validity. The values are valid when
 * ValueAt100 is strictly above ValueAt0 and LineThickness is above 0: 0 and 100 with thickness 1
 * passes, while 50 and 50 fails.
 */
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Config.Tabs;

namespace Visualization.App.ViewModel.Dialog.TrendSystem
{
    /// <summary>
    /// Edits a copy of a trend line's configuration: scale, offset, colour, thickness and axis.
    /// </summary>
    internal class TrendlineConfigurationDialogViewModel : AbstractConfirmDialogViewModel
    {
        public TrendlineConfigurationDialogViewModel(ITrendLine trendLine, TrendLineConfiguration trendLineConfiguration)
        {
            TrendLine = trendLine;
            TrendLineConfiguration = trendLineConfiguration;
        }

        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_CONFIGURE_TRENDLINE;

        public ITrendLine TrendLine { get; }

        public TrendLineConfiguration TrendLineConfiguration { get; }

        public double ValueAt0
        {
            get => TrendLineConfiguration.ValueAt0;
            set
            {
                TrendLineConfiguration.ValueAt0 = value;
                RaisePropertyChanged();
                RaiseValidityChanged();
            }
        }

        public double ValueAt100
        {
            get => TrendLineConfiguration.ValueAt100;
            set
            {
                TrendLineConfiguration.ValueAt100 = value;
                RaisePropertyChanged();
                RaiseValidityChanged();
            }
        }

        /// <summary>
        /// LineThickness is only read here; this class raises no validity event when it changes.
        /// </summary>
        public override bool AreAllFieldsValid => TrendLineConfiguration.ValueAt100 > TrendLineConfiguration.ValueAt0
                                                  && TrendLineConfiguration.LineThickness > 0;
    }
}
