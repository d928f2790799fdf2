<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint.Administration" %>
<%-- Stand-in for Central Administration's service applications page: the farm's service applications, each linked to
     its manage page, and each service's page that creates one. --%>
<html>
<body>
<% foreach (SPService service in SPFarm.Local.Services) { %>
    <% foreach (SPServiceApplication application in service.Applications) { %>
    <p><a href="<%: application.ManageLink == null ? "" : application.ManageLink.Url %>"><%: application.DisplayName %></a></p>
    <% } %>
    <% foreach (Type type in (service as IServiceAdministration)?.GetApplicationTypes() ?? new Type[0]) { %>
    <p><a href="<%: service.GetCreateApplicationLink(type).Url %>">New <%: service.DisplayName %> application</a></p>
    <% } %>
<% } %>
</body>
</html>
