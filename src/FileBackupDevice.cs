using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace DataRecover
{
    /// <summary>
    /// Reads a backup file written by FileStorageDevice. Enumerating yields one FileObject a
    /// record with only its kind, Type and Name read; the rest of the record must be read with the
    /// Read method of its kind before the next record.
    /// </summary>
    class FileBackupDevice : IBackupDevice
    {
        #region Field
        private BinaryReader reader;
        #endregion

        #region IBackupDevice

        public DatabaseInfo Info { get; set; }

        /// <summary>
        /// The number of records, from bytes 1 to 4 of the header.
        /// </summary>
        public int Count { get; private set; }

        #endregion

        public FileBackupDevice(DatabaseInfo info)
        {
            Info = info;
        }

        #region Method

        /// <summary>
        /// Opens the file and reads its 255-byte header, whose byte 0 must be 1.
        /// </summary>
        public string Prepare()
        {
            if (string.IsNullOrEmpty(Info.FileName))
                return "Chưa khai báo tệp dữ liệu sao lưu.";

            try
            {
                reader = new BinaryReader(File.OpenRead(Info.FileName));
                var header = reader.ReadBytes(255);
                if (header.Length < 255 || header[0] != 1)
                {
                    reader.Close();
                    return "Tệp dữ liệu sao lưu không đúng định dạng.";
                }
                Count = BitConverter.ToInt32(header, 1);
            }
            catch (Exception)
            {
                return "Không mở được tệp dữ liệu sao lưu.";
            }
            return "OK";
        }

        /// <summary>
        /// An Int32 byte length, then the bytes.
        /// </summary>
        private string ReadString(Encoding encoding)
        {
            return encoding.GetString(ReadUpdate());
        }

        /// <summary>
        /// A script record's lines, ended by a length of -1.
        /// </summary>
        public string[] ReadExecute()
        {
            var lines = new List<string>();
            for (int len = reader.ReadInt32(); len != -1; len = reader.ReadInt32())
            {
                lines.Add(Encoding.Unicode.GetString(reader.ReadBytes(len)));
            }
            return lines.ToArray();
        }

        /// <summary>
        /// A table record's rows; the table's name comes back from the schema written with them.
        /// </summary>
        public DataTable ReadUpload()
        {
            var table = new DataTable();
            using (var ms = new MemoryStream(ReadUpdate()))
            {
                table.ReadXml(ms);
            }
            return table;
        }

        /// <summary>
        /// A content record's hash, read before its value.
        /// </summary>
        public string ReadHash()
        {
            return ReadString(Encoding.ASCII);
        }

        public byte[] ReadUpdate()
        {
            return reader.ReadBytes(reader.ReadInt32());
        }

        #endregion

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            try
            {
                for (int i = 0; i < Count; i++)
                {
                    var streamType = reader.ReadByte();
                    var type = ReadString(Encoding.Unicode);
                    var name = ReadString(Encoding.Unicode);
                    yield return new FileObject { StreamType = streamType, Obj = new DbObject(type, name) };
                }
            }
            finally
            {
                reader.Close();
            }
        }

        #endregion
    }
}
