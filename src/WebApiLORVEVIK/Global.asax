<%@ Application Inherits="WebApiLORVEVIK.WebApiApplication" Language="C#" %>
