<%@ Page Language="C#" Inherits="System.Web.Mvc.ViewPage<RallaRen.Longitude.WebAdmin.Mvc.Models.ReportGenerationViewModel>" %>
<html><head><title>Statistics report</title></head><body>
<h2>Statistics report</h2>
<p><%: Model.Error %></p>
<form method="get" action="<%: Url.Action("GenerateStatisticsReport") %>">
<input type="text" name="startDate" value="<%: Model.StartDate.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture) %>" />
<input type="text" name="endDate" value="<%: Model.EndDate.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture) %>" />
<input type="submit" value="Generate" />
</form>
</body></html>
