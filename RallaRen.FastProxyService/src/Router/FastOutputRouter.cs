using System.IO;
using System.Linq;
using RallaRen.CewsFileFilter;
using RallaRen.FastProxyService.Properties;
using RallaRen.FastProxyService.Router.Interfaces;
using log4net;

namespace RallaRen.FastProxyService.Router
{
    /// <summary>
    /// Routes a document that passed the filters: the router rules (IRouterRule registrations of the
    /// unity section) run in order and the first that applies takes the file; a file that no rule
    /// takes goes on to the output folder (its document content, named after its XML file), where the
    /// next pipeline stage reads it.
    /// </summary>
    public class FastOutputRouter : IRuleAction
    {
        private readonly ILog m_Logger = LogManager.GetLogger(typeof(FastOutputRouter));
        private readonly IRouterRule[] m_Rules;

        public FastOutputRouter(IRouterRule[] rules)
        {
            m_Rules = rules;
        }

        public string OutputFolder { get; set; } = Settings.Default.FastOutputFolder;

        public void ProcessFile(FileItem file)
        {
            if (m_Rules.Any(rule => rule.Apply(file)))
                return;
            Directory.CreateDirectory(OutputFolder);
            var target = Path.Combine(OutputFolder, Path.GetFileNameWithoutExtension(file.XmlFileName) + (file.HasExtension ? "." + file.Extension : ""));
            File.WriteAllBytes(target, file.Data);
            m_Logger.InfoFormat("Document {0} routed to {1}", file.Url, target);
        }
    }
}
