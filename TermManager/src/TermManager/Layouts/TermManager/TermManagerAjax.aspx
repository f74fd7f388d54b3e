<%@ Page Language="C#" Inherits="TermManager.Layouts.TermManager.TermManagerAjax" %>
