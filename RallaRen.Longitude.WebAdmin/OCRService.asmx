<%@ WebService Language="C#" Class="WebAdmin.Services.OCRService" %>
