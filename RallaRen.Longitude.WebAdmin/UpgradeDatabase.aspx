<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="WebAdmin.UpgradeDatabase" %>
<%@ Register TagPrefix="uc" TagName="ErrorControl" Src="~/ErrorControl.ascx" %>
<asp:Content ContentPlaceHolderID="MainPanePlaceHolder" runat="server">
<asp:ScriptManager ID="scriptManager" runat="server" />
<input type="hidden" id="isAdvancedSettings" runat="server" />
<uc:ErrorControl ID="ctlError" runat="server" />
<asp:TextBox ID="serverNameTextBox" runat="server" />
<asp:TextBox ID="databaseNameTextBox" runat="server" />
<input type="text" id="txtConnConfigurationDB" runat="server" />
<asp:Label ID="lblVersion" runat="server" />
<asp:Label ID="lblStatus" runat="server" />
<div id="serverError" runat="server"></div>
<div id="configurationDBError" runat="server"></div>
<asp:Label ID="message" runat="server" />
<asp:Button ID="btnCheckStatus" runat="server" Text="Check status" OnClick="btnCheckstatus_Click" />
<asp:Button ID="btnUpgrade" runat="server" Text="Upgrade" OnClick="btnUpgrade_Click" />
<asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
</asp:Content>
