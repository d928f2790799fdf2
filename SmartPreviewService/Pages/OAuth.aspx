<%@ Page Language="C#" AutoEventWireup="true" Inherits="RallaRen.Longitude.Federator.SearchWebApp.OAuth" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Fetcher authorization</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Panel ID="errorPanel" runat="server" style="display: none">
            <asp:Label ID="errorLabel" runat="server" />
        </asp:Panel>
        <asp:Panel ID="authInfoPanel" runat="server" style="display: none">
            <p>Copy the tokens into the fetcher's settings.</p>
            <asp:Label ID="fetcherNameLabel" runat="server" />
            <asp:Label ID="userNameLabel" runat="server" />
            <p>Access Token</p>
            <asp:TextBox ID="accessTokenTextBox" runat="server" />
            <p>Refresh Token</p>
            <asp:TextBox ID="refreshTokenTextBox" runat="server" />
        </asp:Panel>
    </form>
</body>
</html>
