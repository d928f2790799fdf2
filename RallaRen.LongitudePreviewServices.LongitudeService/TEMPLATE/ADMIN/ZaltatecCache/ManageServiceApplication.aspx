<%@ Page Language="C#" Inherits="RallaRen.LongitudePreviewServices.LongitudeService.ADMIN.AdaptivPreview.ManageServiceApplication, RallaRen.LongitudePreviewServices.LongitudeService" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<body>
<form runat="server">
    <h2>Manage Smart Previews Service Application</h2>
    <asp:ValidationSummary ID="ValidationSummary" runat="server" />
    <p>Name: <SharePoint:InputFormTextBox ID="ServiceApplicationNameTextBox" runat="server" />
        <SharePoint:InputFormRequiredFieldValidator ID="ServiceApplicationNameValidator" runat="server" ControlToValidate="ServiceApplicationNameTextBox"
            ErrorMessage="Enter the service application's name." /></p>
    <p>Preview generation service: <SharePoint:InputFormTextBox ID="PreviewGenerationUrlTextBox" runat="server" />
        <SharePoint:InputFormCustomValidator ID="PreviewGeneratorValidator" runat="server" OnServerValidate="ValidatePGSUrl"
            ErrorMessage="The preview generation service does not answer at this address." /></p>
    <p>Configuration database server: <SharePoint:InputFormTextBox ID="DatabaseServerTextBox" runat="server" />
        <SharePoint:SPLinkButton ID="idAdvancedLink" runat="server" Text="Show Advanced" /></p>
    <p>Configuration database name: <SharePoint:InputFormTextBox ID="DatabaseNameTextBox" runat="server" />
        <SharePoint:InputFormCustomValidator ID="DatabaseNameCustomValidator" runat="server" OnServerValidate="ValidateDatabaseInfo" /></p>
    <SharePoint:InputFormSection ID="advancedDatabase" runat="server">
        <p>Configuration database connection string: <SharePoint:InputFormTextBox ID="DatabaseConnectionStringTextBox" runat="server" />
            <SharePoint:InputFormCustomValidator ID="DatabaseCStringAdvancedCustomValidator" runat="server" OnServerValidate="ValidateDatabaseInfo" /></p>
    </SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="FetchersConf" runat="server">
        <p><SharePoint:SPLinkButton ID="lnkFetchers" runat="server" Text="Fetchers" PostBackUrl="~/_layouts/LongitudeService/Fetchers.aspx" /></p>
    </SharePoint:InputFormSection>
    <asp:Button ID="OkButton" runat="server" Text="OK" OnClick="OnOkButtonClick" />
</form>
</body>
</html>
