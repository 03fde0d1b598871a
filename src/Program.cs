/*
 * Copies objects and data from a backup device to a storage device, each either a database or a
 * file, as chosen by App.setting. Init builds both devices and starts a worker thread that
 * prepares the source and posts a summary. That thread then starts another one, which runs Start:
 * it prepares the target, walks the backup items and sends each to the target, then applies
 * database settings and closes storage. Progress goes out through Sys.Message under the names
 * Status, Action, Count, Value, Time and Completed. The stopwatch and the 300 ms timer run from
 * preparation until Finish.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Collections.Generic;

namespace DataRecover
{
    class Program
    {
        private Stopwatch sw = new Stopwatch();
        private DispatcherTimer timer = new DispatcherTimer();
        private IBackupDevice backup;
        private IStorageDevice storage;
        /// <summary>
        /// Reset at each Start, incremented for each failed item, and sent with "Completed".
        /// </summary>
        public static int ErrorCount = 0;
        private string State = "NONE";

        /// <summary>
        /// Tables whose rows UploadData skips; their structure is still restored.
        /// </summary>
        private string[] notuploads = { "commandhistory", "tblDDLEventLog" };
        public Program()
        {
            timer.Interval = TimeSpan.FromMilliseconds(300);
            timer.Tick += timer_Tick;
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // hh is the hours component of the TimeSpan, so the text is always 8 characters, for
            // example "00:01:05", and wraps after 24 hours.
            Sys.Message.Post("Time", string.Format(@"{0:hh\:mm\:ss}", sw.Elapsed).Substring(0, 8));
        }
        private Thread thread;
        public void Init()
        {
            #region Init Devices
            // Type "DB" selects a database device; any other value selects a file device.
            if (App.setting.Data1.Type == "DB")
            {
                backup = new DatabaseBackupDevice(App.setting.Data1);
            }
            else
            {
                backup = new FileBackupDevice(App.setting.Data1);
            }
            if (App.setting.Data2.Type == "DB")
            {
                storage = new DatabaseStorageDevice(App.setting.Data2);
            }
            else
            {
                storage = new FileStorageDevice(App.setting.Data2);
            }
            #endregion
            
            // Preparing and copying run off the calling thread. The stopwatch starts before
            // Prepare, so preparation time is included in the elapsed time.
            var worker = new Thread(x =>
            {
                Sys.Message.Post("Status", "Lấy thông tin dữ liệu ...");
                sw.Start();
                timer.Start();
                var msg = backup.Prepare();
                // On failure the message box is shown on the UI thread and the run ends; Start
                // never runs.
                if (msg != "OK")
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        Sys.Message.Post("Status", msg);
                    }), DispatcherPriority.Background);
                    Finish();
                    return;
                }
                PostInfo();

                // The run thread is stored so that Stop can abort it. Until this assignment, Stop
                // does nothing.
                thread = new Thread(y =>
                {
                    Start();
                });
                
                thread.Start();
            });
            worker.Start();
        }
        /// <summary>
        /// Posts two three-field "Action" rows (title, location, empty) for the source and the
        /// target, then the item count and a ready status.
        /// </summary>
        private void PostInfo()
        {
            #region Post Action
            var lst = new List<string>();
            if (backup.Info.Type == "DB")
            {
                lst.Add("Backup");
                lst.Add(backup.Info.Server + "\n" + backup.Info.Database);
            }
            else
            {
                lst.Add("Backup file");
                lst.Add(backup.Info.FileName);
            }
            lst.Add("");
            Sys.Message.Post("Action", lst.ToArray());
            lst.Clear();
            if (storage.Info.Type == "DB")
            {
                lst.Add("Restore");
                lst.Add(storage.Info.Server + "\n" + storage.Info.Database);
            }
            else
            {
                lst.Add("Save to");
                lst.Add(storage.Info.FileName);
            }
            lst.Add("");
            Sys.Message.Post("Action", lst.ToArray());
            #endregion
            Sys.Message.Post("Count", (double)backup.Count);
            Sys.Message.Post("Status", "Ready ...");
        }
        public void Start()
        {
            // Starts at 1 so that each "Value" post counts the items done; the last post equals
            // Count.
            int index = 1;
            ErrorCount = 0;
            
            var msg = storage.Prepare();
            if (msg != "OK")
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Sys.Message.Post("Status", msg);
                }), DispatcherPriority.Background);
                Finish();
                return;
            }
            DbObject currobj = null;
            // For a database source this walks DatabaseBackupDevice.List and closes its connection
            // at the end.
            foreach (var item in backup)
            {
                if (State != "NONE") return;

                try
                {
                    if (item is DbObject)
                    {
                        currobj = item as DbObject;
                        Sys.Message.Post("Status", string.Format("{0}\\{1} is executing ...", currobj.Type, currobj.Name));
                        DbAction(item as DbObject);
                    }
                    else
                    {
                        // A file item carries a DbObject in Obj, which supplies the type and name
                        // used in reports.
                        currobj = (item as FileObject).Obj;
                        Sys.Message.Post("Status", string.Format("{0}\\{1} is executing ...", currobj.Type, currobj.Name));
                        FileAction(item as FileObject);
                    }
                    Sys.Message.Post("Action", new string[] { string.Format("{0}\\{1}", currobj.Type, currobj.Name), "Success", "", "OK" });
                }
                catch (Exception ex)
                {
                    ErrorCount++;
                    if (currobj != null)
                    {
                        Sys.Message.Post("Action", new string[] { string.Format("{0}\\{1}", currobj.Type, currobj.Name), "Fail", ex.Message, "ERR" });
                    }
                }
                // Progress advances whether the item succeeded or failed.
                Sys.Message.Post("Value", (double)index++);
            }
            // The settings step runs after all items. Its failure is reported, but storage is
            // still closed and Finish still runs.
            try
            {
                Sys.Message.Post("Status", "Executing setting");
                SetupDbSetting();
            }
            catch (Exception ex)
            {
                Sys.Message.Post("Action", new string[] { "Setup database setting", "Fail", ex.Message, "ERR" });
            }
            storage.Close();
            Sys.Message.Post("Status", "Completed with time " + string.Format(@"{0:hh\:mm\:ss}", sw.Elapsed).Substring(0, 8));
            Finish();
        }
        private void Finish()
        {
            // Called on success, on either prepare failure and from Stop, so the timer stops and
            // "Completed" is posted on every path.
            sw.Stop();
            timer.Stop();
            Sys.Message.Post("Completed", ErrorCount);
        }
        private static string QuoteName(string name)
        {
            // Doubles any closing bracket, so "a]b" becomes "[a]]b]".
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }
        private void SetupDbSetting()
        {
            var obj = new DbObject("Setting", "Sys");
            var sql = new List<string>();
            sql.Add("ALTER DATABASE " + QuoteName(storage.Info.Database) + " SET ALLOW_SNAPSHOT_ISOLATION ON;");
            sql.Add("EXEC [dbo].[ResetRowId];");
            sql.Add("UPDATE sysvar SET value = 1 WHERE name = 'M_DB_AZURE';");
            // The three statements go out in one Execute. An exception here reaches Start, which
            // reports it.
            storage.Execute(obj, sql.ToArray());
            try
            {
                sql.Clear();
                sql.Add("USE " + QuoteName(storage.Info.Database) + ";\n UPDATE sysvar SET value = 0 WHERE name = 'M_DB_AZURE';");
                storage.Execute(obj, sql.ToArray());
            }
            catch(Exception)
            {

            }
        }

        public void Stop()
        {
            if (thread == null) return;
            try
            {
                // Any exception from Abort is ignored. The cancellation is posted and Finish runs
                // either way.
                thread.Abort();
            }
            catch (Exception)
            {
                
            }
            State = "NONE";
            thread = null;
            Sys.Message.Post("Status", "User canceled");
            Sys.Message.Post("Action", new string[] { "", "", "          ================= User canceled =================" });
            Finish();
        }
        #region Upload
        /// <summary>
        /// Works only with a FileBackupDevice. Each stream type reads the matching section from the
        /// backup: 1 for scripts, 2 for row data, 3 for a hash followed by its content. Any other
        /// value does nothing.
        /// </summary>
        private void FileAction(FileObject obj)
        {
            var backup = this.backup as FileBackupDevice;
            switch (obj.StreamType)
            {
                case 1:
                    storage.Execute(obj.Obj, backup.ReadExecute());
                    break;
                case 2:
                    storage.Upload(obj.Obj, backup.ReadUpload());
                    break;
                case 3:
                    var hash = backup.ReadHash();
                    storage.Update(obj.Obj, hash, backup.ReadUpdate());
                    break;
            }
        }
        private void DbAction(DbObject obj)
        {
            // The cases match the category names set in LoadObjectList; any other type does
            // nothing.
            switch (obj.Type)
            {
                case "TYPE":
                    UploadType(obj);
                    break;
                case "TABLE":
                    UploadTableStruct(obj);
                    break;
                case "FUNC":
                    UploadScript(obj);
                    break;
                case "PROC":
                    UploadScript(obj);
                    break;
                case "VIEW":
                    UploadScript(obj);
                    break;
                case "TRIGGER":
                    UploadScript(obj);
                    break;
                case "DATA":
                    UploadData(obj);
                    break;
            }
        }

        private void UploadType(DbObject obj)
        {
            var script = (backup as DatabaseBackupDevice).GenTypeDefinedScript(obj.Name);
            storage.Execute(obj, new string[] { script });
        }
        /// <summary>
        /// The three scripts run in order: CREATE TABLE first, because both the defaults and the
        /// indexes need the table. Empty scripts are included when a table has neither.
        /// </summary>
        private void UploadTableStruct(DbObject obj)
        {
            var backup = this.backup as DatabaseBackupDevice;
            var sql = new List<string>();
            sql.Add(backup.GenTableStructScript(obj.Name));
            sql.Add(backup.GenColumnDefaultScript(obj.Name));
            sql.Add(backup.GenTableIndexScript(obj.Name));
            storage.Execute(obj, sql.ToArray());
        }
        private void UploadScript(DbObject obj)
        {
            var script = (backup as DatabaseBackupDevice).GenDefinedScript(obj.Name);
            storage.Execute(obj, script);
        }
        private void UploadData(DbObject obj)
        {
            var tableName = obj.Name;

            // Tables in notuploads return before any rows are read.
            if (notuploads.Any(x => x == tableName))
                return;

            var backup = this.backup as DatabaseBackupDevice;

            // Rows arrive as DataTable chunks; null chunks are skipped.
            foreach (DataTable dt in backup.GetDataReader(tableName))
            {
                if (dt != null)
                    storage.Upload(obj, dt);
            }

            // For dmfile and dmbc, each content row's first column is a hash. The blob for that
            // hash is fetched from the source and applied to the target with Update, after all the
            // ordinary rows have been uploaded.
            switch (tableName.ToLower())
            {
                case "dmfile":
                case "dmbc":
                    foreach (DataRow r in backup.GetContentReader(tableName))
                    {
                        if (r != null)
                        {
                            var hash = r[0].ToString();
                            storage.Update(obj, hash, backup.ReadContent(tableName, hash));
                        }
                    }
                    break;
            }
        }
        #endregion
    }
}
