<%@ WebHandler Language="C#" Class="Sys.FileUploadManager.Kernel.managex" %>
