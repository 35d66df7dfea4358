/*
 * Exposes the UI culture both as a CultureInfo and as its culture code string. Only the code can
 * be set through this contract.
 */
using System.Globalization;

namespace Common.Settings
{
    public interface ICultureSettings
    {
        CultureInfo UiCulture { get; }

        string UiCultureCode { get; set; }
    }
}
