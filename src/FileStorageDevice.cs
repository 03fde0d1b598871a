using System;
using System.IO;
using System.Text;
using System.Data;

namespace DataRecover
{
	/// <summary>
	/// Writes a binary dump made of a 255-byte header followed by tagged records. Each record
	/// starts with a one-byte kind (1 for lines, 2 for a table, 3 for a hashed value), then the
	/// UTF-16 type and name, each with a length prefix.
	/// </summary>
	internal class FileStorageDevice : IStorageDevice
	{
		public DatabaseInfo Info { get; set; }
		
		private Stream baseStream;
		
		public FileStorageDevice(DatabaseInfo info) {
			this.Info = info;
		}
		
		public string Prepare() {
			// Errors come back as a message string instead of an exception, and only "OK" means
			// the stream is ready for the write methods.
			if (string.IsNullOrEmpty(Info.FileName))
				return "Chưa khai báo tệp lưu trữ";
			
			string path = Path.GetDirectoryName(Info.FileName);
			string f = Path.GetFileName(Info.FileName);
			
			// A bare file name with no directory is placed under App.AppPath.
			if (string.IsNullOrEmpty(path)) path = App.AppPath;
			
			try {
				if (!Directory.Exists(path)) {
					Directory.CreateDirectory(path);
				}
				
				// File.Create truncates any existing file at that path.
				baseStream = File.Create(Path.Combine(path, f));
			} catch (Exception ex) {
				return ex.Message;
			}
			
			byte[] buff;
			
			try {
				buff = new byte[255];
				// Byte 0 is set to 1, while bytes 1 to 4 stay zero until Close writes the record
				// count there.
				buff[0] = 1;
				baseStream.Write(buff, 0, buff.Length);
				
				count = 0;
			} catch (Exception ex) {
				return ex.Message;
			}
			
			return "OK";
		}
		
		/// <summary>
		/// Counts the records written since Prepare, one per Execute, Upload or Update call that
		/// gets past its null checks.
		/// </summary>
		private int count;
		
		public void Execute(DbObject obj, params string[] lines) {
			if (obj == null) return;
			// Objects of type "Setting" are skipped and not counted.
			if (obj.Type == "Setting") return;
			
			count++;
			byte[] buff = null;
			
			baseStream.WriteByte(1);
			
			buff = Encoding.Unicode.GetBytes(obj.Type);
			// The prefix is the byte length as a 4-byte int in machine byte order, so "ab" gets a
			// prefix of 4.
			baseStream.Write(BitConverter.GetBytes(buff.Length), 0, 4);
			baseStream.Write(buff, 0, buff.Length);
			
			buff = Encoding.Unicode.GetBytes(obj.Name);
			baseStream.Write(BitConverter.GetBytes(buff.Length), 0, 4);
			baseStream.Write(buff, 0, buff.Length);
			
			foreach (var line in lines) {
				// Null or empty lines are dropped, so a reader never sees a zero-length line.
				if (string.IsNullOrEmpty(line)) continue;
				buff = Encoding.Unicode.GetBytes(line);
				baseStream.Write(BitConverter.GetBytes(buff.Length), 0, 4);
				baseStream.Write(buff, 0, buff.Length);
			}
			
			// A length of -1 marks the end of the variable-length line list.
			baseStream.Write(BitConverter.GetBytes(-1), 0, 4);
			
			baseStream.Flush();
		}
		
		public void Upload(DbObject obj, DataTable table) {
			if (obj == null) return;
			
			count++;
			byte[] buff = null;
			
			baseStream.WriteByte(2);
			
			buff = Encoding.Unicode.GetBytes(obj.Type);
			baseStream.Write(BitConverter.GetBytes(buff.Length), 0, 4);
			baseStream.Write(buff, 0, buff.Length);
			
			buff = Encoding.Unicode.GetBytes(obj.Name);
			baseStream.Write(BitConverter.GetBytes(buff.Length), 0, 4);
			baseStream.Write(buff, 0, buff.Length);
			
			var ms = new MemoryStream();
			// The schema is written along with the data so the table can be rebuilt from the XML
			// alone.
			table.WriteXml(ms, XmlWriteMode.WriteSchema);
			
			baseStream.Write(BitConverter.GetBytes((int)ms.Length), 0, 4);
			baseStream.Write(ms.ToArray(), 0, (int)ms.Length);
			
			baseStream.Flush();
		}
		
		public void Update(DbObject obj, string hashcode, byte[] value) {
			if (obj == null) return;
			if (value == null) return;
			
			count++;
			byte[] buff = null;
			
			baseStream.WriteByte(3);
			
			buff = Encoding.Unicode.GetBytes(obj.Type);
			baseStream.Write(BitConverter.GetBytes(buff.Length), 0, 4);
			baseStream.Write(buff, 0, buff.Length);
			
			buff = Encoding.Unicode.GetBytes(obj.Name);
			baseStream.Write(BitConverter.GetBytes(buff.Length), 0, 4);
			baseStream.Write(buff, 0, buff.Length);
			
			// The hash is encoded as ASCII, unlike the UTF-16 type and name.
			buff = Encoding.ASCII.GetBytes(hashcode);
			baseStream.Write(BitConverter.GetBytes(buff.Length), 0, 4);
			baseStream.Write(buff, 0, buff.Length);
			
			baseStream.Write(BitConverter.GetBytes(value.Length), 0, 4);
			baseStream.Write(value, 0, value.Length);
		
			baseStream.Flush();
		}
		
		public void Close() {
			if (baseStream == null) return;
			
			// Offset 1 skips the leading header byte.
			baseStream.Seek(1, SeekOrigin.Begin);
			baseStream.Write(BitConverter.GetBytes(count), 0, 4);
			
			baseStream.Flush();
			baseStream.Close();
		}
	}
}
