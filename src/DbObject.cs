namespace DataRecover
{
    /// <summary>
    /// One object of a copy: its kind (TYPE, TABLE, FUNC, PROC, VIEW, TRIGGER, DATA, Setting) and
    /// its name in the database.
    /// </summary>
    class DbObject
    {
        public string Type { get; set; }
        public string Name { get; set; }

        public DbObject(string type, string name)
        {
            Type = type;
            Name = name;
        }
    }
}
