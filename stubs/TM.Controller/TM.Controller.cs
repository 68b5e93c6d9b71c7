// Stand-in for the outside library TM.Controller, which no registry serves: only the types and
// members that the project calls, in the forms it calls them, each doing the real work.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.UI;

namespace TM.Controller
{
    /// <summary>SQL Server access; the connection string is the host site's "DefaultSqlConnection" setting.</summary>
    public static class CtrlDB
    {
        /// <summary>A new, unopened connection.</summary>
        public static SqlConnection DefaultSqlConnection
        {
            get { return new SqlConnection(ConfigurationManager.ConnectionStrings["DefaultSqlConnection"].ConnectionString); }
        }

        public static DataTable ExecQuery(string sql, DBParam param = null)
        {
            using (SqlConnection cn = DefaultSqlConnection)
            {
                cn.Open();
                return Fill(Command(sql, param, cn, null));
            }
        }

        public static DataTable ExecQuery(string sql, DBParam param, ref SqlConnection connection, ref SqlTransaction transaction)
        {
            return Fill(Command(sql, param, connection, transaction));
        }

        public static int ExecNonQuery(string sql, DBParam param)
        {
            using (SqlConnection cn = DefaultSqlConnection)
            {
                cn.Open();
                return Command(sql, param, cn, null).ExecuteNonQuery();
            }
        }

        public static int ExecNonQuery(string sql, DBParam param, ref SqlTransaction transaction)
        {
            return Command(sql, param, transaction.Connection, transaction).ExecuteNonQuery();
        }

        public static int ExecNonQuery(string sql, DBParam param, ref SqlConnection connection, ref SqlTransaction transaction)
        {
            return Command(sql, param, connection, transaction).ExecuteNonQuery();
        }

        private static SqlCommand Command(string sql, DBParam param, SqlConnection connection, SqlTransaction transaction)
        {
            SqlCommand cmd = new SqlCommand(sql, connection, transaction);
            if (param != null)
            {
                foreach (KeyValuePair<string, object> p in param)
                {
                    cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                }
            }
            return cmd;
        }

        private static DataTable Fill(SqlCommand cmd)
        {
            DataTable dt = new DataTable();
            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
            {
                da.Fill(dt);
            }
            return dt;
        }
    }

    /// <summary>SQL text built line by line: each set of SQL appends a line.</summary>
    public class SQLScript
    {
        private readonly StringBuilder _sql = new StringBuilder();

        public SQLScript() { }

        public SQLScript(string description)
        {
            Description = description;
        }

        public string Description { get; set; }

        public string SQL
        {
            get { return _sql.ToString(); }
            set { _sql.AppendLine(value); }
        }

        public static implicit operator string(SQLScript script)
        {
            return script.SQL;
        }
    }

    /// <summary>Named parameters, in the order they are added.</summary>
    public class DBParam : List<KeyValuePair<string, object>>
    {
        public DBParam() { }

        public DBParam(string name, object value)
        {
            Add(name, value);
        }

        public void Add(string name, object value)
        {
            Add(new KeyValuePair<string, object>(name, value));
        }
    }

    public class SQLPack
    {
        public string SQL { get; set; }
        public DBParam DBParam { get; set; }
    }

    /// <summary>Parameterised INSERT, UPDATE and DELETE built from a DataRow, its table's name and primary key.</summary>
    public static class CtrlSQLPack
    {
        public static SQLPack GetInsertSQLPack(DataRow row)
        {
            DataColumn[] cols = row.Table.Columns.Cast<DataColumn>().Where(c => !c.AutoIncrement).ToArray();
            return Pack(row, string.Format("INSERT INTO {0} ({1}) VALUES ({2})", row.Table.TableName,
                string.Join(",", cols.Select(c => c.ColumnName)), string.Join(",", cols.Select(c => "@" + c.ColumnName))), cols);
        }

        public static SQLPack GetUpdateSQLPack(DataRow row)
        {
            DataColumn[] keys = row.Table.PrimaryKey;
            DataColumn[] cols = row.Table.Columns.Cast<DataColumn>().Where(c => !keys.Contains(c) && !c.AutoIncrement).ToArray();
            return Pack(row, string.Format("UPDATE {0} SET {1} WHERE {2}", row.Table.TableName,
                string.Join(",", cols.Select(c => c.ColumnName + "=@" + c.ColumnName)), Where(keys)), cols.Concat(keys));
        }

        public static SQLPack GetDeleteSQLPack(DataRow row)
        {
            DataColumn[] keys = row.Table.PrimaryKey;
            return Pack(row, string.Format("DELETE FROM {0} WHERE {1}", row.Table.TableName, Where(keys)), keys);
        }

        private static string Where(DataColumn[] keys)
        {
            return string.Join(" AND ", keys.Select(c => c.ColumnName + "=@" + c.ColumnName));
        }

        private static SQLPack Pack(DataRow row, string sql, IEnumerable<DataColumn> cols)
        {
            DataRowVersion version = row.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Default;
            DBParam param = new DBParam();
            foreach (DataColumn c in cols)
            {
                param.Add("@" + c.ColumnName, row[c, version]);
            }
            return new SQLPack { SQL = sql, DBParam = param };
        }
    }

    /// <summary>Column values by the enum member's name.</summary>
    public static class CtrlDataRow
    {
        public static string GetVal(ref DataRow row, Enum column)
        {
            return row.GetVal(column);
        }

        public static void SetVal(ref DataRow row, Enum column, object value)
        {
            row.SetVal(column, value);
        }

        public static string GetVal(this DataRow row, Enum column)
        {
            return row[column.ToString()].ToString();
        }

        public static void SetVal(this DataRow row, Enum column, object value)
        {
            row[column.ToString()] = value ?? DBNull.Value;
        }
    }

    public static class CtrlPage
    {
        public static HttpContext Current
        {
            get { return HttpContext.Current; }
        }

        /// <summary>The site's absolute root URL, ending in "/".</summary>
        public static string GetHttpRootPath()
        {
            HttpRequest request = Current.Request;
            return request.Url.GetLeftPart(UriPartial.Authority) + request.ApplicationPath.TrimEnd('/') + "/";
        }
    }

    public static class CtrlCache
    {
        public static object GetVal(string key)
        {
            return HttpRuntime.Cache[key];
        }

        public static void SetVal(string key, object value)
        {
            HttpRuntime.Cache.Insert(key, value);
        }
    }

    public static class CtrlEncryption
    {
        /// <summary>MD5 of the text's UTF-8 bytes, as 32 lower-case hex characters.</summary>
        public static string GetMD5Text(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }
    }

    public static class CtrlWebControl
    {
        /// <summary>The control rendered to a string.</summary>
        public static string GetHTML(ref Control control)
        {
            using (StringWriter sw = new StringWriter())
            {
                control.RenderControl(new HtmlTextWriter(sw));
                return sw.ToString();
            }
        }
    }

    /// <summary>Query-string pairs; values go as given, the caller encodes what needs it.</summary>
    public class WebParam
    {
        private readonly List<string> _pairs = new List<string>();

        public void Add(string name, object value)
        {
            _pairs.Add(name + "=" + value);
        }

        public string GetWebParamsString()
        {
            return string.Join("&", _pairs);
        }
    }

    public class StringOf
    {
        private readonly string _separator;
        private readonly List<string> _items = new List<string>();

        public StringOf(string separator)
        {
            _separator = separator;
        }

        public void Add(string item)
        {
            _items.Add(item);
        }

        public string ToStringOf()
        {
            return string.Join(_separator, _items);
        }
    }

    public static class CtrlFile
    {
        public static void Remove(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }

    public static class CtrlTextFile
    {
        public static string ReadToEnd(string path, Encoding encoding)
        {
            return File.ReadAllText(path, encoding);
        }
    }

    public class JSONArray
    {
        private readonly List<JSONObject> _items = new List<JSONObject>();

        public void Add(JSONObject item)
        {
            _items.Add(item);
        }

        public override string ToString()
        {
            return "[" + string.Join(",", _items) + "]";
        }
    }

    public class JSONObject
    {
        private readonly List<KeyValuePair<string, object>> _members = new List<KeyValuePair<string, object>>();

        public void Add(string name, object value)
        {
            _members.Add(new KeyValuePair<string, object>(name, value));
        }

        public override string ToString()
        {
            return "{" + string.Join(",", _members.Select(m => Quote(m.Key) + ":" + Value(m.Value))) + "}";
        }

        private static string Value(object value)
        {
            if (value == null || value is DBNull) return "null";
            if (value is bool) return (bool)value ? "true" : "false";
            if (value is int || value is long || value is short || value is byte || value is decimal || value is double || value is float)
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            return Quote(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private static string Quote(string text)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in text)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
