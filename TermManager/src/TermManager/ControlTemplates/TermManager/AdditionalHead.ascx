<%@ Control Language="C#" Inherits="TermManager.ControlTemplates.TermManager.AdditionalHead" %>
