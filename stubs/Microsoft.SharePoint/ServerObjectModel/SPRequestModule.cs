// Stand-in for SharePoint's request module (Microsoft.SharePoint.ApplicationRuntime.SPRequestModule), which a SharePoint
// web application's web.config names. The farm lives in the host's memory: at its first request it gets what the
// product's installation leaves in it, as the site's appSettings name them: the deployed solutions ("SPFarm.Solutions",
// .wsp names) and the farm features ("SPFarm.Features", receiver classes, assembly-qualified), installed and activated
// (a feature's id is its receiver's GUID). Lists are separated by ';'.
using System;
using System.Web;
using System.Web.Configuration;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.ApplicationRuntime
{
    public sealed class SPRequestModule : IHttpModule
    {
        private static readonly object s_Lock = new object();
        private static bool s_FarmInstalled;

        public void Init(HttpApplication context)
        {
            lock (s_Lock)
            {
                if (s_FarmInstalled)
                    return;
                s_FarmInstalled = true;
                foreach (string solution in Setting("SPFarm.Solutions"))
                    SPFarm.Local.Solutions.Add(solution).DeployLocal(true, true);
                var farmFeatures = new SPFeatureCollection(SPFarm.Local);
                foreach (string receiver in Setting("SPFarm.Features"))
                {
                    Type type = Type.GetType(receiver, true);
                    SPFarm.Local.FeatureDefinitions.Add(new SPFeatureDefinition { Id = type.GUID, ReceiverClass = type.FullName, ReceiverAssembly = type.Assembly.FullName });
                    farmFeatures.Add(type.GUID);
                }
            }
        }

        private static string[] Setting(string name) =>
            (WebConfigurationManager.AppSettings[name] ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

        public void Dispose() { }
    }
}
