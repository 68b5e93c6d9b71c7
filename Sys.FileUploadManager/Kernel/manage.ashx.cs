/*
 * Handles the upload control's POST actions, chosen by the form field mode: deleting one file,
 * listing a record's files, emptying the record's trash and restoring a recycled file. Each file
 * belongs to a record key (PK) and is in one of three states. Temporary files sit directly under
 * TempFileRoot with rows in fileDetailTemp, and saved files sit under UploadRoot/PK/ with rows in
 * fileDetail. Recycled files stay in that same folder while their row moves to fileDetailTrash.
 * Paths built from request values pass IsInsideFolder before any file is removed, and only the
 * listing writes a response body.
 */
using System;
using System.Collections.Generic;
using TM.Controller;
using System.Web;
using System.Data.SqlClient;
using System.Data;
using Sys.FileUploadManager.DataAccessLayer.TableModel;
using System.IO;

namespace Sys.FileUploadManager.Kernel
{
    public class manage : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";

            string mode = context.Request.Form["mode"];

            // A missing or unknown mode matches no case and returns an empty response.
            switch (mode)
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

        /// <summary>
        /// SWFUpload 中刪除暫存檔的動作
        /// </summary>
        private void Delete(HttpContext context)
        {
            string pk = context.Request["PK"];
            string savename = context.Request["name"];  //為目錄代號 D_No
            // Appending an empty string turns a missing s into "", which matches no branch, so
            // nothing is deleted.
            string savestatus = context.Request["s"] + "";//檔案存放位置 T 為暫存, R 為實際 

            string filepath = string.Empty;

            // Only recycle=1 sends the file to the trash; any other value deletes it for good.
            bool recycle = context.Request["recycle"] == "1";//移除後存入垃圾桶

            string uploadRoot = context.Server.MapPath(SysModule.UploadRoot);
            // This is the record's own folder, UploadRoot plus PK. Both checks below must pass:
            // the folder must lie under UploadRoot and the file inside the folder. A name such as
            // ../../web.config resolves outside the folder, and the request is dropped.
            string tmpRoot = context.Server.MapPath(SysModule.UploadRoot + pk + "/");

            //判斷刪除是實際檔案或暫存檔
            if (savestatus == "R")
            {
                filepath = tmpRoot + savename;

                if (!IsInsideFolder(uploadRoot, tmpRoot) || !IsInsideFolder(tmpRoot, filepath))
                    return;

                if (filepath.Length > 0)
                {
                    // A permanent delete removes the file before its rows, so if the row delete
                    // fails the file is already gone.
                    if (!recycle)
                    {
                        //檔案移除
                        CtrlFile.Remove(filepath);

                        //資料移除
                        DataTable dtDtl = SysTable.fileDetail.GetDataRow(pk, savename);
                        if (dtDtl.Rows.Count > 0)
                        {
                            try
                            {
                                //移除檔案明細檔內容
                                SysOperation.DeleteDtl(dtDtl);
                            }
                            catch
                            {
                                throw;
                            }
                        }
                    }
                    else
                    {
                        //放到 剛剛的垃圾桶
                        string sql = @"
                        INSERT INTO fileDetailTrash SELECT * FROM fileDetail WHERE fimPK = @fimPK AND fidDNo = @fidDNo;
                        DELETE FROM fileDetail WHERE fimPK = @fimPK AND fidDNo = @fidDNo;
                        ";
                        // The copy and the delete run as one batch keyed by PK and detail number.
                        // SELECT * needs fileDetailTrash to have the same columns, in the same
                        // order, as fileDetail. The file on disk stays where it is.
                        DBParam par = new DBParam();
                        par.Add("@fimPK", pk);
                        par.Add("@fidDNo", savename);
                        CtrlDB.ExecNonQuery(sql, par);
                    }
                }
            }
            else if (savestatus == "trash")
            {
                //垃圾桶刪除
                filepath = tmpRoot + savename;

                if (!IsInsideFolder(uploadRoot, tmpRoot) || !IsInsideFolder(tmpRoot, filepath))
                    return;

                // Removes a trash entry for good: first the file in the record folder, then its
                // fileDetailTrash rows.
                CtrlFile.Remove(filepath);

                //資料移除
                DataTable dtDtl = SysTable.fileDetailTrash.GetDataRow(pk, savename);
                if (dtDtl.Rows.Count > 0)
                {
                    try
                    {
                        //移除檔案明細檔內容
                        SysOperation.DeleteDtlTrash(dtDtl);
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
            else if (savestatus == "T")
            {
                // Temporary files are named by detail number alone in one shared folder, so that
                // folder is the only bound checked.
                filepath = context.Server.MapPath(SysModule.TempFileRoot + savename); //移除暫存檔路徑

                if (!IsInsideFolder(context.Server.MapPath(SysModule.TempFileRoot), filepath))
                    return;

                if (filepath.Length > 0)
                {
                    //移除檔案
                    CtrlFile.Remove(filepath);

                    //移除資料
                    DataTable dtTmp = SysTable.fileDetailTemp.GetDataRow(pk, savename);
                    try
                    {
                        // Deletes whichever fileDetailTemp rows matched PK and name; an empty
                        // table deletes nothing.
                        SysOperation.DeleteTemp(dtTmp);
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// 暫存檔清單
        /// </summary>
        private void ListUploaded(HttpContext context)
        {
            // Builds one query from three parts joined by UNION ALL, tagging each row with its
            // state: T, R or trash. All three parts select the same six columns in the same order,
            // as UNION ALL requires, so the loop below can read every row by the fileDetail names.
            SQLScript SQL = new SQLScript();
            SQL.Description = "將暫存檔與已儲存的資料列出，並定義類型(T 為暫存;R 為實際儲存)";
            SQL.SQL = "SELECT";
            SQL.SQL = "'T' AS Status";
            SQL.SQL = "," + SysModule.fileDetailTemp.fimPK.ToString();
            SQL.SQL = "," + SysModule.fileDetailTemp.fidDNo.ToString();
            SQL.SQL = "," + SysModule.fileDetailTemp.fidName.ToString();
            SQL.SQL = "," + SysModule.fileDetailTemp.fidExtension.ToString();
            SQL.SQL = "," + SysModule.fileDetailTemp.fidContentType.ToString();
            SQL.SQL = "," + SysModule.fileDetailTemp.fidLength.ToString();
            SQL.SQL = "FROM fileDetailTemp";
            SQL.SQL = "WHERE fimPK = @PK";
            SQL.SQL = "UNION ALL";
            SQL.SQL = "SELECT";
            SQL.SQL = "'R' AS Status";
            SQL.SQL = "," + SysModule.fileDetail.fimPK.ToString();
            SQL.SQL = "," + SysModule.fileDetail.fidDNo.ToString();
            SQL.SQL = "," + SysModule.fileDetail.fidName.ToString();
            SQL.SQL = "," + SysModule.fileDetail.fidExtension.ToString();
            SQL.SQL = "," + SysModule.fileDetail.fidContentType.ToString();
            SQL.SQL = "," + SysModule.fileDetail.fidLength.ToString();
            SQL.SQL = "FROM fileDetail";
            SQL.SQL = "WHERE fimPK = @PK";
            SQL.SQL = "UNION ALL";
            SQL.SQL = "SELECT";
            SQL.SQL = "'trash' AS Status";
            SQL.SQL = "," + SysModule.fileDetail.fimPK.ToString();
            SQL.SQL = "," + SysModule.fileDetail.fidDNo.ToString();
            SQL.SQL = "," + SysModule.fileDetail.fidName.ToString();
            SQL.SQL = "," + SysModule.fileDetail.fidExtension.ToString();
            SQL.SQL = "," + SysModule.fileDetail.fidContentType.ToString();
            SQL.SQL = "," + SysModule.fileDetail.fidLength.ToString();
            SQL.SQL = "FROM fileDetailTrash";
            SQL.SQL = "WHERE fimPK = @PK";

            // The single @PK parameter feeds all three WHERE clauses.
            DataTable dt = CtrlDB.ExecQuery(SQL, new DBParam("@PK", context.Request["PK"]));
            if (dt.Rows.Count > 0)
            {
                //List [{"s":"T","id":"5845322555ad4408869845863f249674","name":"這是中文檔名@測試!!Test.aspx"},{"s":"R",.....}]
                JSONArray jarr = new JSONArray();

                foreach (DataRow dr in dt.Rows)
                {
                    JSONObject jobj = new JSONObject();
                    jobj.Add("s", dr["Status"]);
                    jobj.Add("id", dr[SysModule.fileDetail.fidDNo.ToString()]);
                    jobj.Add("name", dr[SysModule.fileDetail.fidName.ToString()].ToString() +
                        dr[SysModule.fileDetail.fidExtension.ToString()].ToString());
                    // name joins fidName and fidExtension; len is fidLength as stored.
                    jobj.Add("len", dr[SysModule.fileDetail.fidLength.ToString()]);

                    jarr.Add(jobj);
                }

                context.Response.Write(jarr.ToString());
            }
            else
            {
                // Writes the text 0, not an empty array, when the record has no files in any
                // state.
                context.Response.Write("0");
            }
        }

        /// <summary>
        /// 清空垃圾桶
        /// </summary>
        /// <param name="context"></param>
        private void ClearTrash(HttpContext context)
        {
            string pk = context.Request["PK"];

            // Only a 32-character PK is accepted; any other length returns without doing anything.
            if (pk.Length != 32)
                return;

            // Loads every trash row for the record before the connection and transaction are
            // opened.
            DataTable dt = SysTable.fileDetailTrash.GetDataTable(pk);

            if (dt.Rows.Count == 0)
            {
                return;
            }

            using (SqlConnection conn = CtrlDB.DefaultSqlConnection)
            {
                conn.Open();
                SqlTransaction transaction = conn.BeginTransaction();

                try
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        DataRow trashRow = dr;
                        FileInfo fi = new FileInfo(context.Server.MapPath(SysModule.UploadRoot + pk + "/" + trashRow[SysModule.fileDetail.fidDNo.ToString()].ToString()));
                        if (fi.Exists)
                        {
                            // A row is deleted only after its file is gone. If deleting the file
                            // throws, the exception is swallowed and the row stays, so a later
                            // clear tries that file again. When the file is already missing, only
                            // the row is dropped.
                            try
                            {
                                fi.Delete();
                                //移除垃圾桶資料
                                SysTable.fileDetailTrash.Delete(ref trashRow, ref transaction);
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            //移除垃圾桶資料
                            SysTable.fileDetailTrash.Delete(ref trashRow, ref transaction);
                        }
                    }
                    // All row deletes commit together. An exception before this line leaves the
                    // rows uncommitted, while any files already deleted stay deleted.
                    transaction.Commit();
                }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// 從垃圾桶還原
        /// </summary>
        /// <param name="context"></param>
        private void RestoreFile(HttpContext context)
        {
            string pk = context.Request["PK"];
            string trashFilename = context.Request["name"];

            // Only a 32-character name is accepted, and a trash row must exist for this PK and
            // name before anything moves.
            if (trashFilename.Length != 32)
                return;

            DataTable dt = SysTable.fileDetailTrash.GetDataRow(pk, trashFilename);
            if (dt.Rows.Count == 0)
            {
                return;
            }

            string sql = @"
                        INSERT INTO fileDetail 
                        SELECT * FROM fileDetailTrash WHERE fidDNo = @fidDNo;
                        DELETE FROM fileDetailTrash WHERE fidDNo = @fidDNo;
                        ";

            // Copies the trash row back into fileDetail and removes it from the trash in one
            // batch, which needs both tables to share the same column layout. The file never left
            // the record folder, so nothing changes on disk.
            CtrlDB.ExecNonQuery(sql, new DBParam("@fidDNo", trashFilename));
        }

        /// <summary>
        /// Returns true when path resolves to baseFolder itself or to anything beneath it,
        /// comparing case-insensitively after GetFullPath has resolved . and .. segments. The
        /// separator added to root stops a sibling such as Uploads2 from matching Uploads. For
        /// example, base C:/site/Uploads with path C:/site/Uploads/p1/d1 gives true, while
        /// C:/site/Uploads/../x resolves to C:/site/x and gives false.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            if (!full.EndsWith(Path.DirectorySeparatorChar.ToString()) && string.Equals(full + Path.DirectorySeparatorChar, root, StringComparison.OrdinalIgnoreCase))
                return true;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// false makes ASP.NET create a new handler instance for each request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
