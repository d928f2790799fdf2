/*
 * WPF value converter that turns three reference-related enums into display labels, choosing the
 * mapping by the runtime type of the value and ignoring the target type. UriMatchType labels merge
 * each plain and encoded variant, ReferenceStatus maps to its own name, and ReferenceSource merges
 * both database sources into "Database". Null and values of any other type pass through unchanged,
 * and so does everything given to ConvertBack.
 */
using System;
using System.Windows.Data;

namespace RallaRen.Longitude.PreviewChecker.Converters
{
    [ValueConversion(typeof(BLL.Entities.UriMatchType), typeof(string))]
    [ValueConversion(typeof(BLL.Entities.ReferenceStatus), typeof(string))]
    [ValueConversion(typeof(BLL.Entities.ReferenceSource), typeof(string))]
    public class ReferenceTypesConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null is returned as is, so the GetType calls below never see it.
            if (value == null)
                return value;

            // Types are compared exactly, so a boxed integer with the same number is not treated
            // as a UriMatchType and passes through unchanged.
            if (value.GetType() == typeof(BLL.Entities.UriMatchType))
            {
                switch ((BLL.Entities.UriMatchType)value)
                {
                    // Several match types share one label. Full-URI matches, plain or encoded, count as
                    // exact.
                    case BLL.Entities.UriMatchType.FullUri:
                    case BLL.Entities.UriMatchType.FullUriEncoded:
                        return "Exact match";
                    // Alternate-mapping matches share one label whether or not they were encoded.
                    case BLL.Entities.UriMatchType.AamMatch:
                    case BLL.Entities.UriMatchType.AamMatchEncoded:
                        return "Match by alternate mapping";
                    // A match on path and query alone, plain or encoded, is reported as partial.
                    case BLL.Entities.UriMatchType.PathAndQuery:
                    case BLL.Entities.UriMatchType.PathAndQueryEncoded:
                        return "Partial match";
                    case BLL.Entities.UriMatchType.None:
                        return "No match";
                    // A value with no named case gets a fallback label instead of an exception.
                    default:
                        return "Unknown match";
                }
            }
            else if (value.GetType() == typeof(BLL.Entities.ReferenceStatus))
            {
                // Each named status maps to its own name; any other value falls to "Unknown
                // status".
                switch ((BLL.Entities.ReferenceStatus)value)
                {
                    case BLL.Entities.ReferenceStatus.Error:
                        return "Error";
                    case BLL.Entities.ReferenceStatus.Info:
                        return "Info";
                    case BLL.Entities.ReferenceStatus.Success:
                        return "Success";
                    default:
                        return "Unknown status";
                }
            }
            else if (value.GetType() == typeof(BLL.Entities.ReferenceSource))
            {
                switch ((BLL.Entities.ReferenceSource)value)
                {
                    // Both database sources get the same label, so the displayed text cannot tell
                    // them apart.
                    case BLL.Entities.ReferenceSource.ConfigurationDatabase:
                    case BLL.Entities.ReferenceSource.PreviewCacheDatabase:
                        return "Database";
                    case BLL.Entities.ReferenceSource.ConversionLog:
                        return "Conversion logs";
                    case BLL.Entities.ReferenceSource.FastProxyServiceLog:
                        return "FastProxyService logs";
                    case BLL.Entities.ReferenceSource.SpsMonitoringServiceLog:
                        return "SpsMonitoringService logs";
                    case BLL.Entities.ReferenceSource.TempFolder:
                        return "Temp folder";
                    case BLL.Entities.ReferenceSource.IncomingFolder:
                        return "Incoming folder";
                    case BLL.Entities.ReferenceSource.TransferFolder:
                        return "Transfer folder";
                    // A value with no named case gets a fallback label.
                    default:
                        return "Unknown source";
                }
            }
            else
                return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns the label as given; no mapping back to an enum value is made.
            return value;
        }

        #endregion
    }
}
