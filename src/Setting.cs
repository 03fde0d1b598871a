using System;
using System.IO;
using System.Xml.Serialization;

namespace DataRecover
{
    /// <summary>
    /// The connection data of both sides, kept in setting.xml beside the program.
    /// </summary>
    public class Setting
    {
        private const string FileName = "setting.xml";

        /// <summary>
        /// The source of the copy.
        /// </summary>
        public DatabaseInfo Data1 { get; set; } = new DatabaseInfo();

        /// <summary>
        /// The target of the copy.
        /// </summary>
        public DatabaseInfo Data2 { get; set; } = new DatabaseInfo();

        #region Method

        /// <summary>
        /// Empty connection data when there is no settings file or it can't be read.
        /// </summary>
        public static Setting Load()
        {
            try
            {
                using (var stream = File.OpenRead(Path.Combine(App.AppPath, FileName)))
                {
                    return (Setting)new XmlSerializer(typeof(Setting)).Deserialize(stream);
                }
            }
            catch (Exception)
            {
                return new Setting();
            }
        }

        public static void Save(Setting setting)
        {
            using (var stream = File.Create(Path.Combine(App.AppPath, FileName)))
            {
                new XmlSerializer(typeof(Setting)).Serialize(stream, setting);
            }
        }

        #endregion
    }
}
