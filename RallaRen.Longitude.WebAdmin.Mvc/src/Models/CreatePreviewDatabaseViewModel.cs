/*
 * Carries the form for creating a preview database: the connection details of the target database
 * and the error text of the last attempt to create it. EditMode decides whether the connection
 * string is taken as typed or built from the server and database names.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.Data.SqlClient;

namespace RallaRen.Longitude.WebAdmin.Mvc.Models
{
    public class CreatePreviewDatabaseViewModel
    {
        public CreatePreviewDatabaseViewModel()
        {
            // Created here so the view can read the nested fields of a new model without a null
            // check.
            ConnectionStringViewModel = new ConnectionStringViewModel();
        }

        public ConnectionStringViewModel ConnectionStringViewModel { get; set; }
        public string CreateDatabaseErrorText { get; set; }
    }

    /// <summary>
    /// A connection string entered whole (full view) or as server and database names (short view),
    /// where it connects with Windows authentication.
    /// </summary>
    public class ConnectionStringViewModel
    {
        private string m_ConnectionString;

        public ConnectionStringMode EditMode { get; set; }
        public bool EditModeChanged { get; set; }

        [Required]
        public string ServerName { get; set; }

        [Required]
        public string DatabaseName { get; set; }

        [Required]
        public string ConnectionString
        {
            get
            {
                if (EditMode == ConnectionStringMode.FullView)
                    return m_ConnectionString;
                // Otherwise the string is rebuilt on every read, with null names becoming empty.
                // For example, ServerName "sql01" and DatabaseName "Previews" give a string naming
                // both, with integrated security on and the server certificate trusted. Because
                // the built string always holds these settings, the Required check on
                // ConnectionString can only fail in full view.
                return new SqlConnectionStringBuilder
                {
                    DataSource = ServerName ?? string.Empty,
                    InitialCatalog = DatabaseName ?? string.Empty,
                    IntegratedSecurity = true,
                    TrustServerCertificate = true
                }.ConnectionString;
            }
            // The setter stores the text in either mode; in short view the getter ignores it until
            // EditMode becomes FullView.
            set { m_ConnectionString = value; }
        }
    }
}
