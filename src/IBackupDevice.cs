using System.Collections;

namespace DataRecover
{
    /// <summary>
    /// The source of a copy. Enumerating it yields the objects to copy: DbObject from a database,
    /// FileObject from a backup file.
    /// </summary>
    interface IBackupDevice : IEnumerable
    {
        DatabaseInfo Info { get; set; }

        /// <summary>
        /// "OK", or a message for the user.
        /// </summary>
        string Prepare();

        int Count { get; }
    }
}
