<%@ Page Language="C#" AutoEventWireup="true" Inherits="SmartPreviewService.Pages.EditPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Fetcher</title>
</head>
<body>
    <form id="EditForm" runat="server">
        <h2 id="headerTitle" runat="server"></h2>
        <asp:Label ID="OperationStatus" runat="server" />
        <div class="row">Name <asp:TextBox ID="nameTextBox" runat="server" /></div>
        <div id="addingFecther" runat="server">
            <div class="row">Full Assembly Name <asp:TextBox ID="assemblyTextBox" runat="server" /></div>
            <div class="row">Full Class Name <asp:TextBox ID="classNameTextBox" runat="server" /></div>
        </div>
        <div class="row">URL Prefix <asp:TextBox ID="urlPrefixTextBox" runat="server" /></div>
        <input type="submit" id="loadFetcherUI" value="Load Fetcher Settings" runat="server" onserverclick="loadFetcherUI_OnServerClick" />
        <div id="CommonFetcherUI" runat="server">
            <div class="row">Authentication
                <asp:DropDownList ID="authMode" runat="server">
                    <asp:ListItem Value="userAuth" Text="User and password" />
                    <asp:ListItem Value="certificateAuth" Text="Certificate" />
                </asp:DropDownList>
            </div>
            <div class="row"><asp:Label ID="userLabel" runat="server" Text="User: " /><asp:TextBox ID="userTextBox" runat="server" /></div>
            <div class="row"><asp:Label ID="passwordLabel" runat="server" Text="Password: " /><asp:TextBox ID="passTextBox" runat="server" TextMode="Password" /></div>
            <div class="row">Settings <asp:TextBox ID="settingsTextBox" runat="server" /></div>
            <asp:Label ID="msgEdit" runat="server" />
        </div>
        <div id="CustomFetcherUI" runat="server"></div>
        <input type="submit" id="save" value="Save" runat="server" onserverclick="saveButton_OnServerClick" />
        <input type="submit" id="cancel" value="Cancel" runat="server" onserverclick="cancelButton_OnServerClick" />
    </form>
</body>
</html>
