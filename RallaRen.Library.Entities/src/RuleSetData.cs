using System;
using System.IO;
using System.Workflow.Activities.Rules;
using System.Workflow.ComponentModel.Serialization;
using System.Xml;

namespace RallaRen.Library.Entities
{
    /// <summary>
    /// Names a stored workflow rule set; a MajorVersion of 0 asks for the newest version.
    /// </summary>
    public class RuleSetInfo
    {
        public string Name { get; set; }
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
    }

    /// <summary>
    /// A workflow rule set as stored in the configuration database: RuleSetDefinition holds its
    /// XAML, which RuleSet deserializes on first use.
    /// </summary>
    public class RuleSetData : BaseEntity
    {
        private RuleSet m_RuleSet;

        public string Name { get; set; }
        public string OriginalName { get; set; }
        public int MajorVersion { get; set; }
        public int OriginalMajorVersion { get; set; }
        public int MinorVersion { get; set; }
        public int OriginalMinorVersion { get; set; }
        public string RuleSetDefinition { get; set; }
        public short Status { get; set; }
        public string AssemblyPath { get; set; }
        public string ActivityName { get; set; }
        public DateTime ModifiedDate { get; set; }
        public bool Dirty { get; set; }

        public RuleSet RuleSet
        {
            get
            {
                if (m_RuleSet == null && !string.IsNullOrEmpty(RuleSetDefinition))
                {
                    using (var reader = XmlReader.Create(new StringReader(RuleSetDefinition)))
                    {
                        m_RuleSet = (RuleSet)new WorkflowMarkupSerializer().Deserialize(reader);
                    }
                }

                return m_RuleSet;
            }
        }
    }
}
