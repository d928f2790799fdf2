// Stand-in for Unity's XML configuration section (Microsoft.Practices.Unity.Configuration), which no
// registry serves for Unity 5. Reads the <unity> section's aliases, assemblies, namespaces and
// containers, and registers each <register type mapTo name> (with an optional singleton lifetime and an
// optional <constructor> whose <param name> elements name a <dependency name type>) in a Unity 5 container.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Unity;
using Unity.Injection;
using Unity.Lifetime;

namespace Microsoft.Practices.Unity.Configuration
{
    public class UnityConfigurationSection : ConfigurationSection
    {
        public const string SectionName = "unity";

        private XElement m_Section;

        protected override void DeserializeSection(XmlReader reader)
        {
            m_Section = XElement.Load(reader);
        }

        /// <summary>Registers the unnamed container's mappings.</summary>
        public IUnityContainer Configure(IUnityContainer container)
        {
            return Configure(container, string.Empty);
        }

        /// <summary>Registers the mappings of the container with the given name.</summary>
        public IUnityContainer Configure(IUnityContainer container, string configuredContainerName)
        {
            var element = Elements(m_Section, "container")
                .FirstOrDefault(c => ((string)c.Attribute("name") ?? string.Empty) == (configuredContainerName ?? string.Empty));
            if (element == null)
                throw new ArgumentException("No Unity container named '" + configuredContainerName + "' is configured.", "configuredContainerName");

            // Only <register> elements are read here; <instance>, <extension> and a register's
            // <property> or <method> children are ignored, whereas Unity's configuration section
            // applies them.
            foreach (var register in Elements(element, "register"))
            {
                var from = ResolveType((string)register.Attribute("type"));
                var mapTo = (string)register.Attribute("mapTo");
                var to = mapTo == null ? from : ResolveType(mapTo);
                var lifetime = Elements(register, "lifetime").Select(l => (string)l.Attribute("type")).FirstOrDefault();
                // Any lifetime other than a singleton one leaves the manager null, which is the
                // container's default, while Unity's section would create the named lifetime
                // manager.
                ITypeLifetimeManager manager = lifetime != null && lifetime.StartsWith("singleton", StringComparison.OrdinalIgnoreCase)
                    || lifetime == typeof(ContainerControlledLifetimeManager).Name
                    ? new ContainerControlledLifetimeManager()
                    : null;
                container.RegisterType(from, to, (string)register.Attribute("name"), manager,
                    Elements(register, "constructor").Select(c => InjectionConstructor(to, c)).ToArray());
            }
            return container;
        }

        /// <summary>The constructor whose parameters are the listed ones, each resolved as its dependency says.</summary>
        private InjectionMember InjectionConstructor(Type type, XElement constructor)
        {
            var parameters = Elements(constructor, "param").ToList();
            var target = type.GetConstructors().FirstOrDefault(c => c.GetParameters().Select(p => p.Name)
                .SequenceEqual(parameters.Select(p => (string)p.Attribute("name"))));
            if (target == null)
                throw new ConfigurationErrorsException("Type " + type + " has no constructor with the configured parameters.");
            return new InjectionConstructor(target.GetParameters().Zip(parameters, (p, e) =>
            {
                // A <param> without <dependency>, including one with <value>, resolves its
                // parameter's type from the container, where Unity's section would inject the
                // configured value.
                var dependency = Elements(e, "dependency").FirstOrDefault();
                var dependencyType = (string)dependency?.Attribute("type");
                return (object)new ResolvedParameter(dependencyType == null ? p.ParameterType : ResolveType(dependencyType), (string)dependency?.Attribute("name"));
            }).ToArray());
        }

        private Type ResolveType(string name)
        {
            var alias = Elements(m_Section, "alias").FirstOrDefault(a => (string)a.Attribute("alias") == name);
            if (alias != null)
                name = (string)alias.Attribute("type");

            var type = Type.GetType(name);
            if (type != null)
                return type;

            var assemblies = Elements(m_Section, "assembly").Select(a => (string)a.Attribute("name")).ToList();
            var namespaces = Elements(m_Section, "namespace").Select(n => (string)n.Attribute("name")).Concat(new[] { string.Empty }).ToList();
            foreach (var ns in namespaces)
                foreach (var assembly in assemblies)
                {
                    type = Type.GetType((ns.Length > 0 ? ns + "." : string.Empty) + name + ", " + assembly);
                    if (type != null)
                        return type;
                }
            throw new ConfigurationErrorsException("The Unity configuration names an unknown type: " + name);
        }

        private static IEnumerable<XElement> Elements(XElement parent, string localName)
        {
            return parent == null ? Enumerable.Empty<XElement>() : parent.Elements().Where(e => e.Name.LocalName == localName);
        }
    }
}
