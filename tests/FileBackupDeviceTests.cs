/*
 * Writes a small backup file by hand in the layout that FileBackupDevice reads, then reads it back
 * the way a copy does. For each record, the Read method matching its kind is called before moving
 * on. It also checks that Prepare refuses a missing file and a header whose first byte is not 1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using Xunit;

namespace DataRecover.Tests
{
    public class FileBackupDeviceTests
    {
        /// <summary>
        /// A length-prefixed block, the form that ReadUpdate and ReadString read: "abc" in ASCII is
        /// written as the Int32 3 followed by three bytes.
        /// </summary>
        private static void WriteBytes(BinaryWriter w, byte[] bytes)
        {
            w.Write(bytes.Length);
            w.Write(bytes);
        }

        /// <summary>
        /// A record head: the kind byte, then type and name as UTF-16 blocks, which is exactly what
        /// enumeration reads before it yields a FileObject.
        /// </summary>
        private static void WriteHead(BinaryWriter w, byte kind, string type, string name)
        {
            w.Write(kind);
            WriteBytes(w, Encoding.Unicode.GetBytes(type));
            WriteBytes(w, Encoding.Unicode.GetBytes(name));
        }

        /// <summary>
        /// A backup file in FileStorageDevice's format: one script, one table and one content record.
        /// </summary>
        private static string WriteBackup()
        {
            var path = Path.GetTempFileName();
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // The header is 255 bytes. Byte 0 is the required 1, and bytes 1 to 4 hold the
                // record count 3 in BitConverter's byte order, which Prepare reads back with
                // ToInt32.
                var header = new byte[255];
                header[0] = 1;
                BitConverter.GetBytes(3).CopyTo(header, 1);
                w.Write(header);

                WriteHead(w, 1, "PROC", "p_test");
                WriteBytes(w, Encoding.Unicode.GetBytes("CREATE PROCEDURE p_test AS SELECT 1"));
                WriteBytes(w, Encoding.Unicode.GetBytes("SELECT 2"));
                // -1 ends the script record, so ReadExecute returns the two lines written before
                // it.
                w.Write(-1);

                var table = new DataTable("dmfile");
                table.Columns.Add("hash_code", typeof(string));
                table.Columns.Add("n", typeof(int));
                table.Rows.Add("abc", 1);
                table.Rows.Add("def", 2);
                var ms = new MemoryStream();
                // WriteSchema stores the table name and column types in the XML, so ReadUpload
                // gets back "dmfile" and an int column, where Rows[1]["n"] equals the int 2.
                table.WriteXml(ms, XmlWriteMode.WriteSchema);
                WriteHead(w, 2, "DATA", "dmfile");
                WriteBytes(w, ms.ToArray());

                // A content record: the ASCII hash, then the raw value bytes, read with ReadHash
                // and then ReadUpdate in that order.
                WriteHead(w, 3, "DATA", "dmfile");
                WriteBytes(w, Encoding.ASCII.GetBytes("abc"));
                WriteBytes(w, new byte[] { 7, 8, 9 });
            }
            return path;
        }

        [Fact]
        public void Records_ReadBackAsProgramReadsThem()
        {
            var path = WriteBackup();
            var device = new FileBackupDevice(new DatabaseInfo { Type = "FILE", FileName = path });
            Assert.Equal("OK", device.Prepare());
            Assert.Equal(3, device.Count);

            var kinds = new List<byte>();
            // Each record's body is read inside the loop; leaving one unread would make the next
            // head be read from the body's bytes.
            foreach (FileObject item in device)
            {
                kinds.Add(item.StreamType);
                Assert.Equal(item.StreamType == 1 ? "PROC" : "DATA", item.Obj.Type);
                switch (item.StreamType)
                {
                    case 1:
                        Assert.Equal("p_test", item.Obj.Name);
                        Assert.Equal(new[] { "CREATE PROCEDURE p_test AS SELECT 1", "SELECT 2" }, device.ReadExecute());
                        break;
                    case 2:
                        Assert.Equal("dmfile", item.Obj.Name);
                        var table = device.ReadUpload();
                        Assert.Equal("dmfile", table.TableName);
                        Assert.Equal(2, table.Rows.Count);
                        Assert.Equal("def", table.Rows[1]["hash_code"]);
                        Assert.Equal(2, table.Rows[1]["n"]);
                        break;
                    case 3:
                        Assert.Equal("abc", device.ReadHash());
                        Assert.Equal(new byte[] { 7, 8, 9 }, device.ReadUpdate());
                        break;
                }
            }
            // The kinds arrive in the order they were written in the file.
            Assert.Equal(new byte[] { 1, 2, 3 }, kinds);

            // A missing file, and a file whose first byte isn't 1, are refused.
            File.Delete(path);
            // Prepare opens the path again; with the file deleted, File.OpenRead throws and the
            // catch returns this message.
            Assert.Equal("Không mở được tệp dữ liệu sao lưu.", device.Prepare());
            File.WriteAllBytes(path, new byte[255]);
            // A 255-byte file of zeros has a full header, but byte 0 is 0, so the format check
            // fails.
            Assert.Equal("Tệp dữ liệu sao lưu không đúng định dạng.", device.Prepare());
            File.Delete(path);
        }
    }
}
