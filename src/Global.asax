<%@ Application Codebehind="Global.asax.cs" Inherits="MessageSendApiServices.WebApiApplication" Language="C#" %>
