using System;
using RallaRen.SmartPreviews.DAL.Repositories;

namespace RallaRen.Library.DAL.Repositories.Configuration
{
    /// <summary>
    /// Database version
    /// </summary>
    public class LongitudeDatabaseVersion : IComparable<LongitudeDatabaseVersion>
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public LongitudeDatabaseVersion() { }

        /// <summary>
        /// Initialize constuctor
        /// </summary>
        /// <param name="major">Major info</param>
        /// <param name="minor">Minor info</param>
        /// <param name="postMinor">Post minor info</param>
        public LongitudeDatabaseVersion(int major, int minor, int postMinor)
        {
            Major = major;
            Minor = minor;
            PostMinor = postMinor;
        }

        /// <summary>
        /// Initialzie constructor
        /// </summary>
        /// <param name="version">Version</param>
        public LongitudeDatabaseVersion(string version)
        {
            // Empty parts are skipped, so "8..3" reads as 8.3. Missing parts stay 0, and a
            // non-numeric part throws.
            string[] data = version.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (data.Length > 0)
                Major = Int32.Parse(data[0]);
            if (data.Length > 1)
                Minor = Int32.Parse(data[1]);
            if (data.Length > 2)
                PostMinor = Int32.Parse(data[2]);
        }

        /// <summary>
        /// Major number
        /// </summary>
        public int Major { get; set; }
        /// <summary>
        /// Mnor number
        /// </summary>
        public int Minor { get; set; }
        /// <summary>
        /// Post minor number little
        /// </summary>
        public int PostMinor { get; set; }

        /// <summary>
        /// Compares two items
        /// </summary>
        /// <param name="o">Another database version object</param>
        public int CompareTo(LongitudeDatabaseVersion o)
        {
            // Fields are ordered major, then minor, then post-minor. For example, 8.4.0 is greater
            // than 8.3.9. A null argument throws.
            if (this.Major != o.Major)
                return Major > o.Major ? 1 : -1;
            if (this.Minor != o.Minor)
                return Minor > o.Minor ? 1 : -1;
            return PostMinor == o.PostMinor ? 0 : PostMinor > o.PostMinor ? 1 : -1;
        }
    }
}
