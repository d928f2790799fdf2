/*
 * Lazily created singleton that resolves the ICachingStore implementation from the "unity"
 * configuration section. It wraps each value in CacheObject<object> on write and unwraps it by the
 * requested type on read.
 */
using SmartPreviewAppWeb.Caching;
using Unity;
using Microsoft.Practices.Unity.Configuration;
using System.Configuration;

namespace SmartPreviewAppWeb.Managers
{
    public class CachingManager
    {

        #region Public Members

        /// <summary>
        /// volatile plus the second null check inside the lock keeps concurrent first calls from
        /// building two instances.
        /// </summary>
        private static volatile CachingManager _instance;
        public static CachingManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                            _instance = new CachingManager();
                    }
                }

                return _instance;
            }
        }

        protected CachingManager()
        {
            //initializing the container objet that holds all registered types
            IUnityContainer container = new UnityContainer();

            //getting the unity configuration section from the config file
            UnityConfigurationSection configSection = (UnityConfigurationSection)ConfigurationManager.GetSection("unity");
            // A missing "unity" section makes the cast yield null, so this line throws and the
            // singleton is not created.
            configSection.Configure(container);
  
            _store = container.Resolve<ICachingStore>();
        }


        public TCacheObjectType Get<TCacheObjectType>(string key)
         where TCacheObjectType : class
        {
            if (_store == null)
                return null;

            // Returns null for a missing key, and also when the stored value is not a
            // TCacheObjectType.
            if (_store.ContainsKey(key))
                return _store.Get(key).Value as TCacheObjectType;

            return null;


        }

        public void Set<TCacheObjectType>(string key, TCacheObjectType value)
            where TCacheObjectType : class
        {
            if (_store == null)
                return;

     
            // Values are stored as object, so a later Get must ask for a compatible type.
            _store.AddOrUpdate(key, new CacheObject<object>(value));

            return;
        }


        #endregion

        #region Private Members

       
        private static readonly object _syncRoot = new object();
        private readonly ICachingStore _store = null;
        #endregion
    }

}
