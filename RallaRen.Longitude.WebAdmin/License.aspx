<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="RallaRen.SmartPreviews.WebAdmin.License" %>
<asp:Content ContentPlaceHolderID="MainPanePlaceHolder" runat="server">
<asp:FileUpload ID="FileUploadLicense" runat="server" />
<asp:Button ID="UpdateButton" runat="server" Text="Update" OnClick="UpdateButton_Click" />
<asp:Button ID="RemoveButton" runat="server" Text="Remove" OnClick="RemoveButton_Click" />
</asp:Content>
