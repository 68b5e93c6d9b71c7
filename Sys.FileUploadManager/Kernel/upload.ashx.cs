/*
 * Receives one posted file per request, stores it in the temporary upload folder under a generated
 * name and records it in the temporary detail table, then writes that generated name back as plain
 * text. ProcessRequest makes sure the folder exists and passes the PK request value to
 * SavePostedFile. SavePostedFile saves to disk first and then inserts the row, deleting the saved
 * file again if the insert fails.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Threading;

using TM.Controller;
using Sys.FileUploadManager.DataAccessLayer.TableModel;

namespace Sys.FileUploadManager.Kernel {
	public class upload : IHttpHandler {
		public enum Columns {
			fimPK=0,
			fidDNo=1,
			fidName=2,
			fidExtension=3,
			fidContentType=4,
			fidLength=5,
			fidCreateDTime=6,
			fidDescript=7,
			fidMemo=8
		}

		#region IHttpHandler Members
		public bool IsReusable { get { return false; } }

		public void ProcessRequest(HttpContext context) {
            context.Response.ContentType = "text/plain";
            if (context.Request.Files.Count > 0) {
				/* 
				 * 先放置 0.5 秒，加強其他與程式進行的效能
				 * 否則，用掛號方式送出 25 個檔案會把 w3wp.exe 送到 95% CPU 使用率
				 * 如果暫體 0.5 秒後 CPU 還是在 50% 以上，請自行修改成大於 0.5 秒
				 */
				Thread.Sleep(500);
				// Only the first posted file is handled; any further files in the same request are
				// ignored.
				HttpPostedFile file = context.Request.Files[0];
				string root = context.Server.MapPath(SysModule.TempFileRoot);
				
				DirectoryInfo dir = new DirectoryInfo(root);
				if(!dir.Exists){
					try {
						dir.Create();
					} catch {
					}
				}

				string PK = context.Request["PK"];
				string m = SavePostedFile(file, PK, root);
				context.Response.Write(m);
			}
		}
		public static string SavePostedFile(HttpPostedFile file, string PK, string savePath) {
			FileInfo tf = new FileInfo(file.FileName);

            string Extension = tf.Extension;
            // The extension is cut off the end, so report.pdf gives fileName report and Extension
            // .pdf; a name with no dot keeps its full text and gets an empty extension.
            string fileName = file.FileName.Substring(0, file.FileName.Length - Extension.Length);

            // Mixing in a new GUID makes the generated name differ on every upload, even for the
            // same PK and file name.
            string DNo = CtrlEncryption.GetMD5Text(PK + fileName + Guid.NewGuid().ToString());

			DataTable fileDetailTemp = SysTable.fileDetailTemp.EmptyTable;

				DataRow row = fileDetailTemp.NewRow();
				CtrlDataRow.SetVal(ref row, Columns.fimPK, PK);
				CtrlDataRow.SetVal(ref row, Columns.fidDNo, DNo);
				CtrlDataRow.SetVal(ref row, Columns.fidName, fileName);
				CtrlDataRow.SetVal(ref row, Columns.fidExtension, Extension);
				CtrlDataRow.SetVal(ref row, Columns.fidContentType, file.ContentType);
				CtrlDataRow.SetVal(ref row, Columns.fidLength, file.ContentLength);
				CtrlDataRow.SetVal(ref row, Columns.fidCreateDTime, DateTime.Now);
			fileDetailTemp.Rows.Add(row);

			// The file is stored under the generated name with no extension; a backslash is added
			// only when savePath does not already end with one.
			string fullPath = savePath.Substring(savePath.Length - 1, 1) == @"\" ? savePath + DNo : savePath + @"\" + DNo;
			try{
                file.SaveAs(fullPath);	//存到指定路徑
			}catch{
				throw;
            }
			try{
                SysOperation.InsertTemp(fileDetailTemp);
			    return DNo;
			}catch{
				System.IO.File.Delete(fullPath);
				throw;
			}
		}
		#endregion
	}
}
