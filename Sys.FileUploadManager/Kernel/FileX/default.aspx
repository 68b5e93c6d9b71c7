<%@ Page Language="C#" Inherits="Sys.FileUploadManager.Kernel.FileX._default" %>
<html><body><form id="form1" runat="server"></form></body></html>
