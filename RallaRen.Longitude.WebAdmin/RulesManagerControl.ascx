<%@ Control Language="C#" Inherits="WebAdmin.Controls.RulesManagerControl" %>
<asp:UpdatePanel ID="UpdatePanel1" runat="server"><ContentTemplate>
<asp:Label ID="lblMessage" runat="server" Visible="false" /><asp:Label ID="lblEmptyDatabaseErrorMessage" runat="server" Visible="false" Text="Select a preview database." />
<asp:Label ID="lblDuplicateMessage" runat="server" Visible="false" Text="The rule already exists." /><asp:Label ID="lblWarningMessage" runat="server" Visible="false" />
<asp:Label ID="lblErrorMessage" runat="server" Visible="false" Text="The rule is not valid." />
<asp:Repeater ID="rptRules" runat="server" OnItemCommand="rptRules_ItemCommand" OnItemDataBound="rptRules_ItemDataBound">
<HeaderTemplate><table></HeaderTemplate>
<ItemTemplate><tr>
<td><asp:HiddenField ID="hdnOrder" runat="server" Value='<%# Eval("Order") %>' />
<asp:Literal ID="litExpression" runat="server" Text='<%# Eval("Expression") %>' /><asp:TextBox ID="txtExpression" runat="server" Visible="false" /></td>
<td><asp:Literal ID="litComparsionType" runat="server" /><asp:DropDownList ID="ddlComparsionType" runat="server" Visible="false"><asp:ListItem Value="0" Text="Starts with" /><asp:ListItem Value="1" Text="Matches regular expression" /></asp:DropDownList></td>
<td><asp:Literal ID="litActionType" runat="server" /><asp:DropDownList ID="ddlActionType" runat="server" Visible="false"><asp:ListItem Value="0" Text="Pre-generate at index time" /><asp:ListItem Value="2" Text="Generate at viewing time" /><asp:ListItem Value="1" Text="Ignore document" /></asp:DropDownList></td>
<td><asp:Label ID="litPreviewDatabase" runat="server" /><asp:DropDownList ID="ddlPreviewDatabase" runat="server" Visible="false" AutoPostBack="true" OnSelectedIndexChanged="ddlPreviewDatabase_SelectedIndexChanged" /></td>
<td><asp:Literal ID="litMaxFileSize" runat="server" Text='<%# Eval("MaxFileSizeKb") %>' /><asp:TextBox ID="txtMaxFileSize" runat="server" Visible="false" /></td>
<td><asp:Literal ID="litMinModifiedDate" runat="server" Text='<%# Eval("MinModifiedDate") %>' /><asp:TextBox ID="txtMinModifiedDate" runat="server" Visible="false" /></td>
<td><asp:ImageButton ID="lnkUp" runat="server" CommandName="Up" CommandArgument='<%# Eval("Id") %>' ImageUrl="~/Images/arrow-up.png" />
<asp:ImageButton ID="lnkDown" runat="server" CommandName="Down" CommandArgument='<%# Eval("Id") %>' ImageUrl="~/Images/arrow-down.png" />
<asp:LinkButton ID="lnkEdit" runat="server" CommandName="EditThis" CommandArgument='<%# Eval("Id") %>' Text="Edit" />
<asp:LinkButton ID="lnkSave" runat="server" CommandName="Save" CommandArgument='<%# Eval("Id") %>' Text="Save" Visible="false" />
<asp:LinkButton ID="lnkCancel" runat="server" CommandName="CancelEdit" CommandArgument='<%# Eval("Id") %>' Text="Cancel" Visible="false" />
<asp:LinkButton ID="lnkDelete" runat="server" CommandName="Delete" CommandArgument='<%# Eval("Id") %>' Text="Delete" /></td>
</tr></ItemTemplate>
<FooterTemplate><tr>
<td><asp:TextBox ID="txtExpression" runat="server" /></td>
<td><asp:DropDownList ID="ddlComparsionType" runat="server"><asp:ListItem Value="0" Text="Starts with" /><asp:ListItem Value="1" Text="Matches regular expression" /></asp:DropDownList></td>
<td><asp:DropDownList ID="ddlActionType" runat="server"><asp:ListItem Value="0" Text="Pre-generate at index time" /><asp:ListItem Value="2" Text="Generate at viewing time" /><asp:ListItem Value="1" Text="Ignore document" /></asp:DropDownList></td>
<td><asp:DropDownList ID="ddlPreviewDatabase" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlPreviewDatabase_SelectedIndexChanged" DataSource='<%# PreviewDatabases %>' DataValueField="ID" DataTextField="Description" /></td>
<td><asp:TextBox ID="txtMaxFileSize" runat="server" /></td>
<td><asp:TextBox ID="txtMinModifiedDate" runat="server" /></td>
<td><asp:LinkButton ID="lnkAdd" runat="server" CommandName="Add" Text="Add" /></td>
</tr></table></FooterTemplate>
</asp:Repeater>
</ContentTemplate></asp:UpdatePanel>
