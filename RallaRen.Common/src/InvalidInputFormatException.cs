/*
 * Unreadable-data error for malformed input that carries a prefixed message and no inner
 * exception.
 */
namespace RallaRen
{
    public class InvalidInputFormatException : UnreadableDataException
    {
        public InvalidInputFormatException(string message)
            : base( $"Invalid input format: {message}", null)
        { }
    }
}
