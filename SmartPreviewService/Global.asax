<%@ Application Inherits="SmartPreviewService.Global" %>
