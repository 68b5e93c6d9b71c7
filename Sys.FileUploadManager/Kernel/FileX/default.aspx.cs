/*
 * Streams one stored upload to the browser as a download, chosen by the query values v, k and s.
 * All the work happens in Page_PreInit. It picks a detail table from s and looks up the row whose
 * fidDNo equals v followed by k. For the R and trash sources it raises the view count in the same
 * transaction. It then maps the row to a file on disk and writes that file as an attachment.
 * Requests that reach a response finish with Response.End, so the page's own markup is not
 * rendered for them.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data;
using System.IO;
using TM.Controller;
using Sys.FileUploadManager.DataAccessLayer;
using Sys.FileUploadManager.DataAccessLayer.TableModel;

namespace Sys.FileUploadManager.Kernel.FileX
{
    public partial class _default : System.Web.UI.Page
    {
        /// <summary>
        /// Runs before the page builds its controls; without both v and k it does nothing and the
        /// page renders normally.
        /// </summary>
        protected void Page_PreInit(object sender, EventArgs e)
        {
            // No-cache sends each request back to the server, so every download of an R or trash
            // file passes through the view counter.
            Response.Cache.SetCacheability(System.Web.HttpCacheability.NoCache);

            if(Request["v"] != null && Request["k"] != null)
            {
                // The file key arrives split across two parameters; for v="ab12" and k="cd34" the
                // lookup key is "ab12cd34".
                string fidDNo=Request["v"]+Request["k"];
                string src=Request["s"];

                // Each branch gives script.SQL the same column list in the same order and differs
                // only in the source table: R reads fileDetailX, T reads fileDetailTemp and trash
                // reads fileDetailTrashX.
                SQLScript script = new SQLScript();
                if (src == "R")
                {
                    script.SQL = "SELECT TOP 1 ";
                    script.SQL = "fimPK";
                    script.SQL = ",fidDNo";
                    script.SQL = ",fidName";
                    script.SQL = ",fidExtension";
                    script.SQL = ",fidContentType";
                    script.SQL = "FROM fileDetailX";
                }
                else if (src == "T")
                {
                    script.SQL = "SELECT TOP 1";
                    script.SQL = "fimPK";
                    script.SQL = ",fidDNo";
                    script.SQL = ",fidName";
                    script.SQL = ",fidExtension";
                    script.SQL = ",fidContentType";
                    script.SQL = "FROM fileDetailTemp";
                }
                else if (src == "trash")
                {
                    script.SQL = "SELECT TOP 1 ";
                    script.SQL = "fimPK";
                    script.SQL = ",fidDNo";
                    script.SQL = ",fidName";
                    script.SQL = ",fidExtension";
                    script.SQL = ",fidContentType";
                    script.SQL = "FROM fileDetailTrashX";
                }
                else
                {
                    // An unknown or missing s gets the not-found message, and Response.End stops
                    // the request here, so the shared WHERE clause and the query below never run
                    // for it.
                    Response.Write("找不到指定的檔案...");
                    Response.End();
                }
                // The key is bound as the @fidDNo parameter rather than pasted into the SQL text.
                script.SQL = "WHERE fidDNo=@fidDNo";

                DataTable dt = null;
                using (System.Data.SqlClient.SqlConnection con = CtrlDB.DefaultSqlConnection)
                {
                    con.Open();
                    System.Data.SqlClient.SqlConnection mySqlConnection = con;
                    // The lookup and the view-count update share one transaction, so the count
                    // changes only when both statements succeed and Commit runs.
                    System.Data.SqlClient.SqlTransaction mySqlTransaction = con.BeginTransaction();
                    try
                    {
                        dt = CtrlDB.ExecQuery(script, new DBParam("@fidDNo", fidDNo), ref mySqlConnection, ref mySqlTransaction);
                        // Only a row that exists is counted; T files are served without touching
                        // any counter.
                        if (dt.Rows.Count > 0)
                        {
                            if (src == "R")
                            {
                                CtrlDB.ExecNonQuery("UPDATE fileDetail SET fidViewCount = ISNULL(fidViewCount,0)+1 WHERE fidDNo=@fidDNo", //--語法
                                       new DBParam("@fidDNo",fidDNo),
                                       ref mySqlTransaction);
                            }
                            else if (src == "trash")
                            {
                                CtrlDB.ExecNonQuery("UPDATE fileDetailTrash SET fidViewCount = ISNULL(fidViewCount,0)+1 WHERE fidDNo=@fidDNo", //--語法
                                       new DBParam("@fidDNo", fidDNo),
                                       ref mySqlTransaction);
                            }
                        }
                        mySqlTransaction.Commit();
                    }
                    catch
                    {
                        // Rethrowing skips Commit; disposing the connection then rolls the
                        // uncommitted transaction back.
                        throw;
                    }
                }
                // dt is non-null here because any failure above has already propagated out of the
                // method.
                if (dt.Rows.Count > 0)
                {
                    DataRow dr = dt.Rows[0];
                    string path = string.Empty;
                    if (src == "R")
                    {
                        // R and trash files live in a folder named after the row's fimPK under the
                        // upload root; with fimPK "A1" the folder is UploadRoot + "A1/". Temp
                        // files all sit directly in the temp root.
                        path = Server.MapPath((SysModule.UploadRoot + dr["fimPK"].ToString()) + "/");
                    }
                    else if (src == "T")
                    {
                        path = Server.MapPath(SysModule.TempFileRoot);
                    }
                    else if (src == "trash")
                    {
                        path = Server.MapPath((SysModule.UploadRoot + dr["fimPK"].ToString()) + "/");
                    }
                    
                    // On disk the file is named by its fidDNo alone; the name the user sees comes
                    // from fidName plus fidExtension.
                    string fileNew = path + dr["fidDNo"].ToString();
                    FileInfo fi = new FileInfo(fileNew);
                    if (fi.Exists)
                    {
                        string filename = dr["fidName"].ToString() + dr["fidExtension"].ToString();
                        // Clear discards anything already buffered, so only the file bytes follow
                        // the headers.
                        System.Web.HttpContext.Current.Response.Clear();
                        Response.ContentType = dr["fidContentType"].ToString();
                        Response.Buffer = true;
                        // attachment makes the browser save the file rather than display it;
                        // UrlPathEncode escapes spaces and non-ASCII characters in the name.
                        Response.AppendHeader("content-disposition", "attachment; filename=" + Server.UrlPathEncode(filename));
                        Response.WriteFile(fileNew);
                        Response.Flush();
                    }
                    else
                    {
                        // A row whose file is missing on disk gets the same message as a missing
                        // row.
                        Response.Write("找不到指定的檔案...");
                    }
                }
                else
                {
                    Response.Write("找不到指定的檔案...");
                }
                Response.End();
            }
        }
    }
}
