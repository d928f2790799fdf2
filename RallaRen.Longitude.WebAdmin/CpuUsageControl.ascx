<%@ Control Language="C#" Inherits="WebAdmin.Controls.CpuUsageControl" %>
<asp:UpdatePanel ID="upCpuUsage" runat="server"><ContentTemplate>
<asp:Label ID="lblHeader" runat="server" />
<asp:Label ID="Label1" runat="server" />
<asp:CheckBox ID="chbOfflineMode" runat="server" />
<asp:CheckBox ID="chbOnlineMode" runat="server" />
<asp:CustomValidator ID="vSelected" runat="server" OnServerValidate="CheckBoxesOnServerValidate" />
<asp:RadioButtonList ID="rblCpuValues" runat="server"><asp:ListItem Text="Low" /><asp:ListItem Text="Medium" /><asp:ListItem Text="High" /></asp:RadioButtonList>
</ContentTemplate></asp:UpdatePanel>
