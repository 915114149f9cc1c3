<%@ Application Codebehind="Global.asax.cs" Inherits="CydeDex.WebAPI.Global" Language="C#" %>
