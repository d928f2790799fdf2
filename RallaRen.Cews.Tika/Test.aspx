<%@ Page Language="C#" Inherits="RallaRen.Cews.Tika.Test" %>
<html>
<body>
  <form id="form" runat="server">
    <asp:FileUpload ID="fileUpload" runat="server" />
    <asp:Button ID="btnUpload" runat="server" Text="Upload" OnClick="btnUpload_Click" />
    <asp:Label ID="lblError" runat="server" ForeColor="Red" Visible="false" />
    <br />
    <asp:Literal ID="litResult" runat="server" />
  </form>
</body>
</html>
