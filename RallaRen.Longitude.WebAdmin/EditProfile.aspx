<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="WebAdmin.EditProfile" %>
<asp:Content ContentPlaceHolderID="MainPanePlaceHolder" runat="server">
<asp:Literal ID="lblMigrationError" runat="server" />
<asp:RadioButtonList ID="rblServiceType" runat="server" AutoPostBack="true" OnSelectedIndexChanged="rblServiceType_SelectedIndexChanged">
<asp:ListItem Value="1" Text="SharePoint search service application" /><asp:ListItem Value="2" Text="FAST Search" /></asp:RadioButtonList>
<asp:RequiredFieldValidator ID="reqValidatorServiceType" runat="server" ControlToValidate="rblServiceType" />
<asp:Panel ID="Panel1" runat="server">
<div id="sqlServerNameSection" runat="server"><asp:TextBox ID="sqlServerNameTextBox" runat="server" /></div>
<div id="ssaAdminDbNameSection" runat="server"><asp:TextBox ID="ssaAdminDbNameTextBox" runat="server" /></div>
<div id="m_LinkedServerAliasSection" runat="server"><asp:TextBox ID="m_LinkedServerAliasTextBox" runat="server" /></div>
</asp:Panel>
<asp:TextBox ID="indexingPathTextBox" runat="server" />
<asp:Label ID="sspSettingsErrorLabel" runat="server" />
<asp:TextBox ID="securityGroupTextBox" runat="server" />
<asp:Label ID="securytyGroupErrorLabel" runat="server" />
<asp:DropDownList ID="_logLevelDropdown" runat="server"><asp:ListItem>DEBUG</asp:ListItem><asp:ListItem>INFO</asp:ListItem><asp:ListItem>WARN</asp:ListItem><asp:ListItem>ERROR</asp:ListItem></asp:DropDownList>
<asp:Label ID="sspSettingsSuccessLabel" runat="server" />
<asp:Label ID="generalErrorLabel" runat="server" />
<asp:Button ID="cancelButton" runat="server" Text="Cancel" OnClick="cancelButton_Click" CausesValidation="false" />
<asp:Button ID="okButton" runat="server" Text="OK" OnClick="okButton_Click" />
</asp:Content>
