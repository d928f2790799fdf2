/*
 * Lets an admin edit an ordered list of import rules that is kept in session state across
 * postbacks, with each rule matched against documents and given an action and an optional preview
 * database. The first request loads the rules from the import rule service into the session. Every
 * request binds the non-deleted rules, sorted by Order, to the repeater. Row commands (Add,
 * EditThis, CancelEdit, Save, Delete, Up, Down) change the Rule objects in that session list and
 * mark their State without touching storage. Only UpdateRules passes the whole list, Deleted
 * entries included, to the service's Save and then reloads it. The preview database dropdowns are
 * filled from the preview database service with two added negative-ID entries, and picking the -1
 * entry raises CreatePreviewDatabaseRedirect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.Entities;
using log4net;
using Unity;

namespace WebAdmin.Controls
{
    /// <summary>
    /// Manages additional import rules
    /// </summary>
    public class RulesManagerControl : UserControl
    {
        #region Constants

        /// <summary>
        /// Session key for the List&lt;Rule&gt; being edited, so unsaved Order and State changes
        /// survive between postbacks until UpdateRules saves and reloads them.
        /// </summary>
        private const string DataSourceSessionParameter = "ImportRules";
        /// <summary>
        /// Key written by the PreviewDatabases setter; the getter builds its list from the service
        /// and does not read this key.
        /// </summary>
        private const string PreviewBasesSessionParameter = "PreviewDatabases";
        /// <summary>
        /// Names longer than this plus two characters are cut to this many characters and given an
        /// ellipsis by TruncatePreviewDbName.
        /// </summary>
        private const int MaxPreviewDbNameLength = 32;
        /// <summary>
        /// Text shown in the preview database column for a rule whose PreviewDatabaseId is null.
        /// </summary>
        private const string EmptyPreviewDatabaseString = "[N/A]";

        #endregion Constants

        private static readonly ILog m_Log = LogManager.GetLogger(typeof(RulesManagerControl));

        #region Controls

        protected UpdatePanel UpdatePanel1;
        protected Repeater rptRules;
        protected Label lblMessage;
        protected Label lblEmptyDatabaseErrorMessage;
        protected Label lblDuplicateMessage;
        protected Label lblWarningMessage;
        protected Label lblErrorMessage;

        #endregion Controls

        /// <summary>
        /// Display text for each action, used by the view-mode literals; indexing it with an
        /// ActionType not listed here throws KeyNotFoundException.
        /// </summary>
        readonly Dictionary<ActionType, string> m_ActionTypeNames = new Dictionary<ActionType, string>()
        {
            {ActionType.PreGenerate, "Pre-generate at index time"},
            {ActionType.RuntimeConversion, "Generate at viewing time"},
            {ActionType.Ignore, "Ignore document"}
        };

        /// <summary>
        /// Display text for each comparison type; like the action map, a missing key throws when a
        /// row is rendered or saved.
        /// </summary>
        readonly Dictionary<ComparisonType, string> m_ComparisonTypes = new Dictionary<ComparisonType, string>()
        {
            {ComparisonType.RegularExpression, "Matches regular expression"},
            {ComparisonType.StartsWith, "Starts with"}
        };

        #region Services

        /// <summary>
        /// Injected by Unity through the set-only property below; it must be set before Rules or
        /// LoadImportRules is used.
        /// </summary>
        private IImportRuleService m_ImportRuleService;
        /// <summary>
        /// Gets or sets the import rule service.
        /// </summary>
        /// <value>
        /// The import rule service.
        /// </value>
        [Dependency]
        public IImportRuleService ImportRuleService
        {
            set
            {
                m_ImportRuleService = value;
            }
        }

        /// <summary>
        /// Injected by Unity; PreviewDatabases calls its GetAll the first time the list is needed
        /// on this control instance.
        /// </summary>
        private IPreviewDatabaseService m_PreviewDatabaseService;

        /// <summary>
        /// Gets or sets the preview database service.
        /// </summary>
        /// <value>
        /// The preview database service.
        /// </value>
        [Dependency]
        public IPreviewDatabaseService PreviewDatabaseService
        {
            set
            {
                m_PreviewDatabaseService = value;
            }
        }

        #endregion Services

        #region Properties

        /// <summary>
        /// Per-request cache of the session list, so every access in one request sees the same
        /// List&lt;Rule&gt; instance and edits made to its items land in the session copy.
        /// </summary>
        private List<Rule> m_Rules;
        /// <summary>
        /// Gets or sets the rules.
        /// </summary>
        /// <value>
        /// The rules.
        /// </value>
        public List<Rule> Rules
        {
            // Returns the cached list if present; otherwise it fills the session through
            // LoadImportRules when the session is empty and then caches the session list.
            get
            {
                if (m_Rules == null)
                {
                    if (Session[DataSourceSessionParameter] == null)
                    {
                        LoadImportRules();
                    }
                    m_Rules = (List<Rule>)Session[DataSourceSessionParameter];
                }
                return m_Rules;
            }

            // The setter replaces only the session entry; a list already cached in m_Rules during
            // this request is not replaced.
            set
            {
                Session[DataSourceSessionParameter] = value;
            }
        }

        /// <summary>
        /// Built once per control instance from the service, so it is rebuilt on each request
        /// rather than read from session.
        /// </summary>
        private List<PreviewDatabase> m_PreviewDatabases;
        /// <summary>
        /// Gets or sets the preview databases.
        /// </summary>
        /// <value>
        /// The preview databases.
        /// </value>
        public List<PreviewDatabase> PreviewDatabases
        {
            // Pads the service result with two sentinel entries. For example, [A(3), B(7)] becomes
            // [""(-2), A(3), B(7), "New Database..."(-1)]. ItemCommand treats any negative ID as
            // no database, and the selection handler reacts to -1.
            get
            {
                if (m_PreviewDatabases == null)
                {
                    m_PreviewDatabases = m_PreviewDatabaseService.GetAll();

                    // adding New database item
                    m_PreviewDatabases.Add(new PreviewDatabase() { Description = "New Database...", ID = -1 });
                    
                    // adding empty item
                    m_PreviewDatabases.Insert(0, new PreviewDatabase() {Description = String.Empty, ID = -2});
                }
                return m_PreviewDatabases;
            }
            set
            {
                Session[PreviewBasesSessionParameter] = value;
            }
        }
        #endregion Properties

        #region Page Events

        /// <summary>
        /// Labels are hidden first so that each one shows only when code later in this request
        /// turns it on.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            lblMessage.Visible = false;
            lblErrorMessage.Visible = false;
            lblWarningMessage.Visible = false;
            lblEmptyDatabaseErrorMessage.Visible = false;
            // Only the first request reloads from the service, which drops any unsaved session
            // edits. Postbacks keep working on the session list.
            if (!IsPostBack)
            {
                LoadImportRules();
            }
            // Rebinds on every request so the repeater items reflect the session list before row
            // commands run.
            PopulateData();
        }

        #endregion Page Events

        /// <summary>
        /// Loads the import rules.
        /// </summary>
        private void LoadImportRules()
        {
            // Replaces the session list with the stored rules and checks each rule with
            // Rule.Validate. Failing rules are kept in the list, and their HTML-encoded messages
            // are joined with <br /> into the error label.
            Rules = m_ImportRuleService.GetAll();
            StringBuilder errors = new StringBuilder();
            foreach (var r in Rules)
            {
                string message;
                if (!r.Validate(out message))
                {
                    errors.AppendFormat("Loaded rule is incorrect: {0}<br />", HttpUtility.HtmlEncode(message));
                }
            }
            if (errors.Length > 0)
            {
                lblErrorMessage.Text = errors.ToString();
                lblErrorMessage.Visible = true;
            }
        }

        /// <summary>
        /// Raises the Order of every non-deleted rule by one so that Order 1 is free for the rule
        /// AddRow creates. For example, orders 1, 2, 3 become 2, 3, 4. Unchanged rules become
        /// Updated so Save writes the new order, other states are kept, and Deleted rules keep
        /// their Order.
        /// </summary>
        private void ShiftOrdering()
        {
            Rules.Where(r => r.State != EntityStates.Deleted)
                 .ToList()
                 .ForEach(delegate(Rule rule)
                 {
                     rule.Order++;
                     if (rule.State == EntityStates.Unchanged)
                     {
                         rule.State = EntityStates.Updated;
                     }
                 });
        }

        /// <summary>
        /// To know that whether the rule already exsit or not?
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <param name="action">The action.</param>
        /// <param name="comparisonType">Type of the comparison.</param>
        /// <param name="previewDatabaseId"></param>
        /// <param name="order"></param>
        /// <param name="maxFileSize">The max file size in KB</param>
        /// <param name="minModifiedDate">The min modified date of the file to match</param>
        /// <returns>True if rule alrady exsit else false</returns>
        private bool CheckIfItemDuplicated(string expression, ActionType action, ComparisonType comparisonType,
                                           int? previewDatabaseId, int order, int? maxFileSize, DateTime? minModifiedDate)
        {
            // The duplicate label's visibility follows the result, so a check that finds no match
            // hides a message shown earlier in the request.
            bool result = GetRuleExact(expression, action, comparisonType, previewDatabaseId, order, maxFileSize, minModifiedDate).Any();
            lblDuplicateMessage.Visible = result;
            return result;
        }

        private IEnumerable<Rule> GetRuleExact(string expression, ActionType action, ComparisonType comparisonType, int? previewDatabaseId, int order,
            int? maxFileSize, DateTime? minModifiedDate)
        {
            // Matches rules on every field, ordinal and case-sensitive for Expression, and null
            // equals null for both nullable fields. It skips the rule whose Order equals the one
            // being edited, so saving a row against itself is not reported. Deleted rules are not
            // filtered out and do take part in the match.
            return Rules.Where(r => r.Expression == expression
                               && r.Action == action
                               && r.ComparisonType == comparisonType
                               && r.PreviewDatabaseId == previewDatabaseId
                               && r.Order != order
                               && r.MaxFileSizeKb.Equals(maxFileSize)
                               && Equals(r.MinModifiedDate, minModifiedDate))
                        .ToList();
        }

        /// <summary>
        /// Populates the data.
        /// </summary>
        private void PopulateData()
        {
            // Deleted rules stay in the session list but are left out of the bound data, and the
            // rows are ordered by Order rather than by list position.
            rptRules.DataSource = Rules.Where(r => r.State != EntityStates.Deleted)
                                       .OrderBy(rule => rule.Order);
            rptRules.DataBind();

            // hack: databinding resets the "selected" index of dropdowns - make sure that
            // is doesn't switch back to the "create new preview db" option
            var eventTarget = Request["__EVENTTARGET"];
            if (!string.IsNullOrEmpty(eventTarget))
            {
                var dropdown = Page.FindControl(eventTarget) as DropDownList;
                if (dropdown != null)
                {
                    var item = dropdown.Parent as RepeaterItem;
                    if ((item != null) && (item.ItemType != ListItemType.Footer))
                    {
                        SetEditMode(item);
                    }
                }
            }
        }

        /// <summary>
        /// Updates the rules.
        /// </summary>
        public void UpdateRules()
        {
            // Calls the service's Save, the only call in this control that does so. Pending
            // changes are any rule whose State is not Unchanged.
            try
            {
                // Shown before Save so the warning reflects whether this call carried changes;
                // both catch blocks hide it again.
                lblWarningMessage.Visible = Rules.Any(r => r.State != EntityStates.Unchanged);
                m_ImportRuleService.Save(Rules);
                // On success the list is reloaded from storage so that States and Ids reflect what
                // was saved.
                LoadImportRules();
            }
            catch (EntityValidationException ex)
            {
                // Validation failures show the exception text, HTML-encoded with line breaks
                // turned into <br />. Other exceptions show fixed text and are logged only. The
                // session list is not reloaded on either path, so the pending edits remain.
                m_Log.Warn(@"Could not save rules to the DB", ex);
                lblErrorMessage.Text = @"Could not save rules to the database. Reason: " + HttpUtility.HtmlEncode(ex.Message).Replace(Environment.NewLine, @"<br />");
                lblErrorMessage.Visible = true;
                lblWarningMessage.Visible = false;
            }
            catch (Exception ex)
            {
                m_Log.Error(@"Could not save rules to the DB", ex);
                lblErrorMessage.Text = @"Could not save rules to the database";
                lblErrorMessage.Visible = true;
                lblWarningMessage.Visible = false;
            }
        }

        protected void Page_PreRender(object sender, EventArgs e)
        {
            // All returns true on an empty list, so this message shows both when there are no
            // rules and when every rule is marked Deleted.
            lblMessage.Visible = Rules.All(r => r.State == EntityStates.Deleted);
        }

        /// <summary>
        /// DataItem is set only while the repeater is data binding, so in a command it is usually
        /// null. The lookup then uses a positive numeric CommandArgument as the rule Id, or
        /// otherwise the row's hidden Order value. itemOrder stays -1 when DataItem was present or
        /// neither source is available, and in the latter case null is returned.
        /// </summary>
        private Rule GetRuleFromRepeaterItem(RepeaterCommandEventArgs e, out int itemOrder)
        {
            RepeaterItem item = e.Item;
            Rule itemData = e.Item.DataItem as Rule;
            HiddenField hdnOrder = (HiddenField)item.FindControl("hdnOrder");
            itemOrder = -1;
            if (itemData == null)
            {
                int id;
                var commandArgument = (string)e.CommandArgument;
                if (!string.IsNullOrEmpty(commandArgument) && int.TryParse(commandArgument, out id) && id > 0)
                {
                    // Single throws InvalidOperationException when no rule, or more than one rule,
                    // has this Id.
                    itemData = Rules.Single(r => r.Id == id);
                    itemOrder = itemData.Order;
                }
                else if (hdnOrder != null)
                {
                    // int.Parse throws FormatException on an empty or non-numeric hidden value.
                    // SingleOrDefault throws if two rules share this Order, and a missing rule
                    // becomes ArgumentException.
                    itemOrder = int.Parse(hdnOrder.Value);
                    int order = itemOrder;
                    itemData = Rules.SingleOrDefault(r => r.Order == order);
                    if (itemData == null)
                    {
                        throw new ArgumentException("Rule not found.");
                    }
                }
            }
            return itemData;
        }

        /// <summary>
        /// Every command first reads and validates the row's inputs into a candidate rule. Only Add
        /// and Save act on the result; the other commands ignore it.
        /// </summary>
        protected void rptRules_ItemCommand(object source, RepeaterCommandEventArgs e)
        {
            RepeaterItem item = e.Item;
            int itemOrder;
            Rule itemData = GetRuleFromRepeaterItem(e, out itemOrder);

            DropDownList ddlPreviewDatabase = (DropDownList)item.FindControl("ddlPreviewDatabase");
            DropDownList ddlActionType = (DropDownList)item.FindControl("ddlActionType");
            DropDownList ddlComparsionType = (DropDownList)item.FindControl("ddlComparsionType");
            Literal litActionType = (Literal)item.FindControl("litActionType");
            Literal litComparsionType = (Literal)item.FindControl("litComparsionType");
            Label litPreviewDatabase = (Label)item.FindControl("litPreviewDatabase");
            Literal litExpression = (Literal)item.FindControl("litExpression");
            TextBox txtExpression = (TextBox)item.FindControl("txtExpression");
            Literal litMaxFileSize = (Literal)item.FindControl("litMaxFileSize");
            TextBox txtMaxFileSize = (TextBox)item.FindControl("txtMaxFileSize");
            Literal litMinModifiedDate = (Literal)item.FindControl("litMinModifiedDate");
            TextBox txtMinModifiedDate = (TextBox)item.FindControl("txtMinModifiedDate");

            // Dropdown values are numeric enum values; for example "2" is parsed, narrowed to
            // byte, then cast to the enum. An empty value makes int.Parse throw.
            ActionType action = (ActionType)(byte)int.Parse(ddlActionType.SelectedValue);
            ComparisonType comparisonType = (ComparisonType)(byte)int.Parse(ddlComparsionType.SelectedValue);

            // Both sentinel entries of PreviewDatabases, -2 (blank) and -1 (New Database...), are
            // negative and so end up as null here.
            int? previewDatabaseId = null;
            if (!string.IsNullOrEmpty(ddlPreviewDatabase.SelectedValue))
            {
                previewDatabaseId = int.Parse(ddlPreviewDatabase.SelectedValue);

                // if user has selected the "create new" option, treat it as though nothing
                // has been selected
                if (previewDatabaseId < 0)
                {
                    previewDatabaseId = null;
                }
            }

            int? maxFileSize = null;
            DateTime? minModifiedDate = null;
            bool valid = true;
            string message = string.Empty;
            // A blank box means no size limit. "0", "-5", "abc" and values beyond int.MaxValue are
            // rejected, while "2048" becomes 2048 KB.
            if (!string.IsNullOrEmpty(txtMaxFileSize.Text))
            {
                int size;
                valid = (int.TryParse(txtMaxFileSize.Text, out size) && size >= 1);
                if (!valid)
                {
                    message = "Max file size value must be a positive number between 1 and " + int.MaxValue;
                }
                else
                {
                    maxFileSize = size;
                }
            }

            if (!string.IsNullOrEmpty(txtMinModifiedDate.Text))
            {
                DateTime date;
                // DateTime.TryParse uses the current thread culture, so which text parses depends
                // on the server's culture setting.
                if (!DateTime.TryParse(txtMinModifiedDate.Text, out date))
                {
                    valid = false;
                    message = "Min modified date must have a valid date time value and format (MM/dd/YYYY). ";
                }
                else
                {
                    minModifiedDate = date;
                }
            }

            // The candidate exists only for Validate and is not stored. A footer row has ItemIndex
            // -1, which gives it Order 0.
            Rule newRule = new Rule
                {
                    Action = action,
                    ComparisonType = comparisonType,
                    Expression = txtExpression.Text,
                    PreviewDatabaseId = previewDatabaseId,
                    Order = e.Item.ItemIndex + 1,
                    MaxFileSizeKb = maxFileSize,
                    MinModifiedDate = minModifiedDate
                };
            // The && short-circuit skips Validate after a parse failure, so the parse message is
            // kept; otherwise Validate supplies the message.
            valid = valid && newRule.Validate(out message);
            if (!valid)
            {
                m_Log.Warn(@"New entered rule is incorrect: " + message);
                // The text is set for every command, but the label is made visible only in the Add
                // and Save branches.
                lblErrorMessage.Text = @"Incorrect rule. Reason: " + HttpUtility.HtmlEncode(message);
            }

            switch (e.CommandName)
            {
                // Steps run in order: reject invalid input, stop on a duplicate, shift the
                // existing orders, require a database for non-ignore actions, then append the new
                // rule at Order 1.
                case "Add":
                    if (!valid)
                    {
                        lblErrorMessage.Visible = true;
                        break;
                    }
                    if (CheckIfItemDuplicated(txtExpression.Text, action, comparisonType, previewDatabaseId,
                                              itemOrder,
                                              maxFileSize, minModifiedDate))
                    {
                        return;
                    }

                    ShiftOrdering();

                    // trap the empty preview database trap
                    if (!previewDatabaseId.HasValue)
                    {
                        if (action == ActionType.PreGenerate ||
                            action == ActionType.RuntimeConversion)
                        {
                            lblEmptyDatabaseErrorMessage.Visible = true;
                            break;
                        }
                    }

                    // don't want to have a Preview Database attached to a 'ignore' rule
                    if (action == ActionType.Ignore)
                    {
                        previewDatabaseId = null;
                    }

                    AddRow(txtExpression.Text, action, comparisonType, previewDatabaseId, maxFileSize,
                           minModifiedDate);

                    // Rebinds because the new rule was added after Page_Load bound the rows;
                    // sorting by Order puts it first.
                    PopulateData();
                    break;

                // Fills the edit inputs from the row's displayed text and the dropdowns from the
                // stored rule. A missing database maps to "0" through GetValueOrDefault. For
                // Ignore rules the database dropdown is hidden with an inline style.
                case "EditThis":
                    txtExpression.Text = litExpression.Text;
                    txtMaxFileSize.Text = litMaxFileSize.Text;
                    txtMinModifiedDate.Text = litMinModifiedDate.Text;

                    ddlPreviewDatabase.SelectedValue = itemData.PreviewDatabaseId.GetValueOrDefault()
                                                               .ToString(CultureInfo.InvariantCulture);
                    ddlActionType.SelectedValue = ((int) itemData.Action).ToString(CultureInfo.InvariantCulture);
                    ddlComparsionType.SelectedValue = ((int) itemData.ComparisonType).ToString(
                        CultureInfo.InvariantCulture);
                    if (itemData.Action == ActionType.Ignore)
                    {
                        ddlPreviewDatabase.Style.Add(@"display", @"none");
                    }

                    SetEditMode(item);
                    break;

                // Discards typed values by copying the literals back into the inputs, then
                // rebuilds the view text from the stored rule. Single throws if the rule's
                // database ID is not in PreviewDatabases.
                case "CancelEdit":
                    SetViewMode(item);
                    txtExpression.Text = litExpression.Text;
                    txtMaxFileSize.Text = litMaxFileSize.Text;
                    txtMinModifiedDate.Text = litMinModifiedDate.Text;

                    litPreviewDatabase.ToolTip = itemData.PreviewDatabaseId.HasValue
                        ? PreviewDatabases.Single(pdb => pdb.ID == itemData.PreviewDatabaseId).Description
                        : EmptyPreviewDatabaseString;
                    litPreviewDatabase.Text = TruncatePreviewDbName(litPreviewDatabase.ToolTip);

                    litActionType.Text = m_ActionTypeNames[itemData.Action];
                    litComparsionType.Text = m_ComparisonTypes[itemData.ComparisonType];
                    break;

                // Checks run in the same order as Add, without the order shift, and the rule keeps
                // its position.
                case "Save":
                    if (!valid)
                    {
                        lblErrorMessage.Visible = true;
                        break;
                    }
                    if (CheckIfItemDuplicated(txtExpression.Text, action, comparisonType, previewDatabaseId,
                                              itemOrder,
                                              maxFileSize, minModifiedDate))
                    {
                        return;
                    }

                    // trap the empty preview database trap
                    if (!previewDatabaseId.HasValue)
                    {
                        if (action == ActionType.PreGenerate ||
                            action == ActionType.RuntimeConversion)
                        {
                            lblEmptyDatabaseErrorMessage.Visible = true;
                            break;
                        }
                    }

                    // don't want to have a Preview Database attached to a 'ignore' rule
                    if (action == ActionType.Ignore)
                    {
                        previewDatabaseId = null;
                    }

                    // UpdateRow looks up and edits the same Rule instance that itemData refers to,
                    // so itemData.PreviewDatabaseId already holds previewDatabaseId in the lines
                    // below.
                    SetViewMode(item);
                    UpdateRow(e, txtExpression.Text, action, comparisonType, previewDatabaseId, maxFileSize, minModifiedDate);

                    litPreviewDatabase.ToolTip = itemData.PreviewDatabaseId.HasValue
                        ? PreviewDatabases.Single(pdb => pdb.ID == previewDatabaseId).Description
                        : EmptyPreviewDatabaseString;
                    litPreviewDatabase.Text = TruncatePreviewDbName(litPreviewDatabase.ToolTip);

                    litActionType.Text = m_ActionTypeNames[action];
                    litComparsionType.Text = m_ComparisonTypes[comparisonType];
                    // The row shows the new values by updating its literals directly instead of
                    // rebinding. Encode mode makes the user's expression render HTML-encoded.
                    litExpression.Mode = LiteralMode.Encode;
                    litExpression.Text = txtExpression.Text;
                    litMaxFileSize.Text = txtMaxFileSize.Text;
                    litMinModifiedDate.Text = txtMinModifiedDate.Text;
                    break;

                // Marks the rule Deleted, which is a soft delete, and rebinds so its row
                // disappears. The rule is removed only when UpdateRules saves the list.
                case "Delete":
                    DeleteRow(e);
                    PopulateData();
                    break;

                case "Down":
                    // MoveItem uses only the sign of the enum's integer value to choose the
                    // neighbour and adds that value to Order.
                    MoveItem(e, (int)MovingDirection.Down);
                    PopulateData();
                    break;

                case "Up":
                    MoveItem(e, (int)MovingDirection.Up);
                    PopulateData();
                    break;
            }
        }

        /// <summary>
        /// Raised by the preview database selection handler when the -1 "New Database..." entry is
        /// picked, with empty EventArgs and only if it has subscribers.
        /// </summary>
        public event EventHandler CreatePreviewDatabaseRedirect;
        /// <summary>
        /// Disables the up arrow on the first row and the down arrow on the last visible row, which
        /// keeps MoveItem from searching past either end. It then fills each row's database
        /// dropdown from the shared PreviewDatabases list and, while DataItem is available, sets
        /// the selections and view text from the rule.
        /// </summary>
        protected void rptRules_ItemDataBound(object sender, RepeaterItemEventArgs e)
        {
            if (e.Item.ItemType != ListItemType.Footer)
            {
                if (e.Item.ItemType != ListItemType.Header)
                {
                    ImageButton imgUp = (ImageButton)e.Item.FindControl("lnkUp");
                    ImageButton imgDn = (ImageButton)e.Item.FindControl("lnkDown");
                    if (e.Item.ItemIndex == 0 && imgUp != null)
                    {
                        imgUp.Enabled = false;
                        imgUp.ImageUrl = "~/Images/arow-up-disabled.png";
                    }
                    // The count leaves out Deleted rules, so it matches the number of rows
                    // PopulateData binds.
                    if (e.Item.ItemIndex == Rules.Count(r => r.State != EntityStates.Deleted) - 1 && imgDn != null)
                    {
                        imgDn.Enabled = false;
                        imgDn.ImageUrl = "~/Images/arrow-down-disabled.png";
                    }
                }

                Rule itemData = e.Item.DataItem as Rule;
                DropDownList ddlActionType = (DropDownList)e.Item.FindControl("ddlActionType");
                DropDownList ddlComparsionType = (DropDownList)e.Item.FindControl("ddlComparsionType");
                DropDownList ddlPreviewDatabase = (DropDownList)e.Item.FindControl("ddlPreviewDatabase");
                Label litRulePreviewDatabase = (Label)e.Item.FindControl("litPreviewDatabase");
                Literal litActionType = (Literal)e.Item.FindControl("litActionType");
                Literal litComparsionType = (Literal)e.Item.FindControl("litComparsionType");

                if (ddlPreviewDatabase != null)
                {
                    ddlPreviewDatabase.DataSource = PreviewDatabases;
                    ddlPreviewDatabase.DataValueField = @"ID";
                    ddlPreviewDatabase.DataTextField = @"Description";
                    ddlPreviewDatabase.DataBind();

                    if (itemData != null)
                    {
                        ddlActionType.SelectedValue = ((int)itemData.Action).ToString(CultureInfo.InvariantCulture);
                        ddlComparsionType.SelectedValue = ((int)itemData.ComparisonType).ToString(CultureInfo.InvariantCulture);
                        ddlPreviewDatabase.SelectedValue = itemData.PreviewDatabaseId.GetValueOrDefault().ToString(CultureInfo.InvariantCulture);
                        if (litRulePreviewDatabase != null)
                        {
                            // Single throws if the rule points at a database ID that the service
                            // no longer returns. The full name goes in the tooltip and the
                            // shortened name in the label.
                            litRulePreviewDatabase.ToolTip = itemData.PreviewDatabaseId.HasValue
                                ? PreviewDatabases.Single(p => p.ID == itemData.PreviewDatabaseId.Value).Description
                                : EmptyPreviewDatabaseString;
                            litRulePreviewDatabase.Text = TruncatePreviewDbName(litRulePreviewDatabase.ToolTip);
                            litActionType.Text = m_ActionTypeNames[itemData.Action];
                            litComparsionType.Text = m_ComparisonTypes[itemData.ComparisonType];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles the SelectedIndexChanged event of the ddlPreviewDatabase control.
        /// </summary>
        protected void ddlPreviewDatabase_SelectedIndexChanged(object sender, EventArgs e)
        {
            DropDownList ddl = sender as DropDownList;
            if (ddl == null)
            {
                return;
            }

            // Only the "New Database..." sentinel needs handling; for any other choice just the
            // tooltip is updated.
            if (ddl.SelectedValue == "-1")
            {
                ManageService ms = this.Page as ManageService;
                // On a ManageService page that is restoring from session, the handler selects the
                // database whose Description matches the stored name, or index 0, the blank entry,
                // if none matches. It then clears the key so the name is used only once.
                if (ms != null && ms.m_RestoreFromSession)
                {
                    // attempt to select the last newly created preview database
                    string newPreviewDbContenSourceName = Session["NewPreviewCacheDatabaseSessionKey"] as string;
                    PreviewDatabase newPreviewDb =
                        (ddl.DataSource as List<PreviewDatabase>).FirstOrDefault(pd => pd.Description == newPreviewDbContenSourceName);
                    if (newPreviewDb != null)
                    {
                        ddl.SelectedValue = newPreviewDb.ID.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        ddl.SelectedIndex = 0;
                    }
                    Session["NewPreviewCacheDatabaseSessionKey"] = null;
                }

                if (CreatePreviewDatabaseRedirect != null)
                {
                    CreatePreviewDatabaseRedirect(this, new EventArgs());
                }
            }

            // The tooltip shows the full text of whatever is now selected, including the blank
            // entry after a reset.
            ddl.ToolTip = ddl.SelectedItem.Text;
        }

        #region Repeater Item Actions Methods
        /// <summary>
        /// Overwrites only the editable fields, leaving Id and Order as they were. An Unchanged
        /// rule becomes Updated so Save writes it, and other states are kept.
        /// </summary>
        private void UpdateRow(RepeaterCommandEventArgs e, string expression, ActionType action, ComparisonType comparisonType, int? previewDatabaseId,
                               int? maxFileSize, DateTime? minModifiedDate)
        {
            int itemOrder;
            Rule itemData = GetRuleFromRepeaterItem(e, out itemOrder);

            itemData.Expression = expression;
            itemData.Action = action;
            itemData.ComparisonType = comparisonType;
            itemData.PreviewDatabaseId = previewDatabaseId;
            itemData.MaxFileSizeKb = maxFileSize;
            itemData.MinModifiedDate = minModifiedDate;

            if (itemData.State == EntityStates.Unchanged)
            {
                itemData.State = EntityStates.Updated;
            }
        }

        /// <summary>
        /// Expects ShiftOrdering to have run, since the new rule takes Order 1. It is appended to
        /// the list, but display sorting puts it first. Description is copied from the chosen
        /// database, and Single throws if that ID is not in PreviewDatabases.
        /// </summary>
        private void AddRow(string expression, ActionType action, ComparisonType comparisonType, int? previewDatabaseId, int? maxFileSize, DateTime? minModifiedDate)
        {
            Rule newRule = new Rule
            {
                Order = 1,
                Expression = expression,
                Description = previewDatabaseId.HasValue 
                    ? PreviewDatabases.Single(pdb => pdb.ID == previewDatabaseId).Description
                    : string.Empty,
                Action = action,
                IsActive = true,
                ComparisonType = comparisonType,
                PreviewDatabaseId = previewDatabaseId,
                MaxFileSizeKb = maxFileSize,
                MinModifiedDate = minModifiedDate
            };
            Rules.Add(newRule);
        }

        /// <summary>
        /// Only the State changes. The rule stays in Rules so that Save receives it, but
        /// PopulateData, the arrow count and GetRuleFromRepeaterItem lookups still see it in the
        /// list.
        /// </summary>
        private void DeleteRow(RepeaterCommandEventArgs e)
        {
            int itemOrder;
            Rule itemData = GetRuleFromRepeaterItem(e, out itemOrder);
            itemData.State = EntityStates.Deleted;
        }

        /// <summary>
        /// Shows the literals and Edit link and hides the inputs, Cancel and Save. Each row
        /// template must contain every ID used here, because a missing one makes FindControl return
        /// null and the Visible assignment throw.
        /// </summary>
        private void SetViewMode(RepeaterItem item)
        {
            item.FindControl(@"litPreviewDatabase").Visible = true;
            item.FindControl(@"ddlPreviewDatabase").Visible = false;
            item.FindControl(@"litActionType").Visible = true;
            item.FindControl(@"ddlActionType").Visible = false;
            item.FindControl(@"litComparsionType").Visible = true;
            item.FindControl(@"ddlComparsionType").Visible = false;
            item.FindControl(@"litExpression").Visible = true;
            item.FindControl(@"txtExpression").Visible = false;
            item.FindControl(@"litMaxFileSize").Visible = true;
            item.FindControl(@"txtMaxFileSize").Visible = false;
            item.FindControl(@"litMinModifiedDate").Visible = true;
            item.FindControl(@"txtMinModifiedDate").Visible = false;
            item.FindControl(@"lnkEdit").Visible = true;
            item.FindControl(@"lnkCancel").Visible = false;
            item.FindControl(@"lnkSave").Visible = false;
        }

        /// <summary>
        /// The exact opposite of SetViewMode for the same controls, so the two must be kept in step
        /// when a column is added.
        /// </summary>
        private void SetEditMode(RepeaterItem item)
        {
            item.FindControl(@"litPreviewDatabase").Visible = false;
            item.FindControl(@"ddlPreviewDatabase").Visible = true;
            item.FindControl(@"litActionType").Visible = false;
            item.FindControl(@"ddlActionType").Visible = true;
            item.FindControl(@"litComparsionType").Visible = false;
            item.FindControl(@"ddlComparsionType").Visible = true;
            item.FindControl(@"litExpression").Visible = false;
            item.FindControl(@"txtExpression").Visible = true;
            item.FindControl(@"litMaxFileSize").Visible = false;
            item.FindControl(@"txtMaxFileSize").Visible = true;
            item.FindControl(@"litMinModifiedDate").Visible = false;
            item.FindControl(@"txtMinModifiedDate").Visible = true;
            item.FindControl(@"lnkEdit").Visible = false;
            item.FindControl(@"lnkCancel").Visible = true;
            item.FindControl(@"lnkSave").Visible = true;
        }

        /// <summary>
        /// Finds the nearest rule on the side given by the sign of amount and swaps orders with it.
        /// For example, with orders 1, 2, 3 and amount +1, rule 2 takes 3 and rule 3 takes 2. With
        /// a gap, such as orders 1 and 4, rule 1 becomes 2 and the other becomes 1, which still
        /// reverses them.
        /// </summary>
        private void MoveItem(RepeaterCommandEventArgs e, int amount)
        {
            int itemOrder;
            Rule itemData = GetRuleFromRepeaterItem(e, out itemOrder);
            // First and Last throw when no rule lies on that side; the disabled arrows on the
            // first and last rows keep that from happening.
            Rule swapData = amount > 0
                                ? Rules.Where(r => r.Order >= itemData.Order + amount)
                                       .OrderBy(ru => ru.Order)
                                       .First()
                                : Rules.Where(r => r.Order <= itemData.Order + amount)
                                       .OrderBy(ru => ru.Order)
                                       .Last();

            swapData.Order = itemData.Order;
            itemData.Order += amount;

            // Both rules are marked Updated when Unchanged so that Save writes the new Order of
            // each.
            if (swapData.State == EntityStates.Unchanged)
            {
                swapData.State = EntityStates.Updated;
            }

            if (itemData.State == EntityStates.Unchanged)
            {
                itemData.State = EntityStates.Updated;
            }
        }

        #endregion Repeater Item Actions Methods

        /// <summary>
        /// truncates a preview database name
        /// </summary>
        /// <param name="originalName">The original name.</param>
        /// <returns>the truncated name</returns>
        private string TruncatePreviewDbName(string originalName)
        {
            // Names of up to 34 characters are returned whole. A 40-character name becomes its
            // first 32 characters plus an ellipsis. The text is encoded before the entity is
            // appended so that the entity is not escaped, and a null name throws.
            if (originalName.Length <= MaxPreviewDbNameLength + 2)
            {
                return HttpUtility.HtmlEncode(originalName);
            }

            return HttpUtility.HtmlEncode(originalName.Substring(0, MaxPreviewDbNameLength)) + "&hellip;";
        }
    }
}
