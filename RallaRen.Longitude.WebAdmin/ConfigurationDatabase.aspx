<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="ConfigurationDatabase" %>
<%@ Register TagPrefix="uc" TagName="ErrorControl" Src="~/ErrorControl.ascx" %>
<asp:Content ContentPlaceHolderID="MainPanePlaceHolder" runat="server">
<asp:ScriptManager ID="scriptManager" runat="server" />
<asp:HiddenField ID="AdvanceFieldId" runat="server" />
<input type="hidden" id="isAdvancedSettings" runat="server" />
<uc:ErrorControl ID="ctlError" runat="server" />
<asp:DropDownList ID="StorageTypeListId" runat="server" AutoPostBack="true" OnSelectedIndexChanged="StorageTypeListId_SelectedIndexChanged">
<asp:ListItem Text="SQL Server" /><asp:ListItem Text="Azure" /><asp:ListItem Text="Amazon" /></asp:DropDownList>
<asp:Panel ID="settingsId" runat="server">
<asp:TextBox ID="txtServerNameId" runat="server" />
<asp:CustomValidator ID="validatorTxtServerNameId" runat="server" ControlToValidate="txtServerNameId" ValidateEmptyText="true" OnServerValidate="validatorTxtServerNameId_ServerValidate" />
<asp:TextBox ID="txtConfigurationDBId" runat="server" />
<asp:CustomValidator ID="validatorTxtConfigurationDBId" runat="server" ControlToValidate="txtConfigurationDBId" ValidateEmptyText="true" OnServerValidate="validatorTxtConfigurationDBId_ServerValidate" />
<asp:TextBox ID="txtCachePreviewDBId" runat="server" />
<asp:CustomValidator ID="validatorCachePreviewDBId" runat="server" ControlToValidate="txtCachePreviewDBId" ValidateEmptyText="true" OnServerValidate="validatorCachePreviewDBId_ServerValidate" />
<asp:TextBox ID="txtUserProfileDBId" runat="server" />
<asp:CustomValidator ID="validatorTxtUserProfileDBId" runat="server" ControlToValidate="txtUserProfileDBId" ValidateEmptyText="true" OnServerValidate="validatorTxtUserProfileDBId_ServerValidate" />
</asp:Panel>
<asp:Panel ID="advancedSettingsId" runat="server">
<asp:TextBox ID="txtConnConfigurationDBId" runat="server" />
<asp:CustomValidator ID="validatorTxtConnConfigurationDBId" runat="server" ControlToValidate="txtConnConfigurationDBId" ValidateEmptyText="true" OnServerValidate="validatorTxtConnConfigurationDBId_ServerValidate" />
<asp:TextBox ID="txtConnCachePreviewDBId" runat="server" />
<asp:CustomValidator ID="validatorTxtConnCachePreviewDBId" runat="server" ControlToValidate="txtConnCachePreviewDBId" ValidateEmptyText="true" OnServerValidate="validatorTxtConnCachePreviewDB_ServerValidate" />
<asp:TextBox ID="txtConnUserProfileDBId" runat="server" />
<asp:CustomValidator ID="validatorTxtConnUserProfileDBId" runat="server" ControlToValidate="txtConnUserProfileDBId" ValidateEmptyText="true" OnServerValidate="validatorTxtConnUserProfileDBId_ServerValidate" />
</asp:Panel>
<asp:Panel ID="azureSettingsId" runat="server">
<asp:TextBox ID="azureConfigurationDbConnectionStringId" runat="server" />
<asp:CustomValidator ID="validatorAzureConfigurationDbConnectionStringId" runat="server" ControlToValidate="azureConfigurationDbConnectionStringId" ValidateEmptyText="true" OnServerValidate="validatorAzureConfigurationDbConnectionStringId_ServerValidate" />
<asp:TextBox ID="azureStorageAccountConnectionStringId" runat="server" />
<asp:CustomValidator ID="validatorAzureStorageAccountConnectionStringId" runat="server" ControlToValidate="azureStorageAccountConnectionStringId" ValidateEmptyText="true" OnServerValidate="validatorAzureStorageAccountConnectionStringId_ServerValidate" />
<asp:TextBox ID="azureUserProfilesDbConnectionStringId" runat="server" />
<asp:CustomValidator ID="validatorAzureUserProfilesDbConnectionStringId" runat="server" ControlToValidate="azureUserProfilesDbConnectionStringId" ValidateEmptyText="true" OnServerValidate="validatorAzureUserProfilesDbConnectionStringId_ServerValidate" />
</asp:Panel>
<asp:Panel ID="amazonSettingsId" runat="server">
<asp:TextBox ID="amazonRdsConfigurationDbConnectionStringId" runat="server" />
<asp:CustomValidator ID="validatorAmazonRdsConfigurationDbConnectionStringId" runat="server" ControlToValidate="amazonRdsConfigurationDbConnectionStringId" ValidateEmptyText="true" OnServerValidate="validatorAmazonRdsConfigurationDbConnectionStringId_ServerValidate" />
<asp:TextBox ID="amazonRdsUserProfilesDbConnectionStringId" runat="server" />
<asp:CustomValidator ID="validatorAmazonRdsUserProfilesDbConnectionStringId" runat="server" ControlToValidate="amazonRdsUserProfilesDbConnectionStringId" ValidateEmptyText="true" OnServerValidate="validatorAmazonRdsUserProfilesDbConnectionStringId_ServerValidate" />
<asp:TextBox ID="amazonStorageConnectionStringId" runat="server" />
<asp:CustomValidator ID="validatorAmazonStorageConnectionStringId" runat="server" ControlToValidate="amazonStorageConnectionStringId" ValidateEmptyText="true" OnServerValidate="validatorAmazonStorageConnectionStringId_ServerValidate" />
</asp:Panel>
<asp:LinkButton ID="btnAdvancedSettings" runat="server" Text="Advanced settings" OnClick="btnAdvancedSettings_Click" CausesValidation="false" />
<asp:Button ID="returnButton" runat="server" Text="Return" OnClick="OnReturn_Click" CausesValidation="false" />
<asp:Button ID="createDatabases" runat="server" Text="Create" OnClick="CreateDatabases_Click" />
</asp:Content>
