/*
 * Shows a composite control for editing Longitude database settings. The user enters a server name
 * and a database name, or a full connection string in an "advanced" table. Client script toggles
 * that table, and it starts hidden on every render. The host sets the public properties before
 * child controls are created so the text boxes are seeded. When Update is clicked, the trimmed
 * text box values are copied back into those properties and DatabaseConfigurationChanged is
 * raised. A handler can then set DataBaseConnectionError. That decides whether the error label or
 * a success message is rendered. RenderContents writes its own table layout and renders each child
 * control explicitly where it belongs.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Drawing;



namespace RallaRen.Longitude.WebParts.WebControls
{
    /// <summary>
    /// INamingContainer prefixes child IDs with this control's ID, so the client IDs passed to the
    /// toggle script are distinct for each instance.
    /// </summary>
    public class LongitudeAdministrationControl : WebControl, INamingContainer
    {
       #region Fields and Constants

        private TextBox m_LongitudeServerNameTextBox;
        private TextBox m_LongitudeDatabaseNameTextBox;
        private TextBox m_LongitudeDatabaseConnectionStringTextBox;
        private Button m_UpdateButton;
        private HtmlAnchor m_AdvancedLink;
        /// <summary>
        /// Holds the introductory text and the connection string text box; in the browser it is
        /// hidden and shown through CSS visibility.
        /// </summary>
        private Table tblAdvanced;
        private TableRow tblRow0;
        private TableRow tblRow1;
        private Label lblDBConnectionError;
        private TableCell tblCell01;
        private Label lblSuccessMessage;
        /// <summary>
        /// {0} is filled with ApplicationPoolName by BuildConfigurationMessage; a null name becomes
        /// an empty string, giving "The  account".
        /// </summary>
        private const string DatabaseAndServerConfigurationMessage = "Please configure the server name and database name \r\n" +
            "of the Longitude configuration database to connect to. The {0} account must be granted db_owner privileges " +
            "on the Longitude Configuration, Preview and UserProfile databases";
        /// <summary>
        /// Shown inside the advanced table, while DatabaseAndServerConfigurationMessage is written
        /// above the server and database fields.
        /// </summary>
        private const string ConnectionConfigurationMessage = "Please enter the connection settings to the Longitude configuration database " +
            "to connect to. \r\nThe {0} account must be granted db_owner privileges on the Longitude Configuration, Preview and UserProfile databases";
        /// <summary>
        /// Takes the client IDs of the link and the table, swaps the table's visibility and sets
        /// the link text to match. Visibility keeps the hidden table's layout space, unlike
        /// display.
        /// </summary>
        string advancedLinkJS =
            @"
            
            function ShowAdvanced(lnkAdvanced,tbladvanced) 
        { 
            var hlAdvanced=document.getElementById(lnkAdvanced); 
                          
            var tableadvanced=document.getElementById(tbladvanced); 
            
            if(tableadvanced.style.visibility == 'hidden')
            {

            hlAdvanced.innerText='Hide Advanced';
            tableadvanced.style.visibility = 'visible'; 
             
            }
            else
            {
            hlAdvanced.innerText='Show Advanced';
            tableadvanced.style.visibility = 'hidden';
             
            }
        }";
      

        #endregion
             
        #region Events
        /// <summary>
        /// Event to indicate that the database configuration has been changed.
        /// </summary>
        public event EventHandler DatabaseConfigurationChanged;

        #endregion

        #region Public Properties

        /// <summary>
        /// Copied into the text box only when CreateChildControls runs, so a value set after that
        /// does not reach the text box; the click handler writes the trimmed text box value back
        /// here.
        /// </summary>
        public String LongitudeServerName { get; set; }

        public String LongitudeDatabaseName { get; set; }

        public String LongitudeDatabaseConnectionString { get; set; }

        /// <summary>
        /// Any non-null value, including an empty string, counts as an error: the error label is
        /// shown and rendered in place of the success label.
        /// </summary>
        public String DataBaseConnectionError { get; set; }
        /// <summary>
        /// Holds the application pool name for reference information to the 
        /// user and is used in constructing the message which is displayed 
        /// to them.
        /// </summary>
        public String ApplicationPoolName { get; set;}
        #endregion

        #region Overriden Control Methods
        /// <summary>
        /// Sets up the controls used to configure the database settings.
        /// </summary>
        protected override void CreateChildControls()
        {
            // The fixed IDs below let posted values and the button click map back to these
            // controls on postback.
            base.CreateChildControls();
            
            m_LongitudeServerNameTextBox = new TextBox();
            m_LongitudeServerNameTextBox.ID = "m_LongitudeServerNameTextBox";
            // Seeds the text box from the property that the host set before child controls were
            // built.
            m_LongitudeServerNameTextBox.Text = this.LongitudeServerName;
            this.Controls.Add(m_LongitudeServerNameTextBox);

            m_LongitudeDatabaseNameTextBox = new TextBox();
            m_LongitudeDatabaseNameTextBox.ID = "m_LongitudeDatabaseNameTextBox";
            m_LongitudeDatabaseNameTextBox.Text = this.LongitudeDatabaseName;
            this.Controls.Add(m_LongitudeDatabaseNameTextBox);

            tblAdvanced = new Table();
            tblAdvanced.ID = "tblAdvanced";
            tblAdvanced.Width = Unit.Percentage(100);

            tblRow0 = new TableRow();
            tblRow0.ID = "tblRow0";
            tblRow0.Width = Unit.Percentage(100);

            tblCell01 = new TableCell();
            tblCell01.ID = "tblCell01";
            tblCell01.Width = Unit.Percentage(100);
            tblCell01.ColumnSpan = 2;

            // Built here and again in RenderContents, so an ApplicationPoolName set after creation
            // still appears in the rendered message.
            tblCell01.Text = BuildConfigurationMessage(ConnectionConfigurationMessage);
            
            tblRow0.Cells.Add(tblCell01);

            tblRow1 = new TableRow();
            tblRow1.ID = "tblRow1";
            tblRow1.Width = Unit.Percentage(100);
          
            TableCell tblCell1 = new TableCell();
            tblCell1.ID = "tblCell1";
            tblCell1.Width = Unit.Percentage(30);
            tblCell1.Text = "Database Connection string";

            TableCell tblCell2 = new TableCell();
            tblCell2.ID = "tblCell2";
            tblCell2.Width = Unit.Percentage(70);

            tblRow1.Cells.Add(tblCell1);
            tblRow1.Cells.Add(tblCell2);
            tblAdvanced.Rows.Add(tblRow0);
            tblAdvanced.Rows.Add(tblRow1);

            m_LongitudeDatabaseConnectionStringTextBox = new TextBox();
            m_LongitudeDatabaseConnectionStringTextBox.ID = "m_LongitudeDatabaseConnectionStringTextBox";
            m_LongitudeDatabaseConnectionStringTextBox.Text = this.LongitudeDatabaseConnectionString;
            m_LongitudeDatabaseConnectionStringTextBox.Width = Unit.Pixel(400);
            
            tblCell2.Controls.Add(m_LongitudeDatabaseConnectionStringTextBox);
            

            // Added to Controls so it takes part in the lifecycle and gets a ClientID, even though
            // RenderContents renders it by hand.
            this.Controls.Add(tblAdvanced);

            m_AdvancedLink = new HtmlAnchor();
            m_AdvancedLink.ID = "m_AdvancedLink";
            m_AdvancedLink.Style.Add(HtmlTextWriterStyle.Cursor, "hand");
            m_AdvancedLink.Style.Add(HtmlTextWriterStyle.TextDecoration, "underline"); 
            m_AdvancedLink.InnerText = "Show Advanced";
            this.Controls.Add(m_AdvancedLink);

            m_UpdateButton = new Button();
            m_UpdateButton.ID = "m_UpdateButton";
            m_UpdateButton.Text = "Update";
            // Attached each time the controls are built, so the click can be raised on postback
            // once the button exists in the tree again.
            m_UpdateButton.Click += new EventHandler(m_UpdateButton_Click);
            this.Controls.Add(m_UpdateButton);
                        
            lblDBConnectionError = new Label();
            lblDBConnectionError.ID = "lblDBConnectionError";
            lblDBConnectionError.ForeColor = Color.Red;
            // Both labels start hidden; OnPreRender and the click handler decide whether to show
            // them.
            lblDBConnectionError.Visible = false;
            this.Controls.Add(lblDBConnectionError);

            lblSuccessMessage = new Label();
            lblSuccessMessage.ID = "lblSuccessMessage";
            lblSuccessMessage.ForeColor = Color.Green;
            lblSuccessMessage.Visible = false;
            this.Controls.Add(lblSuccessMessage);
        }
        /// <summary>
        /// Ensures consistent rendering of the control
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // The script is registered under this type and a fixed key, so several instances on
            // one page add the function once; passing true wraps it in script tags.
            this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "LongitudeAdminWebPartScript", advancedLinkJS,true); 

            // ClientIDs are final by PreRender because the control is in the page tree; return
            // false stops the anchor from navigating.
            m_AdvancedLink.Attributes.Add("onclick", "javascript:ShowAdvanced('" + m_AdvancedLink.ClientID.ToString() + "','" + tblAdvanced.ClientID.ToString() + "');return false;");
            (this.FindControl(tblAdvanced.ID) as Table).Style.Add(HtmlTextWriterStyle.Visibility,"hidden");
            m_AdvancedLink.InnerText = "Show Advanced";

            // Copies the host's error into the label; a null error hides the label and clears its
            // text.
            if (DataBaseConnectionError != null)
            {
                lblDBConnectionError.Visible = true;
                lblDBConnectionError.Text = DataBaseConnectionError;
            }
            else
            {
                lblDBConnectionError.Visible = false;
                lblDBConnectionError.Text = "";
            }
            // For example, with server "SQL1", database "" and connection string "", the first
            // test is true because the database name is blank, the second is also true, and the
            // prompt replaces the label text.
            if ((m_LongitudeDatabaseNameTextBox.Text.Trim() == "") || (m_LongitudeServerNameTextBox.Text.Trim() == ""))
            {
                        if (m_LongitudeDatabaseConnectionStringTextBox.Text.Trim() == "")
                        {
                            lblDBConnectionError.Visible = true;
                            lblDBConnectionError.Text = "Please enter either Server and Database names or a ADO.NET compliant connection string on the advanced option as specified.";
                        }
                        
            }
        }

       
        /// <summary>
        /// Draws the control as HTML to the stream.
        /// </summary>
        /// <param name="output"></param>
        protected override void RenderContents(HtmlTextWriter output)
        {
            // Render the DB configuration settings.
            output.AddAttribute(HtmlTextWriterAttribute.Width, Unit.Percentage(100).ToString());
            // The rows are: message, server name, database name, spacer, advanced link, advanced
            // table, status label and Update button, all inside one full-width table.
            output.RenderBeginTag(HtmlTextWriterTag.Table);
            output.RenderBeginTag(HtmlTextWriterTag.Tr);
            output.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
            output.RenderBeginTag(HtmlTextWriterTag.Td);
            output.Write(BuildConfigurationMessage(DatabaseAndServerConfigurationMessage));
            output.RenderEndTag(); // Td
            output.RenderEndTag(); // Tr
            output.RenderBeginTag(HtmlTextWriterTag.Tr);
            output.AddAttribute(HtmlTextWriterAttribute.Width, Unit.Percentage(30).ToString());
            output.RenderBeginTag(HtmlTextWriterTag.Td);
            output.Write("Database Server Name");
            output.RenderEndTag(); // Td
            output.AddAttribute(HtmlTextWriterAttribute.Width, Unit.Percentage(70).ToString());
            output.RenderBeginTag(HtmlTextWriterTag.Td);
            // RenderContents is overridden, so the children are not rendered automatically; each
            // one is written here inside its cell.
            m_LongitudeServerNameTextBox.RenderControl(output);
            output.RenderEndTag(); // Td
            output.RenderEndTag(); // Tr
            output.RenderBeginTag(HtmlTextWriterTag.Tr);
            output.AddAttribute(HtmlTextWriterAttribute.Width, Unit.Percentage(30).ToString());
            output.RenderBeginTag(HtmlTextWriterTag.Td);
            output.Write("Database Name");
            output.RenderEndTag(); // Td
            output.AddAttribute(HtmlTextWriterAttribute.Width, Unit.Percentage(70).ToString());
            output.RenderBeginTag(HtmlTextWriterTag.Td);
            m_LongitudeDatabaseNameTextBox.RenderControl(output);
            output.RenderEndTag(); // Td
            output.RenderEndTag(); // Tr
            output.RenderBeginTag(HtmlTextWriterTag.Tr);
            output.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
            output.RenderBeginTag(HtmlTextWriterTag.Td);
            output.Write("<BR>");
            output.RenderEndTag(); // Td
            output.RenderEndTag(); // Tr
            output.RenderBeginTag(HtmlTextWriterTag.Tr);
            output.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
            output.RenderBeginTag(HtmlTextWriterTag.Td);
            m_AdvancedLink.RenderControl(output);
            output.RenderEndTag(); // TD
            output.RenderEndTag(); // Tr
            output.RenderBeginTag(HtmlTextWriterTag.Tr);
            output.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
            output.RenderBeginTag(HtmlTextWriterTag.Td);
            // Rebuilt right before rendering so the advanced message uses the current
            // ApplicationPoolName.
            tblCell01.Text = BuildConfigurationMessage(ConnectionConfigurationMessage);
            tblAdvanced.RenderControl(output);
            output.RenderEndTag(); // Td
            output.RenderEndTag(); // Tr
            output.RenderBeginTag(HtmlTextWriterTag.Tr);
            output.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
            output.RenderBeginTag(HtmlTextWriterTag.Td);
            // The error label is written only when DataBaseConnectionError is non-null; otherwise
            // the success label is written, which renders nothing while it stays hidden.
            if (DataBaseConnectionError != null)
            {
                lblDBConnectionError.RenderControl(output);
            }
            else
            {
                lblSuccessMessage.RenderControl(output);
            }
            output.RenderEndTag(); // Td
            output.RenderEndTag(); // Tr
            output.RenderBeginTag(HtmlTextWriterTag.Tr);
            output.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
            output.RenderBeginTag(HtmlTextWriterTag.Td);
            m_UpdateButton.RenderControl(output);
            output.RenderEndTag(); // Td
            output.RenderEndTag(); // Tr
            output.RenderEndTag(); // Table
        }

        #endregion

        #region Event Handling
        /// <summary>
        /// The values are stored before the event is raised, so handlers read what was just
        /// submitted; the button, not this control, is passed on as the sender.
        /// </summary>
        private void m_UpdateButton_Click(object sender, System.EventArgs e)
        {
            this.LongitudeDatabaseConnectionString = m_LongitudeDatabaseConnectionStringTextBox.Text.Trim();
            this.LongitudeDatabaseName = m_LongitudeDatabaseNameTextBox.Text.Trim();
            this.LongitudeServerName = m_LongitudeServerNameTextBox.Text.Trim();
            if (DatabaseConfigurationChanged != null)
            {
                DatabaseConfigurationChanged(sender, e);
            }
            // Checked after the handlers run, so a handler that sets DataBaseConnectionError stops
            // the success message from appearing.
            if (DataBaseConnectionError == null)
            {
                lblSuccessMessage.Visible = true; 
                lblSuccessMessage.Text = "The settings have been successfully updated. You can now close this WebPart.";
            }
                        
        }
        #endregion
        /// <summary>
        /// Builds a composite message using the string.Format method to insert the 
        /// configured application pool name.
        /// </summary>
        /// <param name="message">The message with the inserts.</param>
        /// <returns>The re-formatted message with the application pool name in the text.</returns>
        private string BuildConfigurationMessage(string message)
        {
            // The message must contain {0} and no other placeholder, such as {1}; otherwise
            // string.Format throws a FormatException.
            return string.Format(message, this.ApplicationPoolName);
        }
    }
}
