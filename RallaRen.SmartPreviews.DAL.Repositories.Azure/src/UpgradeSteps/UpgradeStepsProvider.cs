/*
 * Finds upgrade steps by reflection over this assembly: classes implementing IUpgradeStep, named
 * UpgradeStep, in a namespace that starts with this one plus ".V_". Each step's version comes from
 * its namespace suffix. Only steps newer than the current version are created, and they are
 * returned in ascending version order.
 */
using RallaRen.Longitude.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using RallaRen.SmartPreviews.DAL.Repositories.Management;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure.UpgradeSteps
{
    internal class UpgradeStepsProvider
    {
        private readonly ILogManager _logManager;

        public UpgradeStepsProvider(ILogManager logManager)
        {
            _logManager = logManager;
        }

        private static Assembly _assembly = typeof(UpgradeStepsProvider).Assembly;
        private static Type _stepInterfaceType = typeof(IUpgradeStep);

        private static string _rootNamespace = typeof(UpgradeStepsProvider).Namespace;

        public IEnumerable<IUpgradeStep> GetUpgradeSteps(Version currentVersion)
        {
            var versionPrefix = $"{_rootNamespace}.V_";

            var upgradeStepTypes = _assembly.GetTypes().Where(x => x.IsClass && _stepInterfaceType.IsAssignableFrom(x) && x.Namespace.StartsWith(versionPrefix) && x.Name == "UpgradeStep");

            var sortedUpgradeSteps = new SortedDictionary<Version, IUpgradeStep>();

            foreach (var type in upgradeStepTypes)
            {
                // For example "…UpgradeSteps.V_8_3" loses its prefix to "8_3", becomes "8.3" and
                // parses as Version 8.3.
                var version = new Version(type.Namespace.Replace(versionPrefix, "").Replace('_', '.'));

                // With current version 8.1, steps 6.6 through 8.1 are skipped and 8.2 and 8.3 are
                // kept.
                if (version <= currentVersion)
                    continue;

                // Each step class needs a public constructor taking an ILogManager, or
                // CreateInstance throws.
                var instance = (IUpgradeStep)Activator.CreateInstance(type, _logManager);
                // The sorted dictionary orders by numeric Version comparison, so 6.9 comes before
                // 8.0 whatever order GetTypes returns.
                sortedUpgradeSteps.Add(version, instance);
            }

            return sortedUpgradeSteps.Values;
        }
    }
}
