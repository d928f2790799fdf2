<%@ Page Language="C#" Inherits="RallaRen.LongitudePreviewServices.LongitudeService.Layouts.LongitudeService.Fetchers, RallaRen.LongitudePreviewServices.LongitudeService" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<body>
<form runat="server">
    <SharePoint:FormDigest ID="FormDigest1" runat="server" />
    <h2>Fetchers</h2>
    <SharePoint:SPGridView ID="GridFetchers" runat="server">
        <Columns>
            <asp:TemplateField>
                <ItemTemplate>
                    <a href="AddNewFetcher.aspx?scheme=<%# HttpUtility.UrlEncode((string)Eval("Key")) %>">Edit</a>
                    <SharePoint:SPLinkButton runat="server" Text="Delete" CommandArgument='<%# Eval("Key") %>' OnClick="DeleteFetcherClick" />
                </ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </SharePoint:SPGridView>
    <p><SharePoint:SPLinkButton ID="SPLinkButton1" runat="server" Text="Add a fetcher" PostBackUrl="AddNewFetcher.aspx" /></p>
</form>
</body>
</html>
