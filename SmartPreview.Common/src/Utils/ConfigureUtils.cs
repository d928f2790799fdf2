using System.IO;
using System.Xml.Serialization;

namespace SmartPreview.Common.Utils
{
    /// <summary>
    /// Reads and writes a settings object as an XML file.
    /// </summary>
    public static class ConfigureUtils<T> where T : class
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(T));

        /// <summary>
        /// Null when the file does not exist.
        /// </summary>
        public static T Load(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            using (var stream = File.OpenRead(path))
            {
                return (T)Serializer.Deserialize(stream);
            }
        }

        public static bool Save(string path, T settings)
        {
            using (var stream = File.Create(path))
            {
                Serializer.Serialize(stream, settings);
            }
            return true;
        }
    }
}
