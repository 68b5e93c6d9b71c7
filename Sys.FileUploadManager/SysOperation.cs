/*
 * Groups the module's batch database work. Each insert or delete method opens its own connection
 * and runs a SysTable operation for every row of the given table inside one transaction. It
 * commits only after the last row, so a failure leaves none of that batch's rows changed.
 * CheckPoint_RemoveTempFile purges temporary uploads older than three days from disk and from
 * fileDetailTemp, and skips the purge while its cache flag is present.
 */
using System;
using System.Data;
using TM.Controller;
using Sys.FileUploadManager.DataAccessLayer.TableModel;
using System.Data.SqlClient;
using System.IO;
using System.Web.UI;

namespace Sys.FileUploadManager
{
    public class SysOperation
    {
        /// <summary>
        /// Cache key whose presence marks the temp-file purge as already done.
        /// </summary>
        private const string _CacheKey = "Flag_FileUploadManagerCheckPoint";

        public static void InsertTemp(DataTable fileDetailTemp)
        {
            using (SqlConnection cnn = CtrlDB.DefaultSqlConnection)
            {
                cnn.Open();
                var trx = cnn.BeginTransaction();
                try
                {
                    foreach (DataRow org in fileDetailTemp.Rows)
                    {
                        DataRow newr = org;
                        SysTable.fileDetailTemp.Insert(ref newr, ref trx);
                    }
                    // Commit is reached only after every row succeeds. On an exception the using
                    // block disposes the connection, which rolls back the open transaction; an
                    // empty table commits an empty transaction.
                    trx.Commit();
                }
                catch
                {
                    throw;
                }
            }
        }

        public static void DeleteTemp(DataTable fileDetailTemp)
        {
            using (SqlConnection cnn = CtrlDB.DefaultSqlConnection)
            {
                cnn.Open();
                var trx = cnn.BeginTransaction();
                try
                {
                    foreach (DataRow dr in fileDetailTemp.Rows)
                    {
                        DataRow newr = dr;
                        SysTable.fileDetailTemp.Delete(ref newr, ref trx);
                    }
                    trx.Commit();
                }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns true after committing. Failures surface as exceptions, so the method never
        /// returns false.
        /// </summary>
        public static bool DeleteDtl(DataTable fileDetail)
        {
            using (SqlConnection cnn = CtrlDB.DefaultSqlConnection)
            {
                cnn.Open();
                var trx = cnn.BeginTransaction();
                try
                {
                    foreach (DataRow orgr in fileDetail.Rows)
                    {
                        DataRow newr = orgr;
                        SysTable.fileDetail.Delete(ref newr, ref trx);
                    }
                    trx.Commit();
                    return true;
                }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Same as DeleteDtl, but works on fileDetailTrash.
        /// </summary>
        public static bool DeleteDtlTrash(DataTable fileDetailTrash)
        {
            using (SqlConnection cnn = CtrlDB.DefaultSqlConnection)
            {
                cnn.Open();
                var trx = cnn.BeginTransaction();
                try
                {
                    foreach (DataRow orgr in fileDetailTrash.Rows)
                    {
                        DataRow newr = orgr;
                        SysTable.fileDetailTrash.Delete(ref newr, ref trx);
                    }
                    trx.Commit();
                    return true;
                }
                catch
                {
                    throw;
                }
            }
        }

        public static void CheckPoint_RemoveTempFile()
        {
            // A non-null cache value means the purge has already run, so the whole method is
            // skipped until that entry leaves the cache.
            object obj = CtrlCache.GetVal(SysOperation._CacheKey);
            if (obj == null)
            {
                SQLScript SQL = new SQLScript();
                SQL.SQL = @"SELECT fimPK,fidDNo";
                SQL.SQL = "FROM fileDetailTemp";
                // Selects rows created more than three days before now. For example, run at noon
                // on day 10, a row from 11:00 on day 7 qualifies and one from 13:00 on day 7 does
                // not.
                SQL.SQL = "WHERE fidCreateDTime < DATEADD(dd,-3,@Totay)";
                DataTable dt = CtrlDB.ExecQuery(SQL, new DBParam("@Totay", DateTime.Now));

                foreach (DataRow dr in dt.Rows)
                {
                    // A row is marked only when its file existed and was removed. Rows whose file
                    // is missing or cannot be deleted keep their database entry.
                    if (System.IO.File.Exists(CtrlPage.Current.Server.MapPath(SysModule.TempFileRoot + dr[SysModule.fileDetailTemp.fidDNo.ToString()].ToString())))
                    {
                        try
                        {
                            System.IO.File.Delete(CtrlPage.Current.Server.MapPath(SysModule.TempFileRoot + dr[SysModule.fileDetailTemp.fidDNo.ToString()].ToString()));
                            // dr.Delete only marks the row in the in-memory table; the database
                            // rows are removed further down.
                            dr.Delete();
                        }
                        catch
                        {
                        }
                    }
                }

                // Keeps only the marked rows. GetChanges returns null when nothing was marked,
                // hence the null check.
                dt = dt.GetChanges(DataRowState.Deleted);

                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        using (SqlConnection cnn = CtrlDB.DefaultSqlConnection)
                        {
                            cnn.Open();
                            SqlTransaction trx = cnn.BeginTransaction();
                            try
                            {
                                foreach (DataRow dr in dt.Rows)
                                {
                                    // A deleted row only exposes its values through
                                    // DataRowVersion.Original. Each row is fetched again inside
                                    // the transaction, so the Delete call receives a row read from
                                    // the database rather than the marked one.
                                    DataTable tmpDt = SysTable.fileDetailTemp.GetDataRow(dr[SysModule.fileDetailTemp.fimPK.ToString(), DataRowVersion.Original].ToString(),
                                        dr[SysModule.fileDetailTemp.fidDNo.ToString(), DataRowVersion.Original].ToString(), ref trx);
                                    if (tmpDt.Rows.Count > 0)
                                    {
                                        DataRow newr = tmpDt.Rows[0];
                                        SysTable.fileDetailTemp.Delete(ref newr, ref trx);
                                    }
                                }
                                trx.Commit();
                            }
                            catch
                            {
                                throw;
                            }
                        }
                    }
                }

                // The flag is set only after the purge finishes, so an exception leaves it unset
                // and the next call tries again.
                CtrlCache.SetVal(SysOperation._CacheKey, "1");
            }
        }
    }
}
