using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CloudStoragePicker;
using CloudStoragePicker.FTP;
using Microsoft.Win32;
using Xunit;

// The pickers as ClassicBurn's Cloud button drives them (Cloud_Click, OpenPicker), here with FTP against a real vsftpd.
[Collection("Pickers")]
public class FtpPickerTests : IClassFixture<FtpServerFixture>, IDisposable
{
    readonly FtpServerFixture _ftp;
    readonly string _keyPath = @"Software\CloudStoragePickerTests\" + TestUtil.Unique("host");
    readonly RegistryKey _key;
    readonly PickerHostCallback _callback = new PickerHostCallback();
    readonly List<PickerCreator> _creators = new List<PickerCreator>();
    readonly string _initialPath = Path.Combine(Path.GetTempPath(), "CloudDownload", TestUtil.Unique("tick"));
    readonly string _folder = TestUtil.Unique("pick");

    public FtpPickerTests(FtpServerFixture ftp)
    {
        _ftp = ftp;
        _key = Registry.CurrentUser.CreateSubKey(_keyPath);
        var root = Path.Combine(_ftp.Root, _folder);
        Directory.CreateDirectory(Path.Combine(root, "docs", "sub"));
        File.WriteAllText(Path.Combine(root, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(root, "b.txt"), "beta");
        File.WriteAllText(Path.Combine(root, "docs", "c.txt"), "gamma");
        File.WriteAllText(Path.Combine(root, "docs", "sub", "d.txt"), "delta");
    }

    public void Dispose()
    {
        PickerUi.Run(() =>
        {
            foreach (var form in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList())
                form.Close();
            _creators.ForEach(PickerManager.Instance.UnRegisterPickerCreator);
        }).Wait();
        Registry.CurrentUser.DeleteSubKeyTree(_keyPath, false);
    }

    Dictionary<string, string> Login(string password = FtpServerFixture.Password) => new Dictionary<string, string>
    {
        ["site"] = _ftp.Site, ["user"] = FtpServerFixture.User, ["password"] = password, ["folder"] = _folder,
    };

    // Cloud_Click: the global key, a key and a creator per provider, registered and initialised on the UI thread.
    Task Register() => PickerUi.Run(() =>
    {
        HostApp.SetGlobalKey(_key);
        var creator = new FTPPickerCreator(_key.CreateSubKey("FTP"), 11, int.MaxValue, 0);
        _creators.Add(creator);
        PickerManager.Instance.RegisterPickerCreatorAndInit(creator);
        PickerManager.Instance.TryInit(_callback);
    });

    // OpenPicker's call.
    Task<DownloadList> Open() => PickerUi.Run(() =>
    {
        string output = null, initialFile = "QuavoTor SafeMedia";
        int index = 0;
        return PickerManager.Instance.Open(IntPtr.Zero, "Cloud", "OK", "Download 2", PickerOpenFlags.Download | PickerOpenFlags.RadioEnable,
            "All files(*.*)|*.*", ref index, out int providerId, ref output, ref initialFile, "",
            PickerDisplayLocations.LocalButton | PickerDisplayLocations.CloudButton | PickerDisplayLocations.CloudSyncButton, 0, new DownloadList());
    });

    Task<bool> Download(DownloadList files) => PickerUi.Run(() => PickerManager.Instance.Download(IntPtr.Zero, "Downloading...", null, "Cancel",
        PickerDownloadAndUploadFlags.FromDownloadFlags | PickerDownloadAndUploadFlags.FileDevNode | PickerDownloadAndUploadFlags.DriveDevNode | PickerDownloadAndUploadFlags.Subfolders,
        _initialPath, files, null, null, null));

    async Task<System.Windows.Forms.Form> SignIn()
    {
        var login = await PickerUi.Form<FTPLoginForm>().Within();
        await login.Fill(Login()).Within();
        await login.Press("ok").Within();
        var picker = await PickerUi.Form<PickerForm>().Within();
        await picker.Listed().Within();
        return picker;
    }

    [Fact]
    public async Task PicksFilesAndAFolderWithSubFoldersAndDownloadsThemIntoTheInitialPath()
    {
        await Register();
        var open = Open();
        var picker = await SignIn();
        Assert.Equal(new[] { "docs/", "a.txt", "b.txt" }, await picker.Listed().Within());
        await picker.OpenFolder("docs/");
        Assert.Equal(new[] { "sub/", "c.txt" }, await picker.Listed().Within());
        await picker.Select("sub/", "c.txt");
        await picker.Press("ok");
        var files = await open.Within();
        Assert.Equal(11, files.ProviderId);

        Assert.True(await Download(files).Within());
        Assert.Equal("gamma", File.ReadAllText(Path.Combine(_initialPath, "c.txt")));
        Assert.Equal("delta", File.ReadAllText(Path.Combine(_initialPath, "sub", "d.txt")));
        Assert.Equal(2, Directory.GetFileSystemEntries(_initialPath).Length);
    }

    [Fact]
    public async Task ARefusedLoginIsShownAndTheUserTriesAgainThenCancelsThePicker()
    {
        await Register();
        var open = Open();
        var login = await PickerUi.Form<FTPLoginForm>().Within();
        await login.Fill(Login("wrong")).Within();
        await login.Press("ok");
        var message = await PickerUi.Until(() => login.Get<System.Windows.Forms.Button>("ok").Enabled ? login.Get<System.Windows.Forms.Label>("message").Text : null).Within();
        Assert.NotEqual("", message);
        await login.Fill(Login()).Within();
        await login.Press("ok");
        var picker = await PickerUi.Form<PickerForm>().Within();
        Assert.Contains("a.txt", await picker.Listed().Within());
        await picker.Press("cancel");
        Assert.Null(await open.Within());
    }

    [Fact]
    public async Task ANewPickerFindsTheStoredSignInAgain()
    {
        await Register();
        var open = Open();
        await (await SignIn()).Press("cancel");
        await open.Within();
        await PickerUi.Run(() => _creators.ForEach(PickerManager.Instance.UnRegisterPickerCreator));

        await Register();
        open = Open();
        var picker = await PickerUi.Form<PickerForm>().Within();
        Assert.Contains("a.txt", await picker.Listed().Within());
        Assert.False(await PickerUi.Run(() => System.Windows.Forms.Application.OpenForms.OfType<DialogLoginForm>().Any()));
        await picker.Press("cancel");
        await open.Within();
    }

    [Fact]
    public async Task AV205PickerFactoryGivesAnInitialisedPickerThatSignsInWithItsDialog()
    {
        var picker = await PickerUi.Run(() => CloudStoragePicker.V205.FTP.PickerFactory.Create(_key.CreateSubKey("V205"), _key, _callback, 11, "FTP", int.MaxValue, false, 0));
        Assert.False(picker.HasStoredSignIn);
        var signIn = PickerUi.Run(() => picker.SignIn()).Unwrap();
        var login = await PickerUi.Form<FTPLoginForm>().Within();
        await login.Fill(Login()).Within();
        await login.Press("ok");
        await signIn.Within();
        Assert.True(picker.HasStoredSignIn);
        var folder = await picker.Service.GetKnownFolder(CloudStorageService.KnownFolderKey.Documents).Within();
        Assert.Equal(_folder, folder.Id);
    }

    async Task<DownloadList> Pick(params string[] names)
    {
        await Register();
        var open = Open();
        var picker = await SignIn();
        await picker.Select(names);
        await picker.Press("ok");
        return await open.Within();
    }

    [Fact]
    public async Task AFileGoneBeforeTheDownloadFailsItAndTellsTheHost()
    {
        var files = await Pick("a.txt");
        File.Delete(Path.Combine(_ftp.Root, _folder, "a.txt"));
        await Assert.ThrowsAsync<CloudStorageService.CloudFileNotFoundException>(() => Download(files).Within());
        Assert.Equal(1, _callback.FileNotFound);
    }

    [Fact]
    public async Task TheHostsAbortStopsTheDownload()
    {
        var files = await Pick("a.txt", "b.txt");
        _callback.Abort = true;
        Assert.False(await Download(files).Within());
        Assert.False(File.Exists(Path.Combine(_initialPath, "b.txt")));
    }
}
