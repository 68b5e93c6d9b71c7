/*
 * Answers file-management calls for the files of one record keyed by PK, picked by the posted mode
 * value: delete a file, list the files, empty the trash, or restore a trashed file. File rows live
 * in three tables, which the s parameter and the list's Status column name the same way: T for
 * fileDetailTemp, R for fileDetailX and trash for fileDetailTrashX. Moving a row between
 * fileDetailX and fileDetailTrashX uses INSERT ... SELECT * followed by DELETE, so those two
 * tables must keep the same columns in the same order.
 */
using System;
using System.Data;
using System.IO;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using TM.Controller;
using Sys.FileUploadManager.DataAccessLayer;
using Sys.FileUploadManager.DataAccessLayer.TableModel;

namespace Sys.FileUploadManager.Kernel
{
    public class managex : IHttpHandler
    {

        /// <summary>
        /// IsReusable is false, so ASP.NET builds a new handler for each request.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            // mode is read from the posted form only, while the other values come from Request,
            // which also looks at the query string; an unknown mode writes nothing.
            switch (context.Request.Form["mode"])
            {
                case "del":
                    Delete(context);
                    break;
                case "listUploaded":
                    ListUploaded(context);
                    break;
                case "clear":
                    ClearTrash(context);
                    break;
                case "restore":
                    RestoreFile(context);
                    break;
            }

        }
        private void Delete(HttpContext context)
        {
            string PK = context.Request["PK"];//主要表單編號
            string name = context.Request["name"];//檔案功能代號
            // Appending string.Empty turns a missing s into "", which matches no branch, so the
            // request does nothing.
            string src = context.Request["s"] + string.Empty;  //資料表來源，若為T 為觸發暫存表，若為R為觸發主要表格
            string delFile = string.Empty;
            bool recycle = context.Request["recycle"] == "1";
            if (src == "R")
            {

                // Without recycle=1 the live row is deleted outright; with it the row is copied
                // into the trash table and then removed from fileDetailX, both steps matched on
                // fimPK and fidDNo.
                if (recycle == false)
                {
                    DataTable dt = SysTable.fileDetailX.GetDataRow(PK, name);
                    if (dt.Rows.Count > 0)
                    {
                        try
                        {
                            DataRow dr = dt.Rows[0];
                            SysTable.fileDetailX.Delete(ref dr);
                        }
                        catch
                        {
                            throw;
                        }
                    }
                }
                else
                {
                    //增加回收資料表
                    string script = @"
                        INSERT INTO fileDetailTrashX SELECT * FROM fileDetailX WHERE fimPK = @fimPK AND fidDNo = @fidDNo;
                        DELETE FROM fileDetailX WHERE fimPK = @fimPK AND fidDNo = @fidDNo;
                        ";
                    // Both statements run as one batch and share the same two parameters.
                    DBParam param = new DBParam();
                    param.Add("@fimPK", PK);
                    param.Add("@fidDNo", name);
                    CtrlDB.ExecNonQuery(script, param);
                }
            }
            else if (src == "trash")
            {
                DataTable dt = SysTable.fileDetailTrashX.GetDataRow(PK, name);
                if (dt.Rows.Count > 0)
                {
                    DataRow dr = dt.Rows[0];
                    SysTable.fileDetailTrashX.Delete(ref dr);
                }
            }
            else if (src == "T")  //否則觸發的是暫存的動作
            {
                // name is a file name under the temp root. The mapped path is cleared if it
                // resolves outside that folder, and an empty path skips both the file removal and
                // the row delete.
                delFile = context.Server.MapPath(SysModule.TempFileRoot + name);   //刪除目錄下的檔案
                if (!IsUnderFolder(context.Server.MapPath(SysModule.TempFileRoot), delFile))
                {
                    delFile = string.Empty;
                }
                if (delFile.Length > 0)
                {
                    // The file is removed first, then the fileDetailTemp rows for PK and name.
                    CtrlFile.Remove(delFile);
                    DataTable dt = SysTable.fileDetailTemp.GetDataRow(PK, name);
                    try
                    {
                        SysOperation.DeleteTemp(dt);
                    }
                    catch
                    {
                        throw;
                    }
                }

            }
        }

        /// <summary>
        /// Tests whether path lies strictly inside folder after both are resolved to full paths,
        /// which collapses ".." segments. The trailing separator stops C:\temp from matching
        /// C:\temp2\a.txt, and the length test rejects the folder itself. For root C:\site\temp\
        /// and name ..\web.config the full path is C:\site\web.config, which fails. The comparison
        /// ignores case.
        /// </summary>
        private static bool IsUnderFolder(string folder, string path)
        {
            string root = Path.GetFullPath(folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(path);
            return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void ListUploaded(HttpContext context)
        {
            // Lists every file row for the PK across the temp, live and trash tables, and tags
            // each row with the s value that the download page and Delete expect.
            SQLScript script = new SQLScript();
            script.Description = "將暫存檔與已儲存的資料列出，並定義類型(T 為暫存;R 為實際儲存)";
            script.SQL = "SELECT";
            script.SQL = "'T' AS Status";
            script.SQL = ",fimPK";
            script.SQL = ",fidDNo";
            script.SQL = ",fidName";
            script.SQL = ",fidExtension";
            script.SQL = ",fidContentType";
            script.SQL = ",fidLength";
            script.SQL = "FROM fileDetailTemp";
            script.SQL = "WHERE fimPK = @PK";
            script.SQL = "UNION ALL";
            script.SQL = "SELECT";
            script.SQL = "'R' AS Status";
            script.SQL = ",fimPK";
            script.SQL = ",fidDNo";
            script.SQL = ",fidName";
            script.SQL = ",fidExtension";
            script.SQL = ",fidContentType";
            script.SQL = ",fidLength";
            script.SQL = "FROM fileDetailX";
            script.SQL = "WHERE fimPK = @PK";
            script.SQL = "UNION ALL";
            script.SQL = "SELECT";
            script.SQL = "'trash' AS Status";
            script.SQL = ",fimPK";
            script.SQL = ",fidDNo";
            script.SQL = ",fidName";
            script.SQL = ",fidExtension";
            script.SQL = ",fidContentType";
            script.SQL = ",fidLength";
            script.SQL = "FROM fileDetailTrashX";
            script.SQL = "WHERE fimPK = @PK";
            // @PK is bound once and used in all three WHERE clauses.
            DataTable dt = CtrlDB.ExecQuery(script, new DBParam("@PK", context.Request["PK"]));
            if (dt.Rows.Count > 0)
            {
                JSONArray ja = new JSONArray();
                foreach (DataRow dr in dt.Rows)
                {
                    JSONObject jo = new JSONObject();
                    jo.Add("s", dr["Status"]);
                    jo.Add("id", dr["fidDNo"]);
                    // Each entry carries s, id (fidDNo), the display name and len; for fidName
                    // "report" and fidExtension ".pdf" the name is "report.pdf".
                    jo.Add("name", dr["fidName"].ToString() + dr["fidExtension"].ToString());
                    jo.Add("len", dr["fidLength"]);
                    ja.Add(jo);
                }
                context.Response.Write(ja.ToString());
            }
            else
            {
                // "0" in place of an empty array tells the caller there are no files.
                context.Response.Write("0");
            }
        }

        private void ClearTrash(HttpContext context)
        {
            string PK = context.Request["PK"];
            // If the PK is not 32 characters long, or has no trash rows, Response.End ends the
            // request, which stops the method without writing anything.
            if (PK.Length != 32)
            {
                context.Response.End();
            }

            DataTable dt = SysTable.fileDetailTrashX.GetDataTable(PK);

            if (dt.Rows.Count == 0)
            {
                context.Response.End();
            }

            using (System.Data.SqlClient.SqlConnection con = CtrlDB.DefaultSqlConnection)
            {
                con.Open();
                // All trash rows for the PK are deleted in one transaction. Any failure rethrows
                // before Commit, and disposing the connection then rolls back the rows already
                // deleted.
                System.Data.SqlClient.SqlTransaction mySqlTransaction = con.BeginTransaction();//--交易變數
                try
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        // A foreach variable cannot be passed by ref, so each row is copied to xdr
                        // first.
                        DataRow xdr = dr;
                        SysTable.fileDetailTrashX.Delete(ref xdr, ref mySqlTransaction);
                    }
                    mySqlTransaction.Commit(); //【交易】提交交易
                }
                catch
                {
                    throw;
                }
            }
        }

        private void RestoreFile(HttpContext context)
        {
            string PK = context.Request["PK"];//主要表單編號
            string name = context.Request["name"];//檔案功能代號

            // A name that is not 32 characters long, or one with no trash row under PK, returns
            // without writing anything.
            if (name.Length != 32)
            {
                return;
            }

            DataTable dt = SysTable.fileDetailTrashX.GetDataRow(PK, name);
            if (dt.Rows.Count == 0)
            {
                return;
            }

            // The move back is matched on fidDNo only, not on PK, and INSERT ... SELECT * needs
            // fileDetailX and fileDetailTrashX to share column order.
            string script = @"
                        INSERT INTO fileDetailX
                        SELECT * FROM fileDetailTrashX WHERE fidDNo = @fidDNo;
                        DELETE FROM fileDetailTrashX WHERE fidDNo = @fidDNo;
                        ";
            CtrlDB.ExecNonQuery(script, new DBParam("@fidDNo", name));
        }
    }
}
