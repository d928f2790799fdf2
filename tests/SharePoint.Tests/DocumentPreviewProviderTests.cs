/*
 * Exercises the preview service's metadata and user-profile providers as Unity resolves them from
 * the test assembly's own config file. The search tests add rows to the shared search proxy's
 * Index. They then ask a provider for properties by URL and check the names returned, the raw
 * values and how misses are handled. The profile test runs in its own AppDomain configured with
 * that same file. There it sets up a web application, a site context and the service application,
 * then switches Thread.CurrentPrincipal between claims identities, and the results come back as
 * one space-joined string in AppDomain data.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security.Claims;
using System.Threading;
using Microsoft.Office.Server.Administration;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.Practices.Unity.Configuration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using RallaRen.DocumentPreview.Common;
using RallaRen.DocumentPreview.WebServices.DTO;
using RallaRen.Library.DAL.Interface;
using RallaRen.LongitudePreviewServices.DocumentPreview;
using RallaRen.LongitudePreviewServices.LongitudeService;
using RallaRen.LongitudePreviewServices.PreviewService.Exceptions;
using RallaRen.LongitudePreviewServices.PreviewService.Interfaces;
using RallaRen.SmartPreviews.DAL.Repositories;
using Unity;
using Unity.Resolution;
using Xunit;

namespace SharePoint.Tests
{
    /// <summary>RallaRen.LongitudePreviewServices.DocumentPreview's providers, as the preview service application resolves them from its Unity configuration.</summary>
    public class DocumentPreviewProviderTests
    {
        /// <summary>
        /// The config file sits beside the test assembly. Container and the profile test's
        /// AppDomain both read it.
        /// </summary>
        private static readonly string ConfigFile = typeof(DocumentPreviewProviderTests).Assembly.Location + ".config";

        /// <summary>
        /// Every test here shares this one proxy. Nothing in this class removes the rows added to
        /// its Index, so they stay for later tests.
        /// </summary>
        private static readonly SearchServiceApplicationProxy Search = SearchServiceApplicationProxy.GetProxy(null);

        /// <summary>The container the service application configures from its config file (RallaRen.LongitudePreviewServices.LongitudeService opens it by path).</summary>
        private static IUnityContainer Container() =>
            ((UnityConfigurationSection)ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = ConfigFile },
                ConfigurationUserLevel.None).GetSection("unity")).Configure(new UnityContainer(), "Repositories.SqlServer");

        /// <summary>
        /// Property values come back serialized in RawValue. This returns the deserialized value,
        /// for example 42 for a Size indexed as an int.
        /// </summary>
        private static object Read(PropertyData property) => PropertyValue.Deserialize(new MemoryStream(property.RawValue)).Value;

        [Fact]
        public void SharePointSearchProviderReadsTheIndexedDocumentsProperties()
        {
            Search.Index.Add(new Dictionary<string, object> { { "Path", "http://host/docs/Bob's.docx" }, { "OriginalPath", "http://host/docs/Bob's.docx" }, { "Title", "Plan" }, { "Size", 42 } });

            // Resolving the factory from the container checks the config's registration as well as
            // the Ssa provider.
            var provider = Container().Resolve<IPropertyMetadataProviderFactory>().CreatePropertyMetadataProvider(SearchServiceType.Ssa);
            var properties = provider.GetDocumentPropertyData("http://host/docs/Bob's.docx", "http://host/docs/Bob's.docx",
                new[] { "Title", "OriginalPath", "Size", PropertyNames.PublicUrl }, Search.ServiceEndpointUri.AbsolutePath);

            // Names come back lower-cased and in request order. The PublicUrl name is kept as
            // given, even though the index row holds no public URL.
            Assert.Equal(new[] { "title", "originalpath", "size", PropertyNames.PublicUrl }, properties.Select(p => p.Name));
            // Only Title and Size are checked by value, at positions 0 and 2 of the requested
            // names.
            Assert.Equal(new object[] { "Plan", 42 }, new[] { Read(properties[0]), Read(properties[2]) });
        }

        [Fact]
        public void FastProviderMatchesConnectorDocumentsOnTheirCrawlUrlAndRefusesUnknownOnes()
        {
            Search.Index.Add(new Dictionary<string, object> { { "Path", @"\\files\d.docx" }, { "ESCBASECRAWLURL", "spworks://files/d.docx" }, { "Title", "Connector" }, { "Size", 7 } });
            // The factory is built directly here, not resolved from the container, so the Fast
            // provider is tested without the config.
            var provider = new PropertyMetadataProviderFactory().CreatePropertyMetadataProvider(SearchServiceType.Fast);
            var proxyName = Search.ServiceEndpointUri.AbsolutePath;

            // The first argument is the crawl URL and the second an unrelated http address. The
            // title is still found, so the match is made on ESCBASECRAWLURL.
            var properties = provider.GetDocumentPropertyData("spworks://files/d.docx", "http://host/d.docx", new[] { "Title", "escbasecrawlurl" }, proxyName);
            var documents = provider.GetDocumentsPropertyData(new[] { "spworks://files/d.docx", "spworks://files/none.docx" }, new[] { "Size", "escbasecrawlurl" }, proxyName);

            Assert.Equal("Connector", Read(properties[0]));
            // The unknown URL is dropped from the batch result rather than returned empty, so
            // Single holds and the row found carries size 7.
            Assert.Equal("spworks://files/d.docx", documents.Single().Url);
            Assert.Equal(7, documents.Single().FileSize);
            // For one document, an unknown crawl URL throws instead of returning nothing.
            Assert.Throws<MetadataPropertiesNotAvailableException>(() => provider.GetDocumentPropertyData("spworks://files/none.docx", "x", new[] { "escbasecrawlurl" }, proxyName));
        }

        [Fact]
        public void WindowsUsersReachTheProfileServiceOnlyWhileItsProxyIsOnlineOthersUseTheirClaims()
        {
            // The providers log through UnityHelper, which reads the process's config file (Mono reads web.config once a
            // test has made a page request), so they run in a domain that loads the service's config.
            var domain = AppDomain.CreateDomain("service", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = ConfigFile });
            // The domain is unloaded even when the callback or the assertion fails.
            try
            {
                // DoCallBack runs a static method inside the other domain. Its results come back
                // only through SetData and GetData.
                domain.DoCallBack(GetProfileProviderForEachUser);
                // Expected order: a forms user gets the claims provider, and a Windows user with
                // no profile proxy gets the foundation provider. Once the profile service is
                // online, the SharePoint provider follows, along with the display name built from
                // the profile's first and last name and the id match.
                Assert.Equal("ClaimsUserProfileProvider FoundationUserProfileProvider SharePointUserProfileProvider Ann Lee True", domain.GetData("providers"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void GetProfileProviderForEachUser()
        {
            // The factory reads the current site context and service application, so both are set
            // before it is resolved.
            var webApp = new SPWebApplication();
            SPWebService.ContentService.WebApplications.Add(webApp);
            SPContext.Current = new SPContext(webApp.Sites.Add("http://profiles"));
            SPIisWebServiceApplication.Current = new LongitudePreviewServiceApplication();
            // The notebook repository is replaced by a transparent proxy whose every call returns
            // true.
            var factory = Container().Resolve<IUserProfileProviderFactory>(new DependencyOverride(typeof(IResearchNotebookRepository), new FallbackNotebook().GetTransparentProxy()));
            const string identityProvider = "http://schemas.microsoft.com/sharepoint/2009/08/claims/identityprovider";
            var found = new List<object>();

            // A forms identity: the claims provider is expected.
            Thread.CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(identityProvider, "forms:members") }));
            found.Add(factory.GetCurrentUserProfileProvider().GetType().Name);
            // A Windows identity with an account claim, and no profile proxy exists yet.
            Thread.CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(identityProvider, "windows"), new Claim(ClaimTypes.NameIdentifier, @"host\ann") }));
            found.Add(factory.GetCurrentUserProfileProvider().GetType().Name);

            // Provisioning the proxy and adding it to the default group makes it reachable through
            // SPServiceContext.Current. This changes what the factory's next call returns.
            var ups = new UserProfileApplicationProxy();
            ups.Provision();
            SPServiceApplicationProxyGroup.Default.Add(ups);
            // The profile is fetched for the same account as the NameIdentifier claim, so the
            // provider reads this one.
            var profile = ProfileLoader.GetProfileLoader(SPServiceContext.Current).GetUserProfileManager().GetUserProfile(@"host\ann");
            profile["FirstName"].Value = "Ann";
            profile["LastName"].Value = "Lee";
            var profiles = factory.GetCurrentUserProfileProvider();
            found.AddRange(new object[] { profiles.GetType().Name, profiles.GetUserDisplayName(), profiles.GetUserId() == profile.ID });
            AppDomain.CurrentDomain.SetData("providers", string.Join(" ", found));
        }

        /// <summary>The user-profile database's answer: fallback mode on (the only call made here).</summary>
        private class FallbackNotebook : RealProxy
        {
            /// <summary>
            /// Passing the interface type lets GetTransparentProxy be used as that repository.
            /// </summary>
            public FallbackNotebook() : base(typeof(IResearchNotebookRepository)) { }

            /// <summary>
            /// Every call, whatever the method, returns true with no out arguments.
            /// </summary>
            public override IMessage Invoke(IMessage msg) => new ReturnMessage(true, null, 0, null, (IMethodCallMessage)msg);
        }
    }
}
