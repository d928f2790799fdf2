<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="LeaveFarm" %>
<asp:Content ContentPlaceHolderID="MainPanePlaceHolder" runat="server">
<asp:Button ID="cancelButton" runat="server" Text="Cancel" OnClick="cancelButton_Click" />
<asp:Button ID="continueButton" runat="server" Text="Continue" OnClick="continueButton_Click" />
</asp:Content>
