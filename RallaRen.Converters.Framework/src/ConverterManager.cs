/*
 * Process-wide registry mapping converter types to their converter instance and listener
 * factories, plus one info provider. Converters and the info provider register themselves from
 * their base constructors. RegisterConverterListenerTypes then attaches listener types to an
 * already registered converter type. Lock ends all registration. GetConverter wraps the stored
 * converter in an ObservableConverter, which builds new listeners on each conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaRen
{
    public class ConverterManager
    {
        /// <summary>
        /// Keyed by the type the Converter base constructor passes, which is the concrete
        /// converter's runtime type.
        /// </summary>
        private readonly IDictionary<Type, ConverterMetadata> _converters;
        /// <summary>
        /// Once Lock sets this, it stays set and every Register method throws.
        /// </summary>
        private bool _locked;

        private static readonly object SyncRoot = new object();
        private static volatile ConverterManager _instance;

        /// <summary>
        /// Double-checked locking: the volatile field lets the unlocked check see a fully built
        /// instance, and the check inside the lock stops two threads both creating one.
        /// </summary>
        public static ConverterManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (SyncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new ConverterManager();
                        }
                    }
                }

                return _instance;
            }
        }

        public ConverterInfoProvider ConverterInfoProvider { get; private set; }

        /// <summary>
        /// Each factory calls the type's parameterless constructor through reflection, so a bad
        /// listener type fails only when the factory runs.
        /// </summary>
        private static Func<IConverterListener> CreateFactoryFrom(Type type)
        {
            return () => (IConverterListener)Activator.CreateInstance(type);
        }

        private ConverterManager()
        {
            Logger.Debug("Initializing converter manager");
            _locked = false;
            _converters = new Dictionary<Type, ConverterMetadata>();
            ConverterInfoProvider = null;
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unregistered type, and ArgumentNullException from the
        /// wrapper if no listener types were registered for it; every call returns a new wrapper
        /// around the same converter instance.
        /// </summary>
        public Converter GetConverter(Type key)
        {
            Logger.Debug("Retrieving converter of type " + key);
            var metadata = _converters[key];

            return new ObservableConverter(metadata.Converter, metadata.ListenersFactories);
        }

        public void Lock()
        {
            Logger.Debug("Locking converter manager");
            _locked = true;
        }

        public void RegisterConverter(Type key, Converter cnv)
        {
            /* Because we created the observable converter with the original converter obtained from GetConverter, the type will already be registered and locked */
            if (key == typeof(ObservableConverter))
            {
                return;
            }

            if (_locked)
            {
                throw new Exception("Trying to register converter after locking converter manager.");
            }

            if (_converters.ContainsKey(key))
            {
                throw new Exception("Cannot register converter because the type is already registered.");
            }

            Logger.Debug("Registering converter of type " + cnv.GetType());
            _converters.Add(key, new ConverterMetadata(cnv));
        }

        public void RegisterConverterListenerTypes(Type key, IEnumerable<Type> listenerTypes)
        {
            if (_locked)
            {
                throw new Exception("Trying to register converter listeners after locking converter manager.");
            }

            if (!_converters.ContainsKey(key))
            {
                throw new Exception("Cannot register converter listeners because the converter type is not registered.");
            }

            // Replaces any earlier list for this key; ToList materializes the factories once, and
            // every later GetConverter shares them.
            _converters[key].ListenersFactories = listenerTypes
                .Select(CreateFactoryFrom)
                .ToList();
        }

        internal void RegisterInfoProvider(ConverterInfoProvider infoProvider)
        {
            if (_locked)
            {
                throw new Exception("Trying to register converter information provider after locking converter manager.");
            }

            if (ConverterInfoProvider != null)
            {
                throw new Exception("Cannot register converter information provider because it is already registered.");
            }

            Logger.Debug("Registering converter info provider of type " + infoProvider.GetType());
            ConverterInfoProvider = infoProvider;
        }

        private class ConverterMetadata
        {
            public ConverterMetadata(Converter converter)
            {
                Converter = converter ?? throw new ArgumentNullException(nameof(converter));
            }

            public Converter Converter { get; }
            public IReadOnlyList<Func<IConverterListener>> ListenersFactories { get; set; }
        }
    }
}
