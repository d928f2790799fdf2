<%@ Control Language="C#" Inherits="WebAdmin.Controls.ErrorControl" %>
<asp:Panel ID="pnlError" runat="server" Visible="false"><asp:Label ID="lblErrorMessage" runat="server" /> <asp:HyperLink ID="hlkViewErrorLog" runat="server" Text="View log" /></asp:Panel>
