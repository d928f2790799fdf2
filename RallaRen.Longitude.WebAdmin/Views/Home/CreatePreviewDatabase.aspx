<%@ Page Language="C#" Inherits="System.Web.Mvc.ViewPage<RallaRen.Longitude.WebAdmin.Mvc.Models.CreatePreviewDatabaseViewModel>" %>
<html><head><title>Create preview database</title></head><body>
<h2>Create preview database</h2>
<p><%: Model.CreateDatabaseErrorText %></p>
<% using (Html.BeginForm()) { %>
<%: Html.Hidden("returnUrl", Request["returnUrl"]) %>
<%: Html.DropDownListFor(m => m.ConnectionStringViewModel.EditMode, new SelectList(Enum.GetValues(typeof(RallaRen.Longitude.WebAdmin.Mvc.Models.ConnectionStringMode)))) %>
<% if (Model.ConnectionStringViewModel.EditMode == RallaRen.Longitude.WebAdmin.Mvc.Models.ConnectionStringMode.FullView) { %>
<p>Connection string: <%: Html.TextBoxFor(m => m.ConnectionStringViewModel.ConnectionString) %> <%: Html.ValidationMessageFor(m => m.ConnectionStringViewModel.ConnectionString) %></p>
<% } else { %>
<p>Server: <%: Html.TextBoxFor(m => m.ConnectionStringViewModel.ServerName) %> <%: Html.ValidationMessageFor(m => m.ConnectionStringViewModel.ServerName) %></p>
<p>Database: <%: Html.TextBoxFor(m => m.ConnectionStringViewModel.DatabaseName) %> <%: Html.ValidationMessageFor(m => m.ConnectionStringViewModel.DatabaseName) %></p>
<% } %>
<input type="submit" name="submitButton" value="Create" /> <input type="submit" name="submitButton" value="Cancel" />
<% } %>
</body></html>
