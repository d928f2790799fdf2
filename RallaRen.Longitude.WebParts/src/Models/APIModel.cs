/*
 * Builds a JavaScript call string by formatting an API name and the compact JSON serialization of
 * the Options dictionary into APIConstructorFormat. Subclasses change the name, the format or
 * GetConstructor to produce other call shapes. OptionNameAttribute maps enum fields to option
 * strings that such subclasses can place in the call.
 */
namespace RallaRen.Longitude.WebParts.Models
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    public class APIModel
    {
        public Dictionary<string, object> Options { get; set; }
        /// <summary>
        /// The base class never assigns this, so it is null unless a subclass sets or overrides it,
        /// and string.Format then writes it as an empty string.
        /// </summary>
        public virtual string APIName { get; protected set; }
        /// <summary>
        /// For example, APIName "X" with Options {"a":1} formats to X({"a":1}); and an empty
        /// Options gives X({});.
        /// </summary>
        protected virtual string APIConstructorFormat { get { return "{0}({1});"; } }
        public APIModel()
        {
            this.Options = new Dictionary<string, object>();
        }
        protected virtual string GetOptionsString()
        {
            // Formatting.None keeps the JSON on one line with no extra whitespace, so it can be
            // embedded directly in a single script statement.
            return JsonConvert.SerializeObject(this.Options, Formatting.None);
        }

        protected virtual string GetConstructor(string options)
        {
            return string.Format(this.APIConstructorFormat, this.APIName, options);
        }
        public override string ToString()
        {
            var options = GetOptionsString();
            return GetConstructor(options);
        }


    }

    /// <summary>
    /// Provides option name attribute
    /// </summary>
    /// <example><![CDATA[
    /// public enum CompanyTypes
    /// {
    ///     [OptionName("Ltd")]
    ///     Model1,
    ///     [OptionName("Pty")]
    ///     Model2
    /// }]]></example>
    [System.AttributeUsage(AttributeTargets.Field)]
    public class OptionNameAttribute : System.Attribute
    {
        private string m_Name;

        public OptionNameAttribute(string name)
        {
            m_Name = name;
        }

        /// <summary>
        /// Gets the value stored by the attribute
        /// </summary>
        /// <param name="element">Enum element containing the attribute to read</param>
        /// <returns>Returns null if no attribute is found</returns>
        public static string Get(object element)
        {
            if (element != null)
            {
                // Looks up the field whose name equals the value's ToString(). For an enum value
                // that matches no defined name, such as an undefined number or a combined flags
                // value, no member is found and the method returns null.
                MemberInfo[] memInfo = element.GetType().GetMember(element.ToString());

                if (memInfo != null && memInfo.Length > 0)
                {
                    // Only the first matching member is checked; a field without the attribute
                    // also yields null.
                    OptionNameAttribute attr = System.Attribute.GetCustomAttribute(memInfo[0], typeof(OptionNameAttribute)) as OptionNameAttribute;

                    if (attr != null)
                    {
                        return attr.m_Name;
                    }
                }
            }
            return null;
        }
    }
}
