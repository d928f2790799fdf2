// Stand-in for System.Workflow.ComponentModel.Serialization.WorkflowMarkupSerializer (.NET Framework's
// Workflow Foundation 3, which Mono lacks): Deserialize(XmlReader) builds the object tree of workflow
// markup, such as a stored <RuleSet> definition. An element names a type (the workflow namespace stands
// for System.Workflow.Activities.Rules, "clr-namespace:NS;Assembly=A" for the CLR namespace NS, e.g.
// System.CodeDom); an attribute sets a property from its text ("{x:Null}" is null); a "Type.Property"
// element sets that property to its child, or adds its children to the property's collection; an element
// of a simple type (<ns1:Int32>250</ns1:Int32>) is its text.
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace System.Workflow.ComponentModel.Serialization
{
    public class WorkflowMarkupSerializer
    {
        private const string WorkflowNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/workflow";
        private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";

        public object Deserialize(XmlReader reader)
        {
            return ReadObject(XElement.Load(reader));
        }

        private static object ReadObject(XElement element)
        {
            Type type = ResolveType(element.Name);
            if (type.IsEnum || typeof(IConvertible).IsAssignableFrom(type))
            {
                return ToValue(element.Value, type);
            }

            object value = Activator.CreateInstance(type);
            foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.None))
            {
                PropertyInfo property = GetProperty(type, attribute.Name.LocalName, element);
                property.SetValue(value, ConvertText(attribute.Value, property.PropertyType, element), null);
            }

            foreach (XElement child in element.Elements())
            {
                int dot = child.Name.LocalName.IndexOf('.');
                if (dot < 0 || child.Name.Namespace != element.Name.Namespace)
                {
                    // Errors come out as XmlException in this stub, unlike Workflow Foundation's
                    // serializer, which reports them as WorkflowMarkupSerializationException.
                    throw new XmlException(string.Format("{0} has no content; '{1}' must be a property element", type.Name, child.Name.LocalName));
                }

                PropertyInfo property = GetProperty(type, child.Name.LocalName.Substring(dot + 1), child);
                if (property.CanWrite)
                {
                    property.SetValue(value, child.HasElements ? ReadObject(child.Elements().Single())
                        : ConvertText(child.Value, property.PropertyType, child), null);
                }
                else
                {
                    var collection = (IList)property.GetValue(value, null);
                    foreach (XElement item in child.Elements())
                    {
                        collection.Add(ReadObject(item));
                    }
                }
            }

            return value;
        }

        private static PropertyInfo GetProperty(Type type, string name, XElement element)
        {
            return type.GetProperty(name) ?? throw new XmlException(string.Format("{0} has no property '{1}' ({2})", type.FullName, name, element.Name));
        }

        private static object ConvertText(string text, Type type, XElement element)
        {
            if (text.StartsWith("{}"))
            {
                text = text.Substring(2);
            }
            else if (text.StartsWith("{"))
            {
                // A markup extension such as {p1:Null}: only the XAML namespace's Null is written into rule sets.
                string[] parts = text.Trim('{', '}').Split(':');
                if (parts.Length == 2 && parts[1] == "Null" && element.GetNamespaceOfPrefix(parts[0]) == XamlNamespace)
                {
                    return null;
                }

                // Only {x:Null} is understood here, so any other markup extension, such as
                // {x:Type}, ends in this exception, whereas the Workflow Foundation serializer
                // resolves those extensions.
                throw new XmlException(string.Format("Unknown markup extension '{0}' in {1}", text, element.Name));
            }

            return ToValue(text, type);
        }

        private static object ToValue(string text, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }

            if (type == typeof(object) || typeof(IConvertible).IsAssignableFrom(type))
            {
                return type == typeof(object) ? text : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }

            // E.g. CodeTypeReference, from a type name ("System.DateTime, mscorlib, ...").
            return Activator.CreateInstance(type, text);
        }

        private static Type ResolveType(XName name)
        {
            string clrNamespace, assemblyName;
            if (name.NamespaceName == WorkflowNamespace)
            {
                clrNamespace = "System.Workflow.Activities.Rules";
                assemblyName = "System.Workflow.Activities";
            }
            else if (name.NamespaceName.StartsWith("clr-namespace:"))
            {
                string[] parts = name.NamespaceName.Substring("clr-namespace:".Length).Split(new[] { ';' }, 2);
                clrNamespace = parts[0];
                assemblyName = parts.Length > 1 && parts[1].StartsWith("Assembly=") ? parts[1].Substring("Assembly=".Length) : null;
            }
            else
            {
                throw new XmlException(string.Format("Unknown markup namespace '{0}'", name.NamespaceName));
            }

            string typeName = clrNamespace + "." + name.LocalName;
            string simpleName = assemblyName == null ? null : new AssemblyName(assemblyName).Name;
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == simpleName)
                ?? (assemblyName == null ? null : Assembly.Load(assemblyName));
            Type type = assembly != null ? assembly.GetType(typeName)
                : AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
            return type ?? throw new XmlException(string.Format("Unknown type '{0}' ({1})", typeName, assemblyName));
        }
    }
}
