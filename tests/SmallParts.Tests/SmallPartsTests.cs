/*
 * Groups unit tests of several small components, each building its input in memory or in temporary
 * files, calling one component and asserting on its result: text encryption keyed by environment
 * variables, user-agent rules that pick a viewer, a chain of file filters, the Elevate program's
 * entry point, a command-line service host, and a connection-string validator loaded from XML
 * configuration. The tests share no fields; the only shared state is the process environment,
 * which the encryption test changes for the rest of the process.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using RallaRen.CewsFileFilter;
using RallaRen.CewsFileFilter.FileFilters;
using RallaRen.DocumentLibraryPlugin.RequirementsValidator.Configuration;
using RallaRen.DocumentPreview.WebControls;
using RallaRen.Encryption;
using RallaRen.Longitude.BrowserFilter;
using Xunit;

namespace SmallParts.Tests
{
    public class SmallPartsTests
    {
        [Fact]
        public void Encryptor_RoundTripsText()
        {
            // The key and salt are given through process-wide environment variables, set before
            // the first Encrypt call; they stay set for every later test in the process.
            Environment.SetEnvironmentVariable("RallaRenSecurityEncriptionKey", "test-key");
            Environment.SetEnvironmentVariable("RallaRenSecuritySaltKey", "test-salt-1234");

            var encrypted = Encryptor.Encrypt("Password=secret;");

            // The test requires that encrypting the same text twice gives two different results,
            // while decrypting either still returns the input.
            Assert.NotEqual(encrypted, Encryptor.Encrypt("Password=secret;"));
            Assert.Equal("Password=secret;", Encryptor.Decrypt(encrypted));
        }

        [Fact]
        public void BrowserChecker_PicksViewerByUserAgentAndVersion()
        {
            // The first expression captures the MSIE major version in the named group version (the
            // angle brackets are escaped for XML) and allows 9 to 11 for HTML; the second has no
            // version bounds and a support value, Bogus, that is no SupportedViewer member.
            const string xml = @"<Rules><Rule Name='IE'><Expressions>
                <Expression min-version='9' max-version='11' support='HTML'>MSIE (?&lt;version&gt;\d+)</Expression>
                <Expression support='Bogus'>Opera</Expression></Expressions></Rule></Rules>";
            var rules = (BrowserRulesCollection)new XmlSerializer(typeof(BrowserRulesCollection)).Deserialize(new StringReader(xml));
            var checker = new BrowserChecker(rules.Rules.ToList());

            // MSIE 10.0 captures 10, which lies inside 9 to 11, so HTML.
            Assert.Equal(SupportedViewer.HTML, checker.BrowserSupportForUserAgent("Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.1)"));
            // MSIE 8.0 captures 8, below min-version 9, so None even though the pattern matches.
            Assert.Equal(SupportedViewer.None, checker.BrowserSupportForUserAgent("Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.1)"));
            // Opera matches the unbounded expression; the test expects its unknown support value
            // to give HTML rather than None.
            Assert.Equal(SupportedViewer.HTML, checker.BrowserSupportForUserAgent("Opera/9.80"));
            // No expression matches curl, so None.
            Assert.Equal(SupportedViewer.None, checker.BrowserSupportForUserAgent("curl/7.0"));
        }

        [Fact]
        public void FileFilterChain_SetsExtensionFromMimeAndRejectsUnsupported()
        {
            var mimes = Path.GetTempFileName();
            File.WriteAllText(mimes, "<MIMETypes><MIMEType Name='application/pdf' Extension='pdf'/><MIMEType Name='image/png' Extension='png'/></MIMETypes>");
            // The MIME filter comes first in the chain, then the extension filter, which takes its
            // allowed extensions as one semicolon-separated string.
            var chain = new FileFilterFactory(new IFileFilter[] { new MimeTypeFilter(mimes, "pdf"), new FileExtensionFilter("pdf;docx") });
            // The mapping file is deleted before any filtering, so the test requires
            // MimeTypeFilter to read it in its constructor.
            File.Delete(mimes);

            // Upper-case MIME type and a wrong extension: the test expects a case-insensitive
            // match that rewrites Extension to pdf from the mapping.
            var pdf = new FileItem { MIMEType = "APPLICATION/PDF", Extension = "bin", Url = "a" };
            Assert.True(chain.ApplyFilter(pdf).ProcessDocument);
            Assert.Equal("pdf", pdf.Extension);

            // image/png is in the mapping but not allowed, so it is rejected and the message names
            // its extension in brackets.
            var png = chain.ApplyFilter(new FileItem { MIMEType = "image/png", Url = "b" });
            Assert.False(png.ProcessDocument);
            Assert.Contains("[png]", png.Message.ToString());
            // text/html has no entry in the mapping, so it is rejected.
            Assert.False(chain.ApplyFilter(new FileItem { MIMEType = "text/html", Url = "c" }).ProcessDocument);
            // A pdf extension alone is not enough: without a MIME type the item is rejected.
            Assert.False(chain.ApplyFilter(new FileItem { Extension = "pdf", Url = "d" }).ProcessDocument);
        }

        [Fact]
        public void Elevate_StartsTheCommandWithItsArguments()
        {
            var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Loads Elevate by assembly name and takes its entry point, so its Main runs in this
            // process with the argument array passed below.
            var main = System.Reflection.Assembly.Load("Elevate").EntryPoint;

            Assert.Equal(0, main.Invoke(null, new object[] { new[] { "touch", target } }));
            // The command may finish after Main returns, so this polls up to 50 times at 100 ms,
            // about 5 seconds.
            for (var i = 0; i < 50 && !File.Exists(target); i++) System.Threading.Thread.Sleep(100);
            Assert.True(File.Exists(target));
            File.Delete(target);
        }

        [Fact]
        public void Elevate_PassesAnArgumentWithSpacesAsOneWord()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // The file name holds a space; if it were split, touch would make two files named two
            // and words.
            var target = Path.Combine(dir, "two words");
            var main = System.Reflection.Assembly.Load("Elevate").EntryPoint;

            Assert.Equal(0, main.Invoke(null, new object[] { new[] { "touch", target } }));
            for (var i = 0; i < 50 && !File.Exists(target); i++) System.Threading.Thread.Sleep(100);
            // The folder must hold exactly the one file with the full name.
            Assert.Equal(new[] { target }, Directory.GetFiles(dir));
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// A plain class with no service contract, used only as the type argument of
        /// CmdLineService.
        /// </summary>
        public class NoContractService { }

        /// <summary>
        /// Hosting starts from OnStart, so CmdStart reaches StartHosting for the contract-less
        /// type.
        /// </summary>
        private class HostingService : CmdLineService<NoContractService>
        {
            public override string ServiceName => "Test";
            protected override void OnStart(string[] args) => StartHosting();
        }

        [Fact]
        public void CmdLineService_RetriesFailedHostThenGivesUp()
        {
            var service = new HostingService();

            // The test expects hosting to fail for this type, the failure to surface as
            // CmdLineException, and no host to be left in MyServiceHost.
            Assert.Throws<CmdLineException>(() => service.CmdStart(new[] { "/c" }));
            Assert.Null(service.MyServiceHost);
        }

        [Fact]
        public void ConfiguredValidator_RejectsConnectionStringThatCannotConnect()
        {
            // The validator type is named by its assembly-qualified name, the form the
            // configuration parser takes in its type attribute.
            var typeName = typeof(RallaRen.DocumentLibraryPlugin.ConStrRequirementValidator.ConStrRequirementValidator).AssemblyQualifiedName;
            var validator = new ReqValidatorConfigParser().Parse($"<Validators><ReqValidator type='{typeName}'/></Validators>").Single();
            var web = new SPWeb();
            // Port 1 on localhost with a 1-second timeout gives a connection that fails quickly.
            web.AllProperties["LongitudeDatabaseConnectionString"] = "Data Source=localhost,1;Connect Timeout=1";
            // The validator reads the web's properties through the static SPContext.Current, so
            // the context must be set before Validate.
            SPContext.Current = new SPContext(new SPSite(web, new SPWebApplication()));

            var result = validator.Validate();

            Assert.False(result.IsValid);
            Assert.Contains("not appear to be configured", result.ErrorMessage);
        }
    }
}
