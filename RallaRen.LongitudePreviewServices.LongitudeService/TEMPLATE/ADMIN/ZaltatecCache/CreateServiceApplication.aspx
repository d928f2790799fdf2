<%@ Page Language="C#" Inherits="RallaRen.LongitudePreviewServices.LongitudeService.ADMIN.AdaptivPreview.CreateServiceApplication, RallaRen.LongitudePreviewServices.LongitudeService" MasterPageFile="~/_layouts/dialog.master" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderDialogBodySection" runat="server">
    <h2><%: ServiceApplicationPopupTitle %></h2>
    <asp:ValidationSummary ID="ValidationSummary" runat="server" />
    <p>Name: <SharePoint:InputFormTextBox ID="ServiceApplicationNameTextBox" runat="server" />
        <SharePoint:InputFormCustomValidator ID="newSSANameValidator" runat="server" OnServerValidate="ValidateNewSSAName" /></p>
    <p>New application pool: <SharePoint:IisWebServiceApplicationPoolSection ID="ApplicationPoolSection" runat="server" />
        <asp:CustomValidator ID="ApplicationPoolValidator" runat="server" OnServerValidate="OnApplicationPoolValidate" /></p>
    <p>Preview generation service: <SharePoint:InputFormTextBox ID="PreviewGenerationUrlTextBox" runat="server" />
        <SharePoint:InputFormCustomValidator ID="PreviewGeneratorValidator" runat="server" OnServerValidate="ValidatePGSUrl"
            ErrorMessage="The preview generation service does not answer at this address." /></p>
    <p>Configuration database server: <SharePoint:InputFormTextBox ID="DatabaseServerTextBox" runat="server" />
        <SharePoint:SPLinkButton ID="idAdvancedLink" runat="server" Text="Show Advanced" /></p>
    <p>Configuration database name: <SharePoint:InputFormTextBox ID="DatabaseNameTextBox" runat="server" />
        <SharePoint:InputFormCustomValidator ID="DatabaseNameCustomValidator" runat="server" OnServerValidate="ValidateDatabaseDetails" /></p>
    <SharePoint:InputFormSection ID="advancedDatabase" runat="server">
        <p>Configuration database connection string: <SharePoint:InputFormTextBox ID="DatabaseConnectionStringTextBox" runat="server" />
            <SharePoint:InputFormCustomValidator ID="DatabaseCStringAdvancedCustomValidator" runat="server" OnServerValidate="ValidateDatabaseDetails" /></p>
    </SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="FetchersConf" runat="server">
        <p><SharePoint:SPLinkButton ID="lnkFetchers" runat="server" Text="Fetchers" PostBackUrl="~/_layouts/LongitudeService/Fetchers.aspx" /></p>
    </SharePoint:InputFormSection>
</asp:Content>
