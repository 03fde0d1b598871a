/*
 * Reads the schema and rows of a SQL Server source database and turns each object into T-SQL
 * scripts or data for restoring. Prepare opens the connection and fills List by category, in this
 * order: user types, tables, functions, procedures, views, triggers, then table data. The device
 * is its own enumerator, so a caller walks that list with foreach and asks the Gen* and reader
 * methods for each item's content. One lazily opened connection is shared by every catalog query.
 * User types, default constraints and indexes are each read in a single query on first use and
 * cached for the life of the instance, so later changes to the source are not seen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;

namespace DataRecover
{
    class DatabaseBackupDevice : IBackupDevice, IEnumerable, IEnumerator
    {
        #region Field
        /// <summary>
        /// Shared by every catalog query. MoveNext closes it at the end of enumeration, and the
        /// Connection property opens it again on the next use.
        /// </summary>
        private SqlConnection _conn;
        #endregion

        #region IBackupDevice

        public DatabaseInfo Info { get; set; }

        /// <summary>
        /// Filled only by LoadObjectList, and each call appends, so it stays empty until Prepare
        /// has run. Its order is the order in which items are enumerated and restored.
        /// </summary>
        public List<DbObject> List = new List<DbObject>();
        /// <summary>
        /// -1 means the enumerator is before the first item; Current is valid only after MoveNext
        /// has returned true.
        /// </summary>
        private int index = -1;
        #endregion

        #region Method
        public DatabaseBackupDevice(DatabaseInfo info)
        {
            Info = info;
        }

        /// <summary>
        /// Creates the connection from Info on first use, and opens it whenever it is not open,
        /// including after MoveNext has closed it.
        /// </summary>
        private SqlConnection Connection
        {
            get
            {
                if (_conn == null)
                {
                    _conn = Info.GetConnection();
                }
                if (_conn.State != ConnectionState.Open)
                {
                    _conn.Open();
                }
                return _conn;
            }
        }
        /// <summary>
        /// Reading Connection forces the connection open inside the try, so a bad connection is
        /// caught here rather than later. Any exception from opening or loading returns the fixed
        /// message; success returns exactly "OK", which callers compare against.
        /// </summary>
        public string Prepare()
        {
            try
            {
                var x = Connection;
                LoadObjectList();
            }
            catch (Exception)
            {
                return "Kiểm tra lại thông tin kết nối dữ liệu sao lưu.";
            }
            return "OK";
        }

        public int ObjectCount { get; set; }
        public List<DbObject> GetObjectList()
        {
            return List;
        }
        /// <summary>
        /// TABLE and DATA both ask for type 'U', so every user table is listed twice: once for its
        /// structure and once, near the end, for its rows. That order creates all structures,
        /// functions, procedures, views and triggers before any rows are copied. TYPE passes an
        /// empty filter because its query has no placeholder.
        /// </summary>
        public void LoadObjectList()
        {
            List.AddRange(GetNameList("TYPE", "", Connection));
            List.AddRange(GetNameList("TABLE", "'U'", Connection));
            List.AddRange(GetNameList("FUNC", "'FN', 'IF', 'TF'", Connection));
            List.AddRange(GetNameList("PROC", "'P'", Connection));
            List.AddRange(GetNameList("VIEW", "'V'", Connection));
            List.AddRange(GetNameList("TRIGGER", "'TR'", Connection));
            List.AddRange(GetNameList("DATA", "'U'", Connection));
        }
        /// <summary>
        /// filter is pasted into the IN list unquoted, so it must already be a quoted list of
        /// sys.objects type codes such as "'FN', 'IF'". A query error is passed on, so Prepare reports
        /// it rather than the backup leaving the category out.
        /// </summary>
        private DbObject[] GetNameList(string type, string filter, SqlConnection conn)
        {
            var sql = "";
            // TYPE ignores the filter. DATA leaves out a fixed set of table names. Both
            // sys.objects queries sort v_dmqs first and the remaining names alphabetically.
            // Example: the filter "'P'" yields "WHERE type IN ('P')".
            switch (type)
            {
                case "TYPE":
                    sql = "SELECT name FROM sys.types WHERE is_user_defined = 1 ORDER BY name";
                    break;
                case "DATA":
                    sql = "SELECT name FROM sys.objects WHERE type IN ({0}) AND name NOT IN ('tblDDLEventLog', 'commandhistory', 'history', 'PostErrlog', 'TT133TmCt00Tmp', 'TT133TmCt00Tmp0', 'TT133TmpSoDu', 'TT133TmpSoDu0', 'TT200TmCt00Tmp', 'TT200TmCt00Tmp0', 'TT200TmpSoDu', 'TT200TmpSoDu0') ORDER BY CASE WHEN name IN ('v_dmqs') THEN 0 ELSE 1 END, name";
                    sql = string.Format(sql, filter);
                    break;
                default:
                    sql = "SELECT name FROM sys.objects WHERE type IN ({0}) ORDER BY CASE WHEN name IN ('v_dmqs') THEN 0 ELSE 1 END, name";
                    sql = string.Format(sql, filter);
                    break;
            }
            var ds = DatabaseHelper.ReadData(sql, conn);
            // Each row becomes a DbObject tagged with the category string, which the caller later
            // switches on.
            return ds.Tables[0].Rows.Cast<DataRow>().Select(x => new DbObject  (type, x["name"].ToString())).ToArray();
        }

        private DataTable _typedefined;
        private DataTable TypeDefined
        {
            get
            {
                if (_typedefined != null) return _typedefined;
                // Self-joins sys.types so that each user type row carries the name of its base
                // system type, together with that type's length, precision, scale and nullability.
                var ds = DatabaseHelper.ReadData("SELECT a.name typename, b.name sysname, a.max_length, a.precision, a.scale, a.is_nullable FROM sys.types a JOIN sys.types b ON a.system_type_id = b.user_type_id WHERE a.is_user_defined = 1 ORDER BY a.name", Connection);
                _typedefined = ds.Tables[0];
                return _typedefined;
            }
        }
        /// <summary>
        /// Builds a CREATE TYPE statement from the cached row for typename. An unknown name returns
        /// an empty string.
        /// </summary>
        public string GenTypeDefinedScript(string typename)
        {
            var def = TypeDefined.Rows.Cast<DataRow>().FirstOrDefault(x => x["typename"].ToString() == typename);
            if (def == null) return "";
            var sysname = def["sysname"].ToString();
            // These casts match the catalog column types (smallint for max_length, tinyint for
            // precision and scale); a boxed value of any other type would throw.
            var len = (short)def["max_length"];
            var prec = (byte)def["precision"];
            var scale = (byte)def["scale"];
            var isnull = "";
            if (!(bool)def["is_nullable"]) isnull = " NOT NULL";
              
              
            var sql = "CREATE TYPE " + typename + " FROM " + sysname;
            switch (sysname)
            {
                case "char":
                case "varchar":
                case "binary":
                case "varbinary":
                    // A max_length of -1 marks a MAX type. Example: varchar with max_length 50
                    // gives "FROM varchar (50)".
                    if (len == -1)
                        sql += " (MAX)";
                    else
                        sql += string.Format(" ({0})", len);
                    break;
                case "nchar":
                case "nvarchar":
                    // For nchar and nvarchar, sys.types stores the length in bytes at two per
                    // character, so max_length 40 becomes "(20)".
                    if (len == -1)
                        sql += " (MAX)";
                    else
                        sql += string.Format(" ({0})", len / 2);
                    break;
                case "numeric":
                case "decimal":
                    // Example: precision 18 and scale 2 give " (18,2)".
                    sql += string.Format(" ({0},{1})", prec, scale);
                    break;
                // These types, and any type not listed, get no size suffix.
                case "smalldatetime":
                case "int":
                    break;
            }
            return sql + isnull;
        }

        /// <summary>
        /// Builds one column definition from a row of the GenTableStructScript query. Brackets are
        /// trimmed from the name and then added back, so the name is never double-bracketed.
        /// </summary>
        private string GenColumnDataType(DataRow r)
        {
            string name = r["name"].ToString().Trim().Trim('[');
            name = name.Trim(']');
            string udt = r["udt"].ToString();
            string sysname = r["datatype"].ToString();
            string len = r["max_length"].ToString().Trim();
            object prec = r["precision"];
            object scale = r["scale"];
            // INFORMATION_SCHEMA reports nullability as 'YES' or 'NO'; anything other than 'YES'
            // becomes NOT NULL.
            string isnull = r["nullable"].ToString();
            if (isnull != "YES")
                isnull = " NOT NULL";
            else isnull = "";

            // A column declared with a user type is scripted with that type's name rather than its
            // base type. This depends on the TYPE items having been restored first.
            if (!string.IsNullOrEmpty(udt)) sysname = udt;

            int length = -1;
            // On failure TryParse sets length to 0, not -1; this happens when
            // CHARACTER_MAXIMUM_LENGTH is null for non-character columns. The value is already
            // counted in characters, so nvarchar is not halved here as it is in
            // GenTypeDefinedScript.
            int.TryParse(len, out length);

            string sql = "[" + name + "] " + sysname;

            switch (sysname)
            {
                case "char":
                case "varchar":
                case "nchar":
                case "nvarchar":
                case "binary":
                case "varbinary":
                    if (length == -1)
                        sql += " (MAX)";
                    else
                        sql += string.Format(" ({0})", length);
                    break;
                case "numeric":
                case "decimal":
                    sql += string.Format(" ({0},{1})", prec, scale);
                    break;
                case "image":
                case "int":
                case "smalldatetime":
                    break;
            }
            sql += isnull;

            // The seed and increment come from a LEFT JOIN and are null for ordinary columns, so
            // they are read only when is_identity is set. Example: " IDENTITY(1, 1)".
            if ((bool)r["is_identity"])
                sql += string.Format(" IDENTITY({0}, {1})", r["seed_value"], r["increment_value"]);

            return sql;
        }
        private DataTable _defaultdefined;
        private DataTable DefaultDefined
        {
            get
            {
                if (_defaultdefined != null) return _defaultdefined;
                // Loads every default constraint in the database with its table and column names.
                // GenColumnDefaultScript filters it by table.
                var ds = DatabaseHelper.ReadData("SELECT b.name tablename, c.name colname, a.name defname, a.definition FROM sys.default_constraints a JOIN sys.objects b ON a.parent_object_id = b.object_id JOIN sys.columns c ON a.parent_object_id = c.object_id AND a.parent_column_id = c.column_id ORDER BY b.name", Connection);
                _defaultdefined = ds.Tables[0];
                return _defaultdefined;
            }
        }
        /// <summary>
        /// Not cached: runs one query per table. Single quotes in the name are doubled before it is
        /// embedded, and columns come out in ORDINAL_POSITION order. Example result: "CREATE TABLE
        /// [t]([id] int NOT NULL IDENTITY(1, 1),[name] nvarchar (50))".
        /// </summary>
        public string GenTableStructScript(string tablename)
        {
            var ds = DatabaseHelper.ReadData(
                @"SELECT b.name as tablename, a.COLUMN_NAME name, a.DOMAIN_NAME udt, a.DATA_TYPE datatype, 
                a.CHARACTER_MAXIMUM_LENGTH max_length, 
                a.NUMERIC_PRECISION precision, a.NUMERIC_SCALE scale, a.IS_NULLABLE nullable, 
                d.seed_value, d.increment_value, c.is_identity 
			FROM INFORMATION_SCHEMA.COLUMNS a JOIN sys.objects b ON a.TABLE_NAME = b.name
				JOIN sys.columns c ON a.TABLE_NAME = b.name AND b.object_id = c.object_id AND a.COLUMN_NAME = c.name
				LEFT JOIN sys.identity_columns d ON b.object_id = d.object_id AND c.column_id = d.column_id
			WHERE a.TABLE_NAME = '" + (tablename ?? "").Replace("'", "''") + "' ORDER BY a.ORDINAL_POSITION", Connection);
            var rows = ds.Tables[0].Rows.Cast<DataRow>();
            string colnames = string.Join(",", rows.Select(x => GenColumnDataType(x)).ToArray());
            colnames = "CREATE TABLE [" + tablename + "](" + colnames + ")";
            return colnames;
        }
        public string GenColumnDefaultScript(string tablename)
        {
            var defs = DefaultDefined.Rows.Cast<DataRow>().Where(x => x["tablename"].ToString() == tablename).ToArray();
            // A table with no defaults yields an empty string, which the caller still passes on
            // with the other scripts.
            if (defs == null || defs.Length == 0) return "";
            // Each definition is used as stored in the catalog, including its own parentheses (for
            // example "((0))"). Statements are joined with newlines.
            return string.Join("\n", defs.Select(x => string.Format("ALTER TABLE [{0}] ADD  CONSTRAINT [{1}]  DEFAULT {2} FOR [{3}]", tablename, x["defname"], x["definition"], x["colname"])).ToArray());
        }
        private DataTable _indexdefined;
        private DataTable IndexDefined
        {
            get
            {
                if (_indexdefined != null) return _indexdefined;
                // Returns one row per index column of user tables, sorted by table, index and
                // column position, so grouping keeps the key order. Heaps have no index_columns
                // rows, so the join leaves them out.
                var ds = DatabaseHelper.ReadData(
                    @"SELECT b.name tablename, a.name indexname, d.name colname, c.index_column_id, a.type, a.is_primary_key, a.is_unique, c.is_descending_key [desc], c.is_included_column incl
                                        FROM sys.indexes a JOIN sys.objects b ON a.object_id = b.object_id
		                                            JOIN sys.index_columns c ON a.object_id = c.object_id AND a.index_id = c.index_id 
		                                            JOIN sys.columns d ON a.object_id = d.object_id AND d.column_id = c.column_id
                                        WHERE b.type = 'U'
                                        ORDER BY b.name, a.name, c.index_column_id", Connection);
                _indexdefined = ds.Tables[0];
                return _indexdefined;
            }
        }

        /// <summary>
        /// One statement per index. The primary key becomes an ALTER TABLE constraint; other
        /// indexes become CREATE [UNIQUE] INDEX with their included columns. Type 1 marks a
        /// clustered index.
        /// </summary>
        public string GenTableIndexScript(string tablename)
        {
            var datas = IndexDefined.Rows.Cast<DataRow>().Where(x => x["tablename"].ToString() == tablename).ToArray();
            if (datas == null || datas.Length == 0) return "";

            // Distinct keeps first-seen order, so indexes are scripted alphabetically as sorted by
            // the query.
            var indexnames = datas.Select(x => x["indexname"].ToString()).Distinct().ToArray();
            string script = "";
            foreach (var indexname in indexnames)
            {
                var cols = datas.Where(x => x["indexname"].ToString() == indexname).ToArray();
                // Only key columns are kept here. The descending flag is accepted as "1" or "True"
                // because a bit column can come back as a bool. Example: "OrderDate DESC,Id".
                var fields = string.Join(",", cols.Where(x => !(bool)x["incl"]).Select(x => (x["desc"].ToString() == "1" || x["desc"].ToString() == bool.TrueString) ? x["colname"].ToString() + " DESC" : x["colname"].ToString()).ToArray());
                // Included columns are kept at the leaf level only, not as keys.
                var include = string.Join(",", cols.Where(x => (bool)x["incl"]).Select(x => x["colname"].ToString()).ToArray());
                if (include != "") include = " INCLUDE (" + include + ")";
                // Uniqueness and type are the same on every row of an index, so the first row is
                // read.
                string unique = (bool)cols[0]["is_unique"] ? "UNIQUE" : "";
                string type = "";
                // Any other index type adds no keyword, so the server's default for the statement
                // applies.
                if (cols[0]["type"].ToString() == "1") type = " CLUSTERED "; 
                if (cols[0]["is_primary_key"].ToString() == "1" || cols[0]["is_primary_key"].ToString() == bool.TrueString)
                {
                    // The primary key statement uses the key columns and clustering only; unique
                    // and include are not used.
                    fields = string.Format("ALTER TABLE [{0}] ADD CONSTRAINT [{1}] PRIMARY KEY {2} ({3});", tablename, indexname, type, fields);
                }
                else
                {
                    // Example: "CREATE UNIQUE CLUSTERED  INDEX [ix] ON [t] (a,b DESC) INCLUDE
                    // (c);".
                    fields = string.Format("CREATE {4}{2} INDEX [{1}] ON [{0}] ({3}){5};", tablename, indexname, type, fields, unique, include);
                }
                // Every statement is prefixed with a newline, so a non-empty result starts with
                // "\n".
                script += "\n" + fields;
            }
            return script;
        }
        
        public string[] GenDefinedScript(string name)
        {
            // Hands the shared, opened connection to DatabaseHelper and returns its scripts
            // unchanged; the caller executes them as one array.
            return DatabaseHelper.GenDefinedScript(name, Connection);
        }
        
        #region Backup Data
        public IEnumerable GetDataReader(string name)
        {
            // The reader gets the connection string rather than the shared connection. The caller
            // enumerates it as DataTable chunks of the table's rows.
            return new DatabaseBackupReader(name, Info.ConnectString);
        }
        public IEnumerable GetContentReader(string name)
        {
            return new ContentBackupReader(name, Info.ConnectString);
        }
        /// <summary>
        /// Fetches one stored blob by hash. Only the tables dmbc and dmfile are recognised,
        /// compared in lower case; any other name returns null. Single quotes in the hash are
        /// doubled. TOP 1 takes the first match, and both a missing row and a NULL value return
        /// null.
        /// </summary>
        public byte[] ReadContent(string name, string hashcode)
        {
            var sql = "";
            switch (name.ToLower())
            {
                case "dmbc":
                    sql = "SELECT TOP 1 rpt_data FROM dmbc WHERE hash_code = '" + (hashcode ?? "").Replace("'", "''") + "'";
                    break;
                case "dmfile":
                    sql = "SELECT TOP 1 file_contain FROM dmfile WHERE hash_code = '" + (hashcode ?? "").Replace("'", "''") + "'";
                    break;
                default:
                    return null;
            }
            var ds = DatabaseHelper.ReadData(sql, Connection);
            if (ds.Tables[0].Rows.Count == 0) return null;
            var obj = ds.Tables[0].Rows[0][0];
            if (obj == null || obj == DBNull.Value) return null;
            return (byte[])obj;
        }
        #endregion

        #region IEnumerable Members
        public int Count
        {
            // The number of loaded objects; Program posts it as the progress total.
            get { return List.Count; }
        }
        public IEnumerator GetEnumerator()
        {
            // Returns the device itself and does not reset index, so only one enumeration can run
            // at a time. A second foreach continues from the current position unless Reset is
            // called first.
            return this;
        }

        #endregion

        #region IEnumerator Members

        public object Current
        {
            get { return List[index]; }
        }

        /// <summary>
        /// Stops at the end without moving past it, so once the end is reached repeated calls keep
        /// returning false until Reset. The end closes the connection, which the Connection property
        /// reopens if the device is used again.
        /// </summary>
        public bool MoveNext()
        {
            int i = index + 1;
            // The connection is closed the first time the end is reached, and also on the first
            // call when the list is empty.
            if (i >= List.Count && _conn != null) _conn.Close();
            if (i < 0 || i >= List.Count) return false;
            index = i;
            return true;
        }

        public void Reset()
        {
            // Only moves the position back; the connection stays closed until the next query
            // reopens it.
            index = -1;
        }

        #endregion
        #endregion
    }
}
