using System.Text;

namespace RallaRen.Logging
{
    /// <summary>
    /// Keeps the sniffed log messages of a logging context in memory.
    /// </summary>
    public class LogSniffer : ILogSniffer
    {
        private readonly StringBuilder _buffer = new StringBuilder();

        public LogLevel LogLevel { get; set; }

        public void Append(string message)
        {
            _buffer.Append(message);
        }

        public void AppendLine(string message)
        {
            _buffer.AppendLine(message);
        }

        public void AppendFormat(string message, object[] args)
        {
            _buffer.AppendFormat(message, args).AppendLine();
        }

        public void Clear()
        {
            _buffer.Clear();
        }

        /// <summary>
        /// The sniffed text.
        /// </summary>
        public override string ToString()
        {
            return _buffer.ToString();
        }
    }
}
