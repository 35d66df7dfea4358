/*
 * Reads and writes entries of an IReadOnlyBundle through a binding whose ConverterParameter is
 * 'key' or 'key;default'. Convert looks the key up for a double, GridLength or string target, and
 * falls back to the default text when the bundle has no entry. ConvertBack leaves the bundle alone
 * and returns a SetBundleValueCommand holding the new value under the same key, and that command
 * becomes the value handed to the binding source. Failures are logged and return
 * Binding.DoNothing, so the other side keeps its value.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Logging;
using Visualization.App.ViewModel.ViewState;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.View.Helper.ValueConverters {
    internal sealed class BundleConverter : IValueConverter {

        /// <summary>
        /// Targets are matched by exact Type, so a nullable double or an object target reaches the
        /// not-implemented error.
        /// </summary>
        private static readonly Type TYPE_DOUBLE = typeof(double);
        private static readonly Type TYPE_GRID_LENGTH = typeof(GridLength);
        private static readonly Type TYPE_STRING = typeof(string);

        /// <summary>
        /// The converter is used with the invariant culture in both directions, so a stored 'Auto'
        /// or '2*' reads back the same on any machine.
        /// </summary>
        private static readonly GridLengthConverter GRID_LENGTH_CONVERTER = new GridLengthConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            IReadOnlyBundle bundle = value as IReadOnlyBundle;
            if (bundle == null) {
                Logger.Default().Error($"[BundleConverter.Convert] Did not provide a bundle!");
                return Binding.DoNothing;
            }

            string parameterString = parameter as string;
            if (parameterString == null) {
                Logger.Default().Error($"[BundleConverter.Convert] Invalid parameter!");
                return Binding.DoNothing;
            }

            // With empty entries dropped, 'Width;200' gives key 'Width' and default '200', while
            // ';200' makes '200' the key. Parts after the second are ignored.
            string[] paramArray = parameterString.Split(';', StringSplitOptions.RemoveEmptyEntries);
            if (paramArray.Length < 1 || string.IsNullOrEmpty(paramArray[0])) {
                Logger.Default().Error($"[BundleConverter.Convert] Did not provide a key!");
                return Binding.DoNothing;
            }

            string key = paramArray[0];

            if (targetType == TYPE_DOUBLE) {
                if (TryGetDouble(in bundle, in key, in paramArray, out double resultDouble)) {
                    return resultDouble;
                }
                return Binding.DoNothing;
            }

            if (targetType == TYPE_GRID_LENGTH) {
                if (TryGetGridLength(in bundle, in key, in paramArray, out GridLength resultGridLength)) {
                    return resultGridLength;
                }
                return Binding.DoNothing;
            }

            if (targetType == TYPE_STRING) {
                if (TryGetString(in bundle, in key, in paramArray, out string resultString)) {
                    return resultString;
                }
                return Binding.DoNothing;
            }

            Logger.Default().Error($"[BundleConverter.Convert] Target type {targetType?.Name} not implemented!");
            return Binding.DoNothing;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            string parameterString = parameter as string;
            if (parameterString == null) {
                Logger.Default().Error($"[BundleConverter.ConvertBack] Invalid parameter!");
                return Binding.DoNothing;
            }

            string[] paramArray = parameterString.Split(';', StringSplitOptions.RemoveEmptyEntries);
            if (paramArray.Length < 1 || string.IsNullOrEmpty(paramArray[0])) {
                Logger.Default().Error($"[BundleConverter.ConvertBack] Did not provide a key!");
                return Binding.DoNothing;
            }

            string key = paramArray[0];

            SetBundleValueCommand result = new SetBundleValueCommand();

            // ReSharper disable once SwitchStatementMissingSomeCases
            switch (value) {
                // A GridLength is stored as its invariant string, which matches TryGetGridLength
                // reading it back through TryGetString.
                case double doubleValue:
                    result.PutDouble(key, doubleValue);
                    break;
                case GridLength gridLengthValue:
                    result.PutString(key, GRID_LENGTH_CONVERTER.ConvertToInvariantString(gridLengthValue));
                    break;
                case string stringValue:
                    result.PutString(key, stringValue);
                    break;
                // Null and other value types are logged, and nothing is written back.
                default:
                    Logger.Default().Error($"[BundleConverter.ConvertBack] Conversion for {value?.GetType().Name} is not supported!");
                    return Binding.DoNothing;
            }

            return result;

        }

        /// <summary>
        /// The bundle entry wins. Otherwise the default text is parsed invariantly with
        /// NumberStyles.Float, so '0.5' and '1e3' parse but '0,5' and '1,000' do not. On failure
        /// the result is NaN and the method returns false, which Convert turns into DoNothing.
        /// </summary>
        private static bool TryGetDouble(in IReadOnlyBundle bundle, in string key, in string[] paramArray, out double result) {
            if (bundle.TryGetDouble(key, out result)) {
                return true;
            }

            if (paramArray.Length > 1 && double.TryParse(paramArray[1], NumberStyles.Float, CultureInfo.InvariantCulture, out result)) {
                return true;
            }

            Logger.Default().Error($"[BundleConverter.TryGetDouble] Failed to convert value '{(paramArray.Length > 1 ? paramArray[1] : null)}'!");
            result = double.NaN;
            return false;
        }

        private static bool TryGetGridLength(in IReadOnlyBundle bundle, in string key, in string[] paramArray, out GridLength result) {
            // A bundle entry always wins, even an empty one; an empty entry then fails the
            // emptiness check instead of falling back to the default. Only the default text is
            // trimmed.
            if (bundle.TryGetString(key, out string value) == false && paramArray.Length > 1) {
                value = paramArray[1].Trim();
            }

            if (string.IsNullOrEmpty(value)) {
                Logger.Default().Error($"[BundleConverter.TryGetGridLength] Cannot convert empty value!");
            } else {
                try {
                    // Text the converter cannot read, such as 'abc', throws. The exception is
                    // logged and false is returned, so it does not reach the binding.
                    object directResult = GRID_LENGTH_CONVERTER.ConvertFromInvariantString(value);

                    if (directResult is GridLength directGridLength) {
                        result = directGridLength;
                        return true;
                    }

                    Logger.Default().Error($"[BundleConverter.TryGetGridLength] Converter returned unexpected type {directResult?.GetType().Name}");
                } catch (Exception exc) {
                    Logger.Default().Error($"[BundleConverter.TryGetGridLength] Failed to convert value '{value}'!", exc);
                }
            }

            result = default;
            return false;
        }

        /// <summary>
        /// This never fails: it uses the bundle entry, else the untrimmed default (' Hi' from 'key;
        /// Hi'), else an empty string. A string target therefore never gets DoNothing for a missing
        /// key.
        /// </summary>
        private static bool TryGetString(in IReadOnlyBundle bundle, in string key, in string[] paramArray, out string result) {
            if (bundle.TryGetString(key, out result)) {
                return true;
            }

            if (paramArray.Length > 1) {
                result = paramArray[1];
                return true;
            }

            result = string.Empty;
            return true;
        }
    }
}
