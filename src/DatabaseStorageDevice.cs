using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;

namespace DataRecover
{
    /// <summary>
    /// Thực thi phục vụ ghi dữ liệu ra cơ sở dữ liệu SQL Server
    /// </summary>
    internal class DatabaseStorageDevice : IStorageDevice
    {
        #region variables

        /// <summary>
        /// Opened lazily by the Connection property and then shared by every call on this device.
        /// </summary>
        SqlConnection _conn;

        public DatabaseInfo Info { get; set; }

        #endregion

        #region constructor

        public DatabaseStorageDevice(DatabaseInfo info)
        {
            Info = info;
        }

        #endregion

        #region properties

        /// <summary>
        /// Creates the connection on first use and reopens it whenever it is not open, so callers
        /// always get an open connection. An open failure throws from this getter.
        /// </summary>
        SqlConnection Connection
        {
            get
            {
                if (_conn == null)
                {
                    _conn = Info.GetConnection();
                }

                if (_conn.State != ConnectionState.Open) _conn.Open();

                return _conn;
            }
        }

        #endregion

        #region IStorageDevice Members

        /// <summary>
        /// Chuẩn bị thiết bị lưu trữ
        /// </summary>
        /// <returns></returns>
        public string Prepare()
        {
            // When a new database is requested but one already answers, nothing is created and the
            // message is returned instead of "OK".
            if (Info.IsCreateNewDatabase)
            {
                if (CheckDb())
                {
                    return "Database đã tồn tại.";
                }

                CreateDb();
            }

            // Any failure inside CreateDb is swallowed, so this check alone decides between "OK"
            // and the not-initialized message.
            if (CheckDb())
            {
                return "OK";
            }


            return "Database chưa được khởi tạo.";
        }

        /// <summary>
        /// Doubles any "]" so the name stays inside one bracketed identifier, e.g. a]b becomes
        /// [a]]b]. A null name gives "[]".
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Doubles single quotes but adds no surrounding quotes, so the caller must wrap the result
        /// in '...'.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        private void CreateDb()
        {
            // Both files go in DbPath and are named after the database, e.g. Sales gives Sales.mdf
            // and Sales_log.ldf.
            string _mdfFile = Path.Combine(Info.DbPath, Info.Database + ".mdf");
            string _ldfFile = Path.Combine(Info.DbPath, Info.Database + "_log.ldf");

            string _createCmd = @"
                            CREATE DATABASE " + QuoteName(Info.Database) + @"  
                            ON   
                            ( NAME = " + QuoteName(Info.Database + "_dat") + @",  
                                FILENAME = '" + QuoteLiteral(_mdfFile) + @"',  
                                SIZE = 10,  
                                FILEGROWTH = 10 )  
                            LOG ON  
                            ( NAME = " + QuoteName(Info.Database + "_log") + @",  
                                FILENAME = '" + QuoteLiteral(_ldfFile) + @"',  
                                SIZE = 5MB,    
                                FILEGROWTH = 10MB ) ;  ";

            SqlConnection _conNoneDb = null;

            // Runs on a connection with no database selected, since the target does not exist yet.
            // Any error returns silently and leaves Prepare to report it.
            try
            {
                _conNoneDb = Info.GetConnectionWithoutDatabase();
                DatabaseHelper.Execute("USE master", _conNoneDb);
                DatabaseHelper.Execute(_createCmd, _conNoneDb);

            }
            catch (Exception)
            {
                if (_conNoneDb != null) _conNoneDb.Close();
                return;
            }

            // Delay cho cơ sở dữ liệu khởi tạo thành công
            for (int i = 0; i < 10; i++)
            {
                // Up to 10 tries with a 2 s wait before each, so about 20 s at most. The loop
                // stops at the first success. If every try fails, it ends without error.
                try
                {
                    Thread.Sleep(2000);
                    // Thử truy cập
                    DatabaseHelper.Execute("USE " + QuoteName(Info.Database), _conNoneDb);
                    DatabaseHelper.Execute("SELECT db_name() ", Connection);
                }
                catch (Exception)
                {
                    continue;
                }

                break;
            }
            _conNoneDb.Close();
        }

        private bool CheckDb()
        {
            string _sql = "SELECT db_name()";

            try
            {
                // Any exception, including one from opening the connection, counts as "database
                // not reachable".
                DatabaseHelper.Execute(_sql, Connection);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Thực thi dòng lệnh truy vấn
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="lines"></param>
        public void Execute(DbObject obj, params string[] lines)
        {
            // Nếu không có truy vấn
            if (lines == null || lines.Length == 0) return;

            // Thực thi các dòng lệnh
            foreach (string c in lines) DatabaseHelper.Execute(c, Connection);

        }

        /// <summary>
        /// Tải dữ liệu từ về
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="table"></param>
        public void Upload(DbObject obj, DataTable table)
        {
            string _format = "[{0}]";
            // Strips any surrounding brackets and re-adds exactly one pair, so "dmfile" and
            // "[dmfile]" both give [dmfile].
            string _destTable = table.TableName.Trim('[');
            string _tableName = string.Format(_format, _destTable.Trim(']'));

            // Identity values are kept as in the source, so rows keep the keys other tables refer to.
            using (SqlBulkCopy _bulk = new SqlBulkCopy(Connection, SqlBulkCopyOptions.KeepIdentity, null))
            {
                // Matches the raw table name, lower-cased. Only these two tables map columns by
                // name. All others use SqlBulkCopy's default ordinal mapping, so their column
                // order must match the target.
                switch (table.TableName.ToLower())
                {
                    case "dmfile":
                    case "dmbc":
                        // Cần định nghĩa lại mapping cea column
                        foreach (DataColumn column in  table.Columns)
                        {
                            _bulk.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                        }
                        break;
                }
                
                _bulk.DestinationTableName = _tableName;
                _bulk.WriteToServer(table);
            }
        }

        /// <summary>
        /// Thực hiện nghi dữ liệu tải từ dữ liệu
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="hashcode"></param>
        /// <param name="value"></param>
        public void Update(DbObject obj, string hashcode, byte[] value)
        {
            // Nếu không có giá trị
            if (value == null) return;

            SqlCommand _cmd = null;

            // Only dmfile and dmbc are handled. Rows are located by hash_code, and the bytes are
            // sent as an image parameter.
            switch (obj.Name.ToLower())
            {
                case "dmfile":
                    _cmd = new SqlCommand("UPDATE dmfile SET file_contain = @Value WHERE hash_code = @Hash", Connection);
                    _cmd.Parameters.Add("@Hash", SqlDbType.VarChar).Value = hashcode;
                    _cmd.Parameters.Add("@Value", SqlDbType.Image).Value = value;
                    break;
                case "dmbc":
                    _cmd = new SqlCommand("UPDATE dmbc SET rpt_data = @Value WHERE hash_code = @Hash", Connection);
                    _cmd.Parameters.Add("@Hash", SqlDbType.VarChar).Value = hashcode;
                    _cmd.Parameters.Add("@Value", SqlDbType.Image).Value = value;

                    break;
            }

            _cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Đóng thiết bị lưu trữ
        /// </summary>
        /// <returns></returns>
        public void Close()
        {
            // Releases the shared connection; the Connection property reopens it if the device is
            // used again.
            if (_conn != null) _conn.Close();
        }

        #endregion
    }
}
