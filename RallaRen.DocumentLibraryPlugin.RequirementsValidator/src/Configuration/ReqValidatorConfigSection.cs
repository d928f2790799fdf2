/*
 * Custom configuration section that passes its raw XML to ReqValidatorConfigParser and exposes the
 * validators the parser builds.
 */
namespace RallaRen.DocumentLibraryPlugin.RequirementsValidator.Configuration
{
    using System.Collections.Generic;
    using System.Configuration;
    using System.Xml;

    public class ReqValidatorConfigSection : ConfigurationSection
    {
        public IEnumerable<IRequirementValidator> RequirementsValidators { get; private set; }

        protected override void DeserializeSection(XmlReader reader)
        {
            // If Read finds nothing, RequirementsValidators stays null. Otherwise ReadOuterXml
            // hands the parser the markup at the reader's position, including any ReqValidator
            // children.
            if (reader.Read())
            {
                string outerXml = reader.ReadOuterXml();
                RequirementsValidators = m_ReqValidatorConfigParser.Parse(outerXml);
            }
        }

        private readonly IReqValidatorConfigParser m_ReqValidatorConfigParser = new ReqValidatorConfigParser();
    }
}
