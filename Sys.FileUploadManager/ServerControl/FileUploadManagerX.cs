/*
 * A file upload manager control that edits a key's files through working copies. LoadKey copies
 * the saved detail and trash rows into the X tables, and uploads go to the temporary table. Saving
 * moves temporary files into the key's upload folder, adds their rows to the X table and then
 * replaces the saved detail and trash rows with the X rows. All database steps of a save run in
 * one transaction, either the caller's or one that the save opens, commits and closes itself.
 * RemoveAll deletes the key's rows from every table together with their files.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;

using TM.Controller;

using Sys.FileUploadManager.DataAccessLayer.TableModel;

namespace Sys.FileUploadManager.ServerControl {
	[ToolboxData("<{0}:FileUploadManagerX runat=server EnableFileManage=true EnableRemoveConfirm=true RemoveConfirmText=是否確定刪除檔案? EnableRemoveConfirmWithFileName=true Filter='*.*' FilterDescript='All Files (*.*)' MaxLengthLimit=4096000 MaxQueueLimit=5 MaxUploadLimit=1 />")]
	public class FileUploadManagerX:FileUploadManager {
		public override FileUploadManager.UseModes UseMode { get { return FileUploadManager.UseModes.FileUploadManagerX; } }
		/// <summary>
		/// Each call throws away the key's X rows and copies them again from the saved tables, so
		/// anything written to the X tables before this call is lost; the copy is committed at once
		/// in its own transaction.
		/// </summary>
		public override void LoadKey(string Key) {
			base.LoadKey(Key);

			SQLScript script = new SQLScript("清除所有 X 表內容，並複製目前 fileDetail 和 fileDetailTrash 至 fileDetailX 和 fileDetailTrashX 資料表。");
			script.SQL = "DELETE FROM fileDetailX WHERE fimPK=@fimPK";
			script.SQL = "DELETE FROM fileDetailTrashX WHERE fimPK=@fimPK";
			script.SQL = "INSERT INTO fileDetailX SELECT * FROM fileDetail WHERE fimPK=@fimPK";
			script.SQL = "INSERT INTO fileDetailTrashX SELECT * FROM fileDetailTrash WHERE fimPK=@fimPK";
			using (SqlConnection cn = CtrlDB.DefaultSqlConnection) {
				cn.Open();
				SqlTransaction trans = cn.BeginTransaction();
				try {
					CtrlDB.ExecNonQuery(script, new DBParam("@fimPK", Key), ref trans);
					trans.Commit();
				} catch {
					throw;
				}
			}
		}

		/// <summary>
		/// The overloads without data pass a new FileUploadManagerData, so the main row gets
		/// whatever values a fresh instance holds; the overloads without a transaction let _Save
		/// open and commit its own.
		/// </summary>
		public override void Save() {
			SqlTransaction trans = null;
			_Save(new FileUploadManagerData(),ref trans);
		}
		public override void Save(FileUploadManagerData obj) {
			SqlTransaction trans = null;
			_Save(obj,ref trans);
		}
		public void Save(FileUploadManagerData obj
						, ref SqlTransaction transaction) {
			_Save(obj, ref transaction);
		}
		public void Save(ref SqlTransaction transaction) {
			FileUploadManagerData obj = new FileUploadManagerData();
			_Save(obj, ref transaction);
		}

		private void _Save(FileUploadManagerData obj
						, ref SqlTransaction transaction) {
			VerifySecurityInfo(obj);
			bool inTransaction = false;
			SqlConnection cn = null;
			// When a transaction is passed in, its connection is reused and committing and closing
			// stay with the caller; otherwise a new connection and transaction are owned here.
			SqlTransaction trans = transaction;
			if (trans != null) {
				inTransaction = true;
				cn = trans.Connection;
			} else {
				cn = CtrlDB.DefaultSqlConnection;
				cn.Open();
				trans = cn.BeginTransaction();
			}
			string key = this.Key;
			HttpContext context = CtrlPage.Current;
			string uploadRoot = context.Server.MapPath(SysModule.UploadRoot + key + "/");

			DirectoryInfo uploadDir = new DirectoryInfo(uploadRoot);
			if(!uploadDir.Exists){uploadDir.Create();}

			DataTable fileMain = SysTable.fileMain.GetDataRow(key,ref trans);
			DataTable fileDetail = SysTable.fileDetailX.GetDataTable(key,ref trans);
			// Clear empties only the in-memory table, so fileDetail ends up holding just the rows
			// built below for newly moved files; rows already in fileDetailX stay in the database.
			fileDetail.Clear();
			DataTable uploadedFiles = SysTable.fileDetailTemp.GetDataTable(key,ref trans);

			bool isInsert=false;
			DataRow row = null;
			// No main row yet means a first save: creation time and user are set only then, while
			// the fields below are written on every save.
			if (fileMain.Rows.Count == 0) {
				isInsert = true;
				row = fileMain.NewRow();
				CtrlDataRow.SetVal(ref row, SysModule.fileMain.fimPK, key);
				CtrlDataRow.SetVal(ref row, SysModule.fileMain.fimCreateDTime, obj.CreateDTime);
				CtrlDataRow.SetVal(ref row, SysModule.fileMain.fimCreateUserNo, obj.CreateUserNo);
				CtrlDataRow.SetVal(ref row, SysModule.fileMain.fimCreateUserName, obj.CreateUserName);
				fileMain.Rows.Add(row);
			} else {
				row = fileMain.Rows[0];
				isInsert = false;
			}
			CtrlDataRow.SetVal(ref row, SysModule.fileMain.fimFromIP, obj.FromIP);
			if (obj.EnableSecure) {
				CtrlDataRow.SetVal(ref row, SysModule.fileMain.fimSecureFlag, "1");
			} else {
				CtrlDataRow.SetVal(ref row, SysModule.fileMain.fimSecureFlag, "0");
			}
			CtrlDataRow.SetVal(ref row, SysModule.fileMain.fimSecureID, obj.SecureID);
			CtrlDataRow.SetVal(ref row, SysModule.fileMain.fimSecurePWD, obj.SecurePWD);
			CtrlDataRow.SetVal(ref row, SysModule.fileMain.fimDescript, obj.Descript);
			CtrlDataRow.SetVal(ref row, SysModule.fileMain.fimMemo, obj.Memo);

			SQLScript move = new SQLScript("把目前最新的資料 X 系列新增至正式表");
			move.SQL = "DELETE FROM fileDetail WHERE fimPK = @fimPK";
			move.SQL = "DELETE FROM fileDetailTrash WHERE fimPK = @fimPK";
			move.SQL = "INSERT INTO fileDetail SELECT * FROM fileDetailX WHERE fimPK = @fimPK";
			move.SQL = "INSERT INTO fileDetailTrash SELECT * FROM fileDetailTrashX WHERE fimPK = @fimPK";
			try {
				if (isInsert) {
					SysTable.fileMain.Insert(ref row, ref trans);
				} else {
					SysTable.fileMain.Update(ref row, ref trans);
				}
				foreach (DataRow uploadedFile in uploadedFiles.Rows) {
					DataRow tempRow = uploadedFile;

					// Temporary files are named by fidDNo alone; a temp row whose file is missing
					// gets no detail row but is still deleted below.
					FileInfo file = new FileInfo(Page.Server.MapPath(SysModule.TempFileRoot + uploadedFile["fidDNo"].ToString()));
					if (file.Exists) {
						string fileNewLocation = uploadDir.FullName + uploadedFile["fidDNo"].ToString();
						if (file.Exists) {
							file.MoveTo(fileNewLocation);

							DataRow detail = fileDetail.NewRow();
							CtrlDataRow.SetVal(ref detail, SysModule.fileDetail.fimPK, CtrlDataRow.GetVal(ref tempRow, SysModule.fileDetailTemp.fimPK));
							CtrlDataRow.SetVal(ref detail, SysModule.fileDetail.fidDNo, CtrlDataRow.GetVal(ref tempRow, SysModule.fileDetailTemp.fidDNo));
							CtrlDataRow.SetVal(ref detail, SysModule.fileDetail.fidLength, CtrlDataRow.GetVal(ref tempRow, SysModule.fileDetailTemp.fidLength));
							CtrlDataRow.SetVal(ref detail, SysModule.fileDetail.fidViewCount, 0);
							// If the stored creation time cannot be parsed, the exception is
							// swallowed and the detail row gets no creation time.
							try {
								DateTime tmp = DateTime.Parse(CtrlDataRow.GetVal(ref tempRow, SysModule.fileDetailTemp.fidCreateDTime));
								CtrlDataRow.SetVal(ref detail, SysModule.fileDetail.fidCreateDTime, tmp);
							} catch {}
							CtrlDataRow.SetVal(ref detail, SysModule.fileDetail.fidExtension, CtrlDataRow.GetVal(ref tempRow, SysModule.fileDetailTemp.fidExtension));
							CtrlDataRow.SetVal(ref detail, SysModule.fileDetail.fidContentType, CtrlDataRow.GetVal(ref tempRow, SysModule.fileDetailTemp.fidContentType));
							CtrlDataRow.SetVal(ref detail, SysModule.fileDetail.fidName, CtrlDataRow.GetVal(ref tempRow, SysModule.fileDetailTemp.fidName));
							CtrlDataRow.SetVal(ref detail, SysModule.fileDetail.fidDescript, CtrlDataRow.GetVal(ref tempRow, SysModule.fileDetailTemp.fidDescript));
							CtrlDataRow.SetVal(ref detail, SysModule.fileDetail.fidMemo, CtrlDataRow.GetVal(ref tempRow, SysModule.fileDetailTemp.fidMemo));
							fileDetail.Rows.Add(detail);
						}
					}
				}
				// Temp rows are deleted only after every file has been moved, and the new X rows
				// are inserted before the move script runs so that it copies them into fileDetail.
				foreach (DataRow uploadedFile in uploadedFiles.Rows) {
					DataRow del = uploadedFile;
					SysTable.fileDetailTemp.Delete(ref del, ref trans);
				}
				foreach (DataRow detail in fileDetail.Rows) {
					DataRow insert = detail;
					SysTable.fileDetailX.Insert(ref insert, ref trans);
				}

				// The move script deletes the saved detail and trash rows for the key and refills
				// them from fileDetailX and fileDetailTrashX.
				CtrlDB.ExecNonQuery(move, new DBParam("@fimPK", key), ref trans);

				// Commit and dispose happen only for a transaction opened here; a passed-in one is
				// left open for the caller.
				if (!inTransaction) {
					trans.Commit();
				}
			} catch {
				throw;
			} finally {
				if (!inTransaction) {
					cn.Dispose();
				}
			}
		}

		/// <summary>
		/// Works only inside the caller's transaction and never commits it. Key must be 32
		/// characters, or an exception is thrown before anything is touched.
		/// </summary>
		public void RemoveAll(ref SqlTransaction transaction) {
			if (Key.Length != 32) {
				throw new Exception("執行移除所有上傳的檔案時發生錯誤，Key 長度不正確。");
			}
			SqlTransaction trans = transaction;

			string tempPath = Page.Server.MapPath(SysModule.TempFileRoot);
			// Saved, working and trash files all live in one folder named after the key, while
			// temp files sit in the shared temporary folder.
			string finalPath = Page.Server.MapPath(SysModule.UploadRoot) + this.Key + "/";

			try {
				DataTable dt = SysTable.fileMain.GetDataRow(Key, ref trans);
				if (dt.Rows.Count > 0) {
					DataRow dr = dt.Rows[0];
					SysTable.fileMain.Delete(ref dr, ref trans);
				}

				DataTable tempDT = SysTable.fileDetailTemp.GetDataTable(this.Key, ref trans);
				foreach (DataRow row in tempDT.Rows) {
					DataRow dr = row;

					FileInfo fi = new FileInfo(tempPath + row["fidDNo"].ToString());
					if (fi.Exists) {
						// File delete errors are ignored so that the row deletes still go ahead.
						try {
							fi.Delete();
						} catch { }
					}

					SysTable.fileDetailTemp.Delete(ref dr, ref trans);
				}

				DataTable detailDT = SysTable.fileDetail.GetDataTable(this.Key, ref trans);
				foreach (DataRow row in detailDT.Rows) {
					DataRow dr = row;

					FileInfo fi = new FileInfo(finalPath + row["fidDNo"].ToString());
					if (fi.Exists) {
						try {
							fi.Delete();
						} catch { }
					}

					SysTable.fileDetail.Delete(ref dr, ref trans);
				}
				DataTable detailXDT = SysTable.fileDetailX.GetDataTable(this.Key, ref trans);
				foreach (DataRow row in detailXDT.Rows) {
					DataRow dr = row;

					FileInfo fi = new FileInfo(finalPath + row["fidDNo"].ToString());
					if (fi.Exists) {
						try {
							fi.Delete();
						} catch { }
					}

					SysTable.fileDetailX.Delete(ref dr, ref trans);
				}
				DataTable trashDT = SysTable.fileDetailTrash.GetDataTable(this.Key, ref trans);
				foreach (DataRow row in trashDT.Rows) {
					DataRow dr = row;

					FileInfo fi = new FileInfo(finalPath + row["fidDNo"].ToString());
					if (fi.Exists) {
						try {
							fi.Delete();
						} catch { }
					}

					SysTable.fileDetailTrash.Delete(ref dr, ref trans);
				}
				DataTable trashXDT = SysTable.fileDetailTrashX.GetDataTable(this.Key, ref trans);
				foreach (DataRow row in trashXDT.Rows) {
					DataRow dr = row;

					FileInfo fi = new FileInfo(finalPath + row["fidDNo"].ToString());
					if (fi.Exists) {
						try {
							fi.Delete();
						} catch { }
					}

					SysTable.fileDetailTrashX.Delete(ref dr, ref trans);
				}

				// Files left in the key's folder without a row are removed too; the folder itself
				// stays, and any error here is ignored.
				DirectoryInfo dir = new DirectoryInfo(finalPath);
				if(dir.Exists){
					try{
						FileInfo[] list = dir.GetFiles();
						if(list.Length > 0){
							foreach(FileInfo file in list){
								file.Delete();
							}
						}
					}catch{}
				}
			} catch {
				throw;
			}
		}
	}
}
