<%@ Page Language="C#" Inherits="RallaRen.DocumentLibraryPlugin.Layouts.PreviewContextOption.PreviewOptionConfigurationWeb, RallaRen.DocumentLibraryPlugin" %>
<html>
<body>
<form runat="server">
  <asp:Label ID="RequirementsvalidatorsErrors" runat="server" />
  <asp:RadioButtonList ID="ActivateFeatureRadioButtonList" runat="server">
    <asp:ListItem Value="True" Text="Enabled" />
    <asp:ListItem Value="False" Text="Disabled" />
  </asp:RadioButtonList>
  <asp:Button ID="BtnOk" runat="server" Text="OK" OnClick="BtnOk_OnClick" />
  <asp:Button ID="BtnCancel" runat="server" Text="Cancel" OnClick="BtnCancel_OnClick" />
</form>
</body>
</html>
