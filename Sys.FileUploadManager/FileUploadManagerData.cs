/*
 * Holds one record of the file main table: who created it, when, from which address, its security
 * flag, ID and password, the creator's name, a description and a memo. The parameterless
 * constructor starts a new record stamped with the current time and the requesting client's
 * address. The keyed constructors fill the properties through _SetData, either as a standalone
 * read or inside a transaction the caller already holds open. Nothing here writes back to the
 * database; the object only carries values.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Sys.FileUploadManager.DataAccessLayer.TableModel;
using TM.Controller;

namespace Sys.FileUploadManager
{
    /// <summary>
    /// 取得 FileUploadManager 主表資料
    /// </summary>
    public class FileUploadManagerData
    {
        /// <summary>
        /// Members passed to CtrlDataRow.GetVal to pick each value out of the fetched row.
        /// </summary>
        private enum Columns
        {
            fimPK,
            fidMaxDNo,
            fimCreateUserNo,
            fimCreateDTime,
            fimLastViewDTime,
            fimFromIP,
            fimSecureFlag,
            fimSecureID,
            fimSecurePWD,
            fimCreateUserName,
            fimDescript,
            fimMemo
        }

        /// <summary>
        /// 建檔的 User No
        /// </summary>
        public int CreateUserNo
        {
            get { return _createUserNo; }
            set { _createUserNo = value; }
        }

        /// <summary>
        /// 建檔時間
        /// </summary>
        public DateTime CreateDTime
        {
            get { return _createDTime; }
            set { _createDTime = value; }
        }

        /// <summary>
        /// 上傳端的 IP 位置
        /// </summary>
        public string FromIP
        {
            get { return _fromIP; }
            set { _fromIP = value; }
        }

        /// <summary>
        /// 啟用密碼
        /// </summary>
        public bool EnableSecure
        {
            get { return _enableSecure; }
            set { _enableSecure = value; }
        }

        /// <summary>
        /// 驗證碼
        /// </summary>
        public string SecureID
        {
            get { return _secureID; }
            set { _secureID = value; }
        }

        /// <summary>
        /// 驗證通行碼
        /// </summary>
        public string SecurePWD
        {
            get { return _securePWD; }
            set { _securePWD = value; }
        }

        /// <summary>
        /// 建立者姓名
        /// </summary>
        public string CreateUserName
        {
            get { return _createUserName; }
            set { _createUserName = value; }
        }

        /// <summary>
        /// 描述
        /// </summary>
        public string Descript
        {
            get { return _descript; }
            set { _descript = value; }
        }

        /// <summary>
        /// 備註
        /// </summary>
        public string Memo
        {
            get { return _memo; }
            set { _memo = value; }
        }

        /// <summary>
        /// Copies the row for Key into the properties. A null transaction means a standalone read;
        /// otherwise the read runs inside the caller's transaction. When no row matches, only
        /// CreateDTime is set, to the current time, and every other property keeps its default (0,
        /// false or null).
        /// </summary>
        private void _SetData(string Key, ref SqlTransaction transaction)
        {
            DataTable dt = null;
            if (transaction == null)
            {
                dt = SysTable.fileMain.GetDataRow(Key);
            }
            else
            {
                dt = SysTable.fileMain.GetDataRow(Key, ref transaction);
            }

            // Only the first row is used, so a key that matches several rows takes whichever row
            // comes back first.
            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                string tmpColVal = string.Empty;

                tmpColVal = CtrlDataRow.GetVal(ref dr, Columns.fimCreateUserNo);
                int iUserNo = 0;
                // TryParse leaves 0 when the value is empty or not a number; for example, "abc"
                // gives CreateUserNo = 0.
                int.TryParse(tmpColVal, out iUserNo);
                this.CreateUserNo = iUserNo;

                tmpColVal = CtrlDataRow.GetVal(ref dr, Columns.fimCreateDTime);
                // A value that does not parse is ignored. For objects built from a key,
                // CreateDTime then stays at DateTime.MinValue, because nothing else has set it.
                try
                {
                    this.CreateDTime = DateTime.Parse(tmpColVal);
                }
                catch
                {
                }

                tmpColVal = CtrlDataRow.GetVal(ref dr, Columns.fimFromIP);
                this.FromIP = tmpColVal;

                tmpColVal = CtrlDataRow.GetVal(ref dr, Columns.fimSecureFlag);
                // Only the exact text "1" enables security; "0", "true", an empty value or any
                // other value gives false.
                if (tmpColVal == "1")
                {
                    this.EnableSecure = true;
                }
                else
                {
                    this.EnableSecure = false;
                }

                tmpColVal = CtrlDataRow.GetVal(ref dr, Columns.fimSecureID);
                this.SecureID = tmpColVal;

                tmpColVal = CtrlDataRow.GetVal(ref dr, Columns.fimSecurePWD);
                this.SecurePWD = tmpColVal;

                tmpColVal = CtrlDataRow.GetVal(ref dr, Columns.fimCreateUserName);
                this.CreateUserName = tmpColVal;

                tmpColVal = CtrlDataRow.GetVal(ref dr, Columns.fimDescript);
                this.Descript = tmpColVal;

                tmpColVal = CtrlDataRow.GetVal(ref dr, Columns.fimMemo);
                this.Memo = tmpColVal;
            }
            else
            {
                //預設值
                this.CreateDTime = DateTime.Now;
            }
        }

        private int _createUserNo;
        private DateTime _createDTime;
        private string _fromIP;
        private bool _enableSecure;
        private string _secureID;
        private string _securePWD;
        private string _createUserName;
        private string _descript;
        private string _memo;

        public FileUploadManagerData()
        {
            this.CreateDTime = DateTime.Now;
            // Takes the client address from the request reached through CtrlPage.Current, so this
            // constructor needs a request in progress.
            this.FromIP = CtrlPage.Current.Request.UserHostAddress;
        }

        public FileUploadManagerData(string Key)
        {
            // A null transaction makes _SetData do a standalone read; the local variable exists
            // only because the parameter is passed by reference.
            SqlTransaction trx = null;
            _SetData(Key, ref trx);
        }

        public FileUploadManagerData(string Key, ref SqlTransaction transaction)
        {
            // The read runs inside the caller's transaction, which the caller still owns and must
            // commit or roll back.
            _SetData(Key, ref transaction);
        }
    }
}
