<%@ Page Language="C#" Inherits="TermManager.Layouts.TermManager.UploadOntologyErrorHandler" MasterPageFile="~/_layouts/15/application.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Upload refused</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  The file was not uploaded: <asp:Label ID="ErrorText" runat="server" />
</asp:Content>
