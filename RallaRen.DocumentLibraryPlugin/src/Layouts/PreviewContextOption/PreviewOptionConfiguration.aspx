<%@ Page Language="C#" Inherits="RallaRen.DocumentLibraryPlugin.Layouts.PreviewContextOption.PreviewOptionConfiguration, RallaRen.DocumentLibraryPlugin" %>
<html>
<body>
<form runat="server">
  <asp:Label ID="RequirementsvalidatorsErrors" runat="server" />
  <asp:RadioButtonList ID="DeployTypeRadioButtonList" runat="server">
    <asp:ListItem Value="EnableAll" Text="Enable on all sites" />
    <asp:ListItem Value="PerSite" Text="Per site, enabled by default" />
    <asp:ListItem Value="PerSiteDefaultDisabled" Text="Per site, disabled by default" />
    <asp:ListItem Value="DisableAll" Text="Disable on all sites" />
  </asp:RadioButtonList>
  <asp:Button ID="BtnOk" runat="server" Text="OK" OnClick="BtnOk_OnClick" />
  <asp:Button ID="BtnCancel" runat="server" Text="Cancel" OnClick="BtnCancel_OnClick" />
</form>
</body>
</html>
