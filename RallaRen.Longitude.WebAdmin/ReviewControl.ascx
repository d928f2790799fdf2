<%@ Control Language="C#" Inherits="WebAdmin.Controls.ReviewControl" %>
<asp:ScriptManager ID="scriptMamager" runat="server" />
<asp:UpdatePanel ID="updPanel" runat="server"><ContentTemplate>
<asp:Repeater ID="rpItems" runat="server" OnItemDataBound="rpItems_ItemDataBound">
<ItemTemplate><div><%# Eval("Key") %></div>
<asp:GridView ID="gvReviews" runat="server" AutoGenerateColumns="false"><Columns>
<asp:TemplateField><ItemTemplate><asp:CheckBox ID="chDelete" runat="server" />
<asp:HiddenField ID="documentID" runat="server" Value='<%# Eval("DocumentID") %>' /><asp:HiddenField ID="userID" runat="server" Value='<%# Eval("UserID") %>' /></ItemTemplate></asp:TemplateField>
<asp:BoundField DataField="ReviewText" HeaderText="Review" />
</Columns></asp:GridView>
</ItemTemplate>
</asp:Repeater>
<asp:Panel ID="pnlPager" runat="server" />
<asp:Button ID="btnDelete" runat="server" Text="Delete" OnClick="btnDelete_Click" />
</ContentTemplate></asp:UpdatePanel>
