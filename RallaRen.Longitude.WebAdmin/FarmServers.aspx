<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="FarmServers" %>
<asp:Content ContentPlaceHolderID="MainPanePlaceHolder" runat="server">
<asp:Label ID="ErrorLabel" runat="server" />
<asp:GridView ID="serversGrid" runat="server" />
<asp:Button ID="returnButton" runat="server" Text="Return" OnClick="returnButton_Click" />
</asp:Content>
