/*
 * Windows Forms host whose Cloud handler, also run once by itself when the window first shows,
 * does a one-time setup on its first run. That setup registers nine provider picker creators, each
 * on its own subkey of the application's user registry key, and initialises the PickerManager
 * singleton with this window as callback. Every run then opens the picker, downloads the chosen
 * files into a new folder, lists them on the console and builds another V205 FTP picker. The
 * creators list is both the setup's once-only guard and what OnFormClosed unregisters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CloudStorageService.DesktopExtension;
using CloudStoragePicker;

// An example host of the cloud pickers. Its window does what ClassicBurn's MainWindow does on its Cloud button
// (Cloud_Click, ShowForm, OpenPicker), under this program's own registry keys, and prints the files that arrived;
// then it creates a V205 picker through its PickerFactory, as an outside host does.
static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread for its dialogs and
    /// COM-based controls.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.Run(new HostWindow());
    }
}

class HostWindow : Form, IPickerCallback
{
    /// <summary>
    /// Used only to read TempPath under HKEY_CURRENT_USER. It is not the key that
    /// Application.UserAppDataRegistry opens, which is built from the company, product and version
    /// names.
    /// </summary>
    const string REG_PATH = @"Software\PickerHost";
    readonly List<PickerCreator> _pickerCreatorList = new List<PickerCreator>();

    public HostWindow()
    {
        Text = "PickerHost";
        ClientSize = new Size(240, 60);
        var cloud = new Button { Text = "Cloud", Location = new Point(80, 18) };
        cloud.Click += Cloud_Click;
        Controls.Add(cloud);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Queued rather than called, so setup and picker run after OnShown returns and the window
        // is on screen, through the same handler as a button press.
        BeginInvoke((EventHandler)Cloud_Click, this, EventArgs.Empty);
    }

    void Cloud_Click(object sender, EventArgs e)
    {
        System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Makes the WinForms context current on the UI thread before any picker is made; with
        // AutoInstall off, WinForms does not install a fresh context of its own when later
        // controls are created.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        // The list is empty only before the first run and after OnFormClosed, so the registration
        // below runs once per window.
        if (_pickerCreatorList.Count == 0)
        {
            DesktopExtension.Install();
            HostApp.SetGlobalKey(Application.UserAppDataRegistry);
            // CreateSubKey opens the subkey when it already exists, so settings kept there by
            // earlier runs are reused.
            var dropboxSubReg = Application.UserAppDataRegistry.CreateSubKey("Dropbox");
            var googleDriveSubReg = Application.UserAppDataRegistry.CreateSubKey("GoogleDrive");
            var boxSubReg = Application.UserAppDataRegistry.CreateSubKey("Box");
            var sugarSyncSubReg = Application.UserAppDataRegistry.CreateSubKey("SugarSync");
            var cloudMeSubReg = Application.UserAppDataRegistry.CreateSubKey("CloudMe");
            var ftpSubReg = Application.UserAppDataRegistry.CreateSubKey("FTP");
            var mediaFireSubReg = Application.UserAppDataRegistry.CreateSubKey("MediaFire");
            var zenlaRoSubReg = Application.UserAppDataRegistry.CreateSubKey("ZenlaRo");
            var oneDriverSubReg = Application.UserAppDataRegistry.CreateSubKey("OneDrive");

            _pickerCreatorList.Add(new CloudStoragePicker.Dropbox.DropboxPickerCreator(dropboxSubReg, 6, int.MaxValue, 0));
            _pickerCreatorList.Add(new CloudStoragePicker.GoogleDrive.GoogleDrivePickerCreator(googleDriveSubReg, 7, int.MaxValue, 0));
            _pickerCreatorList.Add(new CloudStoragePicker.Box.BoxPickerCreator(boxSubReg, 8, int.MaxValue, 0));
            _pickerCreatorList.Add(new CloudStoragePicker.SugarSync.SugarSyncPickerCreator(sugarSyncSubReg, 9, int.MaxValue, 0));
            _pickerCreatorList.Add(new CloudStoragePicker.CloudMe.CloudMePickerCreator(cloudMeSubReg, 10, int.MaxValue, 0));
            _pickerCreatorList.Add(new CloudStoragePicker.FTP.FTPPickerCreator(ftpSubReg, 11, int.MaxValue, 0));
            _pickerCreatorList.Add(new CloudStoragePicker.MediaFire.MediaFirePickerCreator(mediaFireSubReg, 12, int.MaxValue, 0));
            // Each creator gets a distinct number from 6 to 14; FTP's 11 and its subkey reappear
            // in CreateV205Picker.
            _pickerCreatorList.Add(new CloudStoragePicker.ZenlaRo.ZenlaRoPickerCreator(zenlaRoSubReg, 13, int.MaxValue, 0));
            _pickerCreatorList.Add(new CloudStoragePicker.OneDrive.OneDrivePickerCreator(oneDriverSubReg, 14, int.MaxValue, 0));

            foreach (var item in _pickerCreatorList)
                PickerManager.Instance.RegisterPickerCreatorAndInit(item);

            // TryInit follows every registration, with this window as the IPickerCallback the
            // pickers report to.
            PickerManager.Instance.TryInit(this);
        }
        // These run on every press, so each press also creates a new V205 picker.
        ShowForm("Cloud");
        CreateV205Picker();
    }

    void ShowForm(string pickername)
    {
        try
        {
            OpenPicker(pickername);
        }
        catch (Exception e)
        {
            // Unwraps one level: a wrapped exception shows its inner cause's message, and any
            // other shows its own.
            MessageBox.Show(this, (e.InnerException ?? e).Message);
        }
    }

    void OpenPicker(string pickername)
    {
        // Whatever Open leaves in output is later joined to the download folder as a relative
        // path; null keeps the download folder itself.
        string output = null;
        PickerOpenFlags flags = PickerOpenFlags.Download | PickerOpenFlags.RadioEnable;
        int processIndex = 0;
        int provider_id;
        string initialfile = "PickerHost";
        var recentFiles = new DownloadList();
        DownloadList rFiles = null;
        rFiles = PickerManager.Instance.Open(IntPtr.Zero, pickername, "OK", "Download 2", flags, "All files(*.*)|*.*",
            ref processIndex, out provider_id, ref output, ref initialfile, "",
            PickerDisplayLocations.LocalButton | PickerDisplayLocations.CloudButton | PickerDisplayLocations.ShareLink |
            PickerDisplayLocations.ShareLinkOption | PickerDisplayLocations.CloudSyncButton,
            0, recentFiles);

        // When Open gives no list, nothing is downloaded and no folder is created.
        if (rFiles == null)
            return;
        var flags2 = PickerDownloadAndUploadFlags.FromDownloadFlags | PickerDownloadAndUploadFlags.FileDevNode |
            PickerDownloadAndUploadFlags.DriveDevNode | PickerDownloadAndUploadFlags.Subfolders;

        // ClassicBurn joins these with '\'; the host runs on Linux too.
        string initialpath = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\" + REG_PATH, "TempPath", null);
        // TickCount gives a fresh folder name per download; for example, 5000 ms after start it is
        // CloudDownload\5000. After about 24.9 days it turns negative, which is still a valid
        // name.
        initialpath = Path.Combine(initialpath ?? string.Empty, "CloudDownload", Environment.TickCount.ToString());
        // Creates every missing parent and does nothing when the folder already exists.
        Directory.CreateDirectory(initialpath);

        if (PickerManager.Instance.Download(IntPtr.Zero, "Downloading...", null, "Cancel", flags2, initialpath, rFiles, null, null, null))
        {
            // If output names a folder that the download did not create, GetFileSystemInfos below
            // throws DirectoryNotFoundException.
            var directory = new DirectoryInfo(Path.Combine(initialpath, output ?? string.Empty));
            Console.WriteLine("Arrived in " + directory.FullName + ":");
            foreach (var item in directory.GetFileSystemInfos("*", SearchOption.AllDirectories))
                Console.WriteLine("  " + item.FullName.Substring(directory.FullName.Length + 1) + (item is FileInfo ? " (" + ((FileInfo)item).Length + " bytes)" : "/"));
        }
    }

    void CreateV205Picker()
    {
        // This picker gets the same FTP subkey, number 11 and name as the FTP creator, plus the
        // whole application key.
        var picker = CloudStoragePicker.V205.FTP.PickerFactory.Create(Application.UserAppDataRegistry.CreateSubKey("FTP"),
            Application.UserAppDataRegistry, this, 11, "FTP", int.MaxValue, false, 0);
        Console.WriteLine("V205 picker " + picker.Name + " initialised; stored sign-in found: " + picker.HasStoredSignIn);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Each creator is unregistered from the shared PickerManager before the list is emptied,
        // which also re-arms the first-run setup.
        foreach (var item in _pickerCreatorList)
            PickerManager.Instance.UnRegisterPickerCreator(item);
        _pickerCreatorList.Clear();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// These IPickerCallback members do no work: OnHelp reports the request as handled,
    /// IsAbortByUser never asks to abort, and IsRestrictedProvider allows every provider.
    /// </summary>
    public void ClearCallback() { }
    public bool OnHelp() { Console.WriteLine("Help asked for."); return true; }
    public bool OnPickerRecentFilesAction(CloudStoragePicker.WPFUI.MenuItemOperation operation, string fileName) { return false; }
    public void PercentComplete2(int percent, string fileName, string fileId, int providerId, long kbSpeed) { }
    public void ProgressStats(long completed, long pending, long inProcess, long skipped) { }
    public void RestoreCallback() { }
    public void SetFileNotFound() { }
    public bool IsAbortByUser() { return false; }
    public void OnProgressValue(int value) { }
    public void OnProgressText(string text) { }
    public bool IsRestrictedProvider(int provider_id) { return false; }
    public void RunLogText(int opcode, int error, string name) { }
}
