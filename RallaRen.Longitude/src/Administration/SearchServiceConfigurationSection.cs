/*
 * Holds the settings every search service section shares, keeping most of them in the base class's
 * m_ConfigurationItems store under the element-name constants, and builds the SQL parameters that
 * subclasses pass to their procedures. Typed properties cast on read, so a value stored under a
 * key must have the property's type. LinkedServerAlias alone reads with as and yields null on a
 * mismatch. Transfer folders go to SQL as one XML string, the administrators group as
 * NVARCHAR(64), and a null linked server alias as NULL.
 */
using System;
using System.Collections.Generic;
using RallaRen.Data;
using RallaRen.Library.DAL.Interface;
using System.Xml;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Data.Common;

namespace RallaRen.Longitude.Administration
{
    /// <summary>
    /// This class acts as the base for the configuration sections of the search services.
    /// Each search service has its own implementation that holds the search service specific 
    /// configurations. All search services keep a Longitude Administrators Group in 
    /// the longitude database.
    /// </summary>
    public abstract class SearchServiceConfigurationSection : SqlConfigurationSectionBase
    {
        /// <summary>
        /// These element names double as keys into m_ConfigurationItems.
        /// </summary>
        protected const string ServiceIdElement = "ServiceId";
        protected const string TransferFolderElement = "TransferFolder";
        protected const string ImportRulesElement = "ImportRules";
        protected const string LongitudeAdministratorsGroupElement = "AdministrationGroup";

        private const string LongitudeAdministratorsGroupParameterName = "@adminGroup";
        private const string ImportRulesParameterName = "@importRules";
        private const string TransferFolderParameterName = "@TransferFolders";

        protected const string LinkedServerAliasElement = "LinkedServerAlias";
        private const string LinkedServerAliasParameterName = "@LinkedServerAlias";
        /// <summary>
        /// TOP 1 keeps the query to at most one row of MSSDocProps, so it touches the table without
        /// reading all of it.
        /// </summary>
        protected const string SearchDbValidationQuery = "SELECT TOP 1 [DocId] FROM [MSSDocProps]";

        //***********************************************************************
        #region Public Properties
        //***********************************************************************
        /// <summary>
        /// Returns a list of transfer folders.
        /// </summary>
        public List<string> SharedFolder
        {
            // The cast throws InvalidCastException if anything but a List<string> was stored under
            // this key; the stored list itself is returned.
            get { return (List<string>)m_ConfigurationItems[TransferFolderElement]; }
            set { m_ConfigurationItems[TransferFolderElement] = value; }
        }

        public SearchServiceType SearchServiceType
        {
            get;
            protected set;
        }

        public string SectionName
        {
            get;
            protected set;
        }

        /// <summary>
        /// Unlike the other settings, ServerName is an ordinary property and is not kept in
        /// m_ConfigurationItems.
        /// </summary>
        public virtual string ServerName
        {
            get;
            set;
        }

        public virtual string LinkedServerAlias
        {
            // as yields null when the stored value is not a string, where the other getters' casts
            // would throw.
            get => m_ConfigurationItems[LinkedServerAliasElement] as string;
            set => m_ConfigurationItems[LinkedServerAliasElement] = value;
        }

        public RuleCollection ImportRules
        {
            get { return (RuleCollection)m_ConfigurationItems[ImportRulesElement]; }
            set { m_ConfigurationItems[ImportRulesElement] = value; }
        }

        public string LongitudeAdministratorsGroup
        {
            get { return (string)m_ConfigurationItems[LongitudeAdministratorsGroupElement]; }
            set { m_ConfigurationItems[LongitudeAdministratorsGroupElement] = value; }
        }

        #endregion

        //***********************************************************************
        #region Protected Methods
        //***********************************************************************

        protected static SqlParameter CreateLongitudeAdministratorsGroupParameter(string groupName)
        {
            // Sent as NVARCHAR(64).
            return new SqlParameter(LongitudeAdministratorsGroupParameterName, SqlDbType.NVarChar, 64) { Value = groupName };
        }

        protected static SqlParameter CreateImportRulesParameter(string rulesXml)
        {
            // No size is given, so the parameter size follows the length of rulesXml.
            return new SqlParameter(ImportRulesParameterName, SqlDbType.NVarChar) { Value = rulesXml };
        }

        protected static SqlParameter CreateTransferFolderParameter(string[] folders)
        {
            // Size -1 makes the parameter NVARCHAR(MAX), so any number of folders fits.
            return new SqlParameter(TransferFolderParameterName, SqlDbType.NVarChar, -1) { Value = GetTransferFoldersXml(folders) };
        }

        private static string GetTransferFoldersXml(IEnumerable<string> folders)
        {
            // Builds one ROOT element with a Server child per folder, the path held in its Folder
            // attribute and escaped as XML text; an empty list gives an empty ROOT.
            XmlDocument doc = new XmlDocument();
            XmlElement rootElem = doc.CreateElement("ROOT");
            doc.AppendChild(rootElem);

            foreach (string tempPath in folders)
            {
                XmlElement serverElem = doc.CreateElement("Server");
                serverElem.SetAttribute("Folder", tempPath);
                // PrependChild puts each folder before the earlier ones, so the order comes out
                // reversed: folders A then B give a ROOT holding Server B, then Server A.
                doc.DocumentElement.PrependChild(serverElem);
            }
            return doc.OuterXml;
        }

        protected static SqlParameter CreateLinkedServerAliasParameter(string linkedServerAlias)
        {
            SqlParameter p = new SqlParameter(LinkedServerAliasParameterName, SqlDbType.NVarChar, 255);
            // A null alias goes to SQL as NULL through DBNull.Value; an empty string stays an
            // empty string.
            if (linkedServerAlias == null)
            {
                p.Value = DBNull.Value;
            }
            else
            {
                p.Value = linkedServerAlias;
            }
            return p;
        }

        #endregion

    }
}
