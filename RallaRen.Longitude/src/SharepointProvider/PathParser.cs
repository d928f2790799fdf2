using System;
using System.Text;

namespace RallaRen.Longitude.SharepointProvider
{
    public class PathParser
    {
        private PathParser()
        {
        }

        /// <summary>
        /// Parses a path to split it into a string part of maximum 64 characters and a binary UTF16 encoded part
        /// </summary>
        /// <param name="path">string path of unlimited length</param>
        /// <param name="pathStr">string part, limited to first 64 characters of the path</param>
        /// <param name="pathBin">binary part, UTF16 encoded byte array containing all the characters beyond 64 of the path</param>
        public static void Parse(string path, out string pathStr, out byte[] pathBin)
        {
            // Paths of up to 64 characters fit entirely in the string part. Longer ones spill the
            // remainder into the binary part.
            const int sharepoints2010PathStrLength = 64;

            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            if (path.Length <= sharepoints2010PathStrLength)
            {
                // Paths exactly 64 characters long also take this branch, so pathBin is null and
                // never an empty array.
                pathStr = string.Copy(path);
                pathBin = null;
            }
            else
            {
                pathStr = path.Substring(0, sharepoints2010PathStrLength);
                // For a 100-character path, pathStr holds characters 0 to 63 and pathBin holds the
                // other 36 characters as 72 UTF-16 bytes.
                pathBin = Encoding.Unicode.GetBytes(path.Substring(
                    sharepoints2010PathStrLength, path.Length - sharepoints2010PathStrLength));
            }
        }
    }
}
