/*
 * Returns the client script for one upload control. It reads template.js from the Kernel script
 * folder, replaces each ##NAME## placeholder with a value from the query string or its default,
 * and writes the result as JavaScript. Without an id the response ends empty.
 */
using System;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using TM.Controller;

namespace Sys.FileUploadManager.Kernel.Script
{
    public partial class _default : System.Web.UI.Page
    {
        private const string TemplateFile = "template.js";
        protected void Page_PreInit(object sender, EventArgs e)
        {
            Response.ContentType = "text/javascript";
            
            //Swf 上傳控制項的 ID BEGIN ....
            if (Request["id"] == null)
            {
                // Stops here when no id is given, so the template is never read without a control
                // ID.
                Response.End();
            }

            string controlID = Request["id"];
            string filter = Request["flt"] != null ? Request["flt"] : "*.*";//檔案格式控制
            string filter_desc = Request["fltdesc"] != null ? Request["fltdesc"] : "All Files (*.*)";//上傳格式的描述
            // The size limit in bytes defaults to 1024000. TryParse sets the variable to 0 when it
            // fails, so the default has to be assigned again; for example, l=abc still yields
            // 1024000.
            int fileSizeLimit = 1024000;//1M
            if (!int.TryParse(Request["l"], out fileSizeLimit))
                fileSizeLimit = 1024000;
            // The queue and upload limits follow the same pattern, with defaults of 5 and 1.
            int queueLimit = 5;
            if (!int.TryParse(Request["q"], out queueLimit))
                queueLimit = 5;
            int uplimit = 1;
            if (!int.TryParse(Request["u"], out uplimit))
                uplimit = 1;
            // These flags are kept as the text true or false because they are substituted into the
            // script as text.
            string removeConfirm = "true";//刪除時詢問旗標
            string removeWithFileName = "true";
            string removeConfirmText = "確定刪除檔案 ?";//刪除時詢問文字
            // cf=1 turns the delete prompt on. A non-empty cftxt, URL-decoded, replaces the
            // default prompt text, and withfn=0 stops the file name from being added. Any other cf
            // turns the prompt off and blanks its text.
            if (Request["cf"] == "1")
            {
                if ((Request["cftxt"] + string.Empty).Length > 0)
                {
                    removeConfirmText = Server.UrlDecode(Request["cftxt"]);
                }
                //刪除時 訊息預設帶出檔名
                if (Request["withfn"] == "0")
                {
                    removeWithFileName = "false";
                }
            }
            else
            {
                removeConfirm = "false";
                removeConfirmText = string.Empty;
            }

            string enableTrashRecycle = "false";//啟用垃圾桶結構。
            // Only del=1 sets the template's trash flag to true.
            if (Request["del"] == "1")
            {
                enableTrashRecycle = "true";
            }

            // The ##ROOT##/ placeholder includes its slash because AbsoluteProgramRoot already
            // ends with one, so the joined path gets exactly one separator.
            Response.Write(CtrlTextFile.ReadToEnd(Server.MapPath(SysModule.ProgramPathRoot + "script/" + TemplateFile), Encoding.UTF8)
                .Replace("##ID##", controlID)
                .Replace("##FILTER##", filter)
                .Replace("##FILTER_DESC##", filter_desc)
                .Replace("##FILE_LENGTH_LIMIT##", fileSizeLimit.ToString())
                .Replace("##MAX_QUEUE_LIMIT##", queueLimit.ToString())
                .Replace("##MAX_UPLOAD_LIMIT##", uplimit.ToString())
                .Replace("##REMOVE_CONFIRM_TEXT##", removeConfirmText)
                .Replace("##ENABLE_REMOVE_CONFIRM##", removeConfirm)
                .Replace("##ENABLE_WITHFILENAME_ONREMOVE##", removeWithFileName)
                .Replace("##ENABLE_TRASH_RECYCLE##", enableTrashRecycle)
                .Replace("##ROOT##/", SysModule.AbsoluteProgramRoot)
    );

            // Ends the response so no page markup follows the script.
            Response.End();
            //Swf 上傳控制項的 ID END ....
        }
    }
}
