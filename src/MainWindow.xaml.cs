/*
 * Links the window's controls to the messages Program posts. The constructor registers one handler
 * for each message name. Start resets the view and runs a new Program through Init, and Stop asks
 * that same Program to stop.
 */
using System.Windows;

namespace DataRecover
{
    /// <summary>
    /// Runs the copy and shows what Program posts through Sys.Message.
    /// </summary>
    public partial class MainWindow : Window
    {
        private Program program;

        public MainWindow()
        {
            InitializeComponent();

            #region Register messages
            Sys.Message.Register(new Message("Status", x => txtStatus.Text = (string)x));
            Sys.Message.Register(new Message("Time", x => txtTime.Text = (string)x));
            // The payload is unboxed as double, so Count and Value must be posted as double
            // values; a boxed int would throw InvalidCastException.
            Sys.Message.Register(new Message("Count", x => progress.Maximum = (double)x));
            Sys.Message.Register(new Message("Value", x => progress.Value = (double)x));
            // From PostInfo and Stop: 3 items; for each object: name, result, message, OK/ERR.
            Sys.Message.Register(new Message("Action", x => lstAction.Items.Add(x)));
            // The payload is the error count shown after the label; the buttons return to the
            // state they had before Start.
            Sys.Message.Register(new Message("Completed", x =>
            {
                btnStart.IsEnabled = true;
                btnStop.IsEnabled = false;
                txtError.Text = "Số lỗi: " + x;
            }));
            #endregion
        }

        #region event handler

        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {
            new InfoWin { Owner = this }.ShowDialog();
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            lstAction.Items.Clear();
            progress.Value = 0;
            txtError.Text = "";
            btnStart.IsEnabled = false;
            btnStop.IsEnabled = true;

            // A new Program for each run, kept in the field so that Stop reaches the one that is
            // running.
            program = new Program();
            program.Init();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            program.Stop();
        }

        #endregion
    }
}
