/*
 * Switches the current thread to a copy of its culture that uses '.' as the decimal separator,
 * then later puts back the culture saved before the first switch; RestoreCulture does nothing
 * until SetCulture has run.
 */
using System.Globalization;

namespace Parallax.Helpers
{
    public class CultureDecimalHelper
    {
        private static CultureInfo _originalCultureInfo;

        public static void SetCulture()
        {
            // Only the first call saves the culture and the field is never cleared, so
            // RestoreCulture always returns to that first culture.
            if (_originalCultureInfo == null)
            {
                _originalCultureInfo = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            }
            CultureInfo tempCultureInfo = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            tempCultureInfo.NumberFormat.CurrencyDecimalSeparator = ".";
            tempCultureInfo.NumberFormat.NumberDecimalSeparator = ".";
            tempCultureInfo.NumberFormat.PercentDecimalSeparator = ".";
            System.Threading.Thread.CurrentThread.CurrentCulture = tempCultureInfo;
        }

        public static void RestoreCulture()
        {
            if (_originalCultureInfo != null)
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = _originalCultureInfo;
            }
        }
    }
}
