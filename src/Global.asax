<%@ Application Inherits="obviLor.WebApiApplication" Language="C#" %>
