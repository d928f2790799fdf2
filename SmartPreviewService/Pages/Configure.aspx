<%@ Page Language="C#" AutoEventWireup="true" Inherits="SmartPreviewService.Pages.Configure" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Smart Previews Hybrid Service configuration</title>
</head>
<body>
    <form id="Form1" runat="server">
        <asp:Label ID="OperationStatus" runat="server" />
        <asp:Label ID="msg" runat="server" />
        <div class="row">
            <asp:Label ID="LCertificate" runat="server" Text="Certificate" CssClass="label-wrapper" />
            <input type="text" id="FUCertificate" runat="server" />
            <asp:Button ID="generateCertButton" runat="server" Text="Generate" OnClick="Generate_OnClick" />
            <asp:Label ID="ExistingCertificate" runat="server" />
            <asp:LinkButton ID="downloadCertButton" runat="server" Text="Download" OnClick="Download_OnClick" />
        </div>
        <div class="row">
            <asp:Label ID="LDataBaseConnectionString" runat="server" Text="Database Connection String" CssClass="label-wrapper" />
            <input type="text" id="DataBaseConnectionString" runat="server" />
        </div>
        <div class="row">
            <asp:Label ID="LPreviewGenerationServiceAddress" runat="server" Text="Preview Generation Service Address" CssClass="label-wrapper" />
            <input type="text" id="PreviewGenerationServiceAddress" runat="server" />
        </div>
        <asp:GridView ID="GridViewOfFetchers" runat="server" AutoGenerateColumns="false" OnRowDeleting="DeleteFetcherByUrlPrefix">
            <Columns>
                <asp:HyperLinkField Text="Edit" DataNavigateUrlFields="urlPrefix" DataNavigateUrlFormatString="EditPage.aspx?urlPrefix={0}" />
                <asp:BoundField DataField="name" HeaderText="Name" />
                <asp:BoundField DataField="className" HeaderText="Class" />
                <asp:BoundField DataField="urlPrefix" HeaderText="URL Prefix" />
                <asp:CommandField ShowDeleteButton="true" />
            </Columns>
        </asp:GridView>
        <input type="submit" value="Add New Fetcher" runat="server" onserverclick="addNewFetcher_OnServerClick" />
        <asp:Button ID="loadCertificate" runat="server" Text="Save" OnClick="save_OnClick" />
    </form>
</body>
</html>
