/*
 * Passes value conversions through to ValueConversionUtil and adds the UI culture from the
 * application settings to the formatting calls. A handler on the settings updates the culture
 * whenever the UI culture setting changes. One shared instance is created on first use and kept
 * from then on.
 */
using System;
using System.Globalization;
using Communication.Common.Values;
using Communication.Plugin;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Settings;
using Visualization.App.Utils;

namespace Visualization.App.Model.Plugins
{
    /// <inheritdoc cref="IValueConversionUtil"/>
    internal sealed class ValueConversionUtilProxy : IValueConversionUtil
    {
        /// <summary>
        /// Created on the first call to Instance and returned on every later call.
        /// </summary>
        private static ValueConversionUtilProxy _Instance;
        private CultureInfo _CultureInfo;


        private ValueConversionUtilProxy()
        {
            ISettingsModel settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
            // The handler below keeps this field current, so formatting uses the culture in effect
            // at call time, not at construction.
            _CultureInfo = settingsModel.AppSettings.CultureSettings.UiCulture;

            settingsModel.AppSettings.OnUiCultureSettingsChanged += () =>
                                                                    {
                                                                        _CultureInfo = settingsModel.AppSettings.CultureSettings.UiCulture;
                                                                    };
        }


        public static ValueConversionUtilProxy Instance()
        {
            return _Instance ?? (_Instance = new ValueConversionUtilProxy());
        }


        public string ToString(in ValueAndDescriptor valueAndDescriptor)
        {
            return ValueConversionUtil.ToString(in valueAndDescriptor, _CultureInfo);
        }


        public string ToString(in DayOfWeek dayOfWeek)
        {
            // Returns the full day name in the current culture, for example "Monday" for
            // DayOfWeek.Monday in an English culture.
            return DateTimeFormatInfo.GetInstance(_CultureInfo).GetDayName(dayOfWeek);
        }


        public string ToStringWithUnit(in ValueAndDescriptor valueAndDescriptor)
        {
            return ValueConversionUtil.ToStringWithUnit(in valueAndDescriptor, _CultureInfo);
        }


        /// <summary>
        /// Unit text and the two conversions below take no culture argument.
        /// </summary>
        public string ToUnitString(in ValueAndDescriptor valueAndDescriptor)
        {
            return ValueConversionUtil.ToUnitString(in valueAndDescriptor);
        }


        public bool TryConvertToBooleanValue(in IValue value, out bool boolValue)
        {
            return ValueConversionUtil.TryConvertToBooleanValue(in value, out boolValue);
        }


        public bool TryConvertToNumericValue(in IValue value, out double numericValue)
        {
            return ValueConversionUtil.TryConvertToNumericValue(in value, out numericValue);
        }
    }
}
