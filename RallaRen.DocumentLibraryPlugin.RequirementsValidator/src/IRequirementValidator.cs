/*
 * Single-method contract that each configured validator implements to report a ValidatorResult.
 */
namespace RallaRen.DocumentLibraryPlugin.RequirementsValidator
{
    public interface IRequirementValidator
    {
        ValidatorResult Validate();
    }
}
