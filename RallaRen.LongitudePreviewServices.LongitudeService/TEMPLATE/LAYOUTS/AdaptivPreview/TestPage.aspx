<%@ Page Language="C#" Inherits="RallaRen.LongitudePreviewServices.LongitudeService.Layouts.AdaptivPreview.TestPage, RallaRen.LongitudePreviewServices.LongitudeService" %>
<html>
<body>
    <asp:Label ID="OutputLabel" runat="server" />
</body>
</html>
