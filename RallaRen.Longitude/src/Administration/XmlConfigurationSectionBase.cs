/*
 * Base for sections stored as XML elements. It serializes and deserializes the runtime subclass
 * with XmlSerializer in the configuration namespace. Reading makes a temporary instance and takes
 * only its configuration items.
 */
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System;

namespace RallaRen.Longitude.Administration
{
	public abstract class XmlConfigurationSectionBase : ConfigurationSectionBase
	{
		public const string XsdNamespace = "http://www.w3.org/2001/XMLSchema";
		public const string XsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";
		/// <summary>
		/// Name of the embedded schema resource that ServerSettings uses to validate the whole
		/// file.
		/// </summary>
		public const string SchemaResourceName = @"RallaRen.Longitude.RallaRen.Resource.Configuration.xsd";
		public const string ConfigurationXmlNamespace = "http://www.RallaRen.net/Longitude/Schemas/Configuration.xsd/V2.5";

		/// <summary>
		/// Only the item collection is copied from the deserialized object; other fields of this
		/// instance keep their values.
		/// </summary>
		protected void Deserialize(string xml, XmlAttributeOverrides overrides)
		{
			XmlSerializer serializer = new XmlSerializer(this.GetType(), overrides, new Type[] { }, null, ConfigurationXmlNamespace);
			using (StringReader reader = new StringReader(xml))
			{
				XmlConfigurationSectionBase section = (XmlConfigurationSectionBase)serializer.Deserialize(reader);
				m_ConfigurationItems = section.m_ConfigurationItems;

			}
		}

		internal virtual void Deserialize(string xml)
		{
			Deserialize(xml, new XmlAttributeOverrides());
		}

		protected void Serialize(XmlTextWriter writer, XmlAttributeOverrides overrides)
		{
			XmlSerializer serializer = new XmlSerializer(this.GetType(), overrides, new Type[] { }, null, ConfigurationXmlNamespace);
			XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
			// Binding the empty prefix to the configuration namespace writes section elements
			// without a prefix.
			namespaces.Add(String.Empty, ConfigurationXmlNamespace);
			serializer.Serialize(writer, this, namespaces);
		}

		internal virtual void Serialize(XmlTextWriter writer)
		{
			Serialize(writer, new XmlAttributeOverrides());
		}
	}
}
