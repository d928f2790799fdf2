/*
 * Edits an ordered list of search-URL to index-URL mappings held in a DataSet in Session. The
 * first load reads all mappings from the mapping manager, and each postback rebinds the repeater
 * sorted by Ordering. Repeater commands add, edit, delete or reorder rows in the Session copy
 * only. Nothing reaches the database until the host calls UpdateMappings. After each command,
 * UpdateOrdering renumbers Ordering from 0 in view order.
 */
using System;
using System.Data;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using RallaRen.Longitude.Common.AlternateMapping;
using Unity;

namespace WebAdmin.Controls
{
	public class UrlMappingControl : UserControl
	{
        private const string CouldNotLoadErrorText = "Could not load data from DB";
		private const string MappingDataSetPropertyName = "MappingsDataSet";
		private const string OrderingColumnName = "Ordering";
		private const string SearchUrlColumnName = "SearchUrl";
		private const string IndexUrlColumnName = "IndexUrl";
		private const string RemoveWordsPattern = @"[\W\/]+$";


        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(UrlMappingControl));
        private static readonly AlternateMappingManager m_MappingManager = new AlternateMappingManager(RallaRen.Library.ConfigurationStorageDAL.ConfigurationStorageFactory.GetInstance(RallaRen.Longitude.Administration.ServerSettings.Current.Database.ConnectionString));

		protected UpdatePanel updMain;
		protected Repeater rptMappings;
		protected Label lblMessage;
		protected Label lblDuplicateMessage;
		protected Label lblWarningMessage;

		/// <summary>
		/// Reloads from the database when the Session entry is missing, e.g. after the session
		/// expires.
		/// </summary>
		private DataSet MappingsDataSet
		{
			get
			{
				if (Session[MappingDataSetPropertyName] == null)
				{
                    Session[MappingDataSetPropertyName] = LoadData();
				}

				return (DataSet)Session[MappingDataSetPropertyName];
			}

			set
			{
				Session[MappingDataSetPropertyName] = value;
			}
		}

        private static DataSet LoadData()
        {
            return m_MappingManager.GetAllMappings(false);
        }

        public void UpdateMappings()
        {
            try
            {
                // Checked before the save, so the warning shows whether this save carried pending
                // edits.
                lblWarningMessage.Visible = MappingsDataSet.HasChanges();

                m_MappingManager.UpdateMappings(MappingsDataSet);
            }
            catch (Exception ex)
            {
                m_Log.Error(CouldNotLoadErrorText, ex);
                lblMessage.Text = CouldNotLoadErrorText;
                lblMessage.Visible = true;
            }
        }

		protected void Page_Load(object sender, EventArgs e)
		{
            lblMessage.Visible = false;

            if (!Page.IsPostBack)
			{
                // Replaces any Session copy from an earlier visit, so unsaved edits do not carry
                // over.
                MappingsDataSet = LoadData();
            }

            PopulateMappings();
		}

        protected void Page_PreRender(object sender, EventArgs e)
        {
            // The message label doubles as the empty-list notice when no rows are visible; an
            // error text set earlier stays shown.
            lblMessage.Visible = lblMessage.Visible || MappingsDataSet.Tables[0].DefaultView.Count == 0;
        }

		private void UpdateOrdering()
		{
			// Walks rows in the view's sort order and closes gaps, e.g. orders 0, 2, 3 become 0,
			// 1, 2 after a delete.
			int realCount = 0;

			foreach (DataRowView row in MappingsDataSet.Tables[0].DefaultView)
			{
				row[OrderingColumnName] = realCount++;
			}
		}

		private void PopulateMappings()
		{
		    MappingsDataSet.Tables[0].DefaultView.Sort = OrderingColumnName;

            rptMappings.DataSource = MappingsDataSet.Tables[0].DefaultView;
			rptMappings.DataBind();
		}

		protected void rptMappings_ItemCommand(object source, RepeaterCommandEventArgs e)
		{
			RepeaterItem item = e.Item;

			Literal litSearch = (Literal)item.FindControl("litSearch");
			TextBox txtSearch = (TextBox)item.FindControl("txtSearch");
			Literal litIndex = (Literal)item.FindControl("litIndex");
			TextBox txtIndex = (TextBox)item.FindControl("txtIndex");

			// Commands that change membership or order rebind before renumbering; edit-mode
			// switches only toggle control visibility in the current item.
			switch (e.CommandName)
			{
				case "Add":
					// A duplicate shows the duplicate label and leaves the table unchanged.
					if (CheckIfItemDuplicated(txtSearch.Text, txtIndex.Text))
					{
						return;
					}

					AddRow(txtSearch.Text, txtIndex.Text);
					PopulateMappings();
					UpdateOrdering();
					break;
				case "EditThis":
					SetMode(item, false);
					UpdateOrdering();
					break;
				case "CancelEdit":
					SetMode(item, true);
					txtSearch.Text = litSearch.Text;
					txtIndex.Text = litIndex.Text;
					UpdateOrdering();
					break;
				case "Save":
					// On a duplicate the item stays in edit mode with the typed values.
					if (!CheckIfItemDuplicated(txtSearch.Text, txtIndex.Text))
					{
						SetMode(item, true);
						UpdateRow(e, txtSearch.Text, txtIndex.Text);
						litSearch.Text = txtSearch.Text;
						litIndex.Text = txtIndex.Text;
					}

					UpdateOrdering();
					break;
				case "Delete":
					DeleteRow(e);
					PopulateMappings();
					UpdateOrdering();
					break;
				case "Down":
					ItemDown(e);
					PopulateMappings();
					UpdateOrdering();
					break;
				case "Up":
					ItemUp(e);
					PopulateMappings();
					UpdateOrdering();
					break;
			}
		}

		private bool CheckIfItemDuplicated(string searchUrl, string indexUrl)
		{
			bool exists = CheckIfItemExists(searchUrl, indexUrl);

			lblDuplicateMessage.Visible = exists;

			return exists;
		}

		private bool CheckIfItemExists(string searchUrl, string indexUrl)
		{
			// Needs an exact match on both columns; single quotes are doubled so a value like a'b
			// stays inside the filter's string literal.
			string filter = string.Format("{2} = '{0}' AND {3} = '{1}'", EscapeFilterValue(searchUrl), EscapeFilterValue(indexUrl), SearchUrlColumnName, IndexUrlColumnName);

			DataRow[] results = MappingsDataSet.Tables[0].Select(filter);

			return results.Count() > 0;
		}

		private static string EscapeFilterValue(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}

		private void UpdateRow(RepeaterCommandEventArgs e, string search, string index)
		{
			// Rows.Find looks up the table's primary key, here parsed from CommandArgument as an
			// int.
			DataRow row = MappingsDataSet.Tables[0].Rows.Find(int.Parse((string)e.CommandArgument));

			row[SearchUrlColumnName] = search;
			row[IndexUrlColumnName] = index;
		}

		private void AddRow(string search, string index)
		{
			DataRow newRow = MappingsDataSet.Tables[0].NewRow();

			// The new row goes last: with three visible rows it gets Ordering 3.
			newRow[OrderingColumnName] = MappingsDataSet.Tables[0].DefaultView.Count;
			newRow[SearchUrlColumnName] = search;
			newRow[IndexUrlColumnName] = index;

			MappingsDataSet.Tables[0].Rows.Add(newRow);
		}

		private void DeleteRow(RepeaterCommandEventArgs e)
		{
			// An existing row is only marked deleted, so it drops out of the default view but
			// stays in the DataSet as a pending change.
			MappingsDataSet.Tables[0].Rows.Find(int.Parse((string)e.CommandArgument)).Delete();
		}

		private static void SetMode(RepeaterItem item, bool isViewMode)
		{
			item.FindControl("litSearch").Visible = isViewMode;
			item.FindControl("txtSearch").Visible = !isViewMode;
			item.FindControl("litIndex").Visible = isViewMode;
			item.FindControl("txtIndex").Visible = !isViewMode;
			item.FindControl("lnkEdit").Visible = isViewMode;
			item.FindControl("lnkCancel").Visible = !isViewMode;
			item.FindControl("lnkSave").Visible = !isViewMode;
		}

		/// <summary>
		/// Swaps Ordering with the neighbour whose value is this row's order plus the direction's
		/// integer value; e.g. for a value of 1, row 2 trades places with row 3. This needs
		/// contiguous values and an existing neighbour, which UpdateOrdering and the disabled end
		/// arrows maintain.
		/// </summary>
		private void MoveItem(DataRow item, MovingDirection direction)
		{
			int order = (int)item[OrderingColumnName];

			// Indexing [0] throws if no row holds the target order.
			MappingsDataSet.Tables[0].Select(string.Format("{1} = {0}", order + (int)direction, OrderingColumnName))[0][OrderingColumnName] = order;
			item[OrderingColumnName] = order + (int)direction;
		}

		private void ItemUp(RepeaterCommandEventArgs e)
		{
			DataRow item = MappingsDataSet.Tables[0].Rows.Find(int.Parse((string)e.CommandArgument));

			MoveItem(item, MovingDirection.Up);
		}

		private void ItemDown(RepeaterCommandEventArgs e)
		{
			DataRow item = MappingsDataSet.Tables[0].Rows.Find(int.Parse((string)e.CommandArgument));

			MoveItem(item, MovingDirection.Down);
		}

		protected void rptMappings_ItemDataBound(object sender, RepeaterItemEventArgs e)
		{
			ImageButton btnUp = (ImageButton)e.Item.FindControl("lnkUp");
			ImageButton btnDown = (ImageButton)e.Item.FindControl("lnkDown");

			// The first item cannot move up and the last cannot move down, so MoveItem never looks
			// for a neighbour outside the range.
			if (e.Item.ItemIndex == 0 && btnUp != null)
			{
				btnUp.Enabled = false;
				btnUp.ImageUrl = "~/Images/arow-up-disabled.png";
			}

			if (e.Item.ItemIndex == MappingsDataSet.Tables[0].DefaultView.Count - 1 && btnDown != null)
			{
				btnDown.Enabled = false;
				btnDown.ImageUrl = "~/Images/arrow-down-disabled.png";
			}
		}
	}
}
