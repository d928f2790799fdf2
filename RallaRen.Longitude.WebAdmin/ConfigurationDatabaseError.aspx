<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="ConfigurationDatabaseError" %>
<asp:Content ContentPlaceHolderID="MainPanePlaceHolder" runat="server">
<asp:Panel ID="m_DetailedMessage" runat="server" />
</asp:Content>
