// Stand-in for RJH.CommandLineHelper (outside code no registry serves): the switch attributes and a
// parser that fills the marked properties from "/Name:value" or "/Alias:value" ("-" works too).
using System;
using System.Globalization;
using System.Reflection;

namespace RJH.CommandLineHelper
{
    [AttributeUsage(AttributeTargets.Property)]
    public class CommandLineSwitchAttribute : Attribute
    {
        public CommandLineSwitchAttribute(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class CommandLineAliasAttribute : Attribute
    {
        public CommandLineAliasAttribute(string alias)
        {
            Alias = alias;
        }

        public string Alias { get; private set; }
    }

    /// <summary>
    /// Fills the switch properties of a target object. A bool switch given without a value is set
    /// to true; names match case-insensitively, and the first property declaring a name wins.
    /// </summary>
    public class Parser
    {
        private readonly string[] m_args;
        private readonly object m_target;

        public Parser(string[] args, object target)
        {
            m_args = args;
            m_target = target;
        }

        public void Parse()
        {
            foreach (var arg in m_args)
            {
                if (arg.Length < 2 || (arg[0] != '/' && arg[0] != '-'))
                    throw new ArgumentException("Unrecognized argument: " + arg);
                var colon = arg.IndexOf(':');
                var name = colon < 0 ? arg.Substring(1) : arg.Substring(1, colon - 1);
                var value = colon < 0 ? null : arg.Substring(colon + 1);
                var property = Find(name);
                if (property == null)
                    throw new ArgumentException("Unknown switch: " + arg);
                object converted;
                if (property.PropertyType == typeof(bool))
                    converted = value == null || bool.Parse(value);
                else if (value == null)
                    throw new ArgumentException("Switch needs a value: " + arg);
                else
                    converted = Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture);
                property.SetValue(m_target, converted, null);
            }
        }

        private PropertyInfo Find(string name)
        {
            foreach (var property in m_target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var sw = (CommandLineSwitchAttribute)Attribute.GetCustomAttribute(property, typeof(CommandLineSwitchAttribute));
                if (sw == null) continue;
                var alias = (CommandLineAliasAttribute)Attribute.GetCustomAttribute(property, typeof(CommandLineAliasAttribute));
                if (string.Equals(sw.Name, name, StringComparison.OrdinalIgnoreCase)
                    || (alias != null && string.Equals(alias.Alias, name, StringComparison.OrdinalIgnoreCase)))
                    return property;
            }
            return null;
        }
    }
}
