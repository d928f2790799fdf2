<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="FarmConnection" %>
<%@ Register TagPrefix="uc" TagName="ErrorControl" Src="~/ErrorControl.ascx" %>
<asp:Content ContentPlaceHolderID="MainPanePlaceHolder" runat="server">
<asp:ScriptManager ID="scriptManager" runat="server" />
<input type="hidden" id="isAdvancedSettings" runat="server" />
<uc:ErrorControl ID="ctlError" runat="server" />
<asp:TextBox ID="serverNameTextBox" runat="server" />
<asp:TextBox ID="databaseNameTextBox" runat="server" />
<input type="text" id="txtConnConfigurationDB" runat="server" />
<asp:Label ID="lblConfigurationDBConnError" runat="server" />
<div id="serverError" runat="server"></div>
<div id="configurationDBError" runat="server"></div>
<asp:Label ID="message" runat="server" />
<asp:Button ID="upgradeButton" runat="server" Text="Upgrade" OnClick="upgradeButton_Click" />
<asp:Button ID="cancelButton" runat="server" Text="Cancel" OnClick="cancelButton_Click" />
<asp:Button ID="okButton" runat="server" Text="OK" OnClick="okButton_Click" />
</asp:Content>
