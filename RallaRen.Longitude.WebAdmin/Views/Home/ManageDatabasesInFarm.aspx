<%@ Page Language="C#" Inherits="System.Web.Mvc.ViewPage<RallaRen.Longitude.WebAdmin.Mvc.Models.FarmDatabasesViewModel>" %>
<html><head><title>Databases in farm</title></head><body>
<h2>Databases in farm (<%: Model.StorageType %>)</h2>
<h3>Configuration database</h3>
<p><%: Model.ConfigurationDatabase.ConnectionString %> <%: Model.ConfigurationDbErrorMessage %></p>
<h3>User profiles database</h3>
<p><%: Model.UserProfilesDatabase.UserProfilesDatabase == null ? null : Model.UserProfilesDatabase.UserProfilesDatabase.ConnectionString %>
<%: Model.UserProfilesDatabase.ErrorMessageUserFriendly %> <%: Model.UserProfilesDatabase.ErrorMessage %></p>
<h3>Preview databases</h3>
<p><%: Model.PreviewDbErrorMessage %></p>
<table>
<% foreach (var db in Model.PreviewBases) { %>
<tr><td><%: db.PreviewDatabase.ConnectionString %></td><td><%: db.PreviewsNumber %></td><td><%: db.DatabaseSize %></td><td><%: db.ErrorMessageFriendly %></td></tr>
<% } %>
</table>
<p><%: Html.ActionLink("Create preview database", "CreatePreviewDatabase", new { returnUrl = Request.RawUrl }) %></p>
</body></html>
