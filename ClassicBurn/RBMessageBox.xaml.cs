/*
 * Shows a localized prompt saying a file or folder with the given name already exists, along with
 * the supplied icon. After the window closes, the caller reads the public Value as bit flags: 0x01
 * means Yes was pressed and 0x04 means the always box was ticked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ClassicQuaneMex
{
    /// <summary>
    /// RBMessageBox.xaml 的交互逻辑
    /// </summary>
    public partial class RBMessageBox : Window
    {
        public const int MB_YES = 0x01;
        public const int MB_NO = 0x00;
        public const int MB_ALWAYS = 0x04;
        /// <summary>
        /// Starts as MB_NO (0), so closing the window without a button press reports No. For
        /// example, Yes with the box ticked gives 0x01|0x04 = 5.
        /// </summary>
        public int Value;

        public RBMessageBox(String FileName, bool isDirectory, BitmapSource icon ,int count)
        {
            InitializeComponent();
            string fileorfolder = isDirectory ? Application.Current.FindResource("MB_FOLDER").ToString() : Application.Current.FindResource("MB_FILE").ToString();
            // When count is 1 the always box is hidden, so the result can only be 0 or 1.
            if (count == 1)
                cbAlways.Visibility = Visibility.Collapsed;
            else
                cbAlways.Visibility = Visibility.Visible;
            // The MB_EXIST_FILE resource is used as a format string, with the file/folder word as
            // argument 0 and the name as argument 1.
            tbInfo.Text = string.Format(Application.Current.FindResource("MB_EXIST_FILE").ToString(), fileorfolder, FileName);
            Infoico.Source = icon;
            cbAlways.IsChecked = false;
            Value = MB_NO;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            Value = MB_YES;
            Value |= (cbAlways.IsChecked.Value ? MB_ALWAYS : MB_NO);
            Close();
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            Value = MB_NO;
            // MB_NO is 0, so OR-ing it changes nothing; only a ticked box adds 0x04.
            Value |= (cbAlways.IsChecked.Value ? MB_ALWAYS : MB_NO);
            Close();
        }
    }
}
