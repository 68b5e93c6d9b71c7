/*
 * Sends one stored file to the browser as a download. The file's detail number is built from the v
 * and k query values, and s picks the table and folder: R for saved files, T for temporary
 * uploads, trash for recycled ones. Inside one transaction the page looks up the row and, for R
 * and trash, adds one to its view count. It then maps the row to a disk path, streams the file
 * under its stored name and content type, and ends the response. An unknown s, an unmatched number
 * or a missing file gets a plain not-found message; without v and k the page renders normally.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using TM.Controller;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.IO;

namespace Sys.FileUploadManager.Kernel.File
{
    public partial class _default : System.Web.UI.Page
    {
        /// <summary>
        /// Runs in PreInit so the file is written and the response ended before the page's controls
        /// are processed. No-cache is set first so a browser or proxy does not serve an earlier
        /// copy of a download.
        /// </summary>
        protected void Page_PreInit(object sender, EventArgs e)
        {
            //清 Cache
            Response.Cache.SetCacheability(HttpCacheability.NoCache);

            //檔案路徑及位置是否整份傳來
            if (Request["v"] != null && Request["k"] != null)
            {
                // The detail number is the two halves joined; for example, v="ab12" and k="cd34"
                // give "ab12cd34".
                string fidDNo = Request["v"] + Request["k"];
                string FileStatus = Request["s"]; //檔案存放位置
                SQLScript SQL = new SQLScript();

                //指定要從哪裡存取檔案
                if (FileStatus == "R")
                {
                    // Every branch selects the same five columns (fimPK, fidDNo, fidName,
                    // fidExtension, fidContentType), so the code below can read them by the
                    // fileDetail names whichever table was queried.
                    SQL.SQL = "SELECT TOP 1 ";
                    SQL.SQL = SysModule.fileDetail.fimPK.ToString();
                    SQL.SQL = "," + SysModule.fileDetail.fidDNo.ToString();
                    SQL.SQL = "," + SysModule.fileDetail.fidName.ToString();
                    SQL.SQL = "," + SysModule.fileDetail.fidExtension.ToString();
                    SQL.SQL = "," + SysModule.fileDetail.fidContentType.ToString();
                    SQL.SQL = "FROM fileDetail";
                }
                else if (FileStatus == "T")
                {
                    SQL.SQL = "SELECT TOP 1";
                    SQL.SQL = SysModule.fileDetailTemp.fimPK.ToString();
                    SQL.SQL = "," + SysModule.fileDetailTemp.fidDNo.ToString();
                    SQL.SQL = "," + SysModule.fileDetailTemp.fidName.ToString();
                    SQL.SQL = "," + SysModule.fileDetailTemp.fidExtension.ToString();
                    SQL.SQL = "," + SysModule.fileDetailTemp.fidContentType.ToString();
                    SQL.SQL = "FROM fileDetailTemp";
                }
                else if (FileStatus == "trash")
                {
                    //垃圾桶的檔案
                    SQL.SQL = "SELECT TOP 1 ";
                    SQL.SQL = SysModule.fileDetail.fimPK.ToString();
                    SQL.SQL = "," + SysModule.fileDetail.fidDNo.ToString();
                    SQL.SQL = "," + SysModule.fileDetail.fidName.ToString();
                    SQL.SQL = "," + SysModule.fileDetail.fidExtension.ToString();
                    SQL.SQL = "," + SysModule.fileDetail.fidContentType.ToString();
                    // Recycled rows are read from fileDetailTrash using the fileDetail column
                    // names, which relies on the two tables sharing those names.
                    SQL.SQL = "FROM fileDetailTrash";
                }
                else
                {
                    Response.Write("找不到指定的檔案...");
                    // Response.End stops the request here, so the filter and query below never run
                    // for an unknown s.
                    Response.End();
                }

                // All three branches share this filter, and fidDNo is supplied as a parameter.
                SQL.SQL = "WHERE fidDNo=@fidDNo";
                DataTable dt = null;

                using (SqlConnection conn = CtrlDB.DefaultSqlConnection)
                {
                    conn.Open();
                    SqlConnection cnn = conn;
                    // The lookup and the view-count update share one transaction, so the count
                    // only changes if Commit is reached. An exception skips Commit, and the
                    // connection is disposed with the transaction uncommitted.
                    SqlTransaction transaction = conn.BeginTransaction();
                    try
                    {
                        dt = CtrlDB.ExecQuery(SQL, new DBParam("@fidDNo", fidDNo), ref cnn, ref transaction); //查詢檔案

                        if (dt.Rows.Count > 0)
                        {
                            //檢視數＋1
                            if (FileStatus == "R")
                            {
                                // ISNULL treats a missing count as 0, so the first view stores 1.
                                // Temporary files (T) are not counted.
                                CtrlDB.ExecNonQuery("UPDATE fileDetail SET fidViewCount = ISNULL(fidViewCount,0)+1 WHERE fidDNo=@fidDNo",
                                    new DBParam("@fidDNo", fidDNo), ref transaction);
                            }
                            else if (FileStatus == "trash")
                            {
                                CtrlDB.ExecNonQuery("UPDATE fileDetailTrash SET fidViewCount = ISNULL(fidViewCount,0)+1 WHERE fidDNo=@fidDNo",
                                    new DBParam("@fidDNo", fidDNo), ref transaction);
                            }
                        }


                        transaction.Commit();
                    }
                    catch
                    {
                        throw;
                    }
                }

                //開始送出檔案
                if (dt.Rows.Count > 0)
                {
                    // Only the first row is used; TOP 1 already limits the result to one row.
                    DataRow dr = dt.Rows[0];

                    string tmpPath = string.Empty;
                    if (FileStatus == "R")
                    {
                        // Saved and recycled files both live in a folder named after the row's
                        // fimPK under UploadRoot, because recycling moves only the database row
                        // and not the file. Temporary files sit directly in TempFileRoot.
                        tmpPath = Server.MapPath(SysModule.UploadRoot + dr[SysModule.fileDetail.fimPK.ToString()].ToString() + "/");
                    }
                    else if (FileStatus == "T")
                    {
                        tmpPath = Server.MapPath(SysModule.TempFileRoot);
                    }
                    else if (FileStatus == "trash")
                    {
                        tmpPath = Server.MapPath(SysModule.UploadRoot + dr[SysModule.fileDetail.fimPK.ToString()].ToString() + "/");
                    }

                    // On disk the file is named by its detail number alone; the readable name
                    // appears only in the header. For example, an R row with fimPK "p1" and fidDNo
                    // "d1" maps to ~/FUMS/Uploads/p1/d1.
                    string fn = tmpPath + dr[SysModule.fileDetail.fidDNo.ToString()].ToString();
                    FileInfo fileInfo = new FileInfo(fn);
                    if (fileInfo.Exists)
                    {
                        string tmpFn = dr[SysModule.fileDetail.fidName.ToString()].ToString();
                        tmpFn += dr[SysModule.fileDetail.fidExtension.ToString()].ToString();

                        Response.Clear();
                        Response.ContentType = dr[SysModule.fileDetail.fidContentType.ToString()].ToString();
                        Response.Buffer = true;
                        // The download name is fidName plus fidExtension, e.g. "report" + ".pdf".
                        // UrlPathEncode escapes spaces and non-ASCII characters so the header
                        // value stays valid.
                        Response.AppendHeader("content-disposition", "attachment; filename=" + Server.UrlPathEncode(tmpFn));
                        Response.WriteFile(fn);
                        Response.Flush();
                    }
                    else
                    {
                        Response.Write("找不到指定的檔案...");
                    }
                }
                else
                {
                    Response.Write("找不到指定的檔案...");
                }

                // Ends the response in every outcome, so no page markup is added after the file or
                // the message.
                Response.End();
            }

        }
    }
}
