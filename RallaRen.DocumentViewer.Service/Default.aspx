<%@ Page Language="C#" AutoEventWireup="true" Inherits="RallaRen.DocumentViewer.Service.Default" %>
<html>
<body>
  <form id="form1" runat="server">
    <asp:FileUpload ID="FileUpload1" runat="server" />
    <asp:TextBox ID="FolderName" runat="server" />
    <asp:Button ID="SubmitButton" runat="server" Text="Upload" OnClick="SubmitButton_Click" />
    <asp:Label ID="ErrorLabel1" runat="server" />
  </form>
</body>
</html>
