<%@ Page Language="C#" AutoEventWireup="true" Inherits="SmartPreviewAppWeb.Pages.Configure" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Smart Previews configuration</title>
    <script type="text/javascript">
        function RedirectToURL(url) { window.location.href = url; }
    </script>
</head>
<body>
    <form id="Form1" runat="server">
        <asp:Panel ID="PContent" runat="server">
            <div class="row">
                <asp:Label ID="LServiceAddress" runat="server" Text="Service Address" />
                <asp:TextBox ID="TServiceAddress" runat="server" />
            </div>
            <div class="row">
                <asp:Label ID="LSourceName" runat="server" Text="Source Name" />
                <asp:TextBox ID="TSourceName" runat="server" />
            </div>
            <div class="row">
                <asp:Label ID="LServiceLevel" runat="server" Text="Source Level" />
                <asp:DropDownList ID="DDLevel" runat="server">
                    <asp:ListItem Text="SPSiteSubscription" />
                    <asp:ListItem Text="Ssa" />
                    <asp:ListItem Text="SPSite" />
                    <asp:ListItem Text="SPWeb" />
                </asp:DropDownList>
            </div>
            <div class="row">
                <asp:Label ID="LPublicIPs" runat="server" Text="On-premises IP ranges (CIDR, separated by ;)" />
                <asp:TextBox ID="TIPRanges" runat="server" />
            </div>
            <asp:ValidationSummary ID="VS1" runat="server" />
            <div class="row">
                <asp:Label ID="LCertificate" runat="server" Text="Certificate (.cer)" />
                <asp:FileUpload ID="FUCertificate" runat="server" />
                <asp:RegularExpressionValidator ID="RegularExpressionValidator1" runat="server" ControlToValidate="FUCertificate"
                    ValidationExpression="^.+\.(cer|CER)$" ErrorMessage="The certificate must be a .cer file." Display="None" />
                <asp:Label ID="ExistingCertificate" runat="server" />
            </div>
            <div class="row">
                <asp:Label ID="LRedisConnectionString" runat="server" Text="Redis Cache Connection String" />
                <asp:TextBox ID="TRedisConnectionString" runat="server" TextMode="Password" />
            </div>
            <asp:Button ID="BSaveSettings" runat="server" Text="Save" OnClick="BSaveSettings_Click" />
            <asp:Label ID="OperationStatus" runat="server" />
        </asp:Panel>
        <asp:Panel ID="PError" runat="server" Visible="false">
            <asp:Label ID="LError" runat="server" Text="Only an administrator can configure Smart Previews." />
        </asp:Panel>
    </form>
</body>
</html>
