/*
 * Checks how DatabaseInfo builds its connection string, and that both database devices turn a
 * failed connection into a user message instead of an exception. The unreachable server is port 1
 * on the local machine with a one-second connect timeout, so the tests fail quickly without
 * needing a server.
 */
using System.Data.SqlClient;
using System.IO;
using Xunit;

namespace DataRecover.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void ConnectString_IsBuiltFromTheFieldsByTheAuthenticationRule()
        {
            // With integrated security on, User and Password are left out of the string, so the
            // builder reads them back as empty.
            var info = new DatabaseInfo { Server = "srv", Database = "db", User = "sa", Password = "pw", IntegratedSecurity = true };
            var built = new SqlConnectionStringBuilder(info.ConnectString);
            Assert.True(built.IntegratedSecurity);
            Assert.Equal("", built.UserID);
            Assert.Equal("", built.Password);
            Assert.Equal("srv", built.DataSource);
            Assert.Equal("db", built.InitialCatalog);

            info.IntegratedSecurity = false;
            built = new SqlConnectionStringBuilder(info.ConnectString);
            Assert.False(built.IntegratedSecurity);
            Assert.Equal("sa", built.UserID);
            Assert.Equal("pw", built.Password);

            // A given string is used as it is until the connection dialog blanks it on save.
            info.ConnectString = "Data Source=old;Initial Catalog=old";
            Assert.Equal("old", new SqlConnectionStringBuilder(info.ConnectString).DataSource);
            info.ConnectString = "";
            info.Server = "srv2";
            Assert.Equal("srv2", new SqlConnectionStringBuilder(info.ConnectString).DataSource);
        }

        /// <summary>
        /// The fixed ConnectString takes precedence over the Server and Database fields. createNew
        /// sends the storage device down its create-database path as well.
        /// </summary>
        private static DatabaseInfo Unreachable(bool createNew)
        {
            return new DatabaseInfo
            {
                Type = "DB",
                ConnectString = "Data Source=tcp:127.0.0.1,1;Initial Catalog=recover_test;User ID=u;Password=p;Connect Timeout=1",
                IsCreateNewDatabase = createNew,
                DbPath = Path.GetTempPath()
            };
        }

        [Fact]
        public void Prepare_WithTheServerUnreachable_ReturnsTheMessage()
        {
            Assert.Equal("Kiểm tra lại thông tin kết nối dữ liệu sao lưu.", new DatabaseBackupDevice(Unreachable(false)).Prepare());
            // The storage device gives the same message whether or not a new database was
            // requested.
            Assert.Equal("Database chưa được khởi tạo.", new DatabaseStorageDevice(Unreachable(false)).Prepare());
            Assert.Equal("Database chưa được khởi tạo.", new DatabaseStorageDevice(Unreachable(true)).Prepare());
        }
    }
}
