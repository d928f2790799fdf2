#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RallaRen.Objects;

#endregion

namespace RallaRen.Converters.PDF.Parsers
{
    /// <summary>
    ///   Builds a Dictionary object based on a given string.
    /// </summary>
    internal class DictionaryParser
    {
        /// <summary>
      ///   Initializes a new instance of the DictionaryParser class.
      /// </summary>
      /// <param name="content">The PDF document content.</param>
        public DictionaryParser(string content)
        {
            _content = content;
        }

        /// <summary>
        ///   Builds a Dictionary object based on the given content starting at position crtPos.
        /// </summary>
        /// <param name = "crtPos">The crt pos</param>
      /// <returns>A newly created dictionary representing the parsed dictionary.</returns>
        public Dictionary<string, object> Parse(ref int crtPos)
        {
            // Each call resets the result and token state, so one parser can be reused for several
            // dictionaries in the same content.
            _result = new Dictionary<string, object>();

            _currentToken = new StringBuilder();
            _currentKey = null;

            // The loop stops once the token built so far is exactly ">>", so crtPos ends just past
            // the closing ">>".
            while ( crtPos < _content.Length && _currentToken.ToString() != PDFConstants.DictionaryEnd )
            {
                // Whitespace, '/' and a '>' not following another '>' each end the token before
                // the char is appended. This keeps "/Name" and ">>" as whole tokens.
                if (char.IsWhiteSpace(_content[crtPos]) || _content[crtPos] == '/' || (_content[crtPos] == '>' && _currentToken.ToString() != ">")  )
                {
                    HandleCurrentToken();
                }

                _currentToken.Append(_content[crtPos]);
                crtPos++;
            }

            // The trailing ">>" token is flushed here; with no key pending it becomes a dangling
            // key that is dropped.
            HandleCurrentToken();
            
            return _result;
        }


      // Handles the current token:
      // first set it as a key, then the next one will be the value for that key
        private void HandleCurrentToken()
        {
            // Separators that come one after another produce empty tokens, which are ignored so
            // they do not shift the key/value pairing.
            if (_currentToken.Length <= 0) return;

            var token = _currentToken.ToString().Trim();

          // Tokens alternate between key and value, so a nested dictionary or an array spanning
          // several tokens will misalign the pairs.
          if (_currentKey == null)
          {
              _currentKey = token;
          }
          else
          {
              // A duplicate key overwrites the earlier value. Values are stored as trimmed
              // strings, never as parsed objects.
              _result[_currentKey] = token;
              _currentKey = null;
          }

          _currentToken.Clear();
        }

        /// <summary>
        ///   The PDF content.
        /// </summary>
        private readonly string _content;

        /// <summary>
        ///   The PDF dictionary.
        /// </summary>
        private Dictionary<string, object> _result;


        /// <summary>
        /// The current token that is being parsed, if it is not already saved.
        /// </summary>
        private StringBuilder _currentToken;

        /// <summary>
        /// The current key in the dictionary that is being parsed, if it has already been read.
        /// </summary>
        private string _currentKey;
    }
}
