/*
 * Resolves contract types to implementations from mappings kept in the SharePoint farm's property
 * bag. SharePointServiceLocator hands out an ActivatingServiceLocator over
 * LongitudeServiceLocatorConfig. On every lookup the locator asks the config for the current
 * mappings, filters them by the contract type's assembly-qualified name and builds a new object
 * from the chosen mapping. Registering and removing go through the same config, which edits the
 * stored list in place and then updates the farm, so a locator already handed out sees the change
 * on its next lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;
using RallaRen.LongitudePreviewServices.Logger.Collections;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;

namespace RallaRen.LongitudePreviewServices.Logger.ServiceLocation
{
    public interface IServiceLocator
    {
        T GetInstance<T>();

        T GetInstance<T>(string key);

        IEnumerable<T> GetAllInstances<T>();
    }

    /// <summary>
    /// Reads and changes the type mappings stored in the farm's property bag.
    /// </summary>
    public interface ILongitudeServiceLocatorConfig
    {
        List<TypeMapping> GetTypeMappings();

        void RegisterTypeMapping<TFrom, TTo>(string key) where TTo : TFrom;

        void RegisterUnsafeTypeMapping(string key, string fromAssembly, string fromType, string toAssembly, string toType,
            InstantiationType instantiationType, List<NameValuePair<string, object>> parameters);

        void RemoveTypeMapping<T>(string key);
    }

    public static class SharePointServiceLocator
    {
        /// <summary>
        /// A locator over the mappings stored in the farm when it is called.
        /// </summary>
        public static IServiceLocator GetCurrent()
        {
            return new ActivatingServiceLocator(new LongitudeServiceLocatorConfig());
        }
    }

    /// <summary>
    /// Creates a new object of the mapped type on every request, handing the mapping's parameters
    /// to a constructor that takes them.
    /// </summary>
    public class ActivatingServiceLocator : IServiceLocator
    {
        private readonly ILongitudeServiceLocatorConfig m_Config;

        public ActivatingServiceLocator(ILongitudeServiceLocatorConfig config)
        {
            m_Config = config;
        }

        public T GetInstance<T>()
        {
            // The config is not itself a mapping; asking for it returns the instance this locator
            // was built with.
            if (typeof(T) == typeof(ILongitudeServiceLocatorConfig))
            {
                return (T)m_Config;
            }
            return GetInstance<T>(null);
        }

        public T GetInstance<T>(string key)
        {
            TypeMapping mapping;
            // A null key looks up the empty key, which is also where a mapping stored with a null
            // key is filed. The key match ignores case.
            if (!GetTypeMappingsForType<T>().TryGetValue(key ?? string.Empty, out mapping))
            {
                throw new InvalidOperationException($"No type mapping for {typeof(T).FullName} with key '{key}'.");
            }
            return Create<T>(mapping);
        }

        public IEnumerable<T> GetAllInstances<T>()
        {
            // ToList builds every instance at once, so a single mapping whose type cannot be
            // loaded or created makes the whole call throw.
            return GetTypeMappingsForType<T>().Values.Select(Create<T>).ToList();
        }

        public Dictionary<string, TypeMapping> GetTypeMappingsForType<T>()
        {
            // The contract type must match the stored FromType string exactly. If two mappings of
            // the type have keys that differ only in case, or one key is null and the other empty,
            // ToDictionary throws.
            return m_Config.GetTypeMappings()
                .Where(m => m.FromType == typeof(T).AssemblyQualifiedName)
                .ToDictionary(m => m.Key ?? string.Empty, StringComparer.InvariantCultureIgnoreCase);
        }

        private static T Create<T>(TypeMapping mapping)
        {
            // Throws when the type cannot be loaded instead of returning null; the cast below
            // throws when the created type does not implement T.
            Type type = Type.GetType(mapping.ToType, true);
            // A type with a public constructor taking the parameter list gets the mapping's
            // Parameters; any other type needs a public parameterless constructor.
            var withParameters = type.GetConstructor(new[] { typeof(List<NameValuePair<string, object>>) });
            return withParameters != null
                ? (T)withParameters.Invoke(new object[] { mapping.Parameters })
                : (T)Activator.CreateInstance(type);
        }
    }

    internal class LongitudeServiceLocatorConfig : ILongitudeServiceLocatorConfig
    {
        private const string TypeMappingsPropertyName = "RallaRen.LongitudePreviewServices.TypeMappings";

        private static TypeMappingList StoredMappings
        {
            get
            {
                var farm = SPFarm.Local;
                var mappings = farm.Properties[TypeMappingsPropertyName] as TypeMappingList;
                if (mappings == null)
                {
                    farm.Properties[TypeMappingsPropertyName] = mappings = new TypeMappingList();
                }
                return mappings;
            }
        }

        public List<TypeMapping> GetTypeMappings()
        {
            // Returns a new list of the same TypeMapping objects, so adding to it or removing from
            // it leaves the stored list unchanged.
            return StoredMappings.ToList();
        }

        public void RegisterTypeMapping<TFrom, TTo>(string key) where TTo : TFrom
        {
            // Both sides are stored by assembly-qualified name, the form that
            // GetTypeMappingsForType and Create look for. The mapping gets an empty parameter
            // list.
            RegisterUnsafeTypeMapping(key, typeof(TFrom).Assembly.FullName, typeof(TFrom).AssemblyQualifiedName,
                typeof(TTo).Assembly.FullName, typeof(TTo).AssemblyQualifiedName, InstantiationType.AsNewObject,
                new List<NameValuePair<string, object>>());
        }

        /// <summary>
        /// Replaces any mapping of the same contract type and key. The types are not checked.
        /// </summary>
        public void RegisterUnsafeTypeMapping(string key, string fromAssembly, string fromType, string toAssembly, string toType,
            InstantiationType instantiationType, List<NameValuePair<string, object>> parameters)
        {
            var mappings = StoredMappings;
            // Here a null key matches only a null key, not an empty one.
            mappings.RemoveAll(m => m.FromType == fromType && string.Equals(m.Key, key, StringComparison.InvariantCultureIgnoreCase));
            mappings.Add(new TypeMapping
            {
                Key = key,
                FromAssembly = fromAssembly,
                FromType = fromType,
                ToAssembly = toAssembly,
                ToType = toType,
                InstantiationType = instantiationType,
                Parameters = parameters
            });
            SPFarm.Local.Update();
        }

        public void RemoveTypeMapping<T>(string key)
        {
            // When no mapping matches, the list is left as it is, but the farm is still updated.
            StoredMappings.RemoveAll(m => m.FromType == typeof(T).AssemblyQualifiedName && string.Equals(m.Key, key, StringComparison.InvariantCultureIgnoreCase));
            SPFarm.Local.Update();
        }
    }
}
