<%@ Page Language="C#" MasterPageFile="~/MasterPage.master" Inherits="ManageService" %>
<%@ Register TagPrefix="uc" TagName="CpuUsageControl" Src="~/CpuUsageControl.ascx" %>
<%@ Register TagPrefix="uc" TagName="ManageOCRFormats" Src="~/ManageOCRFormats.ascx" %>
<%@ Register TagPrefix="uc" TagName="RulesManagerControl" Src="~/RulesManagerControl.ascx" %>
<%@ Register TagPrefix="uc" TagName="ServiceManagerControl" Src="~/ServiceManagerControl.ascx" %>
<%@ Register TagPrefix="uc" TagName="UrlMappingControl" Src="~/UrlMappingControl.ascx" %>
<asp:Content ContentPlaceHolderID="MainPanePlaceHolder" runat="server">
<asp:ScriptManager ID="scriptManager" runat="server" />
<asp:UpdatePanel ID="UpdatePanel1" runat="server"><ContentTemplate>
<uc:ServiceManagerControl ID="serviceManagerControl" runat="server" />
<asp:Timer ID="Timer1" runat="server" Interval="10000" />
</ContentTemplate></asp:UpdatePanel>
<uc:CpuUsageControl ID="cpuUsageControl" runat="server" />
<uc:UrlMappingControl ID="ucUrlMapping" runat="server" />
<uc:ManageOCRFormats ID="ucOcrManager" runat="server" />
<uc:RulesManagerControl ID="rulesManager" runat="server" />
<asp:Button ID="cancelButton" runat="server" Text="Cancel" OnClick="CancelButtonClick" />
<asp:Button ID="okButton" runat="server" Text="OK" OnClick="OkButtonClick" />
</asp:Content>
