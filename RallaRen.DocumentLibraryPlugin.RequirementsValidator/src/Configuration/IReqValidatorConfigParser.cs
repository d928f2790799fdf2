/*
 * Contract for turning an XML configuration string into requirement validator instances.
 */
namespace RallaRen.DocumentLibraryPlugin.RequirementsValidator.Configuration
{
    using System.Collections.Generic;

    public interface IReqValidatorConfigParser
    {
        IEnumerable<IRequirementValidator> Parse(string xmlConfig);
    }
}
