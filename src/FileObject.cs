namespace DataRecover
{
    /// <summary>
    /// One record of a backup file: the object it belongs to and its kind (1 script, 2 table,
    /// 3 content), which decides what FileBackupDevice reads next.
    /// </summary>
    class FileObject
    {
        public DbObject Obj { get; set; }
        public byte StreamType { get; set; }
    }
}
