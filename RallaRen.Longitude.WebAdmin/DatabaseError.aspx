<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="WebAdmin.DatabaseError" %>
<asp:Content ContentPlaceHolderID="MainPanePlaceHolder" runat="server">
<asp:Label ID="errorMessageLabel" runat="server" />
<asp:Label ID="serverNameLabel" runat="server" />
<asp:Label ID="databaseNameLabel" runat="server" />
<asp:Label ID="accountNameLabel" runat="server" />
<asp:LinkButton ID="retryConnectionButton" runat="server" Text="Retry" OnClick="retryConnectionButton_Click" />
<asp:LinkButton ID="resetSettingsButton" runat="server" Text="Reset settings" OnClick="resetSettingsButton_Click" />
</asp:Content>
