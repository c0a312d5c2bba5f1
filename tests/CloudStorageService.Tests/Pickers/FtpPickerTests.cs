/*
 * Runs the FTP picker through the same session helpers against FtpServerFixture's server, whose
 * root is a local directory the tests write into. Each instance makes a uniquely named folder with
 * two files and docs/sub nesting, and the login names that folder so the picker starts there.
 * Tests cover picking with recursive download, a refused login, a stored sign-in reused by a new
 * registration, the V205 factory, a file deleted before download, the host's abort and the filter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CloudStoragePicker;
using CloudStoragePicker.FTP;
using Xunit;

// The pickers as ClassicBurn's Cloud button drives them (Cloud_Click, OpenPicker), here with FTP against a real vsftpd.
[Collection("Pickers")]
public class FtpPickerTests : PickerSession, IClassFixture<FtpServerFixture>
{
    readonly FtpServerFixture _ftp;
    /// <summary>
    /// xunit builds a new instance for each test, so each test gets its own folder and sees no
    /// other test's files.
    /// </summary>
    readonly string _folder = TestUtil.Unique("pick");

    public FtpPickerTests(FtpServerFixture ftp)
    {
        _ftp = ftp;
        // The fixture's Root is the server's directory on disk, so files written here appear on
        // the server and deleting them here removes them there.
        var root = Path.Combine(_ftp.Root, _folder);
        Directory.CreateDirectory(Path.Combine(root, "docs", "sub"));
        File.WriteAllText(Path.Combine(root, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(root, "b.txt"), "beta");
        File.WriteAllText(Path.Combine(root, "docs", "c.txt"), "gamma");
        File.WriteAllText(Path.Combine(root, "docs", "sub", "d.txt"), "delta");
    }

    Task Register() => Register(key => new FTPPickerCreator(key, 11, int.MaxValue, 0), "FTP");

    /// <summary>
    /// Password defaults to the fixture's, and any other value gives a login the server refuses;
    /// folder makes the picker start in this test's directory.
    /// </summary>
    Dictionary<string, string> Login(string password = FtpServerFixture.Password) => new Dictionary<string, string>
    {
        ["site"] = _ftp.Site, ["user"] = FtpServerFixture.User, ["password"] = password, ["folder"] = _folder,
    };

    async Task<System.Windows.Forms.Form> SignIn()
    {
        var login = await PickerUi.Form<FTPLoginForm>().Within();
        await login.Fill(Login()).Within();
        await login.Press("ok").Within();
        var picker = await PickerUi.Form<PickerForm>().Within();
        // Waiting for a listing makes sure sign-in has finished before the form is handed back.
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
        // ProviderId comes back as the id the creator was registered with.
        Assert.Equal(11, files.ProviderId);

        Assert.True(await Download(files).Within());
        Assert.Equal("gamma", Downloaded("c.txt"));
        Assert.Equal("delta", Downloaded("sub", "d.txt"));
        // Exactly two entries, c.txt and sub, so nothing but the picked entries was written.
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
        // The ok button is enabled again once the failed attempt ends; only then is the message
        // label read, and it must not be empty.
        var message = await PickerUi.Until(() => login.Get<System.Windows.Forms.Button>("ok").Enabled ? login.Get<System.Windows.Forms.Label>("message").Text : null).Within();
        Assert.NotEqual("", message);
        await login.Fill(Login()).Within();
        await login.Press("ok");
        var picker = await PickerUi.Form<PickerForm>().Within();
        Assert.Contains("a.txt", await picker.Listed().Within());
        await picker.Press("cancel");
        // Cancel makes Open return null instead of a list.
        Assert.Null(await open.Within());
    }

    [Fact]
    public async Task ANewPickerFindsTheStoredSignInAgain()
    {
        await Register();
        var open = Open();
        await (await SignIn()).Press("cancel");
        await open.Within();
        // Registering again builds a new picker over the same provider registry key, where the
        // first sign-in was kept.
        await Unregister();

        await Register();
        open = Open();
        var picker = await PickerUi.Form<PickerForm>().Within();
        Assert.Contains("a.txt", await picker.Listed().Within());
        // No login dialog may be open: the picker listed the folder from the stored sign-in alone.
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
        // The Documents known folder resolves to the folder given at login.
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
        // Deleting on disk after the pick makes the file go missing only at download time.
        File.Delete(Path.Combine(_ftp.Root, _folder, "a.txt"));
        await Assert.ThrowsAsync<CloudStorageService.CloudFileNotFoundException>(() => Download(files).Within());
        // The host's SetFileNotFound must be called exactly once.
        Assert.Equal(1, _callback.FileNotFound);
    }

    [Fact]
    public async Task TheHostsAbortStopsTheDownload()
    {
        var files = await Pick("a.txt", "b.txt");
        // With Abort set, IsAbortByUser answers true, so Download returns false and b.txt is never
        // written.
        _callback.Abort = true;
        Assert.False(await Download(files).Within());
        Assert.False(File.Exists(Path.Combine(_initialPath, "b.txt")));
    }

    [Fact]
    public async Task TheFilterShowsTheFilesItMatchesAndEveryFolder()
    {
        File.WriteAllText(Path.Combine(_ftp.Root, _folder, "e.LOG"), "epsilon");
        await Register();
        // The filter matches *.log regardless of case, so e.LOG is listed and the .txt files are
        // not, while docs/ is listed though it matches no pattern.
        var open = Open("Logs|*.log;*.old|All files|*.*");
        Assert.Equal(new[] { "docs/", "e.LOG" }, await (await SignIn()).Listed().Within());
    }
}
