/*
 * Nothing is opened until enumeration starts, and each batch is built only when the caller asks
 * for the next one. GetEnumerator opens the connection and asks ColumnList which columns to
 * select. It then runs a single query and keeps one data reader open for the whole table. Each
 * batch comes from NewTable, which takes the reader's column names and types, so every batch has
 * the same schema. The connection closes when the enumerator completes or is disposed, as foreach
 * does.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace DataRecover
{
    /// <summary>
    /// Reads a table's rows in batches, each a DataTable named after the table, over its own
    /// connection, which is closed when the enumeration ends. For dmfile and dmbc the stored
    /// content is left out: it follows one row at a time through ContentBackupReader.
    /// </summary>
    class DatabaseBackupReader : IEnumerable<DataTable>
    {
        #region Field
        /// <summary>
        /// Rows per yielded table; the last batch holds the remainder, so 2500 rows come out as
        /// 1000, 1000 and 500.
        /// </summary>
        private const int BatchSize = 1000;
        private readonly string name;
        private readonly string connectString;
        #endregion

        public DatabaseBackupReader(string name, string connectString)
        {
            this.name = name;
            this.connectString = connectString;
        }

        #region Method

        /// <summary>
        /// For dmfile and dmbc in any letter case, it reads the column names from sys.columns in
        /// column order, leaves out file_contain and rpt_data, and quotes and joins them, as in
        /// "[id],[hash_code]". Any other table selects every column with "*".
        /// </summary>
        private string ColumnList(SqlConnection conn)
        {
            switch (name.ToLower())
            {
                case "dmfile":
                case "dmbc":
                    var cmd = new SqlCommand("SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@table) AND name NOT IN ('file_contain', 'rpt_data') ORDER BY column_id", conn);
                    cmd.Parameters.AddWithValue("@table", name);
                    var rows = DatabaseHelper.ReadData(cmd).Tables[0].Rows.Cast<DataRow>();
                    return string.Join(",", rows.Select(x => new SqlCommandBuilder().QuoteIdentifier(x["name"].ToString())).ToArray());
                default:
                    return "*";
            }
        }

        /// <summary>
        /// A fresh empty table for each batch, because the one already yielded now belongs to the
        /// caller. Its columns take the reader's CLR types, so the values from GetValues fit them.
        /// </summary>
        private DataTable NewTable(SqlDataReader reader)
        {
            var table = new DataTable(name);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
            }
            return table;
        }

        #endregion

        #region IEnumerable Members

        public IEnumerator<DataTable> GetEnumerator()
        {
            using (var conn = new SqlConnection(connectString))
            {
                conn.Open();
                var cmd = new SqlCommand("SELECT " + ColumnList(conn) + " FROM " + new SqlCommandBuilder().QuoteIdentifier(name), conn);
                // 0 removes the time limit, since reading a large table can run long.
                cmd.CommandTimeout = 0;
                using (var reader = cmd.ExecuteReader())
                {
                    var table = NewTable(reader);
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        table.Rows.Add(values);
                        if (table.Rows.Count == BatchSize)
                        {
                            // The reader stays open while the caller works on this batch; reading
                            // resumes when the next batch is requested.
                            yield return table;
                            table = NewTable(reader);
                        }
                    }
                    // Yields the partial last batch; a table with no rows yields nothing at all.
                    if (table.Rows.Count > 0) yield return table;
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
