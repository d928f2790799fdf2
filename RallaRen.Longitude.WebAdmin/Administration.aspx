<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="RallaRen.Longitude.WebAdmin.Administration" %>
<asp:Content ContentPlaceHolderID="MainPanePlaceHolder" runat="server">
<a id="m_EditProfileLink" runat="server" href="EditProfile.aspx">m_EditProfileLink</a>
<a id="m_FarmServersLink" runat="server" href="FarmServers.aspx">m_FarmServersLink</a>
<a id="m_ManageDatabasesInFarm" runat="server" href="Home/ManageDatabasesInFarm">m_ManageDatabasesInFarm</a>
<a id="m_ManageServiceLink" runat="server" href="ManageService.aspx">m_ManageServiceLink</a>
<a id="m_AccessLogsLink" runat="server" href="AccessLogs.aspx">m_AccessLogsLink</a>
<a id="m_LeaveFarmLink" runat="server" href="LeaveFarm.aspx">m_LeaveFarmLink</a>
</asp:Content>
