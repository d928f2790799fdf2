/*
 * Provides the attribute dictionary that the other objects here inherit, with add-or-overwrite and
 * copy-on-clone.
 */
using System.Collections.Generic;

namespace RallaRen.Objects
{
    class BaseObj : System.ICloneable
    {
        public Dictionary<string, string> Attributes { get; set; }

        public BaseObj()
        {
            Attributes = new Dictionary<string, string>();
        }

        /// <summary>
        /// Adds or overwrites, so a duplicate key keeps the last value; an exception such as a null
        /// key is logged and returns false.
        /// </summary>
        public bool AddAttribute(string key, string value)
        {
            try
            {
                if (!Attributes.ContainsKey(key))
                {
                    Attributes.Add(key, value);
                }
                else
                {
                    Attributes[key] = value;
                }
                return true;
            }
            catch
            {
                Logger.Debug("Error adding attribute " + key);
                return false;
            }
        }

        /// <summary>
        /// Always returns a plain BaseObj, so cloning a subclass keeps only its attributes.
        /// </summary>
        public object Clone()
        {
            BaseObj clone = new BaseObj();
            foreach (string attribute in Attributes.Keys)
            {
                clone.Attributes.Add(attribute, Attributes[attribute]);
            }

            return clone;
        }

    }
}
