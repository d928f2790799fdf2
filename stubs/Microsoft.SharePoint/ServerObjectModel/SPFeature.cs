// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll): feature definitions
// installed in the farm, features activated on a web or web application, and their receivers, which
// run on activation and deactivation as the host runs them.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
    }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }

        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }

        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties) { }

        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
    }

    public class SPFeature
    {
        public object Parent { get; internal set; }

        public SPFeatureDefinition Definition { get; internal set; }

        public Guid DefinitionId => Definition.Id;
    }

    public class SPFeatureProperty
    {
        public SPFeatureProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; set; }
    }

    public class SPFeaturePropertyCollection
    {
        private readonly Dictionary<string, SPFeatureProperty> m_Properties = new Dictionary<string, SPFeatureProperty>();

        public SPFeatureProperty this[string name] => m_Properties.TryGetValue(name, out var p) ? p : null;

        public void Add(SPFeatureProperty property) => m_Properties[property.Name] = property;
    }

    /// <summary>An installed feature: its folder, properties and receiver class.</summary>
    public class SPFeatureDefinition
    {
        public Guid Id { get; set; }

        public string RootDirectory { get; set; }

        public string ReceiverAssembly { get; set; }

        public string ReceiverClass { get; set; }

        public SPFeaturePropertyCollection Properties { get; } = new SPFeaturePropertyCollection();

        internal SPFeatureReceiver CreateReceiver()
        {
            return string.IsNullOrEmpty(ReceiverClass) ? null
                : (SPFeatureReceiver)Activator.CreateInstance(Type.GetType(ReceiverClass + ", " + ReceiverAssembly, true));
        }
    }

    public class SPFeatureDefinitionCollection
    {
        private readonly Dictionary<Guid, SPFeatureDefinition> m_Definitions = new Dictionary<Guid, SPFeatureDefinition>();

        /// <summary>Null when no feature with this id is installed.</summary>
        public SPFeatureDefinition this[Guid featureId] => m_Definitions.TryGetValue(featureId, out var d) ? d : null;

        /// <summary>Installs the feature and runs its receiver's FeatureInstalled.</summary>
        public void Add(SPFeatureDefinition definition)
        {
            m_Definitions[definition.Id] = definition;
            definition.CreateReceiver()?.FeatureInstalled(new SPFeatureReceiverProperties());
        }
    }

    /// <summary>The features active on one web or web application.</summary>
    public class SPFeatureCollection
    {
        private readonly Dictionary<Guid, SPFeature> m_Features = new Dictionary<Guid, SPFeature>();
        private readonly object m_Parent;

        internal SPFeatureCollection(object parent)
        {
            m_Parent = parent;
        }

        /// <summary>Null when the feature is not active here.</summary>
        public SPFeature this[Guid featureId] => m_Features.TryGetValue(featureId, out var f) ? f : null;

        /// <summary>Activates an installed feature, then runs its receiver's FeatureActivated.</summary>
        public SPFeature Add(Guid featureId)
        {
            var definition = Administration.SPFarm.Local.FeatureDefinitions[featureId];
            if (definition == null)
                throw new InvalidOperationException("Feature with Id '" + featureId + "' is not installed in this farm.");
            if (m_Features.ContainsKey(featureId))
                throw new InvalidOperationException("Feature '" + featureId + "' is already activated.");
            var feature = new SPFeature { Parent = m_Parent, Definition = definition };
            m_Features.Add(featureId, feature);
            definition.CreateReceiver()?.FeatureActivated(new SPFeatureReceiverProperties { Feature = feature });
            return feature;
        }

        /// <summary>Runs the receiver's FeatureDeactivating, then removes the feature; with force a failing receiver does not stop the removal.</summary>
        public void Remove(Guid featureId, bool force)
        {
            SPFeature feature = this[featureId];
            if (feature == null)
                return;
            try
            {
                feature.Definition.CreateReceiver()?.FeatureDeactivating(new SPFeatureReceiverProperties { Feature = feature });
            }
            catch (Exception)
            {
                if (!force)
                    throw;
            }
            m_Features.Remove(featureId);
        }
    }
}
