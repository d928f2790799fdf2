<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="ConfigurationDatabaseManagement" %>
<asp:Content ContentPlaceHolderID="MainPanePlaceHolder" runat="server">
<a href="ConfigurationDatabase.aspx">Create databases</a> <a href="FarmConnection.aspx">Connect to a farm</a>
</asp:Content>
