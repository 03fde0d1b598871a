/*
 * A WPF dialog that edits the source (Data1) and destination (Data2) connection settings held in
 * App.setting. On load it reloads the settings with Setting.Load and copies them into the
 * controls. On OK it validates both sides, refuses a file-to-file pairing, writes the control
 * values back and persists them with Setting.Save before closing with DialogResult true. The
 * authentication combo boxes and the database radio buttons together decide whether the user and
 * password boxes can be edited. Browse buttons pick their target text box through their Tag.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DataRecover
{
    /// <summary>
    /// Interaction logic for InfoWin.xaml
    /// </summary>
    public partial class InfoWin : Window
    {
        public InfoWin()
        {
            InitializeComponent();
        }

        #region event handler

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadInfo();
        }

        private void cboAuthentication_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The user and password boxes are editable only when the source is a database and the
            // combo is at index 1, the non-integrated choice in SaveInfo; index 0 or a file source
            // disables them.
            txtUser.IsEnabled = rdodb1.IsChecked == true
                && cboAuthentication.SelectedIndex == 1;

            txtPass.IsEnabled = rdodb1.IsChecked == true
                && cboAuthentication.SelectedIndex == 1;
        }

        private void cboAuthentication2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same rule for the destination side, driven by rdodb2 and the second combo box.
            txtUser2.IsEnabled = rdodb2.IsChecked == true
                && cboAuthentication2.SelectedIndex == 1;

            txtPass2.IsEnabled = rdodb2.IsChecked == true
                && cboAuthentication2.SelectedIndex == 1;
        }

        private void OnClick(object sender, RoutedEventArgs e)
        {
            // Buttons are told apart by Name: "OK" runs validation and saving, and any other name,
            // such as a cancel button, closes the dialog with DialogResult false.
            string _name = (sender as Button).Name;

            switch (_name)
            {
                case "OK":
                    // Kiểm tra dữ liệu
                    if (!CheckInfo1()) return;
                    // CheckInfo2 runs only after the source check passes, so a click shows at most
                    // one error message.
                    if (!CheckInfo2()) return;

                    // Both database radio buttons unchecked means both sides are files, which is
                    // refused even though each side passed its own check.
                    if (rdodb1.IsChecked == false && rdodb2.IsChecked == false)
                    {
                        // Không thể sao lưu từ đây sang đây
                        MessageBox.Show("Không thể sao lưu từ tệp sang tệp.", "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                        return;
                    }

                    // Ghi lại dữ liệu
                    SaveInfo();

                    // thoát
                    this.DialogResult = true;
                    // Assigning DialogResult closes a window opened with ShowDialog and hands true
                    // back to the caller.
                    break;
                default:
                    this.DialogResult = false;
                    break;
            }
        }

        /// <summary>
        /// Validates the source side: database mode needs a non-blank server and database name, and
        /// file mode needs a non-blank file name. Whitespace-only text counts as blank, and fields
        /// of the mode not selected are not checked.
        /// </summary>
        private bool CheckInfo1()
        {
            // Kiểm tra database source
            if (rdodb1.IsChecked == true)
            {
                if (txtSvrName.Text.Trim() == "")
                {
                    MessageBox.Show("Chưa khai báo thông tin máy chủ sao lưu.", "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                    return false;
                }

                if (txtDbName.Text.Trim() == "")
                {
                    MessageBox.Show("Chưa khai báo thông tin bộ số liệu sao lưu.", "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                    return false;
                }

                return true;
            }

            // Kiểm tra dạng file
            if (txtFile.Text.Trim() == "")
            {
                MessageBox.Show("Chưa khai báo tệp dữ liệu sao lưu.", "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the same rules to the destination; the folder path and the new-database flag are
        /// not validated here.
        /// </summary>
        private bool CheckInfo2()
        {
            // Kiểm tra database source
            if (rdodb2.IsChecked == true)
            {
                if (txtSvrName2.Text.Trim() == "")
                {
                    MessageBox.Show("Chưa khai báo thông tin máy chủ lưu trữ dữ liệu.", "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                    return false;
                }

                if (txtDbName2.Text.Trim() == "")
                {
                    MessageBox.Show("Chưa khai báo thông tin bộ số liệu lưu trữ dữ liệu.", "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                    return false;
                }

                return true;
            }

            // Kiểm tra dạng file
            if (txtFile2.Text.Trim() == "")
            {
                MessageBox.Show("Chưa khai báo tệp lưu trữ.", "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                return false;
            }

            return true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Each browse button carries the name of its target text box in Tag, and an unmatched
            // tag does nothing. The source file uses an open dialog and the destination a save
            // dialog, so a destination file that does not yet exist can be named.
            string _tag = (string)(sender as Button).Tag;

            switch (_tag)
            {
                case "txtFile":
                    SelectOpenFile(txtFile);
                    break;
                case "txtFile2":
                    SelectSaveFile(txtFile2);
                    break;
                case "txtPath":
                    SelectPath(txtPath);
                    break;
            }
        }

        private void SelectOpenFile(TextBox txt)
        {
            Microsoft.Win32.OpenFileDialog _dlg = new Microsoft.Win32.OpenFileDialog();
            // Two filter entries, .fbak files and all files, with the first selected by default.
            _dlg.Filter = "FA11 backup Files | *.fbak|All Files | *.*";
            // Pre-filling FileName makes the dialog start from the path already typed.
            _dlg.FileName = txt.Text;

            if (_dlg.ShowDialog() == true)
            {
                txt.Text = _dlg.FileName;
            }
        }

        private void SelectSaveFile(TextBox txt)
        {
            Microsoft.Win32.SaveFileDialog _dlg = new Microsoft.Win32.SaveFileDialog();
            _dlg.Filter = "FA11 backup Files | *.fbak|All Files | *.*";
            // DefaultExt appends .fbak when the user types a name with no extension.
            _dlg.DefaultExt = "fbak";
            _dlg.FileName = txt.Text;

            if (_dlg.ShowDialog() == true)
            {
                txt.Text = _dlg.FileName;
            }
        }

        private void SelectPath(TextBox txt)
        {
            using (System.Windows.Forms.FolderBrowserDialog _dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                // The folder dialog is disposed by the using block, and the text box changes only
                // when the user confirms with OK.
                _dlg.SelectedPath = txt.Text;

                System.Windows.Forms.DialogResult _result = _dlg.ShowDialog();

                if (_result == System.Windows.Forms.DialogResult.OK)
                {
                    txt.Text = _dlg.SelectedPath;
                }
            }
        }

        #endregion


        #region method        

        /// <summary>
        /// Replaces App.setting with a fresh load, so the controls always show what is stored
        /// rather than any in-memory edits that were never saved.
        /// </summary>
        private void LoadInfo()
        {
            // Tải lại info
            App.setting = Setting.Load();

            // Load local info DB Backup
            txtSvrName.Text = App.setting.Data1.Server;
            txtUser.Text = App.setting.Data1.User;
            txtPass.Password = App.setting.Data1.Password;
            txtDbName.Text = App.setting.Data1.Database;
            // IntegratedSecurity true maps to combo index 0 and false to index 1; SaveInfo
            // reverses this mapping.
            cboAuthentication.SelectedIndex = App.setting.Data1.IntegratedSecurity ? 0 : 1;
            rdodb1.IsChecked = App.setting.Data1.Type == "DB";
            // Any Type other than "DB", including null, checks the file option, so exactly one
            // radio button of the pair ends up checked.
            rdoFile1.IsChecked = App.setting.Data1.Type != "DB";
            txtFile.Text = App.setting.Data1.FileName;

            // Load local info DB Restore
            txtSvrName2.Text = App.setting.Data2.Server;
            txtUser2.Text = App.setting.Data2.User;
            txtPass2.Password = App.setting.Data2.Password;
            txtDbName2.Text = App.setting.Data2.Database;
            cboAuthentication2.SelectedIndex = App.setting.Data2.IntegratedSecurity ? 0 : 1;
            txtPath.Text = App.setting.Data2.DbPath;
            chkNewDb.IsChecked = App.setting.Data2.IsCreateNewDatabase;
            rdodb2.IsChecked = App.setting.Data2.Type == "DB";
            rdoFile2.IsChecked = App.setting.Data2.Type != "DB";
            txtFile2.Text = App.setting.Data2.FileName;
        }

        private void SaveInfo()
        {
            // Save local info DB Backup
            App.setting.Data1.ConnectString = "";
            App.setting.Data1.Server = txtSvrName.Text.Trim();
            App.setting.Data1.User = txtUser.Text.Trim();
            App.setting.Data1.Password = txtPass.Password;
            App.setting.Data1.Database = txtDbName.Text.Trim();
            App.setting.Data1.IntegratedSecurity = cboAuthentication.SelectedIndex == 0;
            // Under integrated security (index 0) the user and password are blanked, overwriting
            // the values copied just above, so this method stores credentials only for index 1.
            if (cboAuthentication.SelectedIndex == 1)
            {
                App.setting.Data1.User = txtUser.Text.Trim();
                App.setting.Data1.Password = txtPass.Password;
            }
            else
            {
                App.setting.Data1.User = "";
                App.setting.Data1.Password = "";
            }
            // The source side always saves an empty DbPath; only the destination uses a folder and
            // the create-new flag.
            App.setting.Data1.DbPath = "";
            if (rdodb1.IsChecked == true)
            {
                App.setting.Data1.Type = "DB";
            }
            else
            {
                App.setting.Data1.Type = "FILE";
            }
            App.setting.Data1.FileName = txtFile.Text.Trim();

            // Save local info DB Restore
            App.setting.Data2.ConnectString = "";
            App.setting.Data2.Server = txtSvrName2.Text.Trim();
            App.setting.Data2.User = txtUser2.Text.Trim();
            App.setting.Data2.Password = txtPass2.Password;
            App.setting.Data2.Database = txtDbName2.Text.Trim();
            App.setting.Data2.IntegratedSecurity = cboAuthentication2.SelectedIndex == 0;
            if (cboAuthentication2.SelectedIndex == 1)
            {
                App.setting.Data2.User = txtUser2.Text.Trim();
                App.setting.Data2.Password = txtPass2.Password;
            }
            else
            {
                App.setting.Data2.User = "";
                App.setting.Data2.Password = "";
            }
            App.setting.Data2.DbPath = txtPath.Text.Trim();
            // An indeterminate (null) check box state is saved as false.
            App.setting.Data2.IsCreateNewDatabase = chkNewDb.IsChecked == true;
            if (rdodb2.IsChecked == true)
            {
                App.setting.Data2.Type = "DB";
            }
            else
            {
                App.setting.Data2.Type = "FILE";
            }
            App.setting.Data2.FileName = txtFile2.Text.Trim();

            // Settings are written only after both sides are assigned; a failed check in OnClick
            // returns before SaveInfo, leaving the stored settings untouched.
            Setting.Save(App.setting);
        }

        #endregion

        private void rdodb1_Checked(object sender, RoutedEventArgs e)
        {
            // Re-runs both authentication handlers with null arguments so the user and password
            // boxes follow the radio change; the handlers read only the controls, never their
            // arguments, so passing null is harmless.
            cboAuthentication_SelectionChanged(null, null);
            cboAuthentication2_SelectionChanged(null, null);
        }
        
    }
}
