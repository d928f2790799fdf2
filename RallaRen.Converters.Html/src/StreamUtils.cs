using System;
using System.Collections.Generic;
using System.IO;

namespace RallaRen
{
    /// <summary>
    /// This class contains some utility methods for dealing with the stream that will output the name HTML
    /// </summary>
    public static class StreamUtils
    {
        /// <summary>
        /// Copies a given stream to destination memory stream.
        /// </summary>
        /// <param name="sourceStream">The stream to be copied.</param>
        /// <param name="destinationStream">The stream where data is written.</param>
        public static void CopyStreamToMemoryStream(Stream sourceStream, MemoryStream destinationStream)
        {
            // The stream is rewound so that the caller reads from the start.
            sourceStream.CopyTo(destinationStream, 65536);
            destinationStream.Seek(0, SeekOrigin.Begin);
        }
    }
}
