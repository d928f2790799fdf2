<%@ Page Language="C#" Inherits="RallaRen.Longitude.ZaltatecRank.Links" %>
