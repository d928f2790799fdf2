<%@ Page Language="C#" Inherits="WebAdmin._Default" %>
<html><head runat="server"><title></title></head><body><form id="form1" runat="server">

</form></body></html>
