<%@ WebService Language="C#" Class="ImportServerControlWebService" %>
