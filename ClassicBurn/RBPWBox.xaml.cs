/*
 * Modal password prompt. OK closes with DialogResult true and leaves the typed text in
 * passwordBox. Cancel clears that text and closes with false.
 */
using System.Windows;
using System.Windows.Controls;



namespace ClassicQuaneMex
{
    /// <summary>
    /// RBPWBox.xaml 的交互逻辑
    /// </summary>
    public partial class RBPWBox : Window
    {
        public RBPWBox()
        {
            InitializeComponent();
            passwordBox.Focus();            
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the box means a cancelled dialog keeps no password text.
            passwordBox.Password = string.Empty;
            this.DialogResult = false;
            this.Close();
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
