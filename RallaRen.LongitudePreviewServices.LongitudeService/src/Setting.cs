/*
 * Describes a keyed setting of type string, bool or int with a default value, and checks whether
 * raw text parses as that type.
 */
namespace RallaRen.LongitudePreviewServices.LongitudeService
{
    using System;
    using System.Linq;
    using System.Web;
    using System.Security.Permissions;

    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;

    public class Setting<T>
    {
        public Setting(string key, T defaultValue)
        {
            // The check uses the short type name, so Setting<int?> is rejected because its name is
            // "Nullable`1".
            var supportedTypes = new[] { "String", "Boolean", "Int32" };
            if (!supportedTypes.Contains(typeof(T).Name))
                throw new ArgumentException("Setting type is not supported");

            this.Key = key;
            this.DefaultValue = defaultValue;
        }

        /// <summary>
        /// These internal overloads leave Key or the default value unset, so ToString falls back to
        /// the type name when Key is null.
        /// </summary>
        internal Setting() : this(null, default(T)) { }
        internal Setting(T defaultValue) : this(null, defaultValue) { }
        internal Setting(string key) : this(key, default(T)) { }

        public string Key { get; set; }
        public T DefaultValue { get; set; }

        /// <summary>
        /// String accepts any input, even null. Boolean uses bool.TryParse, so "TRUE" passes and
        /// "1" fails. Int32 fails on values outside the int range, such as "3000000000".
        /// </summary>
        public bool Validate(string value)
        {
            switch (typeof(T).Name)
            {
                case "String":
                    return true;
                case "Boolean":
                    bool blValue;
                    return bool.TryParse(value, out blValue);
                case "Int32":
                    int intValue;
                    return int.TryParse(value, out intValue);
                default:
                    return false;
            }
        }

        public override string ToString()
        {
            return this.Key ?? base.ToString();
        }
    }
}
