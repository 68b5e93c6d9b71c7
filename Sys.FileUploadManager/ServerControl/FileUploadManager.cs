/*
 * Provides an ASP.NET server control that renders a client-side file upload widget and moves the
 * uploaded files from a temporary area into permanent storage under a per-session key. Start or
 * LoadKey must run first to set the 32-character key kept in ViewState. Every other operation
 * reads that key. Render writes the widget markup and a script URL that carries the control's
 * settings as query parameters. Save moves the files listed in the fileDetailTemp table into the
 * UploadRoot/Key/ folder and writes the main and detail records in one transaction. RemoveAll
 * deletes every record and file for the key, and Dispose calls RefreshFile, which deletes folder
 * files that no record lists.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Data;
using System.Web;
using System.IO;
using TM.Controller;
using Sys.FileUploadManager.DataAccessLayer.TableModel;

namespace Sys.FileUploadManager.ServerControl
{
    /// <summary>
    /// The designer inserts these attribute values only when the control is dragged from the
    /// toolbox. At runtime the defaults come from the field initializers below, so MaxLengthLimit
    /// is 1024000 there, not 4096000.
    /// </summary>
    [ToolboxData("<{0}:FileUploadManager runat=server "
	    + "EnableFileManage=true EnableRemoveConfirm=true "
        + "RemoveConfirmText=是否確定刪除檔案? EnableRemoveConfirmWithFileName=true "
	    + "Filter='*.*' FilterDescript='All Files (*.*)' "
	    + "MaxLengthLimit=4096000 MaxQueueLimit=5 MaxUploadLimit=1 />")]
    public class FileUploadManager: Control
    {
        /// <summary>
        /// Set by CreateChildControls once it has put the style and script tags in the page header.
        /// Render reads it to decide whether those tags must be written inline instead.
        /// </summary>
        private bool _IsAddedHeader = false;

	    private bool _EnableFileManage = true;
	    private string _CssClass = string.Empty;
	    private string _Filter = string.Empty;
	    private string _FilterDescript = string.Empty;
	    /// <summary>
	    /// Render sends the three limits to the client only when they are above zero, so zero or a
	    /// negative value leaves the limit out of the script URL.
	    /// </summary>
	    private int _MaxLengthLimit = 1024000;
	    private int _MaxQueueLimit = 5;
	    private int _MaxUploadLimit = 1;
	    private string _RemoveConfirmText = "是否確定刪除檔案 ?";
	    private bool _EnableRemoveConfirm = true;
        private bool _EnableDownloadLink = true;
        private bool _EnableRemoveConfirmWithFileName = true;
        private bool _EnableTrashRecycle = false;

        /// <summary>
        /// The mode picks between two script paths and two mode markers in the rendered markup.
        /// </summary>
        public enum UseModes{FileUploadManager,FileUploadManagerX}
        /// <summary>
        /// Derived classes can override this to return FileUploadManagerX. Render then loads
        /// "scriptx/" instead of "script/" and writes mode='X' on the outer div.
        /// </summary>
        public virtual UseModes UseMode{ get { return UseModes.FileUploadManager; } }

        public bool IsStarting
        {
            get
            {
                // A key counts as started only when it has exactly 32 characters, the same length
                // LoadKey and RemoveAll require. The empty string returned by Key before any Start
                // is therefore not started.
                if (this.Key.Length == 32)
                {
                    return true;
                }
                else return false;
            }
        }

	    /// <summary>啟用檔案管理</summary>
	    public bool EnableFileManage
	    {
		    get{ return this._EnableFileManage;}
		    set{ this._EnableFileManage = value ;}
	    }

        /// <summary>啟用檔案下載連結</summary>
        public bool EnableDownloadLink
        {
            get { return this._EnableDownloadLink; }
            set { this._EnableDownloadLink = value; }
        }

        /// <summary>啟用檔案刪除顯示檔名</summary>
        public bool EnableRemoveConfirmWithFileName
        {
            get { return this._EnableRemoveConfirmWithFileName; }
            set { this._EnableRemoveConfirmWithFileName = value; }
        }


        /// <summary>
        /// When true, and file management is also enabled, Render sends del=1 and adds the
        /// recycle-bin div.
        /// </summary>
        public bool EnableTrashRecycle
        {
            get { return this._EnableTrashRecycle; }
            set { this._EnableTrashRecycle = value; }
        }

	    /// <summary>外觀風格 CSS類別名稱(可略)</summary>
	    public string CssClass
	    {
		    get{ return this._CssClass;}
		    set{ this._CssClass = value ;}
	    }

	    /// <summary>選檔篩選條件</summary>
	    public string Filter
	    {
		    get{ return this._Filter;}
		    set{ this._Filter = value ;}
	    }

	    /// <summary>選檔篩選條件 說明</summary>
	    public string FilterDescript
	    {
		    get{ return this._FilterDescript;}
		    set{ this._FilterDescript = value; }
	    }

	    /// <summary>檔案的位元組大小限制</summary>
	    public int MaxLengthLimit
	    {
		    get{ return this._MaxLengthLimit;}
            set{ this._MaxLengthLimit = value; }
	    }

	    /// <summary>列隊的檔案數量限制</summary>
	    public int MaxQueueLimit
	    {
		    get{ return this._MaxQueueLimit;}
		    set{ this._MaxQueueLimit = value; }
	    }

	    /// <summary>上傳的檔案數量限制</summary>
	    public int MaxUploadLimit
	    {
		    get{ return this._MaxUploadLimit;}
		    set{ this._MaxUploadLimit = value; }
	    }

	    /// <summary>上傳刪除的提示訊息</summary>
	    public string RemoveConfirmText
	    {
		    get{ return this._RemoveConfirmText;}
                set { this._RemoveConfirmText = value; }
	    }

	    /// <summary>啟用上傳刪除提示訊息</summary>
	    public bool EnableRemoveConfirm
	    {
		    get{ return this._EnableRemoveConfirm;}
		    set{ this._EnableRemoveConfirm = value; }
	    }

        /// <summary>作業關聯編號</summary>
        [Bindable(true), Category("Appearance"), DefaultValue(""), Localizable(true)]
        public string Key
        {
            get
            {
                // The key lives in ViewState so it survives postbacks. A missing entry reads as
                // the empty string, never null.
                object o = ViewState["Key"];
                return (o == null) ? String.Empty : (string)o;
            }
        }
        /// <summary>
        /// The setter is private, so the key can change only through Start or LoadKey.
        /// </summary>
        private void SetKey(string value)
        {
            ViewState["Key"] = value;
        }


        /// <summary>
        /// Temporary files are cleaned up before a new key is made. The key is a hash of the
        /// session ID, a "$" separator and the current time formatted to 20 digits, down to
        /// millionths of a second. Two calls in the same session therefore produce different keys.
        /// </summary>
        public void Start()
        {
            //清理垃圾檔
            SysOperation.CheckPoint_RemoveTempFile();
            //取得Key
            SetKey(CtrlEncryption.GetMD5Text(this.Page.Session.SessionID + "$"
                + System.DateTime.Now.ToString("yyyyMMddHHmmssffffff")));
        }

        /// <summary>
        /// Lets a later request resume work on a key saved elsewhere. Any key that is not exactly
        /// 32 characters long throws, and so does a null key, because Length is read on it.
        /// </summary>
        public virtual void LoadKey(string Key)
        {
            if (Key.Length != 32)
            {
                throw new Exception("工作階段金鑰不正確。");
            }
            SetKey(Key);
        }

        /// <summary>
        /// Skips VerifySecurityInfo. _Save then writes a fresh FileUploadManagerData, so the record
        /// is saved with that type's default security and descriptive values.
        /// </summary>
        public virtual void Save()
        {
            _Save(null);
        }

        public virtual void Save(FileUploadManagerData obj)
        {
            // Validation runs before anything is read or moved, so a bad SecureID or SecurePWD
            // stops the save with no change to files or tables.
            VerifySecurityInfo(obj);
            _Save(obj);
        }

        /// <summary>
        /// The length checks apply only when EnableSecure is set. Both bounds are inclusive:
        /// SecureID allows 4 to 32 characters and SecurePWD allows 4 to 128, so a 3-character ID or
        /// a 129-character password throws. A null obj throws on the first property read.
        /// </summary>
        public void VerifySecurityInfo(FileUploadManagerData obj)
        {
            if (obj.EnableSecure)
            {
                if(obj.SecureID.Length < 4 || obj.SecureID.Length > 32 ){
                    throw new Exception("當設定啟用安全性時，安全性帳號的字元長度必須在 4 到 32 個字元之間。");
                }
                if (obj.SecurePWD.Length < 4 || obj.SecurePWD.Length > 128)
                {
                    throw new Exception("當設定啟用安全性時，安全性密碼的字元長度必須在 4 ~ 128 個字元之間。");
                }
            }
        }
        private void _Save(FileUploadManagerData obj)
        {
            //檔案處理
            string Key = this.Key;
            // All three tables are loaded by key before the connection used for the transaction is
            // opened, so these reads take no part in it.
            DataTable ofileDetailTempDT = SysTable.fileDetailTemp.GetDataTable(Key);
            DataTable ofileDetailDT = SysTable.fileDetail.GetDataTable(Key);
            DataTable ofileMainDT = SysTable.fileMain.GetDataRow(Key);
            if (obj == null) { obj = new FileUploadManagerData(); }
            bool isInsert = false;
            DataRow orow = null;
            // With no main row yet, a new one is built with the key as primary key. The creation
            // time and creator fields are set only here, so later saves keep the first creator's
            // values.
            if (ofileMainDT.Rows.Count == 0)
            {

                isInsert = true;
                orow = ofileMainDT.NewRow();
                orow.SetVal(SysModule.fileMain.fimPK, Key);
                orow.SetVal(SysModule.fileMain.fimCreateDTime, obj.CreateDTime);
                orow.SetVal(SysModule.fileMain.fimCreateUserNo, obj.CreateUserNo);
                orow.SetVal(SysModule.fileMain.fimCreateUserName, obj.CreateUserName);
                ofileMainDT.Rows.Add(orow);
            }
            else
            {
                orow = ofileMainDT.Rows[0];
            }
            // These fields are overwritten on every save, both on insert and on update.
            orow.SetVal(SysModule.fileMain.fimFromIP, obj.FromIP);
            if (obj.EnableSecure)
            {
                // The secure flag is stored as the text "1" or "0", not as a boolean.
                orow.SetVal(SysModule.fileMain.fimSecureFlag, "1");
            }
            else
            {
                orow.SetVal(SysModule.fileMain.fimSecureFlag, "0");
            }
            orow.SetVal(SysModule.fileMain.fimSecureID, obj.SecureID);
            orow.SetVal(SysModule.fileMain.fimSecurePWD, obj.SecurePWD);
            orow.SetVal(SysModule.fileMain.fimDescript, obj.Descript);
            orow.SetVal(SysModule.fileMain.fimMemo, obj.Memo);


            // Each temporary record points to a file under TempFileRoot named by its fidDNo. If
            // that file is missing, no detail row is added, but the temporary record is still
            // deleted in the transaction below.
            foreach (DataRow r in ofileDetailTempDT.Rows)
            {
                var rr = r;
                //檔案是否存在
                var fi = new FileInfo(Page.Server.MapPath(SysModule.TempFileRoot + r["fidDNo"].ToString()));
                if (fi.Exists)
                {
                    //檢查檔案目錄是否存在。
                    var di = new DirectoryInfo(Page.Server.MapPath(SysModule.UploadRoot + Key + "/"));
                    // The per-key folder is created on first use, so the first save for a key
                    // creates UploadRoot/Key/.
                    if (!di.Exists)
                    {
                        di.Create();
                    }
                    //移動檔案
                    var p = di.FullName + r["fidDNo"].ToString();
                    if (fi.Exists)
                    {
                        // The file keeps its fidDNo name in the new folder. FileInfo.MoveTo throws
                        // if a file of that name is already there, which ends the save before any
                        // database write.
                        fi.MoveTo(p);
                        var row = ofileDetailDT.NewRow();
                        row.SetVal(SysModule.fileDetail.fimPK, rr.GetVal(SysModule.fileDetailTemp.fimPK));
                        row.SetVal(SysModule.fileDetail.fidDNo, rr.GetVal(SysModule.fileDetailTemp.fidDNo));
                        row.SetVal(SysModule.fileDetail.fidLength, rr.GetVal(SysModule.fileDetailTemp.fidLength));
                        // A newly moved file starts with a view count of zero.
                        row.SetVal(SysModule.fileDetail.fidViewCount, 0);
                        try
                        {
                            // If the stored creation time cannot be parsed, the empty catch leaves
                            // this field unset and the row is still added.
                            DateTime date = DateTime.Parse(rr.GetVal(SysModule.fileDetailTemp.fidCreateDTime));
                            row.SetVal(SysModule.fileDetail.fidCreateDTime, date);
                        }
                        catch { }
                        row.SetVal(SysModule.fileDetail.fidExtension, rr.GetVal(SysModule.fileDetailTemp.fidExtension));
                        row.SetVal(SysModule.fileDetail.fidContentType, rr.GetVal(SysModule.fileDetailTemp.fidContentType));
                        row.SetVal(SysModule.fileDetail.fidName, rr.GetVal(SysModule.fileDetailTemp.fidName));
                        row.SetVal(SysModule.fileDetail.fidDescript, rr.GetVal(SysModule.fileDetailTemp.fidDescript));
                        row.SetVal(SysModule.fileDetail.fidMemo, rr.GetVal(SysModule.fileDetailTemp.fidMemo));
                        ofileDetailDT.Rows.Add(row);
                    }
                }

                
            }
            // Files have already been moved at this point. Only the database writes below share
            // the transaction.
            var cn = CtrlDB.DefaultSqlConnection;
            try
            {
                cn.Open();
                var tran= cn.BeginTransaction();
                try
                {
                    // isInsert, set earlier, decides whether the main row is inserted as new or
                    // updated in place.
                    if (isInsert)
                    {
                        var oRow = ofileMainDT.Rows[0];
                        SysTable.fileMain.Insert(ref oRow, ref tran);
                    }
                    else
                    {
                        var row = ofileMainDT.Rows[0];
                        SysTable.fileMain.Update(ref row, ref tran);
                    }
                    // Every temporary record for the key is deleted, including those whose file
                    // was missing.
                    foreach (DataRow r in ofileDetailTempDT.Rows)
                    {
                        var row = r;
                        SysTable.fileDetailTemp.Delete(ref row, ref tran);
                    }
                    // Each row now in the detail table is deleted and then inserted again. That
                    // covers the rows loaded for the key and the rows added above for the moved
                    // files.
                    foreach (DataRow r in ofileDetailDT.Rows)
                    {
                        var row = r;
                        SysTable.fileDetail.Delete(ref row, ref tran);
                    }
                    foreach (DataRow r in ofileDetailDT.Rows)
                    {
                        var row = r;
                        SysTable.fileDetail.Insert(ref row, ref tran);
                    }
                    
                    // The commit runs only after every write succeeds. Any exception is rethrown,
                    // and the finally block still disposes the connection.
                    tran.Commit();
                }
                catch { throw; }
            }
            finally
            {
                if (cn != null)
                {
                    cn.Dispose();
                }
            }
        }

        public void RemoveAll()
        {
            // Without a 32-character key there is nothing to remove, so the method returns
            // silently instead of throwing.
            if (this.Key.Length != 32)
            {
                return;
            }
            // Temporary files sit flat under TempFileRoot, while saved files sit under the per-key
            // subfolder. That is why the temporary table uses a different base path from the other
            // four tables.
            string tempfile_path = Page.Server.MapPath(SysModule.TempFileRoot);//檔案存放目錄
            string file_path = Page.Server.MapPath(SysModule.UploadRoot) + Key + "/";//檔案存放目錄

            var cn = CtrlDB.DefaultSqlConnection;
            try
            {
                cn.Open();
                var tran = cn.BeginTransaction();
                try
                {
                    // The main record is read inside the transaction and deleted only if it
                    // exists, so calling RemoveAll twice does not fail on this step.
                    var fileMainDT = SysTable.fileMain.GetDataRow(Key, ref tran);
                    if (fileMainDT.Rows.Count > 0)
                    {
                        var oRow = fileMainDT.Rows[0];
                        SysTable.fileMain.Delete(ref oRow, ref tran);
                    } 

                    
                    // For each of the five tables in turn (temp, detail, X, trash, trash X), the
                    // file named by fidDNo is deleted first and then the record. A file that
                    // cannot be deleted is ignored, and its record is still removed.
                    var DT = SysTable.fileDetailTemp.GetDataTable(Key, ref tran);
                    foreach (DataRow r in DT.Rows)
                    {
                        var rr = r;
                        var fi = new FileInfo(tempfile_path + r["fidDNo"].ToString());
                        if (fi.Exists)
                        {
                            try { fi.Delete(); }
                            catch { }
                        }
                        SysTable.fileDetailTemp.Delete(ref rr, ref tran);
                    }

                    DT = SysTable.fileDetail.GetDataTable(Key, ref tran);
                    foreach (DataRow r in DT.Rows)
                    {
                        var rr = r;
                        var fi = new FileInfo(file_path + r["fidDNo"].ToString());
                        if (fi.Exists)
                        {
                            try { fi.Delete(); }
                            catch { }
                        }
                        SysTable.fileDetail.Delete(ref rr, ref tran);
                    }

                    DT = SysTable.fileDetailX.GetDataTable(Key, ref tran);
                    foreach (DataRow r in DT.Rows)
                    {
                        var rr = r;
                        var fi = new FileInfo(file_path + r["fidDNo"].ToString());
                        if (fi.Exists)
                        {
                            try { fi.Delete(); }
                            catch { }
                        }
                        SysTable.fileDetailX.Delete(ref rr, ref tran);
                    }
                    DT = SysTable.fileDetailTrash.GetDataTable(Key, ref tran);
                    foreach (DataRow r in DT.Rows)
                    {
                        var rr = r;
                        var fi = new FileInfo(file_path + r["fidDNo"].ToString());
                        if (fi.Exists)
                        {
                            try { fi.Delete(); }
                            catch { }
                        }
                        SysTable.fileDetailTrash.Delete(ref rr, ref tran);
                    }
                    DT = SysTable.fileDetailTrashX.GetDataTable(Key, ref tran);
                    foreach (DataRow r in DT.Rows)
                    {
                        var rr = r;
                        var fi = new FileInfo(file_path + r["fidDNo"].ToString());
                        if (fi.Exists)
                        {
                            try { fi.Delete(); }
                            catch { }
                        }
                        SysTable.fileDetailTrashX.Delete(ref rr, ref tran);
                    }
                    //清除目錄內的檔案。
                    var dir = new DirectoryInfo(file_path);
                    if (dir.Exists)
                    {
                        try
                        {
                            var fis = dir.GetFiles();
                            if (fis.Length > 0)
                            {
                                foreach (FileInfo fi in fis)
                                {
                                    fi.Delete();
                                }
                            }
                        }
                        catch { }
                    } 
                    // The record deletions commit here, after all the file deletions above.
                    tran.Commit();
                }
                catch { throw; }
            }
            finally
            {
                if (cn != null)
                {
                    cn.Dispose();
                }
            }
        }

        protected override void CreateChildControls()
        {
            // Header tags can be added only when the page has a server-side head. Otherwise
            // _IsAddedHeader stays false and Render writes the tags inline.
            if (Page.Header != null)
            {
                string root = SysModule.AbsoluteProgramRoot;
                // Each tag is added only if no control with ID s1 to s5 already exists in the
                // header. Several instances of this control on one page therefore share a single
                // set of stylesheets and scripts.
                if (this.Page.Header.FindControl("s1") == null)
                {
                    HtmlGenericControl s1 = new HtmlGenericControl("link");
                    s1.ID = "s1";
                    s1.Attributes.Add("rel", "stylesheet");
                    s1.Attributes.Add("type", "text/css");
                    s1.Attributes.Add("href", root + "uploadify.css");
                    Page.Header.Controls.Add(s1);
                }
                if (this.Page.Header.FindControl("s2") == null)
                {
                    HtmlGenericControl s2 = new HtmlGenericControl("script");
                    s2.ID = "s2";
                    s2.Attributes.Add("type", "text/javascript");
                    s2.Attributes.Add("src", root + "jquery.uploadify.js");
                    Page.Header.Controls.Add(s2);
                }
                if (this.Page.Header.FindControl("s3") == null)
                {
                    HtmlGenericControl s3 = new HtmlGenericControl("script");
                    s3.ID = "s3";
                    s3.Attributes.Add("type", "text/javascript");
                    s3.Attributes.Add("src", root + "swfobject.js");
                    Page.Header.Controls.Add(s3);
                }
                if (this.Page.Header.FindControl("s4") == null)
                {
                    HtmlGenericControl s4 = new HtmlGenericControl("script");
                    s4.ID = "s4";
                    s4.Attributes.Add("type", "text/javascript");
                    s4.Attributes.Add("src", root + "jquery.kernel.js");
                    Page.Header.Controls.Add(s4);
                }
                if (this.Page.Header.FindControl("s5") == null)
                {
                    HtmlGenericControl s5 = new HtmlGenericControl("link");
                    s5.ID = "s5";
                    s5.Attributes.Add("rel", "stylesheet");
                    s5.Attributes.Add("type", "text/css");
                    s5.Attributes.Add("href", root + "style.css");
                    Page.Header.Controls.Add(s5);
                }
                // Set only when the header exists, so Render skips its inline copies.
                _IsAddedHeader = true;
            }
        }


        protected override void Render(HtmlTextWriter writer)
        {

            // The client ID goes into the script URL as "id" and replaces every ##ID##
            // placeholder, so the script can find the matching elements.
            string clientID = this.ClientID;
            TM.Controller.WebParam WebParams = new WebParam();
            WebParams.Add("id", clientID);
            // Optional settings are added only when they hold a value. With the defaults the URL
            // carries id, l=1024000, q=5, u=1, cf=1 and the encoded cftxt, but no flt or fltdesc
            // because Filter is empty.
            if (this.Filter.Length > 0)
            {
                WebParams.Add("flt", Filter);
            }
            if (this.FilterDescript.Length > 0)
            {
                WebParams.Add("fltdesc", FilterDescript);
            }
            if (this.MaxLengthLimit > 0)
            {
                WebParams.Add("l", MaxLengthLimit);
            }
            if (this.MaxQueueLimit > 0)
            {
                WebParams.Add("q", MaxQueueLimit);
            }
            if (this.MaxUploadLimit > 0)
            {
                WebParams.Add("u", MaxUploadLimit);
            }
            // The confirm text is URL-encoded because it travels as a query value and may hold
            // non-ASCII characters. withfn=0 is sent only when the file name is turned off. With
            // the default true, nothing is added.
            if (this.EnableRemoveConfirm)
            {
                WebParams.Add("cf", 1);
                WebParams.Add("cftxt", this.Page.Server.UrlEncode(this.RemoveConfirmText));
                if (this.EnableRemoveConfirmWithFileName == false)
                {
                    WebParams.Add("withfn", "0");
                }
            }
            if (this.EnableTrashRecycle)
            {
                WebParams.Add("del", 1);
            }
            StringOf html = new StringOf("\n");
            HtmlGenericControl jQ;
            Control obj = null;
            html.Add("");
            string root = SysModule.AbsoluteProgramRoot;
            // Fallback for pages without a server-side head: the same five tags are built and
            // written inline before the widget.
            if (!_IsAddedHeader)
            {
                HtmlGenericControl s1 = new HtmlGenericControl("link");
                s1.Attributes.Add("rel", "stylesheet");
                s1.Attributes.Add("type", "text/css");
                s1.Attributes.Add("href", root + "uploadify.css");
                HtmlGenericControl s2 = new HtmlGenericControl("script");
                s2.Attributes.Add("type", "text/javascript");
                s2.Attributes.Add("src", root + "jquery.uploadify.js");
                HtmlGenericControl s3 = new HtmlGenericControl("script");
                s3.Attributes.Add("type", "text/javascript");
                s3.Attributes.Add("src", root + "swfobject.js");
                HtmlGenericControl s4 = new HtmlGenericControl("script");
                s4.ID = "s4";
                s4.Attributes.Add("type", "text/javascript");
                s4.Attributes.Add("src", root + "jquery.kernel.js");
                HtmlGenericControl s5 = new HtmlGenericControl("link");
                s5.Attributes.Add("rel", "stylesheet");
                s5.Attributes.Add("type", "text/css");
                s5.Attributes.Add("href", root + "style.css");
                obj = s1;
                html.Add(CtrlWebControl.GetHTML(ref obj));
                obj = s2;
                html.Add(CtrlWebControl.GetHTML(ref obj));
                obj = s3;
                html.Add(CtrlWebControl.GetHTML(ref obj));
                obj = s4;
                html.Add(CtrlWebControl.GetHTML(ref obj));
                obj = s5;
                html.Add(CtrlWebControl.GetHTML(ref obj));
            }
            jQ = new HtmlGenericControl("script");
            jQ.Attributes.Add("type", "text/javascript");
            // The settings reach the client only through this script URL's query string, served
            // from "script/" or "scriptx/" depending on UseMode.
            jQ.Attributes.Add("src", root + (this.UseMode == UseModes.FileUploadManager ? "script/" : "scriptx/") + "?" + WebParams.GetWebParamsString());
            obj = jQ;
            html.Add(CtrlWebControl.GetHTML(ref obj));
            html.Add("");


            // The class attribute is written only when CssClass is non-empty. The mode attribute
            // is always written, empty unless the mode is X.
            string cssClassStr = (CssClass.Length > 0) ? " class='" + CssClass + "'" : string.Empty;
            string modeStr = " mode='" + (this.UseMode == UseModes.FileUploadManagerX ? "X" : string.Empty) + "'";
            html.Add("<div id='##ID##'" + cssClassStr + modeStr+ ">");
            html.Add("\t<div id='##ID##_uploaded' class='uploaded'></div>");
            html.Add("\t<div id='##ID##_queuelist' class='queuelist'></div>");
            // The hidden input tells client script whether file management is on (value 1 or 0)
            // and whether download links are shown (dl "1" or empty).
            html.Add("\t<input type='hidden' id='##ID##_Enable'" 
                + "value='" + (EnableFileManage ? "1" : "0") + "'"
                + " dl='" + (EnableDownloadLink ? "1" : "") + "'"
                + " />");
            // The attach image and the file input appear only when file management is enabled, so
            // a disabled control shows its uploaded list without a picker.
            if (EnableFileManage)
            {
                html.Add("\t<img src='"+root+"attach.png' class='attach' />");
                html.Add("\t<input id='##ID##_FileData' type='file' "
                    + "name='##ID##_FileData' />");
            }

            // The key is put into the markup so client-side requests can name the record set they
            // work on.
            html.Add("\t<input type='hidden' ID='##ID##_PK' value='"
                + this.Key + "' />");

            if (EnableFileManage && EnableTrashRecycle)
            {
                html.Add("\t<div id='##ID##_Trash' class='trash'><div class='title'>資源回收筒&nbsp;<a href='' class='clear'>全部清空</a></div></div>");
            }
            html.Add("</div>");

            // Placeholders are replaced once at the end. For a ClientID of "up1", the inner divs
            // get ids "up1_uploaded" and "up1_queuelist".
            writer.Write(html.ToStringOf().Replace("##ID##", clientID));
        }
        public override void Dispose()
        {
            // The cleanup runs every time the control is disposed, before the base disposal, so it
            // happens on each request where a key exists.
            RefreshFile();
            base.Dispose();
        }
        protected void RefreshFile()
        {
            var Key = this.Key;
            // Only an empty key skips the cleanup. Unlike RemoveAll, there is no check that the
            // key has 32 characters.
            if (Key.Length == 0)
            {
                return;
            }
            // The context comes from CtrlPage.Current, not from Page.
            HttpContext context = TM.Controller.CtrlPage.Current;

            string file_path = context.Server.MapPath(SysModule.UploadRoot + Key + "/");//檔案存放目錄
            DirectoryInfo dir = new DirectoryInfo(file_path);
            // The folder is created if missing, so GetFiles below never fails on a missing
            // directory and simply returns no files for a new key.
            if (!dir.Exists)
            {
                dir.Create();
            }

            var fis = dir.GetFiles();

            DataTable odt = SysTable.fileDetail.GetDataTable(Key);
            DataTable odtTrash = SysTable.fileDetailTrash.GetDataTable(Key);

            foreach (var fi in fis)
            {
                // Quotes are doubled so the name can sit inside the DataTable.Select filter
                // literal. For example, a'b.txt becomes fidDNo='a''b.txt'.
                var fname = fi.Name.Replace("'", "''");
                // A file is kept if either the detail table or the trash table lists its name.
                // Every other file in the key's folder, including files no table records, is
                // removed.
                if (odt.Select(string.Format("fidDNo='{0}'", fname)).Length > 0)
                {
                    continue;
                }
                if (odtTrash.Select(string.Format("fidDNo='{0}'", fname)).Length > 0)
                {
                    continue;
                }
                CtrlFile.Remove(fi.FullName);
            }
            odt.Dispose();//釋放
            odtTrash.Dispose();//釋放
        }
    }
}
