using System.Data;

namespace DataRecover
{
    /// <summary>
    /// The target of a copy: a database or a backup file.
    /// </summary>
    interface IStorageDevice
    {
        DatabaseInfo Info { get; set; }

        /// <summary>
        /// "OK", or a message for the user.
        /// </summary>
        string Prepare();

        void Execute(DbObject obj, params string[] lines);

        void Upload(DbObject obj, DataTable table);

        void Update(DbObject obj, string hashcode, byte[] value);

        void Close();
    }
}
