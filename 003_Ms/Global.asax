<%@ Application Language="C#" Inherits="Ms.Ralletor.Dd.Controller.Service.Global" %>
