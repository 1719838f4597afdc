// Stand-in for SQL Server: runs the few T-SQL forms the project sends against SQLite (Microsoft.Data.Sqlite),
// keeping sys.objects, sys.columns, sys.types, sys.indexes, sys.index_columns, sys.partitions and
// sys.data_spaces as real tables (sys_objects ...).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>Executes statements and bulk loads on one shared SQLite connection, one request at a time.</summary>
    internal sealed class SqlEngine : IDisposable
    {
        private const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private const string Name = @"(\[[^\]]+\]|[\w.\[\]]+)";
        private const string Schema = @"
create table if not exists sys_objects(object_id Int, name NVarChar(128) collate nocase, type Char(2), type_desc NVarChar(60));
create table if not exists sys_types(name NVarChar(128) collate nocase, system_type_id TinyInt, user_type_id Int, max_length SmallInt, precision TinyInt, scale TinyInt);
create table if not exists sys_columns(object_id Int, name NVarChar(128) collate nocase, column_id Int, system_type_id TinyInt, user_type_id Int, max_length SmallInt, precision TinyInt, scale TinyInt, is_nullable Bit);
create table if not exists sys_indexes(object_id Int, name NVarChar(128) collate nocase, index_id Int, type TinyInt, type_desc NVarChar(60), is_unique Bit, data_space_id Int, ignore_dup_key Bit, is_primary_key Bit, is_unique_constraint Bit, fill_factor TinyInt, is_padded Bit, is_disabled Bit, is_hypothetical Bit, allow_row_locks Bit, allow_page_locks Bit);
create table if not exists sys_index_columns(object_id Int, index_id Int, index_column_id Int, column_id Int, key_ordinal TinyInt, partition_ordinal TinyInt, is_descending_key Bit, is_included_column Bit);
create table if not exists sys_partitions(partition_id BigInt, object_id Int, index_id Int, partition_number Int, rows BigInt, data_compression TinyInt, data_compression_desc NVarChar(60));
create table if not exists sys_data_spaces(name NVarChar(128) collate nocase, data_space_id Int, type Char(2), type_desc NVarChar(60), is_default Bit);
insert into sys_data_spaces select 'PRIMARY', 1, 'FG', 'ROWS_FILEGROUP', 1 where not exists (select 1 from sys_data_spaces);
insert into sys_types select * from (values ('nvarchar',231,231,8000,0,0), ('char',175,175,8000,0,0), ('int',56,56,4,10,0), ('bigint',127,127,8,19,0), ('smallint',52,52,2,5,0), ('tinyint',48,48,1,3,0),
 ('bit',104,104,1,1,0), ('decimal',106,106,17,38,38), ('float',62,62,8,53,0), ('datetime',61,61,8,23,3),
 ('varbinary',165,165,8000,0,0)) where not exists (select 1 from sys_types);";
        private static readonly string[] s_compression = { "NONE", "ROW", "PAGE" };
        private readonly SqliteConnection m_db;
        private readonly object m_lock = new object();

        public SqlEngine(string file)
        {
            m_db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
            m_db.Open();
            m_db.CreateFunction<string, string>("objname", Unq);
            Sql(Schema);
        }

        public void Dispose()
        {
            lock (m_lock) m_db.Dispose();
        }

        /// <summary>Runs one batch (or sp_executesql statement); results end with DONE tokens of the given kind.</summary>
        public void Exec(Session s, string sql, Dictionary<string, object> prms, TdsWriter w, byte done)
        {
            lock (m_lock) Run(s, sql.Trim(), prms, w, done);
        }

        private void Run(Session s, string sql, Dictionary<string, object> prms, TdsWriter w, byte done)
        {
            Match m;
            if ((m = Regex.Match(sql, @"^select @@trancount; SET FMTONLY ON select \* from (.+?) SET FMTONLY OFF exec ", Opt)).Success)
            {
                BulkInfo(m.Groups[1].Value, w);
                return;
            }
            if (Regex.IsMatch(sql, @"^(select|insert\s+into|update|delete)\b", Opt))
            {
                Select(sql, prms, w, done);
                return;
            }
            if ((m = Regex.Match(sql, @"^if\s+object_id\s*\(\s*(.+?)\s*\)\s+is\s+not\s+null\s+begin\s+drop\s+table\s+" + Name + @"\s*;?\s*end\s*;?(.*)$", Opt)).Success)
            {
                string arg = m.Groups[1].Value;
                object o;
                string name = arg.StartsWith("@") ? (prms.TryGetValue(arg, out o) ? o as string : null) : arg.TrimStart('N', 'n').Trim('\'');
                if (name != null && ObjectId(name) != null) Drop(m.Groups[2].Value);
                w.Done(done, 1, 0);
                if (m.Groups[3].Value.Trim().Length > 0) Run(s, m.Groups[3].Value.Trim(), prms, w, done);
                return;
            }
            if ((m = Regex.Match(sql, @"^insert\s+bulk\s+" + Name + @"\s*\(", Opt)).Success)
            {
                ObjectIdOrFail(m.Groups[1].Value);
                s.BulkTable = Unq(m.Groups[1].Value);
            }
            else if ((m = Regex.Match(sql, @"^create\s+table\s+" + Name + @"\s*\((.*)\)\s*;?$", Opt)).Success)
            {
                CreateTable(Unq(m.Groups[1].Value), m.Groups[2].Value);
            }
            else if ((m = Regex.Match(sql, @"^drop\s+table\s+" + Name + @"\s*;?$", Opt)).Success)
            {
                Drop(m.Groups[1].Value);
            }
            else if ((m = Regex.Match(sql, @"^create\s+(unique\s+)?(?:(clustered|nonclustered)\s+)?index\s+" + Name + @"\s+on\s+" + Name
                + @"\s*\(([^)]*)\)\s*(?:include\s*\(([^)]*)\)\s*)?(?:with\s*\(([^)]*)\)\s*)?(?:on\s+" + Name + @"\s*(?:\(([^)]*)\)\s*)?)?;?$", Opt)).Success)
            {
                CreateIndex(m);
            }
            else
            {
                // Any other statement fails with error 102, SQL Server's number for a syntax
                // error, even where SQL Server would run it.
                throw new SqlError(102, "The SQL Server stand-in does not support: " + sql);
            }
            w.Done(done, 1, 0);
        }

        private void Select(string sql, Dictionary<string, object> prms, TdsWriter w, byte done)
        {
            // Only these four rewrites turn T-SQL into SQLite; other T-SQL, such as TOP or
            // GETDATE, reaches SQLite unchanged and fails there.
            sql = Regex.Replace(sql, @"\bsys\.(\w+)", "sys_$1", Opt);
            sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", Opt);
            sql = Regex.Replace(sql, @"\bobject_id\s*\(([^()]*)\)", "(select o_.object_id from sys_objects o_ where o_.name = objname($1))", Opt);
            sql = Regex.Replace(sql, @"\bN'", "'");
            using (SqliteCommand cmd = Command(sql, prms))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                bool any = false;
                do
                {
                    if (r.FieldCount == 0) continue;
                    any = true;
                    DataTable schema = r.GetSchemaTable();
                    List<object[]> rows = ReadAll(r);
                    string[] names = new string[r.FieldCount];
                    TdsType[] types = new TdsType[r.FieldCount];
                    for (int i = 0; i < names.Length; i++)
                    {
                        names[i] = r.GetName(i);
                        string table = schema.Rows[i]["BaseTableName"] as string, column = schema.Rows[i]["BaseColumnName"] as string;
                        types[i] = (table != null && column != null ? TypeOf(table, column) : Guess(sql, names[i])) ?? TdsType.FromValues(rows, i);
                    }
                    w.Result(names, types, rows, done);
                }
                while (r.NextResult());
                if (!any) w.Done(done, 0x11, Math.Max(0, r.RecordsAffected));
            }
        }

        /// <summary>The declared type of a column, of a table named in the statement, that the expression names.</summary>
        private TdsType Guess(string sql, string expr)
        {
            foreach (string t in Regex.Matches(sql, @"\w+").Select(x => x.Value).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (Match c in Regex.Matches(expr, @"\w+"))
                {
                    TdsType type = TypeOf(t, c.Value);
                    if (type != null) return type;
                }
            }
            return null;
        }

        private TdsType TypeOf(string table, string column)
        {
            List<object[]> rows = Rows("select type from pragma_table_info(@t) where name = @c collate nocase", "@t", table, "@c", column);
            return rows.Count > 0 ? TdsType.FromSql((string)rows[0][0]) : null;
        }

        /// <summary>The three results of SqlBulkCopy's first query: @@trancount, the metadata, the collations.</summary>
        private void BulkInfo(string table, TdsWriter w)
        {
            string t = Unq(table);
            ObjectIdOrFail(t);
            List<object[]> cols = Rows("select name, type from pragma_table_info(@t)", "@t", t);
            // @@trancount always comes back as 0 here, not the session's real count of open
            // transactions.
            w.Result(new[] { "" }, new[] { new TdsType(0x26, 4) }, new List<object[]> { new object[] { 0 } }, 0xFD);
            w.Result(cols.Select(c => (string)c[0]).ToArray(), cols.Select(c => TdsType.FromSql((string)c[1])).ToArray(), new List<object[]>(), 0xFD);
            TdsType text = new TdsType(0xE7, 256);
            // Character columns all report SQL_Latin1_General_CP1_CI_AS with a null tds_collation,
            // where SQL Server sends each column's own collation name and bytes.
            w.Result(new[] { "colid", "name", "tds_collation", "collation_name" }, new[] { new TdsType(0x26, 4), text, new TdsType(0xA5, 5), text },
                cols.Select(c => Regex.IsMatch((string)c[1], "char", Opt)
                    ? "SQL_Latin1_General_CP1_CI_AS" : null).Select((x, i) => new object[] { i + 1, cols[i][0], null, x }).ToList(), 0xFD);
        }

        /// <summary>A BULKLOAD message: COLMETADATA, ROWs, DONE; the rows go into the table of the last insert bulk.</summary>
        public void BulkLoad(Session s, byte[] msg, TdsWriter w)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(msg));
            r.ReadByte();
            int n = r.ReadUInt16();
            TdsType[] types = new TdsType[n];
            string[] names = new string[n];
            for (int i = 0; i < n; i++)
            {
                r.ReadBytes(6);
                types[i] = TdsType.Read(r);
                names[i] = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
            }
            int count = 0;
            lock (m_lock)
            {
                using (SqliteTransaction tx = m_db.BeginTransaction())
                using (SqliteCommand cmd = m_db.CreateCommand())
                {
                    cmd.CommandText = String.Format("insert into [{0}] ([{1}]) values ({2})", s.BulkTable, String.Join("],[", names),
                        String.Join(",", names.Select((x, i) => "@p" + i)));
                    for (int i = 0; i < n; i++) cmd.Parameters.Add(new SqliteParameter("@p" + i, null));
                    while (r.ReadByte() == 0xD1)
                    {
                        for (int i = 0; i < n; i++) cmd.Parameters[i].Value = TdsType.ToDb(types[i].ReadValue(r));
                        count += cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
            }
            w.Done(0xFD, 0x11, count);
        }

        public void Rename(string oldName, string newName)
        {
            lock (m_lock)
            {
                long id = ObjectIdOrFail(oldName);
                Sql(String.Format("alter table [{0}] rename to [{1}]", Unq(oldName), Unq(newName)));
                Sql("update sys_objects set name = @n where object_id = @o", "@n", Unq(newName), "@o", id);
            }
        }

        private void CreateTable(string table, string body)
        {
            if (ObjectId(table) != null) throw new SqlError(2714, String.Format("There is already an object named '{0}' in the database.", table));
            // Object ids rise by one from 245575001 here; SQL Server does not hand them out in
            // sequence.
            long id = (long)Rows("select ifnull(max(object_id), 245575000) + 1 from sys_objects")[0][0];
            List<string> defs = new List<string>();
            int colId = 0;
            foreach (string col in Split(body))
            {
                Match m = Regex.Match(col, @"^\s*(\[[^\]]+\]|\w+)\s+(\w+)\s*(?:\(([^)]*)\))?\s*(not\s+null|null)?\s*$", Opt);
                TdsType t = TdsType.FromSql(m.Groups[2].Value + "(" + m.Groups[3].Value + ")");
                // Column definitions with a default, identity, constraint or collation fail here
                // with 2715, though SQL Server accepts them.
                if (!m.Success || t == null) throw new SqlError(2715, "Unsupported column: " + col.Trim());
                string name = m.Groups[1].Value.Trim('[', ']');
                string args = Regex.Replace(m.Groups[3].Value, "max", "-1", RegexOptions.IgnoreCase);
                bool notNull = m.Groups[4].Value.Length > 3;
                // SQLite's nocase folds only ASCII letters, so other letters keep their case in
                // comparisons, unlike SQL Server's case-insensitive collations.
                defs.Add(String.Format("[{0}] {1}{2}{3}{4}", name, m.Groups[2].Value, args.Length > 0 ? "(" + args + ")" : "", notNull ? " not null" : "",
                    Regex.IsMatch(m.Groups[2].Value, "char", Opt) ? " collate nocase" : ""));
                Sql("insert into sys_columns select @o, @n, @c, system_type_id, user_type_id, @l, case when @p > 0 then @p else precision end, case when @p > 0 then @s else scale end, @nl from sys_types where name = @t",
                    "@o", id, "@n", name, "@c", ++colId, "@l", t.Length == 0xFFFF ? -1 : t.Length, "@p", t.Type == 0x6A ? t.Precision : 0, "@s", t.Scale,
                    "@nl", notNull ? 0 : 1, "@t", m.Groups[2].Value);
            }
            Sql(String.Format("create table [{0}] ({1})", table, String.Join(", ", defs)));
            Sql("insert into sys_objects values (@o, @n, 'U', 'USER_TABLE')", "@o", id, "@n", table);
            // sys_partitions.rows stays 0 however many rows are later inserted, whereas SQL Server
            // keeps it near the table's row count.
            Sql("insert into sys_indexes values (@o, null, 0, 0, 'HEAP', 0, 1, 0, 0, 0, 0, 0, 0, 0, 1, 1); insert into sys_partitions values (@o * 1000, @o, 0, 1, 0, 0, 'NONE')", "@o", id);
        }

        private void Drop(string table)
        {
            object id = ObjectId(table);
            if (id == null) throw new SqlError(3701, String.Format("Cannot drop the table '{0}', because it does not exist or you do not have permission.", Unq(table)));
            Sql(String.Format("drop table [{0}]", Unq(table)));
            foreach (string t in new[] { "objects", "columns", "indexes", "index_columns", "partitions" }) Sql("delete from sys_" + t + " where object_id = @o", "@o", id);
        }

        private void CreateIndex(Match m)
        {
            string table = Unq(m.Groups[4].Value), name = Unq(m.Groups[3].Value);
            long id = ObjectIdOrFail(table);
            bool clustered = m.Groups[2].Value.Equals("clustered", StringComparison.OrdinalIgnoreCase);
            if (Rows("select 1 from sys_indexes where object_id = @o and (name = @n or @c and type = 1)", "@o", id, "@n", name, "@c", clustered).Count > 0)
                throw new SqlError(1913, String.Format("An index named '{0}' or a clustered index already exists on table '{1}'.", name, table));
            long idx = clustered ? 1 : Math.Max(2, (long)Rows("select max(index_id) + 1 from sys_indexes where object_id = @o", "@o", id)[0][0]);
            Dictionary<string, string> opt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string o in m.Groups[7].Value.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = o.Split('=');
                // Inside WITH ( ) every option takes a value; a bare one is the legacy unbracketed form.
                if (kv.Length < 2) throw new SqlError(102, String.Format("Incorrect syntax near '{0}'.", kv[0].Trim()));
                opt[kv[0].Trim()] = kv[1].Trim().ToUpperInvariant();
            }
            Func<string, bool, bool> on = (k, def) => opt.ContainsKey(k) ? opt[k] == "ON" : def;
            string space = m.Groups[8].Success ? Unq(m.Groups[8].Value) : "PRIMARY";
            // An ON target that is not yet known is recorded as a new partition scheme; SQL Server
            // rejects a filegroup or partition scheme that does not exist.
            Sql("insert into sys_data_spaces select @n, (select max(data_space_id) + 1 from sys_data_spaces), 'PS', 'PARTITION_SCHEME', 0 where not exists (select 1 from sys_data_spaces where name = @n)", "@n", space);
            if (clustered) Sql("delete from sys_indexes where object_id = @o and index_id = 0; delete from sys_partitions where object_id = @o and index_id = 0", "@o", id);
            Sql("insert into sys_indexes select @o, @n, @i, @t, @td, @u, data_space_id, @ig, 0, 0, @ff, @pad, 0, 0, @rl, @pl from sys_data_spaces where name = @ds",
                "@o", id, "@n", name, "@i", idx, "@t", clustered ? 1 : 2, "@td", clustered ? "CLUSTERED" : "NONCLUSTERED", "@u", m.Groups[1].Success ? 1 : 0,
                "@ig", on("IGNORE_DUP_KEY", false) ? 1 : 0, "@ff", opt.ContainsKey("FILLFACTOR") ? Int32.Parse(opt["FILLFACTOR"]) : 0, "@pad", on("PAD_INDEX", false) ? 1 : 0,
                "@rl", on("ALLOW_ROW_LOCKS", true) ? 1 : 0, "@pl", on("ALLOW_PAGE_LOCKS", true) ? 1 : 0, "@ds", space);
            // An unknown DATA_COMPRESSION value is stored as NONE instead of failing as it would
            // in SQL Server.
            int comp = opt.ContainsKey("DATA_COMPRESSION") ? Array.IndexOf(s_compression, opt["DATA_COMPRESSION"]) : 0;
            Sql("insert into sys_partitions values (@o * 1000 + @i, @o, @i, 1, 0, @c, @cd)", "@o", id, "@i", idx, "@c", Math.Max(0, comp), "@cd", s_compression[Math.Max(0, comp)]);
            List<string> keys = new List<string>();
            int ic = 0;
            string part = m.Groups[9].Success ? Unq(m.Groups[9].Value) : null;
            foreach (string[] c in Split(m.Groups[5].Value).Select(x => new[] { x, "0" }).Concat(Split(m.Groups[6].Value).Select(x => new[] { x, "1" }))
                .Concat(part != null ? new[] { new[] { part, "2" } } : new string[0][]))
            {
                Match cm = Regex.Match(c[0], @"^\s*(\[[^\]]+\]|\w+)\s*(asc|desc)?\s*$", Opt);
                string col = Unq(cm.Groups[1].Value);
                List<object[]> found = Rows("select column_id from sys_columns where object_id = @o and name = @n", "@o", id, "@n", col);
                if (!cm.Success || found.Count == 0) throw new SqlError(1911, String.Format("Column name '{0}' does not exist in the target table or view.", c[0].Trim()));
                if (c[1] == "2" && Sql("update sys_index_columns set partition_ordinal = 1 where object_id = @o and index_id = @i and column_id = @c", "@o", id, "@i", idx, "@c", found[0][0]) > 0) break;
                if (c[1] == "0") keys.Add(String.Format("[{0}] {1}", col, cm.Groups[2].Value));
                Sql("insert into sys_index_columns values (@o, @i, @ic, @c, @k, @p, @d, @in)", "@o", id, "@i", idx, "@ic", ++ic, "@c", found[0][0],
                    "@k", c[1] == "0" ? keys.Count : 0, "@p", c[1] == "2" ? 1 : 0, "@d", cm.Groups[2].Value.Equals("desc", StringComparison.OrdinalIgnoreCase) ? 1 : 0, "@in", c[1] == "1" ? 1 : 0);
            }
            // The SQLite index is always plain and non-unique, so UNIQUE, clustering and options
            // live only in sys_indexes and duplicate keys are not rejected as SQL Server would.
            Sql(String.Format("create index [ix_{0}_{1}] on [{2}] ({3})", id, idx, table, String.Join(", ", keys)));
        }

        private static List<string> Split(string list)
        {
            List<string> parts = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i <= list.Length; i++)
            {
                if (i == list.Length || list[i] == ',' && depth == 0)
                {
                    if (list.Substring(start, i - start).Trim().Length > 0) parts.Add(list.Substring(start, i - start));
                    start = i + 1;
                }
                else if (list[i] == '(') depth++;
                else if (list[i] == ')') depth--;
            }
            return parts;
        }

        /// <summary>The last part of a (possibly bracketed, schema-qualified) name, without brackets.</summary>
        private static string Unq(string name)
        {
            if (name == null) return null;
            MatchCollection parts = Regex.Matches(name.Trim(), @"\[([^\]]*)\]|([^.\[\]]+)");
            Match last = parts[parts.Count - 1];
            return last.Groups[1].Success ? last.Groups[1].Value : last.Groups[2].Value.Trim();
        }

        private object ObjectId(string name)
        {
            // Names match on their last part alone, without regard to schema, so dbo.T and x.T are
            // the same object here, unlike SQL Server.
            List<object[]> rows = Rows("select object_id from sys_objects where name = @n", "@n", Unq(name));
            return rows.Count > 0 ? rows[0][0] : null;
        }

        private long ObjectIdOrFail(string name)
        {
            object id = ObjectId(name);
            if (id == null) throw new SqlError(208, String.Format("Invalid object name '{0}'.", Unq(name)));
            return (long)id;
        }

        private SqliteCommand Command(string sql, Dictionary<string, object> prms)
        {
            SqliteCommand cmd = m_db.CreateCommand();
            cmd.CommandText = sql;
            foreach (KeyValuePair<string, object> p in prms) cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
            return cmd;
        }

        private List<object[]> Rows(string sql, params object[] nameValues)
        {
            using (SqliteCommand cmd = Command(sql, Pairs(nameValues)))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                return ReadAll(r);
            }
        }

        private static List<object[]> ReadAll(SqliteDataReader r)
        {
            List<object[]> rows = new List<object[]>();
            while (r.Read())
            {
                object[] row = new object[r.FieldCount];
                r.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }

        private int Sql(string sql, params object[] nameValues)
        {
            using (SqliteCommand cmd = Command(sql, Pairs(nameValues)))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        private static Dictionary<string, object> Pairs(object[] nameValues)
        {
            Dictionary<string, object> prms = new Dictionary<string, object>();
            for (int i = 0; i < nameValues.Length; i += 2) prms[(string)nameValues[i]] = nameValues[i + 1];
            return prms;
        }
    }
}
