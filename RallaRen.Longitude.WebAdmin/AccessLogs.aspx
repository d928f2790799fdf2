<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="RallaRen.Longitude.WebAdmin.AccessLogs" %>
<%@ Register TagPrefix="uc" TagName="LogManagerControl" Src="~/LogManagerControl.ascx" %>
<asp:Content ContentPlaceHolderID="MainPanePlaceHolder" runat="server">
<asp:ScriptManager ID="scriptManager" runat="server" OnAsyncPostBackError="scriptManager_OnAsyncPostBackError" />
<asp:Label ID="maxImportLogsCountLabel" runat="server" />
<uc:LogManagerControl ID="LogManagerControl" runat="server" />
<asp:Button ID="returnButton" runat="server" Text="Return" OnClick="returnButton_Click" />
</asp:Content>
