using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace DataRecover
{
    /// <summary>
    /// One row for each row of dmfile or dmbc, its hash_code in column 0, read over its own
    /// connection, which is closed when the enumeration ends. The content itself is read by hash
    /// through DatabaseBackupDevice.ReadContent.
    /// </summary>
    class ContentBackupReader : IEnumerable<DataRow>
    {
        #region Field
        private readonly string name;
        private readonly string connectString;
        #endregion

        public ContentBackupReader(string name, string connectString)
        {
            this.name = name;
            this.connectString = connectString;
        }

        #region IEnumerable Members

        public IEnumerator<DataRow> GetEnumerator()
        {
            using (var conn = new SqlConnection(connectString))
            {
                conn.Open();
                var table = DatabaseHelper.ReadData("SELECT hash_code FROM " + new SqlCommandBuilder().QuoteIdentifier(name), conn).Tables[0];
                foreach (DataRow r in table.Rows)
                {
                    yield return r;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
