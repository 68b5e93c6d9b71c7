/*
 * Serves a JavaScript file built from a template for one upload control. Query-string values are
 * checked or given defaults. Then each ##NAME## placeholder in template.js, under the program's
 * scriptx folder, is replaced, the result is written and the response is ended. The id parameter
 * is required; without it nothing is written.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using TM.Controller;

namespace Sys.FileUploadManager.Kernel.ScriptX {
	public class _default : System.Web.UI.Page {
        private const string TemplateFile = "template.js";

        protected HtmlForm form1;

        protected void Page_PreInit(object sender, EventArgs e) {
			Response.ContentType = "text/javascript";//因為改由 IIS... 存取

			// Response.End stops the request here, so no script is produced without a control id.
			if(Request["id"] == null){Response.End();}
			string control_id = Request["id"];
			string filter = (Request["flt"]!=null?Request["flt"]:"*.*");
			string filter_descript = (Request["fltdesc"]!=null?Request["fltdesc"]:"All Files (*.*)");
			int file_length_limit = 1024000;
			// TryParse sets the out value to 0 when l is missing or not a number, so the default
			// has to be assigned again; for example l=abc gives 1024000, while l=2048000 gives
			// 2048000.
			if(!int.TryParse(Request["l"],out file_length_limit)){file_length_limit = 1024000;}
			int max_queue_limit = 5;
			if(!int.TryParse(Request["q"],out max_queue_limit)){max_queue_limit = 5;}
			int max_upload_limit = 1;
			if(!int.TryParse(Request["u"],out max_upload_limit)){max_upload_limit = 1;}
			string enable_remove_confirm = "true";
			string enable_remove_confirm_withFileName = "true";
			string remove_confirm_text = "確定刪除檔案 ?";
			// Confirmation on remove is on only when cf is exactly 1. In that case a non-empty
			// cftxt is URL-decoded to replace the default prompt, and withfn=0 turns off the file
			// name in it. Any other cf turns confirmation off and empties the prompt text.
			if(Request["cf"] == "1"){
				if((Request["cftxt"] + string.Empty).Length > 0){
					remove_confirm_text = Server.UrlDecode(Request["cftxt"]);
				}
				if(Request["withfn"] == "0"){
					enable_remove_confirm_withFileName = "false";
				}
			}else{
				enable_remove_confirm = "false";
				remove_confirm_text = string.Empty;
			}
			string enable_recycle = "false";
			if(Request["del"] == "1"){
				enable_recycle = "true";
			}



			Response.Write(
				CtrlTextFile.ReadToEnd(Server.MapPath( SysModule.ProgramPathRoot + "scriptx/" + TemplateFile ),Encoding.UTF8)
					.Replace("##ID##", control_id)
					.Replace("##FILTER##", filter)
					.Replace("##FILTER_DESC##",filter_descript)
					.Replace("##FILE_LENGTH_LIMIT##",file_length_limit.ToString())
					.Replace("##MAX_QUEUE_LIMIT##",max_queue_limit.ToString())
					.Replace("##MAX_UPLOAD_LIMIT##",max_upload_limit.ToString())
					.Replace("##REMOVE_CONFIRM_TEXT##",remove_confirm_text)
					.Replace("##ENABLE_REMOVE_CONFIRM##",enable_remove_confirm)
					.Replace("##ENABLE_WITHFILENAME_ONREMOVE##",enable_remove_confirm_withFileName)
					.Replace("##ENABLE_TRASH_RECYCLE##",enable_recycle)
					.Replace("##ROOT##/", SysModule.AbsoluteProgramRoot)
					);
			Response.End();

		}
	}
}
