/*
 * Finds upgrade steps by reflection. A step is a class named UpgradeStep that implements
 * IUpgradeStep and sits in a namespace starting with this class's namespace plus ".V_". The
 * namespace suffix gives the step's version. Only steps newer than the current version are
 * created, each passed the log manager, and they are returned in ascending version order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RallaRen.Longitude.Logging;
using RallaRen.SmartPreviews.DAL.Repositories.Management;

namespace RallaRen.SmartPreviews.DAL.Repositories.Amazon.UpgradeSteps
{
    internal class UpgradeStepsProvider
    {
        private readonly ILogManager _logManager;
        private static Assembly _assembly = typeof(UpgradeStepsProvider).Assembly;
        private static Type _stepInterfaceType = typeof(IUpgradeStep);
        private static string _rootNamespace = typeof(UpgradeStepsProvider).Namespace;
        
        public UpgradeStepsProvider(ILogManager logManager)
        {
            _logManager = logManager;
        }

        public IEnumerable<IUpgradeStep> GetUpgradeSteps(Version currentVersion)
        {
            var versionPrefix = _rootNamespace + ".V_";
            var upgradeSteps = _assembly.GetTypes().Where(x => x.IsClass && _stepInterfaceType.IsAssignableFrom(x) && x.Namespace.StartsWith(versionPrefix) && x.Name == "UpgradeStep");
            var versionSortedSteps = new SortedDictionary<Version, IUpgradeStep>();
            foreach (var stepLogicType in upgradeSteps)
            {
                // For example, namespace "...UpgradeSteps.V_2_1" yields "2_1" and then Version
                // 2.1. Two steps resolving to the same version make SortedDictionary.Add throw.
                var stepVersion = new Version(stepLogicType.Namespace.Replace(versionPrefix, "").Replace('_', '.'));
                if (stepVersion > currentVersion)
                {
                    // Each step type needs a constructor that accepts the log manager, or
                    // Activator.CreateInstance throws.
                    var step = (IUpgradeStep) Activator.CreateInstance(stepLogicType, _logManager);
                    versionSortedSteps.Add(stepVersion, step);
                }
            }
            return versionSortedSteps.Values;
        }
    }
}
