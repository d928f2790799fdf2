<%@ Page Language="C#" Inherits="System.Web.Mvc.ViewPage<RallaRen.Longitude.WebAdmin.Mvc.Models.ImportRuleViewModel>" %>
<html><head><title>Import rule</title></head><body>
<h2>Import rule <%: Model.Name %></h2>
<p><%: Model.ComparisonType %> <%: Model.DocumentUri %> : <%: Model.ActionType %> <%: Model.SelectedDatabase.Name %></p>
<p>MIME types: <%: string.Join(", ", Model.SelectedMIMETypes) %> of <%: string.Join(", ", Model.AllMIMETypes) %></p>
<ul><% foreach (var db in Model.AllPreviewDatabases) { %><li><%: db.PreviewDatabase.ID %> <%: db.Name %></li><% } %></ul>
</body></html>
