<%@ Control Language="C#" Inherits="WebAdmin.Controls.UrlMappingControl" %>
<asp:UpdatePanel ID="updMain" runat="server"><ContentTemplate>
<asp:Label ID="lblMessage" runat="server" Visible="false" /><asp:Label ID="lblDuplicateMessage" runat="server" Visible="false" Text="The mapping already exists." />
<asp:Label ID="lblWarningMessage" runat="server" Visible="false" />
<asp:Repeater ID="rptMappings" runat="server" OnItemCommand="rptMappings_ItemCommand" OnItemDataBound="rptMappings_ItemDataBound">
<HeaderTemplate><table></HeaderTemplate>
<ItemTemplate><tr>
<td><asp:Literal ID="litSearch" runat="server" Text='<%# Eval("SearchUrl") %>' /><asp:TextBox ID="txtSearch" runat="server" Visible="false" /></td>
<td><asp:Literal ID="litIndex" runat="server" Text='<%# Eval("IndexUrl") %>' /><asp:TextBox ID="txtIndex" runat="server" Visible="false" /></td>
<td><asp:ImageButton ID="lnkUp" runat="server" CommandName="Up" CommandArgument='<%# Eval("ID") %>' ImageUrl="~/Images/arrow-up.png" />
<asp:ImageButton ID="lnkDown" runat="server" CommandName="Down" CommandArgument='<%# Eval("ID") %>' ImageUrl="~/Images/arrow-down.png" />
<asp:LinkButton ID="lnkEdit" runat="server" CommandName="EditThis" CommandArgument='<%# Eval("ID") %>' Text="Edit" />
<asp:LinkButton ID="lnkSave" runat="server" CommandName="Save" CommandArgument='<%# Eval("ID") %>' Text="Save" Visible="false" />
<asp:LinkButton ID="lnkCancel" runat="server" CommandName="CancelEdit" CommandArgument='<%# Eval("ID") %>' Text="Cancel" Visible="false" />
<asp:LinkButton ID="lnkDelete" runat="server" CommandName="Delete" CommandArgument='<%# Eval("ID") %>' Text="Delete" /></td>
</tr></ItemTemplate>
<FooterTemplate><tr>
<td><asp:TextBox ID="txtSearch" runat="server" /></td><td><asp:TextBox ID="txtIndex" runat="server" /></td>
<td><asp:LinkButton ID="lnkAdd" runat="server" CommandName="Add" Text="Add" /></td>
</tr></table></FooterTemplate>
</asp:Repeater>
</ContentTemplate></asp:UpdatePanel>
