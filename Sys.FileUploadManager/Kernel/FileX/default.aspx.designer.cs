namespace Sys.FileUploadManager.Kernel.FileX
{
    public partial class _default
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
