/*
 * Drives each provider's picker end to end against the servers from CloudServerHost. Each test
 * seeds the provider's tree, registers its creator through PickerSession, starts Open on the UI
 * thread, signs in through the browser or dialog form, picks entries and downloads them under
 * _initialPath. The shared PicksAndDownloads builds a folder holding a file and a docs folder with
 * nested content, so picking one file and one folder checks that the download recurses. Open is
 * started before sign-in and awaited only after ok or cancel, because it completes only when the
 * picker closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using CloudServer;
using CloudStoragePicker;
using Microsoft.Win32;
using Xunit;

// Each provider's picker against the replacement server, as ClassicBurn's Cloud button drives it: sign in, open a
// folder, pick a file and a folder with a sub-folder, download them into the initial path.
[Collection("Pickers")]
public class CloudPickerTests : PickerSession
{
    // add(parent, name, content) puts an entry in the provider's tree: a folder when content is null.
    async Task PicksAndDownloads(Func<RegistryKey, PickerCreator> creator, string provider, Func<Node, string, byte[], Node> add, Node parent, Func<Task> signIn)
    {
        // A unique folder name lets the test find its own entries in a provider tree it may share
        // with other tests.
        string name = TestUtil.Unique("pick");
        var folder = add(parent, name, null);
        add(folder, "a.txt", Encoding.UTF8.GetBytes("alpha"));
        var docs = add(folder, "docs", null);
        add(docs, "c.txt", Encoding.UTF8.GetBytes("gamma"));
        // The nested add puts sub under docs and d.txt under sub, giving two levels, so the
        // download must recurse twice (docs/c.txt, docs/sub/d.txt).
        add(add(docs, "sub", null), "d.txt", Encoding.UTF8.GetBytes("delta"));

        await Register(creator, provider);
        // Not awaited here: the task finishes only when the picker closes, so the test holds it
        // and works the forms meanwhile.
        var open = Open();
        await signIn();
        var picker = await PickerUi.Form<PickerForm>().Within();
        // When the entries sit below a folder other than the root, as with SugarSync, that folder
        // is opened first by its name.
        if (parent.Parent != null)
            await picker.OpenFolder(parent.Name + "/");
        await picker.OpenFolder(name + "/");
        // Folders are shown with a trailing slash and before files, as the expected order docs/,
        // a.txt requires.
        Assert.Equal(new[] { "docs/", "a.txt" }, await picker.Listed().Within());
        await picker.Select("docs/", "a.txt");
        await picker.Press("ok");
        // Download must report true; the reads below then check that the picked folder kept its
        // structure under _initialPath.
        Assert.True(await Download(await open.Within()).Within());
        Assert.Equal("alpha", Downloaded("a.txt"));
        Assert.Equal("gamma", Downloaded("docs", "c.txt"));
        Assert.Equal("delta", Downloaded("docs", "sub", "d.txt"));
    }

    /// <summary>
    /// Overload for providers whose tree takes a folder flag: null content becomes a folder, and
    /// parent defaults to the tree root.
    /// </summary>
    Task PicksAndDownloads(Func<RegistryKey, PickerCreator> creator, string provider, FileTree tree, Func<Task> signIn, Node parent = null) =>
        PicksAndDownloads(creator, provider, (folder, name, content) => tree.Add(folder, name, content == null, content), parent ?? tree.Root, signIn);

    // The user's browser: follows the address the picker shows, to the stand-in's approval and the loopback redirect.
    static async Task BrowserSignIn()
    {
        var form = await PickerUi.Form<BrowserLoginForm>().Within();
        // The address is read on the UI thread and requested from the test itself; the response is
        // disposed unread, since only the round trip matters.
        string address = await PickerUi.Run(() => form.Get<TextBox>("address").Text);
        using (await WebRequest.Create(address).GetResponseAsync().Within())
        {
        }
    }

    /// <summary>
    /// Gives back a sign-in step instead of signing in, so it can be passed along and run after
    /// Open; the first value is the user, the second the password.
    /// </summary>
    static Func<Task> DialogSignIn(params string[] userAndPassword) => async () =>
    {
        var login = await PickerUi.Form<DialogLoginForm>().Within();
        await login.Fill(new Dictionary<string, string> { ["user"] = userAndPassword[0], ["password"] = userAndPassword[1] });
        await login.Press("ok");
    };

    [Fact]
    public Task Dropbox() => PicksAndDownloads(key => new CloudStoragePicker.Dropbox.DropboxPickerCreator(key, 6, int.MaxValue, 0), "Dropbox",
        CloudServerHost.Provider<DropboxServer>().Tree, BrowserSignIn);

    [Fact]
    public Task Box() => PicksAndDownloads(key => new CloudStoragePicker.Box.BoxPickerCreator(key, 8, int.MaxValue, 0), "Box",
        CloudServerHost.Provider<BoxServer>().Tree, BrowserSignIn);

    [Fact]
    public Task GoogleDrive()
    {
        var drive = CloudServerHost.Provider<GoogleDriveProvider>();
        // Drive tells folders from files by a type string, so the adder maps null content to
        // FolderType and anything else to text/plain.
        return PicksAndDownloads(key => new CloudStoragePicker.GoogleDrive.GoogleDrivePickerCreator(key, 7, int.MaxValue, 0), "GoogleDrive",
            (folder, name, content) => drive.Add(folder, name, content == null ? GoogleDriveProvider.FolderType : "text/plain", content), drive.Tree.Root, BrowserSignIn);
    }

    // A Drive name may hold slashes; the download keeps to its target folder.
    [Fact]
    public async Task ANameThatLeadsOutOfTheTargetFolderFailsTheDownload()
    {
        var drive = CloudServerHost.Provider<GoogleDriveProvider>();
        // The file name starts with ../, so joined to the target folder it would point into that
        // folder's parent.
        string name = TestUtil.Unique("pick"), outside = "../" + TestUtil.Unique("out") + ".txt";
        drive.Add(drive.Add(drive.Tree.Root, name, GoogleDriveProvider.FolderType), outside, "text/plain", Encoding.UTF8.GetBytes("out"));
        await Register(key => new CloudStoragePicker.GoogleDrive.GoogleDrivePickerCreator(key, 7, int.MaxValue, 0), "GoogleDrive");
        var open = Open();
        await BrowserSignIn();
        var picker = await PickerUi.Form<PickerForm>().Within();
        await picker.OpenFolder(name + "/");
        Assert.Equal(new[] { outside }, await picker.Listed().Within());
        await picker.Select(outside);
        await picker.Press("ok");
        var files = await open.Within();
        // The download must throw IOException, and no file may exist where the ../ name resolves
        // from _initialPath.
        await Assert.ThrowsAsync<System.IO.IOException>(() => Download(files).Within());
        Assert.False(System.IO.File.Exists(System.IO.Path.Combine(_initialPath, outside)));
    }

    [Fact]
    public Task OneDrive() => PicksAndDownloads(key => new CloudStoragePicker.OneDrive.OneDrivePickerCreator(key, 14, int.MaxValue, 0), "OneDrive",
        CloudServerHost.Provider<OneDriveServer>().Drive, BrowserSignIn);

    [Fact]
    public Task SugarSync()
    {
        var server = CloudServerHost.Provider<SugarSyncServer>();
        // SugarSync's entries go under MagicBriefcase instead of the root, which makes
        // PicksAndDownloads open that folder first; sign-in uses the server's own credentials.
        return PicksAndDownloads(key => new CloudStoragePicker.SugarSync.SugarSyncPickerCreator(key, 9, int.MaxValue, 0), "SugarSync",
            server.Tree, DialogSignIn(server.Username, server.Password), server.MagicBriefcase);
    }

    [Fact]
    public Task CloudMe()
    {
        // A fresh, uniquely named user gives the test an account tree of its own.
        var account = CloudServerHost.Provider<CloudMeServer>().AddUser(TestUtil.Unique("user"), "cm-secret");
        return PicksAndDownloads(key => new CloudStoragePicker.CloudMe.CloudMePickerCreator(key, 10, int.MaxValue, 0), "CloudMe",
            account.Tree, DialogSignIn(account.Name, "cm-secret"));
    }

    [Fact]
    public Task MediaFire()
    {
        var account = CloudServerHost.Provider<MediaFireServer>().AddAccount(TestUtil.Unique("user") + "@example.com", "mf-secret");
        return PicksAndDownloads(key => new CloudStoragePicker.MediaFire.MediaFirePickerCreator(key, 12, int.MaxValue, 0), "MediaFire",
            account.Tree, DialogSignIn(account.Email, "mf-secret"));
    }

    // ZenlaRo keeps its files in one list, without folders.
    [Fact]
    public async Task ZenlaRo()
    {
        var account = CloudServerHost.Provider<ZenlaRoServer>().AddAccount(TestUtil.Unique("user") + "@example.com", "zr-secret");
        // With no folders the picker lists the file straight after sign-in, so no folder is opened
        // before it is selected.
        account.Tree.Add(account.Tree.Root, "a.txt", false, Encoding.UTF8.GetBytes("alpha")).Extra["cloud"] = "dropbox";
        await Register(key => new CloudStoragePicker.ZenlaRo.ZenlaRoPickerCreator(key, 13, int.MaxValue, 0), "ZenlaRo");
        var open = Open();
        await DialogSignIn(account.Email, "zr-secret")();
        var picker = await PickerUi.Form<PickerForm>().Within();
        Assert.Equal(new[] { "a.txt" }, await picker.Listed().Within());
        await picker.Select("a.txt");
        await picker.Press("ok");
        Assert.True(await Download(await open.Within()).Within());
        Assert.Equal("alpha", Downloaded("a.txt"));
    }

    // SharePoint has a V205 picker only: an outside host creates it through its factory.
    [Fact]
    public async Task SharePointsV205PickerSignsInWithItsDialog()
    {
        CloudServerHost.Provider<SharePointServer>();
        // The V205 factory is called directly on the UI thread, not through PickerManager, with a
        // SharePoint subkey, the session key and the callback.
        var picker = await PickerUi.Run(() => CloudStoragePicker.V205.SharePoint.PickerFactory.Create(_key.CreateSubKey("SharePoint"), _key, _callback,
            15, "SharePoint", int.MaxValue, false, 0));
        // SignIn is started on the UI thread and unwrapped but not awaited, since it completes
        // only after the login dialog is filled and confirmed.
        var signIn = PickerUi.Run(() => picker.SignIn()).Unwrap();
        var login = await PickerUi.Form<DialogLoginForm>().Within();
        await login.Fill(new Dictionary<string, string> { ["site"] = "http://intranet.contoso.com/sites/team/", ["user"] = @"CONTOSO\alice", ["password"] = "alice-pass" });
        await login.Press("ok");
        await signIn.Within();
        Assert.True(picker.HasStoredSignIn);
        // After sign-in the service lists the root; a Documents entry shows that the request
        // reached the server with the signed-in account.
        var lists = await (await picker.Service.GetKnownFolder(CloudStorageService.KnownFolderKey.Root).Within()).List().Within();
        Assert.Contains("Documents", lists.Select(list => list.Name));
    }

    [Fact]
    public async Task TheProvidersTheHostRestrictsAreNotOffered()
    {
        // Restricting id 10 must hide CloudMe, which is registered with 10, leaving only Dropbox,
        // whose name the list shows in capitals.
        _callback.Restricted = new[] { 10 };
        await Register(key => new CloudStoragePicker.Dropbox.DropboxPickerCreator(key, 6, int.MaxValue, 0), "Dropbox");
        await Register(key => new CloudStoragePicker.CloudMe.CloudMePickerCreator(key, 10, int.MaxValue, 0), "CloudMe");
        var open = Open();
        var picker = await PickerUi.Form<PickerForm>().Within();
        Assert.Equal(new[] { "DROPBOX" }, await PickerUi.Run(() => picker.Get<ListBox>("providers").Items.Cast<Picker>().Select(p => p.Name).ToArray()));
    }
}
