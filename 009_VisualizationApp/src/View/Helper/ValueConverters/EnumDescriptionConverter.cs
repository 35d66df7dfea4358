/*
 * Shows an enum member by the text of its Description attribute, found by reflection on the
 * member's field; conversion back always yields an empty string.
 */
using System;
using System.ComponentModel;
using System.Windows.Data;

namespace Visualization.App.View.Helper.ValueConverters
{
    public class EnumDescriptionConverter : IValueConverter
    {
        private string GetEnumDescription(Enum enumObj)
        {
            object[] attrib = enumObj.GetType().GetField(enumObj.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);

            // Only DescriptionAttribute instances are read, and a member without one
            // shows its name.
            return attrib.Length == 0 ? enumObj.ToString() : ((DescriptionAttribute)attrib[0]).Description;
        }

        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or non-enum value throws here or on GetType. An undefined number such as 99,
            // or a flag combination, has no matching field, so GetField returns null. Each of
            // these cases is logged to the console and shows an empty string.
            try
            {
                Enum myEnum = (Enum)value;
                return GetEnumDescription(myEnum);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            return string.Empty;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
