using System;
using System.Windows;

namespace DataRecover
{
    public partial class App : Application
    {
        /// <summary>
        /// The folder of the program's exe; the settings file lives there.
        /// </summary>
        public static string AppPath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Loaded at start, so a copy can run without the connection dialog being opened.
        /// </summary>
        public static Setting setting;

        protected override void OnStartup(StartupEventArgs e)
        {
            setting = Setting.Load();
            base.OnStartup(e);
        }
    }
}
