/*
 * WPF value converter that turns a DocumentStatus into either a brush or a description, choosing
 * between them by the requested target type. A Brush target gets green for an available preview,
 * red for a conversion error or any unlisted value, and black for every other listed status. Any
 * other target type gets a sentence describing the status, and ConvertBack returns its input
 * unchanged.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using RallaRen.Longitude.PreviewChecker.BLL.Entities;

namespace RallaRen.Longitude.PreviewChecker.Converters
{
    [ValueConversion(typeof(DocumentStatus), typeof(Brush))]
    [ValueConversion(typeof(DocumentStatus), typeof(string))]
    public class DocumentStatusConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only an exact Brush target gets a colour; a target of object or string goes to the
            // text branch.
            if (targetType == typeof(Brush))
            {
                // The value must be a boxed DocumentStatus; the unboxing cast throws for null or
                // for any other type.
                switch ((DocumentStatus)value)
                {
                    case DocumentStatus.StayingInIncomingFolder:
                    case DocumentStatus.ProcessedWithSuccessNoPreview:
                    case DocumentStatus.StayingInTempFolder:
                    case DocumentStatus.StayingInTransferFolder:
                    case DocumentStatus.NotFound:
                        return Brushes.Black;
                    case DocumentStatus.PreviewAvailable:
                        return Brushes.Green;
                    case DocumentStatus.ProcessedWithError:
                        return Brushes.Red;
                    // A value with no named case, such as an integer cast to DocumentStatus, is
                    // shown in red like a conversion error.
                    default:
                        return Brushes.Red;
                }
            }
            else
            {
                switch ((DocumentStatus)value)
                {
                    case DocumentStatus.NotFound:
                        return "Document not found in the system";
                    case DocumentStatus.PreviewAvailable:
                        return "Preview is available";
                    case DocumentStatus.ProcessedWithSuccessNoPreview:
                        return "Document was successfully processed; preview wasn't generated (due to import rules or content type)";
                    case DocumentStatus.ProcessedWithError:
                        return "Document conversion failed";
                    case DocumentStatus.StayingInTempFolder:
                        return "Document waiting for conversion in Temp folder";
                    case DocumentStatus.StayingInIncomingFolder:
                        return "Document waiting for conversion in Incoming folder";
                    case DocumentStatus.StayingInTransferFolder:
                        return "Document stays in Transfer folder";
                    // A value with no named case gets a generic text instead of an exception.
                    default:
                        return "Status of the document is unknown";
                }
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns the brush or text as given; no mapping back to a DocumentStatus is made.
            return value;
        }

        #endregion
    }
}
