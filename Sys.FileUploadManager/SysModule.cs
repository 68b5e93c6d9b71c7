/*
 * Holds the module's fixed paths and the column names of its tables. Each folder path is built
 * from RootPath except AbsoluteProgramRoot. Elsewhere the enum members are turned into strings
 * with ToString and used as column names in queries and row lookups, so renaming a member changes
 * the column it addresses.
 */
using TM.Controller;

namespace Sys.FileUploadManager
{
    public class SysModule
    {
        #region root path info
        /// <summary>程式根目錄路徑</summary>
        public static string RootPath
        {
            get
            {
                // An application-relative path; callers pass it, and the paths built from it,
                // through Server.MapPath to reach the disk.
                return "~/FUMS/";
            }
        }

        /// <summary>程式目錄路徑</summary>
        public static string ProgramPathRoot
        {
            get
            {
                return RootPath + "Kernel/";
            }
        }

        /// <summary>暫存檔目錄路徑</summary>
        public static string TempFileRoot
        {
            get
            {
                return RootPath + "Temp/";
            }
        }
        /// <summary>已上傳目錄路徑</summary>
        public static string UploadRoot
        {
            get
            {
                return RootPath + "Uploads/";
            }
        }
        /// <summary>程式目錄 Absolute Path</summary>
        public static string AbsoluteProgramRoot
        {
            get
            {
                // Built from the literal FUMS/Kernel/ rather than from RootPath, so a change to
                // RootPath needs a matching change here. The trailing slash is what the script
                // template's ##ROOT##/ replacement relies on.
                return CtrlPage.GetHttpRootPath() + "FUMS/Kernel/";
            }
        }
        #endregion

        #region enum 及屬性設定
        //檔案明細檔
        public enum fileDetail
        {
            /// <summary>
            /// Columns of fileDetail; fileDetailTrash rows are also read with these names.
            /// </summary>
            fidLength,
            fidViewCount,
            fidCreateDTime,
            fimPK,
            fidDNo,
            fidExtension,
            fidContentType,
            fidName,
            fidDescript,
            fidMemo
        }

        //檔案暫存明細檔
        public enum fileDetailTemp
        {
            /// <summary>
            /// Same as fileDetail but without fidViewCount, so temporary files carry no view count.
            /// </summary>
            fidLength,
            fidCreateDTime,
            fimPK,
            fidDNo,
            fidExtension,
            fidContentType,
            fidName,
            fidDescript,
            fidMemo
        }

        //一筆資料內含多個檔案的主表
        public enum fileMain
        {
            fidMaxDNo,
            fimCreateUserNo,
            fimCreateDTime,
            fimLastViewDTime,
            fimPK,
            fimFromIP,
            fimSecureFlag,
            fimSecureID,
            fimSecurePWD,
            fimCreateUserName,
            fimDescript,
            fimMemo,
        }
        #endregion
    }
}
