using System.Windows;
using Microsoft.Win32;
using QuaneMex.DataSourceFactory;

namespace QuaneMexOptions
{
    /// <summary>
    /// The options of one drive, kept in the registry where the app reads them (Util): the disc's file system, which
    /// sets the longest name (DriverRecordSettings&lt;X&gt;: the digit before its last comma, 0 or 1 for ISO 9660 /
    /// Joliet / UDF, 2 for ISO 9660 Level 2), and the temporary folder (TempPath).
    /// </summary>
    public partial class OptionsWindow : Window
    {
        private readonly string drivePath;

        /// <summary>
        /// The title gets " (X:)" appended, and the registry value name is built from the same
        /// letter.
        /// </summary>
        public OptionsWindow(char driveLetter)
        {
            InitializeComponent();
            drivePath = driveLetter.ToString();
            Title += " (" + drivePath + ":)";
        }

        /// <summary>Shows the drive's options and keeps them when the user confirms.</summary>
        public void ShowOptionsDlg()
        {
            string settingName = Util.REG_KEY_DRIVESETTING + drivePath;
            // CreateSubKey opens the key if it exists or creates it, so the dialog also works
            // before any option was ever saved.
            using (RegistryKey key = Util.baseRegistry.CreateSubKey(Util.REG_DDT_PATH))
            {
                // Only the Level 2 length checks Level 2. Every other value, including an unset
                // drive, shows Joliet.
                level2Radio.IsChecked = Util.GetFileNameMaxLength(drivePath) == Util.FILE_NAME_LENGTH_DISC_ISOLEVEL2_OR_OTHERS;
                jolietRadio.IsChecked = level2Radio.IsChecked != true;
                tempPathBox.Text = key.GetValue(Util.REG_KEY_TEMPPATH) as string;
                // On cancel nothing is written.
                if (ShowDialog() != true)
                    return;

                string setting = key.GetValue(settingName) as string;
                // The index of the digit just before the last comma. It is -1 with no value and -2
                // with no comma. A comma at index 0 also gives -1, and all of these count as "no
                // digit".
                int pos = setting == null ? -1 : setting.LastIndexOf(",") - 1;
                // Joliet keeps an existing '0' and writes '1' otherwise, so leaving Level 2
                // unchecked doesn't turn mode 0 into 1.
                char mode = level2Radio.IsChecked == true ? '2' : (pos >= 0 && setting[pos] == '0' ? '0' : '1');
                // Example: "a,b,0,x" with Level 2 becomes "a,b,2,x". Without a usable digit the
                // whole value becomes just the mode and a comma.
                key.SetValue(settingName, pos >= 0 ? setting.Substring(0, pos) + mode + setting.Substring(pos + 1) : mode + ",");
                // An empty box removes the value. The false argument keeps DeleteValue from
                // throwing when it is absent.
                if (string.IsNullOrEmpty(tempPathBox.Text))
                    key.DeleteValue(Util.REG_KEY_TEMPPATH, false);
                else
                    key.SetValue(Util.REG_KEY_TEMPPATH, tempPathBox.Text);
            }
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = tempPathBox.Text };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                tempPathBox.Text = dialog.SelectedPath;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
