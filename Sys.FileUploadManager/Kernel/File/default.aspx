<%@ Page Language="C#" Inherits="Sys.FileUploadManager.Kernel.File._default" %>
<html><body><form id="form1" runat="server"></form></body></html>
