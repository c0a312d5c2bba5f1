/*
 * Tests the SharePoint cloud service against a local test server, covering sign-in on premises and
 * online, silent sign-in from a stored refresh token, sign-out, account info, listing, finding,
 * creating, writing, renaming, moving, deleting, searching and shared links. Each test builds a
 * service through the factory with a TestAuthHandler whose queued login entries act as the login
 * form. The helpers chain into each other: SignedIn logs in, Documents opens the "Documents"
 * library from the root, and NewFolder creates a uniquely named folder there. The instance field
 * _server exposes the server's counters, token lifetime and site trees, which some tests read or
 * change directly.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudServer;
using CloudStorageService;
using Xunit;
using SharePointFactory = CloudStorageService.SharePoint.ServiceFactory;

public class SharePointTests
{
    /// <summary>
    /// The address ends in a slash, so the shared-link test can append the library path to it
    /// directly.
    /// </summary>
    const string Site = "http://" + SharePointServer.OnPremisesHost + "/sites/team/";
    /// <summary>
    /// Login fields in the order the service reads them: site address, domain-qualified user name,
    /// password.
    /// </summary>
    static readonly string[] Alice = { Site, @"CONTOSO\alice", "alice-pass" };
    /// <summary>
    /// The online login names a library view page rather than the site root, and its password holds
    /// a colon; the refresh token check shows both the user name and this password stored as typed.
    /// </summary>
    static readonly string[] Carol = { "https://" + SharePointServer.OnlineHost + "/Shared Documents/Forms/AllItems.aspx", "carol@contoso.onmicrosoft.com", "carol:pass" };

    /// <summary>
    /// Counters here are read against a baseline taken inside a test, and the token lifetime is put
    /// back by the test that shortens it.
    /// </summary>
    readonly SharePointServer _server = CloudServerHost.Provider<SharePointServer>();

    /// <summary>
    /// Login runs under Within, so a sign-in that hangs fails the test with a TimeoutException
    /// after 60 seconds.
    /// </summary>
    static async Task<ICloudService> SignedIn(TestAuthHandler handler)
    {
        var service = SharePointFactory.Create(handler);
        await service.Login().Within();
        return service;
    }

    /// <summary>
    /// Defaults to the on-premises login, and a new handler each time gives each call its own
    /// refresh token, dialog count and refusals.
    /// </summary>
    static Task<ICloudService> SignedIn(string[] login = null) => SignedIn(new TestAuthHandler(login ?? Alice));

    /// <summary>
    /// Child lists the root and returns null when no entry matches, so the cast passes null on
    /// rather than throwing.
    /// </summary>
    static async Task<ICloudFolder> Documents(ICloudService service)
    {
        var root = await service.GetKnownFolder(KnownFolderKey.Root).Within();
        return (ICloudFolder)await root.Child("Documents");
    }

    // in the Documents library, named with a character that XML escapes
    static async Task<ICloudFolder> NewFolder() =>
        await (await Documents(await SignedIn())).CreateFolder(TestUtil.Unique("R&D"), CancellationToken.None).Within();

    /// <summary>
    /// SingleOrDefault yields null when nothing matches and throws when more than one entry does.
    /// </summary>
    static async Task<ICloudEntry> Find(ICloudFolder folder, string name) => (await ((ICloudFolderFind)folder).Find(name).Within()).SingleOrDefault();

    [Fact]
    public async Task SignsInOnPremisesAfterAWrongPasswordWithTheSiteAsTyped()
    {
        // The first entry is refused and recorded in Refusals; the second, with the correct
        // password, is accepted.
        var handler = new TestAuthHandler(new[] { "https://intranet.contoso.com/sites/team", @"CONTOSO\alice", "wrong" },
            new[] { "https://intranet.contoso.com/sites/team", @"CONTOSO\alice", "alice-pass" });
        var service = await SignedIn(handler);
        Assert.IsType<CloudUnauthorizedAccessException>(handler.Refusals.Single());
        // The stored token is the site with a trailing slash added, the user with the domain
        // separator written as a colon, the password, and the server-relative site path, each part
        // separated by "|".
        Assert.Equal("https://intranet.contoso.com/sites/team/|CONTOSO:alice:alice-pass|sites/team", handler.RefreshToken);
        Assert.NotNull(await Documents(service));
    }

    [Fact]
    public async Task SignsInToSharePointOnlineAndAgainFromTheStoredToken()
    {
        // Compared to this baseline rather than to zero, since the server counts sign-ins from
        // every test.
        int signIns = _server.SignIns;
        // Cloned so changing the password leaves the static online login intact for other tests.
        var wrong = (string[])Carol.Clone();
        wrong[2] = "carol";
        var handler = new TestAuthHandler(wrong, Carol);
        var service = await SignedIn(handler);
        Assert.IsType<CloudUnauthorizedAccessException>(handler.Refusals.Single());
        // Only the prefix is checked: the site part is the tenant root, even though the login
        // field named a page under "/Shared Documents/Forms/".
        Assert.StartsWith("https://contoso.sharepoint.com/|carol@contoso.onmicrosoft.com:carol:pass|", handler.RefreshToken);
        Assert.Equal("Documents", (await Documents(service)).Name);

        // No login entries are queued, so a dialog would find the queue empty and throw
        // OperationCanceledException; success and a DialogCount of 0 show the token alone signed
        // in.
        var again = new TestAuthHandler { RefreshToken = handler.RefreshToken };
        await (await Documents(await SignedIn(again))).List().Within();
        Assert.Equal(0, again.DialogCount);
        // Two sign-ins above the baseline, one for each service signed in here.
        Assert.Equal(signIns + 2, _server.SignIns);

        // another site of the tenant, named by its address alone
        var marketing = new TestAuthHandler(new[] { "https://" + SharePointServer.OnlineHost + "/sites/marketing", Carol[1], Carol[2] });
        // A site named by its address alone: the token starts with that site, and its root lists
        // the site's own libraries.
        var lists = await (await (await SignedIn(marketing)).GetKnownFolder(KnownFolderKey.Root).Within()).List().Within();
        Assert.StartsWith("https://contoso.sharepoint.com/sites/marketing/|", marketing.RefreshToken);
        Assert.Contains("Campaigns", lists.Select(list => list.Name));
    }

    [Fact]
    public async Task AnOnlineSessionSignsInAgainWhenItsCookiesExpire()
    {
        // The short lifetime makes the session expire during the 2.5-second wait; finally restores
        // one hour so later tests don't expire too.
        _server.TokenLifetime = TimeSpan.FromSeconds(2);
        try
        {
            var documents = await Documents(await SignedIn(Carol));
            int signIns = _server.SignIns;
            await Task.Delay(2500);
            await documents.List().Within();
            // The listing after expiry signs in once more on the server without the test calling
            // Login.
            Assert.Equal(signIns + 1, _server.SignIns);
        }
        finally
        {
            _server.TokenLifetime = TimeSpan.FromHours(1);
        }
    }

    [Fact]
    public async Task SignsInSilentlyFromTheStoredTokenOnTheFirstCall()
    {
        var first = new TestAuthHandler(Alice);
        await SignedIn(first);
        var again = new TestAuthHandler { RefreshToken = first.RefreshToken };
        // Login is never called: the first request has to sign in from the stored token, and
        // DialogCount 0 shows no form was shown.
        var service = SharePointFactory.Create(again);
        Assert.NotNull(await Documents(service));
        Assert.Equal(0, again.DialogCount);
    }

    [Fact]
    public async Task SignOutForgetsTheToken()
    {
        var handler = new TestAuthHandler(Alice);
        var service = await SignedIn(handler);
        await service.Logout().Within();
        Assert.Null(handler.RefreshToken);
        // With the token gone, a later call fails with CloudUnauthorizedAccessException instead of
        // signing in again.
        await Assert.ThrowsAsync<CloudUnauthorizedAccessException>(() => service.GetAccountInfo().Within());
    }

    [Fact]
    public async Task AccountInfoTellsAnAdministratorFromAUser()
    {
        var alice = await (await SignedIn()).GetAccountInfo().Within();
        // The on-premises user name carries the domain account after its claim prefix; the online
        // one below uses a membership prefix with the e-mail address.
        Assert.Equal(@"i:0#.w|CONTOSO\alice", alice.userName);
        Assert.Equal("alice@contoso.com", alice.email);
        Assert.Equal("SharePoint site administrator", alice.accountType);
        var bob = await (await SignedIn(new[] { Site, @"CONTOSO\bob", "bob-pass" })).GetAccountInfo().Within();
        // A second user on the same site is reported as a plain user, so the account type depends
        // on the user, not on the site.
        Assert.Equal("SharePoint user", bob.accountType);
        var carol = await (await SignedIn(Carol)).GetAccountInfo().Within();
        Assert.Equal("i:0#.f|membership|carol@contoso.onmicrosoft.com", carol.userName);
    }

    [Fact]
    public async Task TheRootListsTheDocumentLibrariesOnly()
    {
        var root = await (await SignedIn()).GetKnownFolder(KnownFolderKey.Root).Within();
        var entries = await root.List().Within();
        var documents = entries.OfType<ICloudFolder>().Single(e => e.Name == "Documents");
        // The Id starts with "SharePoint/", the library's address path "Shared Documents" and
        // "|{"; the rest is not checked.
        Assert.StartsWith("SharePoint/Shared Documents|{", documents.Id);
        // A site list named "Tasks" must not show up among the libraries.
        Assert.DoesNotContain(entries, e => e.Name == "Tasks");
    }

    [Fact]
    public async Task ListsALibraryAndAFolderOfMoreThanOnePage()
    {
        var folder = await NewFolder();
        await folder.CreateFolder("sub", CancellationToken.None).Within();
        // Files added straight to the server tree bypass the client; 1001 files plus "sub" make
        // 1002 entries, more than one page.
        var tree = _server.SiteOf(SharePointServer.OnPremisesHost).Tree;
        var node = tree.ByPath("/Shared Documents/" + folder.Name);
        for (int i = 0; i < 1001; i++)
            tree.Add(node, "f" + i + ".txt", false, new byte[] { 1, 2 });

        var entries = await folder.List().Within();
        Assert.Equal(1002, entries.Length);
        Assert.IsAssignableFrom<ICloudFolder>(entries.Single(e => e.Name == "sub"));
        // f1000.txt is the last one added; its size 2 comes from the two-byte content.
        Assert.Equal(2, ((ICloudFile)entries.Single(e => e.Name == "f1000.txt")).FileSize);
        var library = await Documents(await SignedIn());
        // The new folder also shows up when its parent library is listed.
        Assert.Contains((await library.List().Within()), e => e.Name == folder.Name);
    }

    [Fact]
    public async Task FindsAnEntryByName()
    {
        var folder = await NewFolder();
        await folder.Write("Q&A.txt", "x").Within();
        var found = (ICloudFile)await Find(folder, "Q&A.txt");
        Assert.Equal(1, found.FileSize);
        // A name that is missing yields null rather than an exception.
        Assert.Null(await Find(folder, "none.txt"));
        var root = await (await SignedIn()).GetKnownFolder(KnownFolderKey.Root).Within();
        // Find also works on the root, where it matches a library by name.
        Assert.Equal("Documents", (await Find(root, "Documents")).Name);
    }

    [Fact]
    public async Task CreatesALibraryAndFoldersInIt()
    {
        var service = await SignedIn();
        var root = await service.GetKnownFolder(KnownFolderKey.Root).Within();
        // Creating a folder in the root makes a new library, which the root listing then shows.
        var library = await root.CreateFolder(TestUtil.Unique("Library"), CancellationToken.None).Within();
        Assert.NotNull(await root.Child(library.Name));
        var folder = await library.CreateFolder("outer", CancellationToken.None).Within();
        var inner = await folder.CreateFolder("inner", CancellationToken.None).Within();
        // The full path starts with "SharePoint", then the library and each folder down to this
        // one.
        Assert.Equal(new[] { "SharePoint", library.Name, "outer", "inner" }, ((ICloudEntryFullPath)inner).FullPath);
        Assert.Equal("inner", (await folder.List().Within()).Single().Name);
    }

    [Fact]
    public async Task UploadsOverwritesAndDownloadsAFile()
    {
        var folder = await NewFolder();
        var file = await folder.Write("up.txt", "first").Within();
        Assert.Equal("first", await file.Read());
        var bytes = Encoding.UTF8.GetBytes("second!");
        // Overwriting through WriteStream with 7 bytes returns the file with FileSize 7.
        Assert.Equal(7, (await ((ICloudFileReadWrite)file).WriteStream(bytes.Length, (n, s) => s.WriteAsync(bytes, 0, bytes.Length), CancellationToken.None).Within()).FileSize);
        Assert.Equal("second!", await file.Read());
        // Offset 3 and length 3 of "second!" select "ond".
        Assert.Equal("ond", await file.Read(3, 3));
        // Load refreshes the same object, and its size stays 7 after the overwrite.
        await file.Load().Within();
        Assert.Equal(7, file.FileSize);
    }

    [Fact]
    public async Task RenamesAndMovesAFileAndAFolder()
    {
        var folder = await NewFolder();
        var target = await folder.CreateFolder("target", CancellationToken.None).Within();
        await folder.Write("a.txt", "data").Within();
        await folder.Write("taken.txt", "x").Within();
        var file = await Find(folder, "a.txt");
        // Renaming onto a name already taken in the folder fails with
        // CloudInvaildFileNameException.
        await Assert.ThrowsAsync<CloudInvaildFileNameException>(() => file.Rename("taken.txt").Within());

        // A file keeps its extension on rename: "b.md" turns a.txt into b.txt, and "c" below gives
        // c.txt.
        var renamed = await file.Rename("b.md").Within();
        Assert.Equal("b.txt", renamed.Name);
        var moved = await renamed.Move(target).Within();
        Assert.Equal("c.txt", (await moved.Rename("c").Within()).Name);

        // Folder names keep their dots, so "v1.2" is taken unchanged.
        var version = await target.Rename("v1.2").Within();
        Assert.Equal("v1.2", version.Name);
        var other = await folder.CreateFolder("other", CancellationToken.None).Within();
        // Moving the folder takes c.txt with it, as the listing of the moved folder shows.
        var movedFolder = (ICloudFolder)await version.Move(other).Within();
        Assert.Equal("c.txt", (await movedFolder.List().Within()).Single().Name);
        Assert.Equal("v1.2", (await other.List().Within()).Single().Name);
    }

    [Fact]
    public async Task DeletesAFileAFolderAndALibrary()
    {
        var service = await SignedIn();
        var root = await service.GetKnownFolder(KnownFolderKey.Root).Within();
        var library = await root.CreateFolder(TestUtil.Unique("Library"), CancellationToken.None).Within();
        // The library is new, so a plain name can't clash.
        var folder = await library.CreateFolder("R&D", CancellationToken.None).Within();
        await folder.Write("a.txt", "x").Within();
        await (await Find(folder, "a.txt")).Delete().Within();
        Assert.Empty(await folder.List().Within());
        await folder.Delete().Within();
        Assert.Empty(await library.List().Within());

        // The library entry as the root lists it; deleting through it removes the whole library.
        var listed = await root.Child(library.Name);
        await listed.Delete().Within();
        Assert.Null(await root.Child(library.Name));
        // The object still exists after the delete, but listing through it throws
        // CloudFileNotFoundException.
        await Assert.ThrowsAsync<CloudFileNotFoundException>(() => ((ICloudFolder)listed).List().Within());
    }

    [Fact]
    public async Task SearchesAFolderByPartOfTheName()
    {
        var folder = await NewFolder();
        await folder.Write("report-2024.txt", "r").Within();
        await folder.Write("notes.txt", "n").Within();
        // The folder is fetched again through Find on the library and cast to the search
        // interface.
        var search = (ICloudFolderSearchFiles)await Find(await Documents(await SignedIn()), folder.Name);
        // "PORT" matches "report-2024.txt" regardless of case and as part of the name; notes.txt
        // is left out.
        var found = await search.SearchFiles("PORT", new SearchOptions(), null).Within();
        Assert.Equal("report-2024.txt", found.Single().Name);
    }

    [Fact]
    public async Task TheSharedLinkIsTheFilesAddressOnTheSite()
    {
        var folder = await NewFolder();
        var file = await folder.Write("share me.txt", "x").Within();
        // The link is the site address, "Shared Documents/", the folder name and the file name,
        // not an Id-based address.
        Assert.Equal(new Uri(Site + "Shared Documents/" + folder.Name + "/share me.txt"), await file.GetSharedLink().Within());
    }
}
