/*
 * Shows the files of an encrypted file list in a tree and list view and turns selected entries
 * back into plain files. The list comes either from an XML file through the shared file-list
 * manager or from a directory item passed in, together with the password; on Loaded the window
 * puts that directory under a single root node. Copy To flattens the selection to count its files,
 * then decrypts on a worker thread while a modal progress window runs, the two sharing a cancel
 * flag and the window's dispatcher. Opening a single file decrypts it into a temp folder and hands
 * it to the shell; closing the window deletes that folder tree.
 */
using Microsoft.Win32;
using QuaneMex.Controls;
using QuaneMex.DataSourceFactory;
using QuaneMex.Windows.Interop;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ClassicQuaneMex
{
    /// <summary>
    /// Interaction logic for DecryptFilesWnd.xaml
    /// </summary>
    public partial class DecryptFilesWnd : Window
    {
        private const int FILE_NAME_LENGTH_USB_DEFAULT = 200;

        /// <summary>
        /// Built in InitTempDirectory and ends with a backslash, so file names are appended to it
        /// directly.
        /// </summary>
        private string _tempPath;
        private DirectoryInfoItem _tempVolumeItem;
        private DirectoryInfoItem _rootFileListDirectory;
        private DirectoryInfoItem _userFileListDirectory;
        private DirectoryInfoItem _currentSelectedDirectory;

        private ProgressWindow _decryptProgressBar;
        private Dispatcher _progressBarDispatcher;
        private string _selectDecryptPath;
        /// <summary>
        /// Set by the progress window's Cancel handler and polled by the worker before each item it
        /// decrypts.
        /// </summary>
        private bool _isProgressBarClosed = false;
        private string _encryptPwd;

        public DecryptFilesWnd()
        {
            InitializeComponent();

            Uri iconUri = new Uri("pack://application:,,,/Resources/Art/quanemex.ico", UriKind.RelativeOrAbsolute);
            this.Icon = BitmapFrame.Create(iconUri);

            // When the value is absent GetValue yields null, and the label keeps its XAML content.
            string productName = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\QuavoTor\QuavoTor SafeMedia",
                                 "DisplayName",
                                 null);
            if (productName != null)
            {
                this.productNameLabel.Content = productName;
            }

            this.Loaded += new RoutedEventHandler(OnLoaded);
            // the decrypted copies go however the window is closed
            this.Closed += (s, e) => DeleteTempDirectory();
            // The field is still null at this point, so this always runs: the root and a
            // placeholder volume exist before Loaded, where UpdateControlDataContext replaces the
            // placeholder with the user's file list.
            if (_tempVolumeItem == null)
            {
                this._rootFileListDirectory = new DirectoryInfoItem(String.Empty, FILE_NAME_LENGTH_USB_DEFAULT);
                this._tempVolumeItem = new DirectoryInfoItem(MainWindow.GetDefaultVolumeName(), FILE_NAME_LENGTH_USB_DEFAULT);
                _tempVolumeItem.IsExpanded = true;
                _tempVolumeItem.IsSelected = true;
            }
        }

        public DecryptFilesWnd(string encryptXmlFile, string pwd)
            : this()
        {
            FileListDataMgr fileListMng = FileListDataMgr.GetFileListDataMgrInstance();
            _userFileListDirectory = fileListMng.LoadFileListFromXML(encryptXmlFile, FILE_NAME_LENGTH_USB_DEFAULT, "Add", null);
            _encryptPwd = pwd;
        }

        public DecryptFilesWnd(DirectoryInfoItem fileListDirectory, string pwd)
            :this()
        {
            _userFileListDirectory = fileListDirectory;
            _encryptPwd = pwd;
        }

        private void OnLoaded(object sender, EventArgs e)
        {
            InitFileBurnListActions();
            InitVolumeDataTreeActions();
            this.CompilationTitle.Content = Application.Current.FindResource("Disk_Compilation");
            // The temp folder must exist before OpenFile_Click decrypts into it.
            InitTempDirectory();
            // Needs _userFileListDirectory, which the two parameterized constructors set before
            // the window loads.
            UpdateControlDataContext();
        }

        private void UpdateControlDataContext()
        {
            //diskCompilation only has one record

            this._rootFileListDirectory.FileSystemInfoItemList.Clear();
            // After the clear above, the root holds exactly one node, the user's list root, which
            // is shown expanded and selected and becomes the current directory.
            _tempVolumeItem = _userFileListDirectory;
            _tempVolumeItem.IsExpanded = true;
            _tempVolumeItem.IsSelected = true;
            this.CurrentSelectedDirectory = _tempVolumeItem;
            this._rootFileListDirectory.FileSystemInfoItemList.Add(_tempVolumeItem);
        }

        private void InitTempDirectory()
        {
            _tempPath = System.IO.Path.GetTempPath() + "QuavoTor SafeMedia\\";
            if (!System.IO.Directory.Exists(_tempPath))
            {
                System.IO.Directory.CreateDirectory(_tempPath);
            }

            _tempPath += "Temp\\";
            if (!System.IO.Directory.Exists(_tempPath))
            {
                System.IO.Directory.CreateDirectory(_tempPath);
            }
        }

        private void DeleteTempDirectory()
        {
            try
            {
                // Removes the whole parent folder recursively, not just its Temp subfolder, so the
                // decrypted copies opened from this window go with it.
                System.IO.Directory.Delete(System.IO.Path.GetTempPath() + "QuavoTor SafeMedia\\", true);
            }
            catch (IOException)
            {
                // gone already, or a copy still open in its viewer: what is left goes at the next close
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void InitFileBurnListActions()
        {
            this.EncryptFilesList.MouseDoubleClick += new MouseButtonEventHandler(EncryptFilesList_MouseDoubleClick);
            this.EncryptFilesList.SelectionChanged += new SelectionChangedEventHandler(EncryptFilesList_SelectionChanged);
        }

        private void InitVolumeDataTreeActions()
        {
            this.VolumeDataTree.DataContext = this._rootFileListDirectory;
        }

        public DirectoryInfoItem CurrentSelectedDirectory
        {
            get
            {
                // Falls back to the volume item until a directory is assigned.
                if (_currentSelectedDirectory == null)
                {
                    _currentSelectedDirectory = _tempVolumeItem;
                }
                return _currentSelectedDirectory;
            }
            set
            {
                if (_currentSelectedDirectory != value)
                {
                    _currentSelectedDirectory = value;
                }
            }
        }

        private void UpdateContextMenuItemVisibility()
        {
            // Copy To appears for any non-empty selection, directories included.
            this.CopyToContextMenuItem.Visibility =
                (this.EncryptFilesList.SelectedItems.Count == 0) ? Visibility.Collapsed : Visibility.Visible;

            // Open needs exactly one selected item that is a file; directories and multiple
            // selections hide it.
            if ((this.EncryptFilesList.SelectedItems.Count == 1)
                && (this.EncryptFilesList.SelectedItem is FileInfoItem))
            {
                this.OpenFileContextMenuItem.Visibility = Visibility.Visible;
            }
            else
            {
                this.OpenFileContextMenuItem.Visibility = Visibility.Collapsed;
            }
        }

        private void EncryptFilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateContextMenuItemVisibility();
        }

        private void EncryptFilesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (this.EncryptFilesList.SelectedItem != null)
            {
                ListBoxItem item = this.EncryptFilesList.ItemContainerGenerator.ContainerFromItem(this.EncryptFilesList.SelectedItem) as ListBoxItem;
                // Opens only when the pointer is over the selected row's container, so
                // double-clicks on empty space or the scroll bar do not open the current
                // selection.
                if (item != null && item.IsMouseOver)
                {
                    this.EncryptFilesList_OpenSelectedItem();
                }
            }
        }

        private void EncryptFilesList_OpenSelectedItem()
        {
            DirectoryInfoItem dir = this.EncryptFilesList.SelectedItem as DirectoryInfoItem;
            if (dir != null)
            {
                // A directory is expanded and selected rather than decrypted.
                dir.IsExpanded = true;
                dir.IsSelected = true;
            }
            else
            {
                // The handler ignores its arguments, so nulls are fine here.
                OpenFile_Click(null, null);
            }
        }

        private void NameHeader_MouseClick(object sender, RoutedEventArgs e)
        {
            SortFileList("DisplayFileName");
        }

        private void SizeHeader_MouseClick(object sender, RoutedEventArgs e)
        {
            SortFileList("FileSize");
        }

        private void TypeHeader_MouseClick(object sender, RoutedEventArgs e)
        {
            SortFileList("FileType");
        }

        private void DateModifiedHeader_MouseClick(object sender, RoutedEventArgs e)
        {
            SortFileList("LastWriteTime");
        }

        private void TipsHeader_MouseClick(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;

            string sortByHeader;
            // Sorts by the property path of the column's display binding, so this handler works
            // only for columns bound through DisplayMemberBinding.
            Binding binding = header.Column.DisplayMemberBinding as Binding;
            sortByHeader = binding.Path.Path;

            SortFileList(sortByHeader);
        }

        private void SortFileList(string sortBy)
        {
            ICollectionView dataView = CollectionViewSource.GetDefaultView(this.EncryptFilesList.ItemsSource);
            if (dataView == null)
                return;

            ListSortDirection direction;
            if (dataView.SortDescriptions.Count > 0)
            {
                SortDescription sortDes = dataView.SortDescriptions[0];
                // Toggles only when the same property is already sorted ascending; a new property
                // or a descending sort starts ascending again, e.g. three clicks on Size give
                // ascending, descending, ascending.
                if (sortDes.PropertyName == sortBy && dataView.SortDescriptions[0].Direction == ListSortDirection.Ascending)
                {
                    direction = ListSortDirection.Descending;
                }
                else
                {
                    direction = ListSortDirection.Ascending;
                }
            }
            else
            {
                direction = ListSortDirection.Ascending;
            }

            // Only one sort description is kept, so earlier sort keys are dropped.
            dataView.SortDescriptions.Clear();
            dataView.SortDescriptions.Add(new SortDescription(sortBy, direction));
        }

        private void OnDriverSystemExpanded(object sender, RoutedEventArgs e)
        {
            TreeViewItem dirItem = e.OriginalSource as TreeViewItem;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void EncryptFilesList_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateContextMenuItemVisibility();
            if (this.CopyToContextMenuItem.Visibility == Visibility.Collapsed
                && this.OpenFileContextMenuItem.Visibility == Visibility.Collapsed)
            {
                // Marking the release as handled keeps an empty context menu from opening when
                // neither item would show.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Flattens a tree into its files only; directories add no entries, so the count matches
        /// the progress steps that DecryptFile makes.
        /// </summary>
        private void GetAllFiles(FileSystemInfoItem file, ref List<FileInfoItem> fileList)
        {
            if (file is DirectoryInfoItem)
            {
                foreach (FileSystemInfoItem childItem in file.FileSystemInfoItemList)
                {
                    GetAllFiles(childItem, ref fileList);
                }
            }
            else if (file is FileInfoItem)
            {
                fileList.Add(file as FileInfoItem);
            }
        }

        // nFilePathCut = the length of the path before the selected item's name
        private void DecryptFile(FileSystemInfoItem file, string folder, int nFilePathCut)
        {
            // Rebuilds the item's path under the chosen folder by cutting off the selected item's
            // parent prefix, e.g. with FileFullName D:\Docs\sub\b.txt and a cut of 8 for the
            // selected sub, dstPath becomes folder\sub\b.txt.
            string dstPath = folder + "\\" + file.FileFullName.Substring(nFilePathCut);
            if (file is DirectoryInfoItem)
            {
                foreach (FileSystemInfoItem childItem in file.FileSystemInfoItemList)
                {
                    if(_isProgressBarClosed)
                    {
                        return;
                    }
                    // A directory is created only once it has a child to process, so empty
                    // directories are not recreated; the cancel check above comes first.
                    if (!Directory.Exists(dstPath))
                    {
                        Directory.CreateDirectory(dstPath);
                    }
                    DecryptFile(childItem, folder, nFilePathCut);
                }
            }
            else if (file is FileInfoItem)
            {
                if (_isProgressBarClosed)
                {
                    return;
                }

                // Counted before the existence check, so skipped and failed files still advance
                // the bar; the update is posted to the progress window's thread.
                _progressBarDispatcher.BeginInvoke((Action)delegate()
                {
                    this._decryptProgressBar.Progress += 1;
                });

                if (System.IO.File.Exists(dstPath))
                {
                    string msg = string.Format(Application.Current.FindResource("MB_EXIST_FILE").ToString(), Application.Current.FindResource("MB_FILE").ToString(), file.DisplayFileName);
                    MessageBoxResult result = MessageBox.Show(msg, "QuavoTor SafeMedia", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.No)
                    {
                        // Answering No skips only this file; the caller's loop goes on with its
                        // siblings.
                        return;
                    }
                }
                StringBuilder srcPath = new StringBuilder(file.FileFullName);
                StringBuilder desPath = new StringBuilder(dstPath);
                // A failed decryption is reported for that file and the run continues.
                if (!FileEncryption.DecryptDriveFile(srcPath, desPath, new StringBuilder(_encryptPwd)))
                {
                    string msg = string.Format(Application.Current.FindResource("MB_DECRYPT_FAILED").ToString(), file.DisplayFileName);
                    MessageBox.Show(msg, "QuavoTor SafeMedia", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private void CopyTo_Click(object sender, RoutedEventArgs e)
        {

            System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The empty check comes after the folder dialog, so with nothing selected the
                // dialog still shows and then nothing happens.
                if (EncryptFilesList.SelectedItems.Count < 1)
                    return;

                List<FileInfoItem> fileList = new List<FileInfoItem>();
                foreach (FileSystemInfoItem file in EncryptFilesList.SelectedItems)
                {
                    GetAllFiles(file, ref fileList);
                }

                _isProgressBarClosed = false;
                _selectDecryptPath = folderDialog.SelectedPath;
                FileSystemInfoItem firstFile = (this.EncryptFilesList.SelectedItems[0]) as FileSystemInfoItem;
                // One prefix length serves every selected item, so all of them must share the
                // first item's parent path; e.g. D:\Docs\a.txt with the name a.txt gives 8.
                int nPreFolderSize = firstFile.FileFullName.Length - firstFile.DisplayFileName.Length;

                // Snapshot of the selection, so the worker thread iterates its own list instead of
                // the ListView's collection.
                List<FileSystemInfoItem> selectItem = new List<FileSystemInfoItem>();
                foreach (FileSystemInfoItem file in EncryptFilesList.SelectedItems)
                {
                    selectItem.Add(file);
                }

                // The range runs from 0 to the number of files, matching one step per file in
                // DecryptFile.
                this._decryptProgressBar = new ProgressWindow(0, fileList.Count);
                this._progressBarDispatcher = _decryptProgressBar.Dispatcher;

                Thread DecryptThread = new Thread(() =>
                    {
                        foreach(FileSystemInfoItem file in selectItem)
                        {
                            DecryptFile(file, _selectDecryptPath, nPreFolderSize);
                        }

                        // After a cancel the worker leaves the progress window alone; otherwise
                        // closing it ends ShowDialog below.
                        if (!_isProgressBarClosed)
                        {
                            _progressBarDispatcher.BeginInvoke((Action)delegate()
                            {
                                this._decryptProgressBar.Close();
                            });
                        }
                    }
                );

                this._decryptProgressBar.Cancel += new EventHandler((s, args) =>
                    {
                        _isProgressBarClosed = true;
                    }
                );

                // Starting the thread from Load ensures the progress window exists and its
                // dispatcher is running before the first progress update is posted.
                this._decryptProgressBar.Load += new EventHandler((s, args) =>
                {
                    DecryptThread.Start();
                }
                );

                _decryptProgressBar.Owner = this;
                // Blocks until the progress window closes; Join then waits for the worker, which
                // after a cancel stops at its next item check.
                _decryptProgressBar.ShowDialog();

                DecryptThread.Join();
            }
        }

        private void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            if (EncryptFilesList.SelectedItem is FileInfoItem)
            {
                FileInfoItem fileInfoItem = EncryptFilesList.SelectedItem as FileInfoItem;
                // Without a password nothing is decrypted or opened.
                if (fileInfoItem == null || string.IsNullOrEmpty(_encryptPwd))
                {
                    return;
                }

                // The copy is named after the display name alone, so two files with the same name
                // in different folders land on the same temp path.
                string realPath = _tempPath + fileInfoItem.DisplayFileName;
                StringBuilder srcPath = new StringBuilder(fileInfoItem.FileFullName);
                StringBuilder desPath = new StringBuilder(realPath);
                StringBuilder szPwd = new StringBuilder(_encryptPwd);
                // Only a successful decryption is opened; a failure is silent here.
                if (FileEncryption.DecryptDriveFile(srcPath, desPath, szPwd))
                {
                    ExecuteFile(realPath);
                }
            }
        }

        private void ExecuteFile(string filePath)
        {
            // The Open verb hands the file to the shell, which launches whatever program is
            // registered for its type.
            Process p = new Process
            {
                StartInfo = { FileName = filePath, Verb = "Open", CreateNoWindow = true }
            };

            p.Start();
        }
    }
}
