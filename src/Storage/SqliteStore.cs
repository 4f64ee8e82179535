/*
 * Wraps one SQLite file that holds a key-value settings table and a reading-history table. Each
 * public method that touches the database opens its own connection and disposes it before
 * returning, so calls share no state beyond connection pooling. EnsureSchema must run before the
 * key-value and history methods, since they query zj_KeyValue and zj_TxtHistory directly. Writes
 * use a count query followed by an UPDATE or INSERT on the same connection.
 */
using System.Collections.Generic;
using System;
using System.Data.SQLite;
using Ixtara.Model;

namespace RalbeTra.Storage
{
    /// <summary>
    /// 设置与阅读历史的 SQLite 持久化。
    /// </summary>
    public sealed class SqliteStore
    {
        private readonly string _connStr;

        public SqliteStore(string dbPath)
        {
            // A relative path is resolved against the current directory once, here, so later
            // working-directory changes do not move the database. FailIfMissing=false lets the
            // first Open create the file.
            string full = System.IO.Path.IsPathRooted(dbPath) ? dbPath : System.IO.Path.GetFullPath(dbPath);
            _connStr = "Data Source=" + full
                     + ";Pooling=true;FailIfMissing=false;";
        }

        // 书的完整路径，使历史、位置与书签的键在每次打开时一致；null 或空原样返回。
        public static string NormalizeFilePath(string path)
        {
            return string.IsNullOrEmpty(path) ? path : System.IO.Path.GetFullPath(path);
        }

        // 删除旧版遗留的表，返回被删的表名，便于调试。
        public List<string> DropLegacyTables()
        {
            var dropped = new List<string>();
            // Only names that exist are dropped and reported, so a second call returns an empty
            // list.
            using (var c = Open())
            {
                foreach (var name in LegacyTables)
                {
                    if (TableExists(c, name))
                    {
                        // Names come only from the fixed LegacyTables array and are
                        // bracket-quoted, since SQLite cannot bind a table name as a parameter.
                        Exec(c, "DROP TABLE IF EXISTS [" + name + "]");
                        dropped.Add(name);
                    }
                }
            }
            return dropped;
        }

        /// <summary>
        /// CREATE TABLE IF NOT EXISTS leaves existing tables and their rows untouched, so repeated
        /// calls change nothing.
        /// </summary>
        public void EnsureSchema()
        {
            using (var c = Open())
            {
                Exec(c, "CREATE TABLE IF NOT EXISTS [zj_KeyValue]([ID] INTEGER PRIMARY KEY AUTOINCREMENT,[Section] NVARCHAR2,[Key] NVARCHAR2,[Value] NVARCHAR2)");
                Exec(c, "CREATE TABLE IF NOT EXISTS [zj_TxtHistory]([ID] INTEGER PRIMARY KEY AUTOINCREMENT,[UserID] NVARCHAR2,[FilePath] NVARCHAR2,[Line] INTEGER,[FilePathMd5] NVARCHAR2,[FileMd5] NVARCHAR2,[ViewTime] DATETIME,[Flag] INT DEFAULT 0)");
            }
        }

        // ---------- KeyValue ----------
        public string GetKey(string section, string key, string defaultValue)
        {
            using (var c = Open())
            using (var cmd = new SQLiteCommand("SELECT Value FROM zj_KeyValue WHERE Section=@s AND Key=@k LIMIT 1", c))
            {
                cmd.Parameters.AddWithValue("@s", section);
                cmd.Parameters.AddWithValue("@k", key);
                object v = cmd.ExecuteScalar();
                // A missing row and a NULL Value both give defaultValue. When duplicate rows share
                // a section and key, LIMIT 1 takes whichever row SQLite returns first.
                if (v == null || v == DBNull.Value) return defaultValue;
                return v.ToString();
            }
        }

        public void SetKey(string section, string key, string value)
        {
            using (var c = Open())
            {
                int exists;
                using (var sel = new SQLiteCommand("SELECT COUNT(1) FROM zj_KeyValue WHERE Section=@s AND Key=@k", c))
                {
                    sel.Parameters.AddWithValue("@s", section);
                    sel.Parameters.AddWithValue("@k", key);
                    exists = Convert.ToInt32(sel.ExecuteScalar());
                }
                // The count decides between UPDATE and INSERT; if duplicates exist, the UPDATE
                // rewrites all of them.
                if (exists > 0)
                {
                    Exec(c, "UPDATE zj_KeyValue SET Value=@v WHERE Section=@s AND Key=@k",
                         cmd => { cmd.Parameters.AddWithValue("@v", value); cmd.Parameters.AddWithValue("@s", section); cmd.Parameters.AddWithValue("@k", key); });
                    return;
                }
                Exec(c, "INSERT INTO zj_KeyValue (Section,Key,Value) VALUES (@s,@k,@v)",
                     cmd => { cmd.Parameters.AddWithValue("@s", section); cmd.Parameters.AddWithValue("@k", key); cmd.Parameters.AddWithValue("@v", value); });
            }
        }

        // ---------- TxtHistory ----------
        // 更新阅读历史
        public void UpdateTxtHistory(string filePath, int line)
        {
            // Rows are matched on this value, computed from the path string exactly as given.
            string md5 = Ixtara.Utils.Util.GetMD5_16(filePath);
            using (var c = Open())
            {
                int exists;
                using (var sel = new SQLiteCommand("SELECT COUNT(1) FROM zj_TxtHistory WHERE FilePathMd5=@m", c))
                {
                    sel.Parameters.AddWithValue("@m", md5);
                    exists = Convert.ToInt32(sel.ExecuteScalar());
                }
                if (exists == 0)
                {
                    // New rows get an empty UserID, no FileMd5, and Flag 0 from the column
                    // default. ViewTime is local time stored as text in the sortable "s" pattern
                    // yyyy-MM-ddTHH:mm:ss.
                    Exec(c, "INSERT INTO zj_TxtHistory (UserID,FilePath,Line,FilePathMd5,ViewTime) VALUES ('',@f,@l,@m,@t)",
                         cmd => { cmd.Parameters.AddWithValue("@f", filePath); cmd.Parameters.AddWithValue("@l", line); cmd.Parameters.AddWithValue("@m", md5); cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("s")); });
                }
                else
                {
                    // Only Line and ViewTime change; FilePath keeps the spelling from the first
                    // insert.
                    Exec(c, "UPDATE zj_TxtHistory SET Line=@l, ViewTime=@t WHERE FilePathMd5=@m",
                         cmd => { cmd.Parameters.AddWithValue("@l", line); cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("s")); cmd.Parameters.AddWithValue("@m", md5); });
                }
            }
        }

        // 读取阅读历史（倒序取N）
        public List<TxtInfo> GetTxtHistory(int top)
        {
            var list = new List<TxtInfo>();
            // ViewTime is fixed-width sortable text, so descending text order puts the newest
            // first. top goes into the SQL as a number: 0 gives no rows, and by SQLite's rule a
            // negative value gives no limit. A NULL Line is read as 0.
            using (var c = Open())
            using (var cmd = new SQLiteCommand("SELECT FilePath,Line FROM zj_TxtHistory ORDER BY ViewTime DESC LIMIT " + top, c))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read()) list.Add(new TxtInfo(rd.GetString(0), rd.IsDBNull(1) ? 0 : rd.GetInt32(1)));
            return list;
        }

        /// <summary>
        /// The caller owns the open connection and must dispose it; every caller here does so with
        /// using.
        /// </summary>
        private SQLiteConnection Open()
        {
            var c = new SQLiteConnection(_connStr);
            c.Open();
            return c;
        }

        // 执行写语句（INSERT/UPDATE/CREATE/DROP）
        private static void Exec(SQLiteConnection c, string sql, Action<SQLiteCommand> bind = null)
        {
            using (var cmd = new SQLiteCommand(sql, c))
            {
                if (bind != null) bind(cmd);
                cmd.ExecuteNonQuery();
            }
        }

        private static readonly string[] LegacyTables = {
            "t_UrlHistory","t_UrlPlug","t_Favorites","t_DomainInfo","t_SerFav","t_App","t_KeyValue","t_TxtHistory"
        };

        // 通过 sqlite_master 探测表是否存在
        private static bool TableExists(SQLiteConnection c, string name)
        {
            using (var cmd = new SQLiteCommand(
                "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name=@n", c))
            {
                cmd.Parameters.AddWithValue("@n", name);
                // Counts only rows of type 'table', so a view or index with this name gives false.
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        // 调试：返回连接到的数据库文件与 zj_KeyValue 行数
        public string DebugSummary()
        {
            // Any failure, including a missing zj_KeyValue table, comes back as an "ERR " string
            // instead of an exception.
            try
            {
                using (var c = Open())
                {
                    string dbfile;
                    using (var cmd = new SQLiteCommand("PRAGMA database_list", c))
                    using (var rd = cmd.ExecuteReader()) { rd.Read(); dbfile = rd.IsDBNull(2) ? "?" : rd.GetString(2); }
                    int rows;
                    using (var cmd = new SQLiteCommand("SELECT COUNT(1) FROM zj_KeyValue", c))
                        rows = Convert.ToInt32(cmd.ExecuteScalar());
                    return dbfile + " rows=" + rows;
                }
            }
            catch (Exception ex) { return "ERR " + ex.Message; }
        }
    }
}
