<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="TaskIsRunning" %>
<asp:Content ContentPlaceHolderID="MainPanePlaceHolder" runat="server">
<asp:Label ID="taskProgressLabel" runat="server" />
<asp:Label ID="descriptionLabel" runat="server" />
<asp:Panel ID="progressAnimationPanel" runat="server" />
<div id="lnkAdministration" runat="server"><a href="Administration.aspx">Administration</a></div>
</asp:Content>
