<%@ Page Language="C#" Inherits="RallaRen.LongitudePreviewServices.LongitudeService.Layouts.LongitudeService.AddNewFetcher, RallaRen.LongitudePreviewServices.LongitudeService" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<body>
<form runat="server">
    <SharePoint:CssRegistration ID="CssRegistration1" runat="server" />
    <SharePoint:FormDigest ID="FormDigest1" runat="server" />
    <h2>Fetcher</h2>
    <p><asp:Literal ID="LitError" runat="server" Visible="false" /></p>
    <p>Class: <SharePoint:InputFormTextBox ID="TxtClass" runat="server" />
        <SharePoint:InputFormRequiredFieldValidator ID="ClassNameValidator" runat="server" ControlToValidate="TxtClass" ErrorMessage="Enter the fetcher's class." /></p>
    <p>Assembly: <SharePoint:InputFormTextBox ID="TxtAssembly" runat="server" />
        <SharePoint:InputFormRequiredFieldValidator ID="AssemblyValidator" runat="server" ControlToValidate="TxtAssembly" ErrorMessage="Enter the fetcher's assembly." />
        <SharePoint:InputFormCustomValidator ID="ValidatorAssembly" runat="server" OnServerValidate="AssemblyValidate" />
        <asp:Literal ID="LitOk" runat="server" Visible="false" Text="The assembly holds the fetcher." />
        <asp:Button runat="server" Text="Check" OnClick="CheckAssemblyOnClick" /></p>
    <p>URL template: <SharePoint:InputFormTextBox ID="TxtScheme" runat="server" />
        <SharePoint:InputFormRequiredFieldValidator ID="SchemeValidator" runat="server" ControlToValidate="TxtScheme" ErrorMessage="Enter the URL template." />
        <SharePoint:InputFormCustomValidator runat="server" ControlToValidate="TxtScheme" OnServerValidate="UrlTemplateOnServerValidate"
            ErrorMessage="A URL template starts with a scheme and ends with one *, as file://*." /></p>
    <p>User: <SharePoint:InputFormTextBox ID="TxtUser" runat="server" />
        <SharePoint:InputFormCustomValidator runat="server" ControlToValidate="TxtUser" OnServerValidate="UserOnServerValidate"
            ErrorMessage="Enter the user as DOMAIN\user or user@domain." /></p>
    <p>Password: <SharePoint:PasswordTextBox ID="TxtPassword" runat="server" /></p>
    <p>Parameters (name: value;): <SharePoint:InputFormTextBox ID="TxtParam" runat="server" />
        <SharePoint:InputFormCustomValidator ID="ValidatorParameters" runat="server" ControlToValidate="TxtParam" OnServerValidate="ValidatorParametersOnServerValidate" /></p>
    <asp:Button ID="BtnAdd" runat="server" Text="Save" OnClick="BtnAddOnClick" />
</form>
</body>
</html>
