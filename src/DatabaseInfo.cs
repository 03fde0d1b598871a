using System.Data.SqlClient;

namespace DataRecover
{
    /// <summary>
    /// One side of a copy, as the connection dialog saves it in the settings file.
    /// </summary>
    public class DatabaseInfo
    {
        #region Properties

        /// <summary>
        /// "DB" or "FILE"; anything but "DB" means a backup file.
        /// </summary>
        public string Type { get; set; }

        public string Server { get; set; }

        public string Database { get; set; }

        public string User { get; set; }

        public string Password { get; set; }

        public bool IntegratedSecurity { get; set; }

        /// <summary>
        /// The folder for a new database's files.
        /// </summary>
        public string DbPath { get; set; }

        public bool IsCreateNewDatabase { get; set; }

        /// <summary>
        /// The backup file (.fbak).
        /// </summary>
        public string FileName { get; set; }

        private string _connectString;

        /// <summary>
        /// When blank, as the connection dialog leaves it on every save, it is built from Server,
        /// Database and the credentials: integrated security, or else User ID and Password.
        /// </summary>
        public string ConnectString
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_connectString)) return _connectString;

                var builder = new SqlConnectionStringBuilder();
                builder.DataSource = Server ?? "";
                builder.InitialCatalog = Database ?? "";
                builder.IntegratedSecurity = IntegratedSecurity;
                if (!IntegratedSecurity)
                {
                    builder.UserID = User ?? "";
                    builder.Password = Password ?? "";
                }
                return builder.ConnectionString;
            }
            set { _connectString = value; }
        }

        #endregion

        #region Method

        /// <summary>
        /// Not opened: the devices' Connection properties open it.
        /// </summary>
        public SqlConnection GetConnection()
        {
            return new SqlConnection(ConnectString);
        }

        /// <summary>
        /// An open connection to the same server with no database named, for creating the
        /// database.
        /// </summary>
        public SqlConnection GetConnectionWithoutDatabase()
        {
            var builder = new SqlConnectionStringBuilder(ConnectString);
            builder.Remove("Initial Catalog");
            var conn = new SqlConnection(builder.ConnectionString);
            conn.Open();
            return conn;
        }

        #endregion
    }
}
