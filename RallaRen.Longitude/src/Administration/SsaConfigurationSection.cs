/*
 * Holds a search service application's settings: the admin and property store database connection
 * strings, database names, transfer folders, rules and group. Each connection string setter also
 * stores the database name parsed from the string. Load fills the items from the two result sets
 * of one stored procedure, and Save sends them back through another. Validate opens both databases
 * with a probe query and checks the first transfer folder.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using RallaRen.Data;
using Microsoft.Data.SqlClient;
using RallaRen.Library.DAL.Interface;
using System.Data.Common;
using System;

namespace RallaRen.Longitude.Administration
{
	public class SsaConfigurationSection : SearchServiceConfigurationSection
	{
        /// <summary>
        /// These names serve both as keys in m_ConfigurationItems and as the column names Load
        /// reads, so they must match the procedure's columns exactly, including case.
        /// </summary>
        private const string AdminDbconnectionStringElement = @"AdminDbconnectionString";

        private const string AdminDbNameElement = @"AdminDbName";
        private const string PropertyStoreDbConnectionStringElement = @"PropertyStoreDbConnectionString";

        private const string PropertyStoreDbNameElement = @"PropertyStoreDBName";
        
		private const string ServiceTypeElement = @"ServiceType";

		const string NoConfigurationRecord = "the database contains no configuration records";

		const string SpGetConfiguration = "sp_GetSsaProfile";
		const string SpSaveConfiguration = "sp_SetSsaProfile";
		
		/// <summary>
		/// Parameter names the save procedure expects for the values passed with AddWithValue.
		/// </summary>
		const string AdminDbNameParameterName = @"@ssaAdminDbName";
		const string AdminDbConnectionStringParameterName = @"@ssaAdminDbConnectionString";
        const string PropertyStoreDbNameParameterName = @"@ssaPropertyStoreDbName";
        const string PropertyStoreDbConnectionStringParameterName = @"@ssaPropertyStoreDbConnectionString";

		const string SsaSectionName = "Ssa";

		/// <summary>
		/// A query on a table that the admin database is expected to hold; success shows the
		/// connection reaches the right database.
		/// </summary>
		protected const string AdminDbValidationQuery = "SELECT TOP 1 [Id] FROM [MSSLocations]";

        /// <summary>
        /// Load may later replace SearchServiceType with the value stored in the database row.
        /// </summary>
        public SsaConfigurationSection()
		{
			this.SearchServiceType = SearchServiceType.SSA;
			base.SectionName = SsaSectionName;
		}


        public override string ServerName
		{
			get
			{
				return ConnectionStringHelper.GetServerName(this.AdminDbConnectionString);
			}
		}
        
        /// <summary>
        /// The getter casts the item directly, while the setter also records the parsed database
        /// name under its own key.
        /// </summary>
        public string AdminDbConnectionString
		{
			get
			{
                return (string)m_ConfigurationItems[AdminDbconnectionStringElement];
			}
			set
			{
                m_ConfigurationItems[AdminDbconnectionStringElement] = value;
                m_ConfigurationItems[AdminDbNameElement] = ConnectionStringHelper.GetDatabaseName(value);
			}
		}
			
		/// <summary>
		/// Parses the name from the connection string each time instead of reading the stored name
		/// entry.
		/// </summary>
		public string AdminDbName
		{
			get
			{
				return ConnectionStringHelper.GetDatabaseName(AdminDbConnectionString);
			}
		}

        public string PropertyStoreDbConnectionString
        {
            get
            {
                // Returns null when the key is absent or holds a non-string value, such as DBNull
                // read from an empty column.
                return m_ConfigurationItems[PropertyStoreDbConnectionStringElement] as string;
            }
            set
            {
                m_ConfigurationItems[PropertyStoreDbConnectionStringElement] = value;
                m_ConfigurationItems[PropertyStoreDbNameElement] = ConnectionStringHelper.GetDatabaseName(value);
            }
        }

        /// <summary>
        /// Reads the stored entry, so it matches the connection string only when set through the
        /// setter above; Load fills the two from separate columns.
        /// </summary>
        public string PropertyStoreDbName
        {
            get
            {
                return m_ConfigurationItems[PropertyStoreDbNameElement] as string;
            }
        }

        /// <summary>
        /// Sets the SSA database settings.
        /// </summary>
        /// <param name="ssaDbServerName">The name of the sql server hosting the Microsoft Search Administration database.</param>
        /// <param name="ssaAdminDbName">The name of the Microsoft Search Administration database.</param>
		public void SetSsaDbSettings(string ssaDbServerName, string ssaAdminDbName, string ssaPropertyStoreDbName)
        {
            // Both databases share one server. For example, server "SQL1" with "AdminDb" and
            // "PropDb" gives two connection strings that differ only in database name.
            this.AdminDbConnectionString = ConnectionStringHelper.GetConnectionString(ssaDbServerName, ssaAdminDbName);
            this.PropertyStoreDbConnectionString = ConnectionStringHelper.GetConnectionString(ssaDbServerName, ssaPropertyStoreDbName);
        }
        
        
		/// <summary>
		/// Runs on the caller's connection, which must already be open for ExecuteReader. With no
		/// rows, the current items are left untouched.
		/// </summary>
		public override void Load(DbConnection conn)
		{
			SqlCommand cmd = new SqlCommand();
			cmd.Connection = conn as SqlConnection;
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText = SpGetConfiguration;

			using (SqlDataReader rd = cmd.ExecuteReader())
			{
				// Users hasn't configure Longitude yet.
				if (!rd.HasRows)
					return;

				rd.Read();

				this.SearchServiceType = (SearchServiceType)rd[ServiceTypeElement];
				// Cleared first because Add throws on a key that already exists.
				this.m_ConfigurationItems.Clear();
                this.m_ConfigurationItems.Add(AdminDbNameElement, rd[AdminDbNameElement]);
				this.m_ConfigurationItems.Add(AdminDbconnectionStringElement, rd[AdminDbconnectionStringElement]);
                this.m_ConfigurationItems.Add(PropertyStoreDbNameElement, rd[PropertyStoreDbNameElement]);
                this.m_ConfigurationItems.Add(PropertyStoreDbConnectionStringElement, rd[PropertyStoreDbConnectionStringElement]);
				this.m_ConfigurationItems.Add(SearchServiceConfigurationSection.LongitudeAdministratorsGroupElement , rd[SearchServiceConfigurationSection.LongitudeAdministratorsGroupElement]);
				this.m_ConfigurationItems.Add(SearchServiceConfigurationSection.LinkedServerAliasElement, rd[SearchServiceConfigurationSection.LinkedServerAliasElement]);
				RuleCollection rules = GetImportRules(rd);
				m_ConfigurationItems.Add(SearchServiceConfigurationSection.ImportRulesElement, rules);

				// The second result set holds one transfer folder path per row.
				rd.NextResult();
				List<string> sharedFolder = new List<string>();
				while (rd.Read())
				{
					sharedFolder.Add((string)rd[SearchServiceConfigurationSection.TransferFolderElement]);
				}

				// Adds the folder list only when no transfer folder entry is present yet.
				if (!m_ConfigurationItems.ContainsKey(SearchServiceConfigurationSection.TransferFolderElement))
				{
					m_ConfigurationItems.Add(SearchServiceConfigurationSection.TransferFolderElement, sharedFolder);
				}
			}
		}

		
		/// <summary>
		/// The connection is closed in the finally block whether the procedure succeeds or fails,
		/// so the caller gets it back closed.
		/// </summary>
		public override void Save(DbConnection conn)
		{
			try
			{
				SqlCommand cmd = new SqlCommand();
				cmd.Connection = conn as SqlConnection;
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = SpSaveConfiguration;

				cmd.Parameters.Add(CreateLongitudeAdministratorsGroupParameter(this.LongitudeAdministratorsGroup));
				// The folder list is passed as an array to the base helper that builds the
				// transfer folder parameter.
				cmd.Parameters.Add(CreateTransferFolderParameter(this.SharedFolder.ToArray()));
				cmd.Parameters.Add(CreateAdminDbConnectionStringParameter(this.AdminDbConnectionString));

                // These parameter types are inferred from the values, unlike those built by the
                // helpers.
                cmd.Parameters.AddWithValue(AdminDbNameParameterName, this.AdminDbName);
                cmd.Parameters.AddWithValue(PropertyStoreDbNameParameterName, this.PropertyStoreDbName);
                cmd.Parameters.AddWithValue(PropertyStoreDbConnectionStringParameterName, this.PropertyStoreDbConnectionString);
				cmd.Parameters.Add(CreateLinkedServerAliasParameter(this.LinkedServerAlias));
				cmd.ExecuteNonQuery();
			}
			finally
			{
				conn.Close();
			}

		}
		
		/// <summary>
		/// Validate the Configuration Item for a Search Service Application.
		/// Also throw a non SharepointException in the case of a missing search application.
		/// </summary>
		public override void Validate()
		{			
			// Checked before any connection attempt, so an unconfigured section fails with the
			// no-records message.
			if (this.m_ConfigurationItems[SsaConfigurationSection.AdminDbconnectionStringElement] == null)
			{
				throw new ConfigurationException(NoConfigurationRecord);
			}

            try
            {
                // Each database is checked on its own so the message names the one that failed,
                // with the original error kept as the inner exception.
                this.ValidateConnectionString(this.AdminDbConnectionString, SsaConfigurationSection.AdminDbValidationQuery);
            }
            catch (Exception e)
            {
                throw new SharepointDatabaseConfigurationException("Connection to SSA admin database is not valid. Please check your server and database name settings.", e);
            }

            try
            {
                this.ValidateConnectionString(this.PropertyStoreDbConnectionString, SearchDbValidationQuery);
            }
            catch (Exception e)
            {
                throw new SharepointDatabaseConfigurationException("Connection to SSA property store database is not valid. Please check your server and database name settings.", e);
            }
          
			// At least one transfer folder is required, but only the first is checked as a
			// directory.
			if (this.SharedFolder.Count == 0)
			{
				throw new ConfigurationException("the configuration contains no transfer folder");
			}
			this.ValidateDirectory(this.SharedFolder[0]);
		}

		/// <summary>
		/// Argument 5 is the newline used at the end of every line. Argument 6, the property store
		/// name, comes last in the text, and a null alias prints as "(null)".
		/// </summary>
		public override string ToString()
		{
			return String.Format(@"Longitude settings are set:{5}" +
								 "\tDatabase Server Name:{0}{5}" +
                                 "\tLinked Server Alias:{1}{5}" +
                                 "\tSearch Service Application Admin Database Name:{2}{5}" +
                                 "\tIndexing Server Path:{3}{5}" +
                                 "\tLongitude Security Group:{4}{5}" +
								 @"   Property Store Database Name: {6}{5}",
			                     this.ServerName,
								 this.LinkedServerAlias ?? "(null)",
			                     this.AdminDbName,
			                     this.SharedFolder,
			                     this.LongitudeAdministratorsGroup,
			                     Environment.NewLine,
                                 this.PropertyStoreDbName);
		}

		/// <summary>
		/// Creates the admin db connection string parameter.
		/// </summary>
		/// <param name="adminDb">The admin db.</param>
		private static SqlParameter CreateAdminDbConnectionStringParameter(string adminDb)
		{
            // Declared as NVarChar with size 255, unlike the values added with inferred types.
            return new SqlParameter(AdminDbConnectionStringParameterName, SqlDbType.NVarChar, 255) { Value = adminDb };
		}

		/// <summary>
		/// Gets the import rules.
		/// </summary>
		/// <param name="rd">The rd.</param>
		private static RuleCollection GetImportRules(SqlDataReader rd)
		{
			// A null column or a blank, whitespace-only string gives an empty collection; any
			// other text is deserialized into rules.
			RuleCollection rules = new RuleCollection();
			if (DBNull.Value != rd[SearchServiceConfigurationSection.ImportRulesElement])
			{
				string rule = (string)rd[SearchServiceConfigurationSection.ImportRulesElement];
				if (rule.Trim().Length != 0)
				{
					rules = global::RallaRen.Data.RuleCollection.Deserialize(rule);
				}
			}
			return rules;
		}
		
	}
}
