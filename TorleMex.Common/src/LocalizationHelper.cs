using System.Globalization;

namespace TorleMex.Utilities
{
    /// <summary>
    /// Region and language of the current culture, as two-letter ISO codes.
    /// </summary>
    public static class LocalizationHelper
    {
        public static string TwoLetterIsoRegionName
        {
            get { return RegionInfo.CurrentRegion.TwoLetterISORegionName; }
        }

        public static string TwoLetterIsoLanguageName
        {
            get { return CultureInfo.CurrentCulture.TwoLetterISOLanguageName; }
        }
    }
}
