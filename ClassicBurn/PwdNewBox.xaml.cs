using System.Windows;

namespace ClassicQuaneMex
{
    /// <summary>
    /// Asks for a new password, typed twice; OK only when both agree.
    /// </summary>
    public partial class PwdNewBox : Window
    {
        public PwdNewBox()
        {
            InitializeComponent();
            passwordBox.Focus();
        }

        private void Password_Changed(object sender, RoutedEventArgs e)
        {
            BtnOK.IsEnabled = passwordBox.Password.Length > 0 && passwordBox.Password == confirmBox.Password;
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
