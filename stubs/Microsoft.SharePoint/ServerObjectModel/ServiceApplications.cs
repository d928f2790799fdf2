// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll): the farm's persisted
// objects (servers, services, instances, service applications, proxies, application pools, solutions),
// held in memory by this process. Update stores an object in the farm, Delete removes it, Provision
// and Unprovision set its status; the collections are views over what is stored.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration.AccessControl;

namespace Microsoft.SharePoint.Administration
{
    public enum SPObjectStatus { Online, Disabled, Offline, Unprovisioning, Provisioning, Upgrading }

    public enum SPServerRole { Invalid, WebFrontEnd, Application, SingleServer, SingleServerFarm, Custom }

    public enum SPCreateApplicationOptions { None, RequiresNewApplicationPool }

    public enum SPIisWebServiceBindingType { Http, Https, NetTcp }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PersistedAttribute : Attribute { }

    public class SPPersistedObject
    {
        public SPPersistedObject() { }

        protected SPPersistedObject(string name, SPPersistedObject parent)
        {
            Name = name;
            Parent = parent;
        }

        public Guid Id { get; internal set; } = Guid.NewGuid();

        public string Name { get; set; }

        public SPPersistedObject Parent { get; internal set; }

        public SPFarm Farm => SPFarm.Local;

        public virtual string DisplayName => Name;

        public virtual string TypeName => GetType().Name;

        public SPObjectStatus Status { get; set; } = SPObjectStatus.Disabled;

        public Hashtable Properties { get; } = new Hashtable();

        /// <summary>Stores the object in the farm (once).</summary>
        public virtual void Update() => SPFarm.Local.Store(this);

        public virtual void Update(bool ensure) => Update();

        public virtual void Delete() => SPFarm.Local.Forget(this);

        public virtual void Provision() => Status = SPObjectStatus.Online;

        public virtual void Unprovision() => Status = SPObjectStatus.Disabled;

        /// <summary>
        /// Does nothing here, while SharePoint drops the object from its in-memory cache of the
        /// configuration database.
        /// </summary>
        public void Uncache() { }
    }

    /// <summary>A view over the farm's stored objects of one kind.</summary>
    public class SPPersistedObjectCollection<T> : IEnumerable<T> where T : SPPersistedObject
    {
        private readonly Func<IEnumerable<T>> m_Source;

        internal SPPersistedObjectCollection(Func<IEnumerable<T>> source)
        {
            m_Source = source;
        }

        public int Count => m_Source().Count();

        public T this[Guid id] => m_Source().FirstOrDefault(o => o.Id == id);

        public U GetValue<U>(string name) where U : SPPersistedObject => m_Source().OfType<U>().FirstOrDefault(o => o.Name == name);

        public U GetValue<U>(Guid id) where U : SPPersistedObject => this[id] as U;

        public U GetValue<U>() where U : SPPersistedObject => m_Source().OfType<U>().FirstOrDefault();

        /// <summary>Enumerates a snapshot, so objects can be deleted while enumerating.</summary>
        public IEnumerator<T> GetEnumerator() => m_Source().ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SPServiceCollection : SPPersistedObjectCollection<SPService>
    {
        internal SPServiceCollection(Func<IEnumerable<SPService>> source) : base(source) { }
    }

    public partial class SPFarm
    {
        private readonly List<SPPersistedObject> m_Objects = new List<SPPersistedObject>();

        /// <summary>
        /// Only reference identity is checked, so a second object with the same type, name and
        /// parent is stored beside the first; SharePoint's Update throws SPDuplicateObjectException
        /// in that case.
        /// </summary>
        internal void Store(SPPersistedObject o)
        {
            if (o != this && !m_Objects.Contains(o))
                m_Objects.Add(o);
        }

        internal void Forget(SPPersistedObject o) => m_Objects.Remove(o);

        internal IEnumerable<T> Stored<T>(Func<T, bool> where = null) => m_Objects.OfType<T>().Where(where ?? (o => true));

        public SPServiceCollection Services => new SPServiceCollection(() => Stored<SPService>());

        public SPPersistedObjectCollection<SPServiceProxy> ServiceProxies => new SPPersistedObjectCollection<SPServiceProxy>(() => Stored<SPServiceProxy>());

        public SPPersistedObjectCollection<SPServer> Servers => new SPPersistedObjectCollection<SPServer>(() => new[] { SPServer.Local });

        public SPSolutionCollection Solutions { get; } = new SPSolutionCollection();

        /// <summary>The process runs as the farm account.</summary>
        public bool CurrentUserIsAdministrator() => true;

        /// <summary>The stored object of this type and name under the given parent, or null.</summary>
        public SPPersistedObject GetObject(string name, Guid parentId, Type type) =>
            m_Objects.FirstOrDefault(o => type.IsInstanceOfType(o) && o.Name == name && (o.Parent?.Id ?? Guid.Empty) == parentId);
    }

    /// <summary>This machine, the only server of the farm.</summary>
    public class SPServer : SPPersistedObject
    {
        public static SPServer Local { get; } = new SPServer { Name = Environment.MachineName };

        public SPServerRole Role { get; set; } = SPServerRole.SingleServer;

        public SPPersistedObjectCollection<SPServiceInstance> ServiceInstances =>
            new SPPersistedObjectCollection<SPServiceInstance>(() => SPFarm.Local.Stored<SPServiceInstance>(i => i.Server == this));
    }

    public class SPSolution
    {
        public string Name { get; internal set; }

        public bool Deployed { get; private set; }

        public IEnumerable<SPServer> DeployedServers => Deployed ? new[] { SPServer.Local } : new SPServer[0];

        /// <summary>Deploys the solution on this server.</summary>
        public void DeployLocal(bool globalInstallWPPackDlls, bool force) => Deployed = true;
    }

    public class SPSolutionCollection
    {
        private readonly Dictionary<string, SPSolution> m_Solutions = new Dictionary<string, SPSolution>(StringComparer.OrdinalIgnoreCase);

        public SPSolution this[string name] => m_Solutions.TryGetValue(name, out var s) ? s : null;

        /// <summary>Adds a solution package by its file path.</summary>
        public SPSolution Add(string path) => m_Solutions[System.IO.Path.GetFileName(path)] = new SPSolution { Name = System.IO.Path.GetFileName(path) };
    }

    public class SPService : SPPersistedObject
    {
        public SPService() { }

        protected SPService(string name, SPFarm farm) : base(name, farm) { }

        public virtual bool Required => false;

        public SPPersistedObjectCollection<SPServiceApplication> Applications =>
            new SPPersistedObjectCollection<SPServiceApplication>(() => SPFarm.Local.Stored<SPServiceApplication>(a => a.Service == this));

        public SPPersistedObjectCollection<SPServiceInstance> Instances =>
            new SPPersistedObjectCollection<SPServiceInstance>(() => SPFarm.Local.Stored<SPServiceInstance>(i => i.Service == this));

        public virtual SPAdministrationLink GetCreateApplicationLink(Type serviceApplicationType) => null;

        public virtual SPCreateApplicationOptions GetCreateApplicationOptions(Type serviceApplicationType) => SPCreateApplicationOptions.None;
    }

    public class SPIisWebService : SPService
    {
        public SPIisWebService() { }

        protected SPIisWebService(SPFarm farm) : base(null, farm) { }
    }

    /// <summary>The web service that holds the farm's web applications.</summary>
    public class SPWebService : SPService
    {
        /// <summary>
        /// First throws InvalidOperationException until some SPWebService has been stored through
        /// Update, whereas in SharePoint the farm's content service is there without that step.
        /// </summary>
        public static SPWebService ContentService => SPFarm.Local.Stored<SPWebService>().First();

        public List<SPWebApplication> WebApplications { get; } = new List<SPWebApplication>();

        public Dictionary<string, SPWcfServiceSettings> WcfServiceSettings { get; } = new Dictionary<string, SPWcfServiceSettings>(StringComparer.OrdinalIgnoreCase);
    }

    public class SPServiceInstance : SPPersistedObject
    {
        public SPServiceInstance() { }

        protected SPServiceInstance(SPServer server, SPService service) : base(null, server)
        {
            Server = server;
            Service = service;
        }

        public SPServer Server { get; private set; }

        public SPService Service { get; private set; }

        public virtual bool ShouldProvision(SPServerRole serverRole) => true;
    }

    public class SPIisWebServiceInstance : SPServiceInstance
    {
        public SPIisWebServiceInstance() { }

        protected SPIisWebServiceInstance(SPServer server, SPIisWebService service) : base(server, service) { }
    }

    public class SPServiceApplication : SPPersistedObject
    {
        public SPServiceApplication() { }

        protected SPServiceApplication(string name, SPService service) : base(name, service) { }

        public SPService Service => Parent as SPService;

        public Uri Uri => new Uri("urn:schemas-microsoft-com:sharepoint:service:" + Id.ToString("N"));

        public virtual Guid ApplicationClassId => GetType().GUID;

        public virtual Version ApplicationVersion => new Version(1, 0);

        public virtual SPAdministrationLink ManageLink => null;

        public virtual SPAdministrationLink PropertiesLink => null;

        public override void Unprovision() => Unprovision(false);

        public virtual void Unprovision(bool deleteData) => Status = SPObjectStatus.Disabled;

        /// <summary>
        /// Always grants here; SharePoint checks whether the current user holds those rights on the
        /// service application.
        /// </summary>
        protected bool CheckAdministrationAccess(SPCentralAdministrationRights rights) => true;
    }

    /// <summary>A service application hosted as a WCF service under the SharePoint web services site.</summary>
    public abstract class SPIisWebServiceApplication : SPServiceApplication
    {
        private readonly List<SPIisWebServiceEndpoint> m_Endpoints = new List<SPIisWebServiceEndpoint>();

        protected SPIisWebServiceApplication() { }

        protected SPIisWebServiceApplication(string name, SPIisWebService service, SPIisWebServiceApplicationPool applicationPool)
            : base(name, service)
        {
            ApplicationPool = applicationPool;
        }

        public SPIisWebServiceApplicationPool ApplicationPool { get; set; }

        /// <summary>The application whose endpoint is serving the current call; the host sets it while it serves one.</summary>
        public static SPIisWebServiceApplication Current { get; set; }

        /// <summary>The proxies this application's callers reach: the farm's default group.</summary>
        public SPServiceApplicationProxyGroup ServiceApplicationProxyGroup => SPServiceApplicationProxyGroup.Default;

        public IEnumerable<SPIisWebServiceEndpoint> Endpoints => m_Endpoints;

        public string IisVirtualDirectoryPath => Id.ToString("N") + @"\" + VirtualPath;

        protected abstract string DefaultEndpointName { get; }

        protected abstract string InstallPath { get; }

        protected abstract string VirtualPath { get; }

        protected virtual SPNamedCentralAdministrationRights[] AdministrationAccessRights => new SPNamedCentralAdministrationRights[0];

        protected virtual SPNamedIisWebServiceApplicationRights[] AccessRights => new SPNamedIisWebServiceApplicationRights[0];

        public SPIisWebServiceEndpoint AddServiceEndpoint(string name, SPIisWebServiceBindingType bindingType) => AddServiceEndpoint(name, bindingType, null);

        public SPIisWebServiceEndpoint AddServiceEndpoint(string name, SPIisWebServiceBindingType bindingType, string relativeAddress)
        {
            m_Endpoints.RemoveAll(e => e.Name == name);
            var endpoint = new SPIisWebServiceEndpoint { Name = name, BindingType = bindingType, RelativeAddress = relativeAddress };
            m_Endpoints.Add(endpoint);
            return endpoint;
        }
    }

    public class SPIisWebServiceEndpoint
    {
        public string Name { get; internal set; }

        public SPIisWebServiceBindingType BindingType { get; internal set; }

        public string RelativeAddress { get; internal set; }
    }

    public class SPIisWebServiceApplicationPool : SPPersistedObject
    {
        public SPIisWebServiceApplicationPool() { }

        public SPIisWebServiceApplicationPool(string name) : base(name, SPFarm.Local) { }

        /// <summary>The pool runs as this process's account.</summary>
        public SPProcessAccount ProcessAccount { get; } = new SPProcessAccount();
    }

    public class SPProcessAccount
    {
        public string LookupName() => Environment.UserDomainName + @"\" + Environment.UserName;
    }

    /// <summary>WCF binding settings the web service applies to one .svc endpoint.</summary>
    public class SPWcfServiceSettings
    {
        public long? MaxReceivedMessageSize { get; set; }
        public int? MaxBufferSize { get; set; }
        public TimeSpan? OpenTimeout { get; set; }
        public TimeSpan? CloseTimeout { get; set; }
        public TimeSpan? ReceiveTimeout { get; set; }
        public int? ReaderQuotasMaxDepth { get; set; }
        public int? ReaderQuotasMaxStringContentLength { get; set; }
        public int? ReaderQuotasMaxArrayLength { get; set; }
        public int? ReaderQuotasMaxBytesPerRead { get; set; }
        public int? ReaderQuotasMaxNameTableCharCount { get; set; }
    }

    public class SPServiceProxy : SPPersistedObject
    {
        public SPServiceProxy() { }

        protected SPServiceProxy(SPFarm farm) : base(null, farm) { }

        public SPPersistedObjectCollection<SPServiceApplicationProxy> ApplicationProxies =>
            new SPPersistedObjectCollection<SPServiceApplicationProxy>(() => SPFarm.Local.Stored<SPServiceApplicationProxy>(p => p.Parent == this));
    }

    public class SPIisWebServiceProxy : SPServiceProxy
    {
        public SPIisWebServiceProxy() { }

        protected SPIisWebServiceProxy(SPFarm farm) : base(farm) { }
    }

    public class SPServiceApplicationProxy : SPPersistedObject
    {
        public SPServiceApplicationProxy() { }

        protected SPServiceApplicationProxy(string name, SPServiceProxy serviceProxy) : base(name, serviceProxy) { }

        public SPServiceProxy ServiceProxy => Parent as SPServiceProxy;

        public virtual void Unprovision(bool deleteData) => Unprovision();

        /// <summary>A deleted proxy also leaves the proxy group.</summary>
        public override void Delete()
        {
            SPServiceApplicationProxyGroup.Default.Remove(Id);
            base.Delete();
        }
    }

    /// <summary>The proxy of a service application reached at its endpoint address.</summary>
    public class SPIisWebServiceApplicationProxy : SPServiceApplicationProxy
    {
        public SPIisWebServiceApplicationProxy() { }

        protected SPIisWebServiceApplicationProxy(string name, SPIisWebServiceProxy serviceProxy, Uri serviceEndpointUri)
            : base(name, serviceProxy)
        {
            ServiceEndpointUri = serviceEndpointUri;
        }

        public Uri ServiceEndpointUri { get; set; }
    }

    /// <summary>The farm's default proxy group: the application proxies web applications use.</summary>
    public class SPServiceApplicationProxyGroup : SPPersistedObject
    {
        private readonly List<SPServiceApplicationProxy> m_Proxies = new List<SPServiceApplicationProxy>();

        public static SPServiceApplicationProxyGroup Default { get; } = new SPServiceApplicationProxyGroup();

        public IEnumerable<SPServiceApplicationProxy> DefaultProxies => m_Proxies.ToList();

        public IEnumerable<SPServiceApplicationProxy> Proxies => DefaultProxies;

        public void Add(SPServiceApplicationProxy proxy)
        {
            if (!m_Proxies.Contains(proxy))
                m_Proxies.Add(proxy);
        }

        public void Remove(Guid proxyId) => m_Proxies.RemoveAll(p => p.Id == proxyId);
    }

    public class SPAdministrationLink
    {
        public SPAdministrationLink(string url)
        {
            Url = url;
        }

        public string Url { get; }
    }

    public sealed class SPPersistedTypeDescription
    {
        public SPPersistedTypeDescription(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }

        public string Description { get; }
    }

    public class SPServiceProvisioningContext
    {
        public SPServiceProvisioningContext(SPIisWebServiceApplicationPool applicationPool)
        {
            IisWebServiceApplicationPool = applicationPool;
        }

        public SPIisWebServiceApplicationPool IisWebServiceApplicationPool { get; }
    }

    public interface IServiceAdministration
    {
        Type[] GetApplicationTypes();
        SPPersistedTypeDescription GetApplicationTypeDescription(Type serviceApplicationType);
        SPServiceApplication CreateApplication(string name, Type serviceApplicationType, SPServiceProvisioningContext provisioningContext);
        SPServiceApplicationProxy CreateProxy(string name, SPServiceApplication serviceApplication, SPServiceProvisioningContext provisioningContext);
    }

    public interface IServiceProxyAdministration
    {
        Type[] GetProxyTypes();
        SPPersistedTypeDescription GetProxyTypeDescription(Type serviceApplicationProxyType);
        SPServiceApplicationProxy CreateProxy(Type serviceApplicationProxyType, string name, Uri serviceApplicationUri, SPServiceProvisioningContext provisioningContext);
    }

    /// <summary>Names the service application a proxy class serves.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class SupportedServiceApplicationAttribute : Attribute
    {
        public SupportedServiceApplicationAttribute(string serviceApplicationClassId, string serviceApplicationVersion, Type serviceApplicationProxyType)
        {
            ServiceApplicationClassId = new Guid(serviceApplicationClassId);
            ServiceApplicationVersion = new Version(serviceApplicationVersion);
            ServiceApplicationProxyType = serviceApplicationProxyType;
        }

        public Guid ServiceApplicationClassId { get; }

        public Version ServiceApplicationVersion { get; }

        public Type ServiceApplicationProxyType { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class IisWebServiceApplicationBackupBehaviorAttribute : Attribute { }

    public class SPDiagnosticsService
    {
        public static SPDiagnosticsService Local { get; } = new SPDiagnosticsService();

        /// <summary>
        /// Defaults to the system temp folder here, while SharePoint's default is the LOGS folder
        /// under its installation directory.
        /// </summary>
        public string LogLocation { get; set; } = System.IO.Path.GetTempPath();
    }
}

namespace Microsoft.SharePoint
{
    using System.Collections.ObjectModel;
    using System.Security.Claims;
    using System.Security.Principal;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.Threading;

    public enum SPServiceAuthenticationMode { Claims, Windows }

    public static class SPServiceHostOperations
    {
        /// <summary>
        /// Claims mode: each operation runs with the SharePoint Windows claims (identity provider "windows", user id
        /// "0#.w|DOMAIN\user") of the account that runs the host, as the web host stand-in runs each request as that
        /// account; no caller's token is passed on.
        /// </summary>
        public static void Configure(ServiceHostBase serviceHost, SPServiceAuthenticationMode authenticationMode)
        {
            if (authenticationMode == SPServiceAuthenticationMode.Claims)
                serviceHost.Description.Behaviors.Add(new HostAccountClaims());
        }

        private sealed class HostAccountClaims : IServiceBehavior, ICallContextInitializer
        {
            public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters) { }

            public void Validate(ServiceDescription description, ServiceHostBase host) { }

            public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
            {
                foreach (ChannelDispatcher channel in host.ChannelDispatchers)
                    foreach (EndpointDispatcher endpoint in channel.Endpoints)
                        foreach (DispatchOperation operation in endpoint.DispatchRuntime.Operations)
                            operation.CallContextInitializers.Add(this);
            }

            public object BeforeInvoke(InstanceContext instanceContext, IClientChannel channel, Message message)
            {
                IPrincipal caller = Thread.CurrentPrincipal;
                Thread.CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity(new[]
                {
                    new Claim("http://schemas.microsoft.com/sharepoint/2009/08/claims/userid", "0#.w|" + System.Environment.UserDomainName + "\\" + System.Environment.UserName),
                    new Claim("http://schemas.microsoft.com/sharepoint/2009/08/claims/identityprovider", "windows")
                }, "Windows"));
                return caller;
            }

            public void AfterInvoke(object correlationState) => Thread.CurrentPrincipal = (IPrincipal)correlationState;
        }
    }
}

namespace Microsoft.SharePoint.Administration.AccessControl
{
    public sealed class SPNamedCentralAdministrationRights
    {
        public static readonly SPNamedCentralAdministrationRights FullControl = new SPNamedCentralAdministrationRights();
        public static readonly SPNamedCentralAdministrationRights Read = new SPNamedCentralAdministrationRights();
    }

    public sealed class SPNamedIisWebServiceApplicationRights
    {
        public static readonly SPNamedIisWebServiceApplicationRights FullControl = new SPNamedIisWebServiceApplicationRights();
        public static readonly SPNamedIisWebServiceApplicationRights Read = new SPNamedIisWebServiceApplicationRights();
    }

    [Flags]
    public enum SPCentralAdministrationRights { None = 0, Read = 1, Write = 2, ChangePermissions = 4, FullControl = 7 }
}
