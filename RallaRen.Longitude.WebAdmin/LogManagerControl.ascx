<%@ Control Language="C#" Inherits="WebAdmin.LogManagerControl" %>
<asp:UpdatePanel ID="MainUpdatePanel" runat="server"><ContentTemplate>
<asp:ListBox ID="logDatesListBox" runat="server" AutoPostBack="true" />
<asp:Label ID="importedDocsCountLabel" runat="server" />
<asp:Label ID="failedDocsCountLabel" runat="server" />
<asp:Label ID="conversionDurationLabel" runat="server" />
<asp:Label ID="errorDisplayLabel" runat="server" />
<asp:UpdatePanel ID="LogLinkUpdatePanel" runat="server"><ContentTemplate>
<a id="viewLogLink" runat="server" href="#" visible="false">viewLogLink</a>
</ContentTemplate></asp:UpdatePanel>
</ContentTemplate></asp:UpdatePanel>
<asp:UpdateProgress ID="viewUpdateProgress" runat="server"><ProgressTemplate>Please wait...</ProgressTemplate></asp:UpdateProgress>
