<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="RallaRen.Longitude.WebAdmin.AccessDenied" %>
<asp:Content ContentPlaceHolderID="MainPanePlaceHolder" runat="server">

</asp:Content>
