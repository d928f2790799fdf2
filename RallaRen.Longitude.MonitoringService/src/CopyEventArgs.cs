using System;

namespace RallaRen.Longitude
{
    /// <summary>
    ///     Represents the arguments that need to be passed to the <c>CopyCompletedEventHandler</c> delegate
    /// </summary>
    public class CopyEventArgs : EventArgs
    {
        public readonly string Source;
        public readonly string Target;
        public readonly CopyStatus Status;

        /// <summary>
        ///     Creates a new instance of the <c>CopyEventArgs</c> class
        /// </summary>
        /// <param name="sourcePath">The path of the file that has been copied</param>
        /// <param name="targetPath">The path to which the file has been copied</param>
        public CopyEventArgs(string sourcePath, string targetPath, CopyStatus status)
        {
            // Source must be non-null and contain more than whitespace; otherwise construction
            // fails with ArgumentException.
            if ((sourcePath == null) || (sourcePath.Trim() == String.Empty))
                throw new ArgumentException("The parameter cannot be empty or null", sourcePath);
            Source = sourcePath;

            if ((targetPath == null) || (sourcePath.Trim() == String.Empty))
                throw new ArgumentException("The parameter cannot be empty or null", targetPath);
            Target = targetPath;

            // Status records whether the copy to Target succeeded or failed, so handlers can tell
            // the two outcomes apart.
            Status = status;
        }
    }
}
