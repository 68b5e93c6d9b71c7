/*
 * Static data-access helpers for six SQL tables: fileMain, keyed by fimPK, and five detail-style
 * tables (fileDetail, fileDetailX, fileDetailTemp, fileDetailTrash, fileDetailTrashX), keyed by
 * fimPK plus fidDNo. Each nested class has the same shape: read methods build a parameterised
 * SELECT, run it through CtrlDB.ExecQuery, then name the result and set its primary key. Write
 * methods hand a DataRow to CtrlSQLPack for the statement and to CtrlDB to run it; Insert also
 * copies a returned identity value back into the row. Nearly every operation comes in two
 * overloads, one running inside a caller's SqlTransaction and one standalone. The only shared
 * state is a static DataSet, exposed read-only.
 */
using System;
using TM.Controller;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace Sys.FileUploadManager.DataAccessLayer.TableModel
{
    /// <summary>
    /// Outer container holding one nested static class per table plus a process-wide DataSet;
    /// nothing here is instance state, so every member is reached as
    /// SysTable.&lt;table&gt;.&lt;member&gt;.
    /// </summary>
    public class SysTable
    {
        /// <summary>
        /// One static DataSet shared by every caller in the process. The property below has only a
        /// getter, so callers cannot swap the reference through it, but they can still change the
        /// contents of the DataSet it returns.
        /// </summary>
        private static DataSet dataTableCollectionCache;

        public static DataSet DataTableCollectionCache
        {
            get
            {
                return SysTable.dataTableCollectionCache;
            }
        }
        /// <summary>
        /// Helpers for the fileDetailTrash table, whose rows are identified by the pair fimPK and
        /// fidDNo. Rows handed to Insert, Update or Delete are expected to come from EmptyTable or
        /// one of the Get methods, so that their table already carries the two-column primary key
        /// set by GetPrimaryKey.
        /// </summary>
        public class fileDetailTrash
        {
            /// <summary>
            /// The name is placed straight into the FROM clause by string.Format rather than sent
            /// as a parameter, so it must stay a fixed identifier. It is also copied to
            /// DataTable.TableName on every table loaded here, so a loaded row's Table.TableName
            /// equals this value.
            /// </summary>
            public static String TableName
            {
                get
                {
                    return "fileDetailTrash";
                }
            }
            /// <summary>
            /// Each read of this property runs a new query and returns a new table. SELECT TOP 0
            /// returns the column layout with no rows, which gives callers a correctly shaped table
            /// for NewRow before an Insert. For example, two reads give two separate tables, and
            /// rows added to one never show up in the other.
            /// </summary>
            public static DataTable EmptyTable
            {
                get
                {
                    SQLScript sqlScript;
                    sqlScript = new SQLScript();
                    // The statement is handed to SQLScript.SQL in pieces, first the select list
                    // and then the FROM clause; these pieces must stay in this order.
                    sqlScript.SQL = "SELECT TOP 0 * ";
                    sqlScript.SQL = string.Format("FROM {0}", TableName);
                    DataTable dt;
                    dt = CtrlDB.ExecQuery(sqlScript);
                    dt.TableName = TableName;
                    // The key is set after the name so the returned table is complete.
                    // GetPrimaryKey looks columns up by name, so the result must contain both
                    // fimPK and fidDNo.
                    dt.PrimaryKey = GetPrimaryKey(ref dt);
                    return dt;
                }
            }
            /// <summary>
            /// Builds the key array in a fixed order, fimPK at index 0 and fidDNo at index 1. The
            /// order matters because SetAutoIncrementFieldValue only looks at index 0. The name
            /// indexer on DataColumnCollection returns null, not an exception, when a column is
            /// missing.
            /// </summary>
            private static System.Data.DataColumn[] GetPrimaryKey(ref DataTable dt)
            {
                System.Data.DataColumn[] columns = new System.Data.DataColumn[2];
                columns[0] = dt.Columns["fimPK"];
                columns[1] = dt.Columns["fidDNo"];
                return columns;
            }
            /// <summary>
            /// Copies a value returned by an insert back into the row's first key column. For
            /// example, if the insert result has one row whose first cell is 42, and fimPK is
            /// marked AutoIncrement, then row["fimPK"] becomes 42. The second key column, fidDNo,
            /// is never filled here.
            /// </summary>
            private static void SetAutoIncrementFieldValue(ref DataTable dtQuery, ref DataRow row)
            {
                // If the insert statement returned no rows, the method does nothing and the row
                // keeps whatever key value it already had.
                if (dtQuery.Rows.Count > 0)
                {
                    // This reads PrimaryKey[0], so the row's table must have a primary key once
                    // the insert returns rows. A table from EmptyTable or a Get method meets this.
                    if (row.Table.PrimaryKey[0].AutoIncrement)
                    {
                        // ADO.NET throws ReadOnlyException when code writes to a read-only column,
                        // so the flag is lifted just long enough to store the value. Afterwards it
                        // is set to true, whatever it was before.
                        row.Table.PrimaryKey[0].ReadOnly = false;
                        row[row.Table.PrimaryKey[0].ColumnName] = dtQuery.Rows[0][0];
                        row.Table.PrimaryKey[0].ReadOnly = true;
                    }
                }
            }
            /// <summary>
            /// Loads the row whose key matches both arguments. The query runs on the connection and
            /// transaction of the caller's SqlTransaction. The result is a DataTable rather than a
            /// DataRow, and it holds zero rows when nothing matches.
            /// </summary>
            public static DataTable GetDataRow(String fimPK, String fidDNo, ref SqlTransaction sqlTran)
            {
                // SqlTransaction.Connection becomes null once the transaction has been committed
                // or rolled back, so sqlTran must still be open. A null sqlTran throws on this
                // line.
                SqlConnection conn = sqlTran.Connection;
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                // Both key values travel as SQL parameters (@fimPK, @fidDNo), not as text inside
                // the statement, so any string value is sent as data.
                sqlScript.SQL = "fimPK = @fimPK AND fidDNo = @fidDNo";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                param.Add("@fidDNo", fidDNo);
                DataTable dt;
                // conn and sqlTran are passed by reference together, so CtrlDB receives the same
                // connection that owns the transaction.
                dt = CtrlDB.ExecQuery(sqlScript, param, ref conn, ref sqlTran);
                dt.TableName = TableName;
                // Setting PrimaryKey adds a unique constraint and makes the key columns
                // non-nullable. It fails if the loaded rows repeat a fimPK and fidDNo pair or hold
                // nulls in either column.
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                // dtCopy starts as a full copy of dt, with the same columns and rows, under the
                // name "Copy_fileDetailTrash".
                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                // Names of non-key columns are collected first and removed in a second loop,
                // because removing columns from dcc while a foreach is walking it would throw
                // InvalidOperationException.
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    // A column counts as a key column when its name equals the name of either
                    // column in dt.PrimaryKey; the comparison is by name because dtCopy's columns
                    // are different objects from dt's.
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    // Removing a column and adding it back by name gives a new string-typed column
                    // with the same name, placed at the end and holding DBNull in every row. For
                    // example, columns fimPK, fidDNo, A, B first become fimPK, fidDNo, B, A, then
                    // fimPK, fidDNo, A, B again, with A and B now empty strings-typed columns and
                    // the key values kept.
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                // Adding dt to ds sets dt.DataSet to ds, so the returned table already belongs to
                // a DataSet. Adding it to another DataSet throws ArgumentException unless it is
                // first removed from ds or copied.
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                // The caller gets dt itself, with every column and the loaded rows, not dtCopy.
                return dt;
            }
            /// <summary>
            /// Same lookup without a caller transaction; CtrlDB supplies the connection, so the
            /// read is not part of any transaction the caller holds.
            /// </summary>
            public static DataTable GetDataRow(String fimPK, String fidDNo)
            {
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                sqlScript.SQL = "fimPK = @fimPK AND fidDNo = @fidDNo";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                param.Add("@fidDNo", fidDNo);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Loads every row sharing one fimPK, whatever its fidDNo. For example, if fimPK "A"
            /// has rows with fidDNo 1, 2 and 3, the table holds three rows. It runs on the caller's
            /// transaction, and sqlTran must still be open.
            /// </summary>
            public static DataTable GetDataTable(String fimPK, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                // Only the first key column is filtered, so the unique constraint set below still
                // holds, since fidDNo differs between the returned rows.
                sqlScript.SQL = "fimPK = @fimPK";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param, ref conn, ref sqlTran);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Standalone form of GetDataTable; it returns every row for the given fimPK, outside
            /// any caller transaction.
            /// </summary>
            public static DataTable GetDataTable(String fimPK)
            {
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                sqlScript.SQL = "fimPK = @fimPK";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Inserts the row inside the caller's transaction. CtrlSQLPack builds the statement
            /// and its parameters from the row. ExecQuery is used instead of ExecNonQuery because a
            /// result table is read back for the key value.
            /// </summary>
            public static void Insert(ref DataRow row, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLPack sqlPack = CtrlSQLPack.GetInsertSQLPack(row);
                DataTable dtQuery = CtrlDB.ExecQuery(sqlPack.SQL, sqlPack.DBParam, ref conn, ref sqlTran);
                // Writes any returned identity value into the same DataRow object the caller
                // holds, so the caller sees the new key after the call.
                SetAutoIncrementFieldValue(ref dtQuery, ref row);
            }
            /// <summary>
            /// Standalone insert: CtrlDB supplies the connection itself, and any returned key is
            /// still copied into the row.
            /// </summary>
            public static void Insert(ref DataRow row)
            {
                SQLPack sqlPack = CtrlSQLPack.GetInsertSQLPack(row);
                DataTable dtQuery = CtrlDB.ExecQuery(sqlPack.SQL, sqlPack.DBParam);
                SetAutoIncrementFieldValue(ref dtQuery, ref row);
            }
            /// <summary>
            /// Runs the update built from the row inside the caller's transaction. Nothing is read
            /// back, so the row is left as it was.
            /// </summary>
            public static void Update(ref DataRow row, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLPack sqlPack = CtrlSQLPack.GetUpdateSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam, ref conn, ref sqlTran);
            }
            /// <summary>
            /// Standalone update; it returns no result, so a change that matched no row raises no
            /// error here.
            /// </summary>
            public static void Update(ref DataRow row)
            {
                SQLPack sqlPack = CtrlSQLPack.GetUpdateSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam);
            }
            /// <summary>
            /// Deletes the database row matched by the statement CtrlSQLPack builds from this
            /// DataRow. The DataRow object is not removed from its DataTable.
            /// </summary>
            public static void Delete(ref DataRow row, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLPack sqlPack = CtrlSQLPack.GetDeleteSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam, ref conn, ref sqlTran);
            }
            /// <summary>
            /// Standalone delete outside any caller transaction.
            /// </summary>
            public static void Delete(ref DataRow row)
            {
                SQLPack sqlPack = CtrlSQLPack.GetDeleteSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam);
            }
        }
        /// <summary>
        /// Helpers for fileDetailTrashX, with the same layout and the same fimPK plus fidDNo key as
        /// fileDetailTrash.
        /// </summary>
        public class fileDetailTrashX
        {
            public static String TableName
            {
                get
                {
                    // Every query and loaded table name in this class uses this value, so rows
                    // from here carry Table.TableName "fileDetailTrashX".
                    return "fileDetailTrashX";
                }
            }
            /// <summary>
            /// Runs a TOP 0 query on each read and returns a new empty table with the two-column
            /// key already set, ready for NewRow.
            /// </summary>
            public static DataTable EmptyTable
            {
                get
                {
                    SQLScript sqlScript;
                    sqlScript = new SQLScript();
                    sqlScript.SQL = "SELECT TOP 0 * ";
                    sqlScript.SQL = string.Format("FROM {0}", TableName);
                    DataTable dt;
                    dt = CtrlDB.ExecQuery(sqlScript);
                    dt.TableName = TableName;
                    dt.PrimaryKey = GetPrimaryKey(ref dt);
                    return dt;
                }
            }
            /// <summary>
            /// Key order is fimPK then fidDNo, so identity handling after an insert sees fimPK as
            /// the first key column.
            /// </summary>
            private static System.Data.DataColumn[] GetPrimaryKey(ref DataTable dt)
            {
                System.Data.DataColumn[] columns = new System.Data.DataColumn[2];
                columns[0] = dt.Columns["fimPK"];
                columns[1] = dt.Columns["fidDNo"];
                return columns;
            }
            /// <summary>
            /// Fills the row's first key column from the first cell of the insert result, but only
            /// when that result has rows and the column is AutoIncrement. The column ends up
            /// read-only afterwards.
            /// </summary>
            private static void SetAutoIncrementFieldValue(ref DataTable dtQuery, ref DataRow row)
            {
                if (dtQuery.Rows.Count > 0)
                {
                    if (row.Table.PrimaryKey[0].AutoIncrement)
                    {
                        row.Table.PrimaryKey[0].ReadOnly = false;
                        row[row.Table.PrimaryKey[0].ColumnName] = dtQuery.Rows[0][0];
                        row.Table.PrimaryKey[0].ReadOnly = true;
                    }
                }
            }
            /// <summary>
            /// Single-row lookup by fimPK and fidDNo on the caller's transaction. An empty table
            /// means no match.
            /// </summary>
            public static DataTable GetDataRow(String fimPK, String fidDNo, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                sqlScript.SQL = "fimPK = @fimPK AND fidDNo = @fidDNo";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                param.Add("@fidDNo", fidDNo);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param, ref conn, ref sqlTran);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                // The reduced copy keeps key values and replaces other columns with empty string
                // columns. Only dt is returned, and it stays attached to the local DataSet.
                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Standalone single-row lookup by both key parts.
            /// </summary>
            public static DataTable GetDataRow(String fimPK, String fidDNo)
            {
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                sqlScript.SQL = "fimPK = @fimPK AND fidDNo = @fidDNo";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                param.Add("@fidDNo", fidDNo);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Returns all rows for one fimPK inside the caller's transaction. sqlTran must not
            /// already be committed or rolled back, since its Connection would then be null.
            /// </summary>
            public static DataTable GetDataTable(String fimPK, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                sqlScript.SQL = "fimPK = @fimPK";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param, ref conn, ref sqlTran);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Standalone form returning all rows for one fimPK.
            /// </summary>
            public static DataTable GetDataTable(String fimPK)
            {
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                sqlScript.SQL = "fimPK = @fimPK";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Transactional insert. The statement's result table supplies the identity value, if
            /// any, for the row's first key column.
            /// </summary>
            public static void Insert(ref DataRow row, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLPack sqlPack = CtrlSQLPack.GetInsertSQLPack(row);
                DataTable dtQuery = CtrlDB.ExecQuery(sqlPack.SQL, sqlPack.DBParam, ref conn, ref sqlTran);
                SetAutoIncrementFieldValue(ref dtQuery, ref row);
            }
            /// <summary>
            /// Standalone insert with the same key read-back.
            /// </summary>
            public static void Insert(ref DataRow row)
            {
                SQLPack sqlPack = CtrlSQLPack.GetInsertSQLPack(row);
                DataTable dtQuery = CtrlDB.ExecQuery(sqlPack.SQL, sqlPack.DBParam);
                SetAutoIncrementFieldValue(ref dtQuery, ref row);
            }
            /// <summary>
            /// Transactional update built from the row. No value is read back.
            /// </summary>
            public static void Update(ref DataRow row, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLPack sqlPack = CtrlSQLPack.GetUpdateSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam, ref conn, ref sqlTran);
            }
            public static void Update(ref DataRow row)
            {
                SQLPack sqlPack = CtrlSQLPack.GetUpdateSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam);
            }
            /// <summary>
            /// Transactional delete built from the row. The in-memory DataRow is kept.
            /// </summary>
            public static void Delete(ref DataRow row, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLPack sqlPack = CtrlSQLPack.GetDeleteSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam, ref conn, ref sqlTran);
            }
            /// <summary>
            /// Standalone delete.
            /// </summary>
            public static void Delete(ref DataRow row)
            {
                SQLPack sqlPack = CtrlSQLPack.GetDeleteSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam);
            }
        }
        /// <summary>
        /// Helpers for fileMain, whose key is the single column fimPK. Because the key has one
        /// part, GetDataRow filters on fimPK alone and there is no GetDataTable here. The detail
        /// classes use the same fimPK value as the first part of their own keys.
        /// </summary>
        public class fileMain
        {
            public static String TableName
            {
                get
                {
                    return "fileMain";
                }
            }
            /// <summary>
            /// Returns a new empty fileMain table with its one-column key set; each read runs its
            /// own TOP 0 query.
            /// </summary>
            public static DataTable EmptyTable
            {
                get
                {
                    SQLScript sqlScript;
                    sqlScript = new SQLScript();
                    sqlScript.SQL = "SELECT TOP 0 * ";
                    sqlScript.SQL = string.Format("FROM {0}", TableName);
                    DataTable dt;
                    dt = CtrlDB.ExecQuery(sqlScript);
                    dt.TableName = TableName;
                    dt.PrimaryKey = GetPrimaryKey(ref dt);
                    return dt;
                }
            }
            /// <summary>
            /// Builds a one-element key array holding fimPK; a result without that column leaves a
            /// null in the array.
            /// </summary>
            private static System.Data.DataColumn[] GetPrimaryKey(ref DataTable dt)
            {
                System.Data.DataColumn[] columns = new System.Data.DataColumn[1];
                columns[0] = dt.Columns["fimPK"];
                return columns;
            }
            /// <summary>
            /// With a single-column key, PrimaryKey[0] is the whole key. For example, an insert
            /// result whose first cell is 7 sets row["fimPK"] to 7 when that column is
            /// AutoIncrement.
            /// </summary>
            private static void SetAutoIncrementFieldValue(ref DataTable dtQuery, ref DataRow row)
            {
                if (dtQuery.Rows.Count > 0)
                {
                    if (row.Table.PrimaryKey[0].AutoIncrement)
                    {
                        row.Table.PrimaryKey[0].ReadOnly = false;
                        row[row.Table.PrimaryKey[0].ColumnName] = dtQuery.Rows[0][0];
                        row.Table.PrimaryKey[0].ReadOnly = true;
                    }
                }
            }
            /// <summary>
            /// Loads the fileMain row for one fimPK inside the caller's transaction. The unique
            /// constraint set on fimPK makes the load fail if the result repeats a fimPK.
            /// </summary>
            public static DataTable GetDataRow(String fimPK, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                sqlScript.SQL = "fimPK = @fimPK";
                DBParam param;
                param = new DBParam();
                // Only @fimPK is bound, matching the one-placeholder WHERE clause.
                param.Add("@fimPK", fimPK);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param, ref conn, ref sqlTran);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                // In this copy only fimPK keeps its values, because it is the only key column;
                // every other column becomes an empty string column.
                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Standalone lookup of one fileMain row by fimPK.
            /// </summary>
            public static DataTable GetDataRow(String fimPK)
            {
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                sqlScript.SQL = "fimPK = @fimPK";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Transactional insert; after it returns, a new identity value, if any, is already in
            /// row["fimPK"].
            /// </summary>
            public static void Insert(ref DataRow row, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLPack sqlPack = CtrlSQLPack.GetInsertSQLPack(row);
                DataTable dtQuery = CtrlDB.ExecQuery(sqlPack.SQL, sqlPack.DBParam, ref conn, ref sqlTran);
                SetAutoIncrementFieldValue(ref dtQuery, ref row);
            }
            /// <summary>
            /// Standalone insert with the same fimPK read-back.
            /// </summary>
            public static void Insert(ref DataRow row)
            {
                SQLPack sqlPack = CtrlSQLPack.GetInsertSQLPack(row);
                DataTable dtQuery = CtrlDB.ExecQuery(sqlPack.SQL, sqlPack.DBParam);
                SetAutoIncrementFieldValue(ref dtQuery, ref row);
            }
            /// <summary>
            /// Transactional update built from the row by CtrlSQLPack.
            /// </summary>
            public static void Update(ref DataRow row, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLPack sqlPack = CtrlSQLPack.GetUpdateSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam, ref conn, ref sqlTran);
            }
            /// <summary>
            /// Standalone update; it executes without reading any result.
            /// </summary>
            public static void Update(ref DataRow row)
            {
                SQLPack sqlPack = CtrlSQLPack.GetUpdateSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam);
            }
            /// <summary>
            /// Transactional delete. Rows in the detail tables that share this fimPK are not
            /// touched by this method.
            /// </summary>
            public static void Delete(ref DataRow row, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLPack sqlPack = CtrlSQLPack.GetDeleteSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam, ref conn, ref sqlTran);
            }
            /// <summary>
            /// Standalone delete of the fileMain row.
            /// </summary>
            public static void Delete(ref DataRow row)
            {
                SQLPack sqlPack = CtrlSQLPack.GetDeleteSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam);
            }
        }
        /// <summary>
        /// Helpers for fileDetailX, with the fimPK plus fidDNo key and the same read, insert,
        /// update and delete flow as the other detail tables.
        /// </summary>
        public class fileDetailX
        {
            public static String TableName
            {
                get
                {
                    return "fileDetailX";
                }
            }
            /// <summary>
            /// Each read queries TOP 0 rows of fileDetailX and returns a new empty keyed table.
            /// </summary>
            public static DataTable EmptyTable
            {
                get
                {
                    SQLScript sqlScript;
                    sqlScript = new SQLScript();
                    sqlScript.SQL = "SELECT TOP 0 * ";
                    sqlScript.SQL = string.Format("FROM {0}", TableName);
                    DataTable dt;
                    dt = CtrlDB.ExecQuery(sqlScript);
                    dt.TableName = TableName;
                    dt.PrimaryKey = GetPrimaryKey(ref dt);
                    return dt;
                }
            }
            /// <summary>
            /// Two-column key, fimPK first. Both names must match columns in the query result.
            /// </summary>
            private static System.Data.DataColumn[] GetPrimaryKey(ref DataTable dt)
            {
                System.Data.DataColumn[] columns = new System.Data.DataColumn[2];
                columns[0] = dt.Columns["fimPK"];
                columns[1] = dt.Columns["fidDNo"];
                return columns;
            }
            /// <summary>
            /// Takes dtQuery.Rows[0][0] as the new key value for the first key column only, and
            /// leaves the column read-only afterwards.
            /// </summary>
            private static void SetAutoIncrementFieldValue(ref DataTable dtQuery, ref DataRow row)
            {
                if (dtQuery.Rows.Count > 0)
                {
                    if (row.Table.PrimaryKey[0].AutoIncrement)
                    {
                        row.Table.PrimaryKey[0].ReadOnly = false;
                        row[row.Table.PrimaryKey[0].ColumnName] = dtQuery.Rows[0][0];
                        row.Table.PrimaryKey[0].ReadOnly = true;
                    }
                }
            }
            /// <summary>
            /// Transactional single-row read by fimPK and fidDNo, returned as a named, keyed
            /// DataTable.
            /// </summary>
            public static DataTable GetDataRow(String fimPK, String fidDNo, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                sqlScript.SQL = "fimPK = @fimPK AND fidDNo = @fidDNo";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                param.Add("@fidDNo", fidDNo);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param, ref conn, ref sqlTran);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                // The copy is named "Copy_fileDetailX". Its non-key columns are rebuilt empty and
                // string-typed after the key columns.
                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Standalone single-row read by both key parts.
            /// </summary>
            public static DataTable GetDataRow(String fimPK, String fidDNo)
            {
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                sqlScript.SQL = "fimPK = @fimPK AND fidDNo = @fidDNo";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                param.Add("@fidDNo", fidDNo);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Transactional read of all rows for one fimPK. The result may hold many rows, one per
            /// fidDNo.
            /// </summary>
            public static DataTable GetDataTable(String fimPK, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                sqlScript.SQL = "fimPK = @fimPK";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param, ref conn, ref sqlTran);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                // Both tables join a local DataSet, so the returned dt belongs to it and cannot be
                // added to another DataSet as is.
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Standalone read of all rows for one fimPK.
            /// </summary>
            public static DataTable GetDataTable(String fimPK)
            {
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                sqlScript.SQL = "fimPK = @fimPK";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Transactional insert; ExecQuery returns the table used for identity read-back.
            /// </summary>
            public static void Insert(ref DataRow row, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLPack sqlPack = CtrlSQLPack.GetInsertSQLPack(row);
                DataTable dtQuery = CtrlDB.ExecQuery(sqlPack.SQL, sqlPack.DBParam, ref conn, ref sqlTran);
                SetAutoIncrementFieldValue(ref dtQuery, ref row);
            }
            /// <summary>
            /// Standalone insert with identity read-back.
            /// </summary>
            public static void Insert(ref DataRow row)
            {
                SQLPack sqlPack = CtrlSQLPack.GetInsertSQLPack(row);
                DataTable dtQuery = CtrlDB.ExecQuery(sqlPack.SQL, sqlPack.DBParam);
                SetAutoIncrementFieldValue(ref dtQuery, ref row);
            }
            /// <summary>
            /// Transactional update; the statement and parameters come from
            /// CtrlSQLPack.GetUpdateSQLPack(row).
            /// </summary>
            public static void Update(ref DataRow row, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLPack sqlPack = CtrlSQLPack.GetUpdateSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam, ref conn, ref sqlTran);
            }
            /// <summary>
            /// Standalone update.
            /// </summary>
            public static void Update(ref DataRow row)
            {
                SQLPack sqlPack = CtrlSQLPack.GetUpdateSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam);
            }
            /// <summary>
            /// Transactional delete built from the row.
            /// </summary>
            public static void Delete(ref DataRow row, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLPack sqlPack = CtrlSQLPack.GetDeleteSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam, ref conn, ref sqlTran);
            }
            /// <summary>
            /// Standalone delete.
            /// </summary>
            public static void Delete(ref DataRow row)
            {
                SQLPack sqlPack = CtrlSQLPack.GetDeleteSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam);
            }
        }
        /// <summary>
        /// Helpers for the fileDetail table, keyed by fimPK and fidDNo, with the same members and
        /// flow as the other detail classes.
        /// </summary>
        public class fileDetail
        {
            public static String TableName
            {
                get
                {
                    return "fileDetail";
                }
            }
            /// <summary>
            /// Returns a new, empty, keyed fileDetail table; every access runs another TOP 0 query.
            /// </summary>
            public static DataTable EmptyTable
            {
                get
                {
                    SQLScript sqlScript;
                    sqlScript = new SQLScript();
                    sqlScript.SQL = "SELECT TOP 0 * ";
                    sqlScript.SQL = string.Format("FROM {0}", TableName);
                    DataTable dt;
                    dt = CtrlDB.ExecQuery(sqlScript);
                    dt.TableName = TableName;
                    dt.PrimaryKey = GetPrimaryKey(ref dt);
                    return dt;
                }
            }
            /// <summary>
            /// Builds the key array in order fimPK, fidDNo; a missing column name yields null.
            /// </summary>
            private static System.Data.DataColumn[] GetPrimaryKey(ref DataTable dt)
            {
                System.Data.DataColumn[] columns = new System.Data.DataColumn[2];
                columns[0] = dt.Columns["fimPK"];
                columns[1] = dt.Columns["fidDNo"];
                return columns;
            }
            /// <summary>
            /// After an insert, copies the first result cell into fimPK if fimPK is AutoIncrement.
            /// With no result rows, the row is unchanged.
            /// </summary>
            private static void SetAutoIncrementFieldValue(ref DataTable dtQuery, ref DataRow row)
            {
                if (dtQuery.Rows.Count > 0)
                {
                    if (row.Table.PrimaryKey[0].AutoIncrement)
                    {
                        row.Table.PrimaryKey[0].ReadOnly = false;
                        row[row.Table.PrimaryKey[0].ColumnName] = dtQuery.Rows[0][0];
                        row.Table.PrimaryKey[0].ReadOnly = true;
                    }
                }
            }
            /// <summary>
            /// Reads the single fileDetail row for both key values within the caller's open
            /// transaction.
            /// </summary>
            public static DataTable GetDataRow(String fimPK, String fidDNo, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                sqlScript.SQL = "fimPK = @fimPK AND fidDNo = @fidDNo";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                param.Add("@fidDNo", fidDNo);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param, ref conn, ref sqlTran);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                // Produces "Copy_fileDetail", a copy that keeps fimPK and fidDNo values and
                // rebuilds other columns as empty strings.
                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Standalone single-row read of fileDetail.
            /// </summary>
            public static DataTable GetDataRow(String fimPK, String fidDNo)
            {
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                sqlScript.SQL = "fimPK = @fimPK AND fidDNo = @fidDNo";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                param.Add("@fidDNo", fidDNo);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Reads every fileDetail row with the given fimPK inside the caller's transaction. The
            /// two-column key on the result stays unique because each row has its own fidDNo.
            /// </summary>
            public static DataTable GetDataTable(String fimPK, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                sqlScript.SQL = "fimPK = @fimPK";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param, ref conn, ref sqlTran);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Standalone read of every fileDetail row for one fimPK.
            /// </summary>
            public static DataTable GetDataTable(String fimPK)
            {
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                sqlScript.SQL = "fimPK = @fimPK";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Transactional insert into fileDetail, with identity read-back into the row.
            /// </summary>
            public static void Insert(ref DataRow row, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLPack sqlPack = CtrlSQLPack.GetInsertSQLPack(row);
                DataTable dtQuery = CtrlDB.ExecQuery(sqlPack.SQL, sqlPack.DBParam, ref conn, ref sqlTran);
                SetAutoIncrementFieldValue(ref dtQuery, ref row);
            }
            /// <summary>
            /// Standalone insert into fileDetail.
            /// </summary>
            public static void Insert(ref DataRow row)
            {
                SQLPack sqlPack = CtrlSQLPack.GetInsertSQLPack(row);
                DataTable dtQuery = CtrlDB.ExecQuery(sqlPack.SQL, sqlPack.DBParam);
                SetAutoIncrementFieldValue(ref dtQuery, ref row);
            }
            /// <summary>
            /// Transactional update of fileDetail from the row.
            /// </summary>
            public static void Update(ref DataRow row, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLPack sqlPack = CtrlSQLPack.GetUpdateSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam, ref conn, ref sqlTran);
            }
            /// <summary>
            /// Standalone update of fileDetail.
            /// </summary>
            public static void Update(ref DataRow row)
            {
                SQLPack sqlPack = CtrlSQLPack.GetUpdateSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam);
            }
            /// <summary>
            /// Transactional delete from fileDetail. The DataRow stays in its table in memory.
            /// </summary>
            public static void Delete(ref DataRow row, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLPack sqlPack = CtrlSQLPack.GetDeleteSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam, ref conn, ref sqlTran);
            }
            /// <summary>
            /// Standalone delete from fileDetail.
            /// </summary>
            public static void Delete(ref DataRow row)
            {
                SQLPack sqlPack = CtrlSQLPack.GetDeleteSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam);
            }
        }
        /// <summary>
        /// Helpers for fileDetailTemp, with the same two-column key and the same members as
        /// fileDetail.
        /// </summary>
        public class fileDetailTemp
        {
            public static String TableName
            {
                get
                {
                    return "fileDetailTemp";
                }
            }
            /// <summary>
            /// Every read gives a new, empty fileDetailTemp table with its key set, ready for
            /// NewRow before Insert.
            /// </summary>
            public static DataTable EmptyTable
            {
                get
                {
                    SQLScript sqlScript;
                    sqlScript = new SQLScript();
                    sqlScript.SQL = "SELECT TOP 0 * ";
                    sqlScript.SQL = string.Format("FROM {0}", TableName);
                    DataTable dt;
                    dt = CtrlDB.ExecQuery(sqlScript);
                    dt.TableName = TableName;
                    dt.PrimaryKey = GetPrimaryKey(ref dt);
                    return dt;
                }
            }
            /// <summary>
            /// Two-column key for fileDetailTemp, fimPK at index 0 and fidDNo at index 1.
            /// </summary>
            private static System.Data.DataColumn[] GetPrimaryKey(ref DataTable dt)
            {
                System.Data.DataColumn[] columns = new System.Data.DataColumn[2];
                columns[0] = dt.Columns["fimPK"];
                columns[1] = dt.Columns["fidDNo"];
                return columns;
            }
            /// <summary>
            /// Writes the insert's first result cell into the first key column, lifting and then
            /// restoring ReadOnly, and only when that column is AutoIncrement.
            /// </summary>
            private static void SetAutoIncrementFieldValue(ref DataTable dtQuery, ref DataRow row)
            {
                if (dtQuery.Rows.Count > 0)
                {
                    if (row.Table.PrimaryKey[0].AutoIncrement)
                    {
                        row.Table.PrimaryKey[0].ReadOnly = false;
                        row[row.Table.PrimaryKey[0].ColumnName] = dtQuery.Rows[0][0];
                        row.Table.PrimaryKey[0].ReadOnly = true;
                    }
                }
            }
            /// <summary>
            /// Transactional single-row read by fimPK and fidDNo. sqlTran must still be open, since
            /// its Connection is null after commit or rollback.
            /// </summary>
            public static DataTable GetDataRow(String fimPK, String fidDNo, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                sqlScript.SQL = "fimPK = @fimPK AND fidDNo = @fidDNo";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                param.Add("@fidDNo", fidDNo);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param, ref conn, ref sqlTran);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                // The copy named "Copy_fileDetailTemp" keeps only the key values; other columns
                // are replaced by empty string columns of the same names.
                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Standalone single-row read of fileDetailTemp.
            /// </summary>
            public static DataTable GetDataRow(String fimPK, String fidDNo)
            {
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                sqlScript.SQL = "fimPK = @fimPK AND fidDNo = @fidDNo";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                param.Add("@fidDNo", fidDNo);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Transactional read of all fileDetailTemp rows for one fimPK.
            /// </summary>
            public static DataTable GetDataTable(String fimPK, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                sqlScript.SQL = "fimPK = @fimPK";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param, ref conn, ref sqlTran);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Standalone read of all fileDetailTemp rows for one fimPK.
            /// </summary>
            public static DataTable GetDataTable(String fimPK)
            {
                SQLScript sqlScript;
                sqlScript = new SQLScript();
                sqlScript.SQL = "SELECT *";
                sqlScript.SQL = string.Format("FROM {0}", TableName);
                sqlScript.SQL = "WHERE ";
                sqlScript.SQL = "fimPK = @fimPK";
                DBParam param;
                param = new DBParam();
                param.Add("@fimPK", fimPK);
                DataTable dt;
                dt = CtrlDB.ExecQuery(sqlScript, param);
                dt.TableName = TableName;
                dt.PrimaryKey = GetPrimaryKey(ref dt);

                DataTable dtCopy = dt.Copy();
                dtCopy.TableName = "Copy_" + TableName;
                DataColumnCollection dcc = dtCopy.Columns;
                List<String> removedColumns = new List<String>();
                foreach (DataColumn dc in dcc)
                {
                    Boolean isPrimaryColumn = false;
                    foreach (DataColumn primaryKey in dt.PrimaryKey)
                    {
                        if (dc.ColumnName == primaryKey.ColumnName)
                        {
                            isPrimaryColumn = true;
                            break;
                        }
                    }
                    if (!isPrimaryColumn)
                        removedColumns.Add(dc.ColumnName);
                }
                foreach (String removedColumn in removedColumns)
                {
                    dtCopy.Columns.Remove(removedColumn);
                    dtCopy.Columns.Add(removedColumn);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                ds.Tables.Add(dtCopy);

                return dt;
            }
            /// <summary>
            /// Transactional insert into fileDetailTemp; a returned identity lands in the caller's
            /// row.
            /// </summary>
            public static void Insert(ref DataRow row, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLPack sqlPack = CtrlSQLPack.GetInsertSQLPack(row);
                DataTable dtQuery = CtrlDB.ExecQuery(sqlPack.SQL, sqlPack.DBParam, ref conn, ref sqlTran);
                SetAutoIncrementFieldValue(ref dtQuery, ref row);
            }
            /// <summary>
            /// Standalone insert into fileDetailTemp.
            /// </summary>
            public static void Insert(ref DataRow row)
            {
                SQLPack sqlPack = CtrlSQLPack.GetInsertSQLPack(row);
                DataTable dtQuery = CtrlDB.ExecQuery(sqlPack.SQL, sqlPack.DBParam);
                SetAutoIncrementFieldValue(ref dtQuery, ref row);
            }
            /// <summary>
            /// Transactional update of fileDetailTemp.
            /// </summary>
            public static void Update(ref DataRow row, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLPack sqlPack = CtrlSQLPack.GetUpdateSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam, ref conn, ref sqlTran);
            }
            /// <summary>
            /// Standalone update of fileDetailTemp.
            /// </summary>
            public static void Update(ref DataRow row)
            {
                SQLPack sqlPack = CtrlSQLPack.GetUpdateSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam);
            }
            /// <summary>
            /// Transactional delete from fileDetailTemp, matched by the statement built from the
            /// row.
            /// </summary>
            public static void Delete(ref DataRow row, ref SqlTransaction sqlTran)
            {
                SqlConnection conn = sqlTran.Connection;
                SQLPack sqlPack = CtrlSQLPack.GetDeleteSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam, ref conn, ref sqlTran);
            }
            /// <summary>
            /// Standalone delete from fileDetailTemp.
            /// </summary>
            public static void Delete(ref DataRow row)
            {
                SQLPack sqlPack = CtrlSQLPack.GetDeleteSQLPack(row);
                CtrlDB.ExecNonQuery(sqlPack.SQL, sqlPack.DBParam);
            }
        }
    }
}
