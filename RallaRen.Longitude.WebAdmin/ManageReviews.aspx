<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="WebAdmin.ManageReviews" %>
<%@ Register TagPrefix="uc" TagName="ReviewControl" Src="~/ReviewControl.ascx" %>
<asp:Content ContentPlaceHolderID="MainPanePlaceHolder" runat="server">
<asp:Label ID="lblErrorMessage" runat="server" />
<asp:Literal ID="litUrl" runat="server" />
<asp:TextBox ID="tbDocumentUrl" runat="server" />
<asp:Literal ID="litText" runat="server" />
<asp:TextBox ID="tbQuery" runat="server" />
<asp:Button ID="btnSearch" runat="server" Text="Search" OnClick="btnSearch_Click" />
<asp:Button ID="btnCancel" runat="server" Text="Cancel" />
<uc:ReviewControl ID="ctrlReviews" runat="server" OnButtonDeleteClick="DeleteButton_Click" OnPagerLinkClick="pagerLink_Click" />
</asp:Content>
