public partial class ConfigurationDatabaseError
{
    protected global::System.Web.UI.WebControls.Panel m_DetailedMessage;
}
