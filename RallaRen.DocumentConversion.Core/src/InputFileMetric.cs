/*
 * Records basic facts about one input file: its size, its page count and its format, which the
 * file-name constructor finds from the extension through InputFormatProvider. The parameterless
 * constructor starts with Unknown format and zero size; PageCount starts at zero in both
 * constructors.
 */
namespace RallaRen.DocumentConversion
{
    /// <summary>
    /// the base metrics class for file
    /// </summary>
    public class InputFileMetric
    {
        public InputFileMetric()
        {
            FileFormat = InputFormat.Unknown;
            FileSize = 0;
        }

        public InputFileMetric(string fileName, long fileSize)
        {
            // An unrecognised, empty or malformed name yields InputFormat.Unknown rather than an
            // exception.
            FileFormat = InputFormatProvider.FromFileName(fileName);
            FileSize = fileSize;
        }

        public int PageCount
        {
            get;
            set;
        }

        public long FileSize
        {
            get;
            set;
        }

        public InputFormat FileFormat
        {
            get;
            set;
        }
    }
}
