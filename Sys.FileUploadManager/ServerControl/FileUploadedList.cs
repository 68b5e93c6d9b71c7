/*
 * A control that renders a key's uploaded files as a list of HTML items, each showing name and
 * size and optionally a download link. Render reads the key's main row to check the given SecureID
 * and SecurePWD. It then queries temporary (T) and saved (R) files together and hides the saved
 * files when the check fails. Nothing is rendered when the key is unset or no files are found.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using TM.Controller;
using Sys.FileUploadManager.DataAccessLayer.TableModel;

namespace Sys.FileUploadManager.ServerControl {
	/// <summary>
	/// FileUploadedList 動態列出所傳入之 Key 的檔案使用狀況
	/// </summary>
	[DefaultProperty("Text")]
	[ToolboxData("<{0}:FileUploadedList runat=server />")]
	public class FileUploadedList : Control {
		private string root;
		private string _CssClass = string.Empty;
		private string _Key=string.Empty;
		private string _SecureID;
		private string _SecurePWD;
		private bool _EnableDownloadLink = true;

		public string CssClass {
			get { return _CssClass; }
			set { 
				_CssClass = value;
			}
		}
		/// <summary>
		/// Values that are not exactly 32 characters are ignored and the previous key is kept, so
		/// Render outputs nothing if only such values were given.
		/// </summary>
		public string Key {
			get { return _Key; }
			set {
				if (value.Length != 32) {
				} else {
					_Key = value;
				}
			}
		}
		public string SecureID { get => _SecureID; set => _SecureID = value; }
		public string SecurePWD { get => _SecurePWD; set => _SecurePWD = value; }
		public bool EnableDownloadLink { get => _EnableDownloadLink; set => _EnableDownloadLink = value; }


		protected override void Render(HtmlTextWriter writer) {
			if(_Key.Length == 0){return;}//沒傳入 key 屬性時
			SQLScript script = new SQLScript();
				script.Description="將暫存檔與已儲存的資料列出，並定義類型(T 為暫存;R 為實際儲存)";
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
				script.SQL = "FROM fileDetail";
				script.SQL = "WHERE fimPK = @PK";

				bool validSecurity = false;
				DataTable dt = null;
				using (SqlConnection cn = CtrlDB.DefaultSqlConnection) {
					cn.Open();
					SqlTransaction trans = cn.BeginTransaction();
					try {
						DataTable fileMain = SysTable.fileMain.GetDataRow(this.Key, ref trans);
						if (fileMain.Rows.Count > 0) {
							DataRow row = fileMain.Rows[0];
							bool enableSecure = row["fimSecureFlag"].ToString() == "1";
							if (enableSecure) {
								string secureID = row["fimSecureID"].ToString();
								string securePWD = row["fimSecurePWD"].ToString();

								// The ID is compared ignoring case and the password with case; a
								// missing SecureID counts as empty.
								if (string.Compare(secureID.ToLower(), (this.SecureID ?? string.Empty).ToLower()) == 0
										&& string.Compare(securePWD, this.SecurePWD) == 0) {
									// 通過身分認證
									validSecurity = true;
								}
							} else {
								validSecurity = true;
							}
						} else {
							// 資料表沒有此 Key 資料，視為通過認證
							validSecurity = true;
						}

						dt = CtrlDB.ExecQuery(script, new DBParam("@PK", _Key));
						trans.Commit();
					} catch {
						throw;
					}
				}
				// Without a passing check only temporary files remain, so the list still shows
				// files just uploaded but not the saved ones.
				if (!validSecurity) {
					// 不是正確的身分認證，只能顯示暫存檔
					dt.DefaultView.RowFilter = "Status='T'";
					dt = dt.DefaultView.ToTable();
				}
			//獲取已上傳的物件
			if(dt == null){return;}
			if(dt.Rows.Count == 0){return;}

			root = SysModule.AbsoluteProgramRoot;
			
			string TargetClientID = this.ClientID;


			StringOf outp = new StringOf("\n");
				outp.Add("");

			Control finalControl = null;

			HtmlGenericControl item = new HtmlGenericControl("link");
				item.Attributes.Add("rel","stylesheet");
				item.Attributes.Add("type","text/css");
				item.Attributes.Add("href",root + "style.css");
				finalControl = item;
			outp.Add(CtrlWebControl.GetHTML(ref finalControl));

			string cssClass = (this.CssClass.Length == 0 ? string.Empty : " class='" + this.CssClass + "'");
			outp.Add("<div id='##ID##'" + cssClass + ">");
				outp.Add("\t<div id='##ID##_uploaded' class='uploaded'>");
				foreach (DataRow dr in dt.Rows) {
					string status = dr["Status"].ToString();
					string dNo = dr["fidDNo"].ToString();
					string fileName = dr["fidName"].ToString() + dr["fidExtension"].ToString();
					// fidLength is cast straight to int, so the column must hold an int value.
					int length = (int)dr["fidLength"];
					string sizeString = GetFileSizeString(length);

					outp.Add("\t\t<div class='uploadedItem'>");
					outp.Add("\t\t\t<span class='fileName'>");
					if (this.EnableDownloadLink) {
						// The link splits fidDNo into its first 12 characters as v and the rest as
						// k, and passes the T or R status as s; fidDNo must be at least 12
						// characters long.
						outp.Add("<a href='"
								+ root + "file/?v=" + dNo.Substring(0,12) + "&s=" + status
								+"&k=" + dNo.Substring(12)
							+ "' target='_blank'>");
					}
					outp.Add(HttpUtility.HtmlEncode(fileName) + " (" + sizeString + ")");
					if (this.EnableDownloadLink) {
						outp.Add("</a>");
					}
					outp.Add("</span><span class='percentage'></span>");
					outp.Add("\t\t</div>");
				}
				outp.Add("\t</div>");
			outp.Add("</div>");

			// The ##ID## markers are replaced by the control's client id only here, after all
			// items are built.
			writer.Write(
				outp.ToStringOf().Replace("##ID##",TargetClientID)
				);
		}
		/// <summary>
		/// Converts bytes to KB rounded to two decimals, and above 1000 KB divides by 1000 into MB,
		/// again rounded to two decimals; for example 2048 gives 2KB, and 1536000 gives 1500 KB and
		/// then 1.5MB.
		/// </summary>
		private string GetFileSizeString(int len){
			double len1 = Math.Round((double)len / 1024 * 100) / 100;
			string unit = "KB";
			if (len1 > 1.00 * 1000) {
				len1 = Math.Round(len1 * 0.001 * 100) / 100;
				unit = "MB";
			} 
			return len1.ToString() + unit;
		}
	}
}
