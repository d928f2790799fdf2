<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="ConnectionRestored" %>
<asp:Content ContentPlaceHolderID="MainPanePlaceHolder" runat="server">
<a href="Administration.aspx">Administration</a>
</asp:Content>
