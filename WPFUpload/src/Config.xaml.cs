/*
 * Loads the saved application settings into the window's fields when it is built, and on Save
 * writes the fields back, persists them, opens a fresh main window and closes this one.
 */
using System.Windows;

namespace WPFUpload
{
    /// <summary>
    /// Interaction logic for Config.xaml
    /// </summary>
    public partial class Config : Window
    {
        public Config()
        {
            InitializeComponent();

            txtScan.Text = Properties.Settings.Default.FolderScan;
            txtWeb.Text = Properties.Settings.Default.WebAddress;
            txtTime.Text = Properties.Settings.Default.Time;
            // The checksign setting is a bool, shown as the state of the checkbox.
            cksign.IsChecked = Properties.Settings.Default.checksign;
            txtFileType.Text = Properties.Settings.Default.FileType;
            txtUser.Text = Properties.Settings.Default.User;
            txtPassword.Password = Properties.Settings.Default.Password;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.FolderScan = txtScan.Text;
            Properties.Settings.Default.WebAddress = txtWeb.Text;
            Properties.Settings.Default.Time = txtTime.Text;
            // IsChecked is a nullable bool, so comparing with true stores false for both unchecked
            // and the indeterminate null state.
            Properties.Settings.Default.checksign = cksign.IsChecked == true;
            Properties.Settings.Default.FileType = txtFileType.Text;
            Properties.Settings.Default.User = txtUser.Text;
            Properties.Settings.Default.Password = txtPassword.Password;
            // Without Save the new values would hold only for this run and not be there at the
            // next start.
            Properties.Settings.Default.Save();

            // The main window is opened anew so that it shows the saved settings.
            MainWindow mw = new MainWindow();
            mw.Show();
            this.Close();
        }
    }
}
