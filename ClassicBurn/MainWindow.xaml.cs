using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Windows.Threading;
using QuaneMex;
using QuaneMex.Controls;
using QuaneMex.Windows;
using QuaneMex.Interop;
using Sonic.ManagedStorage;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using QuaneMex.DataSourceFactory;
using System.Linq;
using CloudStoragePicker;
using CloudStorageService.DesktopExtension;
using ClassicQuaneMex.ControlTemplate;
using RxCertificatesDLL;


namespace ClassicQuaneMex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IPickerCallback
    {
        #region dllimport
        /// <summary>
        /// Policy queries answered by the native configuration library; their results decide
        /// whether encrypted items may be removed, whether cloud access is offered, whether the
        /// size check is skipped for compression, whether master passwords are tried and which
        /// groups may read an archive.
        /// </summary>
        [DllImport("BRILEROConfigMix.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        static private extern Boolean IsSupportRemoveEncryptedDataUSB();
        [DllImport("BRILEROConfigMix.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        static private extern Boolean IsSupportRemoveEncryptedDataDisc();
        [DllImport("BRILEROConfigMix.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        static private extern bool IsPMFDisableCloud();
        /// <summary>
        /// Returns a system-wide message id for the given string, so every process that registers
        /// the same string gets the same id; OnLoaded uses it for the hide/show broadcast and for
        /// the burn-or-copy message that WndProc listens for.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static private extern uint RegisterWindowMessage(string lpString);
        [DllImport("BRILEROConfigMix.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        static private extern bool GetPMFGorupReadPermission(int index);
        /// <summary>
        /// Fills groupID with the policy group's ID for a slot; the caller supplies a StringBuilder
        /// whose capacity is GROUP_ID_LENGTH, and a false return means the slot has no ID to try.
        /// </summary>
        [DllImport("BRILEROConfigMix.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        static private extern bool GetPMFGorupID(int index, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder groupID);
        [DllImport("BRILEROConfigMix.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        static private extern bool IsCompress();
        [DllImport("BRILEROConfigMix.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        static private extern bool IsEnableMasterPassword();
        /// <summary>
        /// Called by Unlock_Click after a typed password was accepted as the master password,
        /// pairing it with the master name read from the archive so VerifyMasterPassword can find
        /// the pair next time without prompting.
        /// </summary>
        [DllImport("BRILEROConfigMix.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        static private extern bool SetMasterKeyToReg([MarshalAs(UnmanagedType.LPWStr)] StringBuilder masterName, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder masterKey, bool checkExisted);
        /// <summary>
        /// Imported under a different entry point name; only bit 0x4 of the returned mask is
        /// examined, in IsPMFEnableAccessNoneEncryptedData.
        /// </summary>
        [DllImport("BRILEROConfigMix.dll", EntryPoint = "GetPMFDriverFsFilter", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        static private extern uint GetDriverFsFilter();
        /// <summary>
        /// Turns a registry byte value into text; pdwDataLen goes in as the byte count and may be
        /// updated by the library.
        /// </summary>
        [DllImport("BRILEROConfigMix.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        static private extern bool DecryptPassword(byte[] pbData, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pdwDecrypt, ref int pdwDataLen);

        /// <summary>
        /// wParam marker that identifies a drive add/remove notice inside the registered
        /// burn-or-copy message; an lParam at or above DROPORDRAGVALUE means add, below means
        /// remove.
        /// </summary>
        private const int MESSAGE_DROPORDRAGMARK = 1111;
        private const int DROPORDRAGVALUE = 10000;
        /// <summary>
        /// Maximum file name length handed to every DirectoryInfoItem or FileInfoItem built where
        /// no device-specific limit is looked up, and to the XML loader in DecryptFiles.
        /// </summary>
        private const int FILE_NAME_LENGTH_USB_DEFAULT = 200;
        /// <summary>
        /// These ids are compared directly with the raw msg value in WndProc, unlike the two ids
        /// registered by name: enable is BASE + 25 = 1149 and disable is BASE + 24 = 1148.
        /// </summary>
        private const uint BRILERO_MSG_BASE = 1124;
        private const uint BRILERO_MSG_DISABLE_BURN_BUTTON = BRILERO_MSG_BASE + 24;
        private const uint BRILERO_MSG_ENABLE_BURN_BUTTON = BRILERO_MSG_BASE + 25;
        /// <summary>
        /// Burn button artwork swapped by UpdateBurnButtonImage, which only acts in one-drive mode.
        /// </summary>
        private const string strLocalBurn = "pack://application:,,,/ClassicBurn;component/Resources/Art/local_burn.PNG";
        private const string strLocalBurnDisable = "pack://application:,,,/ClassicBurn;component/Resources/Art/local_burn_Disable.PNG";

        /// <summary>
        /// IsGroupPermit walks slots 0 through GROUP_COUNT - 1; GROUP_ID_LENGTH is the buffer
        /// capacity for each ID.
        /// </summary>
        private const int GROUP_COUNT = 100;
        private const int GROUP_ID_LENGTH = 100;
        /// <summary>
        /// Outcome codes for unlocking an archive: SUCCESS equals the engine's own success return
        /// and is compared with it directly, INIT means no attempt was made (master passwords
        /// disabled), and CANCEL means the user closed the password box; Unlock_Click shows no
        /// error message for INIT or CANCEL.
        /// </summary>
        private const int RESTORE_PASSWORD_RESULT_INIT = 1;
        private const int RESTORE_PASSWORD_RESULT_SUCCESS = 0;
        private const int RESTORE_PASSWORD_RESULT_ERROR = -1;
        private const int RESTORE_PASSWORD_RESULT_CANCEL = -2;

        /// <summary>
        /// Burn is the normal compilation, Ecrypt encrypts files already on the selected drive, and
        /// NULL is only the starting value of the backing field.
        /// </summary>
        public enum EditModeType
        {
            Burn = 0,
            Ecrypt = 1,
            NULL = 2
        }

        /// <summary>
        /// Starting at NULL lets the first assignment in UpdateDriveEditMode pass the equality
        /// check in the setter, so the burn button caption is set at least once.
        /// </summary>
        private EditModeType _editMode = EditModeType.NULL;

        public EditModeType EditMode
        {
            get { return _editMode; }
            set
            {
                if (value == _editMode)
                    return;
                // Any number outside the enum, such as /EditMode 7 on the command line, becomes
                // Burn; NULL (2) is defined, so it is kept and shows the Encrypt_Now caption
                // because only Burn picks Start_Now.
                _editMode = (Enum.IsDefined(typeof(EditModeType), value)) ? value : EditModeType.Burn;
                if (_editMode == EditModeType.Burn)
                    burnTxt.Text = ((string)Application.Current.FindResource("Start_Now"));
                else
                    burnTxt.Text = ((string)Application.Current.FindResource("Encrypt_Now"));
            }
        }

        /// <summary>
        /// Names used under a drive root in encrypt mode: a hidden folder holding the password file
        /// and the XML list of encrypted files; for drive "E" the list is E:\QuavoTor Encrypt
        /// Folder\QuavoTorEncryptFILES.xml.
        /// </summary>
        private static string ROXIOECRYPT_LOCAL_PATH_NAME = "QuavoTor Encrypt Folder";
        private static string ROXIOECRYPT_LOCAL_PATH = "QuavoTor Encrypt Folder\\";
        private static string ROXIOECRYPT_LOCAL_PWD_FILE_NAME = "QuavoTorEncryptPwd.bin";
        private static string ROXIOECRYPT_LOCAL_ECRYPTED_FILES_PATH = "QuavoTorEncryptFILES.xml";

        /// <summary>
        /// True when the encrypted-file list written by EncryptDriveFileEnd exists on the selected
        /// drive; this decides whether the Decrypt banner is shown and whether encrypt mode leaves
        /// the editing buttons usable.
        /// </summary>
        private bool isNeedDecryptDriveContent()
        {
            if (CurrentSelectedDevice() == null)
                return false;
            string path = CurrentSelectedDevice().DeviceDriverPath + VALLETRA_DRIVER_INTERVAL_SYMBOL;
            return File.Exists(path + ROXIOECRYPT_LOCAL_PATH + ROXIOECRYPT_LOCAL_ECRYPTED_FILES_PATH);
        }

        /// <summary>
        /// Unlock banner state saved before encrypt mode collapses it, so EncryptDriveFileEnd can
        /// put it back.
        /// </summary>
        private Visibility _unlockVisibilityBak;

        /// <summary>
        /// Reads the edit mode from arguments 3 and 4, for example "app /EditFileList2 E /EditMode
        /// 1" gives Ecrypt; it runs after LoadDrivePathList because it indexes DeviceInfoItems with
        /// DriverComboBox.SelectedIndex, and a non-numeric mode makes int.Parse throw.
        /// </summary>
        private void UpdateDriveEditMode()
        {
            string[] argsEditFileList = Environment.GetCommandLineArgs();
            int mode = 0;
            if (argsEditFileList.Length >= 5 && argsEditFileList[3] == "/EditMode")
                mode = int.Parse(argsEditFileList[4]);
            EditMode = (EditModeType)mode;
            _unlockVisibilityBak = Unlock.Visibility;
            // In encrypt mode the list is filled with the drive's top-level entries; AddFiles runs
            // here on the UI thread, so its Dispatcher.Invoke calls run inline and _bAddFileEnd is
            // simply left true.
            if (EditMode == EditModeType.Ecrypt)
            {
                var pathNames = EnumDriveFiles(_deviceListMgr.DeviceInfoItems[DriverComboBox.SelectedIndex].DeviceDriverPath + VALLETRA_DRIVER_INTERVAL_SYMBOL);
                _files = pathNames.ToArray();
                AddFiles();
                Unlock.Visibility = Visibility.Collapsed;
            }
            Decrypt.Visibility = isNeedDecryptDriveContent() ? Visibility.Visible : Visibility.Collapsed; ;
            // The editing buttons are locked only when encrypt mode starts on a drive without an
            // encrypted-file list, so the compilation stays exactly the drive content gathered
            // above.
            if (EditMode == EditModeType.Ecrypt && !isNeedDecryptDriveContent())
            {
                addNewFileButton.IsEnabled = false;
                deleteFileButton.IsEnabled = false;
                removeAllButton.IsEnabled = false;
                addNewFolderButton.IsEnabled = false;
                cloudButton.IsEnabled = false;
            }

            // The Unlock and Decrypt banners may have changed visibility above, and the list
            // header height is what leaves room for them.
            AdjustListViewHeaderHeight();
        }

        /// <summary>
        /// Header height is the base plus the height of each visible banner, with 10 more when both
        /// show; if each banner were 30 high, both visible gives 24 + 30 + 30 + 10 = 94.
        /// </summary>
        void AdjustListViewHeaderHeight()
        {
            double newHeight = BaseHeaderHeight;
            bool unlockVisible = Unlock.Visibility == Visibility.Visible;
            bool decryptVisible = Decrypt.Visibility == Visibility.Visible;
            if (unlockVisible)
                newHeight += Unlock.Height;
            if (decryptVisible)
                newHeight += Decrypt.Height;
            if (unlockVisible && decryptVisible)
                newHeight += 10.0;
            // A Hidden element still occupies layout space in WPF, so Unlock is collapsed when
            // only Decrypt is shown.
            if (!unlockVisible && decryptVisible)
                Unlock.Visibility = Visibility.Collapsed;
            SetListViewHeaderHeight(newHeight);
        }

        /// <summary>
        /// Lists only the top level of a drive root, skipping the secure folder by name; the
        /// attribute test keeps an entry only when every attribute it has is ReadOnly, Directory or
        /// Archive, so a Directory|Hidden folder such as the hidden encrypt folder gives Directory
        /// ≠ Directory|Hidden and is left out.
        /// </summary>
        public static List<string> EnumDriveFiles(string strDrivePath)
        {
            var pathNames = new List<string>();
            var files_info = new System.IO.DirectoryInfo(strDrivePath);
            foreach (var subDir in files_info.GetDirectories())
                if (subDir.Name != VALLETRA_LOCAL_FOLDER_PATH_NAME && (subDir.Attributes & (FileAttributes.ReadOnly | FileAttributes.Directory | FileAttributes.Archive)) == subDir.Attributes)
                    pathNames.Add(subDir.FullName);
            foreach (var file in files_info.GetFiles())
                if ((file.Attributes & (FileAttributes.ReadOnly | FileAttributes.Directory | FileAttributes.Archive)) == file.Attributes)
                    pathNames.Add(file.FullName);
            return pathNames;
        }

        /// <summary>
        /// Prompts for a new password (cancel or empty returns false and EncryptDriveFile stops
        /// before touching any file), keeps it in _passwordEncrypt for the worker, creates the
        /// encrypt folder if needed and saves the password through FileEncryption; the file is
        /// hidden only when the save succeeded.
        /// </summary>
        private bool EncryptPasswordFile()
        {
            var pwdWnd = new PwdNewBox();
            bool result = (bool)pwdWnd.ShowDialog();
            if (!result || pwdWnd.passwordBox.Password == string.Empty)
                return false;
            _passwordEncrypt = pwdWnd.passwordBox.Password;
            string destPath = _deviceListMgr.DeviceInfoItems[DriverComboBox.SelectedIndex].DeviceDriverPath + VALLETRA_DRIVER_INTERVAL_SYMBOL + ROXIOECRYPT_LOCAL_PATH;
            if (!Directory.Exists(destPath))
                Directory.CreateDirectory(destPath);

            // Setting Hidden keeps the folder out of EnumDriveFiles, whose attribute filter
            // rejects hidden entries.
            File.SetAttributes(destPath, FileAttributes.Hidden);
            StringBuilder pwd = new StringBuilder(_passwordEncrypt);
            StringBuilder pwdFilePath = new StringBuilder(destPath + ROXIOECRYPT_LOCAL_PWD_FILE_NAME);
            result = FileEncryption.SaveEncryptPassword(pwd, pwdFilePath);
            if (result)
                File.SetAttributes(pwdFilePath.ToString(), FileAttributes.Hidden);
            return result;
        }
        /// <summary>
        /// Shared between the UI thread and the encryption worker: the progress dialog, its
        /// dispatcher for posting progress, and the cancel flag written by the dialog's Cancel
        /// handler and polled by the worker.
        /// </summary>
        ProgressWindow _encryptProgressBar = null;
        Dispatcher _progressBarDispatcher = null;
        bool _isProgressBarClosed = false;
        /// <summary>
        /// Runs on the worker thread: each file is encrypted through FileEncryption with a ".tmp"
        /// companion path and the password from EncryptPasswordFile, directories are recursed into,
        /// and failed files plus everything met after a cancel go to _encryptRemainFileItems; every
        /// path returns true, so EncryptDriveFileEnd runs even after a cancel.
        /// </summary>
        private bool EncryptDriveFiles(FileSystemInfoItems fileItems)
        {
            foreach (var item in fileItems)
            {
                // After a cancel the rest of this level is recorded as not encrypted, whole
                // directories included, without being opened.
                if (_isProgressBarClosed)
                {
                    _encryptRemainFileItems.Add(item);
                    continue;
                }
                if (item is QuaneMex.DataSourceFactory.DirectoryInfoItem)
                    EncryptDriveFiles(item.FileSystemInfoItemList);
                else if (item is QuaneMex.DataSourceFactory.FileInfoItem)
                {
                    bool ret = FileEncryption.EncryptDriveFile(new StringBuilder(item.FileFullName), new StringBuilder(item.FileFullName + ".tmp"), new StringBuilder(_passwordEncrypt));
                    if (!ret)
                        _encryptRemainFileItems.Add(item);
                    // BeginInvoke rather than Invoke: the UI thread may be sitting in
                    // EncryptThread.Join inside the Cancel handler, and a blocking Invoke would
                    // then never return; each file adds 1, matching the dialog maximum counted by
                    // GetAllFiles.
                    if (!_isProgressBarClosed)
                        _progressBarDispatcher.BeginInvoke(new Action(() => { _encryptProgressBar.Progress += 1.0; }));
                }
            }
            return true;
        }

        /// <summary>
        /// Flattens the tree depth-first into its files only, directories themselves not counted; a
        /// volume holding a.txt and folder F with b and c yields three entries.
        /// </summary>
        private void GetAllFiles(FileSystemInfoItems fileItems, ref List<FileInfoItem> fileList)
        {
            foreach (var item in fileItems)
            {
                if (item is QuaneMex.DataSourceFactory.DirectoryInfoItem)
                    GetAllFiles(item.FileSystemInfoItemList, ref fileList);
                else if (item is QuaneMex.DataSourceFactory.FileInfoItem)
                    fileList.Add(item as FileInfoItem);
            }
        }

        /// <summary>
        /// Runs on the UI thread after the worker has joined: items that were not encrypted are
        /// dropped from the volume tree, and the rest is saved as the "Add" list in the encrypt
        /// folder, the file that isNeedDecryptDriveContent detects and DecryptFiles loads.
        /// </summary>
        private void EncryptDriveFileEnd()
        {
            DeviceInfoItem driver = _deviceListMgr.DeviceInfoItems[DriverComboBox.SelectedIndex];
            foreach (var item in _encryptRemainFileItems)
                driver.VolumeDirectory.FileSystemInfoItemList.Remove(item);
            _encryptRemainFileItems.Clear();
            string path = driver.DeviceDriverPath + VALLETRA_DRIVER_INTERVAL_SYMBOL + ROXIOECRYPT_LOCAL_PATH + ROXIOECRYPT_LOCAL_ECRYPTED_FILES_PATH;
            FileListDataMgr fileListMgr = FileListDataMgr.GetFileListDataMgrInstance();
            fileListMgr.SaveFileListToXml(path, driver.VolumeDirectory, "Add");

            // Clears the removable entries from the compilation while still in encrypt mode, then
            // the mode switch changes the button caption back to Start_Now and the banners are
            // recomputed for the drive's new state.
            RemoveAll_Click(null, null);
            EditMode = EditModeType.Burn;
            Decrypt.Visibility = isNeedDecryptDriveContent() ? Visibility.Visible : Visibility.Collapsed;
            Unlock.Visibility = _unlockVisibilityBak;
            AdjustListViewHeaderHeight();
        }

        /// <summary>
        /// Items not encrypted in the current pass; filled by the worker and read and cleared on
        /// the UI thread only after the worker has been joined.
        /// </summary>
        List<FileSystemInfoItem> _encryptRemainFileItems = new List<FileSystemInfoItem>();
        /// <summary>
        /// Order matters: the password is saved first, the dialog maximum is the flattened file
        /// count, and the worker starts from the dialog's Load event so the dispatcher exists
        /// before progress is posted.
        /// </summary>
        private void EncryptDriveFile()
        {
            if (!EncryptPasswordFile())
                return;

            DeviceInfoItem driver = _deviceListMgr.DeviceInfoItems[DriverComboBox.SelectedIndex];
            List<FileInfoItem> fileList = new List<FileInfoItem>();
            GetAllFiles(driver.VolumeDirectory.FileSystemInfoItemList, ref fileList);
            _encryptProgressBar = new ProgressWindow(0, fileList.Count);
            _progressBarDispatcher = _encryptProgressBar.Dispatcher;
            _isProgressBarClosed = false;
            bool encryptResult = false;
            Thread EncryptThread = new Thread(() =>
            {
                encryptResult = EncryptDriveFiles(driver.VolumeDirectory.FileSystemInfoItemList);
                if (!_isProgressBarClosed)
                    _progressBarDispatcher.BeginInvoke(new Action(() => { _encryptProgressBar.Close(); }));
            });
            // Cancel sets the flag and then waits for the worker, which stops at its next item;
            // the worker closes the dialog itself only when no cancel happened.
            _encryptProgressBar.Cancel += (s, args) => { _isProgressBarClosed = true; EncryptThread.Join(); };
            _encryptProgressBar.Load += (s, args) => { EncryptThread.Start(); };
            _encryptProgressBar.Owner = this;
            _encryptProgressBar.ShowDialog();
            // ShowDialog returns when the dialog closes, but the worker may still be finishing, so
            // Join makes encryptResult and _encryptRemainFileItems final before they are read.
            EncryptThread.Join();

            if (encryptResult)
                EncryptDriveFileEnd();
        }

        /// <summary>
        /// Loads the encrypted-file list saved by EncryptDriveFileEnd and the stored password from
        /// the hidden password file, then opens DecryptFilesWnd with both; if either load fails
        /// nothing is shown.
        /// </summary>
        private void DecryptFiles()
        {
            DeviceInfoItem driver = _deviceListMgr.DeviceInfoItems[DriverComboBox.SelectedIndex];
            string path = driver.DeviceDriverPath + VALLETRA_DRIVER_INTERVAL_SYMBOL + ROXIOECRYPT_LOCAL_PATH + ROXIOECRYPT_LOCAL_ECRYPTED_FILES_PATH;
            FileListDataMgr fileListMgr = FileListDataMgr.GetFileListDataMgrInstance();
            DirectoryInfoItem files = fileListMgr.LoadFileListFromXML(path, FILE_NAME_LENGTH_USB_DEFAULT, "Add", driver.DeviceDriverPath);
            if (files != null)
            {
                string passwordFilePath = CurrentSelectedDevice().DeviceDriverPath + VALLETRA_DRIVER_INTERVAL_SYMBOL + ROXIOECRYPT_LOCAL_PATH + ROXIOECRYPT_LOCAL_PWD_FILE_NAME;
                StringBuilder passwordBuffer = new StringBuilder(100);
                if (FileEncryption.LoadEncryptPassword(passwordBuffer, new StringBuilder(passwordFilePath)))
                {
                    var wnd = new DecryptFilesWnd(files, passwordBuffer.ToString());
                    wnd.Owner = this;
                    wnd.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Compares the typed password with the stored one as plain strings; a mismatch or a
        /// missing password file shows a warning and stops, and only a match reaches DecryptFiles,
        /// which reads the password again for the decrypt window.
        /// </summary>
        private void Decrypt_Click(object sender, RoutedEventArgs e)
        {
            var pwdWnd = new RBPWBox();
            bool result = (bool)pwdWnd.ShowDialog();
            if (!result)
                return;
            string password = pwdWnd.passwordBox.Password;
            string passwordFilePath = CurrentSelectedDevice().DeviceDriverPath + VALLETRA_DRIVER_INTERVAL_SYMBOL + ROXIOECRYPT_LOCAL_PATH + ROXIOECRYPT_LOCAL_PWD_FILE_NAME;
            StringBuilder passwordBuffer = new StringBuilder(100);
            if (FileEncryption.LoadEncryptPassword(passwordBuffer, new StringBuilder(passwordFilePath)))
            {
                if (password != passwordBuffer.ToString())
                {
                    MessageBox.Show(((string)Application.Current.FindResource("MB_INCORRECT_PASSWORD")), "QuavoTor SafeMedia", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else
            {
                MessageBox.Show("password file lost", "QuavoTor SafeMedia", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DecryptFiles();
        }
        #endregion dllimport

        #region ui
        /// <summary>
        /// Drive indexes that other processes report through WndProc; FindSelectDriver treats a
        /// listed drive as busy and UpdateControlsStatus then disables every control. Being static,
        /// the list is shared by all windows of the process.
        /// </summary>
        private static List<int> selectDrivers = new List<int>();

        private string _passwordEncrypt;
        /// <summary>
        /// Appended to a one-letter drive path, so "E" becomes "E:\"; some calls append only ":"
        /// instead.
        /// </summary>
        private static string VALLETRA_DRIVER_INTERVAL_SYMBOL = ":\\";
        /// <summary>
        /// Local secure-folder layout used in one-drive mode: the archive sits at
        /// &lt;drive&gt;:\QuavoTor Secure Folder\Data\, and EnumDriveFiles skips this folder by
        /// name.
        /// </summary>
        private static string VALLETRA_LOCAL_FOLDER_PATH_NAME = "QuavoTor Secure Folder";
        private static string VALLETRA_LOCAL_FOLDER_PATH = "QuavoTor Secure Folder\\";
        private static string VALLETRA_LOCAL_DATA_FOLDER = "Data\\";
        private static string VALLETRA_DISC_ARCHIVE_FOLDER = "QuavoTorBurn\\";
        /// <summary>
        /// The data file's presence is what isNeedDecrypt tests; the index file is what
        /// Unlock_Click opens.
        /// </summary>
        private static string VALLETRA_ARCHIVE_DATA_FILE = "QuavoTor.bin";
        private static string VALLETRA_ARCHIVE_INDEX_FILE = "QuavoTorBurn.RBI";
        /// <summary>
        /// Key under HKEY_CURRENT_USER read for the product's DisplayName in the constructor and
        /// for the MasterKey subkey in VerifyMasterPassword.
        /// </summary>
        private static string REG_BRILERO_PATH = "Software\\QuavoTor\\QuavoTor SafeMedia";
        /// <summary>
        /// Id registered in OnLoaded for the burn-or-copy notice that WndProc decodes into
        /// selectDrivers.
        /// </summary>
        public static uint _nMsgDeviceBurnOrCopyNumberGet;
        /// <summary>
        /// Set by LoadDrivePathList for /EditFileList2; changes archive paths, how the file list is
        /// loaded and the removal and rename rules.
        /// </summary>
        private bool bOneDriverMode = false;

        /// <summary>
        /// Registered id broadcast with WINDOW_HIDE on load and WINDOW_SHOW on close.
        /// </summary>
        public static uint SendMessageID;
        /// <summary>
        /// Latched by the disable message and cleared by the enable message; while set,
        /// UpdateBurnBtnStatus keeps the burn button off and UpdateBurnButtonImage changes nothing.
        /// </summary>
        private bool burnBtnMustBeDisabled = false;
        /// <summary>
        /// Paths waiting for AddFiles, set by the folder dialog, a drop, or the drive listing in
        /// encrypt mode.
        /// </summary>
        private string[] _files;
        /// <summary>
        /// Modal progress dialog for adding or loading; ModifyProgress closes it and sets the field
        /// back to null.
        /// </summary>
        private AddFileProgressBar _addFileProgressBar;

        /// <summary>
        /// Only work that needs no device happens here: cloud button visibility, the window icon,
        /// and the product name from the registry when that value exists; everything else waits for
        /// Loaded.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            ShowCloudButton();
            Uri uri = new Uri("pack://application:,,,/Resources/Art/quanemex.ico", UriKind.RelativeOrAbsolute);
            Icon = BitmapFrame.Create(uri);
            // Icon of the running executable, used by the cloud picker; OpenPicker extracts it
            // again if it is null.
            _cloudIcon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);

            string productName = Registry.GetValue("HKEY_CURRENT_USER\\" + REG_BRILERO_PATH, "DisplayName", null) as string;
            if (productName != null)
                productNameLabel.Content = productName;

            Loaded += OnLoaded;
        }

        /// <summary>
        /// Registers both message ids, broadcasts WINDOW_HIDE to other windows listening for
        /// SendMessageID, wires list and tree events and refreshes the UI against the static empty
        /// volume; the drive controls stay hidden until the device list loads.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            SendMessageID = RegisterWindowMessage("Valletra Burn Driver Message Deliver");
            _nMsgDeviceBurnOrCopyNumberGet = RegisterWindowMessage("BRILERO send Changed BurnOrCopy Number");
            QuaneMex.Windows.Interop.Win32.SendNotifyMessage((IntPtr)HWND_BROADCAST, SendMessageID, (IntPtr)0, (IntPtr)WINDOW_HIDE);
            InitFileBurnListActions();
            InitVolumeDataTreeActions();
            UpdateUI();

            Decrypt.Visibility = Visibility.Hidden;
            DriverComboBox.Visibility = Visibility.Hidden;
            DummyWaitComboBox.Visibility = Visibility.Hidden;
            ejectButton.Visibility = Visibility.Hidden;
            Unlock.Visibility = Visibility.Hidden;
            // Initial cloud state from policy; UpdateAddFileFolderCloudBtnStatus recomputes it
            // once a drive is shown.
            cloudButton.IsEnabled = !IsPMFDisableCloud();

            // This timer was introduced as a workaround to fix the following problem: if the cmd arg was set to show/burn a certain drive,
            // known as _lastVolume, the previous whole screen were loaded with drive information. To eliminate interface clutter,
            // timer is applied before LoadDrivePathList() which will only change file list after waiting for 10ms.
            DispatcherTimer t = new DispatcherTimer();
            t.Interval = new TimeSpan(0, 0, 0, 0, 10);
            // One-shot: the tick handler stops the timer before loading, so the load runs once.
            t.Tick += new EventHandler(LoadDrivePathListTimerTick);
            t.IsEnabled = true;
            t.Start();
        }

        /// <summary>
        /// LoadDrivePathList must run first because UpdateDriveEditMode reads the combo selection;
        /// the encrypted-removal policy flags are read last, so until this tick they are false and
        /// CanRemove refuses encrypted items.
        /// </summary>
        void LoadDrivePathListTimerTick(object sender, EventArgs e)
        {
            ((DispatcherTimer)sender).Stop();
            LoadDrivePathList();
            UpdateDriveEditMode();
            _isSupportRemoveEncryptedDataDisc = IsSupportRemoveEncryptedDataDisc();
            _isSupportRemoveEncryptedDataUSB = IsSupportRemoveEncryptedDataUSB();
        }

        /// <summary>
        /// Falls back to the static volume root when nothing has been selected; OnItemSelected
        /// writes the backing field directly for directories picked in the tree.
        /// </summary>
        private DirectoryInfoItem _currentSelectedDirectory;
        public DirectoryInfoItem CurrentSelectedDirectory
        {
            get
            {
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

        /// <summary>
        /// The window handle exists only from this point, so the hook for registered and custom
        /// messages is added here.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            source.AddHook(WndProc);
        }

        /// <summary>
        /// Handles three kinds of message and never sets handled, returning zero, so every message
        /// still reaches default processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // lParam carries a drive index times 100, offset by DROPORDRAGVALUE when the drive
            // becomes busy: 10300 adds index 3 and 300 removes index 3; any remainder below 100 is
            // dropped by integer division.
            if (msg == _nMsgDeviceBurnOrCopyNumberGet && wParam.ToInt32() == MESSAGE_DROPORDRAGMARK)
            {
                int index = 0;
                int i = lParam.ToInt32();
                if (i >= DROPORDRAGVALUE)
                {
                    index = (i - DROPORDRAGVALUE) / 100;
                    if (!selectDrivers.Contains(index))
                        selectDrivers.Add(index);
                }
                else
                {
                    index = i / 100;
                    selectDrivers.Remove(index);
                }
            }

            // wParam is a drive number counted from 'A' (65), so 4 gives 'E'; the message is acted
            // on only when that letter equals the selected device's one-letter DeviceDriverPath.
            if (msg == BRILERO_MSG_ENABLE_BURN_BUTTON)
            {
                string curSelectDriver = CurrentSelectedDevice()?.DeviceDriverPath;
                char curDrvPath = Convert.ToChar(wParam.ToInt32() + 65);

                if (curDrvPath.ToString() == curSelectDriver)
                {
                    burnBtnMustBeDisabled = false;
                    UpdateBurnBtnStatus();
                }
            }
            else if (msg == BRILERO_MSG_DISABLE_BURN_BUTTON)
            {
                // With no device manager or no devices the disable latch is set whatever drive the
                // message names.
                if (_deviceListMgr == null || _deviceListMgr.DeviceInfoItems.Count == 0)
                {
                    burnBtnMustBeDisabled = true;
                    UpdateBurnBtnStatus();
                }
                else
                {
                    string curSelectDriver = CurrentSelectedDevice()?.DeviceDriverPath;
                    char curDrvPath = Convert.ToChar(wParam.ToInt32() + 65);

                    if (curDrvPath.ToString() == curSelectDriver)
                    {
                        burnBtnMustBeDisabled = true;
                        UpdateBurnBtnStatus();
                    }
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// With the certificate setting "FullDateFormat" the name is today's date as yyyy-MM-dd;
        /// otherwise it is the month name in the current culture followed by the day number without
        /// a leading zero. The static constructor calls this, so it runs when the type is first
        /// used.
        /// </summary>
        public static string GetDefaultVolumeName()
        {
            string Result = string.Empty;

            var NameDefaultType = RxCertificates.GetCertificateString("DefaultVolumeName", string.Empty);

            if (NameDefaultType == "FullDateFormat")
            {
                Result = DateTime.Now.ToString("yyyy-MM-dd");
            }
            else
            {
                string CurrCultureName = CultureInfo.CurrentCulture.Name;
                string MonthString = DateTime.Now.ToString("MMMM", new CultureInfo(CurrCultureName));
                string DateString = DateTime.Now.Day.ToString();

                Result = MonthString + " " + DateString;
            }

            return Result;
        }
        /// <summary>
        /// Preview events let the list see drops and drag-overs before its child elements handle
        /// them.
        /// </summary>
        private void InitFileBurnListActions()
        {
            FileBurnList.PreviewDrop += FileBurnList_Drop;
            FileBurnList.PreviewDragOver += FileBurnList_DragOver;
            FileBurnList.MouseDoubleClick += FileBurnList_MouseDoubleClick;
            FileBurnList.MouseDown += FileBurnList_MouseDown;
            FileBurnList.MouseLeftButtonDown += FileBurnList_LeftMouseDown;
            FileBurnList.SelectionChanged += FileBurnList_SelectionChanged;
        }

        private void InitVolumeDataTreeActions()
        {
            VolumeDataTree.MouseLeftButtonDown += VolumeDataTree_MouseDown;
            VolumeDataTree.KeyDown += VolumeDataTree_KeyDown;
            // The tree is bound to the static root, whose single child is the volume item that
            // each list refresh clears and adds back.
            VolumeDataTree.DataContext = _rootFileListDirectory;
        }

        /// <summary>
        /// Clicking the tree ends any rename; F2 below starts one.
        /// </summary>
        private void VolumeDataTree_MouseDown(object sender, MouseEventArgs e)
        {
            SetCurrentItemInEditMode(false);
        }

        private void VolumeDataTree_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2)
            {
                SetCurrentItemInEditMode(true);
            }
        }

        /// <summary>
        /// Items marked not editable are ignored; the parameter hides the EditMode property inside
        /// this method and means rename on or off, not the burn or encrypt mode.
        /// </summary>
        private void SetCurrentItemInEditMode(bool EditMode)
        {
            if ((VolumeDataTree.SelectedItem is QuaneMex.DataSourceFactory.FileSystemInfoItem) && !(VolumeDataTree.SelectedItem as QuaneMex.DataSourceFactory.FileSystemInfoItem).IsEditable)
            {
                return;
            }
            if (VolumeDataTree.SelectedItem is QuaneMex.DataSourceFactory.DirectoryInfoItem)
            {
                var Item = (DirectoryInfoItem)VolumeDataTree.SelectedItem;
                Item.IsTreeViewInEditMode = EditMode;
            }
            else if (VolumeDataTree.SelectedItem is FileInfoItem)
            {
                (VolumeDataTree.SelectedItem as FileInfoItem).IsTreeViewInEditMode = EditMode;
            }
        }

        /// <summary>
        /// Shows a placeholder combo with the Loading_device text only while the real combo is
        /// still empty.
        /// </summary>
        public void onStartLoadingDeviceList()
        {
            if (DriverComboBox.Items.Count == 0)
            {
                DriverComboBox.Visibility = Visibility.Hidden;
                DummyWaitComboBox.Visibility = Visibility.Visible;
                DummyWaitComboBox.Items.Clear();
                DummyWaitComboBox.Items.Insert(0, ((string)Application.Current.FindResource("Loading_device")));
                DummyWaitComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// On the first completed load, command-line argument 2 names the drive to select; a
        /// negative index leaves the combo as it is, and an empty list leaves the placeholder
        /// showing device_Not_Found.
        /// </summary>
        public void onLoadingDeviceListComplete(int selectedIndex)
        {
            if (DriverComboBox.Items.Count > 0)
            {
                DriverComboBox.Visibility = Visibility.Visible;
                DummyWaitComboBox.Visibility = Visibility.Hidden;
                ejectButton.Visibility = Visibility.Visible;
                if (firstTimeLoading)
                {
                    string[] args = Environment.GetCommandLineArgs();
                    if (args.Length > 2)
                    {
                        selectedIndex = DeviceListMgr.GetDeviceListMgrInstance().GetDriverIndex(args[2]);
                    }
                    firstTimeLoading = false;
                }
                if (selectedIndex >= 0)
                {
                    DriverComboBox.SelectedIndex = selectedIndex;
                }
            }
            else
            {
                DummyWaitComboBox.Items.Clear();
                DummyWaitComboBox.Items.Insert(0, ((string)Application.Current.FindResource("device_Not_Found")));
                DummyWaitComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// One-drive mode builds the device manager for the single path given, selects it and
        /// refreshes through the selection-changed handler; otherwise the manager loads devices
        /// asynchronously and the list is refreshed straight away, possibly before any device is
        /// selected.
        /// </summary>
        private void LoadDrivePathList()
        {
            string[] argsEditFileList = Environment.GetCommandLineArgs();
            if (argsEditFileList.Length >= 3 && argsEditFileList[1] == "/EditFileList2")
            {
                bOneDriverMode = true;
                _deviceListMgr = DeviceListMgr.GetDeviceListMgrInstance(argsEditFileList[2]);

                DriverComboBox.ItemsSource = _deviceListMgr.DeviceInfoItems;
                DriverComboBox.SelectedValuePath = "DriveIndex";
                DriverComboBox.DisplayMemberPath = "DisplayDirverName";
                DriverComboBox.SelectedIndex = 0;
                CompilationTitle.Content = ((string)Application.Current.FindResource("Disk_Compilation"));
                UpdateBurnButtonImage();
            }
            else
            {

                _deviceListMgr = DeviceListMgr.GetDeviceListMgrInstance();
                _deviceListMgr.initMessageHandler(this);
                DriverComboBox.ItemsSource = _deviceListMgr.DeviceInfoItems;
                DriverComboBox.SelectedValuePath = "DriveIndex";
                DriverComboBox.DisplayMemberPath = "DisplayDirverName";
                _deviceListMgr.startLoadingDeviceList();
                UpdateMainContextFileList();
            }

            // Sends the burn command in Burn_Click; it is created in both modes.
            _messageManager = new ClassicQuaneMex.DataSourceFactory.CommandBurnerMessager();
        }

        /// <summary>
        /// Only one-drive mode swaps the artwork, and only when the latch is off, picking the
        /// enabled or disabled image from the button's current state.
        /// </summary>
        private void UpdateBurnButtonImage()
        {
            if (burnBtnMustBeDisabled == true)
                return;

            if (bOneDriverMode == true)
            {
                if (burnButton.IsEnabled == true)
                    burnImage.Source = Util.GetBitmapImageAsUri(strLocalBurn, false);
                else
                    burnImage.Source = Util.GetBitmapImageAsUri(strLocalBurnDisable, false);
            }
        }

        /// <summary>
        /// Switching drives: in normal mode a drive holding plain data is refused when policy
        /// forbids unencrypted access, a message is shown, and the first other drive that is blank
        /// or holds an archive is selected instead, which re-enters this handler; if none qualifies
        /// the refused drive stays selected.
        /// </summary>
        private void DriverComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DriverComboBox.Items.Count <= 0)
                return;

            // Setting SelectedIndex here also raises this handler again for the new item.
            if (DriverComboBox.SelectedItem == null && DriverComboBox.Items.Count > 0)
                DriverComboBox.SelectedIndex = 0;


            bool bDiskEmpty = false;
            var device = DriverComboBox.SelectedItem as DeviceInfoItem;
            if (device != null)
            {
                bDiskEmpty = (device.MediaState & Device.MediaIsBlank) != 0;
            }

            if (!bOneDriverMode && !bDiskEmpty && !isNeedDecrypt(device) && !IsPMFEnableAccessNoneEncryptedData())
            {
                if (device != null)
                    MessageBox.Show(((string)Application.Current.FindResource("MB_NO_READPERMISSION")), device.DisplayDirverName, MessageBoxButton.OK);

                for (int ix = 0; ix < DriverComboBox.Items.Count; ix++)
                {
                    if (ix != DriverComboBox.SelectedIndex)
                    {
                        var dev = DriverComboBox.Items[ix] as DeviceInfoItem;
                        if (dev != null)
                        {
                            bDiskEmpty = (dev.MediaState & Device.MediaIsBlank) != 0;
                            if (bDiskEmpty || isNeedDecrypt(dev))
                            {
                                DriverComboBox.SelectedIndex = ix;
                                break;
                            }
                        }
                    }
                }
            }

            // Keeps the manager's current item in step with the combo before lists are saved and
            // reloaded.
            _deviceListMgr.View.MoveCurrentToPosition(DriverComboBox.SelectedIndex);
            if (bOneDriverMode)
            {
                UpdateMainContextFileListForOneDriverMode();
            }
            else
            {
                // The manager saves every device's list before the new drive's list is built, so
                // edits made on the previous drive are kept.
                _deviceListMgr.SaveFileListForEachDevice();
                UpdateMainContextFileList();
            }

            UpdateUI();
        }

        /// <summary>
        /// Bit 0x4 set in the filter mask forbids access to unencrypted data: a mask of 0x5 gives
        /// false, 0x1 gives true.
        /// </summary>
        private bool IsPMFEnableAccessNoneEncryptedData()
        {
            return (GetDriverFsFilter() & 0x4) == 0;
        }

        /// <summary>
        /// Each scale label shows its grid column times one tenth of the scale in MB; for
        /// 734,003,200 bytes the step is 700 / 10 = 70, so column 3 reads "210MB". When the used
        /// bytes exceed capacity the scale stretches to them, and with no device or capacity the
        /// fallback value gives 4505 / 10 = 450 MB per column.
        /// </summary>
        private void AdjustIndicate()
        {
            DeviceInfoItem dev = DriverComboBox.SelectedItem as DeviceInfoItem;
            ulong indicateMax = 4724464026;
            if (dev != null)
            {
                if (dev.MediaCapacity != 0)
                {
                    if (dev.MediaBytesUsed < dev.MediaCapacity)
                    {
                        indicateMax = dev.MediaCapacity;
                    }
                    else
                    {
                        indicateMax = dev.MediaBytesUsed;
                    }
                }
            }


            for (int i = 0; i < discIndicateLine.Children.Count; i++)
            {
                TextBlock textBlock = discIndicateLine.Children[i] as TextBlock;

                long factor = ((long)indicateMax / 1024 / 1024) / 10;
                textBlock.Text = Convert.ToString(factor * Grid.GetColumn(textBlock)) + "MB";

                if (i != 0)
                    textBlock.Margin = new Thickness(-20, 0, 0, 0);
            }
        }

        /// <summary>
        /// Used bytes are the compilation size, plus the volume already on the media in one-drive
        /// mode or when an archive exists; for example capacity 1000, used 1250 and DiscVolumeSize
        /// 500 give free 0, original 0.4, added 100 and exceed 0.8, while used 250 gives free 750
        /// and added 25.
        /// </summary>
        private void UpdateAddedFileSizePercentage()
        {
            var device = DriverComboBox.SelectedItem as DeviceInfoItem;
            if (device != null)
            {
                if (device.MediaCapacity != 0)
                {
                    if (bOneDriverMode || isNeedDecrypt())
                        device.MediaBytesUsed = (ulong)_tempVolumeItem.GetTotalSize() + device.DiscVolumeSize;
                    else
                        device.MediaBytesUsed = (ulong)_tempVolumeItem.GetTotalSize();

                    // Media that cannot be written and had no original free space is shown as
                    // completely full.
                    if ((device.MediaBytesOriginalFree == 0) && (!MediaCanBurn(device.MediaState, device.MediaType, device.FormatType)))
                    {
                        device.MediaBytesUsed = device.MediaCapacity;
                        device.AddedPercentage = 100.000;
                        device.OriginalPercentage = 1.000;
                        device.ExceedPercentage = 1.000;
                    }
                    else if (device.MediaCapacity < device.MediaBytesUsed)
                    {
                        device.MediaBytesFree = 0;
                        device.OriginalPercentage = (device.DiscVolumeSize / (double)device.MediaBytesUsed);

                        device.AddedPercentage = 100.000;
                        device.ExceedPercentage = (double)device.MediaCapacity / (double)device.MediaBytesUsed;
                    }
                    else
                    {
                        device.MediaBytesFree = device.MediaCapacity - device.MediaBytesUsed;
                        device.OriginalPercentage = device.MediaBytesUsed > 0 ? (device.DiscVolumeSize / (double)device.MediaBytesUsed) : 0;

                        device.AddedPercentage = ((double)device.MediaBytesUsed) * 100 / device.MediaCapacity;
                        device.ExceedPercentage = 1.000;
                    }
                }
                else
                {
                    // Without a capacity the added percentage is measured against the same
                    // fallback value used by AdjustIndicate.
                    device.AddedPercentage = _tempVolumeItem.GetTotalSize() * 100 / 4724464026L;
                    device.OriginalPercentage = 0;
                    device.ExceedPercentage = 1.000;
                }
            }

            AdjustIndicate();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window has its own title bar, so dragging is started by hand.
            DragMove();
        }

        /// <summary>
        /// Saves every device's list, unregisters the cloud providers so a later window registers
        /// them again, clears the compilation in encrypt mode, closes, and then tells other windows
        /// to show again.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_deviceListMgr != null)
                _deviceListMgr.SaveFileListForEachDevice();
            foreach (var item in _pickerCreatorList)
                PickerManager.Instance.UnRegisterPickerCreator(item);
            _pickerCreatorList.Clear();
            if (EditMode == EditModeType.Ecrypt)
                RemoveAll_Click(null, null);
            Close();
            ShowAllValletraWindow();
        }

        private bool firstTimeLoading = true;

        private bool _bAddFileEnd = true;

        /// <summary>
        /// In encrypt mode only paths on the selected drive are accepted, judged by the first
        /// DeviceDriverPath.Length characters: with drive "E", "E:\a.txt" passes and "C:\x" fails;
        /// callers test only the first path, and every path passes in Burn mode.
        /// </summary>
        private bool FilesAddEnable(string filePath)
        {
            if (EditMode == EditModeType.Ecrypt)
            {
                var drivePath = DriverComboBox.SelectedItem as DeviceInfoItem;
                if (drivePath != null)
                {
                    string pathName = filePath.Substring(0, drivePath.DeviceDriverPath.Length);
                    return pathName == drivePath.DeviceDriverPath;
                }
            }
            return true;
        }

        /// <summary>
        /// Each chosen file goes into the current directory and into the user list, so it survives
        /// a drive switch when UpdateMainContextFileList merges the user list back; the size check
        /// runs after JudgeStart, and a refusal adds nothing.
        /// </summary>
        private void AddNewFile_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.Multiselect = true;
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (!FilesAddEnable(openFileDialog.FileNames[0]))
                    return;
                List<FileInfo> fileInfoList = new List<FileInfo>();
                CurrentSelectedDirectory.JudgeStart(openFileDialog.FileNames.Length, false);
                _userFileListDirectory.JudgeStart(openFileDialog.FileNames.Length, false);
                float totalSize = 0;

                FileInfo item;
                foreach (string file in openFileDialog.FileNames)
                {
                    item = new FileInfo(file);
                    totalSize += (float)item.Length;

                    if (item != null)
                    {
                        fileInfoList.Add(item);
                    }
                }

                bool result = AddedFolderAndFilesSizeIsSuitable(totalSize);
                if (!result)
                    return;
                CurrentSelectedDirectory.AddFiles(fileInfoList, false, _removeFileListDirectory);
                _userFileListDirectory.AddFiles(fileInfoList, false, _removeFileListDirectory);
                UpdateRemoveFileList();

                // A name the media cannot accept leaves a count difference that must be pushed up
                // to every ancestor.
                if (CurrentSelectedDirectory.InvalidFileCountDifference != 0)
                    UpUpdateInvalidFileCount(CurrentSelectedDirectory);

                UpdateCurrentFileList();
            }
            UpdateUI();
        }

        /// <summary>
        /// One folder path becomes _files, ModifyProgress animates the bar on one task while
        /// AddFiles adds on another, and ShowDialog blocks until ModifyProgress closes the bar; Max
        /// 10000 lets the label show Value / 100 as a whole percent.
        /// </summary>
        private void AddNewFolder_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            if (folderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;
            _files = new string[1];
            _files[0] = folderDialog.SelectedPath;
            _addFileProgressBar = new AddFileProgressBar();
            _addFileProgressBar.Left = this.Left + (this.Width - _addFileProgressBar.Width) / 2;
            _addFileProgressBar.Top = this.Top + (this.Height - _addFileProgressBar.Height) / 2;
            _addFileProgressBar.Value = 0;
            _addFileProgressBar.Max = 10000;
            _bAddFileEnd = false;
            var addFileTask = new Task(ModifyProgress);
            addFileTask.Start();
            var getFilesTask = new Task(AddFiles);
            getFilesTask.Start();
            _addFileProgressBar.ShowDialog();
        }

        /// <summary>
        /// Skipped entirely when the policy compresses and no archive is present; otherwise it
        /// refuses only when the media already holds data and the new total exceeds the free bytes,
        /// so blank media is never refused here and an overflow only shows in the usage bar.
        /// </summary>
        private bool AddedFolderAndFilesSizeIsSuitable(float totalSize)
        {
           if (IsCompress() && !isNeedDecrypt())
                return true;
            else
            {
                var device = DriverComboBox.SelectedItem as DeviceInfoItem;
                if (device != null)
                {
                    if ((device.MediaBytesOriginalUsed > 0) && (device.MediaBytesFree < totalSize))
                    {
                        MessageBox.Show(((string)Application.Current.FindResource("MB_NOT_ENOUGH_FREE_SPACE")), "QuavoTor SafeMedia", MessageBoxButton.OK);
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Delete key presses also come here with null arguments.
        /// </summary>
        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // With the delete button disabled only items the user added in this session can go,
            // through RemoveUserCreate.
            if (!deleteFileButton.IsEnabled)
            {
                RemoveUserCreate();
                return;
            }
            // if FileBurnList has some selected item,
            // then 'remove' operation will only remove the selected item in FileBurnList.
            if (FileBurnList.SelectedItems.Count > 0)
            {
                FileBurnList_RemoveSelectedItems();
            }
            // else 'remove' operation will only remove the selected item in VolumeDataTree.
            else
            {
                VolumeDataTree_RemoveSelectedItem();
            }
        }

        /// <summary>
        /// Nothing happens when the user list is empty, and nothing is collected in encrypt mode;
        /// selected directories are removed outright, files only when IsFileSystemItemExist finds
        /// them in the user list, and afterwards the selection returns to the same index or the new
        /// last row.
        /// </summary>
        private void RemoveUserCreate()
        {
            int nFileCount, nFolderCount;
            _userFileListDirectory.GetFileAndFolderCount(out nFileCount, out nFolderCount);
            if (nFileCount <= 0 && nFolderCount <= 0)
                return;
            FileSystemInfoItems RemovedList = new FileSystemInfoItems();
            int index = FileBurnList.SelectedIndex;
            foreach (FileSystemInfoItem item in FileBurnList.SelectedItems)
            {
                if (CanRemove(item) && EditMode != EditModeType.Ecrypt)
                {
                    RemovedList.Add(item);
                }
            }

            foreach (FileSystemInfoItem item in RemovedList)
            {
                bool bRemoved = false;
                if (item is DirectoryInfoItem)
                {
                    DirectoryInfoItem dreItem = (DirectoryInfoItem)item;
                    CurrentSelectedDirectory.InvalidFileCountDifference -= dreItem.InvalidNameFileCount;
                    _userFileListDirectory.InvalidFileCountDifference -= dreItem.InvalidNameFileCount;
                    bRemoved = true;
                }
                else
                {
                    FileInfoItem freItem = (FileInfoItem)item;
                    if (IsFileSystemItemExist(_userFileListDirectory.FileSystemInfoItemList, freItem))
                    {
                        CurrentSelectedDirectory.InvalidFileCountDifference -= (freItem.IsInvalidName ? 1 : 0);
                        _userFileListDirectory.InvalidFileCountDifference -= (freItem.IsInvalidName ? 1 : 0);
                        bRemoved = true;
                    }
                }
                if (bRemoved)
                {
                    CurrentSelectedDirectory.FileSystemInfoItemList.Remove(item);
                    _userFileListDirectory.FileSystemInfoItemList.Remove(item);
                }
            }

            if (CurrentSelectedDirectory.InvalidFileCountDifference != 0)
                UpUpdateInvalidFileCount(CurrentSelectedDirectory);

            UpdateCurrentFileList();
            if (index < FileBurnList.Items.Count)
            {
                FileBurnList.SelectedIndex = index;
            }
            else
            {
                FileBurnList.SelectedIndex = FileBurnList.Items.Count - 1;
            }
            UpdateUI();
        }
        /// <summary>
        /// Encrypted items exist on the media, so removing one is recorded in the removal tree and
        /// saved; a node without a parent sits at the top level and charges its invalid-name count
        /// to the volume root.
        /// </summary>
        private void VolumeDataTree_RemoveSelectedItem()
        {
            var fileInfoItem = VolumeDataTree.SelectedItem as FileSystemInfoItem;
            if (fileInfoItem.IsEncryptedFile)
            {
                AddRemovedItem(fileInfoItem);
                UpdateRemoveFileList();
            }

            DirectoryInfoItem parentNode;
            if (fileInfoItem is DirectoryInfoItem)
            {
                parentNode = (fileInfoItem as DirectoryInfoItem).ParentDirectory;
                if (parentNode == null)
                    parentNode = _tempVolumeItem;
                parentNode.InvalidFileCountDifference -= (fileInfoItem as DirectoryInfoItem).InvalidNameFileCount;
            }
            else
            {
                parentNode = (fileInfoItem as FileInfoItem).ParentDirectory;
                if (parentNode == null)
                    parentNode = _tempVolumeItem;
                parentNode.InvalidFileCountDifference -= (((fileInfoItem as FileInfoItem).IsInvalidName) ? 1 : 0);
            }

            if (parentNode.InvalidFileCountDifference != 0)
                UpUpdateInvalidFileCount(parentNode);
            parentNode.FileSystemInfoItemList.Remove(fileInfoItem);
            _userFileListDirectory.FileSystemInfoItemList.Remove(fileInfoItem);
            UpdateCurrentFileList();
            UpdateUI();
        }

        /// <summary>
        /// Mirrors the item's path in the removal tree, creating missing directory nodes named by
        /// their cumulative path: "\Docs\Sub\a.txt" splits to "", "Docs", "Sub", "a.txt", giving
        /// cumulative names "\Docs", "\Docs\Sub" and "\Docs\Sub\a.txt", which match the
        /// FileFullName values that InsertItemToList builds.
        /// </summary>
        void AddRemovedItem(FileSystemInfoItem removeItem)
        {
            string strPath = removeItem.FileFullName;
            string[] strSplitDisName = strPath.Split(new char[] { '\\' });
            string[] strSplitPathName = strPath.Split(new char[] { '\\' });
            string strSplitRealName = null; ;
            for (int i = 1; i < strSplitPathName.Length; i++)
            {
                strSplitRealName = strSplitRealName + "\\" + strSplitPathName[i];
                strSplitPathName[i] = strSplitRealName;
            }

            DirectoryInfoItem TempPath = _removeFileListDirectory;
            // Only the directory segments are walked here; the last segment is the item itself,
            // handled below.
            for (int i = 1; i < strSplitPathName.Length - 1; i++)
            {
                if (strSplitPathName[i].Length > 0)
                {
                    bool bFind = false;
                    for (int j = 0; j < (TempPath.FileSystemInfoItemList.Count()); j++)
                    {
                        if (TempPath.FileSystemInfoItemList[j].FileFullName == strSplitPathName[i])
                        {
                            TempPath = (DirectoryInfoItem)TempPath.FileSystemInfoItemList[j];
                            bFind = true;
                            break;
                        }
                    }
                    if (!bFind)
                    {
                        DirectoryInfoItem dii = new DirectoryInfoItem(strSplitDisName[i], FILE_NAME_LENGTH_USB_DEFAULT);
                        dii.FileFullName = strSplitPathName[i];
                        TempPath.FileSystemInfoItemList.Add(dii);
                        dii.ParentDirectory = TempPath;
                        TempPath = dii;
                    }
                }
            }

            // A removed directory's existing node is emptied, since removing the whole directory
            // covers anything recorded inside it; a file is appended as a new node carrying only
            // its display name and full name.
            if (removeItem is DirectoryInfoItem)
            {
                DirectoryInfoItem data = (DirectoryInfoItem)removeItem;
                bool exist = false;
                for (int i = 0; i < (TempPath.FileSystemInfoItemList.Count()); i++)
                {
                    if (TempPath.FileSystemInfoItemList[i].FileFullName == data.FileFullName)
                    {
                        TempPath = (DirectoryInfoItem)TempPath.FileSystemInfoItemList[i];
                        TempPath.FileSystemInfoItemList.Clear();
                        exist = true;
                        break;
                    }
                }
                if (!exist)
                {
                    DirectoryInfoItem dii = new DirectoryInfoItem(data.DisplayFileName, FILE_NAME_LENGTH_USB_DEFAULT);
                    dii.FileFullName = data.FileFullName;
                    TempPath.FileSystemInfoItemList.Add(dii);
                    dii.ParentDirectory = TempPath;
                }
            }
            else
            {
                FileInfoItem file = (FileInfoItem)removeItem;
                FileInfoItem fii = new FileInfoItem(new System.IO.FileInfo(file.DisplayFileName), file.FileNameMaxLength);
                fii.FileFullName = file.FileFullName;
                TempPath.FileSystemInfoItemList.Add(fii);
                fii.ParentDirectory = TempPath;
            }
        }

        /// <summary>
        /// Items are copied out of SelectedItems before any removal, because removing them changes
        /// the selection being enumerated; the user list's invalid-name count is reduced only for
        /// items found there.
        /// </summary>
        private void FileBurnList_RemoveSelectedItems()
        {
            FileSystemInfoItems RemovedList = new FileSystemInfoItems();
            int index = FileBurnList.SelectedIndex;
            foreach (FileSystemInfoItem item in FileBurnList.SelectedItems)
            {
                if (CanRemove(item))
                {
                    RemovedList.Add(item);
                }
            }

            bool hasEncryptFile = false;
            foreach (FileSystemInfoItem item in RemovedList)
            {
                if (item.IsEncryptedFile)
                {
                    AddRemovedItem(item);
                    hasEncryptFile = true;
                }

                if (item is DirectoryInfoItem)
                {
                    DirectoryInfoItem dii = (DirectoryInfoItem)item;
                    CurrentSelectedDirectory.InvalidFileCountDifference -= dii.InvalidNameFileCount;
                    if (IsFileSystemItemExist(_userFileListDirectory.FileSystemInfoItemList, dii))
                        _userFileListDirectory.InvalidFileCountDifference -= dii.InvalidNameFileCount;
                }
                else
                {
                    FileInfoItem fii = (FileInfoItem)item;
                    CurrentSelectedDirectory.InvalidFileCountDifference -= (fii.IsInvalidName ? 1 : 0);
                    if (IsFileSystemItemExist(_userFileListDirectory.FileSystemInfoItemList, fii))
                        _userFileListDirectory.InvalidFileCountDifference -= (fii.IsInvalidName ? 1 : 0);
                }

                CurrentSelectedDirectory.FileSystemInfoItemList.Remove(item);
                _userFileListDirectory.FileSystemInfoItemList.Remove(item);
            }

            if (CurrentSelectedDirectory.InvalidFileCountDifference != 0)
                UpUpdateInvalidFileCount(CurrentSelectedDirectory);

            UpdateCurrentFileList();
            if (hasEncryptFile)
                UpdateRemoveFileList();
            if (index < FileBurnList.Items.Count)
            {
                FileBurnList.SelectedIndex = index;
            }
            else
            {
                FileBurnList.SelectedIndex = FileBurnList.Items.Count - 1;
            }
            UpdateUI();
        }

        /// <summary>
        /// Works on the direct children of the current directory only; items CanRemove refuses,
        /// such as content already on the media, stay, and the copy into RemovedList keeps the
        /// enumerated list unchanged while items are removed.
        /// </summary>
        private void RemoveAll_Click(object sender, RoutedEventArgs e)
        {
            FileSystemInfoItems RemovedList = new FileSystemInfoItems();
            if (CurrentSelectedDirectory.FileSystemInfoItemList.Count > 0)
            {
                foreach (FileSystemInfoItem item in CurrentSelectedDirectory.FileSystemInfoItemList)
                {
                    if (CanRemove(item))
                    {
                        RemovedList.Add(item);
                    }
                }

                bool hasEncryptFile = false;
                foreach (FileSystemInfoItem item in RemovedList)
                {
                    if (item.IsEncryptedFile)
                    {
                        AddRemovedItem(item);
                        hasEncryptFile = true;
                    }

                    if (item is DirectoryInfoItem)
                    {
                        DirectoryInfoItem directory = (DirectoryInfoItem)item;
                        CurrentSelectedDirectory.InvalidFileCountDifference -= directory.InvalidNameFileCount;
                        if (IsFileSystemItemExist(_userFileListDirectory.FileSystemInfoItemList, directory))
                            _userFileListDirectory.InvalidFileCountDifference -= directory.InvalidNameFileCount;
                    }
                    else
                    {
                        FileInfoItem file = (FileInfoItem)item;
                        if (file.IsInvalidName)
                        {
                            CurrentSelectedDirectory.InvalidFileCountDifference -= 1;
                            if (IsFileSystemItemExist(_userFileListDirectory.FileSystemInfoItemList, file))
                                _userFileListDirectory.InvalidFileCountDifference -= 1;
                        }
                    }

                    CurrentSelectedDirectory.FileSystemInfoItemList.Remove(item);
                    _userFileListDirectory.FileSystemInfoItemList.Remove(item);
                }

                if (CurrentSelectedDirectory.InvalidFileCountDifference != 0)
                    UpUpdateInvalidFileCount(CurrentSelectedDirectory);
                if (hasEncryptFile)
                    UpdateRemoveFileList();
                UpdateCurrentFileList();
            }
            UpdateUI();
        }

        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            FileBurnList_RenameSelectedItems();
        }

        /// <summary>
        /// Encrypt mode forbids renaming and the volume root can always be renamed; otherwise an
        /// item needs a name and must not be encrypted, and outside one-drive mode it must come
        /// from another drive: with drive "E", "C:\x.txt" differs at the first character and is
        /// renamable while "E:\x.txt" is not.
        /// </summary>
        private bool CanRename(QuaneMex.DataSourceFactory.FileSystemInfoItem item)
        {
            if (EditMode == EditModeType.Ecrypt)
                return false;
            if (item == _tempVolumeItem)
                return true;
            string curDriverPath = CurrentSelectedDevice().DeviceDriverPath;
            if (item == null ||
                item.FileFullName == null ||
                item.FileFullName == string.Empty ||
                item.IsEncryptedFile == true
                )
            {
                return false;
            }
            if (this.bOneDriverMode)
            {
                return true;
            }

            for (int ix = 0; ix < curDriverPath.Length; ix++)
            {
                if (curDriverPath[ix] != item.FileFullName[ix])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Refreshing the items rebuilds their templates so the rename box appears.
        /// </summary>
        private void FileBurnList_RenameSelectedItems()
        {
            var info = FileBurnList.SelectedItem as FileSystemInfoItem;

            if (info != null)
            {
                if (CanRename(info))
                    info.IsListBurnInEditMode = true;
            }

            FileBurnList.Items.Refresh();
        }

        /// <summary>
        /// True when the archive data file is on the selected device: at "E:\QuavoTor.bin" for a
        /// disc, or at "E:\QuavoTor Secure Folder\Data\QuavoTor.bin" in one-drive mode.
        /// </summary>
        private bool isNeedDecrypt()
        {
            if (CurrentSelectedDevice() == null)
                return false;
            string path = CurrentSelectedDevice().DeviceDriverPath + VALLETRA_DRIVER_INTERVAL_SYMBOL;
            if (bOneDriverMode)
            {
                path = path + VALLETRA_LOCAL_FOLDER_PATH + VALLETRA_LOCAL_DATA_FOLDER;
            }

            return File.Exists(path + VALLETRA_ARCHIVE_DATA_FILE);
        }

        /// <summary>
        /// Same test for a given device, used while choosing another drive in
        /// DriverComboBox_SelectionChanged.
        /// </summary>
        private bool isNeedDecrypt(DeviceInfoItem device)
        {
            if (device == null)
                return false;
            string path = device.DeviceDriverPath + VALLETRA_DRIVER_INTERVAL_SYMBOL;
            if (bOneDriverMode)
            {
                path = path + VALLETRA_LOCAL_FOLDER_PATH + VALLETRA_LOCAL_DATA_FOLDER;
            }

            return File.Exists(path + VALLETRA_ARCHIVE_DATA_FILE);
        }

        /// <summary>
        /// Depth-first search for the first element whose type equals the given type exactly,
        /// subclasses not matching; ApplyTemplate makes template children exist before they are
        /// walked.
        /// </summary>
        public static Visual GetDescendantByType(Visual element, Type type)
        {
            if (element == null)
            {
                return null;
            }
            if (element.GetType() == type)
            {
                return element;
            }
            Visual foundElement = null;
            if (element is FrameworkElement)
            {
                (element as FrameworkElement).ApplyTemplate();
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
                {
                    Visual visual = VisualTreeHelper.GetChild(element, i) as Visual;
                    foundElement = GetDescendantByType(visual, type);
                    if (foundElement != null)
                    {
                        break;
                    }
                }
            }
            return foundElement;
        }

        const double BaseHeaderHeight = 24.0;
        /// <summary>
        /// Sets the first column header found; top alignment keeps the header text at the top while
        /// the extra height lies below it.
        /// </summary>
        private void SetListViewHeaderHeight(double height)
        {
            var header = GetDescendantByType(FileBurnList, typeof(GridViewColumnHeader)) as GridViewColumnHeader;
            header.Height = height;
            header.VerticalContentAlignment = VerticalAlignment.Top;
        }

        /// <summary>
        /// Rebuilds FileInfo and DirectoryInfo objects from a scan of the media and adds them to
        /// the volume through JudgeStart, AddFiles and AddFolders with true as the flag argument,
        /// passing the removal tree, then saves the removal list.
        /// </summary>
        private void AddSubItems(DirectoryInfoItem ParentItem, DirectoryInfoItem SourceItem)
        {
            List<FileInfo> fileList = new List<FileInfo>();
            List<DirectoryInfo> directoryList = new List<DirectoryInfo>();
            foreach (FileSystemInfoItem item in SourceItem.FileSystemInfoItemList)
            {
                if (item is FileInfoItem)
                {
                    fileList.Add(new FileInfo(item.SourceFilePath + item.SourceFileName));
                }
                if (item is DirectoryInfoItem)
                {
                    directoryList.Add(new DirectoryInfo(item.SourceFilePath));
                }
            }

            ParentItem.JudgeStart(SourceItem.ContainerFileCount + SourceItem.ContainerFolderCount, true);
            ParentItem.AddFiles(fileList, true, _removeFileListDirectory);
            ParentItem.AddFolders(directoryList, true, _removeFileListDirectory);
            UpdateRemoveFileList();
        }

        /// <summary>
        /// One-drive mode: the drive's saved "Add" list loads on a task while the progress bar
        /// runs, the removal list loads afterwards on the UI thread, and both the device and the
        /// static fields then point at the same trees.
        /// </summary>
        private void UpdateMainContextFileListForOneDriverMode()
        {
            DummyWaitComboBox.Visibility = Visibility.Hidden;
            Unlock.Visibility = Visibility.Hidden;
            BurnNumberSpinner.Visibility = Visibility.Hidden;
            CopyNumberText.Visibility = Visibility.Hidden;

            if (isNeedDecrypt())
            {
                Unlock.Visibility = Visibility.Visible;
                AdjustListViewHeaderHeight();
            }

            // Title is the drive's shell display name.
            windowTitle.Text = GetLocalDisplayName();

            FileListDataMgr fileListDataMgr = FileListDataMgr.GetFileListDataMgrInstance();

            string sPath = CurrentSelectedDevice().DeviceDriverPath;
            DirectoryInfoItem item = null;
            _addFileProgressBar = new AddFileProgressBar();
            _addFileProgressBar.Left = this.Left + (this.Width - _addFileProgressBar.Width) / 2;
            _addFileProgressBar.Top = this.Top + (this.Height - _addFileProgressBar.Height) / 2;
            _addFileProgressBar.Value = 0;
            _addFileProgressBar.Max = 10000;
            _bAddFileEnd = false;
            var addFileTask = new Task(ModifyProgress);
            addFileTask.Start();
            var getFilesTask = new Task(() =>
            {
                item = fileListDataMgr.GetFileListAsDriverPath(sPath, true, "Add");
                _bAddFileEnd = true;
            });
            getFilesTask.Start();
            _addFileProgressBar.ShowDialog();
            _tempVolumeItem = CurrentSelectedDevice().VolumeDirectory = item;
            _tempRemovalItem = CurrentSelectedDevice().RemovalDirectory = fileListDataMgr.GetFileListAsDriverPath(sPath, true, "Remove");

            // While the archive is still locked the existence check for added files is switched
            // off.
            _tempVolumeItem.IsAddedFileExistsChecked = Unlock.Visibility != Visibility.Visible;

            _removeFileListDirectory = _tempRemovalItem;

            _rootFileListDirectory.FileSystemInfoItemList.Clear();
            _tempVolumeItem.IsExpanded = true;
            _tempVolumeItem.IsSelected = true;
            CurrentSelectedDirectory = _tempVolumeItem;
            _rootFileListDirectory.FileSystemInfoItemList.Add(_tempVolumeItem);
            AddedFileCountLabels.DataContext = _tempVolumeItem;
            DiscSpaceLabels.DataContext = CurrentSelectedDevice();
            AddedSizePercentageBar.DataContext = CurrentSelectedDevice();
        }

        /// <summary>
        /// Normal mode: media that cannot be written loses its saved list and takes its name from
        /// the shell or the default date name; writable media loads its saved list, may take over
        /// the last drive's list, gets existing content or an Unlock banner, and in every case the
        /// user list and the volume are merged both ways before the volume is put back under the
        /// tree root.
        /// </summary>
        private void UpdateMainContextFileList()
        {
            DummyWaitComboBox.Visibility = Visibility.Hidden;
            Unlock.Visibility = Visibility.Hidden;
            AdjustListViewHeaderHeight();
            string deviceName = string.Empty;

            if (CurrentSelectedDevice() != null)
            {
                FileListDataMgr fileListDataMgr = FileListDataMgr.GetFileListDataMgrInstance();

                if (!MediaCanBurn(CurrentSelectedDevice().MediaState, CurrentSelectedDevice().MediaType, CurrentSelectedDevice().FormatType))
                {
                    string path = fileListDataMgr.GetFileListXmlNameAsDriverPath(CurrentSelectedDevice().DeviceDriverPath);
                    if (System.IO.File.Exists(path))
                        System.IO.File.Delete(path);

                    string discDisplayName = GetDiscDisplayName();
                    if (discDisplayName != string.Empty)
                    {
                        if (IsAudio(CurrentSelectedDevice().FormatType))
                        {
                            // Audio discs lose the last three characters of the shell name.
                            deviceName = discDisplayName.Substring(0, discDisplayName.Length - 3);
                        }
                        else
                        {
                            deviceName = discDisplayName;
                        }
                    }
                    else
                    {
                        deviceName = GetDefaultVolumeName();
                    }
                }
                else
                {
                    DirectoryInfoItem item = null;
                    string drvPath = CurrentSelectedDevice().DeviceDriverPath;
                    _addFileProgressBar = new AddFileProgressBar();
                    _addFileProgressBar.Left = this.Left + (this.Width - _addFileProgressBar.Width) / 2;
                    _addFileProgressBar.Top = this.Top + (this.Height - _addFileProgressBar.Height) / 2;
                    _addFileProgressBar.Value = 0;
                    _addFileProgressBar.Max = 10000;
                    _bAddFileEnd = false;
                    var addFileTask = new Task(ModifyProgress);
                    addFileTask.Start();
                    var getFilesTask = new Task(() =>
                    {
                        item = fileListDataMgr.GetFileListAsDriverPath(drvPath, false, "Add");
                        _bAddFileEnd = true;
                    });
                    getFilesTask.Start();
                    _addFileProgressBar.ShowDialog();
                    CurrentSelectedDevice().VolumeDirectory = item;

                    // When the new drive has no user-added items and differs from the last drive
                    // shown, its name comes from the disc label or its own saved list, and, if the
                    // drive is not busy, the last drive's list is loaded onto it so the
                    // compilation follows the user.
                    if (CurrentSelectedDevice().VolumeDirectory == null || !(AddedFileExist(CurrentSelectedDevice().VolumeDirectory.FileSystemInfoItemList)))
                    {
                        if (_lastVolume != null && _lastVolume != CurrentSelectedDevice().DeviceDriverPath)
                        {
                            string path = fileListDataMgr.GetFileListXmlNameAsDriverPath(CurrentSelectedDevice().DeviceDriverPath);
                            if (!System.IO.File.Exists(path))
                            {
                                if (!FlagIsSet(CurrentSelectedDevice().MediaState, Device.MediaIsBlank))
                                {
                                    string discDisplayName = GetDiscDisplayName();
                                    if (discDisplayName != string.Empty) { deviceName = discDisplayName; }
                                }
                            }
                            else
                            {
                                // The saved list is loaded a second time here only to read its
                                // display name.
                                deviceName = fileListDataMgr.GetFileListAsDriverPath(CurrentSelectedDevice().DeviceDriverPath, false, "Add").DisplayFileName;
                            }

                            if (FindSelectDriver(CurrentSelectedDevice().DeviceDriverPath))
                            {
                                CurrentSelectedDevice().VolumeDirectory = fileListDataMgr.GetFileListAsDriverPath(_lastVolume, false, "Add");
                            }
                        }
                    }
                    _lastVolume = CurrentSelectedDevice().DeviceDriverPath;
                }

                CurrentSelectedDevice().RemovalDirectory = fileListDataMgr.GetFileListAsDriverPath(CurrentSelectedDevice().DeviceDriverPath, false, "Remove");
                // A drive with no saved list gets a fresh volume named by GetDefaultVolumeName
                // with the device's own name length limit.
                if (CurrentSelectedDevice().VolumeDirectory == null)
                {
                    string strName = GetDefaultVolumeName();
                    int nFileNameMaxLength = Util.GetFileNameMaxLength(CurrentSelectedDevice().DeviceDriverPath);
                    DirectoryInfoItem volumeItem = new DirectoryInfoItem(strName, nFileNameMaxLength);
                    volumeItem.SmallIcon = Util.GetBitmapSourceAsFileFullName(CurrentSelectedDevice().DeviceDriverPath + ":");
                    CurrentSelectedDevice().VolumeDirectory = volumeItem;
                }

                _tempVolumeItem = CurrentSelectedDevice().VolumeDirectory;

                // Items the user added on other drives are copied into the user list if missing,
                // carrying their invalid-name counts.
                if (_userFileListDirectory != null)
                {
                    foreach (var item in _tempVolumeItem.FileSystemInfoItemList)
                    {
                        if (!IsFileSystemItemExist(_userFileListDirectory.FileSystemInfoItemList, item))
                        {
                            _userFileListDirectory.FileSystemInfoItemList.Add(item);
                            if ((item is FileInfoItem) && (item as FileInfoItem).IsInvalidName)
                                _userFileListDirectory.InvalidFileCountDifference += 1;
                            else if (item is DirectoryInfoItem)
                                _userFileListDirectory.InvalidFileCountDifference += (item as DirectoryInfoItem).InvalidNameFileCount;
                        }
                    }
                }
                _tempRemovalItem = CurrentSelectedDevice().RemovalDirectory;

                // The removal tree starts empty on every refresh in this mode, unlike one-drive
                // mode, which uses the saved one.
                _removeFileListDirectory = new DirectoryInfoItem(_tempVolumeItem.DisplayFileName, _tempVolumeItem.FileNameMaxLength);
                // Scans the whole drive root only to learn how much it already holds; the scan's
                // cost grows with the media content.
                CurrentSelectedDevice().DiscVolumeSize = (ulong)(new DirectoryInfoItem(new System.IO.DirectoryInfo(CurrentSelectedDevice().DeviceDriverPath + ":"), _tempVolumeItem.FileNameMaxLength).GetTotalSize());

                // Existing content is listed only on media with capacity: locked content shows the
                // Unlock banner, plain content is added as items.
                if (CurrentSelectedDevice().MediaCapacity > 0)
                {
                    if (isNeedDecrypt())
                    {
                        Unlock.Visibility = Visibility.Visible;
                        AdjustListViewHeaderHeight();
                    }
                    else
                    {
                        AddSubItems(_tempVolumeItem, new DirectoryInfoItem(new System.IO.DirectoryInfo(CurrentSelectedDevice().DeviceDriverPath + ":"), _tempVolumeItem.FileNameMaxLength));
                    }
                }

                CurrentSelectedDevice().VolumeDirectory.SmallIcon = Util.GetBitmapSourceAsFileFullName(CurrentSelectedDevice().DeviceDriverPath + ":");
                DiscSpaceLabels.DataContext = CurrentSelectedDevice();
                AddedSizePercentageBar.DataContext = CurrentSelectedDevice();

                if (CurrentSelectedDevice().DeviceState == Device.State.MediaReady)
                {
                    windowTitle.Text = Application.Current.FindResource("Data_Disc").ToString() + " - " + DeviceUtil.GetStringFromMediaType(CurrentSelectedDevice().MediaType);
                }
                else
                {
                    windowTitle.Text = Application.Current.FindResource("Data_Disc").ToString() + " - " + Application.Current.FindResource("No_Disc").ToString();
                }


                if (deviceName != string.Empty)
                {
                    CurrentSelectedDevice().VolumeDirectory.DisplayFileName = deviceName;
                }

                // Whether the volume name can be edited follows the same rules as the tree uses in
                // OnItemSelected.
                _tempVolumeItem.IsEditable = VolumeNameCanEdit(CurrentSelectedDevice());
                _tempVolumeItem.IsAddedFileExistsChecked = Unlock.Visibility != Visibility.Visible;
            }
            else
            {
                windowTitle.Text = Application.Current.FindResource("No_Support_Device").ToString();
                _tempVolumeItem.FileSystemInfoItemList.Clear();

            }

            _rootFileListDirectory.FileSystemInfoItemList.Clear();

            // User-added items are copied into the volume when missing, adding their invalid-name
            // counts to its pending difference.
            if (_userFileListDirectory != null)
            {
                foreach (var item in _userFileListDirectory.FileSystemInfoItemList)
                {
                    if (!IsFileSystemItemExist(_tempVolumeItem.FileSystemInfoItemList, item))
                    {
                        _tempVolumeItem.FileSystemInfoItemList.Add(item);
                        if ((item is FileInfoItem) && (item as FileInfoItem).IsInvalidName)
                            _tempVolumeItem.InvalidFileCountDifference += 1;
                        else if (item is DirectoryInfoItem)
                            _tempVolumeItem.InvalidFileCountDifference += (item as DirectoryInfoItem).InvalidNameFileCount;
                    }
                }
            }

            _tempVolumeItem.IsExpanded = true;
            _tempVolumeItem.IsSelected = true;
            CurrentSelectedDirectory = _tempVolumeItem;
            _rootFileListDirectory.FileSystemInfoItemList.Add(_tempVolumeItem);
            AddedFileCountLabels.DataContext = _tempVolumeItem;
        }

        /// <summary>
        /// Returns null when no drive is selected; most callers use the result without testing it.
        /// </summary>
        private DeviceInfoItem CurrentSelectedDevice()
        {
            if (DriverComboBox.SelectedItem != null)
                return DriverComboBox.SelectedItem as DeviceInfoItem;
            return null;
        }

        /// <summary>
        /// The burn image is refreshed after the button is disabled, so one-drive mode shows the
        /// disabled artwork unless the latch blocks it.
        /// </summary>
        private void DisableAllControls()
        {
            deleteFileButton.IsEnabled = false;
            addNewFileButton.IsEnabled = false;
            addNewFolderButton.IsEnabled = false;
            FileBurnList.AllowDrop = false;
            removeAllButton.IsEnabled = false;
            burnButton.IsEnabled = false;
            cloudButton.IsEnabled = false;
            UpdateBurnButtonImage();
            optionsButton.IsEnabled = false;
        }

        /// <summary>
        /// Percentages come from the current tree size, then container sizes are refreshed, then
        /// every button's state is recomputed.
        /// </summary>
        private void UpdateUI()
        {
            UpdateAddedFileSizePercentage();
            _tempVolumeItem.UpdateContainerSize();
            UpdateControlsStatus();
        }

        /// <summary>
        /// A lone .iso or .gi file at the root, outside one-drive mode and with no locked archive,
        /// counts as an image: .gi always, .iso only when its size fits; a 4 GB .iso on 700 MB
        /// media therefore leaves adding enabled.
        /// </summary>
        private bool ISOMode()
        {
            if (!bOneDriverMode &&
                Unlock.Visibility != System.Windows.Visibility.Visible &&
                _tempVolumeItem.ContainerFileCount == 1 &&
                _tempVolumeItem.ContainerFolderCount == 0 &&
                _tempVolumeItem.FileSystemInfoItemList.Count == 1)
            {
                FileInfoItem file = _tempVolumeItem.FileSystemInfoItemList[0] as FileInfoItem;
                if (file == null || file.FileExtension == null)
                    return false;
                string extension = file.FileExtension.ToLower();
                if (extension != ".iso" && extension != ".gi")
                {
                    return false;
                }
                if (extension == ".gi")
                {
                    return true;
                }
                return (ulong)file.FileSize <= CurrentSelectedDevice().MediaCapacity;
            }
            return false;

        }
        /// <summary>
        /// Returns false when the drive is busy: index 5 gives 65 + 5 - 1 = 69, "E", so a busy
        /// index 5 blocks drive "E".
        /// </summary>
        private bool FindSelectDriver(string curPath)
        {
            foreach (int index in selectDrivers)
            {
                string path = char.ConvertFromUtf32(65 + index - 1);
                if (path == curPath)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Controls are enabled only with a selected writable drive with capacity, the current
        /// directory being the root or a removable item, and the drive not marked busy; any failure
        /// disables everything.
        /// </summary>
        private void UpdateControlsStatus()
        {
            if (CurrentSelectedDevice() != null && CurrentSelectedDevice().MediaCapacity > 0 && MediaCanBurn(CurrentSelectedDevice().MediaState, CurrentSelectedDevice().MediaType, CurrentSelectedDevice().FormatType))
            {
                if (CurrentSelectedDirectory == _tempVolumeItem || CanRemove(CurrentSelectedDirectory))
                {
                    if (FindSelectDriver(CurrentSelectedDevice().DeviceDriverPath))
                    {
                        UpdateBurnBtnStatus();
                        UpdateBurnButtonImage();
                        UpdateDeleteBtnStatus();
                        UpdateRemoveAllBtnStatus();
                        EnableEditCopyNumber();
                        UpdateAddFileFolderCloudBtnStatus();
                        optionsButton.IsEnabled = true;
                    }
                    else
                        DisableAllControls();
                }
                else
                    DisableAllControls();
            }
            else
            {
                DisableAllControls();
            }

        }

        private bool FlagIsSet(UInt32 State, UInt32 Flag)
        {
            return (Flag & State) != 0;
        }

        /// <summary>
        /// Audio and video formats are never writable; otherwise appendable media, a rewritable
        /// type bit, or blank media qualifies.
        /// </summary>
        private bool MediaCanBurn(UInt32 State, UInt64 Type, Sonic.ManagedStorage.Volume.FormatType vft)
        {
            if (IsAudio(vft) || IsVideo(vft))
            {
                return false;
            }
            if (FlagIsSet(State, Device.MediaIsAppendable) ||
                ((Device.MediaIsDvdRam & Type) != 0) ||
                ((Device.MediaIsDvdprw & Type) != 0) ||
                ((Device.MediaIsBdre & Type) != 0)
                )
            {
                return true;
            }
            if (FlagIsSet(State, Device.MediaIsBlank))
            {
                return true;
            }
            return false;
        }

        private bool IsAudio(Sonic.ManagedStorage.Volume.FormatType type)
        {
            return type == Sonic.ManagedStorage.Volume.FormatType.Audio;
        }

        private bool IsVideo(Sonic.ManagedStorage.Volume.FormatType type)
        {
            return type == Sonic.ManagedStorage.Volume.FormatType.Video ||
                type == Sonic.ManagedStorage.Volume.FormatType.VideoDVD ||
                type == Sonic.ManagedStorage.Volume.FormatType.MiniDVDVideo ||
                type == Sonic.ManagedStorage.Volume.FormatType.IIVCDVideo ||
                type == Sonic.ManagedStorage.Volume.FormatType.HDVideo ||
                type == Sonic.ManagedStorage.Volume.FormatType.ForcedHDVideo ||
                type == Sonic.ManagedStorage.Volume.FormatType.SVCDVideo ||
                type == Sonic.ManagedStorage.Volume.FormatType.SuperVideoDVD ||
                type == Sonic.ManagedStorage.Volume.FormatType.VCD;

        }

        /// <summary>
        /// The archive test here uses the selected device, not the device passed in.
        /// </summary>
        private bool VolumeNameCanEdit(DeviceInfoItem t)
        {
            if (!(MediaCanBurn(t.MediaState, t.MediaType, t.FormatType)))
                return false;
            if (isNeedDecrypt())
                return false;
            return true;
        }

        /// <summary>
        /// Checks one level only: true when any entry is not encrypted and removable, meaning the
        /// user added something.
        /// </summary>
        private bool AddedFileExist(FileSystemInfoItems List)
        {
            foreach (QuaneMex.DataSourceFactory.FileSystemInfoItem item in List)
            {
                if (!item.IsEncryptedFile && CanRemove(item))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks run in priority order: latch, no device or capacity, an invalid name anywhere in
        /// the volume, then nothing to remove and nothing added; media with only its existing
        /// content thus keeps the button off.
        /// </summary>
        private void UpdateBurnBtnStatus()
        {
            if (burnBtnMustBeDisabled == true)
            {
                burnButton.IsEnabled = false;
            }
            else if (CurrentSelectedDevice() == null || CurrentSelectedDevice().MediaCapacity == 0)
            {
                burnButton.IsEnabled = false;
            }
            else if (CurrentSelectedDevice().VolumeDirectory.InvalidNameFileCount > 0)
            {
                burnButton.IsEnabled = false;
            }
            else if ((_removeFileListDirectory.FileSystemInfoItemList.Count < 1) && (!AddedFileExist(_tempVolumeItem.FileSystemInfoItemList)))
            {
                burnButton.IsEnabled = false;
            }
            else
            {
                burnButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// The volume root is never removable; one-drive mode allows any plain item and allows
        /// encrypted items only under the USB policy, while discs also need the disc policy for
        /// encrypted items and otherwise apply the same first-characters test as CanRename: with
        /// drive "E", "C:\a" and "\Docs" both differ at index 0 and pass, "E:\b" does not.
        /// </summary>
        private bool CanRemove(QuaneMex.DataSourceFactory.FileSystemInfoItem item)
        {
            if (item == _tempVolumeItem)
                return false;
            string curSelectDriver = CurrentSelectedDevice().DeviceDriverPath;
            if (item == null ||
                item.FileFullName == null ||
                item.FileFullName == string.Empty
                )
            {
                return false;
            }

            if (this.bOneDriverMode)
            {
                return !(item.IsEncryptedFile) || _isSupportRemoveEncryptedDataUSB;
            }

            if (item.IsEncryptedFile && !_isSupportRemoveEncryptedDataDisc)
                return false;
            for (int ix = 0; ix < curSelectDriver.Length; ix++)
            {
                if (curSelectDriver[ix] != item.FileFullName[ix])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Enabled when every selected list item is removable, or when the tree's selection is;
        /// encrypt mode turns it off regardless.
        /// </summary>
        private void UpdateDeleteBtnStatus()
        {
            bool foundRemoveableItem = FileBurnList.SelectedItems.Count > 0;

            foreach (FileSystemInfoItem item in FileBurnList.SelectedItems)
            {
                if (!CanRemove(item))
                {
                    foundRemoveableItem = false;
                    break;
                }
            }

            if (foundRemoveableItem || (VolumeDataTree.SelectedItem != null && CanRemove(VolumeDataTree.SelectedItem as FileSystemInfoItem)))
            {
                deleteFileButton.IsEnabled = true;
            }
            else
            {
                deleteFileButton.IsEnabled = false;
            }
            if (EditMode == EditModeType.Ecrypt)
            {
                deleteFileButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// determine wether there is removable file 
        /// in current selected directory
        /// </summary>
        /// <param name="di">DirectoryInfoItem</param>
        /// <returns></returns>
        private bool ExistRemovableFile(DirectoryInfoItem di)
        {
            foreach (QuaneMex.DataSourceFactory.FileSystemInfoItem item in di.FileSystemInfoItemList)
            {
                if (CanRemove(item))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Image mode marks the media as full, which the usage bar then shows; adding also needs a
        /// plain current directory and Burn mode, and the cloud button additionally needs policy
        /// permission.
        /// </summary>
        private void UpdateAddFileFolderCloudBtnStatus()
        {
            bool canAdd = !ISOMode();

            if (!canAdd)
            {
                CurrentSelectedDevice().MediaBytesFree = 0;
                CurrentSelectedDevice().MediaBytesUsed = CurrentSelectedDevice().MediaCapacity;
                CurrentSelectedDevice().AddedPercentage = 100.000;
            }

            bool canAddToDirectory = canAdd && !CurrentSelectedDirectory.IsEncryptedFile && !(EditMode == EditModeType.Ecrypt);
            FileBurnList.AllowDrop = canAddToDirectory;
            addNewFileButton.IsEnabled = canAddToDirectory;
            addNewFolderButton.IsEnabled = canAddToDirectory;
            cloudButton.IsEnabled = canAdd && EditMode != EditModeType.Ecrypt && !IsPMFDisableCloud();
        }

        /// <summary>
        /// Needs visible rows and at least one removable child of the current directory; encrypt
        /// mode turns it off.
        /// </summary>
        private void UpdateRemoveAllBtnStatus()
        {
            if ((FileBurnList.HasItems) && ExistRemovableFile(CurrentSelectedDirectory))
            {
                removeAllButton.IsEnabled = true;
            }
            else
            {
                removeAllButton.IsEnabled = false;
            }
            if (EditMode == EditModeType.Ecrypt)
            {
                removeAllButton.IsEnabled = false;
            }
        }

        private void FileBurnList_Filename_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // If this is a double click, forget about renaming and open the item instead.
            if (e.ClickCount == 2)
            {
                (FileBurnList.SelectedItem as FileSystemInfoItem).IsListBurnInEditMode = false;
                FileBurnList_OpenSelectedItem();
                FileBurnList.Items.Refresh();
            }
            // It's not a double-click so handle rename logic
            else
            {
                if (FileBurnList.SelectedItem != null)
                {
                    // A single click starts a rename only when the pointer is over the row that is
                    // already selected, so the first click on a row just selects it.
                    ListBoxItem lbitem = FileBurnList.ItemContainerGenerator.ContainerFromItem(FileBurnList.SelectedItem) as ListBoxItem;

                    if (lbitem.IsMouseOver)
                    {
                        if ((FileBurnList.SelectedItem as FileSystemInfoItem != null) && (CanRename(FileBurnList.SelectedItem as FileSystemInfoItem)))
                        {
                            (FileBurnList.SelectedItem as FileSystemInfoItem).IsListBurnInEditMode = true;
                            FileBurnList.Items.Refresh();

                        }
                    }
                }
            }
        }

        /// <summary>
        /// The rename box takes focus and selects its text as soon as it appears.
        /// </summary>
        private void ItemRenameTextbox_OnLoaded(object sender, RoutedEventArgs e)
        {
            TextBox node = sender as TextBox;
            node.Focus();
            node.SelectAll();
        }

        private void ItemRenameTextbox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                FileBurnList_HandleRename(FileBurnList.SelectedItem as FileSystemInfoItem);
            }
        }

        /// <summary>
        /// Adds the pending difference to this directory's count and to its parent's pending
        /// difference, recursing to the root, then clears it: D with count 0 and difference 2 under
        /// R with count 1 becomes 2, R becomes 3, and both differences end at 0.
        /// </summary>
        private void UpUpdateInvalidFileCount(DirectoryInfoItem item)
        {
            item.InvalidNameFileCount += item.InvalidFileCountDifference;
            item.setInvalidFileType((item.InvalidNameFileCount > 0));
            if (item.ParentDirectory != null)
            {
                item.ParentDirectory.InvalidFileCountDifference += item.InvalidFileCountDifference;
                UpUpdateInvalidFileCount(item.ParentDirectory);
            }
            item.InvalidFileCountDifference = 0;
        }

        /// <summary>
        /// Disallowed characters are stripped as they are typed and the caret is moved back by the
        /// number removed: "ab?c" with the caret at 3 becomes "abc" with the caret at 2; the name
        /// is stored on every change, and any count difference it leaves is pushed up the tree.
        /// </summary>
        private void FileBurnList_NameChanged(object sender, TextChangedEventArgs e)
        {
            var newNameBox = sender as TextBox;
            if (QuaneMex.DataSourceFactory.Util.TrimBadFileNameChars(newNameBox.Text) != newNameBox.Text)
            {
                int iCaretIndex = newNameBox.CaretIndex;
                string sFilter = QuaneMex.DataSourceFactory.Util.TrimBadFileNameChars(newNameBox.Text);
                int iRemoveNum = newNameBox.Text.Length - sFilter.Length;
                newNameBox.Text = sFilter;
                newNameBox.CaretIndex = iCaretIndex - iRemoveNum;
            }

            FileSystemInfoItem item = FileBurnList.SelectedItem as FileSystemInfoItem;
            if (item != null)
            {
                item.DisplayFileName = newNameBox.Text;
                if (item.InvalidFileCountDifference != 0)
                {
                    if (item is DirectoryInfoItem)
                    {
                        DirectoryInfoItem dii = (DirectoryInfoItem)item;
                        UpUpdateInvalidFileCount(dii);
                    }
                    else
                    {
                        FileInfoItem fii = (FileInfoItem)item;
                        fii.setInvalidFileType(fii.IsInvalidName);
                        if (fii.ParentDirectory != null)
                        {
                            fii.ParentDirectory.InvalidFileCountDifference += fii.InvalidFileCountDifference;
                            fii.InvalidFileCountDifference = 0;
                            UpUpdateInvalidFileCount(fii.ParentDirectory);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A row leaving the selection has its rename ended before controls are refreshed.
        /// </summary>
        private void FileBurnList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FileBurnList.Items.Count > 0)
            {
                foreach (FileSystemInfoItem item in e.RemovedItems)
                {
                    if (item.IsListBurnInEditMode)
                    {
                        FileBurnList_HandleRename(item);
                    }
                }
            }

            UpdateControlsStatus();
        }

        /// <summary>
        /// The name is already stored by FileBurnList_NameChanged, so ending a rename only clears
        /// the flag and redraws.
        /// </summary>
        void FileBurnList_HandleRename(FileSystemInfoItem info)
        {
            if (info != null)
            {
                info.IsListBurnInEditMode = false;
            }
            FileBurnList.Items.Refresh();
        }

        /// <summary>
        /// Opens or closes the tray by drive index; the result is not used.
        /// </summary>
        private void Eject_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentSelectedDevice() == null)
                return;
            int result = (int)StorageError.None;
            DeviceManager DeviceApi = new DeviceManager();

            result = DeviceApi.trayConrol(CurrentSelectedDevice().DriveIndex);
        }

        /// <summary>
        /// Read once in the startup timer tick.
        /// </summary>
        private bool _isSupportRemoveEncryptedDataUSB;
        private bool _isSupportRemoveEncryptedDataDisc;

        /// <summary>
        /// Static, so every window in the process shares the volume, root and user list created in
        /// the static constructor.
        /// </summary>
        static DirectoryInfoItem _tempVolumeItem = null;
        static DirectoryInfoItem _rootFileListDirectory = null;
        static DirectoryInfoItem _userFileListDirectory = null;
        DirectoryInfoItem _removeFileListDirectory;
        static DirectoryInfoItem _tempRemovalItem;
        ClassicQuaneMex.DataSourceFactory.CommandBurnerMessager _messageManager;
        DeviceListMgr _deviceListMgr = null;

        /// <summary>
        /// Builds the shared trees once per process, naming the volume from the certificate-driven
        /// date format.
        /// </summary>
        static MainWindow()
        {

            if (_tempVolumeItem == null)
            {
                _rootFileListDirectory = new DirectoryInfoItem(string.Empty, FILE_NAME_LENGTH_USB_DEFAULT);
                _userFileListDirectory = new DirectoryInfoItem(string.Empty, FILE_NAME_LENGTH_USB_DEFAULT);
                _tempVolumeItem = new DirectoryInfoItem(GetDefaultVolumeName(), FILE_NAME_LENGTH_USB_DEFAULT);
                _tempVolumeItem.IsExpanded = true;
                _tempVolumeItem.IsSelected = true;
            }
        }

        /// <summary>
        /// Drive whose list was last shown; UpdateMainContextFileList can carry its list to a newly
        /// chosen drive.
        /// </summary>
        string _lastVolume = null;


        private void UpdateCurrentFileList()
        {
            // Saves the selected device's compilation through the manager.
            _deviceListMgr.SaveFileListForDevice(CurrentSelectedDevice());
        }

        private void UpdateRemoveFileList()
        {
            // Saves the removal tree for the selected device.
            _deviceListMgr.SaveFileRemoveListForDevice(CurrentSelectedDevice(), _removeFileListDirectory);
        }

        #endregion ui

        #region extern button


        private void ShowOptions_Click(object sender, RoutedEventArgs e)
        {
            // The options window receives the first character of the drive path, the drive letter.
            QuaneMexOptions.OptionsWindow optionsWnd = new QuaneMexOptions.OptionsWindow(CurrentSelectedDevice().DeviceDriverPath[0]);
            optionsWnd.Owner = this;
            optionsWnd.ShowOptionsDlg();
        }

        public string GetCloudPermission()
        {
            return RxCertificates.GetCertificateString("CloudPermission", string.Empty);
        }

        public void ShowCloudButton()
        {
            // Visibility changes only when the certificate has a valid feature name; the check for
            // "False" is case-sensitive.
            if (RxCertificates.IsFeatureNameValid())
            {
                if ((GetCloudPermission().Equals("False")) || IsPMFDisableCloud())
                {
                    this.cloudButton.Visibility = System.Windows.Visibility.Collapsed;
                    this.labelCloud.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    cloudButton.Visibility = System.Windows.Visibility.Visible;
                    labelCloud.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Creates a new volume item from the shell display name as a side effect, then returns the
        /// text after the first ") " with colons removed: "Label (E:) Backup" becomes "Label (E)
        /// Backup" and yields "Backup"; a name without ") " past its first character yields an
        /// empty string.
        /// </summary>
        public string GetDiscDisplayName(bool USBMode = false)
        {
            string DisplayNameString = string.Empty;
            QuaneMex.Windows.Interop.SHFILEINFO fileInfo = new QuaneMex.Windows.Interop.SHFILEINFO();
            QuaneMex.Windows.Interop.Win32.SHGetFileInfo(CurrentSelectedDevice().DeviceDriverPath + ":", 0, out fileInfo, (uint)Marshal.SizeOf(fileInfo), QuaneMex.Windows.Interop.Win32.SHGFI.SHGFI_DISPLAYNAME);
            int nFileNameMaxLength;
            if (USBMode)
                nFileNameMaxLength = FILE_NAME_LENGTH_USB_DEFAULT;
            else
                nFileNameMaxLength = Util.GetFileNameMaxLength(CurrentSelectedDevice().DeviceDriverPath);
            CurrentSelectedDevice().VolumeDirectory = new DirectoryInfoItem(fileInfo.szDisplayName, nFileNameMaxLength);
            string diskDisplayName = CurrentSelectedDevice().VolumeDirectory.DisplayFileName.Replace(":", string.Empty);
            int index = diskDisplayName.IndexOf(") ", 0);
            if (index > 0)
            {
                DisplayNameString = diskDisplayName.Substring(index + 2, diskDisplayName.Length - (index + 2));
            }
            return DisplayNameString;
        }

        /// <summary>
        /// Returns the shell display name of the drive unchanged.
        /// </summary>
        public string GetLocalDisplayName()
        {
            QuaneMex.Windows.Interop.SHFILEINFO fileInfo = new QuaneMex.Windows.Interop.SHFILEINFO();
            QuaneMex.Windows.Interop.Win32.SHGetFileInfo(CurrentSelectedDevice().DeviceDriverPath + ":", 0, out fileInfo, (uint)Marshal.SizeOf(fileInfo), QuaneMex.Windows.Interop.Win32.SHGFI.SHGFI_DISPLAYNAME);

            return fileInfo.szDisplayName;

        }


        #endregion

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
                Remove_Click(null, null);
        }

        /// <summary>
        /// Media that already holds data can receive only one copy, so the spinner is locked at 1;
        /// blank media allows editing.
        /// </summary>
        private void EnableEditCopyNumber()
        {
            if (CurrentSelectedDevice().MediaBytesOriginalUsed > 0)
            {
                this.BurnNumberSpinner.TextBoxReadOnly = true;
                this.BurnNumberSpinner.EnableButton = false;

                this.BurnNumberSpinner.Value = 1;
            }
            else
            {
                this.BurnNumberSpinner.TextBoxReadOnly = false;
                this.BurnNumberSpinner.EnableButton = true;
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
            var gridViewColumnHeader = e.OriginalSource as GridViewColumnHeader;
            // Sorts by the property path of the clicked column's display binding.
            string sortBy = (gridViewColumnHeader.Column.DisplayMemberBinding as Binding).Path.Path;
            SortFileList(sortBy);
        }

        /// <summary>
        /// Clicking the same column while it is ascending switches to descending; any other column,
        /// or a descending one, sorts ascending, and only one sort key is kept.
        /// </summary>
        private void SortFileList(string sortBy)
        {
            ICollectionView dataView = CollectionViewSource.GetDefaultView(FileBurnList.ItemsSource);
            if (dataView == null)
                return;

            ListSortDirection direction;
            if (dataView.SortDescriptions.Count > 0)
            {
                SortDescription currentSortDesc = dataView.SortDescriptions[0];
                if (currentSortDesc.PropertyName == sortBy &&
                    (dataView.SortDescriptions[0].Direction == ListSortDirection.Ascending))
                    direction = ListSortDirection.Descending;
                else
                    direction = ListSortDirection.Ascending;
            }
            else
                direction = ListSortDirection.Ascending;

            dataView.SortDescriptions.Clear();
            dataView.SortDescriptions.Add(new SortDescription(sortBy, direction));
        }

        /// <summary>
        /// Matches by display name, full name and three timestamps rather than by reference, so a
        /// renamed copy no longer counts as the same item.
        /// </summary>
        private bool IsFileSystemItemExist(FileSystemInfoItems list, FileSystemInfoItem item)
        {
            foreach (var fileSystemItem in list)
            {
                if (fileSystemItem.DisplayFileName == item.DisplayFileName && fileSystemItem.FileFullName == item.FileFullName &&
                    fileSystemItem.LastAccessTime == item.LastAccessTime && fileSystemItem.LastWriteTime == item.LastWriteTime && fileSystemItem.CreationTime == item.CreationTime)
                {
                    return true;
                }
            }
            return false;
        }

        private void ItemRenameTextbox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (FileBurnList.SelectedItem != null)
            {
                FileBurnList_HandleRename(FileBurnList.SelectedItem as FileSystemInfoItem);
            }
        }

        #region files cloud

        /// <summary>
        /// Callbacks required by the picker interface; the empty ones ignore progress and log
        /// events.
        /// </summary>
        public void ClearCallback()
        {

        }

        /// <summary>
        /// Opens LANG\&lt;code&gt;\HELP\index.html beside the executable: an executable in C:\App
        /// with fr-FR gives C:\App\LANG\FRA\HELP\index.html; pt-BR, zh-CN and any unlisted culture
        /// use ENU.
        /// </summary>
        public bool OnHelp()
        {
            string file = System.Windows.Forms.Application.ExecutablePath;
            var i = file.LastIndexOf("\\");
            var language_path = file.Substring(0, i + 1);

            language_path += "LANG\\";
            switch (System.Globalization.CultureInfo.CurrentUICulture.Name)
            {
                case "de-DE": language_path += "DEU"; break;
                case "en-US": language_path += "ENU"; break;
                case "es-ES": language_path += "ESN"; break;
                case "fr-FR": language_path += "FRA"; break;
                case "it-IT": language_path += "ITA"; break;
                case "ja-JP": language_path += "JPN"; break;
                case "nl-NL": language_path += "NLD"; break;
                case "pt-BR": language_path += "ENU"; break;
                case "zh-CN": language_path += "ENU"; break;
                default: language_path += "ENU"; break;
            }
            language_path += "\\HELP\\index.html";
            System.Diagnostics.Process.Start(language_path);

            return true;
        }

        public bool OnPickerRecentFilesAction(CloudStoragePicker.WPFUI.MenuItemOperation operation, string fileName)
        {
            return false;
        }

        public void PercentComplete2(int percent, string fileName, string fileId, int providerId, long kbSpeed)
        {
        }

        public void ProgressStats(long completed, long pending, long inProcess, long skipped)
        {
        }

        public void RestoreCallback()
        {

        }

        public void SetFileNotFound()
        {

        }

        /// <summary>
        /// The picker is never told the user aborted.
        /// </summary>
        public bool IsAbortByUser()
        {
            return false;
        }

        public void OnProgressValue(int value)
        {

        }

        public void OnProgressText(string text)
        {

        }

        public bool IsRestrictedProvider(int provider_id)
        {
            return false;
        }

        public void RunLogText(int opcode, int error, string name)
        {

        }

        #endregion

        private void treeDriverSystem_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            UpdateControlsStatus();
        }

        /// <summary>
        /// Builds one encrypted entry from archive find data. A directory that is not shown, or
        /// whose root has no backslash after position 0 (root "" or "\A"), is folded into the
        /// parent with its children listed there; so "\A\B\C\f.txt" yields C at the volume's top
        /// level holding f.txt. Files get a fixed icon, the size and a type label.
        /// </summary>
        private void InsertItemToList(IntPtr hRestore, AS_Archive_FindData fd, bool isDirectory, DirectoryInfoItem parent, string root)
        {
            FileSystemInfoItem item = new FileSystemInfoItem();
            if (isDirectory)
            {
                item = new DirectoryInfoItem(fd.strFileName, parent.FileNameMaxLength);
                item.FileFullName = root + "\\" + item.SourceFileName;
                if (fd.bIsShow == 0 || root.LastIndexOf("\\") <= 0)
                {
                    EnumFile(hRestore, item.FileFullName, parent);
                    return;
                }
                else
                    EnumFile(hRestore, item.FileFullName, item as DirectoryInfoItem);
                StringBuilder strDirectory = new StringBuilder(260);
                QuaneMex.Windows.Interop.Win32.GetWindowsDirectory(strDirectory, 260);
                item.SmallIcon = Util.GetBitmapSourceAsFileFullName(strDirectory.ToString());
                (item as DirectoryInfoItem).ParentDirectory = parent;
            }
            else
            {
                try
                {
                    item = new FileInfoItem(new System.IO.FileInfo(fd.strFileName), parent.FileNameMaxLength);
                }
                catch (System.Exception )
                {
                    //因為檔名異常，有可能拋錯誤exception，所以特別捉起來，讓restore不受影響
                    item = new FileInfoItem(fd.strFileName, parent.FileNameMaxLength);
                    item.SourceFileName = fd.strFileName;
                    item.DisplayFileName = fd.strFileName;
                }

                item.FileFullName = root + "\\" + fd.strFileName;
                string strImage = "pack://application:,,,/ClassicBurn;component/Resources/Art/FileIcon.PNG";
                (item as FileInfoItem).ParentDirectory = parent;
                item.SmallIcon = Util.GetBitmapImageAsUri(strImage, true);
                item.FileSize = (long)fd.nFileSize;
                item.FileType = Application.Current.FindResource("Crypt_File").ToString();
            }
            item.IsEncryptedFile = true;
            // The archive's UTC file time is shown as local time, and this string is one of the
            // values IsFileSystemItemExist compares.
            item.LastWriteTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.FromFileTimeUtc((long)fd.nLastWriteTime), TimeZoneInfo.Local).ToString("yyyy/MM/dd  HH:mm:ss");
            parent.FileSystemInfoItemList.Add(item);
        }

        /// <summary>
        /// Returns the first encrypted child with that display name, or null.
        /// </summary>
        private FileSystemInfoItem find(DirectoryInfoItem parent, string fileName)
        {
            foreach (var item in parent.FileSystemInfoItemList)
            {
                if ((item.DisplayFileName == fileName) && item.IsEncryptedFile)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// For each plain item sharing a name with an encrypted item at the same level,
        /// MergeFileNodeWithDiffrentEncryptedMode picks which one goes (true drops the plain one);
        /// a dropped encrypted item is recorded for removal, and counts are reduced.
        /// </summary>
        private void CheckDuplicate(DirectoryInfoItem parent)
        {
            List<FileSystemInfoItem> removeItems = new List<FileSystemInfoItem>();
            // folder keeps the original directory because parent is reassigned inside the loop;
            // the foreach still enumerates the list it started with.
            DirectoryInfoItem folder = parent;
            foreach (var item1 in parent.FileSystemInfoItemList)
            {
                if (!item1.IsEncryptedFile)
                {
                    foreach (var item2 in folder.FileSystemInfoItemList)
                    {
                        if (item2.IsEncryptedFile)
                        {
                            if (item1.DisplayFileName == item2.DisplayFileName)
                            {
                                FileSystemInfoItem itemToRemove;
                                if (parent.MergeFileNodeWithDiffrentEncryptedMode(item1, item2, false))
                                    itemToRemove = item1;
                                else
                                    itemToRemove = item2;

                                if (itemToRemove.IsEncryptedFile)
                                {
                                    AddRemovedItem(itemToRemove);
                                    UpdateRemoveFileList();
                                }
                                if (itemToRemove is DirectoryInfoItem)
                                {
                                    parent = (itemToRemove as DirectoryInfoItem).ParentDirectory;
                                    if (parent == null)
                                        parent = _tempVolumeItem;
                                    parent.InvalidFileCountDifference -= (itemToRemove as DirectoryInfoItem).InvalidNameFileCount;
                                }
                                else
                                {
                                    parent = (itemToRemove as FileInfoItem).ParentDirectory;
                                    if (parent == null)
                                        parent = _tempVolumeItem;
                                    parent.InvalidFileCountDifference -= (((itemToRemove as FileInfoItem).IsInvalidName) ? 1 : 0);
                                }

                                if (parent.InvalidFileCountDifference != 0)
                                    UpUpdateInvalidFileCount(parent);
                                // A copy is recorded because the list cannot be changed while it
                                // is being enumerated; removal happens afterwards by full name and
                                // encrypted flag.
                                FileSystemInfoItem itemToRemoveCopy = new FileSystemInfoItem();
                                itemToRemoveCopy.ReInitialize(itemToRemove);
                                removeItems.Add(itemToRemoveCopy);
                                break;
                            }
                        }
                    }
                }
            }

            foreach (FileSystemInfoItem removeItem in removeItems)
            {
                foreach (var item in folder.FileSystemInfoItemList)
                {
                    if ((removeItem.FileFullName == item.FileFullName) && (item.IsEncryptedFile == removeItem.IsEncryptedFile))
                    {
                        folder.FileSystemInfoItemList.Remove(item);
                        break;
                    }
                }
            }
            UpdateUI();
        }

        /// <summary>
        /// The first two levels of the removal tree are passed over, matching the two directory
        /// levels InsertItemToList folds into the volume; below that each recorded name removes the
        /// matching encrypted item, except that a recorded directory with children recurses into
        /// the matching directory.
        /// </summary>
        private void MergeRemovalFile(DirectoryInfoItem mainTree, DirectoryInfoItem removalTree, int depth)
        {
            if (depth < 2)
            {
                foreach (FileSystemInfoItem item in removalTree.FileSystemInfoItemList)
                {
                    if (item is DirectoryInfoItem)
                    {
                        DirectoryInfoItem temp = (DirectoryInfoItem)item;
                        if (temp.FileSystemInfoItemList.Count > 0)
                        {
                            MergeRemovalFile(mainTree, temp, depth + 1);
                        }
                    }
                }
            }
            else
            {
                foreach (FileSystemInfoItem item in removalTree.FileSystemInfoItemList)
                {
                    FileSystemInfoItem founditem = find(mainTree, item.DisplayFileName);
                    if (founditem != null)
                    {
                        if (item is DirectoryInfoItem)
                        {
                            DirectoryInfoItem temp = (DirectoryInfoItem)item;
                            if (temp.FileSystemInfoItemList.Count > 0)
                            {
                                MergeRemovalFile((DirectoryInfoItem)founditem, temp, depth + 1);
                            }
                            else
                            {
                                mainTree.FileSystemInfoItemList.Remove((DirectoryInfoItem)founditem);
                            }
                        }
                        else
                        {
                            mainTree.FileSystemInfoItemList.Remove((FileInfoItem)founditem);
                        }
                    }
                }
            }
        }

        private void EnumFile(IntPtr hRestore, string root, DirectoryInfoItem parent)
        {
            AS_Archive_FindData fd = new AS_Archive_FindData();
            // Asks the engine for every entry under root; root "" lists the archive's top level.
            StringBuilder findPath = new StringBuilder(root + "\\*.*");
            IntPtr fileSearch = AS_Archive.AS_Archive_FindFirstFile(hRestore, findPath, out fd);
            if (fileSearch == IntPtr.Zero)
                return;
            do
            {
                bool isDirectory = false;
                // 0x10 is the standard directory attribute bit.
                if ((fd.nFileAttributes & 0x00000010u) == 0u)
                    isDirectory = false;
                else
                    isDirectory = true;
                InsertItemToList(hRestore, fd, isDirectory, parent, root);
            } while (AS_Archive.AS_Archive_FindNextFile(fileSearch, out fd) == 0);
        }

        /// <summary>
        /// Needs the archive index on the media, otherwise it shows MB_NOT_LAST_DISC; the engine
        /// parses the archive asynchronously, and this method polls every 100 ms until parsing
        /// completes or a query fails.
        /// </summary>
        private void Unlock_Click(object sender, RoutedEventArgs e)
        {
            DeviceInfoItem devItem = CurrentSelectedDevice();
            string path = devItem.DeviceDriverPath + VALLETRA_DRIVER_INTERVAL_SYMBOL;
            if (bOneDriverMode)
            {
                path += VALLETRA_LOCAL_FOLDER_PATH;
                path += VALLETRA_LOCAL_DATA_FOLDER;
            }
            string archive = path + VALLETRA_ARCHIVE_INDEX_FILE;
            if (!File.Exists(archive))
            {
                MessageBox.Show(((string)Application.Current.FindResource("MB_NOT_LAST_DISC")));
                return;
            }
            IntPtr engineHandle = IntPtr.Zero;
            IntPtr restoreHandle = IntPtr.Zero;
            int ret = 1;

            AS_Archive.AS_Archive_OpenEngine(out engineHandle);
            AS_Archive.AS_Archive_OpenRestore(engineHandle, out restoreHandle);
            AS_Archive.AS_Archive_SetupRestore(restoreHandle, AS_Archive.AS_Archive_RestoreCmd.RBF_RESTORE_CMD_INITIALIZE_ASYNC, Marshal.StringToHGlobalUni(archive));
            AS_Archive_ParseState ppParseState;
            ppParseState = new AS_Archive_ParseState();
            UInt32 count = 0;
            do
            {
                if (AS_Archive.AS_Archive_QueryRestore(restoreHandle, AS_Archive.AS_Archive_RestoreData.RBF_RESTORE_DATA_PARSE_STATE, out ppParseState) != 0)
                    break;
                Thread.Sleep(100);
            } while (ppParseState.bIsComplete == 0);
            // A nonzero password count means protection: the three flags are read, saved master
            // keys are tried first, and only then group IDs or a prompt.
            if (AS_Archive.AS_Archive_QueryRestore(restoreHandle, AS_Archive.AS_Archive_RestoreData.RBF_RESTORE_DATA_PASSWORD_COUNT, out count) == 0 && count != 0)
            {
                UInt32 nValue;
                AS_Archive.AS_Archive_QueryRestore(restoreHandle, AS_Archive.AS_Archive_RestoreData.RBF_RESTORE_DATA_IS_PASSWORD_ENCRYPTED, out nValue);
                bool tryPassword = nValue != 0 ? true : false;
                AS_Archive.AS_Archive_QueryRestore(restoreHandle, AS_Archive.AS_Archive_RestoreData.RBF_RESTORE_DATA_IS_PASSWORD_INCORRECT, out nValue);
                bool needPassword = nValue != 0 ? true : false;
                AS_Archive.AS_Archive_QueryRestore(restoreHandle, AS_Archive.AS_Archive_RestoreData.RBF_RESTORE_DATA_IS_MASTER_PASSWORD, out nValue);
                bool isMaster = nValue != 0 ? true : false;
                ret = VerifyMasterPassword(restoreHandle);

                if (ret != RESTORE_PASSWORD_RESULT_SUCCESS)
                {
                    // Protected by group ID alone: the policy group IDs are tried.
                    if (tryPassword && !needPassword && !isMaster)
                    {
                        ret = IsGroupPermit(restoreHandle);
                    }
                    else if (!tryPassword && !needPassword && isMaster != false && !IsEnableMasterPassword())
                    {
                        MessageBox.Show(((string)Application.Current.FindResource("MB_INCORRECT_GROUPID")), "QuavoTor SafeMedia", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        // Otherwise group IDs are tried first when a password or master is
                        // involved, and the user is prompted only if they fail.
                        if (needPassword || isMaster)
                        {
                            ret = IsGroupPermit(restoreHandle);
                        }

                        if (ret != RESTORE_PASSWORD_RESULT_SUCCESS)
                        {
                            RBPWBox wnd = new RBPWBox();
                            bool result = (bool)wnd.ShowDialog();
                            if (result)
                            {
                                string password = wnd.passwordBox.Password;
                                if (password != string.Empty)
                                {
                                    // With master passwords enabled the typed text is tried as the
                                    // master password first; on success its name and key are saved
                                    // for VerifyMasterPassword.
                                    if (IsEnableMasterPassword())
                                    {
                                        ret = SetupRestoreSecret(restoreHandle, AS_Archive.AS_Archive_RestoreCmd.RBF_RESTORE_CMD_SET_MASTER_PASSWORD, password);
                                    }
                                    if (ret != RESTORE_PASSWORD_RESULT_SUCCESS)
                                    {
                                        // Otherwise it is set as the archive password or verified
                                        // the way group IDs are.
                                        if (needPassword)
                                        {
                                            ret = SetupRestoreSecret(restoreHandle, AS_Archive.AS_Archive_RestoreCmd.RBF_RESTORE_CMD_SET_PASSWORD, password);
                                        }
                                        else
                                        {
                                            ret = ComparePassword(restoreHandle, password);
                                        }
                                    }
                                    else
                                    {
                                        StringBuilder master_key = new StringBuilder(51);
                                        AS_Archive.AS_Archive_QueryRestore(restoreHandle, AS_Archive.AS_Archive_RestoreData.RBF_RESTORE_DATA_EXTERNAL_MASTER, master_key);
                                        StringBuilder key = new StringBuilder(password);
                                        SetMasterKeyToReg(master_key, key, true); ;
                                    }
                                }
                            }
                            else
                            {
                                ret = RESTORE_PASSWORD_RESULT_CANCEL;
                            }
                        }
                    }
                }

                // INIT and CANCEL end without a message; any other failure names a group-ID or
                // password error, and success lists the archive, applies saved removals, resolves
                // same-name clashes and hides the banner.
                if (ret != RESTORE_PASSWORD_RESULT_INIT && ret != RESTORE_PASSWORD_RESULT_CANCEL)
                {
                    if (ret != RESTORE_PASSWORD_RESULT_SUCCESS)
                    {
                        if (tryPassword && !needPassword)
                            MessageBox.Show(((string)Application.Current.FindResource("MB_INCORRECT_GROUPID")), "QuavoTor SafeMedia", MessageBoxButton.OK, MessageBoxImage.Warning);
                        else
                            MessageBox.Show(((string)Application.Current.FindResource("MB_INCORRECT_PASSWORD")), "QuavoTor SafeMedia", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        string root = string.Empty;
                        EnumFile(restoreHandle, root, CurrentSelectedDevice().VolumeDirectory);
                        MergeRemovalFile(CurrentSelectedDevice().VolumeDirectory, CurrentSelectedDevice().RemovalDirectory, 0);
                        CheckDuplicate(CurrentSelectedDevice().VolumeDirectory);
                        Unlock.Visibility = System.Windows.Visibility.Hidden;
                        AdjustListViewHeaderHeight();
                        UpdateUI();
                    }
                }

            }
            else if (count == 0)
            {
                string root = string.Empty;
                EnumFile(restoreHandle, root, CurrentSelectedDevice().VolumeDirectory);
                MergeRemovalFile(CurrentSelectedDevice().VolumeDirectory, CurrentSelectedDevice().RemovalDirectory, 0);
                CheckDuplicate(CurrentSelectedDevice().VolumeDirectory);
                Unlock.Visibility = System.Windows.Visibility.Hidden;
                AdjustListViewHeaderHeight();
                UpdateUI();
            }


            CurrentSelectedDevice().VolumeDirectory.IsAddedFileExistsChecked = Unlock.Visibility != Visibility.Visible; //After decrypt new added files needs to be checked whether exists or not

            CloseHandleForASEngineRestore(engineHandle, restoreHandle);
        }

        /// <summary>
        /// Returns INIT when master passwords are disabled or no MasterKey subkey exists; each
        /// value name the engine accepts as a master name has its stored bytes decrypted and tried,
        /// and the first success returns at once, otherwise the last result is returned.
        /// </summary>
        private int VerifyMasterPassword(IntPtr pHandleRestore)
        {
            int verifyResult = RESTORE_PASSWORD_RESULT_INIT;
            if (!IsEnableMasterPassword())
                return verifyResult;

            RegistryKey currentUser = Registry.CurrentUser;
            using (RegistryKey masterKeys = currentUser.OpenSubKey(REG_BRILERO_PATH + "\\MasterKey"))
            {
                if (masterKeys != null)
                {
                    foreach (string masterName in masterKeys.GetValueNames())
                    {
                        verifyResult = AS_Archive.AS_Archive_SetupRestore(pHandleRestore, AS_Archive.AS_Archive_RestoreCmd.RBF_RESTORE_CMD_SET_MASTER_NAME, Marshal.StringToHGlobalUni(masterName));
                        if (verifyResult == RESTORE_PASSWORD_RESULT_SUCCESS)
                        {
                            byte[] encryptedKey = (byte[])masterKeys.GetValue(masterName);
                            StringBuilder decryptedKey = new StringBuilder(256);
                            int keyLength = encryptedKey.Length;
                            DecryptPassword(encryptedKey, decryptedKey, ref keyLength);
                            verifyResult = SetupRestoreSecret(pHandleRestore, AS_Archive.AS_Archive_RestoreCmd.RBF_RESTORE_CMD_SET_MASTER_PASSWORD, decryptedKey.ToString());
                            if (verifyResult == RESTORE_PASSWORD_RESULT_SUCCESS)
                                return verifyResult;
                        }
                    }
                }
            }
            return verifyResult;
        }

        /// <summary>
        /// Tries each slot the policy marks readable, returning at the first accepted group ID;
        /// ERROR results when no slot is tried.
        /// </summary>
        private int IsGroupPermit(IntPtr pHandleRestore)
        {
            int permitResult = RESTORE_PASSWORD_RESULT_ERROR;
            for (int i = 0; i < GROUP_COUNT; i++)
            {
                if (GetPMFGorupReadPermission(i))
                {
                    StringBuilder groupID = new StringBuilder(GROUP_ID_LENGTH);
                    if (GetPMFGorupID(i, groupID))
                    {
                        permitResult = ComparePassword(pHandleRestore, groupID.ToString());
                        if (permitResult == RESTORE_PASSWORD_RESULT_SUCCESS)
                        {
                            return permitResult;
                        }
                    }
                }
            }
            return permitResult;
        }

        /// <summary>
        /// An empty or null password is refused without calling the engine.
        /// </summary>
        private int ComparePassword(IntPtr pHandleRestore, string password)
        {
            if (password != null && password.Length > 0)
            {
                return SetupRestoreSecret(pHandleRestore, AS_Archive.AS_Archive_RestoreCmd.RBF_RESTORE_CMD_VERIFY_PASSWORD, password);
            }
            return RESTORE_PASSWORD_RESULT_ERROR;
        }

        // Hands a password or key to the engine in an unmanaged copy, which is cleared and freed once the engine has it.
        private static int SetupRestoreSecret(IntPtr pHandleRestore, AS_Archive.AS_Archive_RestoreCmd cmd, string secret)
        {
            // The ANSI conversion uses the system code page, so characters outside it are replaced
            // before the engine sees them.
            IntPtr pSecret = Marshal.StringToHGlobalAnsi(secret);
            try
            {
                return AS_Archive.AS_Archive_SetupRestore(pHandleRestore, cmd, pSecret);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocAnsi(pSecret);
            }
        }

        /// <summary>
        /// The restore session is closed before the engine, and zero handles are skipped.
        /// </summary>
        private void CloseHandleForASEngineRestore(IntPtr pHandleEngine, IntPtr pHandleRestore)
        {
            if (pHandleRestore != IntPtr.Zero)
            {
                AS_Archive.AS_Archive_CloseRestore(pHandleRestore);
            }
            if (pHandleEngine != IntPtr.Zero)
            {
                AS_Archive.AS_Archive_CloseEngine(pHandleEngine);
            }
        }


        private void Cloud_Click(object sender, RoutedEventArgs e)
        {
            // Installs a Windows Forms synchronization context on this thread and stops Windows
            // Forms from installing another one automatically.
            System.Threading.SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            // Providers are created only on the first click: each gets its own registry subkey
            // under the application's user data key and a distinct id from 6 to 14, and all are
            // registered and initialized; CloseButton_Click and Burn_Click unregister and clear
            // them.
            if (_pickerCreatorList.Count == 0)
            {
                DesktopExtension.Install();
                HostApp.SetGlobalKey(System.Windows.Forms.Application.UserAppDataRegistry);
                var dropboxSubReg = System.Windows.Forms.Application.UserAppDataRegistry.CreateSubKey("Dropbox");
                var googleDriveSubReg = System.Windows.Forms.Application.UserAppDataRegistry.CreateSubKey("GoogleDrive");
                var boxSubReg = System.Windows.Forms.Application.UserAppDataRegistry.CreateSubKey("Box");
                var sugarSyncSubReg = System.Windows.Forms.Application.UserAppDataRegistry.CreateSubKey("SugarSync");
                var cloudMeSubReg = System.Windows.Forms.Application.UserAppDataRegistry.CreateSubKey("CloudMe");
                var ftpSubReg = System.Windows.Forms.Application.UserAppDataRegistry.CreateSubKey("FTP");
                var mediaFireSubReg = System.Windows.Forms.Application.UserAppDataRegistry.CreateSubKey("MediaFire");
                var zenlaRoSubReg = System.Windows.Forms.Application.UserAppDataRegistry.CreateSubKey("ZenlaRo");

                var oneDriverSubReg = System.Windows.Forms.Application.UserAppDataRegistry.CreateSubKey("OneDrive");
                
                _pickerCreatorList.Add(new CloudStoragePicker.Dropbox.DropboxPickerCreator(dropboxSubReg, 6, int.MaxValue, 0));
                _pickerCreatorList.Add(new CloudStoragePicker.GoogleDrive.GoogleDrivePickerCreator(googleDriveSubReg, 7, int.MaxValue, 0));
                _pickerCreatorList.Add(new CloudStoragePicker.Box.BoxPickerCreator(boxSubReg, 8, int.MaxValue, 0));
                _pickerCreatorList.Add(new CloudStoragePicker.SugarSync.SugarSyncPickerCreator(sugarSyncSubReg, 9, int.MaxValue, 0));
                _pickerCreatorList.Add(new CloudStoragePicker.CloudMe.CloudMePickerCreator(cloudMeSubReg, 10, int.MaxValue, 0));
                _pickerCreatorList.Add(new CloudStoragePicker.FTP.FTPPickerCreator(ftpSubReg, 11, int.MaxValue, 0));
                _pickerCreatorList.Add(new CloudStoragePicker.MediaFire.MediaFirePickerCreator(mediaFireSubReg, 12, int.MaxValue, 0));
                _pickerCreatorList.Add(new CloudStoragePicker.ZenlaRo.ZenlaRoPickerCreator(zenlaRoSubReg, 13, int.MaxValue, 0));
                _pickerCreatorList.Add(new CloudStoragePicker.OneDrive.OneDrivePickerCreator(oneDriverSubReg, 14, int.MaxValue, 0));
                
                foreach (var item in _pickerCreatorList)
                    PickerManager.Instance.RegisterPickerCreatorAndInit(item);
                
                PickerManager.Instance.TryInit(this);
                
            }
            {
                string pickername = ((string)Application.Current.FindResource("Cloud_Name"));
                ShowForm(pickername);
            }

        }

        /// <summary>
        /// Shows the inner exception's message when there is one, since that usually carries the
        /// cause.
        /// </summary>
        void ShowForm(string pickername)
        {
            try
            {
                OpenPicker(pickername);
            }
            catch (Exception e)
            {
                Exception inner = e.InnerException;
                if (inner == null)
                    MessageBox.Show(this, e.Message);
                else
                    MessageBox.Show(this, inner.Message);
            }
        }

        List<PickerCreator> _pickerCreatorList = new List<PickerCreator>();
        System.Drawing.Icon _cloudIcon = null;

        /// <summary>
        /// After a picker cancel (null) nothing happens; otherwise the files download into
        /// CloudDownload\&lt;tick count&gt; under the option temp path, a fresh folder for each
        /// call, and the top-level entries of the downloaded folder are added to the current
        /// directory only, skipping duplicates.
        /// </summary>
        void OpenPicker(string pickername)
        {
            string output = null;
            PickerOpenFlags flags = PickerOpenFlags.Download | PickerOpenFlags.RadioEnable;
            int processIndex = 0;
            int provider_id;
            string initialfile = "QuavoTor SafeMedia";
            var recentFiles = new CloudStoragePicker.DownloadList();
            DownloadList rFiles = null;
            if (_cloudIcon == null)
                _cloudIcon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            rFiles = PickerManager.Instance.Open(System.IntPtr.Zero,
                                pickername,
                                Application.Current.FindResource("MB_OK").ToString(),    //"OK",
                                "Download 2",
                                flags,
                                Application.Current.FindResource("AnyFile").ToString() + "(*.*)|*.*", //"All Files",
                                ref processIndex, out provider_id,
                                ref output, ref initialfile, "", // multiple_extensions,
                                PickerDisplayLocations.LocalButton |
                PickerDisplayLocations.CloudButton |
                PickerDisplayLocations.ShareLink |
                PickerDisplayLocations.ShareLinkOption |
                PickerDisplayLocations.CloudSyncButton,
                                0, recentFiles);


            if (rFiles == null)
                return;
            var flags2 = PickerDownloadAndUploadFlags.FromDownloadFlags | PickerDownloadAndUploadFlags.FileDevNode | PickerDownloadAndUploadFlags.DriveDevNode | PickerDownloadAndUploadFlags.Subfolders;

            // An empty temp path leaves a relative CloudDownload folder under the current
            // directory.
            string initialpath = Util.GetOptionTempFilePath();
            if (initialpath != null && initialpath != string.Empty)
            {
                initialpath += "\\";
            }
            initialpath += "CloudDownload\\";
            initialpath += Environment.TickCount.ToString();

            System.IO.Directory.CreateDirectory(initialpath);

            if (PickerManager.Instance.Download(System.IntPtr.Zero,
                                Application.Current.FindResource("MB_DOWNLOADING").ToString(),   //"Downloading...",
                                null,
                                Application.Current.FindResource("MB_CANCEL").ToString(),       //"Cancel",
                                flags2,
                                initialpath,
                                rFiles,
                                null,
                                null, null))
            {

                DirectoryInfo directory = new DirectoryInfo(initialpath + "\\" + output);
                FileInfo[] downloadedFiles = directory.GetFiles();
                DirectoryInfo[] downloadedDirectory = directory.GetDirectories();
                CurrentSelectedDirectory.JudgeStart(downloadedFiles.Length + downloadedDirectory.Length, false);
                CurrentSelectedDirectory.InvalidFileCountDifference = 0;
                foreach (FileInfo item in downloadedFiles)
                {
                    FileInfoItem fii = new FileInfoItem(item, CurrentSelectedDirectory.FileNameMaxLength);
                    if (!CurrentSelectedDirectory.JudgeIsAlreadyInList(fii, false, _removeFileListDirectory))
                    {
                        if (fii.IsInvalidName)
                        {
                            CurrentSelectedDirectory.InvalidFileCountDifference += 1;
                            fii.setInvalidFileType(true);
                        }
                        else
                        {
                            fii.setInvalidFileType(false);
                        }

                        CurrentSelectedDirectory.FileSystemInfoItemList.Add(fii);
                        fii.ParentDirectory = CurrentSelectedDirectory;
                    }
                }

                foreach (DirectoryInfo item in downloadedDirectory)
                {
                    DirectoryInfoItem dii = new DirectoryInfoItem(item, CurrentSelectedDirectory.FileNameMaxLength);
                    if (!CurrentSelectedDirectory.JudgeIsAlreadyInList(dii, false, _removeFileListDirectory))
                    {
                        CurrentSelectedDirectory.InvalidFileCountDifference += dii.InvalidNameFileCount;
                        CurrentSelectedDirectory.FileSystemInfoItemList.Add(dii);
                        dii.ParentDirectory = CurrentSelectedDirectory;
                    }
                }

                if (CurrentSelectedDirectory.InvalidFileCountDifference != 0)
                    UpUpdateInvalidFileCount(CurrentSelectedDirectory);

                UpdateRemoveFileList();
                UpdateUI();
            }
        }

        /// <summary>
        /// Runs on a task or, in encrypt mode, on the UI thread; the first pass sums sizes and
        /// counts files for the progress bar, the size check runs on the UI thread, and the second
        /// pass builds items here while every change to bound lists goes through Dispatcher.Invoke.
        /// Every exit sets _bAddFileEnd so ModifyProgress closes the dialog.
        /// </summary>
        private void AddFiles()
        {
            _bAddFileEnd = false;
            if (_files.Length == 0 || !FilesAddEnable(_files[0]))
            {
                _bAddFileEnd = true;
                return;
            }

            // Static counters read by ModifyProgress; the count reached by the first pass becomes
            // the total for the second.
            QuaneMex.DataSourceFactory.DirectoryInfoItem.TotalFileCount = 0;
            QuaneMex.DataSourceFactory.DirectoryInfoItem.CurrentFileCount = 0;
            CurrentSelectedDirectory.JudgeStart(_files.Length, false);

            float totalSize = 0;
            foreach (String item in _files)
            {
                if (File.Exists(item))
                {
                    FileInfo fileItem = new FileInfo(item);
                    totalSize += (float)fileItem.Length;
                    ++QuaneMex.DataSourceFactory.DirectoryInfoItem.CurrentFileCount;
                }
                else
                    totalSize += this.GetFolderTotalSize(item);
            }
            bool result = false;

            this.Dispatcher.Invoke(new Action(() => { result = AddedFolderAndFilesSizeIsSuitable(totalSize); }), System.Windows.Threading.DispatcherPriority.Normal);
            if (!result)
            {
                _bAddFileEnd = true;
                return;
            }

            QuaneMex.DataSourceFactory.DirectoryInfoItem.TotalFileCount = QuaneMex.DataSourceFactory.DirectoryInfoItem.CurrentFileCount;
            QuaneMex.DataSourceFactory.DirectoryInfoItem.CurrentFileCount = 0;
            CurrentSelectedDirectory.InvalidFileCountDifference = 0;
            _userFileListDirectory.InvalidFileCountDifference = 0;
            foreach (String item in _files)
            {
                if (File.Exists(item))
                {
                    FileInfoItem newFile;
                    ++QuaneMex.DataSourceFactory.DirectoryInfoItem.CurrentFileCount;
                    FileInfo fileInfo = new FileInfo(item);
                    newFile = new FileInfoItem(fileInfo, CurrentSelectedDirectory.FileNameMaxLength);

                    bool bExist = false;
                    this.Dispatcher.Invoke(new Action(() => { bExist = CurrentSelectedDirectory.JudgeIsAlreadyInList(newFile, false, _removeFileListDirectory); }), System.Windows.Threading.DispatcherPriority.Normal);

                    if (!bExist)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            CurrentSelectedDirectory.FileSystemInfoItemList.Add(newFile);
                            _userFileListDirectory.FileSystemInfoItemList.Add(newFile);
                            // The new item's own difference is cleared because its invalid name is
                            // counted on the directory and user list below.
                            newFile.InvalidFileCountDifference = 0;
                        }), System.Windows.Threading.DispatcherPriority.Normal);
                        if (newFile.IsInvalidName)
                        {
                            CurrentSelectedDirectory.InvalidFileCountDifference += 1;
                            _userFileListDirectory.InvalidFileCountDifference += 1;
                            newFile.setInvalidFileType(true);
                        }
                        else
                        {
                            newFile.setInvalidFileType(false);
                        }
                        newFile.ParentDirectory = CurrentSelectedDirectory;
                    }
                }
                else
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(item);
                    DirectoryInfoItem newDirectory = new DirectoryInfoItem(directoryInfo, CurrentSelectedDirectory.FileNameMaxLength);
                    bool bExist = false;
                    this.Dispatcher.Invoke(new Action(() => { bExist = CurrentSelectedDirectory.JudgeIsAlreadyInList(newDirectory, false, _removeFileListDirectory); }), System.Windows.Threading.DispatcherPriority.Normal);
                    if (!bExist)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            CurrentSelectedDirectory.FileSystemInfoItemList.Add(newDirectory);
                            CurrentSelectedDirectory.InvalidFileCountDifference += newDirectory.InvalidNameFileCount;
                            _userFileListDirectory.FileSystemInfoItemList.Add(newDirectory);
                            _userFileListDirectory.InvalidFileCountDifference += newDirectory.InvalidNameFileCount;
                            newDirectory.ParentDirectory = CurrentSelectedDirectory;
                        }), System.Windows.Threading.DispatcherPriority.Normal);
                        
                    }
                }
            }

            // Saving, count propagation and the UI refresh run on the UI thread before completion
            // is signalled.
            this.Dispatcher.Invoke(new Action(() =>
            {
                UpdateRemoveFileList();
                UpdateCurrentFileList();
                if (CurrentSelectedDirectory.InvalidFileCountDifference != 0)
                    UpUpdateInvalidFileCount(CurrentSelectedDirectory);

                UpdateUI();
            }), System.Windows.Threading.DispatcherPriority.Normal);
            _bAddFileEnd = true;
        }

        /// <summary>
        /// Polls every 10 ms: with a known total, Value = base + (Max - base) × current / total, so
        /// base 300, current 5 and total 20 give 300 + 9700 × 5 / 20 = 2725, shown as "27%"; before
        /// the total is known the bar creeps by 1 up to 90% and remembers where it stopped.
        /// </summary>
        private void ModifyProgress()
        {
            double baseValue = 0;
            while (!_bAddFileEnd)
            {
                Thread.Sleep(10);
                this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (QuaneMex.DataSourceFactory.DirectoryInfoItem.TotalFileCount != 0)
                        {
                            _addFileProgressBar.Value = baseValue + (_addFileProgressBar.Max - baseValue) * QuaneMex.DataSourceFactory.DirectoryInfoItem.CurrentFileCount / QuaneMex.DataSourceFactory.DirectoryInfoItem.TotalFileCount;
                            _addFileProgressBar.Label = ((int)(_addFileProgressBar.Value / 100)).ToString() + "%";
                        }
                        else
                        {
                            if (_addFileProgressBar.Value < _addFileProgressBar.Max * 9 / 10)
                            {
                                _addFileProgressBar.Value += 1;
                                _addFileProgressBar.Label = ((int)(_addFileProgressBar.Value / 100)).ToString() + "%";
                                baseValue = _addFileProgressBar.Value;
                            }
                        }
                    }), System.Windows.Threading.DispatcherPriority.Normal
                );
            }

            // Finish add file action, close the progress bar.
            this.Dispatcher.Invoke(new Action(() =>
                {
                    // Fills the bar, closes it and clears the field, which also ends the
                    // ShowDialog call that opened it.
                    if (_addFileProgressBar != null)
                    {
                        _addFileProgressBar.Value = _addFileProgressBar.Max;
                        _addFileProgressBar.Close();
                        _addFileProgressBar = null;
                    }
                }), System.Windows.Threading.DispatcherPriority.Normal
            );
        }

        /// <summary>
        /// Builds a full item tree only to sum its size, so the name length limit does not matter
        /// here.
        /// </summary>
        private float GetFolderTotalSize(string folderName)
        {
            DirectoryInfo di = new DirectoryInfo(folderName);
            DirectoryInfoItem folder = new DirectoryInfoItem(di, FILE_NAME_LENGTH_USB_DEFAULT);
            return folder.GetTotalSize();
        }

        /// <summary>
        /// Ignored in encrypt mode; otherwise the dropped paths go through the same two-task
        /// progress pattern as AddNewFolder_Click.
        /// </summary>
        private void FileBurnList_Drop(object sender, DragEventArgs e)
        {
            if (EditMode == EditModeType.Ecrypt)
                return;

            _files = (string[])e.Data.GetData(DataFormats.FileDrop);
            _addFileProgressBar = new AddFileProgressBar();
            _addFileProgressBar.Left = this.Left + (this.Width - _addFileProgressBar.Width) / 2;
            _addFileProgressBar.Top = this.Top + (this.Height - _addFileProgressBar.Height) / 2;
            _addFileProgressBar.Value = 0;
            _addFileProgressBar.Max = 10000;
            _bAddFileEnd = false;
            var addFileTask = new Task(ModifyProgress);
            addFileTask.Start();
            var getFilesTask = new Task(AddFiles);
            getFilesTask.Start();
            _addFileProgressBar.ShowDialog();
        }

        /// <summary>
        /// Only file drops show the copy cursor; marking the event handled keeps the list from
        /// overriding the effect.
        /// </summary>
        private void FileBurnList_DragOver(object sender, DragEventArgs e)
        {
            if (EditMode == EditModeType.Ecrypt)
                e.Effects = DragDropEffects.None;
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Opens the selected item only when the pointer is over its row, so double clicks on empty
        /// space do nothing.
        /// </summary>
        private void FileBurnList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            //Double-click on list item opens it.
            if (FileBurnList.SelectedItem != null)
            {
                ListBoxItem lbitem = FileBurnList.ItemContainerGenerator.ContainerFromItem(FileBurnList.SelectedItem) as ListBoxItem;

                if (lbitem != null)
                {
                    if (lbitem.IsMouseOver)
                    {
                        FileBurnList_OpenSelectedItem();
                    }
                }
            }
        }

        private void FileBurnList_MouseDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void FileBurnList_LeftMouseDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void FileBurnList_OpenSelectedItem()
        {
            // Opening a folder expands and selects it in the tree; files do nothing.
            DirectoryInfoItem item = FileBurnList.SelectedItem as DirectoryInfoItem;
            if (item!=null)
            {
                item.IsExpanded = true;
                item.IsSelected = true;
            }
        }

        /// <summary>
        /// With nothing selected the menu offers adding, enabled like the add-file button; with a
        /// selection it offers removal, enabled only when all selected items are removable, and
        /// renaming for a single item; encrypt mode disables all three.
        /// </summary>
        private void FileBurnList_ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Determine the right operation tools for list context tools.
            if (FileBurnList.SelectedItem == null)
            {
                AddContextMenuItem.Visibility = Visibility.Visible;
                if (addNewFileButton.IsEnabled)
                {
                    AddContextMenuItem.IsEnabled = true;
                }
                else
                {
                    AddContextMenuItem.IsEnabled = false;
                }
                AddFilesContextMenuItem.Visibility = Visibility.Visible;
                AddFolderContextMenuItem.Visibility = Visibility.Visible;
                RemoveContextMenuItem.Visibility = Visibility.Collapsed;
                RenameContextMenuItem.Visibility = Visibility.Collapsed;
            }
            else
            {
                AddContextMenuItem.Visibility = Visibility.Collapsed;
                AddFilesContextMenuItem.Visibility = Visibility.Collapsed;
                AddFolderContextMenuItem.Visibility = Visibility.Collapsed;
                RemoveContextMenuItem.Visibility = Visibility.Visible;

                //Can not rename more than one items!
                RenameContextMenuItem.Visibility = FileBurnList.SelectedItems.Count > 1 ? Visibility.Collapsed : Visibility.Visible;

                //Determine the availablity of remove operation.
                bool canRemove = FileBurnList.SelectedItems.Count > 0;

                foreach (FileSystemInfoItem item in FileBurnList.SelectedItems)
                {
                    if (!CanRemove(item))
                    {
                        canRemove = false;
                        break;
                    }
                }

                RemoveContextMenuItem.IsEnabled = canRemove;

                //Determine the availablity of rename operation.
                if (CanRename(FileBurnList.SelectedItem as FileSystemInfoItem))
                {
                    RenameContextMenuItem.IsEnabled = true;
                }
                else
                {
                    RenameContextMenuItem.IsEnabled = false;
                }
            }
            if (EditMode == EditModeType.Ecrypt)
            {
                AddContextMenuItem.IsEnabled = false;
                RemoveContextMenuItem.IsEnabled = false;
                RenameContextMenuItem.IsEnabled = false;
            }
        }


        // Broadcast message so any other instances will hide or show their windows,
        // which is the HWND_BROADCAST special value passed to the SendNotifyMessage API.
        private const int HWND_BROADCAST = 0x0ffff;

        // Values sent in the lparam passed to SendNotifyMessage to hide or show the other windows.
        private const int WINDOW_HIDE = 0x22B;
        private const int WINDOW_SHOW = 0x1bc;
        private void HideAllValletraWindow()
        {
            QuaneMex.Windows.Interop.Win32.SendNotifyMessage((IntPtr)HWND_BROADCAST, SendMessageID, (IntPtr)0, (IntPtr)WINDOW_HIDE);
        }

        /// <summary>
        /// Counterpart of the WINDOW_HIDE broadcast sent on load, sent as this window closes.
        /// </summary>
        private void ShowAllValletraWindow()
        {
            QuaneMex.Windows.Interop.Win32.SendNotifyMessage((IntPtr)HWND_BROADCAST, SendMessageID, (IntPtr)0, (IntPtr)WINDOW_SHOW);
        }

        /// <summary>
        /// Encrypt mode encrypts the drive instead of burning; otherwise every list is saved so the
        /// XML is current, and the drive letter, copy count and XML path are sent to the burner
        /// before the providers are unregistered and the window closes.
        /// </summary>
        private void Burn_Click(object sender, RoutedEventArgs e)
        {
            if (EditMode == EditModeType.Ecrypt)
            {
                EncryptDriveFile();
                return;
            }

            int nSelectedDriver = DriverComboBox.SelectedIndex;

            if (nSelectedDriver < 0)
                return;
            string deviceLetter = _deviceListMgr.DeviceInfoItems[DriverComboBox.SelectedIndex].DeviceDriverPath;
            _deviceListMgr.SaveFileListForEachDevice();
            FileListDataMgr fileListDataMgr = FileListDataMgr.GetFileListDataMgrInstance();
            string filepath = fileListDataMgr.GetFileListXmlNameAsDriverPath(deviceLetter);
            int copyNumber = (int)BurnNumberSpinner.Value;
            _messageManager.SendNormalBurnCommand(deviceLetter, copyNumber, filepath);
            foreach (var item in _pickerCreatorList)
                PickerManager.Instance.UnRegisterPickerCreator(item);
            _pickerCreatorList.Clear();
            this.Close();
            ShowAllValletraWindow();
        }

        #region VolumeDataTree
        private void OnDriverSystemExpanded(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = (TreeViewItem)e.OriginalSource;
        }
        /// <summary>
        /// Directories become the current directory through the backing field, and editability
        /// follows the volume-name rule for the root and CanRename for everything else.
        /// </summary>
        private void OnItemSelected(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = (TreeViewItem)e.OriginalSource;
            var obj = (FileSystemInfoItem)item.Header;
            if (obj is DirectoryInfoItem)
            {
                _currentSelectedDirectory = (DirectoryInfoItem)obj;

                item.IsExpanded = true;
            }

            if (obj != null && CurrentSelectedDevice() != null)
            {
                obj.IsEditable = (obj == _tempVolumeItem) ? VolumeNameCanEdit(CurrentSelectedDevice()) : CanRename(obj);
            }
            UpdateControlsStatus();
        }

        #endregion VolumeDataTree
    }
}
