/*
 * Builds requirement validators from XML. Each ReqValidator child of the root element names a type
 * in its type attribute. That type is loaded by name and created through its parameterless
 * constructor.
 */
namespace RallaRen.DocumentLibraryPlugin.RequirementsValidator.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    public class ReqValidatorConfigParser : IReqValidatorConfigParser
    {
        private const string ReqValidatorElementName = "ReqValidator";
        private const string ReqValidatorTypeAttributeName = "type";

        public IEnumerable<IRequirementValidator> Parse(string xmlConfig)
        {
            XDocument xmlDoc = XDocument.Parse(xmlConfig);
            if (xmlDoc.Root == null)
            {
                return null;
            }
            // ToArray runs the selector right away, so every validator is created during parsing.
            // An element without the type attribute leaves a null entry in the array.
            IRequirementValidator[] requirementsValidators =
                xmlDoc.Root.Elements(ReqValidatorElementName).Select(
                    e =>
                        {
                            XAttribute type = e.Attribute(ReqValidatorTypeAttributeName);
                            if (type != null)
                            {
                                string validatorTypeName = type.Value;
                                // The cast throws InvalidCastException if the named type does not
                                // implement IRequirementValidator.
                                return (IRequirementValidator)CreateObject(validatorTypeName);
                            }
                            return null;
                        }).ToArray();

            return requirementsValidators;
        }

        private static object CreateObject(string typeName)
        {
            // Without an assembly-qualified name, Type.GetType searches only the calling assembly
            // and mscorlib. An unresolved name yields null, and Activator.CreateInstance then
            // throws.
            Type type = Type.GetType(typeName);
            return Activator.CreateInstance(type);
        }
    }
}
