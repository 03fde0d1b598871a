using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace DataRecover
{
    static class DatabaseHelper
    {
        #region Method

        /// <summary>
        /// The query's result sets, the first in Tables[0].
        /// </summary>
        public static DataSet ReadData(string sql, SqlConnection conn)
        {
            return ReadData(new SqlCommand(sql, conn));
        }

        /// <summary>
        /// For a query that takes parameters.
        /// </summary>
        public static DataSet ReadData(SqlCommand cmd)
        {
            var ds = new DataSet();
            using (var adapter = new SqlDataAdapter(cmd))
            {
                adapter.Fill(ds);
            }
            return ds;
        }

        /// <summary>
        /// Runs one batch with no time-out, as CREATE DATABASE and long scripts take time; a
        /// failure throws. A blank batch, such as the default script of a table without defaults,
        /// runs nothing.
        /// </summary>
        public static void Execute(string sql, SqlConnection conn)
        {
            if (string.IsNullOrWhiteSpace(sql)) return;

            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The CREATE statement of the named function, procedure, view or trigger, from
        /// sys.sql_modules; each element is one batch.
        /// </summary>
        public static string[] GenDefinedScript(string name, SqlConnection conn)
        {
            var cmd = new SqlCommand("SELECT m.definition FROM sys.sql_modules m JOIN sys.objects o ON m.object_id = o.object_id WHERE o.name = @name", conn);
            cmd.Parameters.AddWithValue("@name", name);
            return ReadData(cmd).Tables[0].Rows.Cast<DataRow>().Select(x => x["definition"].ToString()).ToArray();
        }

        #endregion
    }
}
